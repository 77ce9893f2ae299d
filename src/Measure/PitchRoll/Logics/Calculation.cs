/*
 * Pitch calculation steps over a matrix of level readings. Keisan1X or Keisan1Y turns row
 * differences into two cumulative height rows in d1; Keisan2XY then subtracts the straight line
 * from zero to row 0's value at column n and reports the extremes of what remains. Callers own
 * every array, which is overwritten in place.
 */
using Serilog;
using System;
using System.Linq;
using Talrovel.Common.Helpers;
using Talrovel.Enums;
using Talrovel.Measure.PitchRoll.Models;
using SkiaSharp;

namespace Talrovel.Measure.PitchRoll.Logics
{
    internal class Calculation
    {
        private readonly UserInputModel _userInput = default!;

        public Calculation(UserInputModel userInput)
        {
            _userInput = userInput;
        }

        /// <summary>
        /// PITCH演算1
        /// </summary>
        /// <param name="lKijyun"></param> 基準ロジック(左=1、右=2)
        /// <param name="p"></param> 送りピッチ
        /// <param name="n"></param> 分割数
        /// <param name="rl"></param> ロールの差
        /// <param name="m"></param> 測定データ
        /// <param name="d1"></param> 演算1データ
        public void Keisan1X(int lKijyun, double p, int n, double rl, double[,] m, double[,] d1)
        {
            var d11 = p;
            var r1l = rl;
            for (var b = 0; b < n; b++)
            {
                // Column 0 of row 0 stays 0 as the profile's start, and row 1's last column, never
                // written by the loop below, stays 0.
                d1[0, b] = 0.0;
                d1[1, b] = 0.0;
            }
            for (var j = 1; j < n; j++)
            {
                double r1, r2;

                // lKijyun 1 subtracts rows 0 and 1 from rows 2 and 3; any other value reverses the
                // sign.
                if (lKijyun == 1)
                {
                    r1 = m[2, j] - m[0, j];
                    r2 = m[3, j] - m[1, j];
                }
                else
                {
                    r1 = m[0, j] - m[2, j];
                    r2 = m[1, j] - m[3, j];
                }
                // Row 0 is a running sum of scaled differences; row 1 at j-1 is row 0 at j-1 plus
                // the roll difference read at j. Example: p = 100, lKijyun = 1, rows 2 minus 0
                // giving 0.01 then 0.02 yield row 0 = 0, 1, 3.
                d1[0, j] = r1 * d11 + d1[0, (j - 1)];
                d1[1, (j - 1)] = r2 * r1l + d1[0, (j - 1)];
            }
        }

        /// <summary>
        /// PITCH演算1
        /// </summary>
        /// <param name="lKijyun"></param> 基準ロジック(左=1、右=2)
        /// <param name="p"></param> 送りピッチ
        /// <param name="n"></param> 分割数
        /// <param name="rl"></param> ロールの差
        /// <param name="m"></param> 測定データ
        /// <param name="d1"></param> 演算1データ
        public void Keisan1Y(int lKijyun, double p, int n, double rl, double[,] m, double[,] d1)
        {
            var d11 = p;
            var r1l = rl;
            for (var b = 0; b < n; b++)
            {
                d1[0, b] = 0.0;
                d1[1, b] = 0.0;
            }
            for (var j = 1; j < n; j++)
            {
                double r1, r2;

                if (lKijyun == 1)
                {
                    r1 = m[2, j] - m[0, j];
                    r2 = m[3, j] - m[1, j];
                }
                else
                {
                    r1 = m[0, j] - m[2, j];
                    r2 = m[1, j] - m[3, j];
                }
                // Swapped relative to Keisan1X: the rows 3 minus 1 difference drives the running
                // profile and the rows 2 minus 0 difference the offset row.
                d1[0, j] = r2 * d11 + d1[0, (j - 1)];
                d1[1, (j - 1)] = r1 * r1l + d1[0, (j - 1)];
            }
        }

        /// <summary>
        /// PITCH演算2
        /// </summary>
        /// <param name="n"></param> 分割数
        /// <param name="d1"></param> 演算1データ
        /// <param name="d2"></param> 演算2データ
        public void Keisan2XY(int n, double[,] d1, double[,] d2, out double dm, out double ds)
        {
            // n is the divisor for the line slope, so zero is rejected before any array is
            // touched.
            if (n == 0)
            {
                throw new ArgumentException("n must not be 0");
            }

            double i, j, k;
            for (var h = 0; h <= n; h++)
            {
                d2[0, h] = 0.0;
                d2[1, h] = 0.0;
            }

            i = n; dm = 0.0; ds = 0.0;
            d2[0, 0] = 0.0;
            d2[1, 0] = d1[1, 0];
            // Slope of the line from 0 to d1[0, n], so d1 needs at least n + 1 columns. Example: n
            // = 2 and row 0 = 0, 1, 4 give slope 2 and d2 row 0 = 0, -1, 0.
            j = d1[0, n] / i;
            for (var b = 1; b <= n; b++)
            {
                var h = b;
                d2[0, b] = d1[0, b] - j * h;
                d2[1, b] = d1[1, b] - j * h;
            }

            // Shifts row 1 so its first value becomes 0; column n lies outside this loop.
            k = d2[1, 0];
            for (var b = 0; b <= (n - 1); b++)
            {
                d2[1, b] = d2[1, b] - k;
            }

            // dm and ds start at 0, so dm is never negative and ds never positive.
            for (var b = 1; b <= n; b++)
            {
                if (d2[0, b] > dm)
                    dm = d2[0, b];
                if (d2[0, b] < ds)
                    ds = d2[0, b];
            }

            for (var b = 0; b <= (n - 1); b++)
            {
                if (d2[1, b] > dm)
                    dm = d2[1, b];
                if (d2[1, b] < ds)
                    ds = d2[1, b];
            }
        }

        /// <summary>
        /// PITCH演算: 測定軸に応じた演算1と演算2を実行し、結果を返す
        /// </summary>
        /// <param name="lKijyun"></param> 基準ロジック(左=1、右=2)
        public ResultsModel ExecuteAllCalculation(int lKijyun)
        {
            // Split divisions give Split + 1 points: Keisan1X/1Y take the point count, Keisan2XY
            // the division count, and both rows of d1 and d2 hold one column per point.
            var n = _userInput.Split;
            var d1 = new double[2, n + 1];
            var d2 = new double[2, n + 1];
            if (_userInput.MeasureAxis == Axis.X)
                Keisan1X(lKijyun, _userInput.FeedPitch, n + 1, _userInput.RollLength, _userInput.MeasuredData, d1);
            else
                Keisan1Y(lKijyun, _userInput.FeedPitch, n + 1, _userInput.RollLength, _userInput.MeasuredData, d1);
            Keisan2XY(n, d1, d2, out var dm, out var ds);

            // Row 1 holds values at columns 0 to n - 1 only, the range Keisan2XY reads.
            var cumulative = ArrayHelper.Convert2DToJaggedSkipNaN(d1);
            var height = ArrayHelper.Convert2DToJaggedSkipNaN(d2);
            var rollHeight = height[1][..n];
            return new ResultsModel
            {
                RefCumulativeHeight = cumulative[0],
                RollCumulativeHeight = cumulative[1][..n],
                RefHeight = height[0],
                RollHeight = rollHeight,
                RollDiff = rollHeight.Select((h, b) => h - height[0][b]).ToArray(),
                MaxDiff = dm - ds,
                // Keisan2XY subtracts the slope per point from both rows, then row 1's first value.
                RefSlopeCorrection = d1[0, n] / n,
                RollSlopeCorrection = d1[1, 0],
            };
        }

        private static double ParseDouble(string value)
        {
            // Accepts any number style in invariant culture and returns 0.0 when parsing fails, so
            // unparseable text reads as zero.
            return double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : 0.0;
        }
    }
}
