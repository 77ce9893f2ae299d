/*
 * Keeps the application settings in app.ini in the working directory, reading and writing each key
 * through the Win32 private-profile functions. The constructor can create the file with default
 * contents and then load it into AppConfig. AppConfig is a ConfigInfo built by six per-section
 * loaders, and each loader supplies a fallback for every key. SaveConfigFile writes AppConfig back
 * key by key, so callers change AppConfig and then save. Reads, key deletion and comment insertion
 * throw FileNotFoundException when the file is absent, while plain writes let the Win32 call
 * create it.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;
using Talrovel.Common.Models;
using static Talrovel.Common.Models.ConfigInfo;

namespace Talrovel.Common.Services
{
    /// <summary>
    /// Each instance is bound to one file path fixed at construction, and AppConfig is the
    /// in-memory copy that SaveConfigFile writes back.
    /// </summary>
    public class ConfigInfoManager
    {
        // Win32 API のインポート
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(
            string section,
            string key,
            string defaultValue,
            StringBuilder retVal,
            int size,
            string filePath);

        /// <summary>
        /// Adds or replaces the key. A null value deletes the key and a null key deletes the whole
        /// section, which DeleteKey and DeleteSection rely on.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(
            string section,
            string key,
            string value,
            string filePath);

        private const string ConfigFileName = "app.ini";
        /// <summary>
        /// Captured from the working directory at construction, so a later directory change doesn't
        /// move the file this instance uses.
        /// </summary>
        private readonly string _fullPath;
        public ConfigInfo AppConfig { get; set; }

        // セクション名のenum
        public enum IniSection
        {
            /// <summary>
            /// CreateConfigFile and SaveConfigFile use these member names verbatim as section
            /// names, while the loaders use matching string literals, so renaming a member also
            /// means changing those literals.
            /// </summary>
            App,
            Levelnic,
            System,
            StGraph,
            FlGraph,
            PitchRoll,
        }

        /// <summary>
        /// With the defaults, a missing file is created with default values and then loaded. With
        /// createWhenNotExist false and loadFile true, a missing file makes loading throw
        /// FileNotFoundException. With loadFile false, AppConfig is a fresh ConfigInfo and the file
        /// isn't read.
        /// </summary>
        public ConfigInfoManager(bool createWhenNotExist = true, bool loadFile = true)
        {
            // 処理実行時のパスを取得する
            string executionPath = Environment.CurrentDirectory;
            _fullPath = Path.Combine(executionPath, ConfigFileName);

            // 構成ファイルが無い場合は作成する
            if (!File.Exists(ConfigFileName) && createWhenNotExist)
            {
                // The existence check uses the bare file name, which resolves against the same
                // working directory that _fullPath was built from.
                CreateConfigFile();
            }

            // 構成ファイルをロードする
            if (loadFile)
            {
                AppConfig = LoadConfigFile();
            }
            else
            {
                AppConfig = new ConfigInfo();
            }

        }

        /// <summary>
        /// Iniファイル作成メソッド
        /// </summary>
        public void CreateConfigFile()
        {
            // Deleting first leaves the file holding only the defaults below, since the profile
            // API would otherwise update old keys in place and keep any others.
            if (File.Exists(_fullPath))
            {
                File.Delete(_fullPath);
            }
            // App must be written first because AddCommentBeforeSection needs the [App] header
            // already in the file. WriteWithNewLine on the last key of each section appends a
            // blank line, so the next section, which the profile API adds at the end of the file,
            // starts after an empty line.
            WriteWithNewLine(IniSection.App.ToString(), "Version", "0.0.0");    // セクション追加
            // Each comment is inserted directly above [App], so the two calls leave the comments
            // in call order: first comment, second comment, then the header.
            AddCommentBeforeSection(IniSection.App.ToString(), "This file is the configuration file for application.");
            // The trailing Environment.NewLine becomes a blank line between this comment and [App]
            // when the lines are rewritten.
            AddCommentBeforeSection(IniSection.App.ToString(), "Do not modify the contents of the file as this may result in unintended behavior." + Environment.NewLine);
            // An empty YourLevelnic stays empty on load, because the DL-S4W fallback in
            // LoadConfigLevelnic applies only when the key is missing, not when it is blank.
            Write(IniSection.Levelnic.ToString(), "YourLevelnic", "");
            Write(IniSection.Levelnic.ToString(), "ComPort", "");
            Write(IniSection.Levelnic.ToString(), "BaudRate", "1200");
            Write(IniSection.Levelnic.ToString(), "ConnectionMethod", "0");
            WriteWithNewLine(IniSection.Levelnic.ToString(), "AcquisitionTiming", "0");
            Write(IniSection.System.ToString(), "FontSize", "3");
            Write(IniSection.System.ToString(), "DarkMode", "0");
            Write(IniSection.System.ToString(), "StartPage", "StartPage");
            Write(IniSection.System.ToString(), "BeepError", "0");
            Write(IniSection.System.ToString(), "BeepAcquire", "0");
            Write(IniSection.System.ToString(), "MenuBar", "0");
            WriteWithNewLine(IniSection.System.ToString(), "StartGuidance", "1");
            Write(IniSection.StGraph.ToString(), "SideZero", "#66cdaa");
            Write(IniSection.StGraph.ToString(), "Straightness", "#ffa500");
            Write(IniSection.StGraph.ToString(), "ReferenceLine", "#a9a9a9");
            Write(IniSection.StGraph.ToString(), "GridLine", "#a9a9a9");
            WriteWithNewLine(IniSection.StGraph.ToString(), "Background", "#fffff0");
            Write(IniSection.FlGraph.ToString(), "DisplacementPlus", "#0000ff");
            Write(IniSection.FlGraph.ToString(), "DisplacementMinus", "#ff0000");
            Write(IniSection.FlGraph.ToString(), "MeasuredLine", "#000000");
            Write(IniSection.FlGraph.ToString(), "ReferenceLine", "#000000");
            Write(IniSection.FlGraph.ToString(), "ReferencePlane", "#f5f5dc");
            WriteWithNewLine(IniSection.FlGraph.ToString(), "Background", "#ffffff");
            WriteWithNewLine(IniSection.PitchRoll.ToString(), "MachineShape", "1");
            Log.Information("Created config file.");
        }

        /// <summary>
        /// アプリケーションの構成ファイルを読み込む
        /// </summary>
        /// <returns> AppConfig: アプリケーションの構成情報</returns>
        private CiApp LoadConfigApp()
        {
            // A missing Version key reads as an empty string.
            var app = new CiApp()
            {
                Version = this.Read("App", "Version", ""),
            };
            return app;
        }

        private CiLevelnic LoadConfigLevelnic()
        {
            // Numeric keys fall back when missing or unparsable. BaudRate "abc" or an empty value
            // gives 1200, and ConnectionMethod "300" fails byte parsing and gives 0.
            // AcquisitionTiming falls back to 1.
            var levelnic = new CiLevelnic
            {
                YourLevelnic = this.Read("Levelnic", "YourLevelnic", "DL-S4W"),
                ComPort = this.Read("Levelnic", "ComPort", ""),
                BaudRate = int.TryParse(this.Read("Levelnic", "BaudRate", ""), out int baudRate) ? baudRate : 1200,
                ConnectionMethod = byte.TryParse(this.Read("Levelnic", "ConnectionMethod", ""), out byte method) ? method : (byte)0,
                AcquisitionTiming = byte.TryParse(this.Read("Levelnic", "AcquisitionTiming", ""), out byte timing) ? timing : (byte)1
            };
            return levelnic;
        }

        private CiSystem LoadConfigSystem()
        {
            // Flags are true only for the exact text "1", so "true", "yes" or "2" all read as
            // false. FontSize falls back to 3 when its text is not a byte value.
            var system = new CiSystem
            {
                FontSize = byte.TryParse(this.Read("System", "FontSize", ""), out byte font) ? font : (byte)3,
                DarkMode = this.Read("System", "DarkMode", "0") == "1",
                StartPage = this.Read("System", "StartPage", "StartPage"),
                BeepError = this.Read("System", "BeepError", "0") == "1",
                BeepAcquire = this.Read("System", "BeepAcquire", "0") == "1",
                MenuBar = this.Read("System", "MenuBar", "0") == "1",
                StartGuidance = this.Read("System", "StartGuidance", "1") == "1",
            };
            return system;
        }

        private CiStraightnessGraph LoadConfigStraightnessGraph()
        {
            // Colour strings are returned exactly as stored, without validation. Each default
            // applies only when its key is absent.
            var sg = new CiStraightnessGraph
            {
                SideZero = this.Read("StGraph", "SideZero", "#66cdaa"),
                Straightness = this.Read("StGraph", "Straightness", "#ffa500"),
                ReferenceLine = this.Read("StGraph", "ReferenceLine", "#a9a9a9"),
                GridLine = this.Read("StGraph", "GridLine", "#a9a9a9"),
                Background = this.Read("StGraph", "Background", "#fffff0"),
            };
            return sg;
        }

        private CiFlatnessGraph LoadConfigFlatnessGraph()
        {
            // Missing keys in this section become empty strings rather than colours, so callers
            // must handle "" for any absent entry.
            var fg = new CiFlatnessGraph
            {
                DisplacementPlus = this.Read("FlGraph", "DisplacementPlus", ""),
                DisplacementMinus = this.Read("FlGraph", "DisplacementMinus", ""),
                MeasuredLine = this.Read("FlGraph", "MeasuredLine", ""),
                ReferenceLine = this.Read("FlGraph", "ReferenceLine", ""),
                ReferencePlane = this.Read("FlGraph", "ReferencePlane", ""),
                Background = this.Read("FlGraph", "Background", ""),
            };
            return fg;
        }

        private CiPitchRoll LoadConfigPitchRoll() 
        {
            // MachineShape reads as 1 both when the key is absent and when its text isn't an
            // integer.
            var pr = new CiPitchRoll
            {
                MachineShape = int.TryParse(this.Read("PitchRoll", "MachineShape", "1"), out int shape) ? shape : 1,
            };
            return pr;
        }

        /// <summary>
        /// When the file is missing, the first Read in LoadConfigApp throws FileNotFoundException.
        /// Its message is logged and the same exception is rethrown, so no partial ConfigInfo is
        /// ever returned.
        /// </summary>
        public ConfigInfo LoadConfigFile()
        {
            try
            {

                var config = new ConfigInfo
                {
                    App = this.LoadConfigApp(),
                    Levelnic = this.LoadConfigLevelnic(),
                    System = this.LoadConfigSystem(),
                    StraightnessGraph = this.LoadConfigStraightnessGraph(),
                    FlatnessGraph = this.LoadConfigFlatnessGraph(),
                    PitchRoll = this.LoadConfigPitchRoll()
                };
                return config;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// アプリケーションの構成ファイルを保存する
        /// </summary>
        public void SaveConfigFile()
        {
            // Every sub-object of AppConfig must be non-null, as must the values passed through
            // ToString. Otherwise the save stops partway with the earlier keys already written.
            // Write results are not checked.
            this.Write(nameof(IniSection.App), "Version", this.AppConfig.App.Version);
            this.Write(nameof(IniSection.Levelnic), "YourLevelnic", this.AppConfig.Levelnic.YourLevelnic.ToString());
            this.Write(nameof(IniSection.Levelnic), "ComPort", this.AppConfig.Levelnic.ComPort);
            this.Write(nameof(IniSection.Levelnic), "BaudRate", this.AppConfig.Levelnic.BaudRate.ToString());
            this.Write(nameof(IniSection.Levelnic), "ConnectionMethod", this.AppConfig.Levelnic.ConnectionMethod.ToString());
            this.Write(nameof(IniSection.Levelnic), "AcquisitionTiming", this.AppConfig.Levelnic.AcquisitionTiming.ToString());
            this.Write(nameof(IniSection.System), "FontSize", this.AppConfig.System.FontSize.ToString());
            // Booleans are stored as "1" or "0" to match the exact-"1" test in LoadConfigSystem.
            this.Write(nameof(IniSection.System), "DarkMode", this.AppConfig.System.DarkMode ? "1" : "0");
            this.Write(nameof(IniSection.System), "StartPage", this.AppConfig.System.StartPage.ToString());
            this.Write(nameof(IniSection.System), "BeepError", this.AppConfig.System.BeepError ? "1" : "0");
            this.Write(nameof(IniSection.System), "BeepAcquire", this.AppConfig.System.BeepAcquire ? "1" : "0");
            // Removes DecimalSeparator from [System] on each save, so the key doesn't stay in the
            // file; it is never loaded into AppConfig.
            this.DeleteKey(nameof(IniSection.System), "DecimalSeparator");
            this.Write(nameof(IniSection.System), "MenuBar", this.AppConfig.System.MenuBar ? "1" : "0");
            this.Write(nameof(IniSection.System), "StartGuidance", this.AppConfig.System.StartGuidance ? "1" : "0");
            this.Write(nameof(IniSection.StGraph), "SideZero", this.AppConfig.StraightnessGraph.SideZero);
            this.Write(nameof(IniSection.StGraph), "Straightness", this.AppConfig.StraightnessGraph.Straightness);
            this.Write(nameof(IniSection.StGraph), "ReferenceLine", this.AppConfig.StraightnessGraph.ReferenceLine);
            this.Write(nameof(IniSection.StGraph), "GridLine", this.AppConfig.StraightnessGraph.GridLine);
            this.Write(nameof(IniSection.StGraph), "Background", this.AppConfig.StraightnessGraph.Background);
            this.Write(nameof(IniSection.FlGraph), "DisplacementPlus", this.AppConfig.FlatnessGraph.DisplacementPlus);
            this.Write(nameof(IniSection.FlGraph), "DisplacementMinus", this.AppConfig.FlatnessGraph.DisplacementMinus);
            this.Write(nameof(IniSection.FlGraph), "MeasuredLine", this.AppConfig.FlatnessGraph.MeasuredLine);
            this.Write(nameof(IniSection.FlGraph), "ReferenceLine", this.AppConfig.FlatnessGraph.ReferenceLine);
            this.Write(nameof(IniSection.FlGraph), "ReferencePlane", this.AppConfig.FlatnessGraph.ReferencePlane);
            this.Write(nameof(IniSection.FlGraph), "Background", this.AppConfig.FlatnessGraph.Background);
            this.Write(nameof(IniSection.PitchRoll), "MachineShape", this.AppConfig.PitchRoll.MachineShape.ToString());
        }

        /// <summary>
        /// Iniファイルから値を読み込むメソッド
        /// </summary>
        /// <param name="section">セクション名</param>
        /// <param name="key">キー名</param>
        /// <param name="defaultValue">初期値</param>
        /// <returns>読み込んだ値</returns>
        private string Read(string section, string key, string defaultValue)
        {
            // The 1024-character buffer limits values to 1023 characters, and longer ones come
            // back truncated.
            if (File.Exists(_fullPath))
            {
                var stringBuilder = new StringBuilder(1024);
                GetPrivateProfileString(section, key, defaultValue, stringBuilder, 1024, _fullPath);
                return stringBuilder.ToString();
            }
            else
            {
                throw new FileNotFoundException("構成ファイルがアプリケーションと同階層のフォルダにありません。");
            }
        }

        /// <summary>
        /// Iniファイルに値を書き込むメソッド
        /// </summary>
        /// <param name="section">セクション名</param>
        /// <param name="key">キー名</param>
        /// <param name="value">値</param>
        /// <returns>成否</returns>
        private bool Write(string section, string key, string value)
        {
            // Returns the Win32 result, so a failed write shows up only as false and raises no
            // exception.
            return WritePrivateProfileString(section, key, value, _fullPath);
        }

        /// <summary>
        /// Iniファイルに値を書き込むメソッド
        /// ファイル末尾に改行を加える
        /// </summary>
        /// <param name="section">セクション名</param>
        /// <param name="key">キー名</param>
        /// <param name="value">値</param>
        /// <returns>成否</returns>
        private bool WriteWithNewLine(string section, string key, string value)
        {
            // The blank line goes at the end of the file, not after this key. It therefore
            // separates sections only when this key's section is last in the file, as during
            // CreateConfigFile.
            var resultWrite = Write(section, key, value);
            using (StreamWriter writer = new StreamWriter(_fullPath, true))
            {
                // 新しい行を書き込む
                writer.WriteLine();
                return resultWrite;
            }
        }

        /// <summary>
        /// Iniファイルの指定したキーを削除するメソッド
        /// </summary>
        /// <param name="section">セクション名</param>
        /// <param name="key">キー名</param>
        /// <returns>成否</returns>
        private bool DeleteKey(string section, string key)
        {
            if (File.Exists(_fullPath))
            {
                // Passing a null value makes the Win32 call remove the key instead of writing it.
                return WritePrivateProfileString(section, key, null, _fullPath);
            }
            else
            {
                throw new FileNotFoundException("構成ファイルがアプリケーションと同階層のフォルダにありません。");
            }
        }

        /// <summary>
        /// Iniファイルの指定したセクションを削除するメソッド
        /// </summary>
        /// <param name="section">セクション名</param>
        /// <returns>成否</returns>
        private bool DeleteSection(string section)
        {
            if (File.Exists(_fullPath))
            {
                // A null key removes the section header together with all of its keys.
                return WritePrivateProfileString(section, null, null, _fullPath);
            }
            else
            {
                throw new FileNotFoundException("構成ファイルがアプリケーションと同階層のフォルダにありません。");
            }
        }

        /// <summary>
        /// Reads all lines, inserts "; " plus the comment directly above the first line whose
        /// trimmed text equals the section header (ignoring case), and rewrites the file. Line
        /// breaks inside the comment become extra lines when the file is written.
        /// </summary>
        private void AddCommentBeforeSection(string section, string comment)
        {
            if (!File.Exists(_fullPath))
                throw new FileNotFoundException("構成ファイルがアプリケーションと同階層のフォルダにありません。");

            var lines = new List<string>(File.ReadAllLines(_fullPath));
            string target = $"[{section}]";

            bool found = false;

            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals(target, StringComparison.OrdinalIgnoreCase))
                {
                    // コメントを1行挿入してセクションの上に置く
                    lines.Insert(i, "; " + comment);
                    found = true;
                    break;
                }
            }

            // When the header is not found, the method throws before anything is written, so the
            // file is left unchanged.
            if (!found)
                throw new InvalidOperationException($"指定されたセクション {section} が見つかりません。");

            File.WriteAllLines(_fullPath, lines);
        }
    }
}
