/*
 * Code-behind for an about page. It fills labels with the version, edition, process bitness and
 * runtime packaging, and fades the page in once loaded when the constructor asks for it. It also
 * runs a two-step update button. The first click asks AppUpdater for a newer version; if one
 * exists, it sets _updatable and relabels the button. The next click launches the updater and
 * shows an error box if the launch reports failure. Links and the registration button open through
 * the shell, and the licenses button opens a modal window.
 */
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Resources.UserControls;
using Talrovel.Services;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Talrovel.Views.Settings;

/// <summary>
/// AboutApp.xaml の相互作用ロジック
/// </summary>
public partial class AboutApp : Page
{
	private bool _pageLoaded = false;

	private readonly bool _fadeinAnime = true;

	/// <summary>
	/// False until a check finds an update; decides whether the button checks for updates or starts
	/// the updater.
	/// </summary>
	private bool _updatable = false;

	public AboutApp(bool fadeinAnime = true)
	{
		// 画面遷移アニメーションのために透過度を調整
		if (fadeinAnime == true)
		{
			// Start invisible so the Loaded fade-in animates up from 0; without the fade the page
			// keeps its normal opacity.
			Opacity = 0;
		}

		InitializeComponent();

		Label_Version.Content = "Ver. " + App.GetVersionString();
		// Any edition not listed falls back to the trial label.
		Label_Edition.Content = App.Edition switch
		{
			Edition.Trial => "Trial Edition",
			Edition.Full => "Full Edition",
			Edition.Demo => "Demo Edition",
			_ => "Trial Edition"
		};

		Label_Architecture.Content = Environment.Is64BitProcess ? "64bit" : "32bit";
		Label_Runtime.Content = App.IsWithRuntime ? "With Runtime" : "Without Runtime";

		this._fadeinAnime = fadeinAnime;
	}

	private void Page_Loaded(object sender, RoutedEventArgs e)
	{
		// 透過度を少しあげたのちにフェードインアニメーションを開始する
		Dispatcher.BeginInvoke(() =>
		{
			if (_fadeinAnime == true)
			{
				// Queued at ApplicationIdle so the animation starts after pending layout and
				// rendering work, not inside Loaded itself.
				BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
			}
		}, DispatcherPriority.ApplicationIdle);

		_pageLoaded = true;
	}

	private async void OnCheckUpdateButtonClick(object sender, RoutedEventArgs e)
	{
		var button = (Button)sender;

		if (!_updatable)
		{
			// Disabled during the await so repeated clicks cannot start overlapping checks.
			button.IsEnabled = false;
			Label_UpdateState.Content = FindResource("LR_Sys_CheckingForUpdate") as string;

			if (await AppUpdater.CheckUpdate(new AppUpdater.VersionInfo { Major = App.MajorVersion, Minor = App.MinorVersion, Release = App.ReleaseVersion }))
			{
				_updatable = true; //UIの一時アクセス不可状態を回避するためにボタンを押せるように
			}
			// Re-enabled whether or not an update was found, so the user can click again.
			button.IsEnabled = true;

			if (_updatable)
			{
				button.Content = FindResource("LR_Sys_StartUpdate") as string;
				Label_UpdateState.Content = (FindResource("LR_Sys_YouCanUpdate1") as string) + " Ver. "
					+ AppUpdater.LatestMajorVersion + "."
					+ AppUpdater.LatestMinorVersion + "."
					+ AppUpdater.LatestReleaseVersion + " "
					+ (FindResource("LR_Sys_YouCanUpdate2") as string);
				_updatable = true;
			}
			else
			{
				Label_UpdateState.Content = FindResource("LR_Sys_AlreadyLatest") as string;
			}
		}
		else
		{
			// _updatable stays true after a failed launch, so another click retries the updater.
			if(await AppUpdater.StartUpdater() == false)
			{
				CustomMessageBox.ShowMessage(
					FindResource("LR_Msg300") as string ?? "",
					FindResource("LR_MsgCat300") as string ?? "",
					CustomMessageBoxIcon.Error,
					CustomMessageBoxButton.OK);
			}
		}
	}

	private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
	{
		// UseShellExecute lets the shell open the URL in the default browser; Handled stops the
		// Hyperlink's own navigation.
		Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
		e.Handled = true;
	}

	private const string UserRegistrationUrl = "https://software.example/talrovel";

	private void OnClickUserRegistrationButton(object sender, RoutedEventArgs e)
	{
		Process.Start(new ProcessStartInfo(UserRegistrationUrl) { UseShellExecute = true });
	}

	private void OnClickFullLicensesButton(object sender, RoutedEventArgs e)
	{
		// ShowDialog blocks until the licenses window closes.
		var window = new FullLicenses();
		window.ShowDialog();
	}
}
