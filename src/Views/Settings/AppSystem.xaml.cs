/*
 * Settings page that reads the shared CiSystem object from Application.Current.Properties and
 * shows its values when Loaded fires: font size, start page, beep, menu bar and start guidance. It
 * writes font size, beep and start page changes back to that same object. Each change handler
 * returns early until _pageLoaded is set, so filling the controls in Page_Loaded does not write
 * values back. The fade-in runs only when the constructor was asked for it.
 */
using static Talrovel.Common.Models.ConfigInfo;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Talrovel.Views.Settings;

/// <summary>
/// AppSystem.xaml の相互作用ロジック
/// </summary>
public partial class AppSystem : Page
{
	private readonly CiSystem _system;

	private bool _pageLoaded = false;

	private readonly bool _fadeinAnime = true;

	public AppSystem(bool fadeinAnime = true)
	{
		// 画面遷移アニメーションのために透過度を調整
		if (fadeinAnime == true)
		{
			Opacity = 0;
		}
		this._fadeinAnime = fadeinAnime;

		InitializeComponent();

		// Throws if no CiSystem was stored under AppPropsKey before this page is built; the
		// handlers below change this object's properties directly.
		_system = Application.Current.Properties[CiSystem.AppPropsKey] as CiSystem ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");
	}

	private void Page_Loaded(object sender, RoutedEventArgs e)
	{
		// 透過度を少しあげたのちにフェードインアニメーションを開始する
		Dispatcher.BeginInvoke(() =>
		{
			if (_fadeinAnime == true)
			{
				BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
			}
		}, DispatcherPriority.ApplicationIdle);

		FontSizeSlider.Value = _system.FontSize;
		SetPreviewTextSize(_system.FontSize);

		// 開始時画面の設定
		foreach (Object obj in StartPageComboBox.Items)
		{
			// Selects the item whose Tag string equals the saved StartPage; if none match, nothing
			// is selected.
			if (obj is ComboBoxItem item && item.Tag.ToString() == _system.StartPage)
			{
				item.IsSelected = true;
			}
		}

		BeepErrorCheckBox.IsChecked = _system.BeepError;
		BeepAcquireCheckBox.IsChecked = _system.BeepAcquire;
		CheckBox_MenuBar.IsChecked = _system.MenuBar;
		CheckBox_StartGuidance.IsChecked = _system.StartGuidance;

		_pageLoaded = true;
	}

	/// <summary>
	/// Maps slider steps 1–5 to preview sizes 10, 11, 12, 14 and 16 with a matching size name; any
	/// other value leaves the label as it was.
	/// </summary>
	private void SetPreviewTextSize(int sliderVal)
	{
		switch (sliderVal)
		{

			case 1:
				FontSizeLabel.FontSize = 10;
				FontSizeLabel.Content = FindResource("LR_Gen_Small") as string;
				break;

			case 2:
				FontSizeLabel.FontSize = 11;
				FontSizeLabel.Content = FindResource("LR_Gen_SlightlySmall") as string;
				break;

			case 3:
				FontSizeLabel.FontSize = 12;
				FontSizeLabel.Content = FindResource("LR_Gen_Standard") as string;
				break;

			case 4:
				FontSizeLabel.FontSize = 14;
				FontSizeLabel.Content = FindResource("LR_Gen_SlightlyLarge") as string;
				break;

			case 5:
				FontSizeLabel.FontSize = 16;
				FontSizeLabel.Content = FindResource("LR_Gen_Large") as string;
				break;
		}
	}

	private void OnValueChangedFontSize(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		if (!_pageLoaded)
		{
			return;
		}

		// Rounds the slider's double, e.g. 3.6 becomes 4, before applying it app-wide and storing
		// it as a byte.
		var val = (int)Math.Round(e.NewValue);
		App.SetCommonFontSize(val);
		SetPreviewTextSize((int)e.NewValue);
		_system.FontSize = (byte)val;
	}

	private void BeepConfig_Checked(object sender, RoutedEventArgs e)
	{
		if (!_pageLoaded)
		{
			return;
		}

		var checkBox = (CheckBox)sender;

		// One handler serves both beep checkboxes, told apart by their Tag strings.
		if (checkBox.Tag.ToString() == "BeepAcquire")
		{
			_system.BeepAcquire = (bool)checkBox.IsChecked!;
		}
		else if (checkBox.Tag.ToString() == "BeepError")
		{
			_system.BeepError = (bool)checkBox.IsChecked!;
		}
	}

	private void OnSelectionChangedStartPageComboBox(object sender, SelectionChangedEventArgs e)
	{
		if (!_pageLoaded)
		{
			return;
		}

		var comboBox = (ComboBox)sender;
		var comboBoxItem = (ComboBoxItem)comboBox.SelectedItem;
		// Falls back to "StartPage" if the Tag's ToString returns null.
		_system.StartPage = comboBoxItem.Tag.ToString() ?? "StartPage";
	}

}
