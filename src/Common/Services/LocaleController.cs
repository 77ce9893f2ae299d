/*
 * Picks culture-specific UI resources: one method merges the matching language dictionary into the
 * application resources, the other returns the font used for printing. Both fall back to the
 * current thread's culture when given an empty name, and both treat zh-SG like zh-CN.
 */
using Serilog;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Talrovel.Common.Services
{
    class LocaleController
    {
        public static void SetLanguageResource(string cultureName = "")
        {
            var dictLang = new ResourceDictionary();
            // Only the empty string triggers the fallback. A null name is not replaced and falls
            // through to the default branch below.
            if (cultureName == "")
            {
                cultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            }

            // Any culture without its own entry, such as fr-FR, gets the en-US strings.
            dictLang.Source = cultureName switch
            {
                "ja-JP" => new Uri(@"Resources/Languages/ja-JP.xaml", UriKind.Relative),
                "zh-CN" => new Uri(@"Resources/Languages/zh-CN.xaml", UriKind.Relative),
                "zh-SG" => new Uri(@"Resources/Languages/zh-CN.xaml", UriKind.Relative),
                _ => new Uri(@"Resources/Languages/en-US.xaml", UriKind.Relative),
            };
            Application.Current.Resources.MergedDictionaries.Add(dictLang);

            Log.Information("Culture: {cultureName}", cultureName);
        }

        public static FontFamily GetFontForPrinting(string cultureName = "")
        {
            if (cultureName == "")
            {
                cultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            }

            // Only ja-JP uses a named system font. Every other culture, including unknown ones,
            // gets the font stored under a fixed key in the application resources.
            FontFamily fontFamily = cultureName switch
            {
                "ja-JP" => new FontFamily("MS Gothic"),
                "zh-CN" => (FontFamily)Application.Current.Resources["Sarasa Mono SC"],
                "zh-SG" => (FontFamily)Application.Current.Resources["Sarasa Mono SC"],
                _ => (FontFamily)Application.Current.Resources["Sarasa Mono SC"],
            };
            return fontFamily;
        }
    }
}
