/*
 * Starts the application. It decrypts an embedded native library that matches the process bitness,
 * writes it into a new per-run temp folder and loads it. It then reads the license from a hardware
 * key, loads the configuration, applies font sizes, prepares folders and language resources,
 * stores the configuration in application properties and shows the main window. The license
 * results live in static properties (FeatureLicense, SerialCode, Edition) that other code reads
 * afterwards. RequestLicense calls into the loaded library, so loading has to come first. OnExit
 * frees that library before deleting the temp folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Resources.Libraries;
using Talrovel.Services;
using Talrovel.Views;

namespace Talrovel
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        // ライブラリ復号キー・IV
        private readonly byte[] DecryptKey_x64 = Convert.FromBase64String("PLACEHOLDERKEYX64AAAAA==");
        private readonly byte[] DecryptIV_x64 = Convert.FromBase64String("PLACEHOLDERIVX64AAAAAA==");
        private readonly byte[] DecryptKey_x86 = Convert.FromBase64String("PLACEHOLDERKEYX86AAAAA==");
        private readonly byte[] DecryptIV_x86 = Convert.FromBase64String("PLACEHOLDERIVX86AAAAAA==");

        /// <summary>
        /// 機能ライセンスを取得。
        /// </summary>
        public static uint FeatureLicense { get; private set; } = 0;

        /// <summary>
        /// シリアルコードを取得。
        /// </summary>
        public static string SerialCode { get; private set; } = string.Empty;

        /// <summary>
        /// エディションを取得・設定。
        /// </summary>
        public static Enums.Edition Edition { get; set; } = Enums.Edition.Trial;

        /// <summary>
        /// ランタイム同梱かどうかを取得。
        /// </summary>
        public static bool IsWithRuntime { get; private set; } = true;

        /// <summary>
        /// メジャーバージョンを取得。
        /// </summary>
        public static uint MajorVersion { get; private set; } = 1;

        /// <summary>
        /// マイナーバージョンを取得。
        /// </summary>
        public static uint MinorVersion { get; private set; } = 1;

        /// <summary>
        /// リリースバージョンを取得。
        /// </summary>
        public static uint ReleaseVersion { get; private set; } = 1;

        /// <summary>
        /// 起動時処理。
        /// </summary>
        /// <param name="e">イベント引数。</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // [ハードウェアキー用ライブラリの展開]
            string resourceName = Environment.Is64BitProcess ?
                "Talrovel.Resources.Libraries.x64.Rockey2.dll.enc" : "Talrovel.Resources.Libraries.x86.Rockey2.dll.enc";
            using Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                ?? throw new Exception("リソース " + resourceName + " が見つかりません。");
            using MemoryStream memoryStream = new MemoryStream();
            // The whole encrypted resource is buffered in memory because the decryption call takes
            // a byte array.
            resourceStream.CopyTo(memoryStream);
            byte[] encryptedBytes = memoryStream.ToArray();
            // The key/IV pair is chosen by the same bitness test as the resource name, so each
            // library is decrypted with its own pair.
            byte[] dllBytes = Environment.Is64BitProcess ?
                DllCrypto.Decrypt(encryptedBytes, DecryptKey_x64, DecryptIV_x64) :
                DllCrypto.Decrypt(encryptedBytes, DecryptKey_x86, DecryptIV_x86);

            // A new GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder
            // under the user temp path, so concurrent instances do not write over each other's
            // DLL.
            string tempDirectory = Path.Combine(Path.GetTempPath(), "talrovel_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDirectory);
            // Recorded so OnExit can delete the folder and everything written into it.
            TempFileDirectory = tempDirectory;

            string dllPath = Path.Combine(tempDirectory, "Rockey2.dll");
            File.WriteAllBytes(dllPath, dllBytes);
            // This must run before RequestLicense below, which calls the hardware-key functions of
            // this library.
            Rockey2.Load(dllPath);

            // [ライセンス取得]
            RequestLicense();

            // [構成ファイル読込]
            ConfigInfoManager configManager = new ConfigInfoManager(true, true);
            // The configured index selects one of the numbered font-size resource sets; see
            // SetCommonFontSize for how the keys are built.
            SetCommonFontSize(configManager.AppConfig.System.FontSize);

            // [テンプレートフォルダ作成]
            Directory.CreateDirectory("TEMPLATE");

            // [アップデータの削除]
            if (Directory.Exists(Path.GetDirectoryName(AppUpdater.UpdateProgramPath)))
                Directory.Delete(Path.GetDirectoryName(AppUpdater.UpdateProgramPath)!, true);

            // [言語リソース設定]
            LocaleController.SetLanguageResource("");

            // MainWindow's constructor reads the configuration from this key and throws if it is
            // absent, so it has to be stored before the window is created.
            Application.Current.Properties[ConfigInfo.AppPropsKey] = configManager.AppConfig;

            // The window is created last, so license, font sizes and language resources are
            // already set when it builds its menu and checks for updates.
            new MainWindow().Show();
        }

        /// <summary>
        /// 終了時処理。
        /// </summary>
        /// <param name="e">イベント引数。</param>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // The library is freed before the temp folder is deleted, because Windows does not
            // allow deleting the file of a module that is still loaded.
            NativeDllLoader.TryFreeLibrary(Rockey2.ModuleHandle);

            try
            {
                // Deletion is skipped when no folder was recorded. Any failure, such as a file
                // still in use, is shown in a message box instead of being thrown during exit.
                if (!string.IsNullOrEmpty(TempFileDirectory) && Directory.Exists(TempFileDirectory))
                    Directory.Delete(TempFileDirectory, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("削除失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// 埋め込みリソースの DLL をファイルに展開。
        /// </summary>
        /// <param name="resourceName">リソース名。</param>
        /// <param name="outputFolder">出力先フォルダ。</param>
        /// <param name="outputFileName">出力ファイル名。</param>
        /// <returns>出力ファイルパス。</returns>
        public static string ExtractDllFromResource(string resourceName, string outputFolder, string outputFileName)
        {
            // FileMode.Create below overwrites any existing file at this path. The resource is
            // looked up before the folder is created, so a missing resource throws without
            // creating anything.
            string outputPath = Path.Combine(outputFolder, outputFileName);
            using Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                ?? throw new Exception("埋め込みリソース '" + resourceName + "' が見つかりません。");
            Directory.CreateDirectory(outputFolder);
            using FileStream fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            resourceStream.CopyTo(fileStream);
            return outputPath;
        }

        /// <summary>
        /// 共通フォントサイズ設定。
        /// </summary>
        /// <param name="fontSizeIndex">フォントサイズのインデックス。</param>
        public static void SetCommonFontSize(int fontSizeIndex)
        {
            // Each size slot has numbered variants in the application resources. With index 2, for
            // example, FontSize_Medium_2 is read and stored under FontSize_Medium, so the five
            // generic keys point at the chosen set. A missing numbered key reads as null, and null
            // is what gets stored.
            string xSmallKey = $"FontSize_XSmall_{fontSizeIndex}";
            string smallKey = $"FontSize_Small_{fontSizeIndex}";
            string mediumKey = $"FontSize_Medium_{fontSizeIndex}";
            string largeKey = $"FontSize_Large_{fontSizeIndex}";
            string xLargeKey = $"FontSize_XLarge_{fontSizeIndex}";

            Application.Current.Resources["FontSize_XSmall"] = Application.Current.Resources[xSmallKey];
            Application.Current.Resources["FontSize_Small"] = Application.Current.Resources[smallKey];
            Application.Current.Resources["FontSize_Medium"] = Application.Current.Resources[mediumKey];
            Application.Current.Resources["FontSize_Large"] = Application.Current.Resources[largeKey];
            Application.Current.Resources["FontSize_XLarge"] = Application.Current.Resources[xLargeKey];
        }

        /// <summary>
        /// バージョン文字列を取得。
        /// </summary>
        /// <param name="special">付加文字列。</param>
        /// <returns>バージョン文字列。</returns>
        public static string GetVersionString(string special = "")
        {
            // With all versions at 1 and no argument the result is "1.1.1 " with a trailing space,
            // because the space is always inserted before special.
            return $"{MajorVersion}.{MinorVersion}.{ReleaseVersion} {special}";
        }

        /// <summary>
        /// リソース文字列を取得。
        /// </summary>
        /// <param name="resourceKey">リソースキー。</param>
        /// <returns>リソース文字列。</returns>
        public static string GetResource(string resourceKey)
        {
            try
            {
                // A missing key yields null, which the cast lets through. A value that is not a
                // string fails the cast, and that failure is replaced with a generic exception.
                return (string)Application.Current.Resources[resourceKey];
            }
            catch
            {
                throw new Exception("Invalid resource key.");
            }
        }

        /// <summary>
        /// ハードウェアキーからライセンス情報を取得。
        /// </summary>
        public static void RequestLicense()
        {
            // The Demo edition skips the hardware key entirely and keeps whatever license values
            // are already set.
            if (Edition == Enums.Edition.Demo)
                return;

            // Only a result of exactly 1 goes on to read the key; any other result forces the
            // Trial edition.
            if (Rockey2.RY2_Find() == 1)
            {
                int hardwareId = 0;
                // The fixed second argument is passed as is; the hardware id it returns is not
                // used afterwards.
                int handle = Rockey2.RY2_Open(1, -375834710, ref hardwareId);
                StringBuilder buffer = new StringBuilder("0", 512);

                // 機能ライセンス
                if (Rockey2.RY2_Read(handle, 0, buffer) == 0)
                {
                    // The text read from block 0 is parsed as an unsigned integer. For example,
                    // "5" sets FeatureLicense to 5 and the edition to Full, "0" leaves the edition
                    // unchanged, and unparsable text resets the license to 0. A failed read leaves
                    // both untouched.
                    if (uint.TryParse(buffer.ToString(), out uint license))
                    {
                        FeatureLicense = license;
                        if (FeatureLicense > 0)
                            Edition = Enums.Edition.Full;
                    }
                    else
                    {
                        FeatureLicense = 0;
                    }
                }

                // シリアルコード
                buffer.Clear();
                // The buffer is cleared first so leftover license text cannot end up in the serial
                // code. SerialCode is only set when this read returns 0.
                if (Rockey2.RY2_Read(handle, 1, buffer) == 0)
                    SerialCode = buffer.ToString();
            }
            else
            {
                // With no key found, the edition falls back to Trial even if it had been set
                // differently earlier.
                Edition = Enums.Edition.Trial;
            }
        }
    }
}
