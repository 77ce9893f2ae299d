/*
 * Turns a series of straightness readings into height profiles and two flatness figures.
 * ExecuteAllCalculation first builds a 3-by-N grid: the middle row holds the input, and the outer
 * rows hold random half-values of opposite sign. It then runs three plane-removal routines on that
 * grid, while the height results are computed from the input alone. Heights come from integrating
 * angular readings over the pitch, or from the readings directly. They go to CalculateSideZero
 * (the end-point line), and its residuals go to CalculateStraightness (the best line over all
 * point pairs). The shared StInfo supplies Pitch, DataCount and ValueType to every step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Talrovel.Measure.Straightness.Models;
namespace Talrovel.Measure.Straightness
{
    public class StraightnessCalculation
    {
        /// <summary>
        /// Read throughout: Pitch scales positions and slopes, DataCount sizes the test grid and
        /// the slope denominators, and ValueType picks how heights are built.
        /// </summary>
        private readonly StInfo _stInfo;

        public StraightnessCalculation(StInfo stInfo)
        {
            _stInfo = stInfo;
        }

        private readonly static Random _rand = new Random();
        private double GetRandomDouble()
        {
            // Scales NextDouble's [0, 1) range to [-5, 5).
            return (_rand.NextDouble() * 10) - 5;
        }

        public ResultsModel ExecuteAllCalculation(double[] data)
        {
            // Parallel Test Data
            double[,] dataAll = new double[3, data.GetLength(0)];

            // Temporary test for calculate right from left.
            double[] tempForlistY = new double[data.GetLength(0)];
            for (int i = 0; i < data.GetLength(0); i++)
            {
                // One random value per column serves both as the outer rows' half-values and as
                // the per-column cross span for the plane adjustments.
                tempForlistY[i] = GetRandomDouble();
            }
            for (int z = 0; z < dataAll.GetLength(0); z++)
            {
                for (int i = 0; i < dataAll.GetLength(1); i++)
                {
                    // For a random value 4 at column i, row 0 gets 2 and row 2 gets -2, so the
                    // outer rows are symmetric about the reading in row 1.
                    var zValue = z switch
                    {
                        0 => tempForlistY[i] / 2, // Max Value
                        1 => data[i],             // Real Value
                        2 => (tempForlistY[i] / 2) * -1, // Min Value
                        _ => 0
                    };
                    dataAll[z, i] = zValue;
                } //for
            } //for

            // TEST
            TwoAxisStTest(dataAll);
            // With one column, anchor B would sit at k = 0 and the along-axis span would be zero:
            // AdjustBy3Points would throw, and the per-column variant would divide by zero.
            if (dataAll.GetLength(1) > 1)
            {
                AdjustBy3Points_WithPerColumnY(dataAll, _stInfo.Pitch, tempForlistY);
                AdjustBy3Points(dataAll, _stInfo.Pitch, tempForlistY);
            }
            // -------- start calculations --------

            // 1.Result Model
            ResultsModel rtVal = new ResultsModel();

            //2.Total Height
            if (_stInfo.ValueType == Enums.ValueType.Angular)
            {
                // Angular readings are integrated into heights, giving N + 1 points that start at
                // 0.
                rtVal.TotalHeight = CalculateTotalHeight(data);
            }
            else
            {
                // Linear readings are already heights; they are copied after a leading zero so
                // both branches yield N + 1 points starting at 0.
                rtVal.TotalHeight = new double[data.Length + 1];
                for (int i = 0; i < data.Length; i++)
                {
                    rtVal.TotalHeight[i + 1] = data[i];
                }
            }

            var r = CalculateSideZero(rtVal.TotalHeight);

            // The side-zero range goes in as the starting best value, but CalculateStraightness
            // replaces it at its first pair whenever there are at least two points.
            var v = CalculateStraightness(r.data, r.maxDiff);

            rtVal.SideZero = r.data;
            rtVal.MinimumZone = v.data;
            rtVal.MinToMax = r.maxDiff;
            rtVal.Straightness = v.maxDiff;

            // SideZero's last value is zero up to rounding, so this is essentially the end height
            // divided by the measured length Pitch * DataCount.
            rtVal.SideZeroSlope = (rtVal.TotalHeight[^1] - rtVal.SideZero[^1]) / (_stInfo.Pitch * _stInfo.DataCount);
            rtVal.StraightnessSlope = (rtVal.TotalHeight[^1] - rtVal.MinimumZone[^1]) / (_stInfo.Pitch * _stInfo.DataCount);
            rtVal.TotalHeight_String = new string[rtVal.TotalHeight.Length];
            for (int i = 0; i < rtVal.TotalHeight.Length; i++)
            {
                // F2 rounds to two decimals using the current culture's number format.
                rtVal.TotalHeight_String[i] = rtVal.TotalHeight[i].ToString("F2");
            }

            rtVal.SideZero_String = new string[rtVal.SideZero.Length];
            for (int i = 0; i < rtVal.SideZero.Length; i++)
            {
                rtVal.SideZero_String[i] = rtVal.SideZero[i].ToString("F2");
            }

            rtVal.MinimumZone_String = new string[rtVal.MinimumZone.Length];
            for (int i = 0; i < rtVal.MinimumZone.Length; i++)
            {
                rtVal.MinimumZone_String[i] = rtVal.MinimumZone[i].ToString("F2");
            }

            return rtVal;
        }


        // TotalHeight
        private double[] CalculateTotalHeight(double[] data)
        {
            // Create total height.
            var totalHeight = new double[data.Length + 1];
            for (int i = 0; i < data.Length; i++)
            {
                // Each reading times Pitch is a rise added to the previous height; with Pitch 10
                // and readings 1, 2, 3 the heights are 0, 10, 30, 60.
                totalHeight[i + 1] = data[i] * _stInfo.Pitch + totalHeight[i];
            }

            return totalHeight;
        }


        /// <returns>data,  MAX - MIN, a value for double.</returns>
        private static (double[] data, double maxDiff, double a) CalculateSideZero(double[] data)
        {
            // Slope of the line joining the first point to the last; the heights start at 0, so
            // only the last value is needed, e.g. 60 / 3 = 20 for 0, 10, 30, 60.
            double a = data[^1] / (data.Length - 1);
            var sideZero = new double[data.Length];
            // Starting both extremes at 0 includes the first point, which stays 0, in the range.
            double max = 0, min = 0;
            for (int i = 1; i < data.Length; i++)
            {
                // For the example the residuals are 0, -10, -10, 0, giving max 0, min -10 and a
                // range of 10.
                sideZero[i] = data[i] - (a * i);

                if (sideZero[i] > max)
                    max = sideZero[i];

                if (sideZero[i] < min)
                    min = sideZero[i];
            }

            return (sideZero, max - min, a / 10);
        }

        /// <summary>
        /// For every pair of points it takes the slope through them, measures the spread of the
        /// residuals against that slope, and keeps the slope with the smallest spread.
        /// </summary>
        private static (double[] data, double maxDiff, double a) CalculateStraightness(double[] data, double maxDiff)
        {
            var rtVal = new double[data.Length];

            // Ideal Point
            double a = 0;

            for (int start = 0; start < data.Length - 1; start++)
            {
                for (int end = start + 1; end < data.Length; end++)
                {
                    double max = 0, min = 0;

                    // средний угол
                    double idealAngle = (data[end] - data[start]) / (end - start);
                    // The candidate line passes through the origin rather than data[start]; only
                    // its slope matters, since an offset does not change max - min. rtVal is
                    // reused as scratch for each candidate.
                    for (int i = 1; i < data.Length; i++)
                    {
                        rtVal[i] = data[i] - idealAngle * i;

                        if (rtVal[i] > max)
                            max = rtVal[i];

                        if (rtVal[i] < min)
                            min = rtVal[i];
                    }

                    // Pair (0,1) seeds the search and discards the passed-in maxDiff; after that a
                    // strictly smaller spread is required, so ties keep the earlier pair. For 0,
                    // -10, -10, 0, pair (0,3) with slope 0 gives spread 10, beating (0,1) at 30
                    // and (0,2) at 20.
                    if ((start == 0 && end == 1) || maxDiff > (max - min))
                    {
                        maxDiff = max - min;
                        a = idealAngle;
                    }
                }
            }


            // rtVal still holds the last pair's residuals, so they are recomputed with the winning
            // slope.
            for (int i = 1; i < data.Length; i++)
            {
                rtVal[i] = data[i] - (a * i);
            }

            // With fewer than two points the loops do not run, and the passed-in maxDiff is
            // returned with slope 0.
            return (rtVal, maxDiff, a / 10);
        }



        // data[0,k], data[1,k], data[2,k] = +0.5, 0, -0.5
        private double[,] TwoAxisStTest(double[,] data)
        {
            // Fits a plane through three grid anchors, with the along position k * Pitch and the
            // cross position row * Pitch, and returns every cell minus that plane.
            double px = _stInfo.Pitch; // X pitch
            double py = _stInfo.Pitch; // Y pitch (kept same as X if that is your plan)

            // Anchors among (0..2, 0..dataCount-1)
            double za = data[0, 0];              // A: (0,0)
            double zc = data[2, 0];              // C: (2,0)
            double zb = data[1, _stInfo.DataCount - 1];   // B: (1, dataCount-1). 

            // ---- Solve plane in domain U=px*k, V=py*i ----
            // z0 = c
            double c = za;
            // A and C share column 0 and are two rows apart, so their difference fixes the cross
            // slope b; B, in the middle row at the last column, then fixes the along slope a.
            double b = (zc - za) / (2 * py);
            // A DataCount of 1 makes this denominator zero.
            double a = (zb - (b * py + c)) / ((_stInfo.DataCount - 1) * px);

            // Make this local function depends on them.
            double Plane(int x, int y)
            {
                // Plane in actual dimension.
                double xx = x * px;
                double yy = y * py;
                return a * xx + b * yy + c;
            }

            // Sized by DataCount rather than by the input, so data needs at least DataCount
            // columns.
            double[,] out_res = new double[3, _stInfo.DataCount];
            for (int i = 0; i < 3; i++)
            {
                for (int k = 0; k < _stInfo.DataCount; k++)
                {
                    // actual offset = original value - plane value.
                    // The original value was Y, so you just remove the plane from it.
                    out_res[i, k] = data[i, k] - Plane(k, i);
                }
            }

            // Residuals are zero at the three anchors by construction.
            return out_res;
        }

        /// <summary>
        /// Same three-anchor plane removal, but the cross position of each row scales with that
        /// column's own span from yRawByCol.
        /// </summary>
        private double[,] AdjustBy3Points_WithPerColumnY(double[,] data, double px, double[] yRawByCol)
        {
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            if (rows != 3)
                throw new ArgumentException("data must have 3 rows (0:top,1:mid,2:bottom).");

            double a, b, c;

            double YOf(int k, int y) // y: 0->top, 1->mid, 2->bottom
            {
                // Rows 0 and 2 sit at plus and minus half the column's span, matching how
                // ExecuteAllCalculation filled the outer rows.
                double yRaw = yRawByCol[k];
                return y switch
                {
                    0 => +0.5 * yRaw,
                    1 => 0.0,
                    2 => -0.5 * yRaw,
                    _ => throw new ArgumentOutOfRangeException(nameof(y))
                };
            }

            // Plane defined in D = (sum uses px * k) and U = y (passed as "y" in Plane)
            double Plane(int x, int y)
            {
                // Plane reads a, b and c, which are solved below before the correction loop first
                // calls it.
                double xx = x * px;
                double yy = YOf(x, y);
                return a * xx + b * yy + c;
            }

            // ---------------------------
            // Validation
            // ---------------------------
            if (yRawByCol == null || yRawByCol.Length != cols)
                throw new ArgumentException("yRawByCol length must match columns.");
            if (px <= 0) throw new ArgumentException("px must be > 0.");

            // A: x=0,y=0 ; C: x=0,y=2 ; B: x=dataCount-1, y=1
            int xA = 0, yA = 0;
            int xC = 0, yC = 2;
            int xB = cols - 1, yB = 1;

            double zA = data[yA, xA];
            double zC = data[yC, xC];
            double zB = data[yB, xB];

            double VA = YOf(xA, yA);
            double VC = YOf(xC, yC);
            double VB = YOf(xB, yB);

            // b from (zC - zA) = b*(VC - VA)
            double dV = VC - VA;
            // VC - VA equals -yRawByCol[0], so a zero span at column 0 leaves the cross slope
            // undefined.
            if (System.Math.Abs(dV) < 1e-12)
                throw new InvalidOperationException("Cannot define plane: YB - YA is too small (yRawByCol[0] is near zero).");

            b = (zC - zA) / dV;
            c = zA - b * VA;

            // a defined by B
            double UB = xB * px;

            // B lies in the middle row, where VB is 0; with a single column UB is zero and this
            // division yields infinity or NaN rather than throwing.
            a = (zB - (b * VB + c)) / UB;

            // ---------------------------
            // Apply correction
            // ---------------------------
            double[,] outData = new double[3, cols];
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < cols; k++)
                    outData[i, k] = data[i, k] - Plane(k, i);

            return outData;
        }


        /// <summary>
        /// Solves the same plane as AdjustBy3Points_WithPerColumnY in the general form that keeps
        /// uA in the equations; expanding both gives identical a, b and c, but here a single column
        /// throws instead of dividing by zero.
        /// </summary>
        private double[,] AdjustBy3Points(double[,] z, double px, double[] yRaw)
        {
            int rows = z.GetLength(0);
            int cols = z.GetLength(1);

            if (rows != 3) throw new ArgumentException("z must be 3 x N (top/mid/bottom).");

            double a, b, c;

            double VOf(int k, int y) // y: 0->top(+0.5), 1->mid(0), 2->bottom(-0.5)
            {
                double yPos = yRaw[k];
                return y switch
                {
                    0 => +0.5 * yPos,
                    1 => 0.0,
                    2 => -0.5 * yPos,
                    _ => throw new ArgumentOutOfRangeException(nameof(y))
                };
            }

            double UOf(int k) => k * px;

            double Plane(int k, int y)
            {
                double u = UOf(k);
                double v = VOf(k, y);
                return a * u + b * v + c;
            }

            // ---- constraints at k=0 ----
            if (yRaw == null || yRaw.Length != cols) throw new ArgumentException("yRaw length must match columns.");
            if (px <= 0) throw new ArgumentException("px must be > 0.");

            // A: (k=0,y=0), C: (k=0,y=2), B: (k=n-1,y=1)
            int kA = 0, yA = 0;
            int kC = 0, yC = 2;
            int kB = cols - 1, yB = 1;

            double zA = z[yA, kA];
            double zC = z[yC, kC];
            double zB = z[yB, kB];

            double uA = UOf(kA); double vA = VOf(kA, yA);
            double uC = UOf(kC); double vC = VOf(kC, yC);
            double uB = UOf(kB); double vB = VOf(kB, yB);

            // b from (zC - zA) = b*(vC - vA)
            double denom = (vC - vA);
            if (System.Math.Abs(denom) < 1e-12) throw new InvalidOperationException("Cannot define b: vB - vA is too small (yRaw[0] near 0).");
            b = (zC - zA) / denom;

            // a from (zB - zA) = a*(uB - uA) + b*(vB - vA)
            double du = (uB - uA);
            if (System.Math.Abs(du) < 1e-12) throw new InvalidOperationException("Cannot define a: uC - uA is too small.");
            // Example: yRaw[0] = 4, zA = 1, zC = -1, zB = 3, three columns and px = 10 give vA =
            // 2, vC = -2 and b = 0.5. Then vB = 0 and du = 20, so a = (2 + 1) / 20 = 0.15 and c =
            // 0, and Plane at B gives 3.
            a = ((zB - zA) - b * (vB - vA)) / du;

            c = zA - a * uA - b * vA;

            // ---- residual apply ----
            double[,] resid = new double[rows, cols];
            // Each cell minus the plane; the three anchors come out as zero.
            for (int y = 0; y < rows; y++)
                for (int k = 0; k < cols; k++)
                    resid[y, k] = z[y, k] - Plane(k, y);

            return resid;
        }
    }
}
