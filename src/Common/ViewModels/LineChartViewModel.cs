/*
 * Holds the axes, series and zero-line section that a LiveCharts cartesian chart binds to, and
 * raises PropertyChanged whenever one of those arrays is replaced. The constructor builds a hidden
 * X axis, a labelled Y axis and a zero line. SetYAxisName and SetYAxisRange rebuild the single Y
 * axis while keeping the other setting, and SetSeries replaces every line at once. Every update
 * swaps in a new array rather than changing the old one, so the view only learns of changes
 * through the property setters.
 */
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Talrovel.Common.ViewModels
{
    public class LineChartViewModel : INotifyPropertyChanged
    {
        // 初期値は必ずあるのでnull判定不要
        private ICartesianAxis[] _xAxes = [];

        public ICartesianAxis[] XAxes
        {
            get => _xAxes;
            set { _xAxes = value; OnPropertyChanged(nameof(XAxes)); }
        }

        private ICartesianAxis[] _yAxes = [];

        public ICartesianAxis[] YAxes
        {
            get => _yAxes;
            set { _yAxes = value; OnPropertyChanged(nameof(YAxes)); }
        }

        private ISeries[] _series = [];

        public ISeries[] Series
        {
            get => _series;
            set { _series = value; OnPropertyChanged(nameof(Series)); }
        }
        /// <summary>
        /// Holds the section that draws the zero reference line; only SetZeroLineColor replaces it.
        /// </summary>
        private RectangularSection[] _sections = [];

        public RectangularSection[] Sections
        {
            get => _sections;
            set { _sections = value; OnPropertyChanged(nameof(Sections)); }
        }

        /// <summary>
        /// Read only by the constructor, so changing it afterwards leaves the drawn zero line as it
        /// is.
        /// </summary>
        public SKColor ReferenceLineColor { get; set; } = SKColors.DarkGray;
        /// <summary>
        /// Read each time CreateYAxisSeparatorsPaint runs, so a new value shows up on the next
        /// SetYAxisName or SetYAxisRange call.
        /// </summary>
        public SKColor GridLineColor { get; set; } = SKColors.DarkGray;

        public LineChartViewModel()
        {
            XAxes =
            [
                new Axis()
                {
                    // The X axis is hidden with no labels or gridlines, and points are placed by
                    // their index within each series.
                    IsVisible = false,
                    LabelsPaint = null,
                    SeparatorsPaint=null,
                }
            ];

            YAxes =
            [
                new Axis()
                {
                    Name = "[um]",
                    LabelsPaint = CreateYAxisLabelsPaint(),
                    SeparatorsPaint = CreateYAxisSeparatorsPaint(),
                }
            ];
            // The zero line must exist from the start, because later axis changes do not recreate
            // it.
            SetZeroLineColor(ReferenceLineColor);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void SetYAxisName(string name)
        {
            // YAxes[0] is read while the new array is being built, before the setter swaps it, so
            // the previous limits carry over to the renamed axis; the constructor ensures index 0
            // exists.
            YAxes =
            [
                new Axis()
                {
                    Name = name,
                    LabelsPaint = CreateYAxisLabelsPaint(),
                    SeparatorsPaint = CreateYAxisSeparatorsPaint(),
                    MinLimit=YAxes[0].MinLimit,
                    MaxLimit= YAxes[0].MaxLimit,
                }
            ];
        }

        public void SetYAxisRange(double min, double max)
        {
            // The old axis name is read before the swap, so only the limits change.
            YAxes =
            [
                new Axis()
                {
                    Name = YAxes[0].Name,
                    LabelsPaint = CreateYAxisLabelsPaint(),
                    SeparatorsPaint = CreateYAxisSeparatorsPaint(),
                    MinLimit=min,
                    MaxLimit= max,
                }
            ];
        }

        /// <summary>
        /// Null or empty inputs are skipped, and cnt counts only the series actually added, so the
        /// first non-empty input is drawn solid and each later one dashed: for inputs (empty, A,
        /// B), A is solid and B dashed.
        /// </summary>
        public void SetSeries(params (IEnumerable<double> values, SKColor color)[] seriesDefs)
        {
            var seriesList = new List<ISeries>();
            int cnt = 0;
            foreach (var (values, color) in seriesDefs)
            {
                if (values != null && values.Any())
                {
                    var series = new LineSeries<double>
                    {
                        Values = new ObservableCollection<double>(values),
                        Fill = null,
                        Stroke = new SolidColorPaint(color, 2),
                        GeometryStroke = new SolidColorPaint(color, 2),
                        GeometrySize = 10,
                        LineSmoothness = 0,
                    };

                    // 1本目（Index==0）なら実線、それ以降は破線を適用
                    if (cnt > 0)
                    {
                        // Replaces the solid line with a dash of 6 units on and 3 off; the point
                        // markers keep the solid GeometryStroke.
                        series.Stroke = new SolidColorPaint()
                        {
                            Color = color,
                            StrokeThickness = 2,
                            PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect(new float[] { 6, 3 })// 破線効果
                        };
                    }

                    seriesList.Add(series);
                    cnt++;
                }
            }

            // One assignment raises a single change notification for the whole set; an empty input
            // clears the chart.
            Series = [.. seriesList];
        }
        // Y軸ラベルスタイル用関数
        public static SolidColorPaint CreateYAxisLabelsPaint()
        {
            // Static because it reads no instance state, unlike the separator paint, which uses
            // GridLineColor.
            return new SolidColorPaint
            {
                Color = SKColors.Black,
                FontFamily = "Noto Sans JP"
            };
        }
        // Y軸セパレータスタイル用関数
        public SolidColorPaint CreateYAxisSeparatorsPaint()
        {
            // Gridlines use GridLineColor with an even 3-on, 3-off dash.
            var paint = new SolidColorPaint
            {
                Color = GridLineColor,
                StrokeThickness = 1,
                PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect(new float[] { 3, 3 })// 破線効果
            };
            return paint;
        }

        public void SetZeroLineColor(SKColor color)
        {
            Sections =
            [
                new RectangularSection
                {
                    // Setting Yi and Yj both to 0 collapses the section into a horizontal line at
                    // y = 0, and with no X bounds it spans the plot.
                    Yi = 0,
                    Yj = 0,
                    Stroke = new SolidColorPaint(color, 2),
                }
            ];
        }
    }
}
