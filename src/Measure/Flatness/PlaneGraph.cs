/*
 * Draws a flatness chart on a WPF Canvas: a slanted parallelogram for the surface, dashed guide
 * lines, and for each measured point a vertical stroke and a connecting polyline raised by the
 * measured deviation. DrawReferencePlane must run first. It clears the canvas, fits and centers
 * the parallelogram, and stores its corners and side lengths in fields that DrawMeasuredPlane
 * reads to place lattice and diagonal points. DrawMeasuredPlane turns copies of the values into
 * ratios in [-1, 1], using the largest absolute value over both value sets. It multiplies those
 * ratios by a displacement height tied to Scale and ends with a small axis legend. Brushes, flags
 * and values are set from outside before drawing.
 */
using Talrovel.Common.Helpers;
using Talrovel.Measure.Flatness.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Talrovel.Measure.Flatness
{
    /// <summary>
    /// Holds one canvas and one input model for its lifetime; corner positions, point grids and
    /// lifts stay in fields between draw calls, so one instance serves one chart.
    /// </summary>
    internal class PlaneGraph
    {
        /** private properties **/
        private readonly Canvas _canvas;

        /// <summary>
        /// Supplies the measuring method, the split counts per direction (X, Y, D) and the side
        /// lengths; Split values divide distances throughout, and a zero Split in a used direction
        /// makes those double divisions give infinity or NaN.
        /// </summary>
        private readonly UserInputModel _flInfo;
        /// <summary>
        /// Four corners: [0] start corner, [1] reached from [0] along X, [3] reached from [0] along
        /// the slanted side, [2] opposite [0]. Lattice row 0 starts at [3] and the last row at [0].
        /// Replaced by each DrawReferencePlane call.
        /// </summary>
        private List<Point> _refPlanePoints;
        private readonly double _refPlaneStrokeThickness;
        private readonly DoubleCollection _refPlaneStrokeDashArray;
        /// <summary>
        /// Screen length of the X side after fitting; recomputed by DrawReferencePlane.
        /// </summary>
        private double _lineLengthX;
        /// <summary>
        /// Screen length of the slanted side, measured corner to corner.
        /// </summary>
        private double _lineLengthY;
        /// <summary>
        /// Slant of the Y side from horizontal, in degrees; also sets the direction of the legend's
        /// Y axis.
        /// </summary>
        private double _sideAngle;

        private readonly double _measPlaneStrokeThickness;
        /// <summary>
        /// Screen positions of lattice points as [row along Y, column along X]; points not drawn
        /// hold (-1, -1).
        /// </summary>
        private Point[,]? _pointPositionsXY;
        /// <summary>
        /// [diagonal, index]: diagonal 0 runs from corner 3 to corner 1, diagonal 1 from corner 0
        /// to corner 2.
        /// </summary>
        private Point[,]? _pointPositionsD;
        /// <summary>
        /// Lattice values divided by the shared largest absolute value, so each lies in [-1, 1].
        /// </summary>
        private double[,]? _changeRateOfRangeXY;
        private double[,]? _changeRateOfRangeD;
        /// <summary>
        /// Vertical lift of each lattice point in canvas units; NaN for points not drawn.
        /// </summary>
        private double[,]? _pointMoveXY;
        private double[,]? _pointMoveD;
        /// <summary>
        /// Lift given to a ratio of exactly 1 or -1; every other point is lifted in proportion.
        /// </summary>
        private double _moveAmountMax;
        /// <summary>
        /// Base lift of 50 used when no Scale is set.
        /// </summary>
        private double _defaultMaxDisplacement;

        /// <summary>
        /// Requested height scale; 0 means automatic.
        /// </summary>
        private int _scale;
        /// <summary>
        /// Rounded-up largest absolute value from the last DrawMeasuredPlane call.
        /// </summary>
        private int _autoScale;

        public PlaneGraph(Canvas canvas, UserInputModel userInput)
        {
            // Nothing is drawn here; the canvas size is read only when drawing.
            _canvas = canvas;
            _flInfo = userInput;
            // Stays empty until DrawReferencePlane runs; DrawMeasuredPlane indexes it and throws
            // while it is empty.
            _refPlanePoints = [];
            _refPlaneStrokeThickness = 1;
            // Dashes of 4 and gaps of 2, counted in multiples of the stroke thickness as WPF does.
            _refPlaneStrokeDashArray = [4, 2];
            _measPlaneStrokeThickness = 2;
            _sideAngle = 30;
            _defaultMaxDisplacement = 50;
            // Starts at the base value so the first draw with a Scale can apply its ratio.
            _moveAmountMax = _defaultMaxDisplacement;
        }

        /** public properties **/
        public double[,]? OriginalValuesXY
        {
            // Lattice values as [row along Y, column along X]. They need at least Y.Split+1 rows
            // and X.Split+1 columns and must be set before DrawMeasuredPlane. Only copies are
            // normalized, so this array is not changed here.
            get; set;
        }

        /// <summary>
        /// Diagonal values as [diagonal 0 or 1, index along it]. Required for Diagonal and
        /// LatticeAndDiagonal, which need at least DirectionInfoD.Split+1 columns. When set, they
        /// also widen the automatic scale whatever the method.
        /// </summary>
        public double[,]? OriginalValuesD
        {
            get; set;
        }
        /// <summary>
        /// Marker text per lattice point, same shape as the values; read only while difference
        /// lines are drawn.
        /// </summary>
        public string[,]? MarkedValuesXY
        {
            get; set;
        }

        /// <summary>
        /// Marker text per diagonal point, same shape as OriginalValuesD; read only while
        /// difference lines are drawn.
        /// </summary>
        public string[,]? MarkedValuesD
        {
            get; set;
        }

        public int Scale
        {
            get
            {
                return _scale;
            }
            set
            {
                // The lift is reset so the next draw applies the new Scale ratio again. Without
                // this reset, the guard in DrawMeasuredPlane would keep the lift from the first
                // Scale.
                _scale = value;
                _moveAmountMax = _defaultMaxDisplacement;
            }
        }

        /// <summary>
        /// An unset value is 0, not the legend method's default of 1; it multiplies the legend's
        /// position, axis length and font size.
        /// </summary>
        public double IndicatorScale { get; set; }

        /// <summary>
        /// Brushes start as null until assigned, for example by SetDefaultColor.
        /// </summary>
        public SolidColorBrush DifferenceLinePlus { get; set; } = default!;
        public SolidColorBrush DifferenceLineMinus { get; set; } = default!;
        public SolidColorBrush MeasuredLine { get; set; } = default!;
        public SolidColorBrush ReferenceLine { get; set; } = default!;
        public SolidColorBrush ReferencePlane { get; set; } = default!;
        public SolidColorBrush Background { get; set; } = default!;

        /// <summary>
        /// Read by DrawPolygonOnCanvas; the canvas is cleared whether or not the polygon is drawn.
        /// </summary>
        public bool IsDrawReferencePlane { get; set; }
        public bool IsDrawReferenceLine { get; set; }
        public bool IsDrawDifferenceLine { get; set; }
        public bool IsDrawMeasuredLine { get; set; }

        /** public methods **/
        /// <summary>
        /// 基準平行四辺形と基準線を描く
        /// </summary>
        public void DrawReferencePlane()
        {
            // Fits and draws the parallelogram, which first clears the canvas, then stores the
            // side lengths DrawMeasuredPlane relies on.
            DrawParallelogram(_sideAngle);

            // 平行四辺形の辺の長さを計算.
            _lineLengthX = _refPlanePoints[1].X - _refPlanePoints[0].X;
            // The Y side is slanted, so its length is the straight-line distance from corner 0 to
            // corner 3, not a coordinate difference.
            _lineLengthY = CalculateDistance(_refPlanePoints[0].X, _refPlanePoints[0].Y, _refPlanePoints[3].X, _refPlanePoints[3].Y);

            // The side lengths above are stored even when guide lines are off, because
            // DrawMeasuredPlane needs them.
            if (!IsDrawReferenceLine) { return; }

            // Y軸の1メモリの原点からの座標を取得
            Point yPoint = DiagonalLineCalculationFromOrigin(_lineLengthY / _flInfo.DirectionInfoY.Split, 180 - _sideAngle);

            // yPoint is one grid step down the slanted side from corner 3 toward corner 0. At
            // 150°, a side of 200 with Split 4 gives a step of 50, so the offset is (-43.3, 25):
            // left and down on screen.
            switch (_flInfo.MeasureMethod)
            {
                case MeasureMethod.Lattice:
                case MeasureMethod.ThreePointing:
                    // Draws X.Split-1 interior lines parallel to the slanted side, because the
                    // outer edges come from the polygon. With Split 4 they sit at 1/4, 2/4 and 3/4
                    // of the X side.
                    for (int i = 1; i <= _flInfo.DirectionInfoX.Split - 1; i++)
                    {
                        _canvas.Children.Add(new Line
                        {
                            X1 = _refPlanePoints[3].X + _lineLengthX / _flInfo.DirectionInfoX.Split * i,
                            Y1 = _refPlanePoints[3].Y,
                            X2 = _refPlanePoints[0].X + _lineLengthX / _flInfo.DirectionInfoX.Split * i,
                            Y2 = _refPlanePoints[0].Y,
                            Stroke = ReferenceLine,
                            StrokeThickness = _refPlaneStrokeThickness,
                            StrokeDashArray = _refPlaneStrokeDashArray
                        });
                    }

                    // Draws interior lines parallel to the X side, each shifted i steps along the
                    // slanted side from corner 3.
                    for (int i = 1; i <= _flInfo.DirectionInfoY.Split - 1; i++)
                    {
                        _canvas.Children.Add(new Line
                        {
                            X1 = _refPlanePoints[3].X + yPoint.X * i,
                            Y1 = _refPlanePoints[3].Y + yPoint.Y * i,
                            X2 = _refPlanePoints[3].X + yPoint.X * i + _lineLengthX,
                            Y2 = _refPlanePoints[3].Y + yPoint.Y * i,
                            Stroke = ReferenceLine,
                            StrokeThickness = _refPlaneStrokeThickness,
                            StrokeDashArray = _refPlaneStrokeDashArray
                        });
                    }
                    break;
                // Both diagonal methods draw the two diagonals; LatticeAndDiagonal also adds the
                // two center lines.
                case MeasureMethod.Diagonal:
                case MeasureMethod.LatticeAndDiagonal:
                    // Diagonal from corner 3 to corner 1.
                    _canvas.Children.Add(new Line
                    {
                        X1 = _refPlanePoints[3].X,
                        Y1 = _refPlanePoints[3].Y,
                        X2 = _refPlanePoints[1].X,
                        Y2 = _refPlanePoints[1].Y,
                        Stroke = ReferenceLine,
                        StrokeThickness = _refPlaneStrokeThickness,
                        StrokeDashArray = _refPlaneStrokeDashArray
                    });
                    // Diagonal from corner 0 to corner 2.
                    _canvas.Children.Add(new Line
                    {
                        X1 = _refPlanePoints[0].X,
                        Y1 = _refPlanePoints[0].Y,
                        X2 = _refPlanePoints[2].X,
                        Y2 = _refPlanePoints[2].Y,
                        Stroke = ReferenceLine,
                        StrokeThickness = _refPlaneStrokeThickness,
                        StrokeDashArray = _refPlaneStrokeDashArray
                    });

                    // Split MeasureMethod [LatticeAndDiagonal] --> L並木と中心線
                    if (_flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                    {
                        // 中心線(X軸と並行)
                        _canvas.Children.Add(new Line
                        {
                            X1 = _refPlanePoints[3].X + yPoint.X * _flInfo.DirectionInfoY.Split / 2,
                            Y1 = _refPlanePoints[3].Y + yPoint.Y * _flInfo.DirectionInfoY.Split / 2,
                            X2 = _refPlanePoints[2].X + yPoint.X * _flInfo.DirectionInfoY.Split / 2,
                            Y2 = _refPlanePoints[2].Y + yPoint.Y * _flInfo.DirectionInfoY.Split / 2,
                            Stroke = ReferenceLine,
                            StrokeThickness = _refPlaneStrokeThickness,
                            StrokeDashArray = _refPlaneStrokeDashArray
                        });

                        // 中心線(Y軸と並行)
                        _canvas.Children.Add(new Line
                        {
                            X1 = _refPlanePoints[3].X + _lineLengthX / 2,
                            Y1 = _refPlanePoints[3].Y,
                            X2 = _refPlanePoints[0].X + _lineLengthX / 2,
                            Y2 = _refPlanePoints[0].Y,
                            Stroke = ReferenceLine,
                            StrokeThickness = _refPlaneStrokeThickness,
                            StrokeDashArray = _refPlaneStrokeDashArray
                        });
                    }
                    break;
            }
        }

        /// <summary>
        /// 測定平面を描く
        /// </summary>
        public void DrawMeasuredPlane()
        {
            // The automatic scale is the rounded-up largest absolute value. It is shown in the
            // legend when Scale is 0 and is the ratio base when Scale is set.
            if (OriginalValuesD == null)
            {
                // Example: min -3.2 and max 2.1 give a largest absolute value of 3.2, which rounds
                // up to 4.
                var (min, max) = ArrayHelper.GetMinMax(OriginalValuesXY);
                _autoScale = (int)Math.Ceiling(FindMax(Math.Abs(min), Math.Abs(max)));
            }
            else
            {
                // With diagonal values present, the largest absolute value over both sets decides.
                var (minXY, maxXY) = ArrayHelper.GetMinMax(OriginalValuesXY);
                var (minD, maxD) = ArrayHelper.GetMinMax(OriginalValuesD);

                _autoScale = (int)Math.Ceiling(FindMax(
                Math.Abs(minXY),
                Math.Abs(maxXY),
                Math.Abs(minD),
                Math.Abs(maxD)));
            }

            // 倍率が指定されていたら、最大変位量を調整
            if (Scale != 0)
            {
                // Ratio of the automatic scale to the requested one. For example, auto 8 µm
                // and Scale 4 µm give 2, so every deviation is drawn twice as tall. _autoScale is
                // taken from the current data above.
                double scaleAdjustment = (double)_autoScale / Scale;
                // The lift is scaled only while it still equals the base value, so repeated draws
                // with an unchanged Scale do not multiply it again.
                if (_moveAmountMax == _defaultMaxDisplacement)
                {
                    _moveAmountMax = _moveAmountMax * scaleAdjustment;
                }
            }
            else
            {
                // A Scale of 0 always returns the lift to the base of 50.
                _moveAmountMax = _defaultMaxDisplacement;
            }

            // OriginalValuesXY must be set. Normalizing divides its first argument in place, so it
            // works on copies, and the properties keep their measured values for later draws.
            var xyValues = new double[OriginalValuesXY.GetLength(0), OriginalValuesXY.GetLength(1)];
            Array.Copy(OriginalValuesXY, xyValues, OriginalValuesXY.Length);

            double[,]? dValues = null;

            if (OriginalValuesD != null)
            {
                dValues = new double[OriginalValuesD.GetLength(0), OriginalValuesD.GetLength(1)];
                Array.Copy(OriginalValuesD, dValues, OriginalValuesD.Length);
            }

            // The diagonal methods need diagonal values; others may leave them null.
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                if (dValues == null)
                {
                    throw new InvalidOperationException("対角線計算値がnull値です。");
                }
            }

            // The array is sized from the data, but the loops below index it by split counts, so
            // the data must be at least that large.
            _pointPositionsXY = new Point[xyValues.GetLength(0), xyValues.GetLength(1)];
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                // Only the diagonal methods use diagonal positions: one row per diagonal.
                _pointPositionsD = new Point[2, dValues.GetLength(1)];
            }

            // X軸方向に測定点を打っていく
            for (int i = 0; i <= _flInfo.DirectionInfoY.Split; i++)
            {
                // Row i steps down the slanted side and column j steps along X; column 0 of a row
                // is filled first and the later columns depend on it.
                for (int j = 0; j <= _flInfo.DirectionInfoX.Split; j++)
                {
                    // X軸
                    if (j == 0)
                    {
                        // Row 0 starts exactly at corner 3.
                        if (i == 0)
                        {
                            // 原点の場合
                            _pointPositionsXY![i, j] = _refPlanePoints[3];
                        }
                        else
                        {
                            // Ｙ軸の原点以外の座標を計算
                            _pointPositionsXY[i, j] = DiagonalLineCalculationFromOrigin(_lineLengthY / _flInfo.DirectionInfoY.Split * i, 180 - _sideAngle);
                            // The offset is computed from the origin and then moved so that it
                            // starts at corner 3.
                            _pointPositionsXY[i, j].X = _refPlanePoints[3].X + _pointPositionsXY[i, j].X;
                            _pointPositionsXY[i, j].Y = _refPlanePoints[3].Y + _pointPositionsXY[i, j].Y;
                        }
                    }
                    else
                    {
                        // X軸方向の測定点座標を取得（MeasureMethodにより最後の座標は移動する可能性を加味）
                        bool skipFlag = _flInfo.MeasureMethod switch
                        {
                            MeasureMethod.Diagonal => j != 0 && j != _flInfo.DirectionInfoX.Split && i != 0 && i != _flInfo.DirectionInfoY.Split,
                            MeasureMethod.LatticeAndDiagonal => j != 0 && j != _flInfo.DirectionInfoX.Split / 2 && j != _flInfo.DirectionInfoX.Split && i != 0 && i != _flInfo.DirectionInfoY.Split / 2 && i != _flInfo.DirectionInfoY.Split,
                            _ => false,
                        };

                        // Diagonal keeps only border points. LatticeAndDiagonal also keeps the
                        // middle row and column, using integer halves. For a 4×4 split, row 1
                        // keeps columns 0, 2 and 4, and row 2 keeps every column. Column 0 never
                        // reaches this branch, so it is always placed.
                        if (skipFlag)
                        {
                            // (-1, -1) marks a point as not drawn; the loops below test for it.
                            _pointPositionsXY![i, j].X = -1;
                            _pointPositionsXY[i, j].Y = -1;
                        }
                        else
                        {
                            // Moves along X from this row's column 0 point, keeping the row's
                            // vertical position.
                            _pointPositionsXY![i, j] = new Point(_pointPositionsXY[i, 0].X + _lineLengthX / _flInfo.DirectionInfoX.Split * j, _pointPositionsXY[i, 0].Y);
                        }
                    }
                }
            }

            // 変位の比率を算出
            switch (_flInfo.MeasureMethod)
            {
                // The lattice methods normalize the lattice values alone.
                case MeasureMethod.Lattice:
                case MeasureMethod.ThreePointing:
                    _changeRateOfRangeXY = ChangeRateNormalizeArray(xyValues);
                    break;
                case MeasureMethod.Diagonal:
                // Diagonal values join the maximum, so lattice and diagonal heights share one
                // scale.
                case MeasureMethod.LatticeAndDiagonal:
                    _changeRateOfRangeXY = ChangeRateNormalizeArray(xyValues, dValues);
                    break;
            }

            // Lifts are indexed like the positions.
            _pointMoveXY = new double[_pointPositionsXY.GetLength(0), _pointPositionsXY.GetLength(1)];

            for (int i = 0; i < _pointPositionsXY.GetLength(0); i++)
            {
                for (int j = 0; j < _pointPositionsXY.GetLength(1); j++)
                {
                    // Skipped points have both coordinates below 0, so they fail this test.
                    if (_pointPositionsXY[i, j].X >= 0 || _pointPositionsXY[i, j].Y >= 0)
                    {
                        // X軸方向位置計算
                        _pointMoveXY[i, j] = _moveAmountMax * _changeRateOfRangeXY[i, j];

                        // von線を描く
                        if (IsDrawDifferenceLine)
                        {
                            // The stroke rises from the point by the lift, because screen Y grows
                            // downward. With a lift of 50, a ratio of -0.4 draws 20 downward with
                            // the minus brush. A lift of exactly 0 also takes the minus brush.
                            var vonLine = new Line
                            {
                                X1 = _pointPositionsXY[i, j].X,
                                Y1 = _pointPositionsXY[i, j].Y,
                                X2 = _pointPositionsXY[i, j].X,
                                Y2 = _pointPositionsXY[i, j].Y - _pointMoveXY[i, j],
                                Stroke = _pointMoveXY[i, j] > 0 ? DifferenceLinePlus : DifferenceLineMinus,
                                StrokeThickness = _measPlaneStrokeThickness
                            };

                            // "***" keeps the normal width; any other marker containing '@' or '*'
                            // thins the stroke to 1.5.
                            if (MarkedValuesXY![i, j] != "***")
                            {
                                if (MarkedValuesXY![i, j].Contains('@') || MarkedValuesXY![i, j].Contains('*'))
                                {
                                    vonLine.StrokeThickness = 1.5;
                                }
                            }

                            _canvas.Children.Add(vonLine);
                        }
                    }
                    else
                    {
                        // NaN keeps skipped points from being mistaken for a zero lift.
                        _pointMoveXY[i, j] = double.NaN;
                    }
                }
            }

            // 測定値の線を描く
            if (IsDrawMeasuredLine)
            {
                // Joins neighbouring points in each row with horizontal segments, then joins rows
                // with vertical segments.
                for (int i = 0; i < _pointPositionsXY.GetLength(0); i++)
                {
                    for (int j = 1; j < _pointPositionsXY.GetLength(1); j++)
                    {
                        if (_pointPositionsXY[i, j].X >= 0 || _pointPositionsXY[i, j].X >= 0)
                        {
                            // A segment is drawn only when both ends are present, so skipped
                            // points leave gaps.
                            if (_pointPositionsXY[i, j - 1].X >= 0 || _pointPositionsXY[i, j - 1].Y >= 0)
                            {
                                _canvas.Children.Add(new Line
                                {
                                    X1 = _pointPositionsXY[i, j - 1].X,
                                    Y1 = _pointPositionsXY[i, j - 1].Y - _pointMoveXY[i, j - 1],
                                    X2 = _pointPositionsXY[i, j].X,
                                    Y2 = _pointPositionsXY[i, j].Y - _pointMoveXY[i, j],
                                    Stroke = MeasuredLine,
                                    StrokeThickness = _measPlaneStrokeThickness
                                });
                            }
                        }
                    }

                    // Row 0 has no row above to join.
                    if (i <= 0)
                    {
                        continue;
                    }

                    // Joins each point to the one in the row above.
                    for (int j = 0; j < _pointPositionsXY.GetLength(1); j++)
                    {
                        if (_pointPositionsXY[i, j].X >= 0 || _pointPositionsXY[i, j].X >= 0)
                        {
                            if (_pointPositionsXY[i - 1, j].X >= 0 || _pointPositionsXY[i - 1, j].Y >= 0)
                            {
                                _canvas.Children.Add(new Line
                                {
                                    X1 = _pointPositionsXY[i - 1, j].X,
                                    Y1 = _pointPositionsXY[i - 1, j].Y - _pointMoveXY[i - 1, j],
                                    X2 = _pointPositionsXY[i, j].X,
                                    Y2 = _pointPositionsXY[i, j].Y - _pointMoveXY[i, j],
                                    Stroke = MeasuredLine,
                                    StrokeThickness = _measPlaneStrokeThickness
                                });
                            }
                        }
                    }
                }
            }

            // Places the diagonal points, then draws their strokes and polylines.
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                double distanceFromOriginToEachPoint, distanceFromOriginToEachPointY;

                // Diagonal 0 runs from corner 3 to corner 1; diagonal 1 runs from corner 0 to
                // corner 2.
                for (int j = 0; j < 2; j++)
                {
                    if (j == 0)
                    {
                        // One step along the diagonal is (corner 1 − corner 3) / D.Split. With
                        // D.Split 4, point 2 lands at the midpoint.
                        distanceFromOriginToEachPoint = (_refPlanePoints[3].X - _refPlanePoints[1].X) / _flInfo.DirectionInfoD.Split * -1;
                        distanceFromOriginToEachPointY = (_refPlanePoints[3].Y - _refPlanePoints[1].Y) / _flInfo.DirectionInfoD.Split * -1;
                    }
                    else
                    {
                        // Same step, from corner 0 toward corner 2.
                        distanceFromOriginToEachPoint = (_refPlanePoints[0].X - _refPlanePoints[2].X) / _flInfo.DirectionInfoD.Split * -1;
                        distanceFromOriginToEachPointY = (_refPlanePoints[0].Y - _refPlanePoints[2].Y) / _flInfo.DirectionInfoD.Split * -1;
                    }

                    // Fills D.Split+1 points, both ends included, which are the lattice corners.
                    for (int i = 0; i <= _flInfo.DirectionInfoD.Split; i++)
                    {
                        if (j == 0)
                        {
                            _pointPositionsD![j, i].X = _refPlanePoints[3].X + distanceFromOriginToEachPoint * i;
                            _pointPositionsD![j, i].Y = _refPlanePoints[3].Y + distanceFromOriginToEachPointY * i;
                        }
                        else
                        {
                            _pointPositionsD![j, i].X = _refPlanePoints[0].X + distanceFromOriginToEachPoint * i;
                            _pointPositionsD![j, i].Y = _refPlanePoints[0].Y + distanceFromOriginToEachPointY * i;
                        }
                    }
                }

                // Passes the raw lattice values, not xyValues, which now hold ratios; the second
                // argument is only scanned for the maximum.
                _changeRateOfRangeD = ChangeRateNormalizeArray(dValues, OriginalValuesXY!);

                _pointMoveD = new double[_pointPositionsD.GetLength(0), _pointPositionsD.GetLength(1)];

                for (int i = 0; i < _pointPositionsD.GetLength(0); i++)
                {
                    // j starts at 1, so the lift of point 0 stays 0; the drawing takes each
                    // diagonal's start from the lattice corner instead.
                    for (int j = 1; j < _pointPositionsD.GetLength(1); j++)
                    {
                        // X軸方向位置計算
                        _pointMoveD[i, j] = _moveAmountMax * _changeRateOfRangeD[i, j];

                        // von線を描く
                        if (!IsDrawDifferenceLine || j >= _pointPositionsD.GetLength(1) - 1)
                        {
                            continue;
                        }

                        // The last point gets no stroke here because it lies on a lattice corner
                        // whose stroke was already drawn.
                        var vonLine = new Line
                        {
                            X1 = _pointPositionsD[i, j].X,
                            Y1 = _pointPositionsD[i, j].Y,
                            X2 = _pointPositionsD[i, j].X,
                            Y2 = _pointPositionsD[i, j].Y - _pointMoveD[i, j],
                            Stroke = _pointMoveD[i, j] > 0 ? DifferenceLinePlus : DifferenceLineMinus,
                            StrokeThickness = _measPlaneStrokeThickness
                        };

                        // Same marker rule as the lattice strokes.
                        if (MarkedValuesD![i, j] != "***")
                        {
                            if (MarkedValuesD![i, j].Contains('@') || MarkedValuesD![i, j].Contains('*'))
                            {
                                vonLine.StrokeThickness = 1.5;
                            }
                        }
                        _canvas.Children.Add(vonLine);
                    }
                }

                // 測定値の線を描く
                if (IsDrawMeasuredLine)
                {
                    // Each diagonal is drawn as a chain of segments that begins and ends at the
                    // lattice corners, with their lifts, so it meets the lattice polyline.
                    for (int i = 0; i < _pointPositionsD.GetLength(0); i++)
                    {
                        for (int j = 1; j < _pointPositionsD.GetLength(1); j++)
                        {
                            // By default a segment starts at the previous diagonal point.
                            double lastXPoint = _pointPositionsD[i, j - 1].X,
                                   lastYPoint = _pointPositionsD[i, j - 1].Y - _pointMoveD[i, j - 1];

                            if (i == 0)
                            {
                                // Diagonal 0 starts at lattice point [0, 0], which is corner 3.
                                if (j == 1)
                                {
                                    lastXPoint = _pointPositionsXY[0, 0].X;
                                    lastYPoint = _pointPositionsXY[0, 0].Y - _pointMoveXY[0, 0];
                                }

                                // The last segment of diagonal 0 ends at the last lattice row and
                                // column (corner 1) instead of the last diagonal point, and skips
                                // the default segment.
                                if (j == _pointPositionsD.GetLength(1) - 1)
                                {
                                    _canvas.Children.Add(new Line
                                    {
                                        X1 = _pointPositionsD[i, j - 1].X,
                                        Y1 = _pointPositionsD[i, j - 1].Y - _pointMoveD[i, j - 1],
                                        X2 = _pointPositionsXY[_pointPositionsXY.GetLength(0) - 1, _pointPositionsXY.GetLength(1) - 1].X,
                                        Y2 = _pointPositionsXY[_pointPositionsXY.GetLength(0) - 1, _pointPositionsXY.GetLength(1) - 1].Y - _pointMoveXY[_pointPositionsXY.GetLength(0) - 1, _pointPositionsXY.GetLength(1) - 1],
                                        Stroke = MeasuredLine,
                                        StrokeThickness = _measPlaneStrokeThickness
                                    });

                                    continue;
                                }
                            }
                            else
                            {
                                if (j == 1)
                                {
                                    // Diagonal 1 starts at the first column of the last lattice
                                    // row, which is corner 0.
                                    lastXPoint = _pointPositionsXY[_pointPositionsXY.GetLength(0) - 1, 0].X;
                                    lastYPoint = _pointPositionsXY[_pointPositionsXY.GetLength(0) - 1, 0].Y - _pointMoveXY![_pointMoveXY.GetLength(0) - 1, 0];
                                }

                                // The last segment of diagonal 1 ends at the last column of
                                // lattice row 0 (corner 2).
                                if (j == _pointPositionsD.GetLength(1) - 1)
                                {
                                    _canvas.Children.Add(new Line
                                    {
                                        X1 = _pointPositionsD[i, j - 1].X,
                                        Y1 = _pointPositionsD[i, j - 1].Y - _pointMoveD[i, j - 1],
                                        X2 = _pointPositionsXY[0, _pointPositionsXY.GetLength(1) - 1].X,
                                        Y2 = _pointPositionsXY[0, _pointPositionsXY.GetLength(1) - 1].Y - _pointMoveXY[0, _pointPositionsXY.GetLength(1) - 1],
                                        Stroke = MeasuredLine,
                                        StrokeThickness = _measPlaneStrokeThickness
                                    });

                                    continue;
                                }
                            }

                            // Default segment between consecutive diagonal points.
                            _canvas.Children.Add(new Line
                            {
                                X1 = lastXPoint,
                                Y1 = lastYPoint,
                                X2 = _pointPositionsD[i, j].X,
                                Y2 = _pointPositionsD[i, j].Y - _pointMoveD[i, j],
                                Stroke = MeasuredLine,
                                StrokeThickness = _measPlaneStrokeThickness
                            });
                        }
                    }
                }
            }

            // A fixed Scale is shown as given. Otherwise the legend shows the automatic scale
            // computed at the start of this draw.
            if (Scale > 0)
            {
                DrawDirectionIndicator(Scale, IndicatorScale);
                return;
            }

            DrawDirectionIndicator(_autoScale, IndicatorScale);
        }

        /// <summary>
        /// 方向を示す図を描く
        /// </summary>
        /// <param name="heightScale">倍率を渡す</param>
        /// <param name="scaling">拡大倍率(デフォルト値は1：100%で表示)</param>
        private void DrawDirectionIndicator(int heightScale, double scaling = 1)
        {
            // 方向を示す原点部を描く
            var originPoint = new Point
            {
                X = 20 * scaling,
                Y = 40 * scaling
            };

            // 線の長さ
            double directionLineLength = 15 * scaling;

            // 数値の文字サイズ
            double legendFontSize = 7 * scaling;

            // Z軸
            _canvas.Children.Add(new Line
            {
                X1 = originPoint.X,
                Y1 = originPoint.Y,
                X2 = originPoint.X,
                Y2 = originPoint.Y - directionLineLength,
                Stroke = Brushes.Black,
                StrokeThickness = 0.5
            });

            // The legend starts at (20, 40)×scaling, with three axes 15×scaling long: Z up, X
            // right and Y down-left along the slant. This tick across the Z tip has a half-width
            // of 3, which is not multiplied by scaling.
            _canvas.Children.Add(new Line
            {
                X1 = originPoint.X - 3,
                Y1 = originPoint.Y - directionLineLength,
                X2 = originPoint.X + 3,
                Y2 = originPoint.Y - directionLineLength,
                Stroke = Brushes.Black,
                StrokeThickness = 0.5
            });

            // X軸
            _canvas.Children.Add(new Line
            {
                X1 = originPoint.X,
                Y1 = originPoint.Y,
                X2 = originPoint.X + directionLineLength,
                Y2 = originPoint.Y,
                Stroke = Brushes.Black,
                StrokeThickness = 0.5
            });

            // A single stroke back 4 and up 4 from the X tip forms the arrowhead.
            _canvas.Children.Add(new Line
            {
                X1 = originPoint.X + directionLineLength,
                Y1 = originPoint.Y,
                X2 = originPoint.X + directionLineLength - 4,
                Y2 = originPoint.Y - 4,
                Stroke = Brushes.Black,
                StrokeThickness = 0.5
            });

            // Y軸を計算
            Point yDice = DiagonalLineCalculationFromOrigin(directionLineLength, _sideAngle);
            // At 30°, yDice is (+0.866, +0.5) times the length. Subtracting X and adding Y points
            // the axis down-left, matching the plane's slanted side at 150°.
            _canvas.Children.Add(new Line
            {
                X1 = originPoint.X,
                Y1 = originPoint.Y,
                X2 = originPoint.X - yDice.X,
                Y2 = originPoint.Y + yDice.Y,
                Stroke = Brushes.Black,
                StrokeThickness = 0.5
            });

            // An upward tick of 5 at the Y axis end.
            _canvas.Children.Add(new Line
            {
                X1 = originPoint.X - yDice.X,
                Y1 = originPoint.Y + yDice.Y,
                X2 = originPoint.X - yDice.X,
                Y2 = originPoint.Y + yDice.Y - 5,
                Stroke = Brushes.Black,
                StrokeThickness = 0.5
            });

            // X軸の右側にXと書くやつ
            _canvas.Children.Add(new TextBlock
            {
                Text = "0",
                FontSize = legendFontSize,
                Foreground = Brushes.Black
            });
            // Children[^1] is the TextBlock just added, so each SetLeft and SetTop call must
            // follow its own Add.
            Canvas.SetLeft(_canvas.Children[^1], originPoint.X - 6 * scaling);
            Canvas.SetTop(_canvas.Children[^1], originPoint.Y - 8 * scaling);

            _canvas.Children.Add(new TextBlock
            {
                Text = "X",
                FontSize = legendFontSize,
                Foreground = Brushes.Black
            });
            // The X label sits 2 past the axis tip; these offsets are not scaled.
            Canvas.SetLeft(_canvas.Children[^1], originPoint.X + directionLineLength + 2);
            Canvas.SetTop(_canvas.Children[^1], originPoint.Y - 6);

            // Y軸の右下にYと書くやつ

            _canvas.Children.Add(new TextBlock
            {
                Text = "Y",
                FontSize = legendFontSize,
                Foreground = Brushes.Black
            });
            // The Y label sits just left of and below the Y axis end.
            Canvas.SetLeft(_canvas.Children[^1], originPoint.X - yDice.X - 5);
            Canvas.SetTop(_canvas.Children[^1], originPoint.Y + yDice.Y);

            // Zの上に目盛となるum数を書いているやつ
            _canvas.Children.Add(new TextBlock
            {
                Text = $"{heightScale}[um]",
                FontSize = legendFontSize,
                Foreground = Brushes.Black
            });

            // The height scale label goes above the Z tip, showing heightScale followed by "[um]".
            Canvas.SetLeft(_canvas.Children[^1], originPoint.X - 10 * scaling);
            Canvas.SetTop(_canvas.Children[^1], originPoint.Y - directionLineLength - 13 * scaling);
        }

        /// <summary>
        /// 渡された二次元配列をそれぞれ0～1の変位比率に正規化する
        /// </summary>
        /// <param name="arrays">
        /// 正規化する配列が2つ以上ある場合は全件それらの値の中で最大値がプラス側最大1.0マイナス側最大-1.0になるように正規化する。
        /// </param>
        /// <returns>正規化した二次元配列データ</returns>
        private static double[,] ChangeRateNormalizeArray(params double[][,] arrays)
        {
            int rowLength, columnLength;
            // Absolute values are never negative, so starting at 0 is enough to find the largest.
            double maxValue = 0;

            // Every array passed counts toward the shared maximum.
            foreach (var currentArray in arrays)
            {
                rowLength = currentArray.GetLength(0);
                columnLength = currentArray.GetLength(1);

                for (int i = 0; i < rowLength; i++)
                {
                    for (int j = 0; j < columnLength; j++)
                    {
                        double abs = Math.Abs(currentArray[i, j]);

                        if (abs > maxValue)
                        {
                            maxValue = abs;
                        }
                    }
                }
            }

            // If all values are zero there is no divisor, so the first array comes back unchanged.
            if (maxValue == 0)
            {
                return arrays[0];
            }

            // Only the first array is divided, in place; the others only set the maximum. Example:
            // a lattice maximum of 4 and a diagonal maximum of 8 turn a lattice value of 4 into
            // 0.5.
            for (int i = 0; i < arrays[0].GetLength(0); i++)
            {
                for (int j = 0; j < arrays[0].GetLength(1); j++)
                {
                    arrays[0][i, j] /= maxValue;
                }
            }

            return arrays[0];
        }

        /// <summary>
        /// Assigns all six brushes and returns the Background brush it has just assigned.
        /// </summary>
        public SolidColorBrush SetDefaultColor()
        {
            DifferenceLinePlus = Brushes.Blue;
            DifferenceLineMinus = Brushes.Red;
            MeasuredLine = Brushes.Black;
            ReferenceLine = Brushes.Black;
            ReferencePlane = Brushes.Beige;
            Background = Brushes.White;

            return Background;
        }

        /** private methods **/
        /// <summary>
        /// 基準平面を描く
        /// </summary>
        private void DrawParallelogram(double interiorAngleMin)
        {
            // Builds the parallelogram at a nominal size, moves it and grows or shrinks it until
            // every corner lies within the canvas, centers it, then clears and redraws the canvas.
            double width;
            double height;

            // Before layout, ActualWidth and ActualHeight are 0, so the requested Width and Height
            // are used instead.
            if (_canvas.ActualWidth == 0 || _canvas.ActualHeight == 0)
            {
                width = _canvas.Width;
                height = _canvas.Height;
            }
            else
            {
                width = _canvas.ActualWidth;
                height = _canvas.ActualHeight;
            }
            const double xMin = 0;
            double xMax = width;
            const double yMin = 0;
            double yMax = height;

            // 平行四辺形の辺の長さ実際の値
            double lineLengthXForAdjust = 500;
            double lineLengthYForAdjust = 500;

            double xRatio;

            // The shorter direction's side is scaled by the length ratio, with a floor of 166. X
            // 1000 and Y 400 give 500 × 0.4 = 200 for Y. X 1000 and Y 200 would give 100, which is
            // raised to 166. Equal lengths keep both sides at 500.
            if (_flInfo.DirectionInfoX.Length > _flInfo.DirectionInfoY.Length)
            {
                xRatio = (double)_flInfo.DirectionInfoY.Length / _flInfo.DirectionInfoX.Length;
                lineLengthYForAdjust *= xRatio;
                if (lineLengthYForAdjust < 166) lineLengthYForAdjust = 166;
            }
            else if (_flInfo.DirectionInfoY.Length > _flInfo.DirectionInfoX.Length)
            {
                xRatio = (double)_flInfo.DirectionInfoX.Length / _flInfo.DirectionInfoY.Length;
                lineLengthXForAdjust *= xRatio;
                if(lineLengthXForAdjust < 166) lineLengthXForAdjust = 166;
            }

            // 基準平面の座標を算出する
            var p1 = new Point
            {
                X = 0,
                Y = 0
            };

            // Corners go upward (negative Y) from the origin, so the shape starts partly above the
            // canvas. With both sides 500, corner 3 is (433, -250) and corner 2 is (933, -250).
            _refPlanePoints = new List<Point>
            {
                p1,
                new()
                {
                    X = p1.X + lineLengthXForAdjust,
                    Y = p1.Y
                },
                new()
                {
                    X = p1.X + lineLengthXForAdjust + lineLengthYForAdjust * Math.Cos(interiorAngleMin * Math.PI / 180),
                    Y = p1.Y - lineLengthYForAdjust * Math.Sin(interiorAngleMin * Math.PI / 180)
                },
                new()
                {
                    X = p1.X + lineLengthYForAdjust * Math.Cos(interiorAngleMin * Math.PI / 180),
                    Y = p1.Y - lineLengthYForAdjust * Math.Sin(interiorAngleMin * Math.PI / 180)
                }
            };

            // Each pass shifts the shape into bounds and grows it as far as it fits; if it still
            // sticks out, it shrinks by 10% and the pass repeats.
            bool isInside = IsInside(_refPlanePoints, xMin, xMax, yMin, yMax);

            while (!isInside)
            {
                AdjustPoints(_refPlanePoints, xMin, xMax, yMin, yMax);
                isInside = IsInside(_refPlanePoints, xMin, xMax, yMin, yMax);
                if (!isInside)
                {
                    ScaleDown(_refPlanePoints);
                }
            }
            // Moves the centroid to the canvas center, so the fitting loop decides only the size.
            _refPlanePoints = CenterToTargetPoint(_refPlanePoints, new Point(xMax / 2 , yMax / 2));
            // This clears the canvas, so everything else must be drawn after this call.
            DrawPolygonOnCanvas(_refPlanePoints);
        }

        /// <summary>
        /// Edges count as inside; an empty list counts as inside.
        /// </summary>
        private static bool IsInside(List<Point> points, double xmin, double xmax, double ymin, double ymax)
        {
            foreach (var point in points)
            {
                if (point.X < xmin || point.X > xmax || point.Y < ymin || point.Y > ymax)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a shifted copy; the input list is not changed.
        /// </summary>
        private static List<Point> CenterToTargetPoint(List<Point> points, Point targetPoint)
        {
            Point centroid = GetCentroid(points);

            double dx = targetPoint.X - centroid.X;
            double dy = targetPoint.Y - centroid.Y;

            var adjustedPoints = new List<Point>();
            foreach (var point in points)
            {
                adjustedPoints.Add(new Point(point.X + dx, point.Y + dy));
            }

            return adjustedPoints;
        }

        /// <summary>
        /// Finds the largest shift needed per axis to bring overflowing corners back, applies it in
        /// place, then grows the shape.
        /// </summary>
        private static void AdjustPoints(List<Point> points, double xmin, double xmax, double ymin, double ymax)
        {
            double dx = 0.0;
            double dy = 0.0;

            foreach (var point in points)
            {
                if (point.X < xmin)
                {
                    dx = Math.Max(dx, xmin - point.X);
                }

                if (point.X > xmax)
                {
                    dx = Math.Min(dx, xmax - point.X);
                }

                if (point.Y < ymin)
                {
                    dy = Math.Max(dy, ymin - point.Y);
                }

                if (point.Y > ymax)
                {
                    dy = Math.Min(dy, ymax - point.Y);
                }
            }

            for (int i = 0; i < points.Count; i++)
            {
                points[i] = new Point(points[i].X + dx, points[i].Y + dy);
            }

            ScaleUp(points, xmin, xmax, ymin, ymax);
        }

        /// <summary>
        /// Pulls every corner 10% toward the centroid, in place.
        /// </summary>
        private static void ScaleDown(List<Point> points)
        {
            double scale = 0.9;

            Point centroid = GetCentroid(points);

            for (int i = 0; i < points.Count; i++)
            {
                points[i] = new Point(centroid.X + (points[i].X - centroid.X) * scale, centroid.Y + (points[i].Y - centroid.Y) * scale);
            }
        }

        /// <summary>
        /// Grows by 10% around a fixed centroid and keeps the last size whose corners all stay
        /// inside.
        /// </summary>
        private static void ScaleUp(List<Point> points, double xmin, double xmax, double ymin, double ymax)
        {
            Point centroid = GetCentroid(points);

            bool isInside = true;
            while (isInside)
            {
                var scaledPoints = points.Select(p => new Point(centroid.X + (p.X - centroid.X) * 1.1, centroid.Y + (p.Y - centroid.Y) * 1.1)).ToList();

                if (IsInside(scaledPoints, xmin, xmax, ymin, ymax))
                {
                    points.Clear();
                    points.AddRange(scaledPoints);
                }
                else
                {
                    isInside = false;
                }
            }
        }

        /// <summary>
        /// Plain average of the vertices; for a parallelogram this is its center. An empty list
        /// gives NaN.
        /// </summary>
        private static Point GetCentroid(List<Point> points)
        {
            double xTotal = 0;
            double yTotal = 0;

            foreach (var point in points)
            {
                xTotal += point.X;
                yTotal += point.Y;
            }

            return new Point(xTotal / points.Count, yTotal / points.Count);
        }

        /// <summary>
        /// 基準平面を描画、キャンバスクリア
        /// </summary>
        private void DrawPolygonOnCanvas(List<Point> points)
        {
            // Canvasをクリア
            _canvas.Children.Clear();

            // The polygon is added only when the flag is set; the clearing above happens
            // regardless.
            if (IsDrawReferencePlane)
            {
                var polygon = new Polygon
                {
                    Stroke = ReferenceLine,
                    Fill = ReferencePlane,
                    StrokeThickness = _refPlaneStrokeThickness,
                    StrokeDashArray = _refPlaneStrokeDashArray,
                    Points = new PointCollection(points)
                };

                _canvas.Children.Add(polygon);
            }
        }

        // Y軸の度数法の指定された角度 theta 分の変位を計算する
        private static Point DiagonalLineCalculationFromOrigin(double horizontalDistance, double theta)
        {
            // Converts degrees to radians and returns the polar offset. Screen Y grows downward,
            // so a positive sine points down on screen.
            double radian = theta * Math.PI / 180;

            return new Point
            {
                X = horizontalDistance * Math.Cos(radian),
                Y = horizontalDistance * Math.Sin(radian)
            };
        }

        /// <summary>
        /// Straight-line distance between the two points.
        /// </summary>
        private static double CalculateDistance(double x1, double y1, double x2, double y2)
        {
            double deltaX = x2 - x1;
            double deltaY = y2 - y1;
            return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }

        /// <summary>
        /// Returns degrees in [0, 360): (0, -1) gives -90, which becomes 270.
        /// </summary>
        private double CalculateAngleFromOrigin(double x, double y)
        {
            double angleInRadians = Math.Atan2(y, x) * 180 / Math.PI;
            if (angleInRadians < 0)
            {
                angleInRadians += 360;
            }
            return angleInRadians;
        }

        /// <summary>
        /// Throws on a null or empty argument list. On ties the first value is kept, because the
        /// comparison is strict.
        /// </summary>
        private T FindMax<T>(params T[] values) where T : IComparable<T>
        {
            if (values == null || values.Length == 0)
            {
                throw new ArgumentException("No Argument.");
            }

            T max = values[0];
            foreach (T value in values)
            {
                if (value.CompareTo(max) > 0)
                {
                    max = value;
                }
            }

            return max;
        }

        /// <summary>
        /// Same rules as FindMax, keeping the smallest value.
        /// </summary>
        private T FindMin<T>(params T[] values) where T : IComparable<T>
        {
            if (values == null || values.Length == 0)
            {
                throw new ArgumentException("No Argument.");
            }

            T min = values[0];
            foreach (T value in values)
            {
                if (value.CompareTo(min) < 0)
                {
                    min = value;
                }
            }

            return min;
        }
    }
}
