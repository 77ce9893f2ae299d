/*
 * Window that shows the full licence texts and closes itself when its close button is clicked.
 */
using System.Windows;

namespace Talrovel.Views.Settings;

/// <summary>
/// FullLicenses.xaml の相互作用ロジック
/// </summary>
public partial class FullLicenses : Window
{
    public FullLicenses()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// ウィンドウ閉じるボタンイベント.
    /// </summary>
    private void OnClickCloseWindow(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
