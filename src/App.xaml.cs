/*
 * Starts the application in a fixed order. OnStartup shows a Demo notice, settles a writable data
 * folder (falling back to a hidden folder under Documents), writes the decrypted native dongle
 * library there if it is missing, and loads it. It then starts a LicenseManager whose status
 * events overwrite the shared static Edition, FeatureLicense and SerialCode. After that it loads
 * settings, applies the font size and language, stores the config in application properties and
 * shows MainWindow. The data folder must be settled before the library path is built, and OnExit
 * frees the native module, deletes the run's temp folder (TempFileDirectory, made after the data
 * folder) and stops the license manager.
 */
using System;
using System.Windows;
using System.IO;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Resources.Libraries;
using Talrovel.Services;
using Serilog;
using System.Reflection;
using Talrovel.Enums;
using Talrovel.Common.Views;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Talrovel;

public partial class App : Application
{
    /// <summary>
    /// Key and IV passed to DllCrypto.Decrypt for the 64-bit embedded library; the two x86 fields
    /// below serve the 32-bit one.
    /// </summary>
    [SuppressMessage("Style", "IDE1006:命名スタイル", Justification = "<保留中>")]
    private readonly byte[] DecryptKey_x64 =
        Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

    [SuppressMessage("Style", "IDE1006:命名スタイル", Justification = "<保留中>")]
    private readonly byte[] DecryptIV_x64 =
        Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

    [SuppressMessage("Style", "IDE1006:命名スタイル", Justification = "<保留中>")]
    private readonly byte[] DecryptKey_x86 =
        Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

    [SuppressMessage("Style", "IDE1006:命名スタイル", Justification = "<保留中>")]
    private readonly byte[] DecryptIV_x86 =
        Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

    /// <summary>
    /// Set from the dongle or from license events; RequestLicense promotes Edition to Full only
    /// when this is above 0.
    /// </summary>
    public static uint FeatureLicense { get; private set; } = 0;
    public static string SerialCode { get; private set; } = string.Empty;
    public static Edition Edition { get; set; } = Edition.Trial;
    public static bool IsWithRuntime { get; private set; } = true;

    /// <summary>
    /// Declared before the version properties because static initializers run in textual order, so
    /// MajorVersion, MinorVersion and ReleaseVersion read an already parsed value.
    /// </summary>
    private static readonly Version ApplicationVersion = GetApplicationVersion();
    public static uint MajorVersion { get; private set; } = (uint)ApplicationVersion.Major;
    public static uint MinorVersion { get; private set; } = (uint)ApplicationVersion.Minor;
    public static uint ReleaseVersion { get; private set; } = (uint)ApplicationVersion.Build;

    /// <summary>
    /// Replaced in OnStartup; this initial instance keeps the property non-null before startup
    /// reaches that point.
    /// </summary>
    public static LicenseManager LicenseManager { get; private set; } = new();

    /// ローカルAppDataフォルダを取得
    public static string LocalAppDataPath { get; private set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TALROVEL"
        );

    /// <summary>
    /// 一時ファイルの展開先ディレクトリを取得。
    /// </summary>
    public static string? TempFileDirectory { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Check Edition
        if (Edition == Edition.Demo)
        {
            // The default shutdown mode closes the app when its last window closes, and the
            // message box is the only window at this point, so closing it could end the process;
            // the previous mode is restored at 82.
            var tempShutdownMode = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Msg_DemoEdition"),
                "Message",
                CustomMessageBoxIcon.Info,
                CustomMessageBoxButton.OK
            );
            ShutdownMode = tempShutdownMode;
        }
        // Check architecture
        if (Environment.Is64BitProcess) { Log.Information("Process is 64-bit."); }
        else { Log.Information("Process is 32-bit."); }

        // Create app data folder
        try
        {
            Directory.CreateDirectory(LocalAppDataPath);
            Log.Information("App data folder created or already created.");
        }
        catch
        {
            // LocalAppDataPath is static and reassigned here, so the DLL path and every later user
            // of it follow the fallback folder.
            LocalAppDataPath = Path.Combine(Environment.GetFolderPath
                (Environment.SpecialFolder.MyDocuments), ".TALROVEL");
            try
            {
                Directory.CreateDirectory(LocalAppDataPath);
            }
            catch (Exception ex)
            {
                // error
                CustomMessageBox.ShowMessage(
                    (string)FindResource("LR_Err301"),
                    (string)FindResource("LR_ErrCat300"),
                    CustomMessageBoxIcon.Error,
                    CustomMessageBoxButton.OK
                );
                // Program.Main only logs ExpectedException, so the message box above is the user's
                // only notice of this failure.
                throw new ExpectedException("", ex);
            }
            var dir = new DirectoryInfo(LocalAppDataPath);
            dir.Attributes = FileAttributes.Hidden;
            Log.Information("A folder was created in an unspecified location.");
        }

        // Create temp folder
        // A fresh GUID directory on every run keeps simultaneous instances from overwriting
        // each other's temporary files. OnExit deletes the directory.
        string tempDirectory = Path.Combine(Path.GetTempPath(), "talrovel_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDirectory);
        TempFileDirectory = tempDirectory;

        //Only when no DLL file has been stored yet
        if ((Environment.Is64BitProcess &&
            !File.Exists(Path.Combine(LocalAppDataPath, "Rockey2_64.dll")))
            || (!Environment.Is64BitProcess &&
            !File.Exists(Path.Combine(LocalAppDataPath, "Rockey2_86.dll"))))
        {
            // Load the embedded DLL resource
            var dllResourceName = Environment.Is64BitProcess
                ? "Talrovel.Resources.Libraries.x64.Rockey2.dll.enc"
                : "Talrovel.Resources.Libraries.x86.Rockey2.dll.enc";

            // The name written at 142 and loaded at 155 uses the same bitness suffix as the
            // existence check, so once a file is present it is never rewritten.
            try
            {
                using Stream resourceStream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(dllResourceName)
                    ?? throw new Exception($"No {dllResourceName} were found.");
                // Copies the resource into memory so Decrypt receives the whole encrypted content
                // as one byte array.
                using var ms = new MemoryStream();
                resourceStream.CopyTo(ms);
                var buffer = ms.ToArray();

                var decryptedData = Environment.Is64BitProcess
                    ? DllCrypto.Decrypt(buffer, DecryptKey_x64, DecryptIV_x64)
                    : DllCrypto.Decrypt(buffer, DecryptKey_x86, DecryptIV_x86);

                File.WriteAllBytes(Path.Combine(LocalAppDataPath,
                    "Rockey2" + (Environment.Is64BitProcess ? "_64" : "_86") + ".dll"),
                    decryptedData);
            }
            catch (Exception ex)
            {
                // Failures here are only logged, and startup continues to the load step below.
                Log.Error(ex, ex.Message);
            }
        }

        // 認証ドングルライブラリ等のロード
        try
        {
            // A load failure shows LR_Err002 and is logged, but startup still continues to
            // licensing.
            Rockey2.Load(Path.Combine(LocalAppDataPath,
                "Rockey2" + (Environment.Is64BitProcess ? "_64" : "_86") + ".dll"));
        }
        catch (Exception ex)
        {
            CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Err002"),
                (string)FindResource("LR_ErrCat000"),
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK
            );
            Log.Error(ex, ex.Message);
        }

        // The handler is attached before StartAsync, so no status change raised once the manager
        // starts is missed.
        LicenseManager = new LicenseManager(TimeSpan.FromSeconds(60), 3);
        LicenseManager.LicenseStatusChanged += LicenseManager_LicenseStatusChanged;
        // If StartAsync has not completed, OnStartup returns to the dispatcher here, and the
        // remaining steps run only after it finishes.
        await LicenseManager.StartAsync();

        // 設定読み込み
        ConfigInfoManager configInfoManager = new(createWhenNotExist: true, loadFile: true);
        // The configured index selects which suffixed font-size set SetCommonFontSize copies into
        // the shared keys.
        SetCommonFontSize(configInfoManager.AppConfig.System.FontSize);

        // Create template folder
        try
        {
            // A relative path, so the folder is created under the current working directory, not
            // under LocalAppDataPath.
            Directory.CreateDirectory("template");
        }
        catch
        {
            CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Err302"),
                (string)FindResource("LR_ErrCat300"),
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK
            );
            // Unlike 111, this is not an ExpectedException, so if it reaches Program.Main it also
            // gets the generic LR_Err003 message.
            throw;
        }

        // Delete update program
        if (Directory.Exists(Path.GetDirectoryName(AppUpdater.UpdateProgramPath)))
        {
            try
            {
                // Deletes the updater's folder recursively; any failure, such as a file still in
                // use, is logged and ignored.
                Directory.Delete(Path.GetDirectoryName(AppUpdater.UpdateProgramPath), true);
            }
            catch (Exception ex)
            {
                Log.Information(ex.Message);
            }
        }

        // set the language
        LocaleController.SetLanguageResource("");

        // Set the completely loaded configure class
        Current.Properties[ConfigInfo.AppPropsKey] = configInfoManager.AppConfig;

        //main window is child level window, when main window is closed, app is closed
        (new Views.MainWindow()).Show();
    }

    /// <summary>
    /// Releases the native library through its module handle, then stops and disposes the license
    /// manager before the base exit handling.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        NativeDllLoader.TryFreeLibrary(Rockey2.ModuleHandle);

        try
        {
            // An empty or already removed directory is skipped. Any deletion error is logged but
            // does not stop shutdown.
            if (!string.IsNullOrEmpty(TempFileDirectory) && Directory.Exists(TempFileDirectory))
            {
                Directory.Delete(TempFileDirectory, true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
        }

        if (LicenseManager != null)
        {
            await LicenseManager.StopAsync();
            LicenseManager.Dispose();
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Copies each suffixed size into its shared name; for example, index 2 copies
    /// FontSize_Medium_2 into FontSize_Medium. An index with no matching keys stores null under the
    /// shared names.
    /// </summary>
    public static void SetCommonFontSize(int fontSizeIndex)
    {
        var xSmallKey = $"FontSize_XSmall_{fontSizeIndex}";
        var smallKey = $"FontSize_Small_{fontSizeIndex}";
        var mediumKey = $"FontSize_Medium_{fontSizeIndex}";
        var largeKey = $"FontSize_Large_{fontSizeIndex}";
        var xLargeKey = $"FontSize_XLarge_{fontSizeIndex}";

        Current.Resources["FontSize_XSmall"] = Current.Resources[xSmallKey];
        Current.Resources["FontSize_Small"] = Current.Resources[smallKey];
        Current.Resources["FontSize_Medium"] = Current.Resources[mediumKey];
        Current.Resources["FontSize_Large"] = Current.Resources[largeKey];
        Current.Resources["FontSize_XLarge"] = Current.Resources[xLargeKey];
    }


    /// <summary>
    /// For example, 1.4.2 with special "beta" gives "1.4.2 beta"; a null, empty or whitespace
    /// special returns the bare "1.4.2".
    /// </summary>
    public static string GetVersionString(string special = "")
    {
        var versionString = $"{MajorVersion}.{MinorVersion}.{ReleaseVersion}";

        if (!string.IsNullOrWhiteSpace(special))
        {
            return versionString + " " + special;
        }
        return versionString;
    }
    /// <summary>
    /// "1.4.2-beta+abc" is split on '-' and '+', and the first piece "1.4.2" is parsed; a missing
    /// attribute or an unparsable piece gives 0.0.0.
    /// </summary>
    private static Version GetApplicationVersion()
    {
        // AssemblyInformationalVersionAttributeを取得
        string? informationalVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        // プレリリースタグやビルドメタデータを取り除いてVersionを解析
        return Version.TryParse(informationalVersion?.Split(['-', '+'],
            StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(), out var version) ? version : new Version(0, 0, 0);
    }

    /// <summary>
    /// A missing key casts null to string and returns null; only a non-string resource makes the
    /// cast throw, which is rewrapped without the original exception attached.
    /// </summary>
    public static string GetResource(string resourceKey)
    {
        try
        {
            return (string)Current.Resources[resourceKey];
        }
        catch
        {
            throw new Exception("Invalid resource key.");
        }
    }

    /// <summary>
    /// Queries the dongle directly, apart from LicenseManager, and does nothing in the Demo
    /// edition.
    /// </summary>
    public static void RequestLicense()
    {
        if (Edition == Edition.Demo)
        {
            return;
        }

        if (Rockey2.RY2_Find() == 1)
        {
            int devHandle = 0;
            var hd = Rockey2.RY2_Open(1, -375834710, ref devHandle);

            StringBuilder r_data = new("0", 512);

            // Read address 0 where is stored the license that letting the user know which features can be used.
            if (Rockey2.RY2_Read(hd, 0, r_data) == 0)
            {
                // Traced: "17" sets FeatureLicense 17 and Edition Full; "0" sets FeatureLicense 0
                // and leaves Edition unchanged; non-numeric text sets FeatureLicense 0.
                if (uint.TryParse(r_data.ToString(), out uint serialCode))
                {
                    FeatureLicense = serialCode;
                    if (FeatureLicense > 0)
                    {
                        Edition = Edition.Full;
                    }
                }
                else
                {
                    FeatureLicense = 0;
                }
            }

            // Empties the buffer so the read of address 1 is not mixed with the text from address
            // 0.
            r_data.Clear();

            // Read address 1 where is stored a secret text.
            if (Rockey2.RY2_Read(hd, 1, r_data) == 0)
            {
                SerialCode = r_data.ToString();
            }
        }
        else
        {
            // When no device is found only Edition drops to Trial, and FeatureLicense and
            // SerialCode keep their previous values.
            Edition = Edition.Trial;
        }

    }

    /// <summary>
    /// Replaces all three statics from the event's current state, so values set by RequestLicense
    /// last only until the next status change.
    /// </summary>
    private void LicenseManager_LicenseStatusChanged(object? sender, LicenseStatusChangedEventArgs e)
    {
        Edition = e.Current.Edition;
        FeatureLicense = e.Current.FeatureLicense;
        SerialCode = e.Current.SerialCode;
    }
}
