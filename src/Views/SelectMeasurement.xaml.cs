/*
 * Code-behind for the measurement selection page, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Talrovel.Views;

public partial class SelectMeasurement : Page
{
    public SelectMeasurement()
    {
        InitializeComponent();
    }
}
