/*
 * Shows build details for the running app and drives a two-click update flow. The constructor
 * fills the version, edition, architecture and runtime labels, and hides the update area for the
 * trial edition. The first click on the update button checks for a newer version. If one is found,
 * `_updatable` is set and the button becomes a start-update button, so the next click launches the
 * updater. Hyperlinks open through the shell, and the licence button opens a modal window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Services;

namespace Talrovel.Views.Settings
{
    /// <summary>
    /// AboutApp.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutApp : Page
    {
        /// <summary>
        /// When true, the page starts fully transparent and fades in once it has loaded.
        /// </summary>
        private readonly bool _fadeinAnime;
        private bool _pageLoaded = false;
        /// <summary>
        /// Stays false until a check finds a newer version, then switches the button from checking
        /// to starting the updater; nothing sets it back to false.
        /// </summary>
        private bool _updatable = false;
        
        public AboutApp(bool fadeinAnime = true)
        {
            if (fadeinAnime)
            {
                // Set before any content is built, so the page is not drawn opaque before the fade
                // begins.
                Opacity = 0;
            }
            InitializeComponent();
            Label_Version.Content = "Ver. " + App.GetVersionString();
            // Any edition value not listed falls back to the trial label.
            Label_Edition.Content = App.Edition switch
            {
                Enums.Edition.Trial => "Trial Edition",
                Enums.Edition.Full => "Full Edition",
                Enums.Edition.Demo => "Demo Edition",
                _ => "Trial Edition"
            };
            Label_Architecture.Content = Environment.Is64BitProcess ? "64bit" : "32bit";
            Label_Runtime.Content = App.IsWithRuntime ? "With Runtime" : "Without Runtime";
            if (App.Edition == Enums.Edition.Trial)
            {
                // Hidden, unlike Collapsed, keeps the grid's layout space.
                Grid_Update.Visibility = Visibility.Hidden;
            }
            _fadeinAnime = fadeinAnime;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at Render priority, so the fade starts from the dispatcher rather than inside
            // the Loaded handler.
            Dispatcher.BeginInvoke(() =>
            {
                if (_fadeinAnime)
                {
                    BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
                }
            }, System.Windows.Threading.DispatcherPriority.Render);
            _pageLoaded = true;
        }

        private async void OnCheckUpdateButtonClick(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            if (!_updatable)
            {
                // Disabled while awaiting, so repeated clicks cannot start overlapping checks.
                button.IsEnabled = false;
                Label_UpdateState.Content = FindResource("LR_Sys_CheckingForUpdate");
                // For the trial edition no check runs, `_updatable` stays false and the label
                // reports the app as already current.
                if (App.Edition != Enums.Edition.Trial)
                {
                    if (await AppUpdater.CheckUpdate(new AppUpdater.VersionInfo { Major = App.MajorVersion, Minor = App.MinorVersion, Release = App.ReleaseVersion }))
                    {
                        _updatable = true;
                    }
                }

                button.IsEnabled = true;

                if (_updatable)
                {
                    button.Content = FindResource("LR_Sys_StartUpdate");
                    // The latest version is read from AppUpdater after the check; for a latest
                    // 2.1.3 this shows "<YouCanUpdate1> Ver. 2.1.3 <YouCanUpdate2>".
                    Label_UpdateState.Content = $"{(string)FindResource("LR_Sys_YouCanUpdate1")} Ver. {AppUpdater.LatestMajorVersion}.{AppUpdater.LatestMinorVersion}.{AppUpdater.LatestReleaseVersion} {(string)FindResource("LR_Sys_YouCanUpdate2")}";
                    _updatable = true;
                }
                else
                {
                    Label_UpdateState.Content = FindResource("LR_Sys_AlreadyLatest");
                }
            }
            else
            {
                // On failure only an error dialog appears; `_updatable` stays true, so another
                // click retries the updater.
                if (!await AppUpdater.StartUpdater())
                {
                    CustomMessageBox.ShowMessage((string)FindResource("LR_Msg300"), (string)FindResource("LR_MsgCat300"), CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                }
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute must be true on .NET (Core) to open a URL with its default handler.
            Process.Start(
                new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });

            e.Handled = true;
        }

        private void OnClickFullLicensesButton(object sender, RoutedEventArgs e)
        {
            FullLicenses window = new FullLicenses();
            // ShowDialog blocks here until the licence window is closed.
            window.ShowDialog();
        }
    }
}
