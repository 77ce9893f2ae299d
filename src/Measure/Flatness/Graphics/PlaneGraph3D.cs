/*
 * Builds a HelixToolkit 3D scene of flatness measurements inside a viewport: a translucent
 * reference plane with its grid, vertical deviation bars from the plane to each measured point,
 * and polylines joining neighbouring measured points. The caller sets the value grids, colours,
 * flags and Scale, then calls Draw, which clears the viewport and rebuilds the whole scene. Plane
 * size comes from the user input's X and Y sizes, normalised so the longer side spans 120 units.
 * Heights are scaled so a reference deviation maps to 25 units. Grid values are turned into
 * Point3D arrays once per Draw, and the bar and line passes share those arrays.
 */
using HelixToolkit.Wpf;
using Talrovel.Measure.Flatness.Models;
using System;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Colors = System.Windows.Media.Colors;

namespace Talrovel.Measure.Flatness.Graphics
{
    internal class PlaneGraph3D
    {
        private readonly HelixViewport3D _viewport3D;
        private readonly UserInputModel _userInput;
        /// <summary>
        /// Scene length given to the longer of the two measured directions; the shorter direction
        /// is scaled in proportion.
        /// </summary>
        private readonly double _baseGraphLength = 120.0;
        /// <summary>
        /// Scene height given to a deviation equal to Scale, or to the largest absolute deviation
        /// when Scale is not positive.
        /// </summary>
        private readonly double _defaultMaxDisplacement = 25.0;

        /// <summary>
        /// Lattice values indexed [row, column]. Row 0 is drawn at the far Y edge and column 0 at X
        /// = 0. An empty array makes Draw stop right after the camera setup.
        /// </summary>
        public double[,] OriginalValuesXY { get; set; } = new double[0, 0];
        public string[,] MarkedValuesXY { get; set; } = new string[0, 0];
        /// <summary>
        /// Diagonal values, read only when the measure method includes diagonals. Row 0 runs from
        /// the (0, lengthY) corner to (lengthX, 0); any other row runs from (0, 0) to (lengthX,
        /// lengthY).
        /// </summary>
        public double[,] OriginalValuesD { get; set; }
        public string[,] MarkedValuesD { get; set; }
        /// <summary>
        /// Deviation mapped to the 25-unit display height; zero or negative means auto-fit to the
        /// largest absolute value.
        /// </summary>
        public int Scale { get; set; }
        public SolidColorBrush DifferenceLinePlus { get; set; } = Brushes.Blue;
        public SolidColorBrush DifferenceLineMinus { get; set; } = Brushes.Red;
        public SolidColorBrush MeasuredLine { get; set; } = Brushes.Black;
        public SolidColorBrush ReferenceLine { get; set; } = Brushes.Black;
        public SolidColorBrush ReferencePlane { get; set; } = Brushes.Beige;
        public SolidColorBrush Background { get; set; } = Brushes.White;
        public bool IsDrawReferencePlane { get; set; } = true;
        public bool IsDrawReferenceLine { get; set; } = true;
        public bool IsDrawDifferenceLine { get; set; } = true;
        public bool IsDrawMeasuredLine { get; set; } = true;

        /// <summary>
        /// True for the Diagonal and LatticeAndDiagonal methods, which add the two corner-to-corner
        /// grid lines and the diagonal point arrays.
        /// </summary>
        private bool HasDiagonalData => _userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal;

        public PlaneGraph3D(HelixViewport3D viewport3D, UserInputModel userInput)
        {
            _viewport3D = viewport3D;
            _userInput = userInput;
        }

        /// <summary>
        /// The light and camera are added even with no data, so an empty grid still shows an empty
        /// view framed to the plane size. Layers are added in a fixed order: plane, grid, deviation
        /// bars, profile lines.
        /// </summary>
        public void Draw()
        {
            _viewport3D.Children.Clear();
            _viewport3D.Background = Background;
            _viewport3D.Children.Add(new SunLight());
            SetupCamera();

            if (OriginalValuesXY.Length == 0)
            {
                return;
            }

            Point3D[,] pointsXY = CreateMeasuredPointsXY();
            Point3D[,] pointsD = HasDiagonalData && OriginalValuesD != null ? CreateMeasuredPointsD() : null;

            if (IsDrawReferencePlane) DrawReferencePlane();
            if (IsDrawReferenceLine) DrawReferenceLines();
            if (IsDrawDifferenceLine) DrawDifferenceLines(pointsXY, pointsD);
            if (IsDrawMeasuredLine) DrawMeasuredLines(pointsXY, pointsD);
        }

        /// <summary>
        /// Places the camera beyond the near Y edge, above the plane and to the right, looking back
        /// across it with Z as up. With both lengths 120 it sits at (96, -192, 132) looking along
        /// (-36, 108, -96).
        /// </summary>
        private void SetupCamera()
        {
            double lengthX = GetLengthX();
            double lengthY = GetLengthY();
            _viewport3D.Camera = new PerspectiveCamera
            {
                Position = new Point3D(lengthX * 0.8, -lengthY * 1.6, Math.Max(lengthX, lengthY) * 1.1),
                LookDirection = new Vector3D(-lengthX * 0.3, lengthY * 0.9, -Math.Max(lengthX, lengthY) * 0.8),
                UpDirection = new Vector3D(0, 0, 1),
                FieldOfView = 45
            };
        }

        private void DrawReferencePlane()
        {
            double lengthX = GetLengthX();
            double lengthY = GetLengthY();
            var mesh = new MeshGeometry3D
            {
                Positions = new Point3DCollection
                {
                    new Point3D(0, 0, 0),
                    new Point3D(lengthX, 0, 0),
                    new Point3D(lengthX, lengthY, 0),
                    new Point3D(0, lengthY, 0)
                },
                TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
            };

            // The plane keeps its RGB but gets alpha 90 of 255, so the grid and any bars below
            // zero stay visible through it; the same brush is used on the back face so the plane
            // also shows from below.
            var fill = ReferencePlane.Color;
            var fillBrush = new SolidColorBrush(Color.FromArgb(90, fill.R, fill.G, fill.B));
            fillBrush.Freeze();
            _viewport3D.Children.Add(new ModelVisual3D
            {
                Content = new GeometryModel3D
                {
                    Geometry = mesh,
                    Material = new DiffuseMaterial(fillBrush),
                    BackMaterial = new DiffuseMaterial(fillBrush)
                }
            });
        }

        /// <summary>
        /// Collects the whole grid into one LinesVisual3D: the outer rectangle, Split - 1 inner
        /// lines per direction and, for diagonal methods, both diagonals. For Split = 4 and lengthX
        /// = 120, inner X lines fall at 30, 60 and 90.
        /// </summary>
        private void DrawReferenceLines()
        {
            var points = new Point3DCollection();
            double lengthX = GetLengthX();
            double lengthY = GetLengthY();

            AddSegment(points, new Point3D(0, 0, 0), new Point3D(lengthX, 0, 0));
            AddSegment(points, new Point3D(lengthX, 0, 0), new Point3D(lengthX, lengthY, 0));
            AddSegment(points, new Point3D(lengthX, lengthY, 0), new Point3D(0, lengthY, 0));
            AddSegment(points, new Point3D(0, lengthY, 0), new Point3D(0, 0, 0));

            for (int i = 1; i < _userInput.DirectionInfoX.Split; i++)
            {
                double x = lengthX / _userInput.DirectionInfoX.Split * i;
                AddSegment(points, new Point3D(x, 0, 0), new Point3D(x, lengthY, 0));
            }

            for (int i = 1; i < _userInput.DirectionInfoY.Split; i++)
            {
                double y = lengthY / _userInput.DirectionInfoY.Split * i;
                AddSegment(points, new Point3D(0, y, 0), new Point3D(lengthX, y, 0));
            }

            if (HasDiagonalData)
            {
                AddSegment(points, new Point3D(0, lengthY, 0), new Point3D(lengthX, 0, 0));
                AddSegment(points, new Point3D(0, 0, 0), new Point3D(lengthX, lengthY, 0));
            }

            _viewport3D.Children.Add(new LinesVisual3D
            {
                Points = points,
                Thickness = 1,
                Color = ReferenceLine.Color
            });
        }

        /// <summary>
        /// Draws a bar from Z = 0 to each point. Bars with Z &gt;= 0 use the plus colour and the
        /// rest the minus colour, so a zero deviation counts as plus. Lattice cells that fail
        /// IsValidMeasuredPoint are skipped; every diagonal point is drawn.
        /// </summary>
        private void DrawDifferenceLines(Point3D[,] pointsXY, Point3D[,] pointsD)
        {
            var positivePoints = new Point3DCollection();
            var negativePoints = new Point3DCollection();

            for (int row = 0; row < pointsXY.GetLength(0); row++)
            {
                for (int column = 0; column < pointsXY.GetLength(1); column++)
                {
                    if (IsValidMeasuredPoint(row, column))
                    {
                        AddHeightSegment(pointsXY[row, column].Z >= 0 ? positivePoints : negativePoints, pointsXY[row, column]);
                    }
                }
            }

            if (pointsD != null)
            {
                for (int row = 0; row < pointsD.GetLength(0); row++)
                {
                    for (int column = 0; column < pointsD.GetLength(1); column++)
                    {
                        AddHeightSegment(pointsD[row, column].Z >= 0 ? positivePoints : negativePoints, pointsD[row, column]);
                    }
                }
            }

            AddLines(positivePoints, DifferenceLinePlus.Color, 2);
            AddLines(negativePoints, DifferenceLineMinus.Color, 2);
        }

        /// <summary>
        /// Joins neighbours with thick segments: first along each row, then between consecutive
        /// rows, each only when both ends pass IsValidMeasuredPoint, then each diagonal row as one
        /// open polyline.
        /// </summary>
        private void DrawMeasuredLines(Point3D[,] pointsXY, Point3D[,] pointsD)
        {
            var points = new Point3DCollection();

            for (int row = 0; row < pointsXY.GetLength(0); row++)
            {
                for (int column = 1; column < pointsXY.GetLength(1); column++)
                {
                    if (IsValidMeasuredPoint(row, column - 1) && IsValidMeasuredPoint(row, column))
                    {
                        AddSegment(points, pointsXY[row, column - 1], pointsXY[row, column]);
                    }
                }
            }

            // Here the variable named column walks the first array index and row walks the second,
            // so each segment joins vertically adjacent points.
            for (int column = 1; column < pointsXY.GetLength(0); column++)
            {
                for (int row = 0; row < pointsXY.GetLength(1); row++)
                {
                    if (IsValidMeasuredPoint(column - 1, row) && IsValidMeasuredPoint(column, row))
                    {
                        AddSegment(points, pointsXY[column - 1, row], pointsXY[column, row]);
                    }
                }
            }

            if (pointsD != null)
            {
                for (int row = 0; row < pointsD.GetLength(0); row++)
                {
                    for (int column = 1; column < pointsD.GetLength(1); column++)
                    {
                        AddSegment(points, pointsD[row, column - 1], pointsD[row, column]);
                    }
                }
            }

            AddLines(points, MeasuredLine.Color, 3);
        }

        /// <summary>
        /// Spreads columns evenly over lengthX and rows over lengthY, with row 0 at the far edge.
        /// For 3 columns and lengthX = 120, X is 0, 60 and 120. Math.Max(1, n - 1) keeps a single
        /// row or column from dividing by zero and places it at X = 0 or Y = lengthY.
        /// </summary>
        private Point3D[,] CreateMeasuredPointsXY()
        {
            int rows = OriginalValuesXY.GetLength(0);
            int columns = OriginalValuesXY.GetLength(1);
            var points = new Point3D[rows, columns];
            double lengthX = GetLengthX();
            double lengthY = GetLengthY();
            double heightRate = GetHeightRate();

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    points[row, column] = new Point3D(
                        lengthX / Math.Max(1, columns - 1) * column,
                        lengthY - lengthY / Math.Max(1, rows - 1) * row,
                        OriginalValuesXY[row, column] * heightRate);
                }
            }

            return points;
        }

        /// <summary>
        /// Maps the column index to a 0..1 ratio along the diagonal. With 5 columns, column 2 gives
        /// 0.5, so both rows pass through the plane centre. A single column gives ratio 0 for its
        /// point.
        /// </summary>
        private Point3D[,] CreateMeasuredPointsD()
        {
            double[,] values = OriginalValuesD ?? new double[0, 0];
            var points = new Point3D[values.GetLength(0), values.GetLength(1)];
            double lengthX = GetLengthX();
            double lengthY = GetLengthY();
            double heightRate = GetHeightRate();

            for (int row = 0; row < values.GetLength(0); row++)
            {
                for (int column = 0; column < values.GetLength(1); column++)
                {
                    double ratio = values.GetLength(1) <= 1 ? 0 : column / (double)(values.GetLength(1) - 1);
                    double x = lengthX * ratio;
                    double y = row == 0 ? lengthY * (1 - ratio) : lengthY * ratio;
                    points[row, column] = new Point3D(x, y, values[row, column] * heightRate);
                }
            }

            return points;
        }

        /// <summary>
        /// For the diagonal methods only the lattice border counts as measured, plus, for
        /// LatticeAndDiagonal, the middle row and column at Split / 2. For example, X Split = 4
        /// gives valid columns 0, 2 and 4. Integer division puts the middle of an odd Split at the
        /// lower index, so 5 gives 2.
        /// </summary>
        private bool IsValidMeasuredPoint(int row, int column)
        {
            return _userInput.MeasureMethod switch
            {
                MeasureMethod.Diagonal => column == 0 || column == _userInput.DirectionInfoX.Split || row == 0 || row == _userInput.DirectionInfoY.Split,
                MeasureMethod.LatticeAndDiagonal => column == 0 || column == _userInput.DirectionInfoX.Split / 2 || column == _userInput.DirectionInfoX.Split || row == 0 || row == _userInput.DirectionInfoY.Split / 2 || row == _userInput.DirectionInfoY.Split,
                _ => true
            };
        }

        /// <summary>
        /// Returns the factor that converts a value to scene height. With Scale = 0 and a largest
        /// |value| of 0.5 the rate is 50, so 0.5 draws as 25 units. With Scale = 10 the rate is 2.5
        /// whatever the data. All-zero data returns 0, so every point lies flat.
        /// </summary>
        private double GetHeightRate()
        {
            double maxAbs = GetMaxAbs(OriginalValuesXY, OriginalValuesD);
            if (maxAbs == 0) return 0;
            return Scale <= 0 ? _defaultMaxDisplacement / maxAbs : _defaultMaxDisplacement / Scale;
        }

        /// <summary>
        /// Null arrays, such as an unset diagonal grid, are skipped; with no values at all the
        /// result is 0.
        /// </summary>
        private static double GetMaxAbs(params double[][,] arrays)
        {
            double max = 0;
            foreach (var array in arrays)
            {
                if (array == null) continue;
                foreach (var value in array)
                {
                    max = Math.Max(max, Math.Abs(value));
                }
            }
            return max;
        }

        private double GetLengthX()
        {
            return GetDisplayLength(_userInput.DirectionInfoX.Length, _userInput.DirectionInfoX.Pitch, _userInput.DirectionInfoX.Split);
        }

        private double GetLengthY()
        {
            return GetDisplayLength(_userInput.DirectionInfoY.Length, _userInput.DirectionInfoY.Pitch, _userInput.DirectionInfoY.Split);
        }

        /// <summary>
        /// Uses the length when it is positive, otherwise pitch times split, and scales that
        /// against the larger of the two directions computed the same way. For X = 200 and Y =
        /// pitch 25 × split 4 = 100, X draws as 120 and Y as 60. If neither direction has a
        /// positive size, both fall back to 120.
        /// </summary>
        private double GetDisplayLength(int length, int pitch, int split)
        {
            double value = length > 0 ? length : pitch * split;
            double maxLength = Math.Max(
                _userInput.DirectionInfoX.Length > 0 ? _userInput.DirectionInfoX.Length : _userInput.DirectionInfoX.Pitch * _userInput.DirectionInfoX.Split,
                _userInput.DirectionInfoY.Length > 0 ? _userInput.DirectionInfoY.Length : _userInput.DirectionInfoY.Pitch * _userInput.DirectionInfoY.Split);
            if (maxLength <= 0) return _baseGraphLength;
            return _baseGraphLength * value / maxLength;
        }

        /// <summary>
        /// Segment from the point's foot on the reference plane up or down to the point itself.
        /// </summary>
        private static void AddHeightSegment(Point3DCollection points, Point3D point)
        {
            AddSegment(points, new Point3D(point.X, point.Y, 0), point);
        }

        /// <summary>
        /// LinesVisual3D draws each consecutive pair of points as a separate segment, so points
        /// must be added two at a time.
        /// </summary>
        private static void AddSegment(Point3DCollection points, Point3D point1, Point3D point2)
        {
            points.Add(point1);
            points.Add(point2);
        }

        /// <summary>
        /// Skips empty collections, so no visual is added for a colour that has no segments.
        /// </summary>
        private void AddLines(Point3DCollection points, Color color, double thickness)
        {
            if (points.Count == 0) return;
            _viewport3D.Children.Add(new LinesVisual3D
            {
                Points = points,
                Color = color,
                Thickness = thickness
            });
        }
    }
}
