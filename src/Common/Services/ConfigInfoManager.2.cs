/*
 * Keeps the application's settings in an INI file named app.ini in the working directory, read and
 * written through the Win32 private-profile functions. The constructor resolves the path, can
 * write a full default file when none exists, and then either loads the file into AppConfig or
 * starts from a new ConfigInfo. LoadConfigFile builds one object per section by reading each key
 * with a typed fallback, and SaveConfigFile writes every property of AppConfig back under the same
 * section and key names. Section names come from the IniSection enum through GetSectionString, so
 * the create, load and save paths use the same headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Documents;
using Talrovel.Common.Models;

namespace Talrovel.Common.Services;

public class ConfigInfoManager
{
    #region Private Member

    private const string ConfigFileName = "app.ini";
    /// <summary>
    /// Absolute path fixed at construction from the working directory at that moment; later changes
    /// to Environment.CurrentDirectory do not move it.
    /// </summary>
    private readonly string _fullPath;

    #region DllImport
    /// <summary>
    /// Win32 reader: copies the value into retVal, or defaultValue when the section or key is
    /// absent, cutting it to at most size characters.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(
        string section,
        string key,
        string defaultValue,
        StringBuilder retVal,
        int size,
        string filePath
    );

    /// <summary>
    /// Win32 writer: creates the file, section or key as needed; a null key removes the whole
    /// section and a null value removes the key.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern bool WritePrivateProfileString(
        string section,
        string key,
        string value,
        string filePath
    );
    #endregion DllImport

    #endregion Private Member

    #region Public enum

    /// <summary>
    /// Each member maps to a bracketed section name through GetSectionString.
    /// </summary>
    public enum IniSection
    {
        App,
        Levelnic,
        System,
        StGraph,
        FlGraph,
    }

    #endregion Public enum

    #region Public Property

    public ConfigInfo AppConfig { get; set; }

    #endregion Public Property

    #region 構築・破棄

    public ConfigInfoManager(bool createWhenNotExist = true, bool loadFile = true)
    {
        // 現在のディレクトリを取得
        string currentDir = Environment.CurrentDirectory;
        _fullPath = Path.Combine(currentDir, ConfigFileName);

        // The default file is written only when it is missing and creation is allowed, so an
        // existing file is not overwritten here.
        if (!File.Exists(ConfigFileName) & createWhenNotExist)
        {
            CreateConfigFile();
        }
        if (loadFile)
        {
            // Read throws FileNotFoundException if the file is still absent, for example when
            // createWhenNotExist is false.
            AppConfig = LoadConfigFile();
        }
        else
        {
            // With loadFile false nothing is read, so AppConfig holds only what ConfigInfo's
            // constructor sets until LoadConfigFile is called and assigned.
            AppConfig = new ConfigInfo();
        }
    }

    #endregion 構築・破棄

    #region Public Method

    /// <summary>
    /// Writes the default value of every key, section by section. The first write creates the file
    /// and the App section, which AddCommentBeforeSection needs, since it throws when the file or
    /// the header is missing. Each section ends with WriteWithNewLine so that a blank line follows
    /// its last key; this holds only while that key stays the last one written for the section.
    /// </summary>
    public void CreateConfigFile()
    {
        WriteWithNewLine(GetSectionString(IniSection.App), "Version", "0.0.0");
        AddCommentBeforeSection(
            GetSectionString(IniSection.App),
            "This file is the configuration file for application."
        );
        // Each comment goes directly above the current [App] header, so this second line lands
        // between the first comment and the header; its trailing NewLine leaves a blank line
        // before [App].
        AddCommentBeforeSection(
            GetSectionString(IniSection.App),
            "Do not modify the contents of the file as this may result in unintended behavior."
                + Environment.NewLine
        );

        Write(GetSectionString(IniSection.Levelnic), "YourLevelnic", "");
        Write(GetSectionString(IniSection.Levelnic), "ComPort", "");
        Write(GetSectionString(IniSection.Levelnic), "BaudRate", "1200");
        Write(GetSectionString(IniSection.Levelnic), "ConnectionMethod", "0");
        WriteWithNewLine(GetSectionString(IniSection.Levelnic), "AcquisitionTiming", "0");

        Write(GetSectionString(IniSection.System), "FontSize", "3");
        Write(GetSectionString(IniSection.System), "DarkMode", "0");
        Write(GetSectionString(IniSection.System), "StartPage", "StartPage");
        Write(GetSectionString(IniSection.System), "BeepError", "0");
        Write(GetSectionString(IniSection.System), "BeepAcquire", "0");
        Write(GetSectionString(IniSection.System), "DecimalSeparator", ".");
        Write(GetSectionString(IniSection.System), "MenuBar", "0");
        WriteWithNewLine(GetSectionString(IniSection.System), "StartGuidance", "1");

        Write(GetSectionString(IniSection.StGraph), "SideZero", "#66cdaa");
        Write(GetSectionString(IniSection.StGraph), "Straightness", "#ffa500");
        Write(GetSectionString(IniSection.StGraph), "ReferenceLine", "#a9a9a9");
        Write(GetSectionString(IniSection.StGraph), "GridLine", "#a9a9a9");
        WriteWithNewLine(GetSectionString(IniSection.StGraph), "Background", "#fffff0");

        Write(GetSectionString(IniSection.FlGraph), "DisplacementPlus", "#0000ff");
        Write(GetSectionString(IniSection.FlGraph), "DisplacementMinus", "#ff0000");
        Write(GetSectionString(IniSection.FlGraph), "MeasuredLine", "#000000");
        Write(GetSectionString(IniSection.FlGraph), "ReferenceLine", "#000000");
        Write(GetSectionString(IniSection.FlGraph), "ReferencePlane", "#f5f5dc");
        WriteWithNewLine(GetSectionString(IniSection.FlGraph), "Background", "#ffffff");
    }

    private ConfigInfo.CiApp LoadConfigApp()
    {
        ConfigInfo.CiApp ciApp = new ConfigInfo.CiApp();
        var section = GetSectionString(IniSection.App);
        ciApp.Version = Read(section, "Version", "");
        return ciApp;
    }

    private ConfigInfo.CiLevelnic LoadConfigLevelnic()
    {
        ConfigInfo.CiLevelnic ciLevelnic = new ConfigInfo.CiLevelnic();
        var section = GetSectionString(IniSection.Levelnic);
        ciLevelnic.YourLevelnic = Read(section, "YourLevelnic", "DL-m3");
        ciLevelnic.ComPort = Read(section, "ComPort", "");
        // Missing or non-numeric text falls back to 1200.
        ciLevelnic.BaudRate = int.TryParse(Read(section, "BaudRate", ""), out int outBaudRate)
            ? outBaudRate
            : 1200;
        // byte.TryParse rejects values outside 0 to 255, so "300" or "-1" also fall back to 0.
        ciLevelnic.ConnectionMethod = byte.TryParse(
            Read(section, "ConnectionMethod", ""),
            out byte outConnectionMethod
        )
            ? outConnectionMethod
            : (byte)0;
        // Unparsable text falls back to 1, while CreateConfigFile writes 0 for this key.
        ciLevelnic.AcquisitionTiming = byte.TryParse(
            Read(section, "AcquisitionTiming", ""),
            out byte outAcquisitionTiming
        )
            ? outAcquisitionTiming
            : (byte)1;
        return ciLevelnic;
    }

    private ConfigInfo.CiSystem LoadConfigSystem()
    {
        ConfigInfo.CiSystem ciSystem = new ConfigInfo.CiSystem();
        var section = GetSectionString(IniSection.System);
        ciSystem.FontSize = byte.TryParse(Read(section, "FontSize", ""), out byte outFontSize)
            ? outFontSize
            : (byte)3;
        // Flags are true only for the exact text "1"; "true" or "2" read as false.
        ciSystem.DarkMode = Read(section, "DarkMode", "0") == "1";
        ciSystem.StartPage = Read(section, "StartPage", "StartPage");
        ciSystem.BeepError = Read(section, "BeepError", "0") == "1";
        ciSystem.BeepAcquire = Read(section, "BeepAcquire", "0") == "1";
        ciSystem.DeciamlSeparator = Read(section, "DecimalSeparator", ".");
        ciSystem.MenuBar = Read(section, "MenuBar", "0") == "1";
        ciSystem.StartGuidance = Read(section, "StartGuidance", "1") == "1";
        return ciSystem;
    }

    private ConfigInfo.CiStraightnessGraph LoadConfigStraightnessGraph()
    {
        ConfigInfo.CiStraightnessGraph ciStraightnessGraph =
            new ConfigInfo.CiStraightnessGraph();
        var section = GetSectionString(IniSection.StGraph);
        ciStraightnessGraph.SideZero = Read(section, "SideZero", "#66cdaa");
        ciStraightnessGraph.Straightness = Read(section, "Straightness", "#ffa500");
        ciStraightnessGraph.ReferenceLine = Read(section, "ReferenceLine", "#a9a9a9");
        ciStraightnessGraph.GridLine = Read(section, "GridLine", "#a9a9a9");
        ciStraightnessGraph.Background = Read(section, "Background", "#fffff0");
        return ciStraightnessGraph;
    }

    private ConfigInfo.CiFlatnessGraph LoadConfigFlatnessGraph()
    {
        ConfigInfo.CiFlatnessGraph ciFlatnessGraph = new ConfigInfo.CiFlatnessGraph();
        var section = GetSectionString(IniSection.FlGraph);
        // These keys fall back to an empty string rather than to the colours CreateConfigFile
        // writes.
        ciFlatnessGraph.DisplacementPlus = Read(section, "DisplacementPlus", "");
        ciFlatnessGraph.DisplacementMinus = Read(section, "DisplacementMinus", "");
        ciFlatnessGraph.MeasuredLine = Read(section, "MeasuredLine", "");
        ciFlatnessGraph.ReferenceLine = Read(section, "ReferenceLine", "");
        ciFlatnessGraph.ReferencePlane = Read(section, "ReferencePlane", "");
        ciFlatnessGraph.Background = Read(section, "Background", "");
        return ciFlatnessGraph;
    }

    /// <summary>
    /// Reads every section afresh; each Read checks for the file, so a missing file throws
    /// FileNotFoundException. The result is returned, not stored, so the caller assigns it to
    /// AppConfig.
    /// </summary>
    public ConfigInfo LoadConfigFile()
    {
        return new ConfigInfo
        {
            App = LoadConfigApp(),
            Levelnic = LoadConfigLevelnic(),
            System = LoadConfigSystem(),
            StraightnessGraph = LoadConfigStraightnessGraph(),
            FlatnessGraph = LoadConfigFlatnessGraph(),
        };
    }

    /// <summary>
    /// Writes every property of AppConfig, so AppConfig and each nested section object must be set.
    /// Unlike Read, nothing checks for the file first, so the Win32 call creates it if missing; a
    /// null string value passed to Write removes that key rather than storing an empty one.
    /// </summary>
    public void SaveConfigFile()
    {
        var section = GetSectionString(IniSection.App);
        Write(section, "Version", AppConfig.App.Version);
        section = GetSectionString(IniSection.Levelnic);
        Write(section, "YourLevelnic", AppConfig.Levelnic.YourLevelnic);
        Write(section, "ComPort", AppConfig.Levelnic.ComPort);
        // Numbers and flags are written in the same text forms the Load methods parse: decimal
        // digits, and "1" or "0" for booleans.
        Write(section, "BaudRate", AppConfig.Levelnic.BaudRate.ToString());
        Write(section, "ConnectionMethod", AppConfig.Levelnic.ConnectionMethod.ToString());
        Write(section, "AcquisitionTiming", AppConfig.Levelnic.AcquisitionTiming.ToString());

        section = GetSectionString(IniSection.System);
        Write(section, "FontSize", AppConfig.System.FontSize.ToString());
        Write(section, "DarkMode", AppConfig.System.DarkMode ? "1" : "0");
        Write(section, "StartPage", AppConfig.System.StartPage.ToString());
        Write(section, "BeepError", AppConfig.System.BeepError ? "1" : "0");
        Write(section, "BeepAcquire", AppConfig.System.BeepAcquire ? "1" : "0");
        Write(section, "DecimalSeparator", AppConfig.System.DeciamlSeparator);
        Write(section, "MenuBar", AppConfig.System.MenuBar ? "1" : "0");
        Write(section, "StartGuidance", AppConfig.System.StartGuidance ? "1" : "0");

        section = GetSectionString(IniSection.StGraph);
        Write(section, "SideZero", AppConfig.StraightnessGraph.SideZero);
        Write(section, "Straightness", AppConfig.StraightnessGraph.Straightness);
        Write(section, "ReferenceLine", AppConfig.StraightnessGraph.ReferenceLine);
        Write(section, "GridLine", AppConfig.StraightnessGraph.GridLine);
        Write(section, "Background", AppConfig.StraightnessGraph.Background);

        section = GetSectionString(IniSection.FlGraph);
        Write(section, "DisplacementPlus", AppConfig.FlatnessGraph.DisplacementPlus);
        Write(section, "DisplacementMinus", AppConfig.FlatnessGraph.DisplacementMinus);
        Write(section, "MeasuredLine", AppConfig.FlatnessGraph.MeasuredLine);
        Write(section, "ReferenceLine", AppConfig.FlatnessGraph.ReferenceLine);
        Write(section, "ReferencePlane", AppConfig.FlatnessGraph.ReferencePlane);
        Write(section, "Background", AppConfig.FlatnessGraph.Background);
    }

    #endregion Public Method

    #region Private Method

    /// <summary>
    /// The buffer holds 1024 characters, so longer stored values come back cut short; a missing
    /// file throws instead of returning the default.
    /// </summary>
    private string Read(string section, string key, string defaultValue)
    {
        // INIファイルが指定されたパスに存在しているかチェック
        if (File.Exists(_fullPath))
        {
            // 読み込んだ結果を返す変数
            StringBuilder retVal = new StringBuilder(1024);
            // GetPrivateProfileStringメソッドを呼び出して読み込み
            GetPrivateProfileString(section, key, defaultValue, retVal, 1024, _fullPath);
            return retVal.ToString();
        }
        else
        {
            // ファイルが無ければ例外
            throw new FileNotFoundException(
                "構成ファイルがアプリケーションと同階層のフォルダにありません。"
            );
        }
    }

    private bool Write(string section, string key, string value)
    {
        // WritePrivateProfileStringメソッドを呼出し
        return WritePrivateProfileString(section, key, value, _fullPath);
    }

    /// <summary>
    /// Appends an empty line at the end of the file after the key write; it separates sections only
    /// because the key just written belongs to the last section in the file. Returns the result of
    /// the key write, while the append throws on I/O failure.
    /// </summary>
    private bool WriteWithNewLine(string section, string key, string value)
    {
        var retVal = Write(section, key, value);
        using (StreamWriter sw = new StreamWriter(_fullPath, append: true))
        {
            sw.WriteLine();
        }
        return retVal;
    }

    /// <summary>
    /// A null value makes WritePrivateProfileString remove only this key; throws if the file is
    /// missing.
    /// </summary>
    private bool DeleteKey(string section, string key)
    {
        // INIファイルが指定されたパスに存在しているかチェック
        if (File.Exists(_fullPath))
        {
            // Keyの削除
            return Write(section, key, null);
        }
        else
        {
            // ファイルが無ければ例外
            throw new FileNotFoundException(
                "構成ファイルがアプリケーションと同階層のフォルダにありません。"
            );
        }
    }

    /// <summary>
    /// A null key removes the whole section together with all its keys.
    /// </summary>
    private bool DeleteSection(string section)
    {
        // INIファイルが指定されたパスに存在しているかチェック
        if (File.Exists(_fullPath))
        {
            // Sectionを削除
            return Write(section, null, null);
        }
        else
        {
            // ファイルが無ければ例外
            throw new FileNotFoundException(
                "構成ファイルがアプリケーションと同階層のフォルダにありません。"
            );
        }
    }

    /// <summary>
    /// Rewrites the whole file with a "; " comment line inserted before the first header matching
    /// section, ignoring case and surrounding spaces. For example the lines "[App]",
    /// "Version=0.0.0" become "; text", "[App]", "Version=0.0.0".
    /// </summary>
    private void AddCommentBeforeSection(string section, string comment)
    {
        // INIファイルが存在するかチェック
        if (!File.Exists(_fullPath))
        {
            throw new FileNotFoundException(
                "構成ファイルがアプリケーションと同階層のフォルダにありません。"
            );
        }

        // 既存のINIファイルを読み込み
        List<string> lines = new List<string>(File.ReadAllLines(_fullPath));

        // 指定されたセクションの前にコメントを追加
        string sectionHeader = $"[{section}]";
        bool sectionFound = false;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Trim().Equals(sectionHeader, StringComparison.OrdinalIgnoreCase))
            {
                lines.Insert(i, $"; {comment}");
                sectionFound = true;
                break;
            }
        }

        if (!sectionFound)
        {
            // Thrown before anything is written, so the file stays unchanged when no header
            // matches.
            throw new InvalidOperationException($"指定されたセクション {section} が見つかりません。");
        }

        // 修正された内容を書き込み
        File.WriteAllLines(_fullPath, lines);
    }

    /// <summary>
    /// Any value outside the listed members maps to an empty section name.
    /// </summary>
    private string GetSectionString(IniSection iniSection)
    {
        return iniSection switch
        {
            IniSection.App => "App",
            IniSection.Levelnic => "Levelnic",
            IniSection.System => "System",
            IniSection.StGraph => "StGraph",
            IniSection.FlGraph => "FlGraph",
            _ => "",
        };
    }

    #endregion Private Method
}
