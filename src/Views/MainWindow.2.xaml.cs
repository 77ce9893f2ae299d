/*
 * Hosts the main window. The constructor builds two reusable 250 ms fade animations, requires the
 * configuration stored by startup, sets a 1-pixel border and, if configured, adds a localized menu
 * bar. When the window loads, the Full and Demo editions check for an update and, if the user
 * agrees, launch the updater. Maximizing thickens the border and restoring shrinks it again.
 * Public methods let other code set the window opacity directly or fade it, either with the
 * prebuilt animations or with values given by the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Talrovel.Common.Services;
using Talrovel.Common.Views;
using CMsg = Talrovel.Common.Views.CustomMessageBox;
using Talrovel.Enums;
using Talrovel.Services;
using Talrovel.Common.Models;

namespace Talrovel.Views
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// フェードインアニメーションを取得。
        /// </summary>
        public static DoubleAnimation TransitionFadeIn { get; private set; }

        // フェードインアニメーションのバックアップ変数
        private readonly DoubleAnimation _fadeInAnimation;

        // フェードアウトアニメーションのバックアップ変数
        private readonly DoubleAnimation _fadeOutAnimation;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public MainWindow()
        {
            // [フェードアニメーション作成]
            _fadeInAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250));
            // Both animations are built once and reused by FadeInAnimation and FadeOutAnimation.
            _fadeOutAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));

            // [初期化]
            InitializeComponent();

            // [構成ファイル情報取得]
            ConfigInfo? config = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo;
            // App.OnStartup stores the configuration under this key before creating the window;
            // constructing the window without it throws.
            if (config == null)
                throw new InvalidOperationException("構成ファイル情報が見つかりませんでした。");

            // [枠設定]
            BorderBrush = new BrushConverter().ConvertFrom("#374144") as SolidColorBrush;
            // The fixed-colour 1-pixel border frames the window in its normal state;
            // MainWindow_StateChanged changes its thickness.
            BorderThickness = new Thickness(1);

            // [イベント設定]
            StateChanged += MainWindow_StateChanged;

            // [メニューバー]
            if (config.System.MenuBar)
                AddMenuBar();
        }

        /// <summary>
        /// Only the Full and Demo editions check for updates, using the version from App's static
        /// properties. The updater starts only when an update exists and the user answers Yes.
        /// Because this handler is async void, exceptions from the awaited calls are raised on the
        /// dispatcher rather than returned.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ハードウェアキーの検出チェック
            if (App.Edition == Enums.Edition.Full || App.Edition == Enums.Edition.Demo)
            {
                // アップデータ
                if (await AppUpdater.CheckUpdate(new()
                {
                    Major = App.MajorVersion,
                    Minor = App.MinorVersion,
                    Release = App.ReleaseVersion
                }))
                {
                    // アップデートメッセージ表示
                    if (Enums.CustomMessageBoxResult.Yes == CMsg.ShowMessage(
                        App.GetResource("LR_Msg003"), App.GetResource("LR_MsgCat000"),
                        Enums.CustomMessageBoxIcon.Question,
                        Enums.CustomMessageBoxButton.YesNo))
                    {
                        // A false result means the updater could not be started, and a warning is
                        // shown instead.
                        if (!await AppUpdater.StartUpdater())
                        {
                            // アップデートエラーメッセージ表示
                            _ = CMsg.ShowMessage(App.GetResource("LR_Msg300"),
                                App.GetResource("LR_MsgCat300"),
                                Enums.CustomMessageBoxIcon.Warning,
                                Enums.CustomMessageBoxButton.OK);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 枠表示変更。
        /// </summary>
        /// <param name="sender">送信者。</param>
        /// <param name="e">イベント引数。</param>
        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            // When maximized the border grows to 10 pixels; every other state, including
            // minimized, uses 1.
            BorderThickness = (WindowState == WindowState.Maximized) ? new Thickness(10d) : new Thickness(1d);
        }

        #region メニューバー

        /// <summary>
        /// メニューバー追加。
        /// </summary>
        private void AddMenuBar()
        {
            // Headers come from resource strings through App.GetResource, so this relies on
            // startup having set the language resources.
            Menu menuBar = new Menu();

            MenuItem menuFile = new MenuItem { Header = App.GetResource("LR_MainWindows_File") };
            menuFile.Items.Add(new MenuItem { Header = App.GetResource("LR_MainWindows_Close") });

            MenuItem menuEdit = new MenuItem { Header = App.GetResource("LR_MainWindows_Edit") };
            menuEdit.Items.Add(new MenuItem { Header = App.GetResource("LR_MainWindows_Cut") });
            menuEdit.Items.Add(new MenuItem { Header = App.GetResource("LR_MainWindows_Copy") });
            menuEdit.Items.Add(new MenuItem { Header = App.GetResource("LR_MainWindows_Paste") });
            menuEdit.Items.Add(new Separator());
            menuEdit.Items.Add(new MenuItem { Header = App.GetResource("LR_MainWindows_CommaDelimited") });
            menuEdit.Items.Add(new MenuItem { Header = App.GetResource("LR_MainWindows_TabDelimited") });

            MenuItem menuView = new MenuItem { Header = App.GetResource("LR_MainWindows_View") };
            menuView.Items.Add(new MenuItem { Header = App.GetResource("LR_MainWindows_FuncPage") });

            MenuItem menuTools = new MenuItem { Header = App.GetResource("LR_MainWindows_Tools") };
            menuTools.Items.Add(new MenuItem { Header = App.GetResource("LR_MainWindows_Settings") });

            menuBar.Items.Add(menuFile);
            menuBar.Items.Add(menuEdit);
            menuBar.Items.Add(menuView);
            menuBar.Items.Add(menuTools);

            // Insertion into DockPanel_MenuBar is deferred until the window's content has
            // rendered.
            ContentRendered += (sender, e) => DockPanel_MenuBar.Children.Add(menuBar);
        }

        /// <summary>
        /// New メニュー項目クリック時のイベントハンドラ。
        /// </summary>
        private void NewItem_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("New clicked");
        }

        #endregion

        #region ユーザーインターフェイス操作系メソッド

        /// <summary>
        /// 最小化ボタンのクリックイベント。
        /// </summary>
        /// <param name="sender">送信者。</param>
        /// <param name="e">イベント引数。</param>
        private void OnClickMinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// 最大化・元に戻すボタンのクリックイベント。
        /// </summary>
        /// <param name="sender">送信者。</param>
        /// <param name="e">イベント引数。</param>
        private void OnClickMaximizeWindow(object sender, RoutedEventArgs e)
        {
            // 最大化・元に戻すボタン処理
            WindowState = (WindowState == WindowState.Maximized) ?
                WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// ウィンドウを閉じるボタンのクリックイベント。
        /// </summary>
        /// <param name="sender">送信者。</param>
        /// <param name="e">イベント引数。</param>
        private void OnClickCloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// ウィンドウの不透明度設定メソッド。
        /// </summary>
        /// <param name="opacity">不透明度（ 0:透明 1:不透明 ）。</param>
        public void SetWindowOpacity(double opacity)
        {
            // While a fade animation holds the Opacity property, the animated value takes
            // precedence over this local value.
            this.Opacity = opacity;
        }

        /// <summary>
        /// 不透明度を指定してフェードするアニメーションメソッド。
        /// </summary>
        /// <param name="startOpacity">開始不透明度（ 0:透明 1:不透明 ）。</param>
        /// <param name="endOpacity">終了不透明度（ 0:透明 1:不透明 ）。</param>
        /// <param name="durationMs">アニメーション時間（ミリ秒 ）。</param>
        public void FadeAnimationByOpacity(double startOpacity, double endOpacity, double durationMs)
        {
            // フェードのアニメーションを作成
            DoubleAnimation fadeAnimation = new DoubleAnimation
            {
                From = startOpacity,
                To = endOpacity,
                Duration = TimeSpan.FromMilliseconds(durationMs)  // アニメーションの速度
            };

            // アニメーションをウィンドウに適用
            this.BeginAnimation(Window.OpacityProperty, fadeAnimation);
        }

        /// <summary>
        /// アニメーションを用いてフェードインするメソッド。
        /// </summary>
        public void FadeInAnimation()
        {
            // Because the animation has an explicit From value, opacity jumps to 0 and fades up,
            // replacing any running opacity animation.
            this.BeginAnimation(Window.OpacityProperty, _fadeInAnimation);
        }

        /// <summary>
        /// アニメーションを用いてフェードアウトするメソッド。
        /// </summary>
        public void FadeOutAnimation()
        {
            // This jumps to 1 and fades to 0. The default HoldEnd fill keeps the window at 0
            // afterwards, so SetWindowOpacity has no visible effect until another animation
            // replaces this one.
            this.BeginAnimation(Window.OpacityProperty, _fadeOutAnimation);
        }

        private void NavigationWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        #endregion
    }
}
