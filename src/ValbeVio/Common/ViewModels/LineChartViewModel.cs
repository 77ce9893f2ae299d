/*
 * Holds the axes, series and zero reference line for a LiveCharts cartesian chart, and raises
 * PropertyChanged whenever one of these four arrays is replaced so a bound chart redraws. Axes are
 * never changed in place. SetYAxisName and SetYAxisRange each build a new single Y axis that
 * copies the other setting from YAxes[0], so they rely on the axis the constructor creates.
 * SetSeries turns value lists into line series: the first is solid and later ones are dashed.
 * SetZeroLineColor replaces the section with a horizontal line at y = 0.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;

namespace ValbeVio.Common.ViewModels
{
    public class LineChartViewModel : INotifyPropertyChanged
    {
        public LineChartViewModel()
        {
            // The X axis is hidden entirely, with no labels or separator lines.
            XAxes = [
                new Axis
                {
                    IsVisible = false,
                    LabelsPaint = null,
                    SeparatorsPaint = null
                }];
            YAxes = [
                new Axis
                {
                    Name = "[um]",
                    LabelsPaint = CreateYAxisLabelsPaint(),
                    SeparatorsPaint = CreateYAxisSeparatorsPaint()
                }];
            // Property initializers run before the constructor body, so this uses the default
            // ReferenceLineColor; changing the property later has no effect until SetZeroLineColor
            // is called again.
            SetZeroLineColor(ReferenceLineColor);
        }

        #region プロパティ
        private ICartesianAxis[] _xAxes = [];
        private ICartesianAxis[] _yAxes = [];
        private ISeries[] _series = [];
        private RectangularSection[] _sections = [];
        public ICartesianAxis[] XAxes
        {
            get => _xAxes;
            set
            {
                // The event is raised on every assignment, even when the same array is assigned
                // again.
                _xAxes = value;
                OnPropertyChanged(nameof(XAxes));
            }
        }

        public ICartesianAxis[] YAxes
        {
            get => _yAxes;
            set
            {
                _yAxes = value;
                OnPropertyChanged(nameof(YAxes));
            }
        }

        public ISeries[] Series
        {
            get => _series;
            set
            {
                _series = value;
                OnPropertyChanged(nameof(Series));
            }
        }

        public RectangularSection[] Sections
        {
            get => _sections;
            set
            {
                _sections = value;
                OnPropertyChanged(nameof(Sections));
            }
        }
        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SKColor ReferenceLineColor { get; set; } = SKColors.DarkGray;

        /// <summary>
        /// Read only when CreateYAxisSeparatorsPaint runs, so a change shows after the next Y axis
        /// rebuild.
        /// </summary>
        public SKColor GridLineColor { get; set; } = SKColors.DarkGray;

        /// <summary>
        /// Y軸のタイトルと目盛り範囲を設定
        /// </summary>
        /// <param name="name">軸のタイトル</param>
        public void SetYAxisName(string name)
        {
            YAxes =
            [
                new Axis
                {
                    Name = name,
                    LabelsPaint = CreateYAxisLabelsPaint(),
                    SeparatorsPaint = CreateYAxisSeparatorsPaint(),
                    MinLimit = YAxes[0].MinLimit,
                    MaxLimit = YAxes[0].MaxLimit
                }
            ];
        }

        /// <summary>
        /// Y軸のタイトルと目盛り範囲を設定
        /// </summary>
        /// <param name="min">最小目盛り</param>
        /// <param name="max">最大目盛り</param>
        public void SetYAxisRange(double min, double max)
        {
            YAxes =
            [
                new Axis
                {
                    // Carries over the current title, so changing the range keeps the name.
                    Name = YAxes[0].Name,
                    LabelsPaint = CreateYAxisLabelsPaint(),
                    SeparatorsPaint = CreateYAxisSeparatorsPaint(),
                    MinLimit = min,
                    MaxLimit = max
                }
            ];
        }

        /// <summary>
        /// 複数の系列を線グラフに設定
        /// </summary>
        /// <param name="seriesDefs">系列情報のタプルの配列</param>
        public void SetSeries(params (IEnumerable<double> series, SKColor color)[] seriesDefs)
        {
            List<ISeries> seriesList = [];
            // Counts only series actually added, so the first non-empty entry is solid even if
            // earlier entries were skipped.
            int i = 0;
            foreach (var seriesDef in seriesDefs)
            {
                // Null or empty value lists produce no series.
                if (seriesDef.series is null || !seriesDef.series.Any()) { continue; }

                LineSeries<double> lineSeries = new()
                {
                    Values = new ObservableCollection<double>(seriesDef.series),
                    Fill = null,
                    Stroke = new SolidColorPaint(seriesDef.color, 2),
                    GeometryStroke = new SolidColorPaint(seriesDef.color, 2),
                    GeometrySize = 10,
                    LineSmoothness = 0
                };

                if (i > 0)
                {
                    lineSeries.Stroke = new SolidColorPaint
                    {
                        Color = seriesDef.color,
                        StrokeThickness = 2,
                        PathEffect = new DashEffect([6, 3])
                    };
                }

                seriesList.Add(lineSeries);
                i++;
            }
            // The whole array is replaced, so series from any earlier call are dropped.
            Series = seriesList.ToArray();
        }

        public static SolidColorPaint CreateYAxisLabelsPaint() => new()
        {
            Color = SKColors.Black,
            FontFamily = "Noto Sans JP",
        };

        /// <summary>
        /// Builds a new paint on each call, so every rebuilt axis gets its own instance and picks
        /// up the current GridLineColor.
        /// </summary>
        public SolidColorPaint CreateYAxisSeparatorsPaint()
        {
            SolidColorPaint paint = new()
            {
                Color = GridLineColor,
                StrokeThickness = 1,
                PathEffect = new DashEffect([3, 3])
            };
            return paint;
        }

        /// <summary>
        /// 基準線の色を変更
        /// </summary>
        /// <param name="color">色</param>
        public void SetZeroLineColor(SKColor color)
        {
            Sections =
            [
                new RectangularSection
                {
                    // Setting Yi and Yj to the same value gives a section of zero height, which
                    // draws as a stroked line at y = 0; no X limits are set.
                    Yi = 0,
                    Yj = 0,
                    Stroke = new SolidColorPaint(color, 2)
                }
            ];
        }
    }
}
