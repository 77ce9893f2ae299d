/*
 * Start page that opens a measurement JSON file and navigates to it through PageContainer. The
 * file comes either from the load control or from a list of recent files. Each time Loaded fires,
 * the page fades in, resets the header and reloads the recent list. In the demo edition the load
 * button is disabled, and both load paths show an error instead. A recent entry is confirmed with
 * a Yes/No box, checked for existence and then parsed; a missing file is removed from the history
 * and the list is refreshed.
 */
using static Talrovel.Common.Models.ConfigInfo;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Resources.UserControls.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Talrovel.Views;

/// <summary>
/// StartPage.xaml の相互作用ロジック
/// </summary>
public partial class StartPage : Page
{
	/// <summary>
	/// View model bound to the load control; its FilePath holds the path chosen there.
	/// </summary>
	private readonly LoadMeasureDataViewModel _measDataVm = new();

	public StartPage()
	{
		// 画面遷移アニメーションのために透過度を調整
		Opacity = 0;

		InitializeComponent();

		LoadDataControl.DataContext = _measDataVm;
		LoadDataControl.LoadFileClicked += LoadDataControl_LoadFileClicked;

		// Both the view model and the control are set to the json extension.
		_measDataVm.Ext = "json";
		LoadDataControl.ExtFilter = "*.json";

		if (App.Edition == Enums.Edition.Demo)
		{
			_measDataVm.LoadButtonEnabled = false;
		}

		//  このページが最初に呼び出されたときの初期設定
		Loaded += (_, _) =>
		{
			// 透過度を少しあげたのちにフェードインアニメーションを開始する
			Dispatcher.BeginInvoke(() =>
			{
				BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
			}, DispatcherPriority.ApplicationIdle);

			PageContainer.Current.ResetHeaderContents();
			this.RefreshRecentDataItems();
		};
	}

	private void LoadDataControl_LoadFileClicked(object? sender, LoadMeasureDataViewModel e)
	{
		// The demo edition is refused here too, even though its load button is disabled.
		if (App.Edition == Enums.Edition.Demo)
		{
			CustomMessageBox.ShowMessage(
				FindResource("LR_Err001") as string ?? "Error001",
				FindResource("LR_ErrCat000") as string ?? "",
				CustomMessageBoxIcon.Error,
				CustomMessageBoxButton.OK);
			return;
		}

		// Nothing happens when no path has been chosen.
		if (string.IsNullOrWhiteSpace(_measDataVm.FilePath))
		{
			return;
		}

		// On failure, errorMessage carries the text shown in the error box.
		if (MeasureDataManager.TryGetMeasurementFromJsonFile(_measDataVm.FilePath, out MeasureDataManager.Measurement measurement, out string? errorMessage))
		{
			PageContainer.Current.NavigateToLoadedMeasurement(measurement!, _measDataVm.FilePath);
		}
		else
		{
			CustomMessageBox.ShowMessage(
				errorMessage,
				FindResource("LR_ErrCat300") as string ?? "",
				CustomMessageBoxIcon.Error,
				CustomMessageBoxButton.OK);
		}
	}

	private void RefreshRecentDataItems()
	{
		var recentItems = RecentMeasurementDataService.LoadItems();
		RecentDataItemsControl.ItemsSource = recentItems;
		// The empty-state text is visible only when the service returns no items.
		EmptyRecentDataTextBlock.Visibility = recentItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void RecentDataButton_Click(object sender, RoutedEventArgs e)
	{
		if (App.Edition == Enums.Edition.Demo)
		{
			CustomMessageBox.ShowMessage(
				FindResource("LR_Err001") as string ?? "Error001",
				FindResource("LR_ErrCat000") as string ?? "",
				CustomMessageBoxIcon.Error,
				CustomMessageBoxButton.OK);
			return;
		}

		// Only buttons whose Tag holds a RecentMeasurementDataItem are handled; any other sender
		// is ignored.
		if (sender is not Button button || button.Tag is not RecentMeasurementDataItem recentItem)
		{
			return;
		}

		var message =
			$"{recentItem.MeasurementName}{Environment.NewLine}" +
			$"{recentItem.WorkName}{Environment.NewLine}" +
			$"{recentItem.FileName}{Environment.NewLine}{Environment.NewLine}" +
			(FindResource("LR_Msg_LoadMeasurementData") as string);

		var result = CustomMessageBox.ShowMessage(
			message,
			FindResource("LR_MsgCat000") as string ?? "",
			CustomMessageBoxIcon.Question,
			CustomMessageBoxButton.YesNo);

		if (result != CustomMessageBoxResult.Yes)
		{
			return;
		}

		// A file moved or deleted since it was recorded is dropped from the history, so it
		// disappears from the list.
		if (!System.IO.File.Exists(recentItem.FilePath))
		{
			CustomMessageBox.ShowMessage(
				(FindResource("LR_Err304") as string) + Environment.NewLine + recentItem.FilePath,
				FindResource("LR_ErrCat300") as string ?? "",
				CustomMessageBoxIcon.Error,
				CustomMessageBoxButton.OK);
			RecentMeasurementDataService.RemoveLoadedFile(recentItem.FilePath);
			this.RefreshRecentDataItems();
			return;
		}

		if (MeasureDataManager.TryGetMeasurementFromJsonFile(recentItem.FilePath, out MeasureDataManager.Measurement measurement, out string? errorMessage))
		{
			PageContainer.Current.NavigateToLoadedMeasurement(measurement!, recentItem.FilePath);
		}
		else
		{
			CustomMessageBox.ShowMessage(
				errorMessage,
				FindResource("LR_ErrCat300") as string ?? "",
				CustomMessageBoxIcon.Error,
				CustomMessageBoxButton.OK);
			// Also refreshes after a parse failure, showing whatever the service now returns.
			this.RefreshRecentDataItems();
		}
	}
}
