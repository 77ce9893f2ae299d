/*
 * Small helpers for WPF controls.
 */
using System.Windows;
using System.Windows.Media;

namespace Talrovel.Common.Helpers;

public static class ControlHelper
{
    /// <summary>Enables or disables every given control.</summary>
    public static void SetEnabled(bool isEnabled, params FrameworkElement[] elements)
    {
        foreach (var element in elements)
        {
            element.IsEnabled = isEnabled;
        }
    }

    /// <summary>
    /// The nearest visual ancestor of type T, starting at the parent; null at the root.
    /// </summary>
    public static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject parent = VisualTreeHelper.GetParent(child);
        while (parent != null)
        {
            if (parent is T t) return t;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }
}
