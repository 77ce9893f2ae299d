/*
 * Levels surface-plate readings into height maps and then searches for the tilt that gives the
 * narrowest flatness zone. The constructor copies split counts, pitches and the measuring method
 * from the user input, and it allocates the grid and diagonal arrays of all five result sets.
 * Next, ThreePointReferences or ThreePointReferencesByDisplacementValue fills ThreePointZero from
 * BaseDataX, BaseDataY and BaseDataD: the first treats readings as slopes to multiply by the pitch
 * and sum, and the second treats them as heights to shift line by line. MinimumZone reads that
 * filled ThreePointZero, derives the equal-diagonal and minimum-zone sets, sets the diagonal
 * crossing values, shifts the CenterZero copies, formats all five sets as text and transposes the
 * grids. MaxAndMin is the shared range scan and reads only the points the chosen method measures.
 * The static MarkMinMax prefixes the smallest and largest numeric cells of a text grid with @ and
 * *.
 */
using System;
using System.Linq;
using Talrovel.Common.Helpers;
using Talrovel.Measure.Flatness.Models;

namespace Talrovel.Measure.Flatness.Logics
{
    /// <summary>
    /// ロジック部
    /// </summary>
    public class Calculation
    {
        /// <summary>
        /// X・Y軸の最大分割数
        /// </summary>
        private const int MaxSplit = 50;

        /// <summary>
        /// X軸の分割数を取得・設定
        /// </summary>
        private int SplitX { get; set; }

        /// <summary>
        /// Y軸の分割数を取得・設定
        /// </summary>
        private int SplitY { get; set; }

        /// <summary>
        /// 対角線の分割数を取得・設定
        /// </summary>
        private int SplitD { get; set; }

        /// <summary>
        /// X軸のピッチを取得・設定
        /// </summary>
        private int PitchX { get; set; }

        /// <summary>
        /// Y軸のピッチを取得・設定
        /// </summary>
        private int PitchY { get; set; }

        /// <summary>
        /// 測定方法を取得・設定
        /// </summary>
        private MeasureMethod Method { get; set; }

        /// <summary>
        /// 計算ロジックのコンストラクタ
        /// </summary>
        /// <param name="userInput">入力値</param>
        /// <param name="resultsModel">計算結果モデル</param>
        public Calculation(UserInputModel userInput, out ResultsModel resultsModel)
        {
            ResultsModel results = new ResultsModel();

            // Split counts, pitches and method are fixed here for the life of the object, and
            // every later method sizes its loops from them. The scratch buffers in the calculation
            // methods are sized by MaxSplit, so SplitX, SplitY and SplitD must not exceed 50.
            this.SplitX = userInput.DirectionInfoX.Split;
            this.SplitY = userInput.DirectionInfoY.Split;
            this.SplitD = userInput.DirectionInfoD.Split;
            this.PitchX = userInput.DirectionInfoX.Pitch;
            this.PitchY = userInput.DirectionInfoY.Pitch;
            this.Method = userInput.MeasureMethod;

            // 各測定項目の座標値を格納する配列を生成
            // 3点基準
            results.ThreePointZero.DataXY = new double[SplitX + 1, SplitY + 1];
            // Grids are indexed [X, Y] with SplitX+1 by SplitY+1 points. Diagonal arrays always
            // have two rows: row 0 runs from grid corner (0,0) to (SplitX,SplitY) and row 1 from
            // (0,SplitY) to (SplitX,0), as the tilt formulas in MinimumZone treat them. The arrays
            // start at zero, and the reference methods rely on that because the first point of an
            // integrated line is never written. Diagonal arrays are allocated even for methods
            // without diagonals, so Convert can size its text arrays from them.
            results.ThreePointZero.DataD = new double[2, SplitD + 1];
            // 等対角(中心XY固定)
            results.EqualDiagonal.DataXY = new double[SplitX + 1, SplitY + 1];
            // EqualDiagonal and MinimumZone each have a CenterZero twin of the same shape.
            // MinimumZone fills each twin as a copy, and CenterZeroConversion may later shift the
            // twin so that its crossing value reads 0.
            results.EqualDiagonal_CenterZero.DataXY = new double[SplitX + 1, SplitY + 1];
            results.EqualDiagonal.DataD = new double[2, SplitD + 1];
            results.EqualDiagonal_CenterZero.DataD = new double[2, SplitD + 1];
            // 最小領域同心両円
            results.MinimumZone.DataXY = new double[SplitX + 1, SplitY + 1];
            results.MinimumZone.DataD = new double[2, SplitD + 1];
            results.MinimumZone_CenterZero.DataXY = new double[SplitX + 1, SplitY + 1];
            results.MinimumZone_CenterZero.DataD = new double[2, SplitD + 1];

            // The finished model leaves through the out parameter. The constructor does not set
            // BaseDataX, BaseDataY or BaseDataD; the reference methods read those from the model
            // they are given.
            resultsModel = results;
        }


        /// <summary>
        /// Turns slope readings into heights. Each reading is multiplied by its pitch to give the
        /// rise over one span, and the rises are summed along every measured line starting from 0.
        /// Straight-line tilts are then removed so that grid points (0,0), (0,SplitY) and
        /// (SplitX,0) sit at 0 for every method. The method writes the ThreePointZero grid, its
        /// diagonals and centre values where the method has them, and TallestDifference, and it
        /// returns the same model. Example: a reading of 0.01 with a pitch of 100 adds 1 to the
        /// height.
        /// </summary>
        public ResultsModel ThreePointReferences(ResultsModel resultsModel)
        {
            // Each input row holds one reading per span, so reading n-1 carries the line from
            // point n-1 to point n. For Lattice, dataX has one row per grid row and dataY rows 0
            // and 1 are the left and right columns. The diagonal methods use row 0 and row BaseY_N
            // for the two edges, and row 1 for the centre lines.
            double[,] dataX = resultsModel.BaseDataX;
            double[,] dataY = resultsModel.BaseDataY;
            double[,] dataD = resultsModel.BaseDataD;

            // 検査範囲の両端が一直線上になるように補正し、両端の高さを0とした場合の計算結果を記憶
            double holding, holding_2;
            // Scratch buffer for one line, with index 0 holding the line's start height. It is
            // cleared before each use, and MaxSplit bounds its length.
            double[] arr = new double[MaxSplit + 1];

            double ave;
            int BaseY_N;
            double dKyori;

            // A method value not listed below leaves ThreePointZero at its allocated zeros, and
            // the range scan at the end then gives a TallestDifference of 0.
            switch (Method)
            {
                // 縦横格子
                case MeasureMethod.Lattice:
                    // 左右をY軸方向の値の補正値に設定
                    for (int nY = 1; nY <= SplitY; nY++)
                    {
                        // 左軸用補正
                        resultsModel.ThreePointZero.DataXY[0, nY] = dataY[0, nY - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, nY - 1];
                        // 右軸用補正
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] = dataY[1, nY - 1] * PitchY + resultsModel.ThreePointZero.DataXY[SplitX, nY - 1];
                    }

                    // 左右傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;

                    // holding is the left column's end height per span. Subtracting holding*nY
                    // brings the left column's last point to 0 and removes the same tilt from the
                    // right column. Example: SplitY=2, PitchY=100 and left readings 0.01 and 0.03
                    // give heights 0, 1 and 4; holding is 2, so the column becomes 0, -1 and 0.
                    for (int nY = 1; nY <= SplitY; nY++)
                    {
                        // 左軸の補正
                        resultsModel.ThreePointZero.DataXY[0, nY] -= holding * nY;
                        // 右軸の補正
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] -= holding * nY;
                    }

                    // Each grid row is integrated from its left-column height with dataX row nY.
                    // It is then tilted so that its last point lands on the right-column height.
                    // Only interior points are stored, so both column values stay as they are.
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        // arr配列初期化
                        Array.Clear(arr, 0, arr.Length);

                        // 左端程度補正方法
                        arr[0] = resultsModel.ThreePointZero.DataXY[0, nY];
                        for (int nX = 1; nX <= SplitX; nX++)
                        {
                            // Running sum: each span adds reading × PitchX to the previous point's
                            // height.
                            arr[nX] = dataX[nY, nX - 1] * PitchX + arr[nX - 1];
                        }

                        // 上下両端の程度の両端高さ差で求めた傾斜値で補正を行う
                        holding = (arr[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, nY]) / SplitX;

                        // holding spreads the gap between the integrated end and the right column
                        // evenly along the row. Point nX loses holding*nX, so the row's end meets
                        // the right column exactly. Example: arr = 0, 2, 6 with a right height of
                        // 2 and SplitX=2 gives holding=2, so the middle point becomes 0.
                        for (int nX = 1; nX < SplitX; nX++)
                        {
                            resultsModel.ThreePointZero.DataXY[nX, nY] = arr[nX] - holding * nX;
                        }
                    }
                    break;


                // 対角線
                case MeasureMethod.Diagonal:
                case MeasureMethod.LatticeAndDiagonal:
                    // Both diagonal methods need diagonal readings. Without them the method throws
                    // before any ThreePointZero value is written.
                    if (dataD == null)
                    {
                        throw new InvalidOperationException("対角線測定値がnull値です。");
                    }

                    // BaseY_N picks the row of dataX and dataY that holds the far edge. It is row
                    // 1 for Diagonal and row 2 for LatticeAndDiagonal, because LatticeAndDiagonal
                    // keeps row 1 for the centre lines read further down.
                    BaseY_N = (Method == MeasureMethod.Diagonal) ? 1 : 2;

                    // Left and right columns are integrated from 0 using dataY row 0 and dataY row
                    // BaseY_N.
                    for (int nY = 1; nY <= SplitY; nY++)
                    {
                        // 左軸用補正
                        // 左側の程度
                        resultsModel.ThreePointZero.DataXY[0, nY] = dataY[0, nY - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, nY - 1];

                        // 右軸用補正
                        // 右側の程度
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] = dataY[BaseY_N, nY - 1] * PitchY + resultsModel.ThreePointZero.DataXY[SplitX, nY - 1];
                    }

                    // 左右傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;
                    // Unlike the lattice case, each column is levelled by its own end value, so
                    // both columns end at 0 at top and bottom.
                    holding_2 = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitY;

                    for (int nY = 1; nY <= SplitY; nY++)
                    {
                        // 左軸の補正
                        resultsModel.ThreePointZero.DataXY[0, nY] -= holding * nY;

                        // 右軸の補正
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] -= holding_2 * nY;
                    }

                    // 上下方向補正値
                    for (int nX = 1; nX <= SplitX; nX++)
                    {
                        // 上軸用補正
                        // 上側の程度
                        resultsModel.ThreePointZero.DataXY[nX, 0] = dataX[0, nX - 1] * PitchX + resultsModel.ThreePointZero.DataXY[nX - 1, 0];

                        // 下軸用補正
                        // 下側の程度
                        resultsModel.ThreePointZero.DataXY[nX, SplitY] = dataX[BaseY_N, nX - 1] * PitchX + resultsModel.ThreePointZero.DataXY[nX - 1, SplitY];
                    }

                    // 上下傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX;
                    // The bottom-row integration above overwrote corner (SplitX,SplitY), so
                    // holding_2 levels the bottom row by its own end. Both rows started from
                    // corners that were already 0, so after this loop all four corners are 0 and
                    // every edge starts and ends at 0.
                    holding_2 = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitX;

                    for (int nX = 1; nX <= SplitX; nX++)
                    {
                        // 上軸の補正
                        resultsModel.ThreePointZero.DataXY[nX, 0] -= holding * nX;

                        // 下軸の補正
                        resultsModel.ThreePointZero.DataXY[nX, SplitY] -= holding_2 * nX;
                    }

                    // 対角線方向補正値
                    dKyori = Math.Sqrt(Math.Pow(SplitX * PitchX, 2) + Math.Pow(SplitY * PitchY, 2)) / SplitD;

                    // 対角線程度の補正(対角線の短距離が一直線上になるように)
                    for (int nD = 1; nD <= SplitD; nD++)
                    {
                        // Both diagonals are integrated from 0 with dKyori, which is the span
                        // length along a diagonal: the plate's diagonal length divided by SplitD.
                        // Example: SplitX=4, SplitY=3 and both pitches 100 give sqrt(400² + 300²)
                        // = 500, so SplitD=5 gives dKyori = 100.
                        resultsModel.ThreePointZero.DataD[0, nD] = dataD[0, nD - 1] * dKyori + resultsModel.ThreePointZero.DataD[0, nD - 1];
                        resultsModel.ThreePointZero.DataD[1, nD] = dataD[1, nD - 1] * dKyori + resultsModel.ThreePointZero.DataD[1, nD - 1];
                    }

                    // 対角線程度の補正位の傾き打ち消し
                    holding = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitD;
                    // Each diagonal is levelled by its own end, so both run from 0 to 0 like the
                    // edges.
                    holding_2 = resultsModel.ThreePointZero.DataD[1, SplitD] / SplitD;

                    for (int nD = 1; nD <= SplitD; nD++)
                    {
                        resultsModel.ThreePointZero.DataD[0, nD] -= holding * nD;
                        resultsModel.ThreePointZero.DataD[1, nD] -= holding_2 * nD;
                    }

                    // 対角線中央を4等分し中まで一直線上になるように補正
                    if (SplitD % 2 == 0)
                    {
                        // For an even SplitD, both diagonals have a point at index SplitD/2, which
                        // is the crossing. holding tilts diagonal 0 so that its middle matches
                        // diagonal 1's middle. Example: SplitD=4, D0[2]=3 and D1[2]=1 give
                        // holding=1, so D0[2] becomes 1 and D0[4] becomes -4.
                        ave = resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)SplitD / 2)];
                        holding = (resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)SplitD / 2)] - ave) / (SplitD / 2);
                    }
                    else
                    {
                        // For an odd SplitD, no point lies on the crossing. The two middle points
                        // of each diagonal are averaged, and the gap is divided by SplitD/2 as a
                        // fraction. Example: SplitD=5 uses indices 2 and 3 and divides by 2.5.
                        ave = (resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)SplitD / 2)] + resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)SplitD / 2) + 1]) / 2;
                        holding = ((resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)SplitD / 2)] + resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)SplitD / 2) + 1]) / 2 - ave) / ((double)SplitD / 2);
                    }
                    // Only diagonal 0 is tilted, so its far end moves off 0 while diagonal 1 keeps
                    // both ends at 0.
                    for (int nD = 1; nD <= SplitD; nD++)
                    {
                        resultsModel.ThreePointZero.DataD[0, nD] -= holding * nD;
                    }

                    // 交点の値の算出
                    resultsModel.ThreePointZero.DataXY[SplitX, SplitY] = resultsModel.ThreePointZero.DataD[0, SplitD];

                    // Y軸補正を交点のデータに加久（交点のデータからは±しない）
                    holding = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitY;
                    // Diagonal 0 ends at corner (SplitX,SplitY), so that corner takes the
                    // diagonal's end height (line above). The right column and the bottom row then
                    // get a linear ramp up to that height on their interior points. Corners
                    // (SplitX,0) and (0,SplitY) stay at 0.
                    holding_2 = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitX;

                    for (int nY = 1; nY < SplitY; nY++)
                    {
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] += holding * nY;
                    }
                    for (int nX = 1; nX < SplitX; nX++)
                    {
                        resultsModel.ThreePointZero.DataXY[nX, SplitY] += holding_2 * nX;
                    }

                    // 縦横交差を追加した場合
                    if (Method == MeasureMethod.LatticeAndDiagonal)
                    {
                        // 縦方向補正
                        // arr配列初期化
                        Array.Clear(arr, 0, arr.Length);

                        // The centre column sits at X index SplitX/2. Integer division makes this
                        // the lower of the two middle indices when SplitX is odd. The column is
                        // integrated from the top-row height at that index using dataY row 1.
                        arr[0] = resultsModel.ThreePointZero.DataXY[SplitX / 2, 0];
                        for (int nY = 1; nY <= SplitY; nY++)
                        {
                            arr[nY] = dataY[1, nY - 1] * PitchY + arr[nY - 1];
                        }

                        // The centre column is tilted so that it ends on the bottom-row height at
                        // the same X index.
                        holding = (arr[SplitY] - resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY]) / SplitY;
                        for (int nY = 1; nY < SplitY; nY++)
                        {
                            // The comparison is made in floating point, so it matches only when
                            // SplitY is even. The crossing height then goes to CenterY, and the
                            // grid cell at the crossing is not written here. With an odd SplitY,
                            // every interior point goes to the grid.
                            if (nY == (double)SplitY / 2)
                            {
                                // 中央のみ中心位置の値を記録
                                resultsModel.ThreePointZero.CenterY = arr[nY] - holding * nY;
                            }
                            else
                            {
                                resultsModel.ThreePointZero.DataXY[SplitX / 2, nY] = arr[nY] - holding * nY;
                            }
                        }

                        // 横方向補正
                        // arr配列初期化
                        Array.Clear(arr, 0, arr.Length);

                        // The centre row sits at Y index SplitY/2. It is integrated from the
                        // left-column height with dataX row 1.
                        arr[0] = resultsModel.ThreePointZero.DataXY[0, SplitY / 2];
                        for (int nX = 1; nX <= SplitX; nX++)
                        {
                            arr[nX] = dataX[1, nX - 1] * PitchX + arr[nX - 1];
                        }

                        // The centre row is tilted so that it ends on the right-column height at
                        // the same row.
                        holding = (arr[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY / 2]) / SplitX;
                        for (int nX = 1; nX < SplitX; nX++)
                        {
                            // This uses the same floating-point test as the centre column, so only
                            // an even SplitX puts the crossing value into CenterX instead of the
                            // grid.
                            if (nX == (double)SplitX / 2)
                            {
                                // 中央のみ中心位置の値を記録
                                resultsModel.ThreePointZero.CenterX = arr[nX] - holding * nX;
                            }
                            else
                            {
                                resultsModel.ThreePointZero.DataXY[nX, SplitY / 2] = arr[nX] - holding * nX;
                            }
                        }
                    }


                    break;


                // 3点指示測定
                case MeasureMethod.ThreePointing:
                    // 上側をX軸方向の値の補正値に設定
                    for (int nY = 1; nY <= SplitY; nY++)
                    {
                        // 上軸用補正
                        resultsModel.ThreePointZero.DataXY[0, nY] = dataY[0, nY - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, nY - 1];
                    }

                    // 上下傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;

                    // Only the left column is measured along Y. It was integrated with dataY row 0
                    // above and is levelled here so that both of its ends are 0.
                    for (int nY = 1; nY <= SplitY; nY++)
                    {
                        // 上軸の補正
                        resultsModel.ThreePointZero.DataXY[0, nY] -= holding * nY;
                    }

                    // 左端から各行の程度を積算
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        // Every row is integrated from its left-column height with dataX row nY,
                        // and every point including the far end is written.
                        for (int nX = 1; nX <= SplitX; nX++)
                        {
                            resultsModel.ThreePointZero.DataXY[nX, nY] = dataX[nY, nX - 1] * PitchX + resultsModel.ThreePointZero.DataXY[nX - 1, nY];
                        }
                    }

                    // 左右傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX;

                    // holding is the top-right corner's height per column. Removing holding*nX
                    // from every point brings (SplitX,0) to 0, while the left column at nX=0 keeps
                    // its values.
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        for (int nX = 0; nX <= SplitX; nX++)
                        {
                            resultsModel.ThreePointZero.DataXY[nX, nY] -= holding * nX;
                        }
                    }
                    break;
            }

            // データに対して大から小に抽出
            MaxMin maxMin = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD, null, null);

            // 最大値と最小値の差を求める(平面度計算)
            resultsModel.ThreePointZero.TallestDifference = maxMin.Max - maxMin.Min;

            // The model is changed in place and returned. TallestDifference above is the range
            // over ThreePointZero with the centre values left out, since both centre arguments
            // were null.
            return resultsModel;
        }

        /// <summary>
        /// Applies the same levelling as ThreePointReferences to readings that are already heights.
        /// Instead of integrating, each line is shifted by its first reading, so every input row
        /// has SplitX+1 or SplitY+1 entries rather than one per span. The same three grid points
        /// end at 0, and TallestDifference is set in the same way.
        /// </summary>
        public ResultsModel ThreePointReferencesByDisplacementValue(ResultsModel resultsModel)
        {
            double[,] dataXm = resultsModel.BaseDataX; // X方向のデータ
            double[,] dataYm = resultsModel.BaseDataY;   // Y方向のデータ
            double[,] dataDm = resultsModel.BaseDataD;  // 対角線の値配列
            // Scratch buffer for one shifted line. Only indices 1 up to the split count are read,
            // and each is written before it is read, so the buffer needs no clearing between
            // lines.
            double[] cArrayDNx = new double[MaxSplit + 1];
            double holding, holding_2;
            int BaseY_N;

            double ave;

            switch (Method)
            {
                case MeasureMethod.Lattice:
                    // 左右をY軸方向の値の補正値に設定
                    holding = dataYm[0, 0];
                    holding_2 = dataYm[1, 0];

                    // Each column is shifted by its own first reading, so both start at 0.
                    // Example: left readings 3, 5 and 9 become 0, 2 and 6.
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        // 左軸用
                        resultsModel.ThreePointZero.DataXY[0, nY] = dataYm[0, nY] - holding;

                        // 右軸用
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] = dataYm[1, nY] - holding_2;
                    }

                    // 左右傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;

                    // Both columns lose the left column's tilt. Starting at nY=0 changes nothing
                    // at that point, because holding*0 is 0.
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        // 左軸の補正
                        resultsModel.ThreePointZero.DataXY[0, nY] -= holding * nY;
                        // 右軸の補正
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] -= holding * nY;
                    }

                    // 配列未記録要素に初期値を入れる
                    // 左端幅方向補正
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        // arr配列初期化
                        Array.Clear(cArrayDNx, 0, cArrayDNx.Length);

                        // 左端程度補正方法
                        holding = dataXm[nY, 0];
                        // Row nY is shifted so that its first point equals the left-column height:
                        // each reading loses its first reading minus that height. Example:
                        // readings 5, 6 and 8 with a left height of 1 become 1, 2 and 4.
                        for (int nX = 1; nX <= SplitX; nX++)
                        {
                            cArrayDNx[nX] = dataXm[nY, nX] - (holding - resultsModel.ThreePointZero.DataXY[0, nY]);
                        }

                        // 左右両端の程度の両端高さ差で求めた傾斜値で補正を行う
                        holding = (cArrayDNx[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, nY]) / SplitX;

                        // Interior points are then tilted onto the right-column height, as in the
                        // slope version. Continuing the example with a right height of 2 and
                        // SplitX=2, holding is 1 and the middle point becomes 1.
                        for (int nX = 1; nX < SplitX; nX++)
                        {
                            resultsModel.ThreePointZero.DataXY[nX, nY] = cArrayDNx[nX] - holding * nX;
                        }
                    }
                    break;


                case MeasureMethod.Diagonal:
                case MeasureMethod.LatticeAndDiagonal:
                    // Diagonal readings are required here as well, and the exception comes before
                    // any value is written.
                    if (dataDm == null)
                    {
                        throw new InvalidOperationException("対角線測定値がnull値です。");
                    }

                    // The same row choice as the slope version applies: row 1 for Diagonal and row
                    // 2 for LatticeAndDiagonal.
                    BaseY_N = (Method == MeasureMethod.Diagonal) ? 1 : 2;

                    // 左右をX軸方向の値の補正値に設定
                    holding = dataYm[0, 0];
                    holding_2 = dataYm[BaseY_N, 0];

                    // Left and right columns start at 0 after their first readings are subtracted.
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        // 左軸用
                        resultsModel.ThreePointZero.DataXY[0, nY] = dataYm[0, nY] - holding;

                        // 右軸用
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] = dataYm[BaseY_N, nY] - holding_2;
                    }

                    // 左右傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;
                    // Each column is levelled by its own end height, so the top and bottom points
                    // of both columns are 0.
                    holding_2 = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitY;

                    for (int nY = 1; nY <= SplitY; nY++)
                    {
                        // 左軸の補正
                        resultsModel.ThreePointZero.DataXY[0, nY] -= holding * nY;
                        // 右軸の補正
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] -= holding_2 * nY;
                    }

                    // 上下方向補正値
                    holding = dataXm[0, 0];
                    holding_2 = dataXm[BaseY_N, 0];

                    // Top and bottom rows are shifted by their own first readings. Their first
                    // points are not stored, which keeps the left-column corners. Their last
                    // points overwrite the right-column corners, and the levelling below sets
                    // those corners back to 0.
                    for (int nX = 1; nX <= SplitX; nX++)
                    {
                        // 上軸用補正
                        resultsModel.ThreePointZero.DataXY[nX, 0] = dataXm[0, nX] - holding;
                        // 下軸用補正
                        resultsModel.ThreePointZero.DataXY[nX, SplitY] = dataXm[BaseY_N, nX] - holding_2;
                    }

                    // 上下傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX;
                    // Each row is levelled by its own end, which leaves all four corners at 0.
                    holding_2 = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitX;

                    for (int nX = 1; nX <= SplitX; nX++)
                    {
                        // 上軸の補正
                        resultsModel.ThreePointZero.DataXY[nX, 0] -= holding * nX;
                        // 下軸の補正
                        resultsModel.ThreePointZero.DataXY[nX, SplitY] -= holding_2 * nX;
                    }

                    // 対角線方向補正値
                    holding = dataDm[0, 0];
                    holding_2 = dataDm[1, 0];

                    // Both diagonals are shifted by their first readings and then levelled by
                    // their ends, as in the slope version.
                    for (int nD = 0; nD <= SplitD; nD++)
                    {
                        resultsModel.ThreePointZero.DataD[0, nD] = dataDm[0, nD] - holding;
                        resultsModel.ThreePointZero.DataD[1, nD] = dataDm[1, nD] - holding_2;
                    }

                    // 対角線程度の補正位の傾き打ち消し
                    holding = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitD;
                    holding_2 = resultsModel.ThreePointZero.DataD[1, SplitD] / SplitD;

                    for (int nD = 1; nD <= SplitD; nD++)
                    {
                        resultsModel.ThreePointZero.DataD[0, nD] -= holding * nD;
                        resultsModel.ThreePointZero.DataD[1, nD] -= holding_2 * nD;
                    }

                    // 対角線中央を4等分し中まで一直線上になるように補正
                    if (SplitD % 2 == 0)
                    {
                        // For an even SplitD, diagonal 0 is tilted so that its middle point
                        // matches diagonal 1's middle point at the crossing.
                        ave = resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)SplitD / 2)];
                        holding = (resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)SplitD / 2)] - ave) / (SplitD / 2);
                    }
                    else
                    {
                        // For an odd SplitD, no point lies at the crossing, so the two middle
                        // points of each diagonal are averaged before the gap is taken.
                        ave = (resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)SplitD / 2)] + resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)SplitD / 2) + 1]) / 2;
                        holding = ((resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)SplitD / 2)] + resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)SplitD / 2) + 1]) / 2 - ave) / ((double)SplitD / 2);
                    }
                    // The loop starts at nD=0, where holding*0 keeps the start at 0.
                    for (int nD = 0; nD <= SplitD; nD++)
                    {
                        resultsModel.ThreePointZero.DataD[0, nD] -= holding * nD;
                    }

                    // 交点の値の算出
                    resultsModel.ThreePointZero.DataXY[SplitX, SplitY] = resultsModel.ThreePointZero.DataD[0, SplitD];

                    // Corner (SplitX,SplitY) takes diagonal 0's end height (line above). The right
                    // column and the bottom row then get linear ramps up to it on their interior
                    // points.
                    holding = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitY;
                    holding_2 = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitX;

                    for (int nY = 1; nY < SplitY; nY++)
                    {
                        resultsModel.ThreePointZero.DataXY[SplitX, nY] += holding * nY;
                    }
                    for (int nX = 1; nX < SplitX; nX++)
                    {
                        resultsModel.ThreePointZero.DataXY[nX, SplitY] += holding_2 * nX;
                    }

                    // 縦横交差を追加した場合
                    if (Method == MeasureMethod.LatticeAndDiagonal)
                    {
                        // Centre column at X index SplitX/2: dataY row 1 is shifted so that it
                        // starts at the top-row height there, and is then tilted so that it ends
                        // on the bottom-row height.
                        holding = dataYm[1, 0];

                        for (int nY = 1; nY <= SplitY; nY++)
                        {
                            cArrayDNx[nY] = dataYm[1, nY] - (holding - resultsModel.ThreePointZero.DataXY[SplitX / 2, 0]);
                        }

                        holding = (cArrayDNx[SplitY] - resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY]) / SplitY;

                        for (int nY = 1; nY < SplitY; nY++)
                        {
                            // This test uses integer division, so an odd SplitY also has a point
                            // routed to CenterY. Example: SplitY=5 sends index 2 to CenterY
                            // instead of the grid.
                            if (nY == SplitY / 2)
                            {
                                resultsModel.ThreePointZero.CenterY = cArrayDNx[nY] - holding * nY;
                            }
                            else
                            {
                                resultsModel.ThreePointZero.DataXY[SplitX / 2, nY] = cArrayDNx[nY] - holding * nY;
                            }
                        }

                        // Centre row at Y index SplitY/2: dataX row 1 is shifted so that it starts
                        // at the left-column height, and is then tilted so that it ends on the
                        // right-column height.
                        holding = dataXm[1, 0];

                        for (int nX = 1; nX <= SplitX; nX++)
                        {
                            cArrayDNx[nX] = dataXm[1, nX] - (holding - resultsModel.ThreePointZero.DataXY[0, SplitY / 2]);
                        }

                        holding = (cArrayDNx[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY / 2]) / SplitX;

                        for (int nX = 1; nX < SplitX; nX++)
                        {
                            // The point at index SplitX/2 goes to CenterX instead of the grid,
                            // using the same integer test as the centre column.
                            if (nX == SplitX / 2)
                            {
                                resultsModel.ThreePointZero.CenterX = cArrayDNx[nX] - holding * nX;
                            }
                            else
                            {
                                resultsModel.ThreePointZero.DataXY[nX, SplitY / 2] = cArrayDNx[nX] - holding * nX;
                            }
                        }
                    }

                    break;


                case MeasureMethod.ThreePointing:
                    // 上側をX軸方向の値の補正値に設定
                    holding = dataYm[0, 0];

                    // Only the left column is measured along Y, and it is shifted so that it
                    // starts at 0.
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        resultsModel.ThreePointZero.DataXY[0, nY] = dataYm[0, nY] - holding;
                    }

                    // 上下傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;

                    // The left column is then levelled so that its last point is 0 as well.
                    for (int nY = 1; nY <= SplitY; nY++)
                    {
                        resultsModel.ThreePointZero.DataXY[0, nY] -= holding * nY;
                    }

                    // 左端幅方向補正
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        // 左端程度補正方法
                        holding = dataXm[nY, 0];
                        // Every row is shifted so that its first point equals the left-column
                        // height at that row.
                        for (int nX = 1; nX <= SplitX; nX++)
                        {
                            resultsModel.ThreePointZero.DataXY[nX, nY] = dataXm[nY, nX] - (holding - resultsModel.ThreePointZero.DataXY[0, nY]);
                        }
                    }

                    // 左右傾斜方向補正値
                    holding = resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX;

                    // Tilting by holding*nX from column 1 onward brings (SplitX,0) to 0. Column 0
                    // would lose nothing anyway.
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        for (int nX = 1; nX <= SplitX; nX++)
                        {
                            resultsModel.ThreePointZero.DataXY[nX, nY] -= holding * nX;
                        }
                    }

                    break;
            }

            // 最大値と最小値取得
            MaxMin maxMin = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD, null, null);

            // The spread of the levelled map is taken without the centre values, as in the slope
            // version.
            resultsModel.ThreePointZero.TallestDifference = maxMin.Max - maxMin.Min;

            return resultsModel;
        }


        /// <summary>
        /// 最小領域同心両円
        /// </summary>
        /// <param name="resultsModel">3点基準の計算結果を持つ計算結果モデル</param>
        /// <param name="restoreX">X方向の手動設定値（空の場合は自動計算）</param>
        /// <param name="restoreY">Y方向の手動設定値（空の場合は自動計算）</param>
        /// <returns>計算結果モデル</returns>
        public ResultsModel MinimumZone(ResultsModel resultsModel, string restoreX, string restoreY)
        {
            // Needs ThreePointZero filled by one of the reference methods. If both restore strings
            // are non-empty, the stated tilts are applied directly to MinimumZone. Otherwise an
            // iterative search tilts the equal-diagonal map until no tilt narrows the zone
            // further. Both paths then copy to MinimumZone_CenterZero, compute Flatness, set the
            // crossing values, shift the copies, build the text and transpose the grids.
            int nX, nY, nD, nD2, nDiv;
            // Trial arrays for the search are sized by MaxSplit, not by the current splits. Only
            // the points the current method measures are written and read.
            double[,] pDataZ = new double[MaxSplit + 1, MaxSplit + 1];
            double[,] pDDDdZ = new double[2, MaxSplit + 1];
            // Touching points are stored from index 1 upward, because the counter is incremented
            // before each store, so index 0 is not used.
            int[] iPNZ = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];  // はみ出し点の種類（±1：縦横、±2：対角線）
            int[] iPXZ = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];  // はみ出し点のX位置（対角線の場合は対角線の番号）
            int[] iPYZ = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];  // はみ出し点のY位置（対角線の場合は分割位置）
            int iPCount;
            bool bRotated;
            // bFlagEnd ends the pass loop and bRestart ends the current attempt. bRestarted
            // switches the step rule for the rest of the call once a restart has happened.
            bool bFlagEnd = false;
            bool bRestarted = false;
            bool bRestart = false;
            // Counts passes of the search loop across restarts. It is not reset, so the pass-5001
            // restart test can fire at most once, and it drives the 400, 1000, 4000 and 5000
            // thresholds below.
            int itaUzo = 0;
            // orta and orta_2 first hold the equal-diagonal tilt per span, and later the upper and
            // lower band limits of each pass.
            double orta, orta_2;
            // For a pair of touching points, hokanXd and hokanYd are the grid position of the
            // first point and hokanX and hokanY that of the second. hoseiX and hoseiY hold the
            // tilt direction, and rotateX and rotateY hold the tilt found so far as the extra
            // height reached at column SplitX and row SplitY.
            double hokanX = 0, hokanY = 0;
            double hokanXd = 0;
            double hokanYd = 0;
            double hoseiX = 0, hoseiY = 0;
            double rotateX = 0, rotateY = 0;
            double centerXd = 0, centerYd = 0;

            double an_x, an_y, temp;
            // ddd and ddd_2 hold zone widths sampled during passes 1000 and 5000, which the
            // restart test compares.
            double ddd = 0, ddd_2 = 0;
            int wanPtoT;

            int midW;

            MaxMin maxMin;

            // マニュアル収置
            if (restoreX != string.Empty && restoreY != string.Empty)
            {
                // Appending zeros after a fractional part leaves the parsed value unchanged.
                // Strings containing E or D, or with no decimal point, are parsed as they are, so
                // the zeros never extend an exponent or an integer. double.Parse throws a
                // FormatException for text that is not a number.
                if (restoreX.Contains('.') && !restoreX.Contains('E') && !restoreX.Contains('D'))
                {
                    an_x = double.Parse(restoreX + "0000000000");
                }
                else
                {
                    an_x = double.Parse(restoreX);
                }

                if (restoreY.Contains('.') && !restoreY.Contains('E') && !restoreY.Contains('D'))
                {
                    an_y = double.Parse(restoreY + "0000000000");
                }
                else
                {
                    an_y = double.Parse(restoreY);
                }

                // Manual tilt: the added plane rises by an_x from column 0 to column SplitX and by
                // an_y from row 0 to row SplitY.
                switch (Method)
                {
                    // 縦横格子・3点指示
                    case MeasureMethod.Lattice:
                    case MeasureMethod.ThreePointing:
                        for (nY = 0; nY <= SplitY; nY++)
                        {
                            for (nX = 0; nX <= SplitX; nX++)
                            {
                                // Example: an_x=2, an_y=1, SplitX=4 and SplitY=2 add 0.5 at (1,0),
                                // 1.5 at (2,1) and 3 at (4,2).
                                resultsModel.MinimumZone.DataXY[nX, nY] = resultsModel.ThreePointZero.DataXY[nX, nY] + (nX * an_x / SplitX) + (nY * an_y / SplitY);
                            }
                        }

                        break;



                    // 対角線・対角線＋縦横格子
                    case MeasureMethod.Diagonal:
                    case MeasureMethod.LatticeAndDiagonal:
                        // 縦方向補正
                        for (nX = 0; nX <= SplitX; nX++)
                        {
                            // The diagonal methods tilt only their measured lines. Each value is
                            // the same plane evaluated at that point, so the bottom row carries
                            // the full an_y and the right column the full an_x.
                            resultsModel.MinimumZone.DataXY[nX, 0] = resultsModel.ThreePointZero.DataXY[nX, 0] + (nX * an_x / SplitX);
                            resultsModel.MinimumZone.DataXY[nX, SplitY] = resultsModel.ThreePointZero.DataXY[nX, SplitY] + (nX * an_x / SplitX) + (an_y);
                        }

                        // 横方向補正
                        for (nY = 0; nY <= SplitY; nY++)
                        {
                            resultsModel.MinimumZone.DataXY[0, nY] = resultsModel.ThreePointZero.DataXY[0, nY] + (nY * an_y / SplitY);
                            resultsModel.MinimumZone.DataXY[SplitX, nY] = resultsModel.ThreePointZero.DataXY[SplitX, nY] + (an_x) + (nY * an_y / SplitY);
                        }

                        // 対角線方向補正
                        for (nD = 0; nD <= SplitD; nD++)
                        {
                            // Diagonal 0 runs from (0,0) to (SplitX,SplitY) and gains an_x+an_y
                            // over its length. Diagonal 1 runs from (0,SplitY), where the plane
                            // adds an_y, to (SplitX,0), where it adds an_x.
                            resultsModel.MinimumZone.DataD[0, nD] = resultsModel.ThreePointZero.DataD[0, nD] + (nD * (an_x + an_y) / SplitD);
                            resultsModel.MinimumZone.DataD[1, nD] = resultsModel.ThreePointZero.DataD[1, nD] + (nD * an_x / SplitD) + ((SplitD - nD) * an_y / SplitD);
                        }

                        // 縦横交差を追加した場合
                        if (Method == MeasureMethod.LatticeAndDiagonal)
                        {
                            for (nX = 0; nX <= SplitX; nX++)
                            {
                                if (nX != SplitX / 2)
                                {
                                    // The centre row gets half of an_y and the centre column half
                                    // of an_x, which is the plane's value at the middle row and
                                    // column when the split counts are even. The crossing cell
                                    // itself is skipped.
                                    resultsModel.MinimumZone.DataXY[nX, SplitY / 2] = resultsModel.ThreePointZero.DataXY[nX, SplitY / 2] + (nX * an_x / SplitX) + (an_y / 2);
                                }
                            }

                            for (nY = 0; nY <= SplitY; nY++)
                            {
                                if (nY != SplitY / 2)
                                {
                                    resultsModel.MinimumZone.DataXY[SplitX / 2, nY] = resultsModel.ThreePointZero.DataXY[SplitX / 2, nY] + (an_x / 2) + (nY * an_y / SplitY);
                                }
                            }
                            // Both crossing values take the plane's value at the plate centre,
                            // half of an_x plus half of an_y. Nullable arithmetic keeps a null
                            // value null.
                            resultsModel.MinimumZone.CenterX = resultsModel.ThreePointZero.CenterX + (an_x + an_y) / 2;
                            resultsModel.MinimumZone.CenterY = resultsModel.ThreePointZero.CenterY + (an_x + an_y) / 2;
                        }

                        break;
                }
            }
            else
            {
                // マニュアル設置でない場合 自動
                do
                {
                    // 最小領域同心度計算
                    bFlagEnd = false;
                    bRestart = false;
                    // Equal-diagonal start: orta and orta_2 split the height of corner
                    // (SplitX,SplitY) between X and Y. Subtracting nX*orta + nY*orta_2 brings that
                    // corner to 0 and puts (SplitX,0) and (0,SplitY) at minus half of its height,
                    // so the ends of each diagonal are level. Example: a corner height of 4 with
                    // SplitX=SplitY=2 gives orta=orta_2=1, so (2,0) and (0,2) become -2 and (2,2)
                    // becomes 0.
                    orta = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2 / SplitX;
                    orta_2 = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2 / SplitY;

                    // データに傾きを与えて計算用配列を初期化
                    for (nX = 0; nX <= SplitX; nX++)
                    {
                        for (nY = 0; nY <= SplitY; nY++)
                        {
                            // The same tilted value seeds EqualDiagonal, its CenterZero copy and
                            // MinimumZone. A restart rebuilds all three from ThreePointZero
                            // through this loop.
                            double dataSave = resultsModel.ThreePointZero.DataXY[nX, nY] - ((double)nX * orta) - ((double)nY * orta_2);
                            resultsModel.EqualDiagonal.DataXY[nX, nY] = dataSave;
                            resultsModel.EqualDiagonal_CenterZero.DataXY[nX, nY] = dataSave;
                            resultsModel.MinimumZone.DataXY[nX, nY] = dataSave;
                        }
                    }

                    if (Method == MeasureMethod.Diagonal || Method == MeasureMethod.LatticeAndDiagonal)
                    {
                        for (nD = 0; nD <= SplitD; nD++)
                        {
                            // Along diagonal 0 the removed tilt grows linearly to the full corner
                            // height. Along diagonal 1 it is constant at half that height, because
                            // the plane has that value at both ends of diagonal 1 and at every
                            // point between them.
                            an_x = resultsModel.ThreePointZero.DataD[0, nD] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitD * nD;
                            an_y = (resultsModel.ThreePointZero.DataD[1, nD] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2);

                            resultsModel.EqualDiagonal.DataD[0, nD] = an_x;
                            resultsModel.EqualDiagonal_CenterZero.DataD[0, nD] = an_x;
                            resultsModel.MinimumZone.DataD[0, nD] = an_x;

                            resultsModel.EqualDiagonal.DataD[1, nD] = an_y;
                            resultsModel.EqualDiagonal_CenterZero.DataD[1, nD] = an_y;
                            resultsModel.MinimumZone.DataD[1, nD] = an_y;
                        }

                        if (Method == MeasureMethod.LatticeAndDiagonal)
                        {
                            // The plane's value at the centre is half the corner height, and a
                            // null centre stays null.
                            double? centerX = resultsModel.ThreePointZero.CenterX - (resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2);
                            double? centerY = resultsModel.ThreePointZero.CenterY - (resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2);

                            resultsModel.EqualDiagonal.CenterX = centerX;
                            resultsModel.EqualDiagonal_CenterZero.CenterX = centerX;
                            resultsModel.MinimumZone.CenterX = centerX;

                            resultsModel.EqualDiagonal.CenterY = centerY;
                            resultsModel.EqualDiagonal_CenterZero.CenterY = centerY;
                            resultsModel.MinimumZone.CenterY = centerY;
                        }
                    }

                    // EqualDiagonal ranges are taken without the centre values, so its
                    // TallestDifference leaves the crossing readings out.
                    maxMin = MaxAndMin(resultsModel.EqualDiagonal.DataXY, resultsModel.EqualDiagonal.DataD, null, null);
                    resultsModel.EqualDiagonal.TallestDifference = maxMin.Max - maxMin.Min;
                    maxMin = MaxAndMin(resultsModel.EqualDiagonal_CenterZero.DataXY, resultsModel.EqualDiagonal_CenterZero.DataD, null, null);
                    resultsModel.EqualDiagonal_CenterZero.TallestDifference = maxMin.Max - maxMin.Min;

                    do
                    {
                        bRotated = false;
                        itaUzo++;

                        // Unlike the EqualDiagonal range, this scan includes the centre values.
                        maxMin = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);

                        // ZONEの上限、下限設定
                        orta = maxMin.Max - 0.004;
                        // Points within 0.004 of the current highest or lowest value count as
                        // touching the upper or lower boundary of the zone.
                        orta_2 = maxMin.Min + 0.004;

                        // はみ出しピックアップ
                        iPCount = 0;

                        switch (Method)
                        {
                            case MeasureMethod.Lattice:
                            case MeasureMethod.ThreePointing:
                                // For these methods every grid point is measured, so every point
                                // is checked against both bands.
                                for (nY = 0; nY <= SplitY; nY++)
                                {
                                    for (nX = 0; nX <= SplitX; nX++)
                                    {
                                        if (resultsModel.MinimumZone.DataXY[nX, nY] >= orta)
                                        {
                                            iPCount++;
                                            iPNZ[iPCount] = 1;
                                            iPXZ[iPCount] = nX;
                                            iPYZ[iPCount] = nY;
                                        }
                                        else if (resultsModel.MinimumZone.DataXY[nX, nY] <= orta_2)
                                        {
                                            iPCount++;
                                            iPNZ[iPCount] = -1;
                                            iPXZ[iPCount] = nX;
                                            iPYZ[iPCount] = nY;
                                        }
                                    }
                                }
                                break;

                            case MeasureMethod.Diagonal:
                            case MeasureMethod.LatticeAndDiagonal:
                                // Top and bottom rows are scanned in full. The columns below skip
                                // their end points, so each corner is listed only once.
                                for (nY = 0; nY <= 1; nY++)
                                {
                                    for (nX = 0; nX <= SplitX; nX++)
                                    {
                                        if (resultsModel.MinimumZone.DataXY[nX, nY * SplitY] >= orta)
                                        {
                                            iPCount++;
                                            iPNZ[iPCount] = 1;
                                            iPXZ[iPCount] = nX;
                                            iPYZ[iPCount] = nY * SplitY;
                                        }
                                        else if (resultsModel.MinimumZone.DataXY[nX, nY * SplitY] <= orta_2)
                                        {
                                            iPCount++;
                                            iPNZ[iPCount] = -1;
                                            iPXZ[iPCount] = nX;
                                            iPYZ[iPCount] = nY * SplitY;
                                        }
                                    }
                                }

                                for (nY = 0; nY <= 1; nY++)
                                {
                                    // nX walks the Y index of the left and right columns here.
                                    for (nX = 1; nX < SplitY; nX++)
                                    {
                                        if (resultsModel.MinimumZone.DataXY[nY * SplitX, nX] >= orta)
                                        {
                                            iPCount++;
                                            iPNZ[iPCount] = 1;
                                            iPXZ[iPCount] = nY * SplitX;
                                            iPYZ[iPCount] = nX;
                                        }
                                        else if (resultsModel.MinimumZone.DataXY[nY * SplitX, nX] <= orta_2)
                                        {
                                            iPCount++;
                                            iPNZ[iPCount] = -1;
                                            iPXZ[iPCount] = nY * SplitX;
                                            iPYZ[iPCount] = nX;
                                        }
                                    }
                                }

                                for (nY = 0; nY <= 1; nY++)
                                {
                                    // Diagonal ends coincide with grid corners, so only interior
                                    // diagonal points are checked.
                                    for (nX = 1; nX < SplitD; nX++)
                                    {
                                        if (!(nY == 1 && nX == SplitD / 2))
                                        {
                                            // 中央で重複しないようピックアップ
                                            if (resultsModel.MinimumZone.DataD[nY, nX] >= orta)
                                            {
                                                iPCount++;
                                                iPNZ[iPCount] = 2;
                                                iPXZ[iPCount] = nY;
                                                iPYZ[iPCount] = nX;
                                            }
                                            else if (resultsModel.MinimumZone.DataD[nY, nX] <= orta_2)
                                            {
                                                iPCount++;
                                                iPNZ[iPCount] = -2;
                                                iPXZ[iPCount] = nY;
                                                iPYZ[iPCount] = nX;
                                            }
                                        }
                                    }
                                }

                                if (Method == MeasureMethod.LatticeAndDiagonal)
                                {
                                    // The centre row and column skip the crossing index. The
                                    // crossing is represented by CenterX and CenterY, and each is
                                    // listed separately at the centre position; a null value fails
                                    // both comparisons and is not listed.
                                    for (nX = 1; nX < SplitX; nX++)
                                    {
                                        if (nX != SplitX / 2)
                                        {
                                            if (resultsModel.MinimumZone.DataXY[nX, SplitY / 2] >= orta)
                                            {
                                                iPCount++;
                                                iPNZ[iPCount] = 1;
                                                iPXZ[iPCount] = nX;
                                                iPYZ[iPCount] = SplitY / 2;
                                            }
                                            else if (resultsModel.MinimumZone.DataXY[nX, SplitY / 2] <= orta_2)
                                            {
                                                iPCount++;
                                                iPNZ[iPCount] = -1;
                                                iPXZ[iPCount] = nX;
                                                iPYZ[iPCount] = SplitY / 2;
                                            }
                                        }
                                    }

                                    for (nX = 1; nX < SplitY; nX++)
                                    {
                                        if (nX != SplitY / 2)
                                        {
                                            if (resultsModel.MinimumZone.DataXY[SplitX / 2, nX] >= orta)
                                            {
                                                iPCount++;
                                                iPNZ[iPCount] = 1;
                                                iPXZ[iPCount] = SplitX / 2;
                                                iPYZ[iPCount] = nX;
                                            }
                                            else if (resultsModel.MinimumZone.DataXY[SplitX / 2, nX] <= orta_2)
                                            {
                                                iPCount++;
                                                iPNZ[iPCount] = -1;
                                                iPXZ[iPCount] = SplitX / 2;
                                                iPYZ[iPCount] = nX;
                                            }
                                        }
                                    }

                                    // 横縦交差の値をピックアップ
                                    if (resultsModel.MinimumZone.CenterX >= orta)
                                    {
                                        iPCount++;
                                        iPNZ[iPCount] = 1;
                                        iPXZ[iPCount] = SplitX / 2;
                                        iPYZ[iPCount] = SplitY / 2;
                                    }
                                    else if (resultsModel.MinimumZone.CenterX <= orta_2)
                                    {
                                        iPCount++;
                                        iPNZ[iPCount] = -1;
                                        iPXZ[iPCount] = SplitX / 2;
                                        iPYZ[iPCount] = SplitY / 2;
                                    }

                                    if (resultsModel.MinimumZone.CenterY >= orta)
                                    {
                                        iPCount++;
                                        iPNZ[iPCount] = 1;
                                        iPXZ[iPCount] = SplitX / 2;
                                        iPYZ[iPCount] = SplitY / 2;
                                    }
                                    else if (resultsModel.MinimumZone.CenterY <= orta_2)
                                    {
                                        iPCount++;
                                        iPNZ[iPCount] = -1;
                                        iPXZ[iPCount] = SplitX / 2;
                                        iPYZ[iPCount] = SplitY / 2;
                                    }
                                }
                                break;
                        }

                        // temp holds the zone width that the search must beat.
                        temp = maxMin.Max - maxMin.Min;

                        // 計算されたキワ点x（px）がどの分割ピッチ上であるか逆算
                        for (nD = 1; nD < iPCount; nD++)
                        {
                            // Each pair of touching points is tried in list order, and the first
                            // pair that yields a tilt ends the pair search for this pass. Both
                            // points of a pair are turned into grid coordinates, which can be
                            // fractional for diagonal points.
                            if (iPNZ[nD] == 1 || iPNZ[nD] == -1)
                            {
                                // 2軸の場合
                                hokanXd = iPXZ[nD];
                                hokanYd = iPYZ[nD];
                            }
                            else if (iPNZ[nD] == 2 || iPNZ[nD] == -2)
                            {
                                // ３軸以上の場合は、計算してから配置。
                                if (iPXZ[nD] == 0)
                                {
                                    // Point i of diagonal 0 lies at (SplitX/SplitD*i,
                                    // SplitY/SplitD*i); diagonal 1 runs the other way in Y.
                                    // Example: with SplitX=4, SplitY=2 and SplitD=4, point 1 of
                                    // diagonal 0 is (1, 0.5) and point 1 of diagonal 1 is (1,
                                    // 1.5).
                                    hokanXd = (double)SplitX / SplitD * iPYZ[nD];
                                    hokanYd = (double)SplitY / SplitD * iPYZ[nD];
                                }
                                else if (iPXZ[nD] == 1)
                                {
                                    hokanXd = (double)SplitX / SplitD * iPYZ[nD];
                                    hokanYd = SplitY - ((double)SplitY / SplitD * iPYZ[nD]);
                                }
                            }

                            for (nD2 = nD + 1; nD2 <= iPCount; nD2++)
                            {
                                if (iPNZ[nD2] == 1 || iPNZ[nD2] == -1)
                                {
                                    // 2軸の場合
                                    hokanX = iPXZ[nD2];
                                    hokanY = iPYZ[nD2];
                                }
                                else if (iPNZ[nD2] == 2 || iPNZ[nD2] == -2)
                                {
                                    if (iPXZ[nD2] == 0)
                                    {
                                        hokanX = (double)SplitX / SplitD * iPYZ[nD2];
                                        hokanY = (double)SplitY / SplitD * iPYZ[nD2];
                                    }
                                    else if (iPXZ[nD2] == 1)
                                    {
                                        hokanX = (double)SplitX / SplitD * iPYZ[nD2];
                                        hokanY = SplitY - ((double)SplitY / SplitD * iPYZ[nD2]);
                                    }
                                }

                                // X、Y方向のピッチが同じでない場合の修正
                                hoseiX = (hokanX - hokanXd) * PitchX;
                                // With hoseiX above, this gives the offset from the first point to
                                // the second in pitch units. The offset is then scaled so that its
                                // larger component is 1 in size; the whole vector's sign can flip,
                                // which does not matter because both directions are tried below.
                                // Example: a step of 2 columns at PitchX=100 and -1 row at
                                // PitchY=50 gives 200 and -50, then 1 and -0.25.
                                hoseiY = (hokanY - hokanYd) * PitchY;
                                // A zero X difference gives the pure Y direction (0,1), which also
                                // covers two points at the same position.
                                if (hoseiX == 0) // X方向の差が0
                                {
                                    hoseiY = 1;
                                }
                                else if (hoseiY == 0) // Y方向の差が0
                                {
                                    hoseiX = 1;
                                }
                                else if (Math.Abs(hoseiX) == Math.Abs(hoseiY))
                                {
                                    // 差の絶対値は同じ
                                    if (hoseiX * hoseiY > 0) // xとyの符号が同じ場合
                                    {
                                        hoseiY = 1;
                                    }
                                    else
                                    {
                                        hoseiY = -1;
                                    }
                                    hoseiX = 1;
                                }
                                else if (Math.Abs(hoseiX) > Math.Abs(hoseiY))
                                {
                                    // Y軸のほうが小さい場合
                                    hoseiY /= hoseiX;
                                    hoseiX = 1;
                                }
                                else if (Math.Abs(hoseiX) < Math.Abs(hoseiY))
                                {
                                    // X軸のほうが小さい場合
                                    hoseiX /= hoseiY;
                                    hoseiY = 1;
                                }

                                // For two points on the same boundary, the direction is turned
                                // 90°. The tilt then runs across the line joining them and leaves
                                // their height difference unchanged. For points on opposite
                                // boundaries, it runs along that line and changes their
                                // difference.
                                if (iPNZ[nD] * iPNZ[nD2] > 0)
                                {
                                    // 同じ側での比較の場合座標軸を90°回転
                                    double swap = hoseiX;
                                    hoseiX = hoseiY;
                                    hoseiY = -swap;
                                }

                                // rotateY is spread over the full Y edge and rotateX over the full
                                // X edge. Multiplying by (SplitY*PitchY)/(SplitX*PitchX) turns the
                                // length-based direction into edge amounts, and the vector is then
                                // rescaled by the same rules as above. Example: an X edge of 400
                                // and a Y edge of 200 halve hoseiY.
                                hoseiY = hoseiY * SplitY * PitchY / (SplitX * PitchX);
                                if (hoseiX == 0) // X方向の差が0
                                {
                                    hoseiY = 1;
                                }
                                else if (hoseiY == 0) // Y方向の差が0
                                {
                                    hoseiX = 1;
                                }
                                else if (Math.Abs(hoseiX) == Math.Abs(hoseiY))
                                {
                                    // 差の絶対値は同じ
                                    if (hoseiX * hoseiY > 0) // xとyの符号が同じ場合
                                    {
                                        hoseiY = 1;
                                    }
                                    else
                                    {
                                        hoseiY = -1;
                                    }
                                    hoseiX = 1;
                                }
                                else if (Math.Abs(hoseiX) > Math.Abs(hoseiY))
                                {
                                    // Y軸のほうが小さい場合
                                    hoseiY /= hoseiX;
                                    hoseiX = 1;
                                }
                                else if (Math.Abs(hoseiX) < Math.Abs(hoseiY))
                                {
                                    // X軸のほうが小さい場合
                                    hoseiX /= hoseiY;
                                    hoseiY = 1;
                                }

                                // nDiv 0 adds the direction and nDiv 1 subtracts it. Each starts
                                // again from no tilt.
                                for (nDiv = 0; nDiv <= 1; nDiv++)
                                {
                                    // 正方向・逆方向の2パターンで回転を試す

                                    // 微調開始
                                    rotateX = 0;
                                    rotateY = 0;
                                    // oikomi is the step size. It is divided by 5 before each of
                                    // the 12 rounds, so steps go 2000, 400, 80 and so on down to
                                    // 10000/5^12 = 0.00004096.
                                    double oikomi = 10000;

                                    // 回転量を方向に応じて加減する
                                    double CalcCoefficient(double coefficient, double rotateRate, int direction)
                                    {
                                        // Direction 0 adds a step and any other value subtracts
                                        // one. The undo after each round passes nDiv - 1, which is
                                        // -1 or 0, so it steps back against the search direction.
                                        if (direction == 0)
                                        {
                                            coefficient += oikomi * rotateRate;
                                        }
                                        else
                                        {
                                            coefficient -= oikomi * rotateRate;
                                        }
                                        return coefficient;
                                    }

                                    // Each round starts from the tilt left by the previous round's
                                    // undo, so finer steps refine around the best coarser
                                    // position.
                                    for (midW = 1; midW <= 12; midW++)
                                    {
                                        // 追い込み量を1/5ずつ小さくして微調整を行う
                                        oikomi /= 5;

                                        // Within a round the same step is repeated while it keeps
                                        // narrowing the zone. The first step that does not is
                                        // undone after the loop.
                                        while (true)
                                        {
                                            // Both amounts move together in the fixed ratio
                                            // hoseiX:hoseiY, so the search stays on one line of
                                            // tilts.
                                            rotateX = CalcCoefficient(rotateX, hoseiX, nDiv);
                                            rotateY = CalcCoefficient(rotateY, hoseiY, nDiv);

                                            switch (Method)
                                            {
                                                case MeasureMethod.Lattice:
                                                case MeasureMethod.ThreePointing:
                                                    for (nY = 0; nY <= SplitY; nY++)
                                                    {
                                                        for (nX = 0; nX <= SplitX; nX++)
                                                        {
                                                            // Trial tilt of the whole grid: the extra height
                                                            // reaches rotateX at column SplitX and rotateY at
                                                            // row SplitY.
                                                            pDataZ[nX, nY] = resultsModel.MinimumZone.DataXY[nX, nY] + ((double)nX * rotateX / SplitX) + (nY * rotateY / SplitY);
                                                        }
                                                    }
                                                    break;

                                                case MeasureMethod.Diagonal:
                                                case MeasureMethod.LatticeAndDiagonal:
                                                    // 縦方向補正
                                                    for (nX = 0; nX <= SplitX; nX++)
                                                    {
                                                        // The diagonal methods tilt only their measured
                                                        // lines, using the same plane formulas as the manual
                                                        // path.
                                                        pDataZ[nX, 0] = resultsModel.MinimumZone.DataXY[nX, 0] + ((double)nX * rotateX / SplitX);
                                                        pDataZ[nX, SplitY] = resultsModel.MinimumZone.DataXY[nX, SplitY] + ((double)nX * rotateX / SplitX) + rotateY;
                                                    }

                                                    // 横方向補正
                                                    for (nY = 0; nY <= SplitY; nY++)
                                                    {
                                                        pDataZ[0, nY] = resultsModel.MinimumZone.DataXY[0, nY] + (nY * rotateY / SplitY);
                                                        pDataZ[SplitX, nY] = resultsModel.MinimumZone.DataXY[SplitX, nY] + rotateX + (nY * rotateY / SplitY);
                                                    }

                                                    // 対角線方向補正
                                                    for (int nDd = 0; nDd <= SplitD; nDd++)
                                                    {
                                                        pDDDdZ[0, nDd] = resultsModel.MinimumZone.DataD[0, nDd] + (nDd * (rotateX + rotateY) / SplitD);
                                                        pDDDdZ[1, nDd] = resultsModel.MinimumZone.DataD[1, nDd] + (nDd * rotateX / SplitD) + ((SplitD - nDd) * rotateY / SplitD);
                                                    }

                                                    // 縦横交差を追加した場合
                                                    if (Method == MeasureMethod.LatticeAndDiagonal)
                                                    {
                                                        for (nX = 0; nX <= SplitX; nX++)
                                                        {
                                                            if (nX != SplitX / 2)
                                                            {
                                                                pDataZ[nX, SplitY / 2] = resultsModel.MinimumZone.DataXY[nX, SplitY / 2] + ((double)nX * rotateX / SplitX) + (rotateY / 2);
                                                            }
                                                        }

                                                        for (nY = 0; nY <= SplitY; nY++)
                                                        {
                                                            if (nY != SplitY / 2)
                                                            {
                                                                pDataZ[SplitX / 2, nY] = resultsModel.MinimumZone.DataXY[SplitX / 2, nY] + (rotateX / 2) + (nY * rotateY / SplitY);
                                                            }
                                                        }

                                                        // centerXd and centerYd carry the tilted crossing
                                                        // values. For the other methods they stay 0, and
                                                        // MaxAndMin does not read them for those methods.
                                                        centerXd = (double)resultsModel.MinimumZone.CenterX + ((rotateX + rotateY) / 2);
                                                        centerYd = (double)resultsModel.MinimumZone.CenterY + ((rotateX + rotateY) / 2);
                                                    }
                                                    break;
                                            }

                                            // The range is taken over the trial arrays. Only
                                            // points that the method measures are written and
                                            // scanned, so values left in other cells have no
                                            // effect.
                                            maxMin = MaxAndMin(pDataZ, pDDDdZ, centerXd, centerYd);

                                            // temp is sampled during passes 1000 and 5000. If a
                                            // trial step runs in pass 5001 and the width has not
                                            // shrunk by more than 0.0001 between the two samples,
                                            // the whole search restarts from the equal-diagonal
                                            // start.
                                            if (itaUzo == 1000)
                                            {
                                                // 繰り返し時間を減らす対策
                                                ddd = temp;
                                            }
                                            if (itaUzo == 5000)
                                            {
                                                // 繰り返し時間を減らす対策
                                                ddd_2 = temp;
                                            }
                                            if (itaUzo == 5001 && ddd_2 >= ddd - 0.0001)
                                            {
                                                // 改善が見られないため最初からやり直す
                                                bRestarted = true;
                                                bRestart = true;
                                                break;
                                            }

                                            // After a restart, a step is undone only when it
                                            // widens the zone. Equal widths are kept, so the tilt
                                            // can move across a flat stretch.
                                            if (bRestarted)
                                            {
                                                if (temp < (maxMin.Max - maxMin.Min))
                                                {
                                                    // 大きくなったので戻して次の追い込みへ
                                                    break;
                                                }
                                                if (!bFlagEnd)
                                                {
                                                    temp = maxMin.Max - maxMin.Min;
                                                }
                                                continue;
                                            }

                                            // Normal rule: a step that changes the width by less
                                            // than 1e-10, or widens it, ends the round. A narrower
                                            // width becomes the new target.
                                            if (!bFlagEnd)
                                            {
                                                if (Math.Abs(temp - (maxMin.Max - maxMin.Min)) < 0.0000000001 || temp < (maxMin.Max - maxMin.Min))
                                                {
                                                    break;
                                                }
                                                temp = maxMin.Max - maxMin.Min;
                                            }
                                            else if (temp + 0.00000000001 < (maxMin.Max - maxMin.Min))
                                            {
                                                break;
                                            }
                                        }

                                        if (bRestart)
                                        {
                                            break;
                                        }

                                        // 行き過ぎた分を戻す
                                        rotateX = CalcCoefficient(rotateX, hoseiX, nDiv - 1);
                                        rotateY = CalcCoefficient(rotateY, hoseiY, nDiv - 1);
                                    }

                                    if (bRestart)
                                    {
                                        break;
                                    }

                                    // A tilt counts as found when either amount stays above 1e-9
                                    // after the undo. Otherwise the opposite direction is tried,
                                    // and after both directions the next pair.
                                    if (Math.Abs(rotateX) > 0.000000001 || Math.Abs(rotateY) > 0.000000001)
                                    {
                                        // 回転できている
                                        bRotated = true;
                                        break;
                                    }
                                }

                                if (bRotated || bRestart)
                                {
                                    break;
                                }
                            }

                            if (bRotated || bRestart)
                            {
                                break;
                            }
                        }

                        // bRestart breaks out of every enclosing loop, so the outer loop can
                        // rebuild the start values.
                        if (bRestart)
                        {
                            break;
                        }

                        if (!bRotated)
                        {
                            // 回転できなかった場合
                            wanPtoT = 0;

                            // wanPtoT counts touching crossing readings: CenterX, CenterY and, for
                            // an even SplitD, the middle of diagonal 0. All of these share one
                            // position on the plate.
                            if (Method == MeasureMethod.LatticeAndDiagonal)
                            {
                                if (resultsModel.MinimumZone.CenterX >= orta || resultsModel.MinimumZone.CenterX <= orta_2)
                                {
                                    wanPtoT++;
                                }
                                if (resultsModel.MinimumZone.CenterY >= orta || resultsModel.MinimumZone.CenterY <= orta_2)
                                {
                                    wanPtoT++;
                                }
                                if (SplitD % 2 == 0)
                                {
                                    if (resultsModel.MinimumZone.DataD[0, SplitD / 2] >= orta || resultsModel.MinimumZone.DataD[0, SplitD / 2] <= orta_2)
                                    {
                                        wanPtoT++;
                                    }
                                }
                            }

                            // The search stops when no tilt helped and enough points touch the
                            // bands. Four touching points are needed when at most one crossing
                            // reading touches, plus one more for each further touching crossing
                            // reading. Independently, the search stops once more than 400 passes
                            // have run.
                            if ((wanPtoT == 0 || wanPtoT == 1) && iPCount >= 4 ||
                                wanPtoT == 2 && iPCount >= 5 ||
                                wanPtoT == 3 && iPCount >= 6 ||
                                itaUzo > 400)
                            {
                                // 中心感覚での値算出
                                restoreX = (resultsModel.MinimumZone.DataXY[SplitX, 0] - resultsModel.ThreePointZero.DataXY[SplitX, 0]).ToString();
                                restoreY = (resultsModel.MinimumZone.DataXY[0, SplitY] - resultsModel.ThreePointZero.DataXY[0, SplitY]).ToString();
                                break;
                            }

                            // No tilt narrows the zone but too few points touch. Setting the flag
                            // ends the pass loop below with MinimumZone as it stands.
                            bFlagEnd = true;
                        }

                        // After 4000 passes, any state with at least four touching points ends the
                        // search. This happens before a tilt just found is applied, so that tilt
                        // is dropped.
                        if (iPCount >= 4 && itaUzo > 4000)
                        {
                            // 中心間隔での値算出
                            restoreX = (resultsModel.MinimumZone.DataXY[SplitX, 0] - resultsModel.ThreePointZero.DataXY[SplitX, 0]).ToString();
                            restoreY = (resultsModel.MinimumZone.DataXY[0, SplitY] - resultsModel.ThreePointZero.DataXY[0, SplitY]).ToString();
                            break;
                        }

                        // The trial arrays still hold the last rejected step, so the kept tilt is
                        // applied again before it is copied into MinimumZone.
                        if (bRotated)
                        {
                            switch (Method)
                            {
                                case MeasureMethod.Lattice:
                                case MeasureMethod.ThreePointing:
                                    for (nY = 0; nY <= SplitY; nY++)
                                    {
                                        for (nX = 0; nX <= SplitX; nX++)
                                        {
                                            pDataZ[nX, nY] = resultsModel.MinimumZone.DataXY[nX, nY] + ((double)nX * rotateX / SplitX) + (nY * rotateY / SplitY);
                                        }
                                    }
                                    break;

                                case MeasureMethod.Diagonal:
                                case MeasureMethod.LatticeAndDiagonal:
                                    // 縦方向補正
                                    for (nX = 0; nX <= SplitX; nX++)
                                    {
                                        pDataZ[nX, 0] = resultsModel.MinimumZone.DataXY[nX, 0] + ((double)nX * rotateX / SplitX);
                                        pDataZ[nX, SplitY] = resultsModel.MinimumZone.DataXY[nX, SplitY] + ((double)nX * rotateX / SplitX) + rotateY;
                                    }

                                    // 横方向補正
                                    for (nY = 0; nY <= SplitY; nY++)
                                    {
                                        pDataZ[0, nY] = resultsModel.MinimumZone.DataXY[0, nY] + (nY * rotateY / SplitY);
                                        pDataZ[SplitX, nY] = resultsModel.MinimumZone.DataXY[SplitX, nY] + rotateX + (nY * rotateY / SplitY);
                                    }

                                    // 対角線方向補正
                                    for (nD = 0; nD <= SplitD; nD++)
                                    {
                                        pDDDdZ[0, nD] = resultsModel.MinimumZone.DataD[0, nD] + (nD * (rotateX + rotateY) / SplitD);
                                        pDDDdZ[1, nD] = resultsModel.MinimumZone.DataD[1, nD] + (nD * rotateX / SplitD) + ((SplitD - nD) * rotateY / SplitD);
                                    }

                                    // 縦横交差を追加した場合
                                    if (Method == MeasureMethod.LatticeAndDiagonal)
                                    {
                                        for (nX = 0; nX <= SplitX; nX++)
                                        {
                                            if (nX != SplitX / 2)
                                            {
                                                pDataZ[nX, SplitY / 2] = resultsModel.MinimumZone.DataXY[nX, SplitY / 2] + ((double)nX * rotateX / SplitX) + (rotateY / 2);
                                            }
                                        }

                                        for (nY = 0; nY <= SplitY; nY++)
                                        {
                                            if (nY != SplitY / 2)
                                            {
                                                pDataZ[SplitX / 2, nY] = resultsModel.MinimumZone.DataXY[SplitX / 2, nY] + (rotateX / 2) + (nY * rotateY / SplitY);
                                            }
                                        }
                                        centerXd = (double)resultsModel.MinimumZone.CenterX + ((rotateX + rotateY) / 2);
                                        centerYd = (double)resultsModel.MinimumZone.CenterY + ((rotateX + rotateY) / 2);
                                    }
                                    break;
                            }

                            // Only the points the method measures are copied back. For
                            // LatticeAndDiagonal the crossing cell stays out of the grid, and the
                            // crossing values go to CenterX and CenterY.
                            switch (Method)
                            {
                                case MeasureMethod.Lattice:
                                case MeasureMethod.ThreePointing:
                                    for (nY = 0; nY <= SplitY; nY++)
                                    {
                                        for (nX = 0; nX <= SplitX; nX++)
                                        {
                                            resultsModel.MinimumZone.DataXY[nX, nY] = pDataZ[nX, nY];
                                        }
                                    }
                                    break;

                                case MeasureMethod.Diagonal:
                                case MeasureMethod.LatticeAndDiagonal:
                                    for (nX = 0; nX <= SplitX; nX++)
                                    {
                                        resultsModel.MinimumZone.DataXY[nX, 0] = pDataZ[nX, 0];
                                        resultsModel.MinimumZone.DataXY[nX, SplitY] = pDataZ[nX, SplitY];
                                    }

                                    for (nY = 0; nY <= SplitY; nY++)
                                    {
                                        resultsModel.MinimumZone.DataXY[0, nY] = pDataZ[0, nY];
                                        resultsModel.MinimumZone.DataXY[SplitX, nY] = pDataZ[SplitX, nY];
                                    }

                                    for (nD = 0; nD <= SplitD; nD++)
                                    {
                                        resultsModel.MinimumZone.DataD[0, nD] = pDDDdZ[0, nD];
                                        resultsModel.MinimumZone.DataD[1, nD] = pDDDdZ[1, nD];
                                    }

                                    // 縦横交差を追加した場合
                                    if (Method == MeasureMethod.LatticeAndDiagonal)
                                    {
                                        for (nX = 0; nX <= SplitX; nX++)
                                        {
                                            if (nX != SplitX / 2)
                                            {
                                                resultsModel.MinimumZone.DataXY[nX, SplitY / 2] = pDataZ[nX, SplitY / 2];
                                            }
                                        }

                                        for (nY = 0; nY <= SplitY; nY++)
                                        {
                                            if (nY != SplitY / 2)
                                            {
                                                resultsModel.MinimumZone.DataXY[SplitX / 2, nY] = pDataZ[SplitX / 2, nY];
                                            }
                                        }

                                        resultsModel.MinimumZone.CenterX = centerXd;
                                        resultsModel.MinimumZone.CenterY = centerYd;
                                    }
                                    break;
                            }
                        }
                    } while (!bFlagEnd);
                } while (bRestart);

                // 中心位置での算出
                restoreX = (resultsModel.MinimumZone.DataXY[SplitX, 0] - resultsModel.ThreePointZero.DataXY[SplitX, 0]).ToString();
                // With the line above, this reads back the automatic tilt as text. It is the
                // difference between MinimumZone and ThreePointZero at (SplitX,0) and at
                // (0,SplitY), which also includes the equal-diagonal start tilt.
                restoreY = (resultsModel.MinimumZone.DataXY[0, SplitY] - resultsModel.ThreePointZero.DataXY[0, SplitY]).ToString();
            }

            // 微調整の終了
            // 面情報
            for (int i = 0; i <= SplitX; i++)
            {
                // MinimumZone_CenterZero starts as a full copy of MinimumZone.
                // CenterZeroConversion later overwrites it with a shifted copy only when the
                // crossing value is not 0.
                for (int j = 0; j <= SplitY; j++)
                {
                    resultsModel.MinimumZone_CenterZero.DataXY[i, j] = resultsModel.MinimumZone.DataXY[i, j];
                }
            }
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j <= SplitD; j++)
                {
                    resultsModel.MinimumZone_CenterZero.DataD[i, j] = resultsModel.MinimumZone.DataD[i, j];
                }
            }

            resultsModel.MinimumZone_CenterZero.CenterX = resultsModel.MinimumZone.CenterX;
            resultsModel.MinimumZone_CenterZero.CenterY = resultsModel.MinimumZone.CenterY;

            // Flatness includes the crossing values, while the EqualDiagonal TallestDifference
            // leaves them out. The CenterZero copy gets the same width here because it is still an
            // exact copy.
            maxMin = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);
            resultsModel.MinimumZone.Flatness = maxMin.Max - maxMin.Min;

            maxMin = MaxAndMin(resultsModel.MinimumZone_CenterZero.DataXY, resultsModel.MinimumZone_CenterZero.DataD, resultsModel.MinimumZone_CenterZero.CenterX, resultsModel.MinimumZone_CenterZero.CenterY);
            resultsModel.MinimumZone_CenterZero.Flatness = maxMin.Max - maxMin.Min;
            // Order matters: SetIntersection sets CenterD and the centre grid cell,
            // CenterZeroConversion then shifts by CenterD, and CheckIntersectionError formats the
            // results. midW is reused to carry SetIntersection's flag, which is 1 when SplitD is
            // odd.
            resultsModel = SetIntersection(resultsModel, out midW);
            resultsModel = CenterZeroConversion(resultsModel);
            resultsModel = CheckIntersectionError(resultsModel, midW);

            // Every grid and its text copy pass through ArrayHelper.Transpose only after all
            // calculation and formatting. Everything in this class before this point indexes the
            // grids [X, Y].
            resultsModel.ThreePointZero.DataXY = ArrayHelper.Transpose(resultsModel.ThreePointZero.DataXY);
            resultsModel.ThreePointZero.DataXY_String = ArrayHelper.Transpose(resultsModel.ThreePointZero.DataXY_String);
            resultsModel.EqualDiagonal.DataXY = ArrayHelper.Transpose(resultsModel.EqualDiagonal.DataXY);
            resultsModel.EqualDiagonal.DataXY_String = ArrayHelper.Transpose(resultsModel.EqualDiagonal.DataXY_String);
            resultsModel.EqualDiagonal_CenterZero.DataXY = ArrayHelper.Transpose(resultsModel.EqualDiagonal_CenterZero.DataXY);
            resultsModel.EqualDiagonal_CenterZero.DataXY_String = ArrayHelper.Transpose(resultsModel.EqualDiagonal_CenterZero.DataXY_String);
            resultsModel.MinimumZone.DataXY = ArrayHelper.Transpose(resultsModel.MinimumZone.DataXY);
            resultsModel.MinimumZone.DataXY_String = ArrayHelper.Transpose(resultsModel.MinimumZone.DataXY_String);
            resultsModel.MinimumZone_CenterZero.DataXY = ArrayHelper.Transpose(resultsModel.MinimumZone_CenterZero.DataXY);
            resultsModel.MinimumZone_CenterZero.DataXY_String = ArrayHelper.Transpose(resultsModel.MinimumZone_CenterZero.DataXY_String);


            return resultsModel;
        }


        /// <summary>
        /// Pair returned by MaxAndMin. Max minus Min is the width that each result set reports.
        /// </summary>
        private struct MaxMin
        {
            public double Max;
            public double Min;
        }

        /// <summary>
        /// 各方法の全体の最大と最小値算出
        /// </summary>
        /// <param name="xyData">縦横の値</param>
        /// <param name="dData">対角線の値</param>
        /// <param name="dxycx">横方向の交点の値</param>
        /// <param name="dxycy">縦方向の交点の値</param>
        /// <returns>最大値と最小値</returns>
        private MaxMin MaxAndMin(double[,] xyData, double[,] dData, double? dxycx, double? dxycy)
        {
            // Both running values start at 0, so Max is never below 0 and Min never above 0.
            // Example: values that all lie between 1 and 3 give Max 3 and Min 0.
            double dKari_2 = 0;
            double dKari = 0;
            MaxMin maxMin;

            switch (Method)
            {
                // Lattice and three-point maps are scanned in full. dData and the centre values
                // are not read for them.
                case MeasureMethod.Lattice:
                case MeasureMethod.ThreePointing:
                    for (int nY = 0; nY <= SplitY; nY++)
                    {
                        for (int nX = 0; nX <= SplitX; nX++)
                        {
                            dKari_2 = Math.Max(xyData[nX, nY], dKari_2);
                            dKari = Math.Min(xyData[nX, nY], dKari);
                        }
                    }
                    break;

                case MeasureMethod.Diagonal:
                case MeasureMethod.LatticeAndDiagonal:
                    // The diagonal methods scan only measured lines: the top and bottom rows, the
                    // left and right columns and both diagonals. Corners are visited twice, which
                    // does not change a maximum or minimum.
                    for (int nY = 0; nY <= 1; nY++)
                    {
                        for (int nX = 0; nX <= SplitX; nX++)
                        {
                            dKari_2 = Math.Max(xyData[nX, nY * SplitY], dKari_2);
                            dKari = Math.Min(xyData[nX, nY * SplitY], dKari);
                        }
                    }
                    for (int nY = 0; nY <= 1; nY++)
                    {
                        for (int nX = 0; nX <= SplitY; nX++)
                        {
                            dKari_2 = Math.Max(xyData[nY * SplitX, nX], dKari_2);
                            dKari = Math.Min(xyData[nY * SplitX, nX], dKari);
                        }
                    }

                    for (int nY = 0; nY <= 1; nY++)
                    {
                        for (int nX = 0; nX <= SplitD; nX++)
                        {
                            dKari_2 = Math.Max(dData[nY, nX], dKari_2);
                            dKari = Math.Min(dData[nY, nX], dKari);
                        }
                    }

                    // 縦横格子追加
                    if (Method == MeasureMethod.LatticeAndDiagonal)
                    {
                        // The centre row and column skip the crossing cell, which is represented
                        // by the two nullable centre values. A null value is left out of the
                        // range.
                        for (int nX = 0; nX <= SplitX; nX++)
                        {
                            if (nX != SplitX / 2)
                            {
                                dKari_2 = Math.Max(xyData[nX, SplitY / 2], dKari_2);
                                dKari = Math.Min(xyData[nX, SplitY / 2], dKari);
                            }
                        }

                        for (int nY = 0; nY <= SplitY; nY++)
                        {
                            if (nY != SplitY / 2)
                            {
                                dKari_2 = Math.Max(xyData[SplitX / 2, nY], dKari_2);
                                dKari = Math.Min(xyData[SplitX / 2, nY], dKari);
                            }
                        }

                        // 交点
                        if (dxycx.HasValue)
                        {
                            dKari_2 = Math.Max((double)dxycx.Value, dKari_2);
                            dKari = Math.Min((double)dxycx.Value, dKari);
                        }
                        if (dxycy.HasValue)
                        {
                            dKari_2 = Math.Max((double)dxycy.Value, dKari_2);
                            dKari = Math.Min((double)dxycy.Value, dKari);
                        }
                    }
                    break;
            }

            maxMin.Max = dKari_2;
            maxMin.Min = dKari;

            return maxMin;
        }

        /// <summary>
        /// 中心値を0設定に変換する処理（最大・最小の差に影響はない）
        /// </summary>
        /// <param name="resultsModel">計算結果モデル</param>
        /// <returns>計算結果モデル</returns>
        private ResultsModel CenterZeroConversion(ResultsModel resultsModel)
        {
            double ddd;
            double ddd_2;

            // Only the diagonal methods have a crossing value, so the other methods return the
            // model unchanged.
            if (Method == MeasureMethod.Lattice || Method == MeasureMethod.ThreePointing)
            {
                return resultsModel;
            }

            // 数値があるか確認
            if (!resultsModel.EqualDiagonal.CenterD.HasValue)
            {
                // Without a CenterD, which SetIntersection sets, nothing is shifted.
                return resultsModel;
            }

            // 等対角の設定
            if (resultsModel.EqualDiagonal.CenterD > 0)
            {
                // 中央の値を0にする補正値
                ddd = -resultsModel.EqualDiagonal.CenterD.Value;
            }
            else if (resultsModel.EqualDiagonal.CenterD < 0)
            {
                // 中央の値を0にする補正値
                ddd = Math.Abs(resultsModel.EqualDiagonal.CenterD.Value);
            }
            else
            {
                ddd = 0;
            }

            // Every branch here and above gives the negative of CenterD: a CenterD of 1.3 gives
            // -1.3 and -0.4 gives 0.4. A null MinimumZone.CenterD fails both comparisons and gives
            // 0.
            if (resultsModel.MinimumZone.CenterD > 0)
            {
                // 中央の値を0にする補正値
                ddd_2 = -resultsModel.MinimumZone.CenterD.Value;
            }
            else if (resultsModel.MinimumZone.CenterD < 0)
            {
                // 中央の値を0にする補正値
                ddd_2 = Math.Abs(resultsModel.MinimumZone.CenterD.Value);
            }
            else
            {
                ddd_2 = 0;
            }

            // 縦横の値を補正値分ずらす
            for (int nX = 0; nX < SplitX + 1; nX++)
            {
                for (int nY = 0; nY < SplitY + 1; nY++)
                {
                    // A zero shift leaves the CenterZero set as it is. MinimumZone_CenterZero
                    // already holds a copy made in MinimumZone, and the automatic path seeded
                    // EqualDiagonal_CenterZero with the EqualDiagonal values.
                    if (ddd != 0)
                    {
                        resultsModel.EqualDiagonal_CenterZero.DataXY[nX, nY] = resultsModel.EqualDiagonal.DataXY[nX, nY] + ddd;
                    }

                    if (ddd_2 != 0)
                    {
                        resultsModel.MinimumZone_CenterZero.DataXY[nX, nY] = resultsModel.MinimumZone.DataXY[nX, nY] + ddd_2;
                    }
                }
            }

            // Both diagonal rows move by the same amount as the grid.
            for (int nX = 0; nX < 2; nX++)
            {
                for (int nY = 0; nY < SplitD + 1; nY++)
                {
                    if (ddd != 0)
                    {
                        resultsModel.EqualDiagonal_CenterZero.DataD[nX, nY] = resultsModel.EqualDiagonal.DataD[nX, nY] + ddd;
                    }

                    if (ddd_2 != 0)
                    {
                        resultsModel.MinimumZone_CenterZero.DataD[nX, nY] = resultsModel.MinimumZone.DataD[nX, nY] + ddd_2;
                    }
                }
            }

            // 中心値も補正値分ずらす
            if (ddd != 0)
            {
                // After the shift, the CenterZero crossing value is CenterD + (-CenterD) = 0, and
                // CenterX and CenterY move with it.
                resultsModel.EqualDiagonal_CenterZero.CenterD = resultsModel.EqualDiagonal.CenterD + ddd;
                resultsModel.EqualDiagonal_CenterZero.CenterX = resultsModel.EqualDiagonal.CenterX + ddd;
                resultsModel.EqualDiagonal_CenterZero.CenterY = resultsModel.EqualDiagonal.CenterY + ddd;
            }

            // 中心値も補正値分ずらす
            if (ddd_2 != 0)
            {
                resultsModel.MinimumZone_CenterZero.CenterD = resultsModel.MinimumZone.CenterD + ddd_2;
                resultsModel.MinimumZone_CenterZero.CenterX = resultsModel.MinimumZone.CenterX + ddd_2;
                resultsModel.MinimumZone_CenterZero.CenterY = resultsModel.MinimumZone.CenterY + ddd_2;
            }

            return resultsModel;
        }

        /// <summary>
        /// 分割数が偶数で交点が値を持てない場合の逃げ
        /// </summary>
        /// <param name="resultsModel">計算結果モデル</param>
        /// <param name="kari">交点がない場合は1</param>
        /// <returns>計算結果モデル</returns>
        private ResultsModel SetIntersection(ResultsModel resultsModel, out int kari)
        {
            // kari goes back to MinimumZone, which passes it to CheckIntersectionError and then to
            // Convert. There, a value of 1 stops the centre cell from being formatted through the
            // crossing rule.
            kari = 0;

            if (Method == MeasureMethod.Diagonal || Method == MeasureMethod.LatticeAndDiagonal)
            {
                // The even test compares SplitD/2 with its truncation. When SplitD is even, both
                // diagonals share point SplitD/2, and diagonal 1's value there becomes CenterD in
                // every set.
                if ((double)SplitD / 2 == Math.Truncate((double)SplitD / 2))
                {
                    // 偶数の場合
                    resultsModel.ThreePointZero.CenterD = resultsModel.ThreePointZero.DataD[1, SplitD / 2];
                    resultsModel.EqualDiagonal.CenterD = resultsModel.EqualDiagonal.DataD[1, SplitD / 2];
                    resultsModel.EqualDiagonal_CenterZero.CenterD = resultsModel.EqualDiagonal_CenterZero.DataD[1, SplitD / 2];
                    resultsModel.MinimumZone.CenterD = resultsModel.MinimumZone.DataD[1, SplitD / 2];
                    resultsModel.MinimumZone_CenterZero.CenterD = resultsModel.MinimumZone_CenterZero.DataD[1, SplitD / 2];

                    // When SplitX and SplitY are also even, a grid cell sits exactly on the
                    // crossing and takes CenterD.
                    if (SplitX % 2 == 0 && SplitY % 2 == 0)
                    {
                        // 縦横も偶数のため
                        resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.ThreePointZero.CenterD.Value;
                        resultsModel.EqualDiagonal.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.EqualDiagonal.CenterD.Value;
                        resultsModel.EqualDiagonal_CenterZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.EqualDiagonal_CenterZero.CenterD.Value;
                        resultsModel.MinimumZone.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.MinimumZone.CenterD.Value;
                        resultsModel.MinimumZone_CenterZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.MinimumZone_CenterZero.CenterD.Value;
                    }
                }
                else
                {
                    // 交わる交点がない
                    resultsModel.ThreePointZero.CenterD = (resultsModel.ThreePointZero.DataD[1, SplitD / 2] + resultsModel.ThreePointZero.DataD[1, SplitD / 2 + 1]) / 2;
                    // For an odd SplitD, no point lies on the crossing, so CenterD is the mean of
                    // diagonal 1's two middle points. Example: SplitD=5 averages indices 2 and 3.
                    resultsModel.EqualDiagonal.CenterD = (resultsModel.EqualDiagonal.DataD[1, SplitD / 2] + resultsModel.EqualDiagonal.DataD[1, SplitD / 2 + 1]) / 2;
                    resultsModel.EqualDiagonal_CenterZero.CenterD = (resultsModel.EqualDiagonal_CenterZero.DataD[1, SplitD / 2] + resultsModel.EqualDiagonal_CenterZero.DataD[1, SplitD / 2 + 1]) / 2;
                    resultsModel.MinimumZone.CenterD = (resultsModel.MinimumZone.DataD[1, SplitD / 2] + resultsModel.MinimumZone.DataD[1, SplitD / 2 + 1]) / 2;
                    resultsModel.MinimumZone_CenterZero.CenterD = (resultsModel.MinimumZone_CenterZero.DataD[1, SplitD / 2] + resultsModel.MinimumZone_CenterZero.DataD[1, SplitD / 2 + 1]) / 2;
                    kari = 1;
                }
            }

            return resultsModel;
        }

        /// <summary>
        /// 縦・横交差をする時は桁数の認識が交点の値のみを読み取るため桁数最大・最小の差に影響が出てくる
        /// 交点の桁数認識を変更するための対策
        /// </summary>
        /// <param name="resultsModel">計算結果モデル</param>
        /// <param name="kari">交点がない場合は1</param>
        /// <returns>計算結果モデル</returns>
        private ResultsModel CheckIntersectionError(ResultsModel resultsModel, int kari)
        {
            // 全体の桁数のみから各データで整数の桁数を求める
            MaxMin maxMin = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD, resultsModel.ThreePointZero.CenterX, resultsModel.ThreePointZero.CenterY);
            // The EqualDiagonal and MinimumZone ranges are reused for their CenterZero copies, so
            // each pair shares one digit count.
            MaxMin maxMinEqual = MaxAndMin(resultsModel.EqualDiagonal.DataXY, resultsModel.EqualDiagonal.DataD, resultsModel.EqualDiagonal.CenterX, resultsModel.EqualDiagonal.CenterY);
            MaxMin maxMinZone = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);

            // The digit count is the length of the larger of Max and |Min| rounded to an integer.
            // Example: Max 12.6 and Min -3 give 13, which is 2 digits; Max 0.3 and Min -0.2 give
            // 0, which is 1 digit; 999.6 gives 1000, which is 4 digits.
            resultsModel.ThreePointZero.IntegerDigitCount = maxMin.Max >= Math.Abs(maxMin.Min) ?
                Math.Truncate(maxMin.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(maxMin.Min) + 0.5).ToString().Length;

            resultsModel.EqualDiagonal.IntegerDigitCount = maxMinEqual.Max >= Math.Abs(maxMinEqual.Min) ?
                Math.Truncate(maxMinEqual.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(maxMinEqual.Min) + 0.5).ToString().Length;

            resultsModel.EqualDiagonal_CenterZero.IntegerDigitCount = maxMinEqual.Max >= Math.Abs(maxMinEqual.Min) ?
                Math.Truncate(maxMinEqual.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(maxMinEqual.Min) + 0.5).ToString().Length;

            resultsModel.MinimumZone.IntegerDigitCount = maxMinZone.Max >= Math.Abs(maxMinZone.Min) ?
                Math.Truncate(maxMinZone.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(maxMinZone.Min) + 0.5).ToString().Length;

            resultsModel.MinimumZone_CenterZero.IntegerDigitCount = maxMinZone.Max >= Math.Abs(maxMinZone.Min) ?
                Math.Truncate(maxMinZone.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(maxMinZone.Min) + 0.5).ToString().Length;

            (
            resultsModel.ThreePointZero.CenterX_String,
            resultsModel.ThreePointZero.CenterY_String,
            resultsModel.ThreePointZero.CenterD_String,
            resultsModel.ThreePointZero.DataXY_String,
            resultsModel.ThreePointZero.DataD_String) = Convert(resultsModel.ThreePointZero.IntegerDigitCount, kari, resultsModel.ThreePointZero.CenterX, resultsModel.ThreePointZero.CenterY, resultsModel.ThreePointZero.CenterD, resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD);

            (
            resultsModel.EqualDiagonal.CenterX_String,
            resultsModel.EqualDiagonal.CenterY_String,
            resultsModel.EqualDiagonal.CenterD_String,
            resultsModel.EqualDiagonal.DataXY_String,
            resultsModel.EqualDiagonal.DataD_String) = Convert(resultsModel.EqualDiagonal.IntegerDigitCount, kari, resultsModel.EqualDiagonal.CenterX, resultsModel.EqualDiagonal.CenterY, resultsModel.EqualDiagonal.CenterD, resultsModel.EqualDiagonal.DataXY, resultsModel.EqualDiagonal.DataD);

            (
            resultsModel.EqualDiagonal_CenterZero.CenterX_String,
            resultsModel.EqualDiagonal_CenterZero.CenterY_String,
            resultsModel.EqualDiagonal_CenterZero.CenterD_String,
            resultsModel.EqualDiagonal_CenterZero.DataXY_String,
            resultsModel.EqualDiagonal_CenterZero.DataD_String) = Convert(resultsModel.EqualDiagonal_CenterZero.IntegerDigitCount, kari, resultsModel.EqualDiagonal_CenterZero.CenterX, resultsModel.EqualDiagonal_CenterZero.CenterY, resultsModel.EqualDiagonal_CenterZero.CenterD, resultsModel.EqualDiagonal_CenterZero.DataXY, resultsModel.EqualDiagonal_CenterZero.DataD);

            (
            resultsModel.MinimumZone.CenterX_String,
            resultsModel.MinimumZone.CenterY_String,
            resultsModel.MinimumZone.CenterD_String,
            resultsModel.MinimumZone.DataXY_String,
            resultsModel.MinimumZone.DataD_String) = Convert(resultsModel.MinimumZone.IntegerDigitCount, kari, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY, resultsModel.MinimumZone.CenterD, resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD);

            (
            resultsModel.MinimumZone_CenterZero.CenterX_String,
            resultsModel.MinimumZone_CenterZero.CenterY_String,
            resultsModel.MinimumZone_CenterZero.CenterD_String,
            resultsModel.MinimumZone_CenterZero.DataXY_String,
            resultsModel.MinimumZone_CenterZero.DataD_String) = Convert(resultsModel.MinimumZone_CenterZero.IntegerDigitCount, kari, resultsModel.MinimumZone_CenterZero.CenterX, resultsModel.MinimumZone_CenterZero.CenterY, resultsModel.MinimumZone_CenterZero.CenterD, resultsModel.MinimumZone_CenterZero.DataXY, resultsModel.MinimumZone_CenterZero.DataD);

            // Each set above is formatted with its own digit count and the shared kari flag.
            return resultsModel;
        }

        /// <summary>
        /// Grid表示用の色付き文字列判定メソッド  
        /// 
        /// 最大値と最小値の文字列を作成するので基準が重要
        /// </summary>
        /// <param name="strArray">判定する値</param>
        /// <param name="maxValue">最大値</param>
        /// <param name="minValue">最小値</param>
        /// <returns>最大値・最小値に印を付けた文字列</returns>
        public static string[,] MarkMinMax(string[,] strArray, ref double maxValue, ref double minValue)
        {
            // Works on any rectangular text grid. Cells that are not numbers, such as "---" and
            // "***" from Convert, are carried over unchanged.
            int S1 = strArray.GetLength(0), S2 = strArray.GetLength(1);
            double[,] tmp = new double[S1, S2];
            double Min, Max;

            // 符号付きであれば数値を抽出
            for (int i = 0; i < S1; i++)
            {
                for (int j = 0; j < S2; j++)
                {
                    double num;
                    if (double.TryParse(strArray[i, j], out num))
                    {
                        tmp[i, j] = num;
                    }
                    else
                    {
                        // 数値でない場合
                        tmp[i, j] = double.NaN;
                    }
                }
            }

            // 初期値
            Min = double.MaxValue;
            // If no cell is numeric, these starting values are what the ref parameters receive:
            // double.MaxValue for minValue and double.MinValue for maxValue.
            Max = double.MinValue;

            // 最大値・最小値を確認
            for (int i = 0; i < S1; i++)
            {
                for (int j = 0; j < S2; j++)
                {
                    double currentValue = tmp[i, j];

                    if (!double.IsNaN(currentValue))
                    {
                        // A NaN passed in for a bound means that bound is found from this grid
                        // alone; otherwise the passed bound joins the running minimum or maximum.
                        if (!double.IsNaN(minValue))
                        {
                            Min = Math.Min(Min, Math.Min(minValue, currentValue));
                        }
                        else
                        {
                            Min = Math.Min(Min, currentValue);
                        }

                        if (!double.IsNaN(maxValue))
                        {
                            Max = Math.Max(Max, Math.Max(maxValue, currentValue));
                        }
                        else
                        {
                            Max = Math.Max(Max, currentValue);
                        }
                    }
                }
            }

            // The bounds used for marking are written back to the caller.
            minValue = Min;
            maxValue = Max;

            string[,] result = new string[S1, S2];

            // 現在値に状態の付加文字をつける
            // @ ：最小値
            // * ：最大値
            // その数値をstring[,]に記録していく
            for (int i = 0; i < S1; i++)
            {
                for (int j = 0; j < S2; j++)
                {
                    string stringValue = strArray[i, j];

                    // Cells are compared by the value of their text, so every cell whose text
                    // parses to the extreme gets the mark, including cells that tie only at
                    // display precision.
                    if (double.TryParse(stringValue, out double doubleValue))
                    {
                        // Example: "-0.00" becomes "0.00" before any mark is added.
                        if (doubleValue == 0 && stringValue.StartsWith("-"))
                        {
                            // 符号なしになるので、その対策
                            stringValue = stringValue.Substring(1);
                        }

                        // The minimum is tested first, so when Min and Max are equal every such
                        // cell gets "@".
                        if (doubleValue == Min)
                        {
                            result[i, j] = "@" + stringValue;
                        }
                        else if (doubleValue == Max)
                        {
                            result[i, j] = "*" + stringValue;
                        }
                        else
                        {
                            result[i, j] = stringValue;
                        }
                    }
                    else
                    {
                        result[i, j] = stringValue;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 全体の桁数から各データで桁数を求め数値を文字列に変換する
        /// </summary>
        /// <param name="integerDigit">整数部の桁数</param>
        /// <param name="kari">交点がない場合は1</param>
        /// <param name="centerX">横方向の交点の値</param>
        /// <param name="centerY">縦方向の交点の値</param>
        /// <param name="centerD">対角線の交点の値</param>
        /// <param name="xyData">縦横の値</param>
        /// <param name="DData">対角線の値</param>
        /// <returns>交点X・Y・Dの文字列、縦横の文字列、対角線の文字列</returns>
        private (string, string, string, string[,], string[,]) Convert(int integerDigit, int kari, double? centerX, double? centerY, double? centerD, double[,] xyData, double[,] DData)
        {
            // bFlag marks crossing readings that disagree at display precision. It decides both
            // the "***" centre cell and whether the three centre strings are filled at all.
            bool bFlag = false;
            int iNum1;
            int iNum2;
            int kNum;

            (string, string, string, string[,], string[,]) ewro = default;
            // Grid text gets a value in every cell. Diagonal text stays null for methods without
            // diagonals, and the three centre strings stay null unless bFlag is set.
            ewro.Item4 = new string[xyData.GetLength(0), xyData.GetLength(1)];
            ewro.Item5 = new string[DData.GetLength(0), DData.GetLength(1)];

            // The digit count picks the precision used everywhere below: up to 3 integer digits
            // give 2 decimals, 4 give 1, and more give none.
            if (Method == MeasureMethod.LatticeAndDiagonal)
            {
                // 表示桁数に合わせて四捨五入して交点の値を比較する
                if (integerDigit <= 3)
                {
                    // Values are compared as scaled integers. Example: with 2 decimals, 1.234
                    // becomes (int)(123.4 + 0.5) = 123 and 1.236 becomes 124, so those two would
                    // disagree.
                    iNum1 = (int)(centerD * 100 + 0.5);
                    iNum2 = (int)(centerX * 100 + 0.5);
                    kNum = (int)(centerY * 100 + 0.5);
                }
                else if (integerDigit == 4)
                {
                    iNum1 = (int)(centerD * 10 + 0.5);
                    iNum2 = (int)(centerX * 10 + 0.5);
                    kNum = (int)(centerY * 10 + 0.5);
                }
                else
                {
                    iNum1 = (int)(centerD + 0.5);
                    iNum2 = (int)(centerX + 0.5);
                    kNum = (int)(centerY + 0.5);
                }

                // Any mismatch among CenterD, CenterX and CenterY sets the flag.
                if (iNum1 != iNum2 || iNum1 != kNum)
                {
                    bFlag = true;
                }
            }

            for (int nY = 0; nY <= SplitY; nY++)
            {
                for (int nX = 0; nX <= SplitX; nX++)
                {
                    // A cell is formatted when it is measured: every cell for the lattice and
                    // three-point methods, and edge cells for the diagonal methods. The exact
                    // centre is also formatted when kari is 0 and both splits are even, and for
                    // LatticeAndDiagonal the centre row and column are formatted. Every other cell
                    // shows "---".
                    if (Method == MeasureMethod.Lattice || Method == MeasureMethod.ThreePointing ||
                        ((Method == MeasureMethod.Diagonal || Method == MeasureMethod.LatticeAndDiagonal) && (nY == 0 || nY == SplitY || nX == 0 || nX == SplitX)) ||
                        (nY == (double)SplitY / 2 && nX == (double)SplitX / 2 && (kari == 0)) ||
                        (Method == MeasureMethod.LatticeAndDiagonal && ((nY == (double)SplitY / 2 && nX != (double)SplitX / 2) || (nX == (double)SplitX / 2 && nY != (double)SplitY / 2))))
                    {
                        // The centre cell shows "***" only when it passes the test above and the
                        // crossing readings disagree.
                        if (nX == (double)SplitX / 2 && nY == (double)SplitY / 2 && bFlag == true)
                        {
                            // 交点の値が一致しない場合の逃げ
                            ewro.Item4[nX, nY] = "***";
                        }
                        else
                        {
                            if (integerDigit <= 3)
                            {
                                ewro.Item4[nX, nY] = string.Format("{0:F2}", xyData[nX, nY]);
                            }
                            else if (integerDigit == 4)
                            {
                                ewro.Item4[nX, nY] = string.Format("{0:F1}", xyData[nX, nY]);
                            }
                            else
                            {
                                ewro.Item4[nX, nY] = string.Format("{0:F0}", xyData[nX, nY]);
                            }
                        }
                    }
                    else
                    {
                        ewro.Item4[nX, nY] = "---";
                    }
                }
            }

            // Diagonal text is produced only for methods that measure diagonals, with the same
            // precision as the grid.
            if (Method == MeasureMethod.Diagonal || Method == MeasureMethod.LatticeAndDiagonal)
            {
                for (int im = 0; im < 2; im++)
                {
                    for (int i = 0; i <= SplitD; i++)
                    {
                        if (integerDigit <= 3)
                        {
                            ewro.Item5[im, i] = string.Format("{0:F2}", DData[im, i]);
                        }
                        else if (integerDigit == 4)
                        {
                            ewro.Item5[im, i] = string.Format("{0:F1}", DData[im, i]);
                        }
                        else
                        {
                            ewro.Item5[im, i] = string.Format("{0:F0}", DData[im, i]);
                        }
                    }
                }
            }

            // The three crossing values get text only when they disagree, so their separate values
            // exist wherever the centre cell shows "***".
            if (bFlag == true)
            {
                if (integerDigit <= 3)
                {
                    ewro.Item3 = string.Format("{0:F2}", centerD);
                    ewro.Item2 = string.Format("{0:F2}", centerY);
                    ewro.Item1 = string.Format("{0:F2}", centerX);
                }
                else if (integerDigit == 4)
                {
                    ewro.Item3 = string.Format("{0:F1}", centerD);
                    ewro.Item2 = string.Format("{0:F1}", centerY);
                    ewro.Item1 = string.Format("{0:F1}", centerX);
                }
                else
                {
                    ewro.Item3 = string.Format("{0:F0}", centerD);
                    ewro.Item2 = string.Format("{0:F0}", centerY);
                    ewro.Item1 = string.Format("{0:F0}", centerX);
                }
            }

            return ewro;
        }
    }
}
