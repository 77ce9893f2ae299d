/*
 * Draws a corrected two-axis table as line segments in a Helix viewport: a profile along X from
 * row 1, with two spokes per column out to ±PitchY carrying rows 0 and 2, over a flat grid at Z 0.
 * DrawChart stores the scaled points and hands them to the line visuals. ScalingPoint3D and
 * ChartReverse rebuild the lines from those stored points, and the IsVisible properties add or
 * remove visuals from the viewport. Every X position is a multiple of PitchX, which starts at 0,
 * so it needs setting before DrawChart.
 */
using HelixToolkit.Wpf;
using Talrovel.Common.Models;
using Talrovel.Common.ViewModels;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Talrovel.Common.Helpers;

namespace Talrovel.Measure.Straightness.Graphics
{
    internal class TwoAxisStraightness3D
    {
        private readonly HelixViewport3D _viewport3D;


        #region Fields

        #region Non-public Fields

        /// <summary>
        /// Heights are multiplied by this before drawing, so 0.01 becomes 5.
        /// </summary>
        private const double TestCoefficientZ = 500;

        private bool _cameraSetuped;

        private bool _isDrawn;

        private bool _isVisibleRefLine;
        private bool _isVisibleAxisLineX;

        private bool _isVisibleAxisLineY;

        private bool _isVisibleAxisScaleX;

        private bool _isVisibleAxisScaleZ;

        private double _pitchX;

        /// <summary>
        /// Scaled heights, three per column (rows 1, 0, 2), used only to find the top of AxisRefZ.
        /// </summary>
        private double[] _zValues;

        private readonly BillboardTextGroupVisual3D _scaleX = new();
        private readonly BillboardTextGroupVisual3D _scaleZ = new();

        /// <summary>
        /// These keep the unshifted, unreversed drawing; the later transforms read them and never
        /// write them, so their effects don't stack.
        /// </summary>
        private Point3DCollection _pointsX = [];
        private Point3DCollection _pointsY = [];
        private Point3DCollection _pointsRef = [];

        #endregion

        #endregion


        #region Auto Properties

        public LinesVisual3D RefLine { get; set; } = new LinesVisual3D();

        public LinesVisual3D AxisLineX { get; set; } = new LinesVisual3D();

        public LinesVisual3D AxisLineY { get; set; } = new LinesVisual3D();

        /// <summary>
        /// Y reach of the row 0 and row 2 spokes and of the grid crossbars; X labels sit at -1.5
        /// times this in Y.
        /// </summary>
        private double PitchY { get; set; } = 20;

        public ArrowVisual3D AxisRefX { get; set; } = new ArrowVisual3D();

        public ArrowVisual3D AxisRefZ { get; set; } = new ArrowVisual3D();

        public BillboardTextVisual3D AxisLabelX { get; set; } = new BillboardTextVisual3D();

        public BillboardTextVisual3D AxisLabelZ { get; set; } = new BillboardTextVisual3D();

        public BillboardTextGroupVisual3D ScaleX => _scaleX;

        public BillboardTextGroupVisual3D ScaleZ => _scaleZ;

        #endregion

        #region Explicit Properties

        /// <summary>
        /// Adds or removes on every assignment without checking the stored flag. DrawChart only
        /// sets RefLine.Points, so the grid appears once this is set to true; the two axis-line
        /// properties below work the same way.
        /// </summary>
        public bool IsVisibleRefLine
        {
            get => _isVisibleRefLine;
            set
            {
                if (!value)
                    _viewport3D.Children.Remove(RefLine);
                else
                    _viewport3D.Children.Add(RefLine);

                _isVisibleRefLine = value;
            }
        }

        public bool IsVisibleAxisLineX
        {
            get => _isVisibleAxisLineX;
            set
            {
                if (!value)
                    _viewport3D.Children.Remove(AxisLineX);
                else
                    _viewport3D.Children.Add(AxisLineX);

                _isVisibleAxisLineX = value;
            }
        }

        public bool IsVisibleAxisLineY
        {
            get => _isVisibleAxisLineY;
            set
            {
                if (!value)
                    _viewport3D.Children.Remove(AxisLineY);
                else
                    _viewport3D.Children.Add(AxisLineY);

                _isVisibleAxisLineY = value;
            }
        }

        /// <summary>
        /// DrawChart adds _scaleX and _scaleZ to the viewport directly, not through here, so this
        /// flag stays false after drawing while the scale shows.
        /// </summary>
        public bool IsVisibleAxisScaleX
        {
            get => _isVisibleAxisScaleX;
            set
            {
                if (!value)
                    _viewport3D.Children.Remove(_scaleX);
                else if (!_viewport3D.Children.Contains(_scaleX))
                    _viewport3D.Children.Add(_scaleX);

                _isVisibleAxisScaleX = value;
            }
        }

        public bool IsVisibleAxisScaleZ
        {
            get => _isVisibleAxisScaleZ;
            set
            {
                if (!value)
                    _viewport3D.Children.Remove(_scaleZ);
                else
                    _viewport3D.Children.Add(_scaleZ);

                _isVisibleAxisScaleZ = value;
            }
        }

        /// <summary>
        /// Only values above 50 are changed, to 50; zero and negative values are kept.
        /// </summary>
        public double PitchX
        {
            get => _pitchX;
            set
            {
                if (value > 50)
                {
                    _pitchX = 50;
                    return;
                }

                _pitchX = value;


            }
        }

        #endregion

        #region Constructors

        public TwoAxisStraightness3D(HelixViewport3D viewport3D)
        {
            _viewport3D = viewport3D;
        }

        #endregion

        #region Methods

        #region Public Methods

        /// <summary>
        /// カメラの位置を初期化する
        /// nullのときは予め設定したデフォルトの値をセットする
        /// </summary>
        public void SetupCamera(Point3D? position = default, Vector3D? lookDirection = default, Vector3D? upDirection = default)
        {
            // Only null arguments take these defaults, so each one can be overridden on its own.
            position ??= new Point3D(-220, -545, 195);
            lookDirection ??= new Vector3D(405, 555, -190);
            upDirection ??= new Vector3D( 0.35,  0.5,  0.8);

            _viewport3D.Camera = new PerspectiveCamera
            {
                Position = (Point3D)position,
                LookDirection = (Vector3D)lookDirection,
                UpDirection = (Vector3D)upDirection,
            };

            _cameraSetuped = true;
        }

        /// <summary>
        /// 描画メソッド
        /// </summary>
        /// <param name="chartData">ResultModel.TwoAxisZero</param>
        public void DrawChart(double[,] chartData)
        {
            // Height of the X profile at the current column's left edge: 0 at first, then the
            // previous column's scaled row 1 value, which chains the segments.
            var pre_point = 0.0;

            // The point collections and _scaleX are not cleared, so another call appends to what
            // earlier calls left, while _zValues is replaced.
            _zValues = new double[chartData.GetLength(1) * 3];

            double maxZ;

            // Xモデルの描画
            for (int i = 0; i < chartData.GetLength(1); i++)
            {
                // Column i's row 1 value lands at x = PitchX·(i+1), but its row 0 and row 2 spokes
                // stand at x = PitchX·i and rise from pre_point.
                _pointsX.Add(new Point3D(PitchX * i, 0, pre_point));
                _pointsX.Add(new Point3D(PitchX * (i + 1), 0, chartData[1, i] * TestCoefficientZ));
                _zValues[i * 3] = chartData[1, i] * TestCoefficientZ;

                // Each spoke is its own segment, so _pointsY gets four points per column: start,
                // row 0 end, start, row 2 end; ChartReverse depends on that grouping.
                _pointsY.Add(new Point3D(PitchX * i, 0, pre_point));
                _pointsY.Add(new Point3D(PitchX * i, PitchY, chartData[0, i] * TestCoefficientZ));
                _zValues[i * 3 + 1] = chartData[0, i] * TestCoefficientZ;

                _pointsY.Add(new Point3D(PitchX * i, 0, pre_point));
                _pointsY.Add(new Point3D(PitchX * i, -PitchY, chartData[2, i] * TestCoefficientZ)); 
                _zValues[i * 3 + 2] = chartData[2, i] * TestCoefficientZ;

                _pointsRef.Add(new Point3D(PitchX * i, 0, 0));
                _pointsRef.Add(new Point3D(PitchX * (i+1), 0, 0));
                _pointsRef.Add(new Point3D(PitchX * i, PitchY, 0));
                _pointsRef.Add(new Point3D(PitchX * i, -PitchY, 0));

                // スケールの追加
                var label = new BillboardTextVisual3D
                {
                    Text = $"{PitchX * i}",
                    Position = new Point3D(PitchX * i, -PitchY * 1.5, 2),
                    FontSize = 20,
                    Foreground = Brushes.Red,
                    Background = Brushes.Transparent

                };
                // With PitchX 50 and the default PitchY of 20, column 3's label reads 150 at (150,
                // -30, 2).
                _scaleX.Children.Add(label);

                pre_point = chartData[1, i] * TestCoefficientZ;
            }

            //X方向の参照線
            AxisRefX.Point1 = new Point3D(0, -PitchY, 0);
            // The arrow ends a third of a pitch past the last column and the label one pitch past
            // it: 4 columns at PitchX 50 give x 216.7 and 250.
            AxisRefX.Point2 = new Point3D(PitchX * chartData.GetLength(1) + PitchX / 3, -PitchY, 0);
            AxisLabelX.Position = new Point3D(PitchX * chartData.GetLength(1) + PitchX, -PitchY, 0);

            maxZ = _zValues.GetMinMax<double>().max;

            AxisRefZ.Point1 = new Point3D(0, -PitchY, 0);
            AxisRefZ.Point2 = new Point3D(0, -PitchY, maxZ);

            if (!_viewport3D.Children.Contains(_scaleX))
                _viewport3D.Children.Add(_scaleX);
            if (!_viewport3D.Children.Contains(_scaleZ))
                _viewport3D.Children.Add(_scaleZ);
            AxisLineX.Points = _pointsX;
            AxisLineY.Points = _pointsY;
            RefLine.Points = _pointsRef;

            _isDrawn = true;
        }

        /// <summary>
        /// X軸、Y軸の各点のZ値に20を加えた点で線を再設定する
        /// </summary>
        public void ScalingPoint3D()
        {
            var tmp_x = new Point3DCollection();
            var tmp_y = new Point3DCollection();


            // Built from the stored points, so repeated calls stay 20 above the original rather
            // than adding 20 each time, and a reversed chart goes back to unreversed; RefLine
            // stays at Z 0.
            for (int i = 0; i < _pointsX.Count; i++)
            {
                tmp_x.Add(new Point3D(_pointsX[i].X, _pointsX[i].Y, _pointsX[i].Z + 20));
            }

            for (int i = 0; i < _pointsY.Count; i++)
            {
                tmp_y.Add(new Point3D(_pointsY[i].X, _pointsY[i].Y, _pointsY[i].Z + 20));
               
            }

            AxisLineX.Points = tmp_x;
            AxisLineY.Points = tmp_y;

        }

        public void ChartReverse()
        {
            var tmp_x = new Point3DCollection();
            var tmp_y = new Point3DCollection();

            //X軸の点をZ方向のみ反転
            for (int i = 0; i < _pointsX.Count; i++)
            {
                // Each point keeps X and Y but takes the mirrored point's Z, so the profile runs
                // back to front: Z {0, v0, v0, v1} becomes {v1, v0, v0, 0}, and segment ends stay
                // joined.
                tmp_x.Add(new Point3D(_pointsX[i].X, _pointsX[i].Y, _pointsX[_pointsX.Count - (i + 1)].Z));
            }

            // Zだけリストにする
            List<double> z_tmp = [.. new List<double>()];

            for (int i = 0; i < _pointsY.Count; i++)
            {
                z_tmp.Add(_pointsY[i].Z);
            }

            // 4点ずつ逆算する
            List<double> rev_tmp = [.. new List<double>()];
            // Takes groups of four from last to first, reading the column's own row 1 height as
            // start, row 2 end, start, row 0 end in each, so the columns reverse and the row 0 and
            // row 2 heights swap sides; DrawChart's four points per column keep every group whole.
            for (int i = _pointsY.Count - 1; i >= 0; i -= 4)
            {
                if (i - 1 >= 0) rev_tmp.Add(_pointsX[(i - 1) / 2].Z);
                if (i >= 0) rev_tmp.Add(z_tmp[i]);
                if (i - 3 >= 0) rev_tmp.Add(_pointsX[(i - 1) / 2].Z);
                if (i - 2 >= 0) rev_tmp.Add(z_tmp[i - 2]);
            }

            for (int i = 0; i < _pointsY.Count; i++)
            {
                tmp_y.Add(new Point3D(_pointsY[i].X, _pointsY[i].Y, rev_tmp[i]));
            }

            // Starts from the stored points, so a second call gives the same reversed chart and
            // any +20 shift is dropped.
            AxisLineX.Points = tmp_x;
            AxisLineY.Points = tmp_y;
        }

        #endregion

        #endregion
    }
}
