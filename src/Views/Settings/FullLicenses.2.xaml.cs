/*
 * A modal window listing third-party licences; its only behaviour is closing itself when its close
 * button is clicked.
 */
using System.Windows;

namespace Talrovel.Views.Settings
{
    /// <summary>
    /// FullLicenses.xaml の相互作用ロジック
    /// </summary>
    public partial class FullLicenses : Window
    {
        public FullLicenses()
        {
            InitializeComponent();
        }

        private void OnClickCloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
