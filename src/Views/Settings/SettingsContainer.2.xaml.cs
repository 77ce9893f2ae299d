/*
 * Hosts the settings pages in a dialog window and manages the configuration they share.
 * LoadAndSetConfig splits the ConfigInfo held in application properties into five section objects
 * stored under their own keys, which the pages read and edit; the radio buttons choose which page
 * Frame_Config shows. The save button gathers the sections back into one ConfigInfo and writes the
 * file, while every close reloads ConfigInfo so unsaved edits are dropped. Closing runs in two
 * passes: the first is cancelled so a slide-and-fade animation can play, and the animation's
 * completion closes the window for real. OpenDialog positions the window over the main window and
 * dims it while the dialog is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Talrovel.Common.Models;
using static Talrovel.Common.Models.ConfigInfo;
using Talrovel.Common.Services;
using Talrovel.Common.Views;
using Talrovel.Enums;

namespace Talrovel.Views.Settings;

public partial class SettingsContainer
{
    #region フィールドの定義

    /// <summary>
    /// Set on the first Window_Closing pass; the second pass, started when the exit animation
    /// completes, sees it and lets the close go ahead.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Page chosen by the caller, checked in Window_Loaded.
    /// </summary>
    private ConfigSource _firstSource;
    /// <summary>
    /// False only for the first page navigation, so that page skips its own fade-in while the
    /// window itself fades in; every later page fades in.
    /// </summary>
    private bool _changedFirstSource;
    /// <summary>
    /// Holds DialogResult across the cancelled first close so it can be set again just before the
    /// real close.
    /// </summary>
    private bool? _dialogResult = false;
    /// <summary>
    /// Replaced by LoadAndSetConfig with the object from application properties; the save button
    /// fills its sections and writes it.
    /// </summary>
    private ConfigInfo _configInfo = new ConfigInfo();

    #endregion
    #region プロパティの定義

    /// <summary>
    /// Main-window bounds set by OpenDialog before showing; Window_ContentRendered centres the
    /// dialog within them.
    /// </summary>
    public double ParentWindowWidth { get; set; }
    public double ParentWindowHeight { get; set; }
    public double ParentWindowTop { get; set; }
    public double ParentWindowLeft { get; set; }


    #endregion

    #region コンストラクタ
    /// <summary>
    /// Opacity 0 keeps the window invisible until the entrance animation in Window_ContentRendered.
    /// LoadAndSetConfig runs before any page is created, which matters because Levelnic reads its
    /// section from application properties in its constructor.
    /// </summary>
    public SettingsContainer(ConfigSource source = ConfigSource.Levelnic)
    {
        InitializeComponent();
        Opacity = 0;
        _firstSource = source;
        App.RequestLicense();
        LoadAndSetConfig();
    }

    #endregion
    #region イベントハンドラーの定義

    /// <summary>
    /// ウィンドウが読み込まれた時のイベント処理
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Checking a radio button raises OnCheckedChangeSource, which navigates to that page, so
        // this switch also shows the first page.
        switch (_firstSource)
        {
            case ConfigSource.Levelnic:
                RadioButton_Levelnic.IsChecked = true;
                break;
            case ConfigSource.System:
                RadioButton_System.IsChecked = true;
                break;
            case ConfigSource.GraphColorST:
                RadioButton_GraphColorST.IsChecked = true;
                break;
            case ConfigSource.GraphColorFT:
                RadioButton_GraphColorFT.IsChecked = true;
                break;
            case ConfigSource.AboutApp:
                RadioButton_AboutApp.IsChecked = true;
                break;
        }
    }
    /// <summary>
    /// Throws InvalidOperationException if no ConfigInfo is stored under its key.
    /// </summary>
    private void LoadAndSetConfig()
    {
        _configInfo = (Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo)
                      ?? throw new InvalidOperationException("構成ファイル情報が見つかりませんでした。");

        // Each section goes under its own key so a page can fetch and replace just its part;
        // OnClickSaveConfig collects them from these same keys.
        Application.Current.Properties[CiApp.AppPropsKey] = _configInfo.App;
        Application.Current.Properties[CiLevelnic.AppPropsKey] = _configInfo.Levelnic;
        Application.Current.Properties[CiSystem.AppPropsKey] = _configInfo.System;
        Application.Current.Properties[CiStraightnessGraph.AppPropsKey] = _configInfo.StraightnessGraph;
        Application.Current.Properties[CiFlatnessGraph.AppPropsKey] = _configInfo.FlatnessGraph;
    }

    /// <summary>
    /// 設定セクション（ボタン部）でチェックされた時のイベント処理
    /// </summary>
    private void OnCheckedChangeSource(object sender, RoutedEventArgs e)
    {
        // Navigates by the sender's name; a name not listed leaves the frame as it is.
        switch (((RadioButton)sender).Name)
        {
            case "RadioButton_Levelnic":
                Frame_Config.Navigate(new Levelnic(_changedFirstSource));
                break;
            case "RadioButton_System":
                Frame_Config.Navigate(new AppSystem(_changedFirstSource));
                break;
            case "RadioButton_GraphColorST":
                Frame_Config.Navigate(new GraphColorStraightness(_changedFirstSource));
                break;
            case "RadioButton_GraphColorFT":
                Frame_Config.Navigate(new GraphColorFlatness(_changedFirstSource));
                break;
            case "RadioButton_AboutApp":
                Frame_Config.Navigate(new AboutApp(_changedFirstSource));
                break;
        }
        // Set after the first navigation so only the first page, shown while the window fades in,
        // skips its own fade.
        _changedFirstSource = true;
    }

    /// <summary>
    /// ウィンドウが表示された時のイベント処理
    /// </summary>
    private void Window_ContentRendered(object? sender, EventArgs e)
    {
        // Centres on the parent: with ParentWindowTop 100, ParentWindowHeight 800 and Height 400,
        // Top is 100 + (800 - 400) / 2 = 300.
        Top = ParentWindowTop + (ParentWindowHeight - Height) / 2;
        Left = ParentWindowLeft + (ParentWindowWidth - Width) / 2;

        // Slides the window up 20 units into place while fading it in, both over 250 ms.
        var slideAnimation = new DoubleAnimation
        {
            From = Top + 20,
            To = Top,
            Duration = TimeSpan.FromMilliseconds(250),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var opacityAnimation = new DoubleAnimation()
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(250)
        };
        // Both animations target the window through one storyboard so they start together.
        var storyboard = new Storyboard();
        storyboard.Children.Add(slideAnimation);
        storyboard.Children.Add(opacityAnimation);
        Storyboard.SetTarget(slideAnimation, this);
        Storyboard.SetTargetProperty(slideAnimation, new PropertyPath(TopProperty));
        Storyboard.SetTarget(opacityAnimation, this);
        Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(OpacityProperty));
        storyboard.Begin();
    }

    /// <summary>
    /// ウィンドウが閉じられようとしている時のイベント処理
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only the first pass does work; the Close called from the storyboard's Completed handler
        // comes back here with _isClosing true and is not cancelled.
        if (!_isClosing)
        {
            // Cancelling keeps the window open long enough for the exit animation to play.
            e.Cancel = true;
            _isClosing = true;
            // Re-reads the file so that edits not written by the save button are discarded,
            // whichever way the dialog is closed.
            Application.Current.Properties[ConfigInfo.AppPropsKey] = new ConfigInfoManager(true, true).AppConfig;
            _dialogResult = DialogResult;
            // Reverses the entrance: slides down 20 units and fades to transparent over 250 ms.
            var slideAnimation = new DoubleAnimation
            {
                From = Top,
                To = Top + 20,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            var opacityAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250)
            };
            var storyboard = new Storyboard();
            storyboard.Children.Add(slideAnimation);
            storyboard.Children.Add(opacityAnimation);
            Storyboard.SetTarget(slideAnimation, this);
            Storyboard.SetTargetProperty(slideAnimation, new PropertyPath(TopProperty));
            Storyboard.SetTarget(opacityAnimation, this);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(OpacityProperty));

            // When the animation ends, DialogResult is set again from the saved value and Close
            // re-enters Window_Closing, which now lets it through.
            storyboard.Completed += (_, _) =>
            {
                DialogResult = _dialogResult;
                Close();
            };
            storyboard.Begin();
        }
    }

    /// <summary>
    /// 詳細設定ウィンドウを開くメソッド
    /// </summary>
    public static void OpenDialog(ConfigSource source = ConfigSource.Levelnic)
    {
        // The application's main window must be a MainWindow; it becomes the dialog's owner.
        var mainWindow = (MainWindow)Application.Current.MainWindow!;

        // ShowDialog blocks until the dialog closes, so the main window is dimmed to 0.6 opacity
        // over 100 ms only while the dialog is open and restored afterwards.
        var configWindow = new SettingsContainer(source)
        {
            Owner = mainWindow
        };

        // 親ウィンドウがMaximizeState(最大化)状態の場合
        configWindow.ParentWindowWidth = mainWindow.WindowState == WindowState.Maximized
                                         ? SystemParameters.WorkArea.Width
                                         : mainWindow.Width;
        // When the main window is maximized, the work-area size and an origin of 0, 0 stand in for
        // its bounds.
        configWindow.ParentWindowHeight = mainWindow.WindowState == WindowState.Maximized
                                          ? SystemParameters.WorkArea.Height
                                          : mainWindow.Height;
        configWindow.ParentWindowTop = mainWindow.WindowState == WindowState.Maximized
                                       ? 0
                                       : mainWindow.Top;
        configWindow.ParentWindowLeft = mainWindow.WindowState == WindowState.Maximized
                                        ? 0
                                        : mainWindow.Left;

        // 半透明の黒いフィルターを表示
        mainWindow.FadeAnimationByOpacity(1, 0.6, 100);

        // 詳細設定ウィンドウを表示するメソッドを実行（モーダル）
        configWindow.ShowDialog();

        // 半透明の黒いフィルターを非表示
        mainWindow.FadeAnimationByOpacity(0.6, 1, 100);
    }

    // -------------------------------------
    // [保存ボタン]；正常終了して閉じる
    // -------------------------------------
    private void OnClickSaveConfig(object sender, RoutedEventArgs e)
    {
        // 保存時はメモリから一時保存してある構成情報ファイルをファイルへ書き込む
        _configInfo.App = (Application.Current.Properties[CiApp.AppPropsKey] as CiApp)
                          ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");
        // Each section is taken back from its own key, since pages may have replaced the objects
        // there; a missing section throws before anything is written.
        _configInfo.Levelnic = (Application.Current.Properties[CiLevelnic.AppPropsKey] as CiLevelnic)
                               ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");
        _configInfo.System = (Application.Current.Properties[CiSystem.AppPropsKey] as CiSystem)
                             ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");
        _configInfo.StraightnessGraph = (Application.Current.Properties[CiStraightnessGraph.AppPropsKey] as CiStraightnessGraph)
                                        ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");
        _configInfo.FlatnessGraph = (Application.Current.Properties[CiFlatnessGraph.AppPropsKey] as CiFlatnessGraph)
                                    ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

        // 構成ファイル情報に異常なデータがあった場合に備え、再度読み込ませるためにインスタンスを（必ず）空にしておく
        var manager = new ConfigInfoManager(false, false)
        {
            AppConfig = _configInfo
        };

        // Application properties get the merged configuration and the file is written before
        // Close, so the reload in Window_Closing reads the file just saved.
        Application.Current.Properties[ConfigInfo.AppPropsKey] = manager.AppConfig;
        manager.SaveConfigFile();

        // 詳細設定ダイアログを閉じる
        Close();
    }

    // --------------------------------------
    // [閉じるボタン]；詳細設定ダイアログを閉じる
    // --------------------------------------
    private void OnClickCloseWindow(object sender, RoutedEventArgs e)
    {
        // まだ構成ファイルへの書き込みはしていないため、再度読み込み（＝一時的な変更をリセット）
        var manager = new ConfigInfoManager(true, true);
        // Window_Closing reloads the configuration once more on the way out.
        Application.Current.Properties[ConfigInfo.AppPropsKey] = manager.AppConfig;
        
        // 詳細設定ダイアログを閉じる
        Close();
    }

    /// <summary>
    /// 「すべて初期設定に戻す」ボタンを押した時のイベント処理
    /// </summary>
    private void OnClickDefaultSettingButton(object sender, RoutedEventArgs e)
    {
        // Resetting happens only when the user answers Yes; any other answer leaves the
        // configuration unchanged.
        var customMessageBox = new CustomMessageBox(
            (string)FindResource("LR_Msg005"), (string)FindResource("LR_MsgCat000"),
            CustomMessageBoxIcon.Question, CustomMessageBoxButton.YesNo
        );
        customMessageBox.ShowDialog();
        if (customMessageBox.Result == CustomMessageBoxResult.Yes)
        {
            // 構成ファイルを初期化する
            var manager = new ConfigInfoManager(false, false);
            // Writes a fresh file and reads it back, so the reset is on disk at once rather than
            // only after saving.
            manager.CreateConfigFile();
            manager.AppConfig = manager.LoadConfigFile();
            Application.Current.Properties[ConfigInfo.AppPropsKey] = manager.AppConfig;
            // Splits the reloaded ConfigInfo into its sections again so the pages built next read
            // the reset values.
            LoadAndSetConfig();

            // Rebuilds the page currently shown, matched by its Name, so it displays the reset
            // values; a page whose name is not listed keeps its old values on screen.
            switch (((Page)Frame_Config.Content).Name)
            {
                case "Page_Levelnic":
                    // Levelnic's default argument already enables the fade-in, matching the true
                    // passed to the other pages.
                    Frame_Config.Navigate(new Levelnic());
                    break;
                case "Page_System":
                    Frame_Config.Navigate(new AppSystem(true));
                    break;
                case "Page_GraphColorST":
                    Frame_Config.Navigate(new GraphColorStraightness(true));
                    break;
                case "Page_GraphColorFT":
                    Frame_Config.Navigate(new GraphColorFlatness(true));
                    break;
                case "Page_AboutApp":
                    Frame_Config.Navigate(new AboutApp(true));
                    break;
            }
        }
    }

    /// <summary>
    /// Names the page to open first; Window_Loaded maps each value to its radio button.
    /// </summary>
    public enum ConfigSource
    {
        Levelnic,
        System,
        GraphColorST,
        GraphColorFT,
        AboutApp
    }
    #endregion
}
