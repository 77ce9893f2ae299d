/*
 * Hosts the settings dialog, where radio buttons choose which settings page a Frame shows, with
 * fades between pages and a slide-and-fade on opening and closing. Settings sit in application
 * properties as one aggregate ConfigInfo plus one entry per section, and LoadAndSetConfig splits
 * the aggregate into those section entries for the pages to edit. Save gathers the sections back
 * into the aggregate and calls SaveConfigFile. The close button puts a newly built manager's
 * AppConfig in place. Default creates and loads a fresh config file and rebuilds the current page.
 * OpenDialog passes the main window's bounds for centring, dims it during the modal call and
 * restores it in a finally block.
 */
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.Views;
using Talrovel.Enums;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Talrovel.Views.Settings
{
    public partial class SettingsContainer : Window
    {
        #region 画面呼出元から受け取るプロパティ
        /// <summary>
        /// 呼出元の幅（WindowStateがMaximumのときは、画面の幅）
        /// </summary>
        public double ParentWindowWidth { get; set; }

        /// <summary>
        /// 呼出元の高さ（WindowStateがMaximumのときは、画面の高さ）
        /// </summary>
        public double ParentWindowHeight { get; set; }

        /// <summary>
        /// 呼出元の上端位置（WindowStateがMaximumのときは、0）
        /// </summary>
        public double ParentWindowTop { get; set; }

        /// <summary>
        /// 呼出元の左端位置（WindowStateがMaximumのときは、0）
        /// </summary>
        public double ParentWindowLeft { get; set; }
        #endregion

        /// <summary>
        /// Window_Closing cancels the first close request to play the exit animation. With this
        /// flag set, the Close call from the storyboard's Completed handler passes through instead
        /// of starting another animation.
        /// </summary>
        private bool _isClosing = false;                                   // アニメーション中に再度クローズ操作しないためのフラグ
        /// <summary>
        /// Holds the DialogResult captured at the first close request, which is reapplied just
        /// before the final Close.
        /// </summary>
        private bool? _dialogResult = false;                               // ダイアログの結果
        /// <summary>
        /// Replaced by LoadAndSetConfig. In SaveConfig_Click it is refilled with the section
        /// objects read back from application properties before being handed to the manager.
        /// </summary>
        private ConfigInfo _configInfo = new ConfigInfo();                 // アプリ設定情報管理クラス
        /// <summary>
        /// False only until the first page navigation finishes, and passed to every page
        /// constructor. PitchRoll treats it as its fade-in switch, so the first page relies on the
        /// window's own fade.
        /// </summary>
        private bool _changedFirstSource = false;                          // 初期起動時のソースを変更したか
        /// <summary>
        /// Window_Loaded turns this into a checked radio button rather than navigating directly.
        /// </summary>
        private ConfigSource _firstSource = ConfigSource.Levelnic;         //初期起動時のソース

        /// <summary>
        /// 設定画面に表示するソース
        /// </summary>
        public enum ConfigSource
        {
            Levelnic,
            System,
            StraightnessMeasurementSettings,
            FlatnessMeasurementSettings,
            PitchRoll,
            AboutApp,
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SettingsContainer(ConfigSource source = ConfigSource.Levelnic)
        {
            InitializeComponent();
            // Keeps the window invisible until Window_ContentRendered fades it in.
            Opacity = 0;      // アニメ前に透明にしておく（見せたくないため）
            // The section entries are reset from the aggregate during construction.
            // LoadAndSetConfig throws if the aggregate is missing, so no window is created in that
            // case.
            _firstSource = source;

            // 設定値のライセンスを最新化する
            App.RequestLicense();

            // 設定ファイル読込
            LoadAndSetConfig();
        }

        /// <summary>
        /// ウィンドウ読み込み後
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the radio button state is set here. Page loading happens in PageSource_Checked,
            // keyed by the button's Tag.
            switch (_firstSource)
            {
                case ConfigSource.Levelnic:
                    RadioButton_Levelnic.IsChecked = true;
                    break;
                case ConfigSource.System:
                    RadioButton_System.IsChecked = true;
                    break;
                case ConfigSource.StraightnessMeasurementSettings:
                    RadioButton_StraightnessMeasurementSettings.IsChecked = true;
                    break;
                case ConfigSource.FlatnessMeasurementSettings:
                    RadioButton_FlatnessMeasurementSettings.IsChecked = true;
                    break;
                case ConfigSource.PitchRoll:
                    PitchRollRadioButton.IsChecked = true;
                    break;
                case ConfigSource.AboutApp:
                    RadioButton_AboutApp.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// 読み込むページ設定
        /// </summary>
        private async void PageSource_Checked(object sender, RoutedEventArgs e)
        {
            // A sender that is not a RadioButton, or a tag with no case, navigates nowhere, but
            // _changedFirstSource is still set to true below.
            if (sender is RadioButton radioButton && radioButton.Tag is string tag)
            {
                switch (tag)
                {
                    case "Levelnic":
                        await NavigateConfigAsync(new Levelnic(_changedFirstSource));
                        break;
                    case "System":
                        await NavigateConfigAsync(new AppSystem(_changedFirstSource));
                        break;
                    case "Straightness":
                        await NavigateConfigAsync(new GraphColorStraightness(_changedFirstSource));
                        break;
                    case "Flatness":
                        await NavigateConfigAsync(new FlatnessMeasurementSettings(_changedFirstSource));
                        break;
                    case "PitchRoll":
                        await NavigateConfigAsync(new PitchRoll(_changedFirstSource));
                        break;
                    case "AboutApp":
                        await NavigateConfigAsync(new AboutApp(_changedFirstSource));
                        break;
                }
            }

            // Assigned after the awaited navigation, so only the first page is constructed with
            // false.
            _changedFirstSource = true;  // ウィンドウ起動時の読み込みは完了している
        }

        /// <summary>
        /// Config画面のページ外枠を変更する
        /// </summary>
        /// <param name="nextPage">次のページ</param>
        private async Task NavigateConfigAsync(Page nextPage)
        {
            // On the first navigation the frame is still empty, so there is nothing to fade out
            // and the new page is navigated to at once.
            if (Frame_Config.Content is Page currentPage)
            {
                await PageTransition.FadeOutAsync(currentPage);
            }

            Frame_Config.Navigate(nextPage);
        }

        /// <summary>
        /// ウィンドウの描画完了後（アニメ開始できる段階）
        /// </summary>
        private void Window_ContentRendered(object? sender, EventArgs e)
        {
            // Centres the window over the bounds OpenDialog passed in. For example, a parent with
            // Top 100 and Height 800 and a dialog 600 high gives Top = 100 + (800 - 600) / 2 =
            // 200. When the parent is maximized, the origin is 0 and the work area size is used.
            Top = ParentWindowTop + (ParentWindowHeight - Height) / 2;     // 上下位置
            Left = ParentWindowLeft + (ParentWindowWidth - Width) / 2;     // 左右位置

            // Window全体のアニメーション
            var animWindow = new DoubleAnimation
            {
                From = Top + 20,
                To = Top,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // 透過率アニメーション
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(250)
            };

            // Both animations run together for 250 ms. Top slides up from 20 below its final
            // value, for example 220 to 200, while opacity rises from 0 to 1.
            var storyboard = new Storyboard();
            storyboard.Children.Add(animWindow);
            storyboard.Children.Add(fadeIn);

            // アニメーション適用
            Storyboard.SetTarget(animWindow, this);
            Storyboard.SetTargetProperty(animWindow, new PropertyPath(Window.TopProperty));

            Storyboard.SetTarget(fadeIn, this);
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath(OpacityProperty));

            // アニメ開始
            storyboard.Begin();
        }

        /// <summary>
        /// ウィンドウ閉じる時
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // 外側を押した場合はアニメが動作するので、再度の押下はできないように
            if (!_isClosing)
            {
                // Cancelling this first request keeps the window open for the exit animation. The
                // Completed handler below then closes it for real.
                e.Cancel = true;        // まず即クローズを防ぐ
                _isClosing = true;

                // ウィンドウ終了の結果を一時保存
                _dialogResult = DialogResult;

                // Window全体のアニメーション
                var animWindow = new DoubleAnimation
                {
                    From = Top,
                    To = Top + 20,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                // 透過率アニメーション
                var fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(250),
                };

                // Mirror of the opening animation: Top moves 20 down while opacity falls from 1 to
                // 0, over 250 ms.
                var storyboard = new Storyboard();
                storyboard.Children.Add(animWindow);
                storyboard.Children.Add(fadeOut);

                // アニメーション適用
                Storyboard.SetTarget(animWindow, this);
                Storyboard.SetTargetProperty(animWindow, new PropertyPath(Window.TopProperty));

                Storyboard.SetTarget(fadeOut, this);
                Storyboard.SetTargetProperty(fadeOut, new PropertyPath(OpacityProperty));

                // アニメ終了後にウィンドウをクローズ
                storyboard.Completed += (s, args) =>
                {
                    // The Close call here re-enters Window_Closing with _isClosing already true,
                    // so it is not cancelled and the window actually closes.
                    DialogResult = _dialogResult;
                    Close();
                };

                // アニメ開始
                storyboard.Begin();
            }
        }

        /// <summary>
        /// 保存ボタン押下時
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            // アプリ設定情報（集約）にセット（実際のプロパティは値を書き換えると自動で反映される）
            _configInfo.App = Application.Current.Properties[ConfigInfo.CiApp.AppPropsKey] as ConfigInfo.CiApp
                              ?? throw new InvalidOperationException("The configuration file could not be found.");
            // Each section is read back from its own key, so edits the pages made through those
            // objects are included. A missing section throws before anything is saved or closed.
            _configInfo.Levelnic = Application.Current.Properties[ConfigInfo.CiLevelnic.AppPropsKey] as ConfigInfo.CiLevelnic
                             ?? throw new InvalidOperationException("The configuration file could not be found.");
            _configInfo.System = Application.Current.Properties[ConfigInfo.CiSystem.AppPropsKey] as ConfigInfo.CiSystem
                                 ?? throw new InvalidOperationException("The configuration file could not be found.");
            _configInfo.StraightnessGraph = Application.Current.Properties[ConfigInfo.CiStraightnessGraph.AppPropsKey] as ConfigInfo.CiStraightnessGraph
                                 ?? throw new InvalidOperationException("The configuration file could not be found.");
            _configInfo.FlatnessGraph = Application.Current.Properties[ConfigInfo.CiFlatnessGraph.AppPropsKey] as ConfigInfo.CiFlatnessGraph
                                 ?? throw new InvalidOperationException("The configuration file could not be found.");
            _configInfo.PitchRoll = Application.Current.Properties[ConfigInfo.CiPitchRoll.AppPropsKey] as ConfigInfo.CiPitchRoll
                                 ?? throw new InvalidOperationException("The configuration file could not be found.");

            // 保存
            var configInfoManager = new ConfigInfoManager(createWhenNotExist: false, loadFile: false) { AppConfig = _configInfo };

            // 保存するのが目的なので、アプリプロパティを更新したあとはConfigInfoManager内の値を優先する（アプリプロパティ⇒ConfigInfoManager型で上書きハンドリングされていることを想定）
            Application.Current.Properties[ConfigInfo.AppPropsKey] = configInfoManager.AppConfig;

            // The file is written before Close, so the save is done before the exit animation
            // starts.
            configInfoManager.SaveConfigFile();

            Close();
        }

        /// <summary>
        /// ✕ボタン押下時
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // データエラーがあってもそのまま入れ替える
            var configInfoManager = new ConfigInfoManager(createWhenNotExist: true, loadFile: true);

            // アプリプロパティも同様に入れ替える
            Application.Current.Properties[ConfigInfo.AppPropsKey] = configInfoManager.AppConfig;

            // Replaces the aggregate in application properties with the new manager's AppConfig
            // and closes. This path never calls SaveConfigFile.
            Close();
        }

        /// <summary>
        /// 初期値ボタン押下時
        /// </summary>
        private async void Default_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation first. Any result other than Yes leaves the settings and the
            // current page untouched.
            var msgBox = new CustomMessageBox(
                message: (string)FindResource("LR_Msg005"),                        // 初期値に戻しますか?
                title: (string)FindResource("LR_MsgCat000"),                    // 確認
                icon: CustomMessageBoxIcon.Question,
                button: CustomMessageBoxButton.YesNo);

            msgBox.ShowDialog();

            if (msgBox.Result == CustomMessageBoxResult.Yes)
            {
                //　初期値に戻す画面の設定項目前処理（乾電池種類変更での乾電池残量ゲージ変更がないようにしている）
                // 選択中のソースを取得
                var sender1 = Frame_Config.Content as Page;

                // The page shown is captured before the navigation below replaces it. Only
                // Levelnic and GraphColorStraightness get SaveOnUnload switched off, and
                // other page types are left as they are.
                switch (sender1)
                {
                    case Levelnic x:
                        x.SaveOnUnload = false;
                        break;
                    case GraphColorStraightness x:
                        x.SaveOnUnload = false;
                        break;
                }

                // デフォルト値をセット（新規設定ファイル作成）
                var configInfoManager = new ConfigInfoManager(createWhenNotExist: false, loadFile: false);
                // A new config file is created and then loaded as AppConfig. LoadAndSetConfig then
                // spreads the new aggregate over the section keys, so pages built afterwards read
                // the default values.
                configInfoManager.CreateConfigFile();
                configInfoManager.AppConfig = configInfoManager.LoadConfigFile();

                // アプリプロパティを再生成する
                Application.Current.Properties[ConfigInfo.AppPropsKey] = configInfoManager.AppConfig;
                LoadAndSetConfig();

                // アプリのフォントサイズを再設定する
                App.SetCommonFontSize(configInfoManager.AppConfig.System.FontSize);

                //　初期値に戻す画面の設定項目後処理（乾電池種類変更での乾電池残量ゲージ変更がないようにしている）
                if (sender1 is Page page)
                {
                    // The page is rebuilt by matching its Tag, passing true as PageSource_Checked
                    // does after the first navigation. A page without a string Tag, or with a Tag
                    // that matches no case, stays on screen unchanged.
                    if (page.Tag is string str)
                    {
                        switch (str)
                        {
                            case "Levelnic":
                                await NavigateConfigAsync(new Levelnic(true));
                                break;
                            case "System":
                                await NavigateConfigAsync(new AppSystem(true));
                                break;
                            case "Straightness":
                                await NavigateConfigAsync(new GraphColorStraightness(true));
                                break;
                            case "Flatness":
                                await NavigateConfigAsync(new FlatnessMeasurementSettings(true));
                                break;
                            case "PitchRoll":
                                await NavigateConfigAsync(new PitchRoll(true));
                                break;
                            case "AboutApp":
                                await NavigateConfigAsync(new AboutApp(true));
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// アプリ設定情報（集約）を読み込み、アプリプロパティにセットする
        /// </summary>
        private void LoadAndSetConfig()
        {
            // アプリ初期化時にConfigInfoManagerから読み込んだ値を、アプリプロパティからロードする
            _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo
                          ?? throw new InvalidOperationException("The configuration file could not be found.");

            // アプリ設定情報（集約）からプロパティに設定情報を入れる（実際のプロパティなのでこれでアプリの動作が反映される）
            Application.Current.Properties[ConfigInfo.CiApp.AppPropsKey] = _configInfo.App;
            // Each section key receives the same object the aggregate holds, so a page editing a
            // section through its key is editing the aggregate as well.
            Application.Current.Properties[ConfigInfo.CiLevelnic.AppPropsKey] = _configInfo.Levelnic;
            Application.Current.Properties[ConfigInfo.CiSystem.AppPropsKey] = _configInfo.System;
            Application.Current.Properties[ConfigInfo.CiStraightnessGraph.AppPropsKey] = _configInfo.StraightnessGraph;
            Application.Current.Properties[ConfigInfo.CiFlatnessGraph.AppPropsKey] = _configInfo.FlatnessGraph;
            Application.Current.Properties[ConfigInfo.CiPitchRoll.AppPropsKey] = _configInfo.PitchRoll;
        }

        /// <summary>
        /// 画面を開く
        /// </summary>
        public static void OpenDialog(ConfigSource source = ConfigSource.Levelnic)
        {
            // オーナーウィンドウはMainWindow固定で問題ない
            var mainWin = (MainWindow)Application.Current.MainWindow;                            // オーナー

            // 設定画面を開く
            var win = new SettingsContainer(source)
            {
                Owner = mainWin,
                ParentWindowWidth = (mainWin.WindowState == WindowState.Maximized) ? SystemParameters.WorkArea.Width : mainWin.Width,
                ParentWindowHeight = (mainWin.WindowState == WindowState.Maximized) ? SystemParameters.WorkArea.Height : mainWin.Height,
                ParentWindowTop = (mainWin.WindowState == WindowState.Maximized) ? 0 : mainWin.Top,
                ParentWindowLeft = (mainWin.WindowState == WindowState.Maximized) ? 0 : mainWin.Left
            };


            // Dims the main window from 1.0 to 0.6 while the dialog is open.
            mainWin.FadeAnimationByOpacity(1.0, 0.6, 100);

            // The finally block restores the sidebar button and the main window's opacity even if
            // ShowDialog throws.
            try
            {
                // Both sidebar calls are skipped when PageContainer.Current is null.
                PageContainer.Current?.ShowSettingsSidebarButton();
                win.ShowDialog();
            }
            finally
            {
                PageContainer.Current?.RestoreActiveSidebarButton();
                mainWin.FadeAnimationByOpacity(0.6, 1.0, 100);
            }
        }
    }
}
