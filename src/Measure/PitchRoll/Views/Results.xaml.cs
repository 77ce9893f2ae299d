/*
 * Code-behind for the results page: it keeps the input settings and measurement results handed to
 * it, starts fully transparent and fades itself in once the page has loaded.
 */
using Talrovel.Measure.PitchRoll.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using SkiaSharp;
using Talrovel.Common.Services;
using Talrovel.Views;

#pragma warning disable IDE0090

namespace Talrovel.Measure.PitchRoll.Views
{
    public partial class Results : Page
    {
        // 入力データ
        private readonly UserInputModel _userInput = default!;
        // 測定結果
        private readonly ResultsModel _results = default!;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="userInput">入力データ</param>
        /// <param name="results">結果データ</param>
        public Results(UserInputModel userInput, ResultsModel results)
        {
            // Set before InitializeComponent so the page is never drawn opaque before the fade-in
            // starts.
            Opacity = 0;
            InitializeComponent();

            _userInput = userInput;
            _results = results;
        }

        /// <summary>
        /// ロード
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at Loaded priority instead of run directly, so the fade starts after the
            // dispatcher's pending higher-priority work for this load, from the zero opacity set
            // in the constructor.
            Dispatcher.BeginInvoke(
            () =>
            {
                BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
            },
            System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
