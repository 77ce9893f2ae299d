/*
 * Hosts the app's borderless main window. The constructor builds the fade animations, loads the
 * XAML and hooks a preview handler that swallows listed navigation commands. It then reads the
 * ConfigInfo stored in application properties and optionally builds a menu bar. The templated
 * caption buttons drive WindowState, and each state change resets the border width that the
 * template binds to. On Loaded the window asks AppUpdater whether a newer version exists and, if
 * the user agrees, launches the updater; outside callers can fade or set opacity through the
 * public methods.
 */
using Talrovel.Common.Models;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Talrovel.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared 250 ms fades reused by FadeInAnimation and FadeOutAnimation; their fixed From
        /// values mean each run jumps to its start opacity before animating.
        /// </summary>
        private readonly DoubleAnimation _fadeInAnimation;
        private readonly DoubleAnimation _fadeOutAnimation;

        /// <summary>
        /// Commands that SuppressNavigationCommand marks handled; membership is checked with
        /// Contains, so a command matches only if it equals an entry.
        /// </summary>
        private static readonly ICommand[] DisabledNavigationCommands =
        {
            NavigationCommands.BrowseBack, NavigationCommands.BrowseForward, NavigationCommands.BrowseStop,
            NavigationCommands.Refresh, NavigationCommands.NavigateJournal
        };

        public static DoubleAnimation TransitionFadeIn { get; private set; }

        public MainWindow()
        {
            _fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(250)
            };

            _fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250)
            };
            TransitionFadeIn = _fadeInAnimation;

            InitializeComponent();

            // Subscribe to global command Executed events to block
            // attempts to navigate the Frame with browser-style keyboard shortcuts or the
            // standard toolbar buttons — which might otherwise put it out of sync with this app.
            CommandManager.AddPreviewExecutedHandler(this, SuppressNavigationCommand);

            // The cast yields null both when the key is absent and when it holds another type, so
            // either case aborts construction here, after InitializeComponent and the command hook
            // have already run.
            ConfigInfo? config = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo;
            if (config == null)
            {
                throw new InvalidOperationException("App.ini properties not found.");
            }

            // The starting border is 1 pixel, the same width MainWindow_StateChanged restores for
            // non-maximized states.
            this.BorderBrush = new BrushConverter().ConvertFrom("#374144") as SolidColorBrush;
            this.BorderThickness = new Thickness(1);

            StateChanged += MainWindow_StateChanged;

            if (config.System.MenuBar)
            {
                AddMenuBar();
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Compares App's three-part version through AppUpdater; only a true result leads to
            // the Yes/No prompt, and the updater starts only on Yes.
            if (await AppUpdater.CheckUpdate(new AppUpdater.VersionInfo
            {
                Major = App.MajorVersion,
                Minor = App.MinorVersion,
                Release = App.ReleaseVersion
            }))
            {
                if (CustomMessageBoxResult.Yes == CustomMessageBox.ShowMessage(App.GetResource("LR_Msg003"),
                                                                               App.GetResource("LR_MsgCat000"),
                                                                               CustomMessageBoxIcon.Question,
                                                                               CustomMessageBoxButton.YesNo))
                {
                    // A false result from StartUpdater is reported in an OK warning box; nothing
                    // else in the window changes.
                    if (!await AppUpdater.StartUpdater())
                    {
                        CustomMessageBox.ShowMessage(App.GetResource("LR_Msg300"),
                                                     App.GetResource("LR_MsgCat300"),
                                                     CustomMessageBoxIcon.Warning,
                                                     CustomMessageBoxButton.OK);
                    }
                }
            }
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            // The window template binds its Border to BorderThickness, so maximizing pads the
            // content by 10 on each side, while every other state, including Minimized, gets 1.
            this.BorderThickness = (this.WindowState == WindowState.Maximized) ? new Thickness(10) : new Thickness(1);
        }

        private void OnClickMinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnClickMaximizeWindow(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: Maximized goes to Normal, while Normal or Minimized both go to
            // Maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnClickCloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void SetWindowOpacity(double opacity)
        {
            Opacity = opacity;
        }

        public void FadeAnimationByOpacity(double startOpacity, double endOpacity, double durationMs)
        {
            var animation = new DoubleAnimation
            {
                From = startOpacity,
                To = endOpacity,
                Duration = TimeSpan.FromMilliseconds(durationMs)
            };
            // Builds a fresh animation per call, e.g. (0.2, 1, 500) raises opacity from 0.2 to 1
            // over half a second; BeginAnimation replaces any fade already running on Opacity.
            BeginAnimation(OpacityProperty, animation);
        }

        public void FadeInAnimation()
        {
            BeginAnimation(OpacityProperty, _fadeInAnimation);
        }

        public void FadeOutAnimation()
        {
            BeginAnimation(OpacityProperty, _fadeOutAnimation);
        }

        /// <summary>
        /// Ignore navigation commands in the Executed event so the Frame doesn't get out of sync.
        /// </summary>
        private void SuppressNavigationCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Runs in the preview phase from the window-level handler, so setting Handled stops
            // listed commands before the Frame or any other element executes them; other commands
            // pass through untouched.
            if (DisabledNavigationCommands.Contains(e.Command))
            {
                e.Handled = true;
            }
        }

        private void AddMenuBar()
        {
            // Create the Menu
            var menuBar = new Menu();

            // MainWindow_File
            MenuItem fileMenu = new MenuItem() { Header = App.GetResource("LR_MainWindows_File") };
            MenuItem closeItem = new MenuItem() { Header = App.GetResource("LR_MainWindows_Close") };
            fileMenu.Items.Add(closeItem);


            // MainWindow_Edit
            MenuItem editMenu = new MenuItem() { Header = App.GetResource("LR_MainWindows_Edit") };
            MenuItem cutItem = new MenuItem() { Header = App.GetResource("LR_MainWindows_Cut") };
            MenuItem copyItem = new MenuItem() { Header = App.GetResource("LR_MainWindows_Copy") };
            MenuItem pasteItem = new MenuItem() { Header = App.GetResource("LR_MainWindows_Paste") };
            editMenu.Items.Add(cutItem);
            editMenu.Items.Add(copyItem);
            editMenu.Items.Add(pasteItem);
            // The separator splits the cut, copy and paste items from the two delimiter options.
            editMenu.Items.Add(new Separator());
            MenuItem commaDelemittedItem = new MenuItem() { Header = App.GetResource("LR_MainWindows_CommaDelimited") };
            MenuItem tabDelemittedItem = new MenuItem() { Header = App.GetResource("LR_MainWindows_TabDelimited") };
            editMenu.Items.Add(commaDelemittedItem);
            editMenu.Items.Add(tabDelemittedItem);


            // MainWindow_View
            MenuItem viewMenu = new MenuItem() { Header = App.GetResource("LR_MainWindows_View") };
            MenuItem functionPageItem = new MenuItem() { Header = App.GetResource("LR_MainWindows_FuncPage") };
            viewMenu.Items.Add(functionPageItem);

            
            // MainWindow_Tools
            MenuItem toolMenu = new MenuItem() { Header = App.GetResource("LR_MainWindows_Tools") };
            MenuItem optionItem = new MenuItem() { Header = App.GetResource("LR_MainWindows_Settings") };
            toolMenu.Items.Add(optionItem);



            // add menu item
            menuBar.Items.Add(fileMenu);
            menuBar.Items.Add(editMenu);
            menuBar.Items.Add(viewMenu);
            menuBar.Items.Add(toolMenu);

            // The finished menu is added to DockPanel_MenuBar only when ContentRendered fires, not
            // during construction; the File, Edit, View, Tools order above sets its left-to-right
            // layout.
            ContentRendered += (sender, e) =>
            {
                this.DockPanel_MenuBar.Children.Add(menuBar);
            };
        }

        private void NewItem_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("New clicked");
        }
    }
}
