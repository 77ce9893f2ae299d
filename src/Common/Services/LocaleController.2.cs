/*
 * Picks the language resource dictionary for a culture name and merges it into the running WPF
 * application's resources.
 */
using System;
using System.Windows;

namespace Talrovel.Common.Services
{
    /// <summary>
    /// 言語・カルチャ
    /// </summary>
    class LocaleController
    {
        /// <summary>
        /// 言語・カルチャリソースの設定
        /// </summary>
        public static void SetLanguageResource(string cultureName = "")
        {
            // The dictionary is added to the merged dictionaries without removing earlier ones, so
            // each call stacks another; WPF lookup prefers the last added, so the latest call's
            // strings win.
            var resource = new ResourceDictionary();

            // カルチャが指定されていなければ、現在のOSのカルチャを取得
            if (cultureName == "")
            {
                // An empty name falls back to the current thread's culture, e.g. "ja-JP" on a
                // Japanese system.
                cultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            }
            // カルチャに合わせた言語リソースを設定
            switch (cultureName)
            {
                case "ja-JP":
                    resource.Source = new System.Uri(
                        "Resources/Languages/ja-JP.xaml",
                        UriKind.Relative
                    );
                    break;

                case "zh-CN":
                    resource.Source = new System.Uri(
                        "Resources/Languages/zh-CN.xaml",
                        UriKind.Relative
                    );
                    break;

                // Singapore Chinese shares the zh-CN resource file.
                case "zh-SG":
                    resource.Source = new System.Uri(
                        "Resources/Languages/zh-CN.xaml",
                        UriKind.Relative
                    );
                    break;

                // Names are matched exactly, so "ja" or "zh-TW" land here and get English.
                default:
                    resource.Source = new System.Uri(
                        "Resources/Languages/en-US.xaml",
                        UriKind.Relative
                    );
                    break;
            }
            // カルチャ適用
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(resource);
        }
    }
}
