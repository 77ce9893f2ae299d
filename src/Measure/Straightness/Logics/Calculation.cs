/*
 * Turns straightness readings into height profiles and zone widths, and flattens two-axis readings
 * against a plane through three of them. ExecuteAllCalculation builds heights with a zero first
 * point and removes the end-point line to get SideZero. It then picks the narrowest band among
 * lines through every pair of points to get MinimumZone, and formats all three arrays to two
 * decimals. TwoAxisCorrection packs X and Y readings into a 3-row table, subtracts the corner
 * plane and prepends a zero column. Results go into the ResultsModel passed by reference.
 */
using Talrovel.Common;
using Talrovel.Measure.Straightness.Models;
using System;

namespace Talrovel.Measure.Straightness.Logics
{
    public class Calculation
    {
        private readonly UserInputModel _userInput;
        private readonly bool _twoAxis;
        private static readonly Random _rand = new();

        /// <summary>
        /// With twoAxis set, a null MeasuredDataY is rejected here with an ArgumentException.
        /// </summary>
        public Calculation(UserInputModel userInput, bool twoAxis = false)
        {
            _userInput = userInput;
            _twoAxis = twoAxis;
            if (_twoAxis && _userInput.MeasuredDataY == null)
                throw new ArgumentException("Two-axis measurement data is required.", nameof(_userInput.MeasuredDataY));
        }

        /// <summary>
        /// Maps NextDouble's [0, 1) to [-5, 5); 0.25 gives -2.5.
        /// </summary>
        private double GetRandomDouble()
            => (_rand.NextDouble() * 10.0) - 5.0;

        /// <summary>
        /// 全ての計算処理を行うメソッド
        /// </summary>
        /// <param name="results">計算結果を格納するモデル</param>
        /// <param name="data">下記の"計算用データ"</param>
        /// <returns>計算結果が入った形状図データ</returns>
        public ResultsModel ExecuteAllCalculation(ref ResultsModel results, double[] data)
        {
            // TotalHeightに計算用のデータを格納する
            // レベルモードの場合はCalculateTotalHeightメソッドで処理
            if (_userInput.ValueType == Enums.ValueType.Level)
                results.TotalHeight = CalculateTotalHeight(data);
            // その他のデータの時はそのままデータを格納する
            else
            {
                // 基点となる0を追加
                results.TotalHeight = new double[data.Length + 1];
                // 計測データを埋め込む
                for (int i = 0; i < data.Length; i++)
                {
                    // Index 0 keeps its default 0, so non-Level readings become heights directly
                    // behind a zero start, one point longer than data.
                    results.TotalHeight[i + 1] = data[i];
                }
            }

            // 原点を決める
            var sidezero = CalculateSideZero(results.TotalHeight);

            // 直線度と原点の値を計算する
            var straightness = CalculateStraightness(sidezero.data, sidezero.maxDiff);

            // スライスに出力する値
            results.SideZero = sidezero.data;
            results.MinimumZone = straightness.data;
            results.MinToMax = sidezero.maxDiff;
            results.Straightness = straightness.maxDiff;
            // SideZero ends at about 0, so this is roughly the last height over Pitch * DataCount:
            // 4 / (100 * 3) ≈ 0.0133. The int product is taken first, and a zero product gives
            // infinity or NaN, not an exception.
            results.SideZeroSlope = (results.TotalHeight[results.TotalHeight.Length - 1] - results.SideZero[results.SideZero.Length - 1]) / (_userInput.Pitch * _userInput.DataCount);
            // MinimumZone ends at minus the chosen slope times the last index, so that drop is
            // added back to the last height before dividing.
            results.StraightnessSlope = (results.TotalHeight[results.TotalHeight.Length - 1] - results.MinimumZone[results.MinimumZone.Length - 1]) / (_userInput.Pitch * _userInput.DataCount);

            // 総合高さの画面表示向けに成形
            results.TotalHeight_String = new string[results.TotalHeight.Length];
            // The decimal cast throws OverflowException on NaN, infinity or values beyond
            // decimal's range; F2 writes two decimals with the current culture's separator, so 2.5
            // becomes 2.50 under a dot culture.
            for (int i = 0; i < results.TotalHeight.Length; i++)
            {
                decimal d = (decimal)results.TotalHeight[i];
                results.TotalHeight_String[i] = $"{d:F2}";
            }

            // 図表データの画面表示向けに成形
            results.SideZero_String = new string[results.SideZero.Length];
            for (int i = 0; i < results.SideZero.Length; i++)
            {
                decimal d = (decimal)results.SideZero[i];
                results.SideZero_String[i] = $"{d:F2}";
            }

            results.MinimumZone_String = new string[results.MinimumZone.Length];
            for (int i = 0; i < results.MinimumZone.Length; i++)
            {
                decimal d = (decimal)results.MinimumZone[i];
                results.MinimumZone_String[i] = $"{d:F2}";
            }

            return results;
        }

        /// <summary>
        /// Each reading times Pitch is added to the previous height, starting from 0: {0.01, -0.02}
        /// with Pitch 100 give {0, 1, -1}.
        /// </summary>
        private double[] CalculateTotalHeight(double[] data)
        {
            var totalHeight = new double[data.Length + 1];

            for (int i = 0; i < data.Length; i++)
            {
                totalHeight[i + 1] = data[i] * _userInput.Pitch + totalHeight[i];
            }

            return totalHeight;
        }

        /// <summary>
        /// Subtracts the line from the first entry (left at 0) to the last, so both ends come out
        /// about 0; max and min start at 0, so the first point counts in the band. For {0, 2, 6, 4}
        /// the slope is 4/3, the result {0, 0.67, 3.33, 0} and the width 3.33. The returned slope
        /// is the per-index slope over 10.
        /// </summary>
        private static (double[] data, double maxDiff, double slope) CalculateSideZero(double[] data)
        {
            double zero_slope = data[^1] / (data.Length - 1);

            double[] zero = new double[data.Length];
            double max = 0;
            double min = 0;

            for (int i = 1; i < data.Length; i++)
            {
                zero[i] = data[i] - zero_slope * i;

                if (zero[i] > max)
                {
                    max = zero[i];
                }

                if (zero[i] < min)
                {
                    min = zero[i];
                }
            }

            return (zero, (max - min), (zero_slope / 10));
        }

        /// <summary>
        /// Tries the line through each pair of points and keeps the slope with the narrowest
        /// residual band, at about n³/2 steps for n points. Only slope * j is subtracted, because a
        /// line's offset shifts every residual equally and leaves max - min unchanged. Pair (0, 1)
        /// always seeds the best; later pairs win only when strictly narrower, so ties keep the
        /// earlier one.
        /// </summary>
        private static (double[] data, double maxDiff, double slope) CalculateStraightness(double[] data, double maxDiff)
        {
            double[] tmp_din = new double[data.Length];
            double max;
            double min;

            // 加算値
            double add_value = 0;

            for (int i = 0; i < data.Length - 1; i++)
            {
                for (int l = i + 1; l < data.Length; l++)
                {
                    max = 0;
                    min = 0;

                    // 計算値
                    double slope = (data[l] - data[i]) / (l - i);

                    //始端から終端までの計算基本式(y=ax)
                    for (int j = 1; j < data.Length; j++)
                    {
                        tmp_din[j] = data[j] - slope * j;
                        if (tmp_din[j] > max)
                        {
                            max = tmp_din[j];
                        }
                        if (tmp_din[j] < min)
                        {
                            min = tmp_din[j];
                        }
                    }

                    // For {0, 3, 1, 0}, pair (0, 2) has slope 0.5, residuals 0, 2.5, 0, -1.5 and
                    // width 4; pair (0, 3) has slope 0 and width 3, the narrowest, so it wins.
                    if ((i == 0 && l == 1) || maxDiff > (max - min))
                    {
                        maxDiff = (max - min);
                        add_value = slope;
                    }
                }
            }

            // tmp_din still holds the last pair tried, so residuals are rebuilt with the winning
            // slope; index 0 stays 0.
            for (int i = 1; i < data.Length; i++)
            {
                tmp_din[i] = data[i] - add_value * i;
            }

            return (tmp_din, maxDiff, add_value / 10);
        }

        /// <summary>
        /// Fits a plane with X = column × Pitch and Y = row index × Pitch through data[0,0],
        /// data[2,0] and data[1, DataCount-1], then subtracts it so those three cells become 0. It
        /// reads DataCount columns whatever the array width; DataCount 1 or Pitch 0 divides by zero
        /// and gives infinity or NaN.
        /// </summary>
        private double[,] TwoAxisStTest(double[,] data)
        {
            double px = _userInput.Pitch;   // X方向ピッチ
            double py = _userInput.Pitch;   // Y方向ピッチ（左右3点の間隔）

            // --- 端点値（0行：最上段、1行：最下段、2行：中央）
            double A = data[0, 0];        // 左上 (y=+py, x=0)
            double B = data[2, 0];        // 真ん中 (y=0, x=0)
            double C = data[1, _userInput.DataCount - 1]; // 左下 (y=-py, x=最後)

            // --- 平面係数を求める（z = axX + byY + c）
            double c = A;                                      // z = c
            double b = (B - A) / (2 * py);                     // b = (B - c)/(2py)
            double a = (C - (b * py + c)) / ((_userInput.DataCount - 1) * px); // a = (C - (b*py + c))/((N-1)px)

            // --- 平面値の計算（実測座標で補正）
            double Plane(int x, int y)
            {
                double X = x * px;        // 実距離 X
                double Y = y * py;        // 実距離 Y
                return a * X + b * Y + c;
            }

            // --- 結果格納用配列
            double[,] result = new double[3, _userInput.DataCount];

            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < _userInput.DataCount; col++)
                {
                    // 補正済みデータ = 実測データ − 平面値
                    result[row, col] = data[row, col] - Plane(col, row);
                }
            }

            return result;
        }

        /// <summary>
        /// Fits z = a·x + b·y + c with x = column × px and y taken from that column's Y reading:
        /// plus half on row 0, 0 on row 1, minus half on row 2. The anchors data[0,0], data[2,0]
        /// and data[1, last] come out 0 after subtraction. For example, yRawByCol[0] = 4, data[0,0]
        /// = 1 and data[2,0] = 3 put the anchors at y 2 and -2, giving b = -0.5 and c = 2.
        /// </summary>
        private double[,] AdjustBy3Points_WithPerColumnY(double[,] data, double px, double[] yRawByCol)
        {
            if (data.GetLength(0) != 3)
                throw new ArgumentException("data must have 3 rows (0:top,1:mid,2:bottom).");

            int cols = data.GetLength(1);
            if (yRawByCol == null || yRawByCol.Length != cols)
                throw new ArgumentException("yRawByCol length must match columns.");

            if (px <= 0) throw new ArgumentException("px must be > 0.");

            int colA = 0;
            int colB = 0;
            int colC = cols - 1;

            int rowA = 0; // top
            int rowB = 2; // mid
            int rowC = 1; // bottom

            double vA = data[rowA, colA];
            double vB = data[rowB, colB];
            double vC = data[rowC, colC];

            // The third anchor is on row 1, where y is 0, so a reduces to (vC - c) / uC; with one
            // column uC is 0 and a becomes infinite or NaN.
            double uC = colC * px;

            double YOf_A = YOf(rowA, colA);
            double YOf_B = YOf(rowB, colB);
            double YOf_C = YOf(rowC, colC);


            double vB_minus_vA = YOf_B - YOf_A;
            // The two column-0 anchors are yRawByCol[0] apart in y, so a near-zero reading leaves
            // b undetermined.
            if (System.Math.Abs(vB_minus_vA) < 1e-12)
                throw new InvalidOperationException("Cannot define plane: YB - YA is too small (yRawByCol[0] is near zero).");

            // b
            double b = (vB - vA) / vB_minus_vA;

            // c
            double c = vA - b * YOf_A;

            // a
            double a = (vC - (b * YOf_C + c)) / uC;



            // result
            double[,] result = new double[3, cols];
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    result[row, col] = data[row, col] - Plane(col, row);
                }
            }
            return result;

            // local functions

            double YOf(int row, int col)
            {
                double yRawAtCol = yRawByCol[col];
                double vInPitch = row switch
                {
                    0 => +0.5 *yRawAtCol, // top
                    1 => 0,      // mid
                    2 => -0.5 *yRawAtCol, // bottom
                    _ => throw new ArgumentOutOfRangeException("y"),
                };
                return vInPitch;
            }

            double Plane(int col, int row)
            {
                double x = col * px;
                double y = YOf(row, col);
                return a * x + b * y + c;
            }

        }

        // 2軸計算で使用するメソッド
        public void TwoAxisCorrection(ref ResultsModel results, double[] xAxis, double[] yAxis)
        {
            // Mismatched lengths throw a plain Exception; fewer than two readings fail later in
            // CorrectPlaneEasyToRead.
            if (xAxis.GetLength(0) != yAxis.GetLength(0))
                throw new Exception("The lengths of the X-axis and Y-axis arrays are not equal.");


            double[,] twoAxisDatas = new double[3, xAxis.GetLength(0)];
            for (int i = 0; i < xAxis.GetLength(0); i++)
            {
                twoAxisDatas[1, i] = xAxis[i];
                // A Y reading splits into +y/2 on row 0 and -y/2 on row 2, whatever its sign, so
                // 4 gives 2 and -2 and -4 gives -2 and 2.
                twoAxisDatas[0, i] = yAxis[i] / 2;
                twoAxisDatas[2, i] = -yAxis[i] / 2;
            }

            // 平面補正
            twoAxisDatas = CorrectPlaneEasyToRead(twoAxisDatas);

            // 基準点追加
            double[,] twoAxisZero = new double[3, twoAxisDatas.GetLength(1) + 1];

            // Copies into columns 1 to N and leaves column 0 at zero, as TotalHeight's leading 0
            // does; DrawChart starts its lines from there.
            for (int i = 0; i < twoAxisDatas.GetLength(0); i++)
            {
                for (int j = 0; j < twoAxisDatas.GetLength(1); j++)
                {
                    twoAxisZero[i, j + 1] = twoAxisDatas[i, j];

                }
            }

            results.TwoAxisZero = twoAxisZero;
        }


        /// <summary>
        /// Fits z = a·row + b·col + c with unit spacing through data[0,0], data[2,0] and data[1,
        /// last] and subtracts it, zeroing those three cells. Corners 1, 3 and 5 with 3 columns
        /// give c = 1, a = 1 and b = 1.5, and the plane at row 1, column 2 is 1 + 3 + 1 = 5.
        /// </summary>
        private static double[,] CorrectPlaneEasyToRead(double[,] data)
        {
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            // --- 入力チェック ---
            if (rows != 3)
                throw new ArgumentException("3行の配列を渡してください。");

            if (cols < 2)
                throw new ArgumentException("2列以上必要です。");

            double A = data[0, 0];                       // 左上
            double B = data[2, 0];                       // 左下
            double C = data[1, cols - 1];                // 右中央

            // --- 平面係数（行ピッチと列ピッチを 1 としてよい） ---
            double c = A;                                      // z = c
            double a = (B - A) / 2.0;                          // ピッチ = 2行
            // C sits on row 1, so one a is removed along with c before dividing by the column
            // span.
            double b = (C - A - a) / (cols - 1);               // ピッチ = cols-1 列

            // --- 平面値を生成して差し引く ---
            double[,] result = new double[rows, cols];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // 平面 z = a*row + b*col + c
                    double plane = a * row + b * col + c;
                    result[row, col] = data[row, col] - plane;
                }
            }

            return result;
        }


        /// <summary>
        /// Solves the same three-anchor plane as AdjustBy3Points_WithPerColumnY in difference form
        /// and gives the same result, except that a single column is rejected with
        /// InvalidOperationException instead of dividing by zero.
        /// </summary>
        private double[,] AdjustBy3Points(double[,] z, double px, double[] yRaw)
        {
            if (z.GetLength(0) != 3) throw new System.ArgumentException("z must be 3 x N (top/mid/bottom).");
            int cols = z.GetLength(1);
            if (yRaw == null || yRaw.Length != cols) throw new System.ArgumentException("yRaw length must match columns.");
            if (px <= 0) throw new System.ArgumentException("px must be > 0.");

            // ---- 3点の選択（まずは両端＋中央。鋭い異常を拾いやすい）----
            int colA = 0;               // 左端
            int colB = 0;               // 左端（y=0 を与える）
            int colC = cols - 1;        // 右端

            int rowA = 0;               // 最上段 (+y)
            int rowB = 2;               // 中央段 (y=0)
            int rowC = 1;               // 最下段 (–y)

            // ---- 観測値 ----
            double vA = z[rowA, colA];
            double vB = z[rowB, colB];
            double vC = z[rowC, colC];

            // ---- 物理座標（列ピッチは等間隔想定）----
            double UOf(int col) => col * px;

            // ---- 行ごとのy座標（yRawの半分を上下に振り分ける）----
            double VOf(int col, int row) => row switch {
                0 => +0.5 * yRaw[col],  // 行0 → +0.5*yRaw
                1 => 0.0,                     // 行1 → 0
                2 => -0.5 * yRaw[col],  // 行2 → −0.5*yRaw
                _ => throw new System.ArgumentOutOfRangeException("y")
            };

            // ---- a,b,c を3点から解く ----
            double uA = UOf(colA);
            double vA_ = VOf(colA, rowA);

            double vB_ = VOf(colB, rowB);

            double uC = UOf(colC);
            double vC_ = VOf(colC, rowC);

            // b は B-A の差から
            double denomB = (vB_ - vA_);
            if (System.Math.Abs(denomB) < 1e-12) throw new System.InvalidOperationException("Cannot define b: vB - vA is too small (yRaw[0] near 0).");
            double b = (vB - vA) / denomB;

            // a は C-A の差から（bの寄与を除く）
            double denomA = (uC - uA);
            if (System.Math.Abs(denomA) < 1e-12) throw new System.InvalidOperationException("Cannot define a: uC - uA is too small.");
            // vC_ is 0 on row 1 and uA is 0, so this equals (vC - c) / uC once c is known.
            double a = (vC - vA - b * (vC_ - vA_)) / denomA;

            // c は A 点で確定
            double c = vA - a * uA - b * vA_;

            double Plane(int col, int row) => a * UOf(col) + b * VOf(col, row) + c;

            // ---- 基準面を引いて反復なしで一括補正（f_new = f_raw − plane）----
            double[,] zAdjusted = new double[3, cols];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < cols; col++)
                    zAdjusted[row, col] = z[row, col] - Plane(col, row);

            return zAdjusted;
        }

    }
}
