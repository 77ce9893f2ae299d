/*
 * Holds the axes, line series and zero-line section that a LiveChartsCore chart binds to, raising
 * PropertyChanged whenever one of these four arrays is replaced. The constructor sets up a hidden
 * X axis, a Y axis named "[um]" and a horizontal line at zero. The Y axis methods build a new Axis
 * array each time instead of changing the current one, copying the name or the limits from
 * YAxes[0] so each method keeps what the other one set; replacing the array is what triggers the
 * notification. SetSeries replaces every series at once and draws the first one solid and the
 * later ones dashed. Colors are read only when paints are created, so changing GridLineColor or
 * ReferenceLineColor changes nothing already drawn.
 */
using System.Collections.ObjectModel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Talrovel.Common.ViewModels
{
    /// <summary>
    /// 折れ線グラフを表示させるViewModel
    /// </summary>
    public class LineChartViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// 基準値として表示する水平線の色
        /// </summary>
        public SKColor ReferenceLineColor { get; set; } = SKColors.DarkGray;

        /// <summary>
        /// グリッド線の色
        /// </summary>
        public SKColor GridLineColor { get; set; } = SKColors.DarkGray;

        /// <summary>
        /// X軸情報
        /// </summary>
        public ICartesianAxis[] XAxes
        {
            get => _xAxes;
            set
            {
                _xAxes = value;
                OnPropertyChanged(nameof(XAxes));
            }
        }
        /// <summary>
        /// Starts as an empty array rather than null, so a binding that reads it before the
        /// constructor assigns it does not get null.
        /// </summary>
        private ICartesianAxis[] _xAxes = Array.Empty<ICartesianAxis>();

        /// <summary>
        /// Y軸情報
        /// </summary>
        public ICartesianAxis[] YAxes
        {
            get => _yAxes;
            set
            {
                _yAxes = value;
                OnPropertyChanged(nameof(YAxes));
            }
        }
        private ICartesianAxis[] _yAxes = Array.Empty<ICartesianAxis>();

        /// <summary>
        /// グラフで描画するデータ情報
        /// </summary>
        public LiveChartsCore.ISeries[] Series
        {
            get => _series;
            set
            {
                _series = value;
                OnPropertyChanged(nameof(Series));
            }
        }
        /// <summary>
        /// Stays empty until SetSeries is called, so a new chart shows axes and the zero line but
        /// no data.
        /// </summary>
        private LiveChartsCore.ISeries[] _series = Array.Empty<LiveChartsCore.ISeries>();

        /// <summary>
        /// 帯（基準値0を表す水平線）（色を変えるために使用）
        /// </summary>
        public RectangularSection[] Sections
        {
            get => _sections;
            set
            {
                _sections = value;
                OnPropertyChanged(nameof(Sections));
            }
        }
        private RectangularSection[] _sections = Array.Empty<RectangularSection>();


        /// <summary>
        /// 初期化処理
        /// </summary>
        public LineChartViewModel()
        {
            // Assigning through the property raises PropertyChanged, but nothing can be subscribed
            // yet inside the constructor.
            XAxes = [new Axis
            {
                IsVisible = false,              // X軸のラベルを非表示にする
                LabelsPaint = null!,            // ラベルの色
                SeparatorsPaint = null!,        // X軸上のセパレータの色
            }];
            // No limits are set here, so MinLimit and MaxLimit stay unset until SetYAxisRange, and
            // SetYAxisName carries those unset values over.
            YAxes = [new Axis
            {
                Name = "[um]",
                LabelsPaint = CreateYAxisLabelsPaint(), // ラベルの色
                SeparatorsPaint = CreateYAxisSeparatorsPaint(), // Y軸グリッドの色
            }];

            // ReferenceLineColor is read only here, so setting it after construction has no effect
            // until SetZeroLineColor is called with a color.
            SetZeroLineColor(ReferenceLineColor);
        }

        /// <summary>
        /// 変更通知プロパティ
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 指定したプロパティの変更通知を発行する
        /// </summary>
        /// <param name="propertyName"></param>
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Y軸情報を設定する
        /// </summary>
        /// <param name="name">Y軸名（nullまたは空文字を指定した場合は軸名非表示）</param>
        public void SetYAxisName(string name)
        {
            // Builds a new single-element array so PropertyChanged fires, carrying over the
            // current limits so renaming does not reset the range; it relies on YAxes having at
            // least one element, which the constructor guarantees.
            YAxes = [new Axis
            {
                Name = name,
                LabelsPaint = CreateYAxisLabelsPaint(), // ラベルの色
                SeparatorsPaint = CreateYAxisSeparatorsPaint(), // Y軸グリッドの色
                MinLimit = YAxes[0].MinLimit,
                MaxLimit = YAxes[0].MaxLimit
            }];
        }

        /// <summary>
        /// Y軸情報のレンジを設定する
        /// </summary>
        public void SetYAxisRange(double min, double max)
        {
            // Keeps the current axis name and replaces only the limits; new paints are created, so
            // a changed GridLineColor takes effect here too.
            YAxes = [new Axis
            {
                Name = YAxes[0].Name,
                LabelsPaint = CreateYAxisLabelsPaint(), // ラベルの色
                SeparatorsPaint = CreateYAxisSeparatorsPaint(), // Y軸グリッドの色
                MinLimit = min,
                MaxLimit = max
            }];
        }

        /// <summary>
        /// データ一覧を設定する
        /// （１回呼び出すたびに今までの設定はクリアされる）
        /// </summary>
        /// <param name="seriesDefs">データ情報のタプル配列。Item1：系列データ、Item2：線の色</param>
        public void SetSeries(params (IEnumerable<double>? points, SKColor color)[] seriesDefs)
        {
            // index counts only series that were added, so skipped entries do not decide the
            // style: for (null, red), (points, blue), (points, green), blue is solid and green is
            // dashed.
            var lineSeries = new List<LiveChartsCore.ISeries>();
            int index = 0;
            foreach (var seriesDef in seriesDefs)
            {
                // 描画データがnullの場合は、はじく
                if (seriesDef.points is null || !seriesDef.points.Any())
                { continue; }

                // The points are copied into a new collection, so later changes to the caller's
                // sequence do not reach the chart.
                var s = new LineSeries<double>
                {
                    Values = new ObservableCollection<double>(seriesDef.points),
                    Fill = null,    // 塗りつぶし色
                    Stroke = new SolidColorPaint(seriesDef.color, 2.0f),
                    GeometryStroke = new SolidColorPaint(seriesDef.color, 2.0f),
                    GeometrySize = 10, // Circleの大きさ
                    LineSmoothness = 0, // 線の滑らかさ
                };
                // Every series after the first added one replaces its stroke with a dash of 6
                // drawn and 3 blank units in the same color and thickness.
                if (index > 0)
                {
                    s.Stroke = new SolidColorPaint
                    {
                        Color = seriesDef.color,
                        StrokeThickness = 2.0f,
                        PathEffect = new DashEffect([6.0f, 3.0f]), // 波線の表現（線の長さ、スペースの幅）
                    };
                }
                lineSeries.Add(s);
                index++;
            }
            // Assigned even when every entry was skipped, which leaves the chart with no data
            // lines.
            Series = lineSeries.ToArray();
        }

        /// <summary>
        /// Y軸ラベル色の設定を作成する
        /// </summary>
        public static SolidColorPaint CreateYAxisLabelsPaint()
        {
            // Static because it uses no instance state, unlike the separator paint, which reads
            // GridLineColor.
            return new SolidColorPaint
            {
                Color = SKColors.Black,
                FontFamily = "Noto Sans JP",
            };
        }

        /// <summary>
        /// Y軸グリッド色の設定を作成する
        /// </summary>
        public SolidColorPaint CreateYAxisSeparatorsPaint()
        {
            // GridLineColor is read when this is called, so each rebuild of the Y axis picks up
            // its current value.
            return new SolidColorPaint
            {
                Color = GridLineColor,
                StrokeThickness = 1.0f,
                PathEffect = new DashEffect([3.0f, 3.0f]), // 波線の表現（線の長さ、スペースの幅）
            };
        }

        /// <summary>
        /// 基準値0の水平線の色を変更する
        /// </summary>
        /// <param name="color"></param>
        public void SetZeroLineColor(SKColor color)
        {
            // Yi and Yj are both 0, so the section has no height and only its stroke shows, drawn
            // as a line at y = 0.
            Sections = [new RectangularSection
            {
                Yi = 0,
                Yj = 0, // Y座標が0の水平線を引く
                Stroke = new SolidColorPaint(color, 2.0f)
            }];
        }
    }
}
