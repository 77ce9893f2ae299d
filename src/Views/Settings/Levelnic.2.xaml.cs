/*
 * Edits the CiLevelnic section of the shared configuration kept in application properties: the
 * model, connection method, COM port, baud rate and acquisition timing. The constructor fetches
 * the section object, Page_Loaded copies its values into the controls and only then sets
 * _pageLoaded, and each change handler writes its control's value back into that same object.
 * Until _pageLoaded is true the handlers return early, so the restoring steps cannot overwrite
 * saved values. Page_Unloaded stores the object back under its key. Models at index 9 or 10 show
 * an extra note, and only index 11 unlocks the baud-rate list.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using static Talrovel.Common.Models.ConfigInfo;
using Talrovel.Common.Views;
using Talrovel.Enums;

namespace Talrovel.Views.Settings;

public partial class Levelnic : Page
{
    #region フィールドの定義

    /// <summary>
    /// Section object fetched from application properties; the change handlers mutate it in place
    /// and Page_Unloaded writes this same reference back.
    /// </summary>
    private readonly CiLevelnic _levelnic;
    /// <summary>
    /// Whether the page starts transparent and fades in once loaded.
    /// </summary>
    private readonly bool _fadeinAnime;
    /// <summary>
    /// Stays false until Page_Loaded has restored every control, so selection and check events
    /// raised while restoring return early instead of writing into _levelnic.
    /// </summary>
    private bool _pageLoaded;

    #endregion

    #region コンストラクタ
    /// <summary>
    /// Throws InvalidOperationException if no CiLevelnic is stored under its key, so the section
    /// must be placed in application properties before this page is built. Opacity 0 keeps the page
    /// hidden until the fade-in queued in Page_Loaded starts.
    /// </summary>
    public Levelnic(bool fadeinAnime = true)
    {
        // 初期処理
        if (fadeinAnime)
            Opacity = 0;
        _fadeinAnime = fadeinAnime;

        // XAMLの初期化
        InitializeComponent();

        // 構成ファイル情報の取得
        _levelnic = (Application.Current.Properties[CiLevelnic.AppPropsKey] as CiLevelnic)
                    ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

        // リベラを未選択状態にする
        ComboBox_Levelnic.SelectedIndex = 0;
    }
    #endregion
    #region イベントハンドラーの定義

    // ---------------------------------------------
    // [Page_Levelnicページ]のイベントハンドラー
    // ---------------------------------------------

    /// <summary>
    /// ページが読み込まれた時のイベント処理[Page_Levelnic]
    /// </summary>
    private void Page_Loaded(object? sender, RoutedEventArgs e)
    {
        // 画面ロード直後に透過アニメーションを開始
        Dispatcher.BeginInvoke(() =>
        {
            // Queued at Loaded priority so the fade starts once the page has loaded; with
            // _fadeinAnime false the page was never made transparent and stays fully visible.
            if (_fadeinAnime)
                BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
        }, System.Windows.Threading.DispatcherPriority.Loaded);


        // 選択したリベラを復元
        foreach (ComboBoxItem item in ComboBox_Levelnic.Items)
        {
            // Matches by item text; with no match, the index 0 chosen in the constructor stays
            // selected. The selection events raised here return early because _pageLoaded is still
            // false.
            if ((string)item.Content == _levelnic.YourLevelnic)
            {
                ComboBox_Levelnic.SelectedItem = item;
                break;
            }
        }

        // リベラ説明とボーレートの有効状態を復元
        TextBlock_AdviceLevelnic.Text = ComboBox_Levelnic.SelectedIndex is 9 or 10
                                        ? (string)FindResource("LR_Sys_TwoAxisModel")
                                        : "";
        // Only the model at index 11 takes a user-chosen baud rate; for every other model the list
        // is locked.
        ComboBox_BaudRate.IsEnabled = ComboBox_Levelnic.SelectedIndex is 11;

        // ボーレートを復元
        ComboBox_BaudRate.SelectedItem = _levelnic.BaudRate;

        // 最後に使用したCOMポートを復元
        if (_levelnic.ComPort != string.Empty)
        {
            // Until the first drop-down, the list holds just the saved port as a single item, so
            // it can be shown without scanning ports; OnDropDownOpenedComPortComboBox later
            // replaces it with the live list.
            ComboBox_ComPort.Items.Add(new ComboBoxItem { Content = _levelnic.ComPort });
            ComboBox_ComPort.SelectedIndex = 0;
        }

        // 最後に選択した通信方式を復元
        if (_levelnic.ConnectionMethod == 1)
        {
            // “無線＜Bluetooth SPP＞”を選択した状態で初期表示
            RadioButton_WirelessBluetooth.IsChecked = true;
        }
        else
        {
            // “有線＜USB→SPP(VCP)＞”を選択した状態で初期表示
            RadioButton_Wired.IsChecked = true;
        }

        // データの取得タイミングを復元
        if (_levelnic.AcquisitionTiming == 1)
        {
            // “リベラSW（インターバル間隔）”を選択した状態で初期表示
            RadioButton_AcqLevelnic.IsChecked = true;
        }
        else
        {
            // “アプリSW（インターバル間隔）”を選択した状態で初期表示
            RadioButton_AcqApp.IsChecked = true;
        }

        // 画面表示が終わるようにしてデータを復元しておかないと、保存したSettingsデータが初期化されてしまう
        _pageLoaded = true;
    }

    /// <summary>
    /// ページが閉じた時のイベント処理[Page_Levelnic]
    /// </summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // 変更したリベラ構成ファイル情報をAppPropertiesへ保存
        Application.Current.Properties[CiLevelnic.AppPropsKey] = _levelnic;
    }

    // ---------------------------------------------
    // [リベラ選択セクション]のイベントハンドラー
    // ---------------------------------------------

    /// <summary>
    /// リベラのコンボボックスのアイテムのいずれかが選択された時のイベント処理
    /// </summary>
    private void OnSelectionChangedLevelnicComboBox(object sender, SelectionChangedEventArgs e)
    {
        // データ未読み込み状態の場合は、次の動作を行わないようにする
        if (!_pageLoaded) return;

        // Resetting the baud list to index 0 below raises OnSelectionChangedBaudRateComboBox, so
        // choosing any model other than index 11 also stores the first baud rate.
        var comboBox = (ComboBox)sender;

        // リベラ説明の表示
        TextBlock_AdviceLevelnic.Text = comboBox.SelectedIndex is 9 or 10
                                        ? (string)FindResource("LR_Sys_TwoAxisModel")
                                        : "";

        // ボーレートのコンボボックスの有効状態を更新
        ComboBox_BaudRate.IsEnabled = comboBox.SelectedIndex is 11;

        // ボーレートが選択不可の場合、ボーレートの項目を先頭に戻しておく
        if (comboBox.SelectedIndex != 11) ComboBox_BaudRate.SelectedIndex = 0;

        // 選択したリベラを構成ファイル情報（構造体のフィールド）へ保存
        var item = (ComboBoxItem)comboBox.SelectedItem;
        // Stores the item's text, which Page_Loaded later matches against to restore the
        // selection.
        _levelnic.YourLevelnic = (string)item.Content;
    }

    // ---------------------------------------------
    // [通信方式選択セクション]のイベントハンドラー
    // ---------------------------------------------

    /// <summary>
    /// 通信方式ボタンのいずれかがチェック（選択）された時のイベント処理
    /// </summary>
    private void OnCheckedConnectionMethodButton(object sender, RoutedEventArgs e)
    {
        // データ未読み込み状態の場合は、次の動作を行わないようにする
        if (!_pageLoaded) return;

        // “無線＜Bluetooth SPP＞”を選択した場合
        if (((RadioButton)sender).Name == "RadioButton_WirelessBluetooth")
        {
            // 無線＜Bluetooth SPP＞を構成ファイル情報（構造体のフィールド）へ保存
            _levelnic.ConnectionMethod = 1;
            // Returning here keeps the wired value 0 below from overwriting the wireless choice.
            return;
        }

        // “有線＜USB→SPP(VCP)＞”を選択した場合
        // 有線＜USB→SPP(VCP)＞を構成ファイル情報（構造体のフィールド）へ保存
        _levelnic.ConnectionMethod = 0;
    }

    // -------------------------------------------
    // [通信設定セクション]のイベントハンドラー
    // -------------------------------------------

    /// <summary>
    /// COMポートのコンボボックスがドロップダウンした時のイベント処理
    /// </summary>
    private void OnDropDownOpenedComPortComboBox(object sender, EventArgs e)
    {
        // A failure while listing the ports is shown as the err201 dialog with the exception
        // message appended.
        try
        {
            // 現在パソコンで使用可能なCOMポートを取得
            var availablePorts = SerialPort.GetPortNames();
            // OrderBy uses the default string comparer, so names sort as text: COM3, COM10 and
            // COM2 come out as COM10, COM2, COM3.
            var sortedPorts = availablePorts.OrderBy(name => name).ToList();

            // 取得したい使用可能なCOMポートが存在する場合は、コンボボックスのアイテムへ設定
            if (sortedPorts.Count > 0)
            {
                // The saved port is captured first because clearing the list raises
                // OnSelectionChangedComPortComboBox with no selection, which writes null into
                // _levelnic.ComPort. With no ports found, the list and the saved port are left
                // untouched.
                var savedPort = _levelnic.ComPort;
                // WPF forbids editing Items while ItemsSource is in use and setting ItemsSource
                // while Items holds entries, so ItemsSource is cleared, then Items, which also
                // removes the single ComboBoxItem added in Page_Loaded.
                ComboBox_ComPort.ItemsSource = null;
                ComboBox_ComPort.Items.Clear();
                ComboBox_ComPort.ItemsSource = sortedPorts;
                // Selects the saved port only if it is among the listed names.
                ComboBox_ComPort.SelectedItem = savedPort;
                // Puts the saved value back even when that port is not listed, so a port that is
                // merely unplugged stays in the configuration.
                _levelnic.ComPort = savedPort;
            }
        }
        catch (Exception ex)
        {
            // エラーダイアログを表示[err201]
            var message = (string)FindResource("LR_Err201") + Environment.NewLine + ex.Message;
            var caption = FindResource("LR_ErrCat200");
            new CustomMessageBox(message, (string)caption, CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK).ShowDialog();
        }
    }

    /// <summary>
    /// COMポートのいずれかが選択された時のイベント処理
    /// </summary>
    private void OnSelectionChangedComPortComboBox(object sender, SelectionChangedEventArgs e)
    {
        // データ未読み込み状態の場合は、次の動作を行わないようにする
        if (!_pageLoaded) return;

        // SelectedItem is a port-name string once the list comes from ItemsSource, and null while
        // the list is being replaced.
        var comboBox = (ComboBox)sender;

        // COMポートを構成ファイル情報（構造体のフィールド）へ保存
        _levelnic.ComPort = (string)comboBox.SelectedItem;
    }

    /// <summary>
    /// ボーレートのいずれかが選択された時のイベント処理
    /// </summary>
    private void OnSelectionChangedBaudRateComboBox(object sender, SelectionChangedEventArgs e)
    {
        // データ未読み込み状態の場合は、次の動作を行わないようにする
        if (!_pageLoaded) return;

        // The cast expects the baud-rate items to be int values.
        var comboBox = (ComboBox)sender;

        // ボーレートを構成ファイル情報（構造体のフィールド）へ保存
        _levelnic.BaudRate = (int)comboBox.SelectedItem;
    }

    // -------------------------------------------------
    // [データ取得タイミングセクション]のイベントハンドラー
    // -------------------------------------------------

    /// <summary>
    /// データ取得タイミングボタンのいずれかがチェック（選択）された時のイベント処理
    /// </summary>
    private void OnCheckedAcquisitionTimingButton(object sender, RoutedEventArgs e)
    {
        // データ未読み込み状態の場合は、次の動作を行わないようにする
        if (!_pageLoaded) return;

        // “リベラSW（インターバル間隔）”を選択した場合
        if (((RadioButton)sender).Name == "RadioButton_AcqLevelnic")
        {
            // 「１」を構成ファイル情報（構造体のフィールド）へ保存
            _levelnic.AcquisitionTiming = 1;
            // Returning keeps the app-timing value 0 below from overwriting the 1 just stored.
            return;
        }

        // “アプリSW（インターバル間隔）”を選択した場合
        // 「０」を構成ファイル情報（構造体のフィールド）へ保存
        _levelnic.AcquisitionTiming = 0;
    }
    #endregion
}
