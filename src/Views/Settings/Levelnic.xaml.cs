/*
 * Edits the level connection settings held in a shared CiLevelnic object taken from application
 * properties. Page_Loaded copies the stored model, port, baud rate, link type and trigger side
 * into the controls, then sets _pageLoaded. After that, the handlers write each user change
 * straight into the object. The port list is rebuilt from the system's serial ports each time its
 * dropdown opens. On unload, the object is stored back under its key unless SaveOnUnload is false.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static Talrovel.Common.Models.ConfigInfo;
using Talrovel.Common.Views;
using Talrovel.Enums;

namespace Talrovel.Views.Settings;

/// <summary>
/// Levelnic.xaml の相互作用ロジック
/// </summary>
public partial class Levelnic : Page
{
    /// <summary>
    /// Handlers change this shared instance as soon as the user acts, not only when the page
    /// unloads.
    /// </summary>
    private readonly CiLevelnic _levelnic;           // Levelnic attribute information (read and update from config file)

    private readonly bool _fadeinAnime;

    private bool _pageLoaded;

    /// <summary>
    /// When false, Page_Unloaded skips storing the object back into application properties.
    /// </summary>
    internal bool SaveOnUnload { get; set; } = true;

    public Levelnic(bool fadeinAnime = true)
    {
        if (fadeinAnime)
        {
            this.Opacity = 0.0;
        }

        _fadeinAnime = fadeinAnime;

        this.InitializeComponent();

        _levelnic = Application.Current.Properties[CiLevelnic.AppPropsKey] as CiLevelnic ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

        // Starts on the first model. Page_Loaded replaces it with the stored model if that name is
        // in the list, and the selection event raised here is ignored because _pageLoaded is
        // false.
        this.LevelnicComboBox.SelectedIndex = 0;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Fade-in animation
        this.Dispatcher.BeginInvoke(() =>
        {
            if (this._fadeinAnime)
            {
                this.BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
            }
        }, System.Windows.Threading.DispatcherPriority.Render);

        // Compares the item text with the stored model name; with no match the first model stays
        // selected.
        foreach (ComboBoxItem item in this.LevelnicComboBox.Items)
        {
            if ((string)item.Content == _levelnic.YourLevelnic)
            {
                this.LevelnicComboBox.SelectedItem = item;
                break;
            }
        }

        // Shows the saved port as the only item before any scan; the dropdown handler later
        // replaces it with the real list.
        if (_levelnic.ComPort != string.Empty)
        {
            this.ComPortComboBox.Items.Add(_levelnic.ComPort);
            this.ComPortComboBox.SelectedIndex = 0;
        }

        bool rightBaudRate = false;
        foreach (ComboBoxItem item in this.BaudRateComboBox.Items)
        {
            // Compared as text, so a stored 9600 selects the item whose content is "9600".
            if (item.Content.ToString() == _levelnic.BaudRate.ToString())
            {
                this.BaudRateComboBox.SelectedItem = item;
                rightBaudRate = true;
                break;
            }
        }

        if (!rightBaudRate)
        {
            // If the saved baud rate cannot be reflected in the combo box for some reason, the combo box selection index is set to 0 and the currently reflected baud rate is saved in the setting file. Save.
            this.BaudRateComboBox.SelectedIndex = 0;
            _levelnic.BaudRate = Convert.ToInt32(((ComboBoxItem)this.BaudRateComboBox.SelectedItem).Content);
        }

        // 1 means Bluetooth; any other value selects wired. AcquisitionTiming below uses the same
        // scheme, with 1 meaning the level triggers readings.
        if (_levelnic.ConnectionMethod == 1)
        {
            this.WirelessBluetoothRadioButton.IsChecked = true;
        }
        else
        {
            this.WiredRadioButton.IsChecked = true;
        }

        if (_levelnic.AcquisitionTiming == 1)
        {
            this.AcqLevelnicRadioButton.IsChecked = true;
        }
        else
        {
            this.AcqAppRadioButton.IsChecked = true;
        }

        // Set last so that the selections and radio checks made above do not pass through the
        // write-back handlers.
        this._pageLoaded = true;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        if (!this.SaveOnUnload) return;

        Application.Current.Properties[CiLevelnic.AppPropsKey] = _levelnic;
    }

    private void Levelnic_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageLoaded) return;

        ComboBox comboBox = (ComboBox)sender;

        // Unless the item at index 11 is selected, the baud rate selection is reset to the default (the first item).
        if (comboBox.SelectedIndex != 11)
        {
            // Because the page is loaded, this reset fires the baud-rate handler, which saves the
            // first item's rate into _levelnic.BaudRate.
            this.BaudRateComboBox.SelectedIndex = 0;
        }

        ComboBoxItem selectedItem = (ComboBoxItem)comboBox.SelectedItem;

        _levelnic.YourLevelnic = (string)selectedItem.Content;
    }

    private void OnCheckedConnectionMethodButton(object sender, RoutedEventArgs e)
    {
        if (!_pageLoaded) return;

        // Decided by the sender's Name; any button other than the Bluetooth one stores 0.
        if (((RadioButton)sender).Name == "WirelessBluetoothRadioButton")
        {
            _levelnic.ConnectionMethod = 1;
        }
        else
        {
            _levelnic.ConnectionMethod = 0;
        }
    }

    private void OnCheckedAcquisitionTimingButton(object sender, RoutedEventArgs e)
    {
        if (!_pageLoaded) return;

        // Any button other than AcqLevelnicRadioButton stores 0, meaning the app triggers
        // readings.
        if (((RadioButton)sender).Name == "AcqLevelnicRadioButton")
        {
            _levelnic.AcquisitionTiming = 1;
        }
        else
        {
            _levelnic.AcquisitionTiming = 0;
        }
    }

    /// <summary>
    /// COM port combo box dropdown open event.
    /// </summary>
    private void OnDropDownOpenedComPortComboBox(object sender, EventArgs e)
    {
        try
        {
            string? atPreviousTimeChosenComPortName = _levelnic.ComPort;

            // Sorted as text, so for example COM10 comes before COM3.
            var comPortNames = SerialPort.GetPortNames()
                                         .OrderBy(name => name).ToList();

            // クリアして入れ替えないとちらつくっぽいので、入れ替え前にクリア
            this.ComPortComboBox.ItemsSource = null;
            // WPF requires Items to be empty before ItemsSource is set, and it may still hold the
            // port added in Page_Loaded.
            this.ComPortComboBox.Items.Clear();

            this.ComPortComboBox.ItemsSource = comPortNames;

            // Keeps the previous port when it still exists; otherwise the selection and the stored
            // port are both cleared, so a port that has disappeared is forgotten.
            if (comPortNames.Contains(atPreviousTimeChosenComPortName))
            {
                this.ComPortComboBox.SelectedItem = atPreviousTimeChosenComPortName;
            }
            else
            {
                this.ComPortComboBox.SelectedItem = null;
                _levelnic.ComPort = string.Empty;
            }
        }
        catch (Exception exc)
        {
            // Shows the resource error text followed by the exception message in a modal box with
            // a single OK button.
            var customMessageBox = new CustomMessageBox
            (
                this.FindResource("LR_Err201") + Environment.NewLine
              + exc.Message,
                this.FindResource("LR_ErrCat200") as string,
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK
            );
            customMessageBox.ShowDialog();
        }
    }

    /// <summary>
    /// COM port combo box selection changed event.
    /// </summary>
    private void OnSelectionChangedComPortComboBox(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageLoaded) return;

        string? selectedComPortName = ((ComboBox)sender).SelectedItem as string;

        // A null selection, for example while the list is being replaced, leaves the stored port
        // unchanged.
        if (selectedComPortName is not null)
        {
            _levelnic.ComPort = selectedComPortName;
        }
    }

    private void OnSelectionChangedBaudRateComboBox(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageLoaded) return;

        ComboBox comboBox = (ComboBox)sender;

        // Each item's content must be numeric text for Convert.ToInt32 to turn it into the stored
        // rate.
        _levelnic.BaudRate = Convert.ToInt32(((ComboBoxItem)comboBox.SelectedItem).Content);
    }
}
