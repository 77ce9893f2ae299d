/*
 * Test-side seams: the WPF members that the linked WPF-free sources read (App's statics and
 * resources, the message box), and the namespaces their unused usings name.
 */
using Talrovel.Enums;

namespace SkiaSharp { }
namespace System.Windows.Media.Media3D { }

namespace Talrovel
{
    public static class App
    {
        public static Edition Edition { get; set; } = Edition.Trial;
        public static string LocalAppDataPath { get; set; } = Directory.CreateTempSubdirectory().FullName;
        public static string GetResource(string resourceKey) => resourceKey;
    }
}

namespace Talrovel.Common.Views
{
    public class CustomMessageBox(string message, string title, CustomMessageBoxIcon icon, CustomMessageBoxButton button)
    {
        public static CustomMessageBoxResult Answer { get; set; } = CustomMessageBoxResult.Cancel;
        public CustomMessageBoxResult Result { get; private set; }
        public void ShowDialog() => Result = Answer;
    }
}
