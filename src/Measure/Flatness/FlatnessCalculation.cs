/*
 * Turns readings taken along the lines of a measured rectangle into height grids, levels them and
 * reports their spread. The constructor copies split counts, pitches and method into the instance
 * and allocates every grid of a ResultsModel. The caller passes that model to ThreePointReferences
 * (per-interval readings multiplied by the pitch and summed) or to
 * ThreePointReferencesByDisplacementValue (height readings) to fill ThreePointZero, and then to
 * MinimumZone, which derives the equal-diagonal and minimum-zone sets, sets the centre values and
 * builds display strings. Every method branches on Method to choose which cells hold readings, and
 * MaxAndMin measures each range.
 */
using System;
using System.Linq;

namespace Talrovel.Measure.Flatness
{
    /// <summary>
    /// Each instance holds the settings of one measurement, so the ResultsModel handed to its
    /// methods must be the one its own constructor allocated, or the loops bounded by SplitX,
    /// SplitY and SplitD will not match the array sizes. Until the last step of MinimumZone every
    /// grid is indexed [x position, y position], and index 0 on each axis is the start corner of
    /// the rectangle.
    /// </summary>
    public class FlatnessCalculation
    {
        /// <summary>
        /// 分割数の上限
        /// </summary>
        const int MaxSplit = 50;

        /// <summary>
        /// Number of intervals along X. Every X index runs from 0 to SplitX inclusive, so each X
        /// line holds SplitX + 1 points, and the X terms of each tilt are scaled by x / SplitX.
        /// </summary>
        ushort SplitX { get; set; }
        /// <summary>
        /// Number of intervals along Y, with SplitY + 1 points per Y line. When it is even, the
        /// centre row SplitY / 2 lies exactly halfway; when it is odd, integer division rounds that
        /// row down.
        /// </summary>
        ushort SplitY { get; set; }
        /// <summary>
        /// Number of intervals on each diagonal; both rows of DataD hold SplitD + 1 points. Its
        /// parity decides whether the diagonals meet at a single middle point or between two
        /// points, which changes how the centre height is found and whether a centre cell is shown.
        /// </summary>
        ushort SplitD { get; set; }
        /// <summary>
        /// Spacing between X points. It turns X readings into height steps in ThreePointReferences,
        /// enters the diagonal length, and weights X in the direction vectors of the minimum-zone
        /// search.
        /// </summary>
        ushort PitchX { get; set; }
        /// <summary>
        /// Spacing between Y points, used in the same three places as PitchX for the Y direction.
        /// </summary>
        ushort PitchY { get; set; }
        /// <summary>
        /// Chooses which lines were measured. Every method switches on it to decide which cells are
        /// read, tilted, searched and formatted: the full grid for Lattice and ThreePointing, edges
        /// and diagonals for Diagonal, plus both centre lines for LatticeAndDiagonal.
        /// </summary>
        Models.MeasureMethod Method { get; set; }

        /// <summary>
        /// FlatnessCalculation
        /// </summary>
        public FlatnessCalculation(Models.FlInfo flInfo, out Models.ResultsModel resultsModel)
        {
            // The results are built in a local and handed back only through the out parameter; the
            // instance keeps the settings copied below, which every later call reads.
            Models.ResultsModel results = new Models.ResultsModel();

            // Each setting is cast to ushort and stored on the instance; nothing later reads
            // flInfo again, so a change to flInfo after construction has no effect on the
            // calculations.
            SplitX = (ushort)flInfo.DirectionInfoX.Split;
            SplitY = (ushort)flInfo.DirectionInfoY.Split;
            SplitD = (ushort)flInfo.DirectionInfoD.Split;
            PitchX = (ushort)flInfo.DirectionInfoX.Pitch;
            PitchY = (ushort)flInfo.DirectionInfoY.Pitch;
            Method = flInfo.MeasureMethod;

            // Grids are sized Split + 1 so both end points of each line are stored; e.g. SplitX 4
            // and SplitY 3 give a 5 x 4 grid indexed [x, y]. DataD has two rows, one per diagonal.
            // Fresh arrays are all zero, and the reference methods rely on that for the start
            // point of each line.
            results.ThreePointZero.DataXY = new double[SplitX + 1, SplitY + 1];
            results.ThreePointZero.DataD = new double[2, SplitD + 1];

            // The equal-diagonal grids are written only by the search branch of MinimumZone; after
            // a restore they keep the zeros set here. The CenterZero copy starts equal to its base
            // set and is shifted later by CenterZeroConversion.
            results.EqualDiagonal.DataXY = new double[SplitX + 1, SplitY + 1];
            results.EqualDiagonal_CenterZero.DataXY = new double[SplitX + 1, SplitY + 1];
            results.EqualDiagonal.DataD = new double[2, SplitD + 1];
            results.EqualDiagonal_CenterZero.DataD = new double[2, SplitD + 1];

            // MinimumZone receives the tilted copy of ThreePointZero; MinimumZone_CenterZero
            // receives a copy of the finished zone before the centre shift is applied.
            results.MinimumZone.DataXY = new double[SplitX + 1, SplitY + 1];
            results.MinimumZone.DataD = new double[2, SplitD + 1];
            results.MinimumZone_CenterZero.DataXY = new double[SplitX + 1, SplitY + 1];
            results.MinimumZone_CenterZero.DataD = new double[2, SplitD + 1];

            resultsModel = results;
        }

        /// <summary>
        ///  Ｘ、Ｙ方向合せ幾面計算
        /// 高低差データを渡すこと
        /// </summary>
        public Models.ResultsModel ThreePointReferences(Models.ResultsModel resultsModel)
        {
            // BaseData型
            double[,] data1 = resultsModel.BaseDataX;
            // data1 holds X-direction readings and data2 Y-direction readings, each as [line,
            // interval]; data4 holds the two diagonals. Each entry is a reading for one interval,
            // which this method multiplies by the pitch and adds to the previous height, so a line
            // of SplitX intervals needs SplitX readings.
            double[,] data2 = resultsModel.BaseDataY;
            double[,] data4 = resultsModel.BaseDataD;

            double ans, a, dblRate;
            // Scratch running sum for one line, index 0 holding the line's start height; it is
            // sized by MaxSplit, not by the actual split counts.
            double[] s = new double[MaxSplit + 1];

            int index1;
            double diff;
            Models.MeasureMethod enumIndex1 = Method;
            switch (enumIndex1)
            {
                // Lattice: both Y edges are integrated first, then each X row is integrated from
                // its left-edge height and bent so it ends exactly on the right-edge height, which
                // makes every row agree with both edges.
                case Models.MeasureMethod.Lattice:
                    {
                        #region  第0近似の算出
                        // ３点合せ基準の差分データの格納
                        for (int y = 1; y <= SplitY; y++)
                        {
                            // Index 0 of each edge is never written by this loop, so it keeps the
                            // zero from allocation and both edges start at zero. Each point adds
                            // reading times PitchY to the previous one; row 0 of data2 is the x =
                            // 0 edge and row 1 the x = SplitX edge. e.g. readings 0.5 and -0.25
                            // with PitchY 100 give heights 0, 50, 25.
                            resultsModel.ThreePointZero.DataXY[0, y] = data2[0, y - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, y - 1];
                            resultsModel.ThreePointZero.DataXY[SplitX, y] = data2[1, y - 1] * PitchY + resultsModel.ThreePointZero.DataXY[SplitX, y - 1];
                        }

                        // ３点合せ基準の第0近似算出
                        ans = (resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY);
                        // Both edges lose the same straight line, ans times y, where ans is chosen
                        // so the left edge ends at zero; the right edge keeps its end height minus
                        // the left edge's. e.g. a left end of 30 with SplitY 3 gives ans 10, so
                        // the three points drop by 10, 20 and 30.
                        for (int y1 = 1; y1 <= SplitY; y1++)
                        {
                            resultsModel.ThreePointZero.DataXY[0, y1] -= (ans * y1);
                            resultsModel.ThreePointZero.DataXY[SplitX, y1] -= (ans * y1);
                        }
                        // Every row is rebuilt between the two edge values fixed above, so these
                        // must be complete before this loop starts.
                        for (int y = 0; y <= SplitY; y++)
                        {
                            // 各行に対する傾き差の算出
                            s[0] = resultsModel.ThreePointZero.DataXY[0, y];
                            // s accumulates row y from its left-edge height; data1 is indexed
                            // [row, interval], so row y reads data1[y, 0] to data1[y, SplitX - 1].
                            for (int x = 1; x <= SplitX; x++)
                            {
                                s[x] = (data1[y, x - 1] * PitchX) + s[x - 1];
                            }
                            // 第0近似の算出
                            ans = (s[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, y]) / SplitX;
                            // ans spreads the row's closing error evenly along it. e.g. SplitX 2,
                            // s = 0, 1, 3 and a right-edge height of 1 give ans = (3 - 1) / 2 = 1,
                            // so the middle point becomes 1 - 1 = 0. Only inner points are
                            // written, leaving both edge columns as set above.
                            for (int x1 = 1; x1 < SplitX; x1++)
                            {
                                resultsModel.ThreePointZero.DataXY[x1, y] = s[x1] - (ans * x1);
                            }
                        }
                        #endregion
                        break;
                    }
                // Diagonal and LatticeAndDiagonal build the outer rectangle and both diagonals,
                // make the diagonals agree at the centre, carry the far corner from the diagonals
                // onto the edges, and for LatticeAndDiagonal add the two centre lines.
                case Models.MeasureMethod.Diagonal:
                case Models.MeasureMethod.LatticeAndDiagonal:
                    // The diagonal readings are required for both methods; without them an
                    // exception is thrown before anything in ThreePointZero has been changed.
                    if (data4 == null)
                    {
                        throw new InvalidOperationException($"対角線測定値がnull値です。");
                    }
                    // index1 picks the reading row of the far edge: row 1 for Diagonal, row 2 for
                    // LatticeAndDiagonal, where row 1 is instead the centre line used at the end
                    // of this case.
                    index1 = Method == Models.MeasureMethod.Diagonal ? 1 : 2;
                    // ３点合せ基準の差分データの格納
                    for (int i2 = 1; i2 <= SplitY; i2++)
                    {
                        // Both Y edges are integrated from the zero left at y = 0, as in the
                        // Lattice case.
                        resultsModel.ThreePointZero.DataXY[0, i2] = data2[0, i2 - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, i2 - 1];
                        resultsModel.ThreePointZero.DataXY[SplitX, i2] = data2[index1, i2 - 1] * PitchY + resultsModel.ThreePointZero.DataXY[SplitX, i2 - 1];
                    }
                    // ３点合せ基準の第0近似算出
                    ans = (resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY);
                    // Unlike the Lattice case, each edge gets its own end slope, so both Y edges
                    // end at zero. e.g. a right-edge end of 12 with SplitY 4 gives a = 3 and takes
                    // 3, 6, 9 and 12 off its four points.
                    a = (resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitY);
                    for (int i3 = 1; i3 <= SplitY; i3++)
                    {
                        resultsModel.ThreePointZero.DataXY[0, i3] -= (ans * i3);
                        resultsModel.ThreePointZero.DataXY[SplitX, i3] -= (a * i3);
                    }

                    // The two X edges follow. The bottom row starts from DataXY[0, 0], which is
                    // zero, and the top row from DataXY[0, SplitY], which the previous step
                    // brought to zero up to rounding. At i4 = SplitX these rows overwrite the
                    // corner values the Y-edge pass wrote.
                    for (int i4 = 1; i4 <= SplitX; i4++)
                    {
                        // ３点合せ基準の差分測定値表作成
                        resultsModel.ThreePointZero.DataXY[i4, 0] = data1[0, i4 - 1] * PitchX + resultsModel.ThreePointZero.DataXY[i4 - 1, 0];
                        resultsModel.ThreePointZero.DataXY[i4, SplitY] = data1[index1, i4 - 1] * PitchX + resultsModel.ThreePointZero.DataXY[i4 - 1, SplitY];
                    }
                    // ３点合せ基準の第0近似
                    ans = (resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX);
                    // Each X edge is levelled by its own end slope, after which all four corners
                    // are zero and each edge is a line with both ends level.
                    a = (resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitX);
                    for (int i5 = 1; i5 <= SplitX; i5++)
                    {
                        resultsModel.ThreePointZero.DataXY[i5, 0] -= (ans * i5);
                        resultsModel.ThreePointZero.DataXY[i5, SplitY] -= (a * i5);

                    }
                    // ３点合せ基準の第0近似算出（ダイアゴナル）
                    dblRate = Math.Sqrt(Math.Pow(SplitX * PitchX, 2) + Math.Pow(SplitY * PitchY, 2)) / SplitD; // 比率

                    // dblRate (set just above) is the diagonal's real length divided by SplitD,
                    // the spacing of diagonal points: e.g. a 400 x 300 rectangle has a 500
                    // diagonal, so SplitD 10 gives 50. Both diagonals are integrated from zero at
                    // index 0 with it.
                    for (int i6 = 1; i6 <= SplitD; i6++)
                    {
                        resultsModel.ThreePointZero.DataD[0, i6] = data4[0, i6 - 1] * dblRate + resultsModel.ThreePointZero.DataD[0, i6 - 1];
                        resultsModel.ThreePointZero.DataD[1, i6] = data4[1, i6 - 1] * dblRate + resultsModel.ThreePointZero.DataD[1, i6 - 1];
                    }
                    // Each diagonal is levelled so its far end is zero as well.
                    ans = (resultsModel.ThreePointZero.DataD[0, SplitD] / SplitD);
                    a = (resultsModel.ThreePointZero.DataD[1, SplitD] / SplitD);
                    for (int i7 = 1; i7 <= SplitD; i7++)
                    {
                        resultsModel.ThreePointZero.DataD[0, i7] -= (ans * i7);
                        resultsModel.ThreePointZero.DataD[1, i7] -= (a * i7);
                    }
                    // センターの長さ
                    if (SplitD % 2 == 0)
                    {
                        // The two diagonals cross at the centre, so their middle heights must
                        // agree. diff is diagonal 1's middle height, and ans is the slope that,
                        // taken out of diagonal 0, moves diagonal 0's middle onto diff. With even
                        // SplitD the single middle point is used, e.g. SplitD 8 uses index 4 and
                        // divides by 4.
                        diff = resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)(SplitD / 2))];
                        ans = (resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)(SplitD / 2))] - diff) / (SplitD / 2);
                    }
                    else
                    {
                        // With odd SplitD the middle lies between two points, so each diagonal
                        // uses the mean of its two nearest points and the slope is divided by
                        // SplitD / 2.0; e.g. SplitD 9 averages indices 4 and 5 and divides by 4.5.
                        diff = (resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)(SplitD / 2))] + resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)(SplitD / 2)) + 1]) / 2;
                        ans = ((resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)(SplitD / 2))] + resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)(SplitD / 2)) + 1]) / 2 - diff) / (SplitD / 2.0);
                    }
                    // Taking ans times i off diagonal 0 keeps its start at zero and moves its far
                    // end to -ans times SplitD, which becomes the height of the far corner in the
                    // next step; diagonal 1 keeps both ends at zero.
                    for (int i8 = 1; i8 <= SplitD; i8++)
                    {
                        resultsModel.ThreePointZero.DataD[0, i8] -= (ans * i8);
                    }

                    // 交点の算出(3Pointing)
                    resultsModel.ThreePointZero.DataXY[SplitX, SplitY] = resultsModel.ThreePointZero.DataD[0, SplitD];
                    // Diagonal 0 runs from corner (0, 0) to corner (SplitX, SplitY), so its end
                    // height is written into that corner (just above), and the right and top edges
                    // are tilted linearly from their zero start corners up to it. The loops stop
                    // before the corner, which is already set.
                    ans = (resultsModel.ThreePointZero.DataD[0, SplitD] / SplitY);
                    a = (resultsModel.ThreePointZero.DataD[0, SplitD] / SplitX);
                    for (int i9 = 1; i9 < SplitY; i9++)
                    {
                        resultsModel.ThreePointZero.DataXY[SplitX, i9] += ans * i9;
                    }
                    for (int i10 = 1; i10 < SplitX; i10++)
                    {
                        resultsModel.ThreePointZero.DataXY[i10, SplitY] += a * i10;
                    }

                    // ランダム測定の場合 合せ基準の交点測定値算出
                    if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                    {
                        // LatticeAndDiagonal adds the vertical centre line from data2 row 1,
                        // starting at the bottom edge in column SplitX / 2, and the horizontal
                        // centre line from data1 row 1, starting at the left edge in row SplitY /
                        // 2. Each is integrated with its pitch and bent to end on the opposite
                        // edge, as the Lattice rows are.
                        s[0] = resultsModel.ThreePointZero.DataXY[SplitX / 2, 0];
                        for (int i11 = 1; i11 <= SplitY; i11++)
                        {
                            s[i11] = data2[1, i11 - 1] * PitchY + s[i11 - 1];
                        }
                        ans = (s[SplitY] - resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY]) / SplitY;
                        for (int i12 = 1; i12 < SplitY; i12++)
                        {
                            // The point where the vertical line crosses the centre row goes into
                            // CenterY instead of the grid. The test against SplitY / 2.0 can only
                            // match when SplitY is even, e.g. SplitY 6 stores index 3 in CenterY;
                            // with odd SplitY every inner point goes into the grid.
                            if (i12 == SplitY / 2.0)
                            {
                                resultsModel.ThreePointZero.CenterY = s[i12] - ans * i12;
                            }
                            else
                            {
                                resultsModel.ThreePointZero.DataXY[SplitX / 2, i12] = s[i12] - ans * i12;
                            }
                        }
                        // The horizontal centre line starts from the left edge in row SplitY / 2
                        // and is bent to end on the right edge in that row.
                        s[0] = resultsModel.ThreePointZero.DataXY[0, SplitY / 2];
                        for (int i13 = 1; i13 <= SplitX; i13++)
                        {
                            s[i13] = data1[1, i13 - 1] * PitchX + s[i13 - 1];
                        }
                        ans = (s[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY / 2]) / SplitX;
                        for (int i14 = 1; i14 < SplitX; i14++)
                        {
                            // The crossing at column SplitX / 2 is kept in CenterX, so the centre
                            // ends up with one estimate from each centre line, and SetIntersection
                            // later adds a third from the diagonals.
                            if (i14 == SplitX / 2.0)
                            {
                                resultsModel.ThreePointZero.CenterX = s[i14] - ans * i14;
                            }
                            else
                            {
                                resultsModel.ThreePointZero.DataXY[i14, SplitY / 2] = s[i14] - ans * i14;
                            }
                        }
                    }
                    break;
                // ThreePointing: only the x = 0 edge is read along Y, and every row is integrated
                // from it along X; no separate right edge exists to close the rows onto.
                case Models.MeasureMethod.ThreePointing:
                    {
                        #region  第0近似の算出
                        // ３点合せ基準の差分データの格納
                        for (int y = 1; y <= SplitY; y++)
                        {
                            // The x = 0 edge is integrated from the zero at index 0 using data2
                            // row 0.
                            resultsModel.ThreePointZero.DataXY[0, y] = data2[0, y - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, y - 1];
                        }
                        // ３点合せ基準の第0近似算出
                        ans = (resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY);
                        // This levels the x = 0 edge so both of its ends are zero.
                        for (int y1 = 1; y1 <= SplitY; y1++)
                        {
                            resultsModel.ThreePointZero.DataXY[0, y1] -= (ans * y1);
                        }
                        // Rows are integrated over their full length, including x = SplitX, so the
                        // right column comes directly from the readings.
                        for (int y2 = 0; y2 <= SplitY; y2++)
                        {
                            // 各行に対する傾き差の算出
                            for (int x = 1; x <= SplitX; x++)
                            {
                                resultsModel.ThreePointZero.DataXY[x, y2] = data1[y2, x - 1] * PitchX + resultsModel.ThreePointZero.DataXY[x - 1, y2];
                            }
                        }
                        // ３点合せ基準の第0近似算出
                        ans = (resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX);
                        // A single slope, taken from the bottom row's end, is removed from every
                        // row, so only (SplitX, 0) is forced to zero and the other rows' right
                        // ends stay where their readings put them. The three corners (0, 0), (0,
                        // SplitY) and (SplitX, 0) end at zero.
                        for (int y3 = 0; y3 <= SplitY; y3++)
                        {
                            for (int x1 = 0; x1 <= SplitX; x1++)
                            {
                                resultsModel.ThreePointZero.DataXY[x1, y3] -= (ans * x1);
                            }
                        }
                        #endregion
                        break;
                    }
            }

            // 3Pointing最大最小値チェック
            var r = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD, null, null);
            // The centre estimates are not passed, so they are left out of this range; because
            // MaxAndMin starts from zero, TallestDifference also never drops below the largest
            // distance of a measured point from the zero reference.
            resultsModel.ThreePointZero.TallestDifference = r.Max - r.Min;
            return resultsModel;
        }

        /// <summary>
        ///  Ｘ、Ｙ方向合せ幾面計算
        /// 変位値データを渡すこと
        /// </summary>
        public Models.ResultsModel ThreePointReferencesByDisplacementValue(Models.ResultsModel resultsModel)
        {
            // BaseData型
            double[,] data1 = resultsModel.BaseDataX;
            // Here the readings are heights, not steps: each line holds SplitX + 1 or SplitY + 1
            // values indexed from 0, and every line is shifted so its first value is zero instead
            // of being summed. PitchX and PitchY are not used in this method.
            double[,] data2 = resultsModel.BaseDataY;
            double[,] data4 = resultsModel.BaseDataD;

            // Holds one entry per point up to the split limit on either axis.
            double[] s = new double[MaxSplit + 1];
            // aBase holds each line's first reading while that line is shifted, and in later steps
            // is reused as a second slope or as the diagonal start value.
            double ans, aBase;
            int index1;
            double diff;
            Models.MeasureMethod enumIndex1 = Method;
            switch (enumIndex1)
            {
                case Models.MeasureMethod.Lattice:
                    {
                        #region  第0近似の算出
                        // ３点合せ基準の差分データの格納
                        aBase = data2[0, 0];
                        // The left edge becomes data2 row 0 minus its first value, so DataXY[0, 0]
                        // is exactly zero; e.g. readings 5, 7, 6 give 0, 2, 1.
                        for (int y = 0; y <= SplitY; y++)
                        {
                            resultsModel.ThreePointZero.DataXY[0, y] = data2[0, y] - aBase;
                        }

                        // The right edge is shifted the same way from data2 row 1, independently
                        // of the left edge.
                        aBase = data2[1, 0];
                        for (int y = 0; y <= SplitY; y++)
                        {
                            resultsModel.ThreePointZero.DataXY[SplitX, y] = data2[1, y] - aBase;
                        }

                        // ３点合せ基準の第0近似算出
                        ans = (resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY);
                        // As in the slope version, the left edge's end slope is removed from both
                        // edges; the loop starts at 0, where the term is zero.
                        for (int y1 = 0; y1 <= SplitY; y1++)
                        {
                            resultsModel.ThreePointZero.DataXY[0, y1] -= (ans * y1);
                            resultsModel.ThreePointZero.DataXY[SplitX, y1] -= (ans * y1);
                        }
                        for (int y = 0; y <= SplitY; y++)
                        {
                            // 各行に対する傾き差の算出
                            aBase = data1[y, 0];
                            // Row y is shifted so its first reading lands on the left-edge height:
                            // s[x] = reading - (first reading - left height). s[0] is never set
                            // because only inner points are written from s.
                            for (int x = 1; x <= SplitX; x++)
                            {
                                s[x] = (data1[y, x] - (aBase - resultsModel.ThreePointZero.DataXY[0, y]));
                            }
                            // 第0近似の算出
                            ans = (s[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, y]) / SplitX;
                            // The difference between the row's end and the right-edge height is
                            // spread linearly along the row, as in the slope version.
                            for (int x1 = 1; x1 < SplitX; x1++)
                            {
                                resultsModel.ThreePointZero.DataXY[x1, y] = s[x1] - (ans * x1);
                            }
                        }
                        #endregion
                        break;
                    }
                // Same sequence as the slope version: edges, level each edge, diagonals, match the
                // diagonal middles, then pull the right and top edges up to the far corner; only
                // the way each line is built differs.
                case Models.MeasureMethod.Diagonal:
                case Models.MeasureMethod.LatticeAndDiagonal:
                    if (data4 == null)
                    {
                        throw new InvalidOperationException($"対角線測定値がnull値です。");
                    }
                    // index1 selects row 1 for Diagonal and row 2 for LatticeAndDiagonal, in both
                    // data1 and data2.
                    index1 = Method == Models.MeasureMethod.Diagonal ? 1 : 2;
                    // ３点合せ基準の差分データの格納
                    aBase = data2[0, 0];
                    for (int y = 0; y <= SplitY; y++)
                    {
                        resultsModel.ThreePointZero.DataXY[0, y] = data2[0, y] - aBase;
                    }
                    // The far Y edge is shifted from its own first reading.
                    aBase = data2[index1, 0];
                    for (int y = 0; y <= SplitY; y++)
                    {
                        resultsModel.ThreePointZero.DataXY[SplitX, y] = data2[index1, y] - aBase;
                    }

                    // ３点合せ基準の第0近似算出
                    ans = (resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY);
                    // Each Y edge gets its own end slope; aBase is reused here as the right edge's
                    // slope, and both edges end at zero.
                    aBase = (resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitY);
                    for (int y = 1; y <= SplitY; y++)
                    {
                        resultsModel.ThreePointZero.DataXY[0, y] -= (ans * y);
                        resultsModel.ThreePointZero.DataXY[SplitX, y] -= (aBase * y);
                    }
                    // The bottom and top rows are shifted from their first readings. Index 0 of
                    // each is left as the edge value already there, zero at (0, 0) and zero up to
                    // rounding at (0, SplitY), so both rows start level with the Y edges.
                    aBase = data1[0, 0];
                    for (int x = 1; x <= SplitX; x++)
                    {
                        // ３点合せ基準の差分測定値表作成
                        resultsModel.ThreePointZero.DataXY[x, 0] = data1[0, x] - aBase;
                    }

                    // The top row uses data1 row index1, the same row choice as the far Y edge.
                    aBase = data1[index1, 0];
                    for (int x = 1; x <= SplitX; x++)
                    {
                        resultsModel.ThreePointZero.DataXY[x, SplitY] = data1[index1, x] - aBase;
                    }
                    // ３点合せ基準の第0近似
                    ans = (resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX);
                    // After this, all four corners are zero.
                    aBase = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitX;
                    for (int x = 1; x <= SplitX; x++)
                    {
                        resultsModel.ThreePointZero.DataXY[x, 0] -= (ans * x);
                        resultsModel.ThreePointZero.DataXY[x, SplitY] -= (aBase * x);
                    }
                    // Both diagonals are shifted to start at zero and then levelled end to end.
                    aBase = data4[0, 0];
                    for (int i = 0; i <= SplitD; i++)
                    {
                        resultsModel.ThreePointZero.DataD[0, i] = data4[0, i] - aBase;
                    }
                    aBase = data4[1, 0];
                    for (int i = 0; i <= SplitD; i++)
                    {
                        resultsModel.ThreePointZero.DataD[1, i] = data4[1, i] - aBase;
                    }
                    // ３点合せ基準の第0近似算出（ダイアゴナル）
                    ans = (resultsModel.ThreePointZero.DataD[0, SplitD] / SplitD);
                    aBase = (resultsModel.ThreePointZero.DataD[1, SplitD] / SplitD);
                    for (int i = 1; i <= SplitD; i++)
                    {
                        resultsModel.ThreePointZero.DataD[0, i] -= (ans * i);
                        resultsModel.ThreePointZero.DataD[1, i] -= (aBase * i);
                    }
                    // センターの長さ
                    if (SplitD % 2 == 0)
                    {
                        // Centre matching is the same as in the slope version: diagonal 0 is
                        // tilted so its middle meets diagonal 1's, averaging the two nearest
                        // points when SplitD is odd.
                        diff = resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)(SplitD / 2))];
                        ans = (resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)(SplitD / 2))] - diff) / (SplitD / 2);
                    }
                    else
                    {
                        diff = (resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)(SplitD / 2))] + resultsModel.ThreePointZero.DataD[1, (int)Math.Truncate((double)(SplitD / 2)) + 1]) / 2;
                        ans = ((resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)(SplitD / 2))] + resultsModel.ThreePointZero.DataD[0, (int)Math.Truncate((double)(SplitD / 2)) + 1]) / 2 - diff) / (SplitD / 2.0);
                    }
                    // The loop starts at 0, where the removed term is zero.
                    for (int i = 0; i <= SplitD; i++)
                    {
                        resultsModel.ThreePointZero.DataD[0, i] -= (ans * i);
                    }
                    // 交点の算出(3Pointing)
                    resultsModel.ThreePointZero.DataXY[SplitX, SplitY] = resultsModel.ThreePointZero.DataD[0, SplitD];
                    // The far corner takes diagonal 0's end height, and the right and top edges
                    // are tilted from their zero start corners up to it.
                    ans = (resultsModel.ThreePointZero.DataD[0, SplitD] / SplitY);
                    aBase = (resultsModel.ThreePointZero.DataD[0, SplitD] / SplitX);
                    for (int y = 1; y < SplitY; y++)
                    {
                        resultsModel.ThreePointZero.DataXY[SplitX, y] += ans * y;
                    }
                    for (int x = 1; x < SplitX; x++)
                    {
                        resultsModel.ThreePointZero.DataXY[x, SplitY] += aBase * x;
                    }

                    // ランダム測定の場合 合せ基準の交点測定値算出
                    if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                    {
                        // Centre lines are shifted onto the bottom edge at column SplitX / 2 and
                        // the left edge at row SplitY / 2, then closed onto the opposite edges.
                        aBase = data2[1, 0];
                        for (int y = 1; y <= SplitY; y++)
                        {
                            s[y] = data2[1, y] - (aBase - resultsModel.ThreePointZero.DataXY[SplitX / 2, 0]);
                        }
                        ans = ((s[SplitY] - resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY]) / SplitY);
                        for (int y = 1; y < SplitY; y++)
                        {
                            // This test uses integer division, so with odd SplitY the point at
                            // index SplitY / 2 rounded down is stored in CenterY; e.g. SplitY 5
                            // stores index 2 there and leaves that grid cell unwritten.
                            if (y == SplitY / 2)
                            {
                                resultsModel.ThreePointZero.CenterY = s[y] - ans * y;
                            }
                            else
                            {
                                resultsModel.ThreePointZero.DataXY[SplitX / 2, y] = s[y] - ans * y;
                            }
                        }
                        // The horizontal centre line uses data1 row 1 and starts from the left
                        // edge at row SplitY / 2.
                        aBase = data1[1, 0];
                        for (int x = 1; x <= SplitX; x++)
                        {
                            s[x] = data1[1, x] - (aBase - resultsModel.ThreePointZero.DataXY[0, SplitY / 2]);
                        }
                        ans = ((s[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY / 2]) / SplitX);
                        for (int x = 1; x < SplitX; x++)
                        {
                            // The same integer test places the column SplitX / 2 crossing in
                            // CenterX, e.g. SplitX 5 stores index 2 there.
                            if (x == (SplitX / 2))
                            {
                                resultsModel.ThreePointZero.CenterX = s[x] - ans * x;
                            }
                            else
                            {
                                resultsModel.ThreePointZero.DataXY[x, SplitY / 2] = s[x] - ans * x;
                            }
                        }
                    }
                    break;
                // ThreePointing: the x = 0 edge is shifted and levelled, then every row is shifted
                // onto it over its full length.
                case Models.MeasureMethod.ThreePointing:
                    {
                        #region  第0近似の算出
                        // ３点合せ基準の差分データの格納
                        aBase = data2[0, 0];
                        for (int y = 0; y <= SplitY; y++)
                        {
                            // The x = 0 edge starts at exactly zero; its far end is brought to
                            // zero next.
                            resultsModel.ThreePointZero.DataXY[0, y] = data2[0, y] - aBase;
                        }
                        // ３点合せ基準の第0近似算出
                        ans = (resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY);
                        for (int y1 = 1; y1 <= SplitY; y1++)
                        {
                            resultsModel.ThreePointZero.DataXY[0, y1] -= (ans * y1);
                        }
                        // Every row, including rows 0 and SplitY, is rebuilt from data1.
                        for (int y = 0; y <= SplitY; y++)
                        {
                            // 各行に対する傾き差の算出
                            aBase = data1[y, 0];
                            for (int x = 1; x <= SplitX; x++)
                            {
                                // Each row is shifted so its first reading sits on the left-edge
                                // height; no closing onto a right edge follows.
                                resultsModel.ThreePointZero.DataXY[x, y] = data1[y, x] - (aBase - resultsModel.ThreePointZero.DataXY[0, y]);
                            }
                        }
                        // ３点合せ基準の第0近似算出
                        ans = (resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX);
                        // One slope from the bottom row's end is removed from all rows, zeroing
                        // (SplitX, 0) while leaving column 0 unchanged.
                        for (int y = 0; y <= SplitY; y++)
                        {
                            for (int x = 1; x <= SplitX; x++)
                            {
                                resultsModel.ThreePointZero.DataXY[x, y] -= (ans * x);
                            }
                        }
                        #endregion
                        break;
                    }
            }

            // 3Pointing最大最小値チェック
            var r = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD, null, null);
            // Same range rule as the slope version: centres excluded, zero always inside the
            // range.
            resultsModel.ThreePointZero.TallestDifference = r.Max - r.Min;
            return resultsModel;
        }

        /// <summary>
        /// 最小領域法による直線度測定
        /// 矩形   ４辺測定,
        /// 対角線測定, 全数測定（この３種類は実測定）
        /// 点群距離測定
        /// </summary>
        public Models.ResultsModel MinimumZone(Models.ResultsModel resultsModel, string restoreX, string restoreY)
        {
            // Receives 1 from SetIntersection when the centre height is the mean of two diagonal
            // points, otherwise 0, and is passed on so the formatter knows whether a grid centre
            // exists.
            int cnt;
            // Sized for the largest grid allowed by the split limit plus the 1-based start.
            int[] s = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];
            // s, t and sign form the 1-based list of candidate extreme points rebuilt each pass.
            // sign 1 or -1 is a grid point at (s, t) = (x, y); 2 or -2 is a diagonal point with s
            // the diagonal (0 or 1) and t its index. Positive values mark the top of the zone,
            // negative the bottom.
            int[] t = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];
            int[] sign = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];
            // Counts search passes across the whole call; a restart does not reset it, and the
            // thresholds at 400, 1000, 4000, 5000 and 5001 all read it.
            int intDaiCount = 0;
            double max, min;

            // 誤差改善のため
            double dbl_X = 0, dbl_Y = 0;
            // Zone widths sampled during pass 1000 and pass 5000; comparing them in pass 5001
            // decides whether the search restarts.
            double d1_MaxAtai = 0, d2_MaxAtai = 0;

            // d and e are tilt constants: in the restore branch the total rise across X and across
            // Y, in the search branch the rise per grid step used to level the corners.
            double dblBiasX, dblBiasY, d, e;

            MaxMin localMaxAndMin;

            // flg2 changes the acceptance test once the search has restarted; restart abandons the
            // current search and begins again from ThreePointZero.
            bool flg1, flg2 = false, restart;
            int intCenter;
            // Max1 is the zone width that a trial tilt must beat; dblDiaX and dblDiaY hold the
            // grid position of the first point of the current pair, dblKyoyouti and dblH that of
            // the second.
            double Max1, dblDiaX = 0, dblDiaY = 0, dblKyoyouti = 0;
            // dblS and dblT form the direction of the trial tilt, normalised so its larger
            // component is 1.
            double dblH = 0, dblS, dblT;
            double FEnty;
            // dblTasi and dblD hold the tilted trial grid and diagonals, so MinimumZone itself
            // changes only when a tilt is accepted; they are sized by MaxSplit, not by the actual
            // splits.
            double[,] dblTasi = new double[MaxSplit + 1, MaxSplit + 1];
            double[,] dblD = new double[2, MaxSplit + 1];

            bool boo4;
            // Trial tilted centre values for LatticeAndDiagonal; for the other methods they stay
            // zero and MaxAndMin does not read them.
            double dbl_X1 = 0, dbl_Y1 = 0;
            // Number of candidate points found in the current pass; the pair loop and the stop
            // tests read it.
            int intFlatness;

            // When both restore strings are non-empty, the search is skipped and the stored tilt
            // constants are applied directly to ThreePointZero.
            if (restoreX != string.Empty && restoreY != string.Empty)
            {
                // 前回最小領域法用データ
                if (restoreX.Contains(".") && !restoreX.Contains("E") && !restoreX.Contains("D"))
                {
                    // Appending zeros after the decimal part leaves the parsed value unchanged:
                    // e.g. "0.25" becomes "0.250000000000", still 0.25. Strings containing "E" or
                    // "D", or with no point, are parsed as they are.
                    d = double.Parse(restoreX + "0000000000");
                }
                else
                {
                    d = double.Parse(restoreX);
                }
                if (restoreY.Contains(".") && !restoreY.Contains("E") && !restoreY.Contains("D"))
                {
                    e = double.Parse(restoreY + "0000000000");
                }
                else
                {
                    e = double.Parse(restoreY);
                }

                // 最小領域法の定数を設定する場合用の計算
                Models.MeasureMethod enumIndex1 = Method;
                switch (enumIndex1)
                {
                    case Models.MeasureMethod.Lattice:
                    case Models.MeasureMethod.ThreePointing:
                        // A full grid gets the plane x times d / SplitX plus y times e / SplitY,
                        // so d is the rise at x = SplitX and e the rise at y = SplitY; e.g. SplitX
                        // 4 and d 0.8 add 0.2 per column.
                        for (int y = 0; y <= SplitY; y++)
                        {
                            for (int x = 0; x <= SplitX; x++)
                            {
                                resultsModel.MinimumZone.DataXY[x, y] = resultsModel.ThreePointZero.DataXY[x, y] + (x * d / SplitX) + (y * e / SplitY);
                            }
                        }
                        break;
                    case Models.MeasureMethod.Diagonal:
                    case Models.MeasureMethod.LatticeAndDiagonal:
                        // Diagonal methods tilt only the measured lines, using the same plane at
                        // each point: the bottom row gets only the X term, the top row adds the
                        // full e, the left column only the Y term and the right column adds the
                        // full d.
                        for (int x = 0; x <= SplitX; x++)
                        {
                            resultsModel.MinimumZone.DataXY[x, 0] = resultsModel.ThreePointZero.DataXY[x, 0] + x * d / SplitX;
                            resultsModel.MinimumZone.DataXY[x, SplitY] = resultsModel.ThreePointZero.DataXY[x, SplitY] + x * d / SplitX + e;
                        }
                        for (int y = 0; y <= SplitY; y++)
                        {
                            resultsModel.MinimumZone.DataXY[0, y] = resultsModel.ThreePointZero.DataXY[0, y] + y * e / SplitY;
                            resultsModel.MinimumZone.DataXY[SplitX, y] = resultsModel.ThreePointZero.DataXY[SplitX, y] + d + y * e / SplitY;
                        }
                        // Diagonal 0 runs from (0, 0) to (SplitX, SplitY), so it rises from 0 to d
                        // + e; diagonal 1 runs from (0, SplitY) to (SplitX, 0), so it goes from e
                        // to d. e.g. SplitD 10 and i 5 add (d + e) / 2 to both, the plane's value
                        // at the centre.
                        for (int i = 0; i <= SplitD; i++)
                        {
                            resultsModel.MinimumZone.DataD[0, i] = resultsModel.ThreePointZero.DataD[0, i] + i * (d + e) / SplitD;
                            resultsModel.MinimumZone.DataD[1, i] = resultsModel.ThreePointZero.DataD[1, i] + i * d / SplitD + (SplitD - i) * e / SplitD;
                        }
                        if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                        {
                            // The centre row and column lie halfway across, so they get e / 2 and
                            // d / 2 plus their own running term; the crossing cell is skipped
                            // because its values live in CenterX and CenterY.
                            for (int x = 0; x <= SplitX; x++)
                            {
                                // 行下辺
                                if (x != SplitX / 2)
                                {
                                    resultsModel.MinimumZone.DataXY[x, SplitY / 2] = resultsModel.ThreePointZero.DataXY[x, SplitY / 2] + x * d / SplitX + e / 2;
                                }
                            }
                            for (int y = 0; y <= SplitY; y++)
                            {
                                // 列左辺
                                if (y != SplitY / 2)
                                {
                                    resultsModel.MinimumZone.DataXY[SplitX / 2, y] = resultsModel.ThreePointZero.DataXY[SplitX / 2, y] + d / 2 + y * e / SplitY;
                                }
                            }
                            // センター
                            resultsModel.MinimumZone.CenterX = resultsModel.ThreePointZero.CenterX + (d + e) / 2;
                            // Both centre estimates get the plane's value at the centre, (d + e) /
                            // 2.
                            resultsModel.MinimumZone.CenterY = resultsModel.ThreePointZero.CenterY + (d + e) / 2;
                        }
                        break;
                }
            }
            else
            {
                #region
                // 差が最少となるよう
                while (true)
                {
                    // Each pass of this outer loop starts from ThreePointZero again. It repeats
                    // only after a restart, which can happen once, since the trigger needs
                    // intDaiCount to equal 5001 and the count only grows.
                    flg1 = false;
                    restart = false;
                    // d and e are per-step slopes that each take off half of the far corner's
                    // height, so corners (0, 0) and (SplitX, SplitY) become zero and the other two
                    // corners both become minus half the corner height, leaving each diagonal with
                    // level ends. e.g. corner 6, SplitX 3, SplitY 2 give d 1 and e 1.5.
                    d = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2 / SplitX;
                    e = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2 / SplitY;
                    // (1)３点合せ後の基準線から差が最少となるよう定数を設定 (第1近似)
                    for (int x = 0; x <= SplitX; x++)
                    {
                        for (int y = 0; y <= SplitY; y++)
                        {
                            // The same levelled value seeds EqualDiagonal, its CenterZero copy and
                            // the working MinimumZone grid; every cell is written here, measured
                            // or not.
                            dblBiasX = resultsModel.ThreePointZero.DataXY[x, y] - (d * x) - (e * y);
                            resultsModel.EqualDiagonal.DataXY[x, y] = dblBiasX;
                            resultsModel.EqualDiagonal_CenterZero.DataXY[x, y] = dblBiasX;
                            resultsModel.MinimumZone.DataXY[x, y] = dblBiasX;
                        }
                    }
                    if (Method == Models.MeasureMethod.Diagonal || Method == Models.MeasureMethod.LatticeAndDiagonal)
                    {
                        for (int i = 0; i <= SplitD; i++)
                        {
                            // Diagonal 0 loses a straight line ending at the corner height, and
                            // diagonal 1 a constant half corner height, so both match the levelled
                            // corners at their ends.
                            dblBiasX = resultsModel.ThreePointZero.DataD[0, i] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitD * i;
                            dblBiasY = resultsModel.ThreePointZero.DataD[1, i] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2;
                            resultsModel.EqualDiagonal.DataD[0, i] = dblBiasX;
                            resultsModel.EqualDiagonal_CenterZero.DataD[0, i] = dblBiasX;
                            resultsModel.MinimumZone.DataD[0, i] = dblBiasX;
                            resultsModel.EqualDiagonal.DataD[1, i] = dblBiasY;
                            resultsModel.EqualDiagonal_CenterZero.DataD[1, i] = dblBiasY;
                            resultsModel.MinimumZone.DataD[1, i] = dblBiasY;
                        }
                        if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                        {
                            // Each centre estimate is lowered by half the corner height, the value
                            // of the levelling plane at the centre; a missing estimate stays null.
                            double? dxycx = resultsModel.ThreePointZero.CenterX.HasValue ? resultsModel.ThreePointZero.CenterX.Value - (resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2) : null;
                            double? dxycy = resultsModel.ThreePointZero.CenterY.HasValue ? resultsModel.ThreePointZero.CenterY.Value - (resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2) : null;
                            resultsModel.EqualDiagonal.CenterX = dxycx;
                            resultsModel.EqualDiagonal_CenterZero.CenterX = dxycx;
                            resultsModel.MinimumZone.CenterX = dxycx;
                            resultsModel.EqualDiagonal.CenterY = dxycy;
                            resultsModel.EqualDiagonal_CenterZero.CenterY = dxycy;
                            resultsModel.MinimumZone.CenterY = dxycy;
                        }
                    }

                    // 規格で評価
                    var r = MaxAndMin(resultsModel.EqualDiagonal.DataXY, resultsModel.EqualDiagonal.DataD, null, null);
                    // The equal-diagonal spreads are measured here, without the centre estimates,
                    // before the minimum-zone search changes anything.
                    resultsModel.EqualDiagonal.TallestDifference = r.Max - r.Min;

                    r = MaxAndMin(resultsModel.EqualDiagonal_CenterZero.DataXY, resultsModel.EqualDiagonal_CenterZero.DataD, null, null);
                    resultsModel.EqualDiagonal_CenterZero.TallestDifference = r.Max - r.Min;

                    // Each pass lists the points near the top and bottom of the current zone,
                    // looks for a pair whose tilt narrows the zone, applies that tilt to
                    // MinimumZone and repeats; a pass in which no pair helps ends the loop.
                    do
                    {
                        boo4 = false;
                        #region  直線探索準備
                        intDaiCount = intDaiCount + 1;
                        MaxMin c = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);
                        // Points within 0.004 of the current highest or lowest value count as
                        // contacts: e.g. Max 1.000 gives a threshold of 0.996, so 0.997 is listed
                        // as a top contact.
                        max = c.Max - 0.004;
                        min = c.Min + 0.004;
                        intFlatness = 0;
                        Models.MeasureMethod enumIndex1 = Method;
                        switch (enumIndex1)
                        {
                            case Models.MeasureMethod.Lattice:
                            case Models.MeasureMethod.ThreePointing:
                                // Full grids: every cell is checked, row by row.
                                for (int y = 0; y <= SplitY; y++)
                                {
                                    for (int x = 0; x <= SplitX; x++)
                                    {
                                        if (resultsModel.MinimumZone.DataXY[x, y] >= max)
                                        {
                                            intFlatness = intFlatness + 1;
                                            //「＋」
                                            sign[intFlatness] = 1;
                                            s[intFlatness] = x;
                                            t[intFlatness] = y;

                                        }
                                        else if (resultsModel.MinimumZone.DataXY[x, y] <= min)
                                        {
                                            intFlatness = intFlatness + 1;
                                            // 「−」
                                            sign[intFlatness] = -1;
                                            s[intFlatness] = x;
                                            t[intFlatness] = y;
                                        }
                                    }
                                }
                                break;
                            case Models.MeasureMethod.Diagonal:
                            case Models.MeasureMethod.LatticeAndDiagonal:
                                // 抜け
                                for (int lines = 0; lines <= 1; lines++)
                                {
                                    // Bottom and top rows, all columns including the corners.
                                    for (int i = 0; i <= SplitX; i++)
                                    {
                                        // 4線上
                                        if (resultsModel.MinimumZone.DataXY[i, lines * SplitY] >= max)
                                        {
                                            intFlatness = intFlatness + 1;
                                            sign[intFlatness] = 1;
                                            s[intFlatness] = i;
                                            t[intFlatness] = lines * SplitY;
                                        }
                                        else if (resultsModel.MinimumZone.DataXY[i, lines * SplitY] <= min)
                                        {
                                            intFlatness = intFlatness + 1;
                                            sign[intFlatness] = -1;
                                            s[intFlatness] = i;
                                            t[intFlatness] = lines * SplitY;
                                        }
                                    }
                                }
                                for (int lines = 0; lines <= 1; lines++)
                                {
                                    // Left and right columns without their corners, which the rows
                                    // already listed.
                                    for (int i = 1; i < SplitY; i++)
                                    {
                                        if (resultsModel.MinimumZone.DataXY[lines * SplitX, i] >= max)
                                        {
                                            intFlatness = intFlatness + 1;
                                            sign[intFlatness] = 1;
                                            s[intFlatness] = lines * SplitX;
                                            t[intFlatness] = i;
                                        }
                                        else if (resultsModel.MinimumZone.DataXY[lines * SplitX, i] <= min)
                                        {
                                            intFlatness = intFlatness + 1;
                                            sign[intFlatness] = -1;
                                            s[intFlatness] = lines * SplitX;
                                            t[intFlatness] = i;
                                        }
                                    }
                                }
                                for (int lines = 0; lines <= 1; lines++)
                                {
                                    // Inner diagonal points only, since the diagonal ends are the
                                    // corners. On diagonal 1 the index SplitD / 2 is skipped, so
                                    // with even SplitD the shared middle point is listed once,
                                    // from diagonal 0.
                                    for (int i = 1; i < SplitD; i++)
                                    {
                                        if (lines == 0 || i != SplitD / 2)
                                        {
                                            if (resultsModel.MinimumZone.DataD[lines, i] >= max)
                                            {
                                                intFlatness = intFlatness + 1;
                                                // Diagonal points are marked with 2 or -2 so the
                                                // pair loop converts their index into a grid
                                                // position.
                                                sign[intFlatness] = 2;
                                                s[intFlatness] = lines;
                                                t[intFlatness] = i;
                                            }
                                            else if (resultsModel.MinimumZone.DataD[lines, i] <= min)
                                            {
                                                intFlatness = intFlatness + 1;
                                                sign[intFlatness] = -2;
                                                s[intFlatness] = lines;
                                                t[intFlatness] = i;
                                            }
                                        }
                                    }
                                }
                                if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                                {
                                    // Centre row and column of LatticeAndDiagonal, skipping the
                                    // crossing cell.
                                    for (int i = 1; i < SplitX; i++)
                                    {
                                        if (i != SplitX / 2)
                                        {
                                            if (resultsModel.MinimumZone.DataXY[i, SplitY / 2] >= max)
                                            {
                                                intFlatness = intFlatness + 1;
                                                sign[intFlatness] = 1;
                                                s[intFlatness] = i;
                                                t[intFlatness] = SplitY / 2;
                                            }
                                            else if (resultsModel.MinimumZone.DataXY[i, SplitY / 2] <= min)
                                            {
                                                intFlatness = intFlatness + 1;
                                                sign[intFlatness] = -1;
                                                s[intFlatness] = i;
                                                t[intFlatness] = SplitY / 2;
                                            }
                                        }
                                    }
                                    for (int i = 1; i < SplitY; i++)
                                    {
                                        if (i != SplitY / 2)
                                        {
                                            if (resultsModel.MinimumZone.DataXY[SplitX / 2, i] >= max)
                                            {
                                                intFlatness = intFlatness + 1;
                                                sign[intFlatness] = 1;
                                                s[intFlatness] = SplitX / 2;
                                                t[intFlatness] = i;
                                            }
                                            else if (resultsModel.MinimumZone.DataXY[SplitX / 2, i] <= min)
                                            {
                                                intFlatness = intFlatness + 1;
                                                sign[intFlatness] = -1;
                                                s[intFlatness] = SplitX / 2;
                                                t[intFlatness] = i;
                                            }
                                        }
                                    }
                                    // Both centre estimates are listed at the centre cell, so that
                                    // position can appear twice; a null estimate compares false in
                                    // both tests and is left out.
                                    if (resultsModel.MinimumZone.CenterX >= max)
                                    {
                                        intFlatness = intFlatness + 1;
                                        sign[intFlatness] = 1;
                                        s[intFlatness] = SplitX / 2;
                                        t[intFlatness] = SplitY / 2;
                                    }
                                    else if (resultsModel.MinimumZone.CenterX <= min)
                                    {
                                        intFlatness = intFlatness + 1;
                                        sign[intFlatness] = -1;
                                        s[intFlatness] = SplitX / 2;
                                        t[intFlatness] = SplitY / 2;
                                    }
                                    if (resultsModel.MinimumZone.CenterY >= max)
                                    {
                                        intFlatness = intFlatness + 1;
                                        sign[intFlatness] = 1;
                                        s[intFlatness] = SplitX / 2;
                                        t[intFlatness] = SplitY / 2;
                                    }
                                    else if (resultsModel.MinimumZone.CenterY <= min)
                                    {
                                        intFlatness = intFlatness + 1;
                                        sign[intFlatness] = -1;
                                        s[intFlatness] = SplitX / 2;
                                        t[intFlatness] = SplitY / 2;
                                    }
                                }
                                break;
                        }
                        // The current zone width is the benchmark each trial tilt is measured
                        // against.
                        Max1 = c.Max - c.Min;
                        #endregion

                        // 直線あてハメループ
                        for (int j1 = 1; j1 < intFlatness; j1++)
                        {
                            // Pairs are tried in list order, j1 before k1, and the first pair
                            // whose tilt moves the coefficients ends both loops. Grid candidates
                            // use their (x, y) directly.
                            if (sign[j1] == 1 || sign[j1] == -1)
                            {
                                dblDiaX = s[j1];
                                dblDiaY = t[j1];
                            }
                            else if (sign[j1] == 2 || sign[j1] == -2)
                            {
                                if (s[j1] == 0)
                                {
                                    // A diagonal index becomes a fractional grid position:
                                    // diagonal 0 runs from (0, 0) to (SplitX, SplitY), diagonal 1
                                    // from (0, SplitY) to (SplitX, 0). e.g. SplitX 4, SplitY 2,
                                    // SplitD 8 and index 2 give (1, 0.5) on diagonal 0 and (1,
                                    // 1.5) on diagonal 1.
                                    dblDiaX = (double)SplitX / (double)SplitD * t[j1];
                                    dblDiaY = (double)SplitY / (double)SplitD * t[j1];
                                }
                                else if (s[j1] == 1)
                                {
                                    dblDiaX = (double)SplitX / (double)SplitD * t[j1];
                                    dblDiaY = SplitY - (double)SplitY / (double)SplitD * t[j1];
                                }
                            }

                            for (int k1 = j1 + 1; k1 <= intFlatness; k1++)
                            {
                                if (sign[k1] == 1 || sign[k1] == -1)
                                {
                                    // The second point of the pair is converted the same way.
                                    dblKyoyouti = s[k1];
                                    dblH = t[k1];
                                }
                                else if (sign[k1] == 2 || sign[k1] == -2)
                                {
                                    if (s[k1] == 0)
                                    {
                                        dblKyoyouti = (double)SplitX / (double)SplitD * t[k1];
                                        dblH = (double)SplitY / (double)SplitD * t[k1];
                                    }
                                    else if (s[k1] == 1)
                                    {
                                        dblKyoyouti = (double)SplitX / (double)SplitD * t[k1];
                                        dblH = SplitY - (double)SplitY / (double)SplitD * t[k1];
                                    }
                                }
                                //点1と点2の位置→線ベクトル　盤の実際の大きさをいれてやる　グローバル変数　Pitchx Pitchy
                                dblS = (dblKyoyouti - dblDiaX) * PitchX;
                                // The vector between the two points (set just above) is in real
                                // lengths. It is scaled so its larger component is 1 while keeping
                                // its direction: e.g. (-4, 2) becomes (1, -0.5); a zero component
                                // makes the other 1, and equal sizes give (1, 1) or (1, -1).
                                dblT = (dblH - dblDiaY) * PitchY;
                                if (dblS == 0)
                                {
                                    dblT = 1;
                                }
                                else if (dblT == 0)
                                {
                                    dblS = 1;
                                }
                                else
                                {
                                    if (Math.Abs(dblS) == Math.Abs(dblT))
                                    {
                                        if (dblS * dblT > 0)
                                        {
                                            dblT = 1;
                                        }
                                        else
                                        {
                                            dblT = -1;
                                        }
                                        dblS = 1;
                                    }
                                    else if (Math.Abs(dblS) > Math.Abs(dblT))
                                    {
                                        dblT = dblT / dblS;
                                        dblS = 1;
                                    }
                                    else if (Math.Abs(dblS) < Math.Abs(dblT))
                                    {
                                        dblS = dblS / dblT;
                                        dblT = 1;
                                    }
                                }
                                // Two points on the same side, e.g. signs 1 and 2, get the vector
                                // turned a quarter turn, (S, T) to (T, -S), so after the rescaling
                                // below the tilt raises or lowers both by the same amount; for
                                // opposite sides the tilt acts along the line joining them and
                                // changes their gap.
                                if (sign[j1] * sign[k1] > 0)
                                {
                                    FEnty = dblS;
                                    dblS = dblT;
                                    dblT = -1 * FEnty;
                                }

                                // The Y part is rescaled by SplitY times PitchY over SplitX times
                                // PitchX because a tilt adds x times dbl_X / SplitX plus y times
                                // dbl_Y / SplitY; with this ratio the tilt's real-length gradient
                                // points along (S, T). The vector is then normalised again in the
                                // same way.
                                dblT = (double)(dblT * SplitY * PitchY / (SplitX * PitchX));
                                if (dblS == 0)
                                {
                                    dblT = 1;
                                }
                                else if (dblT == 0)
                                {
                                    dblS = 1;
                                }
                                else
                                {
                                    if (Math.Abs(dblS) == Math.Abs(dblT))
                                    {
                                        if (dblS * dblT > 0)
                                        {
                                            dblT = 1;
                                        }
                                        else
                                        {
                                            dblT = -1;
                                        }
                                        dblS = 1;
                                    }
                                    else if (Math.Abs(dblS) > Math.Abs(dblT))
                                    {
                                        dblT = dblT / dblS;
                                        dblS = 1;
                                    }
                                    else if (Math.Abs(dblS) < Math.Abs(dblT))
                                    {
                                        dblS = dblS / dblT;
                                        dblT = 1;
                                    }
                                }
                                // Tries the direction both ways from a zero tilt: t1 = 0 adds the
                                // steps and t1 = 1 subtracts them.
                                for (int t1 = 0; t1 <= 1; t1++)
                                {
                                    dbl_X = 0;
                                    dbl_Y = 0;
                                    // Starting step size; it is divided by 5 before first use, so
                                    // the steps are 2000, 400, 80 and so on down to 10000 / 5^12,
                                    // about 0.00004.
                                    double oikomi = 10000;
                                    // Moves a coefficient by one step along rotateRate: direction
                                    // 0 adds, any other value subtracts. Calling it with t1 - 1
                                    // gives -1 or 0 and so reverses the step last taken with t1.
                                    double CalcCoefficient(double coefficient, double rotateRate, int direction)
                                    {
                                        if (direction == 0)
                                        {
                                            coefficient = coefficient + oikomi * rotateRate;
                                        }
                                        else
                                        {
                                            coefficient = coefficient - oikomi * rotateRate;
                                        }
                                        return coefficient;
                                    }
                                    // 少数４位までを求める為のループ　取りまとめ法
                                    for (int iAntei = 1; iAntei <= 12; iAntei++)
                                    {
                                        // Coarse-to-fine line search run twelve times: step while
                                        // the zone narrows, undo the step that failed, shrink the
                                        // step by five and go on from there.
                                        oikomi = oikomi / 5;
                                        while (true)
                                        {
                                            // Both coefficients move together in the ratio dblS to
                                            // dblT, so the tilt keeps the direction chosen for
                                            // this pair.
                                            dbl_X = CalcCoefficient(dbl_X, dblS, t1);
                                            dbl_Y = CalcCoefficient(dbl_Y, dblT, t1);

                                            Models.MeasureMethod enumIndex4 = Method;
                                            switch (enumIndex4)
                                            {
                                                case Models.MeasureMethod.Lattice:
                                                case Models.MeasureMethod.ThreePointing:
                                                    // Trial grid: the same plane as the restore branch,
                                                    // with dbl_X and dbl_Y as the rises at x = SplitX
                                                    // and y = SplitY.
                                                    for (int y = 0; y <= SplitY; y++)
                                                    {
                                                        for (int x = 0; x <= SplitX; x++)
                                                        {
                                                            dblTasi[x, y] = resultsModel.MinimumZone.DataXY[x, y] + (x * dbl_X / SplitX) + (y * dbl_Y / SplitY);
                                                        }
                                                    }
                                                    break;
                                                case Models.MeasureMethod.Diagonal:
                                                case Models.MeasureMethod.LatticeAndDiagonal:
                                                    // For diagonal methods only the measured lines and
                                                    // both diagonals are tilted, with the same per-point
                                                    // terms as the restore branch.
                                                    for (int x = 0; x <= SplitX; x++)
                                                    {
                                                        dblTasi[x, 0] = resultsModel.MinimumZone.DataXY[x, 0] + (x * dbl_X / SplitX);
                                                        dblTasi[x, SplitY] = resultsModel.MinimumZone.DataXY[x, SplitY] + (x * dbl_X / SplitX) + dbl_Y;
                                                    }
                                                    for (int y = 0; y <= SplitY; y++)
                                                    {
                                                        dblTasi[0, y] = resultsModel.MinimumZone.DataXY[0, y] + (y * dbl_Y / SplitY);
                                                        dblTasi[SplitX, y] = resultsModel.MinimumZone.DataXY[SplitX, y] + dbl_X + (y * dbl_Y / SplitY);
                                                    }
                                                    for (int i = 0; i <= SplitD; i++)
                                                    {
                                                        dblD[0, i] = resultsModel.MinimumZone.DataD[0, i] + (i * (dbl_X + dbl_Y) / SplitD);
                                                        dblD[1, i] = resultsModel.MinimumZone.DataD[1, i] + (i * dbl_X / SplitD) + ((SplitD - i) * dbl_Y / SplitD);
                                                    }
                                                    if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                                                    {
                                                        for (int x = 0; x <= SplitX; x++)
                                                        {
                                                            // 行下辺
                                                            if (x != SplitX / 2)
                                                            {
                                                                dblTasi[x, SplitY / 2] = resultsModel.MinimumZone.DataXY[x, SplitY / 2] + (x * dbl_X / SplitX) + dbl_Y / 2;
                                                            }
                                                        }
                                                        for (int y = 0; y <= SplitY; y++)
                                                        {
                                                            // 列左辺
                                                            if (y != SplitY / 2)
                                                            {
                                                                dblTasi[SplitX / 2, y] = resultsModel.MinimumZone.DataXY[SplitX / 2, y] + dbl_X / 2 + (y * dbl_Y / SplitY);
                                                            }
                                                        }
                                                        // センター
                                                        dbl_X1 = resultsModel.MinimumZone.CenterX.Value + (dbl_X + dbl_Y) / 2;
                                                        // The tilt at the centre is (dbl_X + dbl_Y) / 2,
                                                        // added to both centre estimates.
                                                        dbl_Y1 = resultsModel.MinimumZone.CenterY.Value + (dbl_X + dbl_Y) / 2;
                                                    }
                                                    break;
                                            }

                                            // The trial width includes the trial centre values,
                                            // which MaxAndMin reads only for LatticeAndDiagonal.
                                            MaxMin localMaxMin = MaxAndMin(dblTasi, dblD, dbl_X1, dbl_Y1);
                                            double localMax = localMaxMin.Max;
                                            double localMin = localMaxMin.Min;
                                            // Max1 is sampled during passes 1000 and 5000; these
                                            // tests run on every trial step but depend only on the
                                            // pass count, so the last step in that pass leaves the
                                            // value kept.
                                            if (intDaiCount == 1000)
                                            {
                                                d1_MaxAtai = Max1;
                                            }
                                            if (intDaiCount == 5000)
                                            {
                                                d2_MaxAtai = Max1;
                                            }
                                            // In pass 5001, if the width fell by no more than
                                            // 0.0001 between passes 1000 and 5000, the search
                                            // starts over with flg2 set. Since the pass count is
                                            // never reset, this fires at most once.
                                            if (intDaiCount == 5001 && d2_MaxAtai >= d1_MaxAtai - 0.0001)
                                            {
                                                flg2 = true;
                                                // 0.0001ミリの精度になったので、判定を変えて探査をやり直します
                                                restart = true;
                                                break;
                                            }
                                            // After the restart a step is rejected only when it
                                            // widens the zone, so equal widths are accepted and
                                            // the search can move across a flat stretch.
                                            if (flg2)
                                            {
                                                if (flg1 == false)
                                                {
                                                    // ４線探査
                                                    if (Max1 < (localMax - localMin))
                                                    {
                                                        break;
                                                    }
                                                    Max1 = (localMax - localMin);
                                                }
                                                else
                                                {
                                                    // 周邊８線探査
                                                    if (Max1 < (localMax - localMin))
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Before the restart a step must narrow the zone by
                                                // more than 1e-10; a tie or a wider zone ends
                                                // stepping at this size, and an accepted width
                                                // becomes the new benchmark.
                                                if (flg1 == false)
                                                {
                                                    // ４線探査
                                                    if (Math.Abs(Max1 - (localMax - localMin)) < 0.0000000001 || Max1 < (localMax - localMin))
                                                    {
                                                        break;
                                                    }
                                                    Max1 = (localMax - localMin);
                                                }
                                                else
                                                {
                                                    // 周邊８線探査
                                                    if (Max1 + 0.00000000001 < (localMax - localMin))
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        // A restart unwinds every loop up to the outer while.
                                        if (restart)
                                        {
                                            break;
                                        }
                                        // Undoes the step that failed, so the next smaller step
                                        // starts from the last accepted tilt.
                                        dbl_X = CalcCoefficient(dbl_X, dblS, t1 - 1);
                                        dbl_Y = CalcCoefficient(dbl_Y, dblT, t1 - 1);
                                    }
                                    if (restart)
                                    {
                                        break;
                                    }
                                    // Any tilt left after all twelve step sizes means this pair
                                    // narrowed the zone. Values within 1e-9 of zero count as no
                                    // tilt, which absorbs the rounding left when every step was
                                    // added and then taken back.
                                    if (Math.Abs(dbl_X) > 0.000000001 || Math.Abs(dbl_Y) > 0.000000001) //どちらかの値がゼロでない場合
                                    {
                                        boo4 = true;
                                        break;
                                    }
                                }
                                // An accepted tilt or a restart leaves the pair loops at once, so
                                // later pairs are not tried in this pass.
                                if (boo4 || restart)
                                {
                                    break;
                                }
                            }
                            if (boo4 || restart)
                            {
                                break;
                            }
                        }
                        // 各用計算ループ抜け
                        if (restart)
                        {
                            break;
                        }
                        // No pair narrowed the zone: count how many centre values sit at an
                        // extreme, then decide whether the contacts found are enough to stop.
                        if (boo4 == false)
                        {
                            #region 満たされない場合の対応
                            // intCenter counts CenterX, CenterY and, for even SplitD, diagonal 0's
                            // middle point; all three describe the centre and each can be in the
                            // candidate list.
                            intCenter = 0;
                            if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                            {
                                if (resultsModel.MinimumZone.CenterX >= max || resultsModel.MinimumZone.CenterX <= min)
                                {
                                    intCenter = intCenter + 1;
                                }
                                if (resultsModel.MinimumZone.CenterY >= max || resultsModel.MinimumZone.CenterY <= min)
                                {
                                    intCenter = intCenter + 1;
                                }
                                // With even SplitD, diagonal 0's middle point is a listed
                                // candidate, so it counts as a third centre value.
                                if (SplitD % 2 == 0)
                                {
                                    if (resultsModel.MinimumZone.DataD[0, SplitD / 2] >= max || resultsModel.MinimumZone.DataD[0, SplitD / 2] <= min)
                                    {
                                        intCenter = intCenter + 1;
                                    }
                                }
                            }

                            //最大値で計算を続ける場合の終了条件
                            if (((intCenter == 0 || intCenter == 1) && intFlatness >= 4) || (intCenter == 2 && intFlatness >= 5) || (intCenter == 3 && intFlatness >= 6) || intDaiCount > 400)
                            {
                                // Stop when enough contacts exist: four with at most one centre
                                // value, five with two, six with three, or after more than 400
                                // passes. e.g. five candidates of which CenterX and CenterY are
                                // two pass the second test.
                                break;
                            }
                            // Otherwise flg1 is set, which also ends the do loop after this pass.
                            flg1 = true;
                            #endregion
                        }

                        //最大値でおさまった場合の終了条件
                        if (intFlatness >= 4 && intDaiCount > 4000)
                        {
                            // Caps the number of passes once at least four contacts exist.
                            break;
                        }

                        // An accepted tilt is rebuilt from the final coefficients, because the
                        // last trial computed was the rejected step, and then written into
                        // MinimumZone; the next pass starts from it with a zero tilt.
                        if (boo4)
                        {
                            #region 完了の場合の処理
                            Models.MeasureMethod enumIndex2 = Method;
                            switch (enumIndex2)
                            {
                                case Models.MeasureMethod.Lattice:
                                case Models.MeasureMethod.ThreePointing:
                                    for (int y = 0; y <= SplitY; y++)
                                    {
                                        for (int x = 0; x <= SplitX; x++)
                                        {
                                            dblTasi[x, y] = resultsModel.MinimumZone.DataXY[x, y] + (x * dbl_X / SplitX) + (y * dbl_Y / SplitY);
                                        }
                                    }
                                    break;
                                case Models.MeasureMethod.Diagonal:
                                case Models.MeasureMethod.LatticeAndDiagonal:
                                    for (int x = 0; x <= SplitX; x++)
                                    {
                                        dblTasi[x, 0] = resultsModel.MinimumZone.DataXY[x, 0] + (x * dbl_X / SplitX);
                                        dblTasi[x, SplitY] = resultsModel.MinimumZone.DataXY[x, SplitY] + (x * dbl_X / SplitX) + dbl_Y;
                                    }
                                    for (int y = 0; y <= SplitY; y++)
                                    {
                                        dblTasi[0, y] = resultsModel.MinimumZone.DataXY[0, y] + (y * dbl_Y / SplitY);
                                        dblTasi[SplitX, y] = resultsModel.MinimumZone.DataXY[SplitX, y] + dbl_X + (y * dbl_Y / SplitY);
                                    }
                                    for (int i = 0; i <= SplitD; i++)
                                    {
                                        dblD[0, i] = resultsModel.MinimumZone.DataD[0, i] + (i * (dbl_X + dbl_Y) / SplitD);
                                        dblD[1, i] = resultsModel.MinimumZone.DataD[1, i] + (i * dbl_X / SplitD) + ((SplitD - i) * dbl_Y / SplitD);
                                    }
                                    if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                                    {
                                        for (int x = 0; x <= SplitX; x++)
                                        {
                                            // 行下辺
                                            if (x != SplitX / 2)
                                            {
                                                dblTasi[x, SplitY / 2] = resultsModel.MinimumZone.DataXY[x, SplitY / 2] + (x * dbl_X / SplitX) + dbl_Y / 2;
                                            }
                                        }
                                        for (int y = 0; y <= SplitY; y++)
                                        {
                                            // 列左辺
                                            if (y != SplitY / 2)
                                            {
                                                dblTasi[SplitX / 2, y] = resultsModel.MinimumZone.DataXY[SplitX / 2, y] + dbl_X / 2 + (y * dbl_Y / SplitY);
                                            }
                                        }
                                        // センター
                                        dbl_X1 = resultsModel.MinimumZone.CenterX.Value + (dbl_X + dbl_Y) / 2;
                                        dbl_Y1 = resultsModel.MinimumZone.CenterY.Value + (dbl_X + dbl_Y) / 2;
                                    }
                                    break;
                            }
                            Models.MeasureMethod enumIndex3 = Method;
                            switch (enumIndex3)
                            {
                                case Models.MeasureMethod.Lattice:
                                case Models.MeasureMethod.ThreePointing:
                                    for (int y = 0; y <= SplitY; y++)
                                    {
                                        for (int x = 0; x <= SplitX; x++)
                                        {
                                            resultsModel.MinimumZone.DataXY[x, y] = dblTasi[x, y];
                                        }
                                    }
                                    break;
                                case Models.MeasureMethod.Diagonal:
                                case Models.MeasureMethod.LatticeAndDiagonal:
                                    // Only measured cells are copied back, so unmeasured cells
                                    // keep their levelled values from the start of the search.
                                    for (int x = 0; x <= SplitX; x++)
                                    {
                                        resultsModel.MinimumZone.DataXY[x, 0] = dblTasi[x, 0];
                                        resultsModel.MinimumZone.DataXY[x, SplitY] = dblTasi[x, SplitY];
                                    }
                                    for (int y = 0; y <= SplitY; y++)
                                    {
                                        resultsModel.MinimumZone.DataXY[0, y] = dblTasi[0, y];
                                        resultsModel.MinimumZone.DataXY[SplitX, y] = dblTasi[SplitX, y];
                                    }
                                    for (int i = 0; i <= SplitD; i++)
                                    {
                                        resultsModel.MinimumZone.DataD[0, i] = dblD[0, i];
                                        resultsModel.MinimumZone.DataD[1, i] = dblD[1, i];
                                    }
                                    if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                                    {
                                        for (int x = 0; x <= SplitX; x++)
                                        {
                                            // 行下辺
                                            if (x != SplitX / 2)
                                            {
                                                resultsModel.MinimumZone.DataXY[x, SplitY / 2] = dblTasi[x, SplitY / 2];
                                            }
                                        }
                                        for (int y = 0; y <= SplitY; y++)
                                        {
                                            // 列左辺
                                            if (y != SplitY / 2)
                                            {
                                                resultsModel.MinimumZone.DataXY[SplitX / 2, y] = dblTasi[SplitX / 2, y];
                                            }
                                        }
                                        resultsModel.MinimumZone.CenterX = dbl_X1;
                                        resultsModel.MinimumZone.CenterY = dbl_Y1;
                                    }
                                    break;
                            }
                            #endregion
                        }
                    } while (!flg1);
                    // A restart repeats the whole search from ThreePointZero with flg2 set.
                    if (restart)
                    {
                        continue;
                    }
                    break;
                }
                #endregion

                restoreX = (resultsModel.MinimumZone.DataXY[SplitX, 0] - resultsModel.ThreePointZero.DataXY[SplitX, 0]).ToString();
                restoreY = (resultsModel.MinimumZone.DataXY[0, SplitY] - resultsModel.ThreePointZero.DataXY[0, SplitY]).ToString();
            }

            // 最大・最小値チェック
            // 中心調整前の値をコピー
            for (int x = 0; x <= SplitX; x++)
            {
                // MinimumZone_CenterZero starts as an exact copy, including the centre estimates;
                // CenterZeroConversion later shifts it when the diagonal centre is not zero.
                for (int y = 0; y <= SplitY; y++)
                {
                    resultsModel.MinimumZone_CenterZero.DataXY[x, y] = resultsModel.MinimumZone.DataXY[x, y];
                }
            }
            for (int x = 0; x < 2; x++)
            {
                for (int y = 0; y <= SplitD; y++)
                {
                    resultsModel.MinimumZone_CenterZero.DataD[x, y] = resultsModel.MinimumZone.DataD[x, y];
                }
            }
            resultsModel.MinimumZone_CenterZero.CenterX = resultsModel.MinimumZone.CenterX;
            resultsModel.MinimumZone_CenterZero.CenterY = resultsModel.MinimumZone.CenterY;

            // Flatness is the spread including the centre estimates and the zero MaxAndMin starts
            // from, taken before SetIntersection writes the centre cell and before the CenterZero
            // shift.
            localMaxAndMin = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);
            resultsModel.MinimumZone.Flatness = localMaxAndMin.Max - localMaxAndMin.Min;

            localMaxAndMin = MaxAndMin(resultsModel.MinimumZone_CenterZero.DataXY, resultsModel.MinimumZone_CenterZero.DataD, resultsModel.MinimumZone_CenterZero.CenterX, resultsModel.MinimumZone_CenterZero.CenterY);
            resultsModel.MinimumZone_CenterZero.Flatness = localMaxAndMin.Max - localMaxAndMin.Min;

            // Order matters: SetIntersection sets CenterD and the centre cell that
            // CenterZeroConversion reads, and both must finish before CheckIntersectionError
            // builds the strings from the final values.
            resultsModel = SetIntersection(resultsModel, out cnt);

            resultsModel = CenterZeroConversion(resultsModel);

            resultsModel = CheckIntersectionError(resultsModel, cnt);

            // Every XY grid and its string grid go through ArrayHelper.Transpose just before
            // returning; all calculations above use the [x, y] layout.
            resultsModel.ThreePointZero.DataXY = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.ThreePointZero.DataXY);
            resultsModel.ThreePointZero.DataXY_String = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.ThreePointZero.DataXY_String);
            resultsModel.EqualDiagonal.DataXY = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.EqualDiagonal.DataXY);
            resultsModel.EqualDiagonal.DataXY_String = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.EqualDiagonal.DataXY_String);
            resultsModel.EqualDiagonal_CenterZero.DataXY = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.EqualDiagonal_CenterZero.DataXY);
            resultsModel.EqualDiagonal_CenterZero.DataXY_String = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.EqualDiagonal_CenterZero.DataXY_String);
            resultsModel.MinimumZone.DataXY = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.MinimumZone.DataXY);
            resultsModel.MinimumZone.DataXY_String = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.MinimumZone.DataXY_String);
            resultsModel.MinimumZone_CenterZero.DataXY = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.MinimumZone_CenterZero.DataXY);
            resultsModel.MinimumZone_CenterZero.DataXY_String = Talrovel.Common.Helpers.ArrayHelper.Transpose(resultsModel.MinimumZone_CenterZero.DataXY_String);
            return resultsModel;
        }

        /// <summary>
        /// MaxAndMinReturnValueType
        /// </summary>
        struct MaxMin
        {
            /// <summary>
            /// Highest and lowest values found by MaxAndMin; Max is never below zero and Min never
            /// above it, because the scan starts from zero.
            /// </summary>
            public double Max;
            public double Min;
        }

        /// <summary>
        /// MaxAndMin
        /// </summary>
        private MaxMin MaxAndMin(double[,] xyData, double[,] dData, double? dxycx, double? dxycy)
        {
            // Both bounds start at zero, so the range always includes the zero reference: e.g.
            // values 0.3 and 0.5 give Max 0.5 and Min 0.
            double intDataMax = 0;
            double intDataMin = 0;
            MaxMin returnMaxMin;
            Models.MeasureMethod enumIndex1 = Method;
            // Only cells that hold readings for the current Method are scanned; dData and the
            // centre arguments are ignored for Lattice and ThreePointing.
            switch (enumIndex1)
            {
                case Models.MeasureMethod.Lattice:
                case Models.MeasureMethod.ThreePointing:
                    {
                        #region 格子測定・３点合せのみの場合の最大・最小値
                        for (int y = 0; y <= SplitY; y++)
                        {
                            for (int x = 0; x <= SplitX; x++)
                            {
                                intDataMax = Math.Max(xyData[x, y], intDataMax);
                                intDataMin = Math.Min(xyData[x, y], intDataMin);
                            }
                        }
                        break;
                        #endregion
                    }
                case Models.MeasureMethod.Diagonal:
                case Models.MeasureMethod.LatticeAndDiagonal:
                    // 抜け補正を行う場合
                    for (int lines = 0; lines <= 1; lines++)
                    {
                        // 4線上
                        for (int xy = 0; xy <= SplitX; xy++)
                        {
                            // Diagonal methods: bottom and top rows, then left and right columns
                            // (corners are seen twice, which does not change the result), then
                            // every point of both diagonals.
                            intDataMax = Math.Max(xyData[xy, lines * SplitY], intDataMax);
                            intDataMin = Math.Min(xyData[xy, lines * SplitY], intDataMin);
                        }
                    }
                    for (int lines = 0; lines <= 1; lines++)
                    {
                        for (int xy = 0; xy <= SplitY; xy++)
                        {
                            intDataMax = Math.Max(xyData[lines * SplitX, xy], intDataMax);
                            intDataMin = Math.Min(xyData[lines * SplitX, xy], intDataMin);
                        }
                    }
                    for (int lines = 0; lines <= 1; lines++)
                    {
                        for (int i = 0; i <= SplitD; i++)
                        {
                            intDataMax = Math.Max(dData[lines, i], intDataMax);
                            intDataMin = Math.Min(dData[lines, i], intDataMin);
                        }
                    }
                    // LatticeAndDiagonal adds the centre row and column, skipping the crossing
                    // cell, and each centre estimate that is not null.
                    if (Method == Models.MeasureMethod.LatticeAndDiagonal)
                    {
                        for (int i = 0; i <= SplitX; i++)
                        {
                            if (i != SplitX / 2)
                            {
                                intDataMax = Math.Max(xyData[i, SplitY / 2], intDataMax);
                                intDataMin = Math.Min(xyData[i, SplitY / 2], intDataMin);
                            }
                        }
                        for (int i = 0; i <= SplitY; i++)
                        {
                            if (i != SplitY / 2)
                            {
                                intDataMax = Math.Max(xyData[SplitX / 2, i], intDataMax);
                                intDataMin = Math.Min(xyData[SplitX / 2, i], intDataMin);
                            }
                        }
                        if (dxycx != null)
                        {
                            intDataMax = Math.Max(dxycx.Value, intDataMax);
                            intDataMin = Math.Min(dxycx.Value, intDataMin);
                        }
                        if (dxycy != null)
                        {
                            intDataMax = Math.Max(dxycy.Value, intDataMax);
                            intDataMin = Math.Min(dxycy.Value, intDataMin);
                        }
                    }
                    break;
            }
            returnMaxMin.Max = intDataMax;
            returnMaxMin.Min = intDataMin;
            return returnMaxMin;
        }

        /// <summary>
        /// 原点調整
        /// </summary>
        private Models.ResultsModel CenterZeroConversion(Models.ResultsModel resultsModel)
        {

            // Only the diagonal methods have a centre height to move to zero; the other methods
            // return the model unchanged.
            if (Method == Models.MeasureMethod.ThreePointing || Method == Models.MeasureMethod.Lattice)
            {
                return resultsModel;
            }
            double dblC1, dblC2;

            // 対角線補正の近似直線を対角線の中間点に設定する処理
            if (resultsModel.EqualDiagonal.CenterD == null)
            {
                // Without an equal-diagonal centre, both CenterZero sets keep their current
                // values.
                return resultsModel;
            }
            // dblC1 is the negated centre height in both sign cases: e.g. CenterD -0.3 gives 0.3
            // and 0.3 gives -0.3, so adding it brings the centre to zero.
            if (resultsModel.EqualDiagonal.CenterD > 0)
            {
                dblC1 = -(double)resultsModel.EqualDiagonal.CenterD!;
            }
            else if (resultsModel.EqualDiagonal.CenterD < 0)
            {
                dblC1 = Math.Abs((double)resultsModel.EqualDiagonal.CenterD);
            }
            else
            {
                dblC1 = 0;
            }
            // The same for the minimum-zone centre; a null value compares false in both tests and
            // gives 0.
            if (resultsModel.MinimumZone.CenterD > 0)
            {
                dblC2 = -(double)resultsModel.MinimumZone.CenterD!;
            }
            else if (resultsModel.MinimumZone.CenterD < 0)
            {
                dblC2 = Math.Abs((double)resultsModel.MinimumZone.CenterD);
            }
            else
            {
                dblC2 = 0;
            }

            int intI, intJ;
            // A zero offset skips the copy and leaves those CenterZero cells as they were;
            // otherwise every cell, measured or not, becomes the base set plus the offset.
            for (intI = 0; intI < SplitX + 1; intI++)
            {
                for (intJ = 0; intJ < SplitY + 1; intJ++)
                {
                    if (dblC1 != 0)
                    {
                        resultsModel.EqualDiagonal_CenterZero.DataXY[intI, intJ] = resultsModel.EqualDiagonal.DataXY[intI, intJ] + dblC1;
                    }
                    if (dblC2 != 0)
                    {
                        resultsModel.MinimumZone_CenterZero.DataXY[intI, intJ] = resultsModel.MinimumZone.DataXY[intI, intJ] + dblC2;
                    }
                }
            }
            for (intI = 0; intI < 2; intI++)
            {
                for (intJ = 0; intJ < SplitD + 1; intJ++)
                {
                    if (dblC1 != 0)
                    {
                        resultsModel.EqualDiagonal_CenterZero.DataD[intI, intJ] = resultsModel.EqualDiagonal.DataD[intI, intJ] + dblC1;
                    }
                    if (dblC2 != 0)
                    {
                        resultsModel.MinimumZone_CenterZero.DataD[intI, intJ] = resultsModel.MinimumZone.DataD[intI, intJ] + dblC2;
                    }
                }
            }
            // The centre values move by the same offset, so the CenterZero set's CenterD becomes
            // zero.
            if (dblC1 != 0)
            {
                resultsModel.EqualDiagonal_CenterZero.CenterD = resultsModel.EqualDiagonal.CenterD + dblC1;
                resultsModel.EqualDiagonal_CenterZero.CenterX = resultsModel.EqualDiagonal.CenterX + dblC1;
                resultsModel.EqualDiagonal_CenterZero.CenterY = resultsModel.EqualDiagonal.CenterY + dblC1;
            }
            if (dblC2 != 0)
            {
                resultsModel.MinimumZone_CenterZero.CenterD = resultsModel.MinimumZone.CenterD + dblC2;
                resultsModel.MinimumZone_CenterZero.CenterX = resultsModel.MinimumZone.CenterX + dblC2;
                resultsModel.MinimumZone_CenterZero.CenterY = resultsModel.MinimumZone.CenterY + dblC2;
            }

            return resultsModel;
        }

        /// <summary>
        /// SetIntersection
        /// </summary>
        /// <param name="cnt">対角線の分割数が奇数で、交点を左右の中間から求めた場合は1</param>
        private Models.ResultsModel SetIntersection(Models.ResultsModel resultsModel, out int cnt)
        {
            // cnt stays 0 unless the centre height comes from averaging two points.
            cnt = 0;
            if (Method == Models.MeasureMethod.Diagonal || Method == Models.MeasureMethod.LatticeAndDiagonal)
            {
                // Even SplitD: the centre height is diagonal 1's middle point, e.g. SplitD 8 uses
                // index 4; the reference methods made diagonal 0 meet this value.
                if (SplitD / 2.0 == Math.Truncate(SplitD / 2.0))
                {
                    // SplitD が偶数の場合
                    resultsModel.ThreePointZero.CenterD = resultsModel.ThreePointZero.DataD[1, SplitD / 2];
                    resultsModel.EqualDiagonal.CenterD = resultsModel.EqualDiagonal.DataD[1, SplitD / 2];
                    resultsModel.EqualDiagonal_CenterZero.CenterD = resultsModel.EqualDiagonal_CenterZero.DataD[1, SplitD / 2];
                    resultsModel.MinimumZone.CenterD = resultsModel.MinimumZone.DataD[1, SplitD / 2];
                    resultsModel.MinimumZone_CenterZero.CenterD = resultsModel.MinimumZone_CenterZero.DataD[1, SplitD / 2];

                    // The grid has a centre cell only when both splits are even, e.g. SplitX 4 and
                    // SplitY 6 give cell (2, 3); it then takes the diagonal centre height.
                    if ((SplitX % 2 == 0) && (SplitY % 2 == 0))
                    {
                        resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.ThreePointZero.CenterD!;
                        resultsModel.EqualDiagonal.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.EqualDiagonal.CenterD!;
                        resultsModel.EqualDiagonal_CenterZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.EqualDiagonal_CenterZero.CenterD!;
                        resultsModel.MinimumZone.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.MinimumZone.CenterD!;
                        resultsModel.MinimumZone_CenterZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.MinimumZone_CenterZero.CenterD!;
                    }
                }
                else
                {
                    // 左右の中間をとる
                    resultsModel.ThreePointZero.CenterD = (resultsModel.ThreePointZero.DataD[1, SplitD / 2] + resultsModel.ThreePointZero.DataD[1, SplitD / 2 + 1]) / 2;
                    // Odd SplitD: the mean of the two points around the middle, e.g. SplitD 9
                    // averages indices 4 and 5; cnt = 1 keeps the formatter from showing a grid
                    // centre cell.
                    resultsModel.EqualDiagonal.CenterD = (resultsModel.EqualDiagonal.DataD[1, SplitD / 2] + resultsModel.EqualDiagonal.DataD[1, SplitD / 2 + 1]) / 2;
                    resultsModel.EqualDiagonal_CenterZero.CenterD = (resultsModel.EqualDiagonal_CenterZero.DataD[1, SplitD / 2] + resultsModel.EqualDiagonal_CenterZero.DataD[1, SplitD / 2 + 1]) / 2;
                    resultsModel.MinimumZone.CenterD = (resultsModel.MinimumZone.DataD[1, SplitD / 2] + resultsModel.MinimumZone.DataD[1, SplitD / 2 + 1]) / 2;
                    resultsModel.MinimumZone_CenterZero.CenterD = (resultsModel.MinimumZone_CenterZero.DataD[1, SplitD / 2] + resultsModel.MinimumZone_CenterZero.DataD[1, SplitD / 2 + 1]) / 2;
                    cnt = 1;
                }
            }
            return resultsModel;
        }

        /// <summary>
        /// CheckIntersectionError
        /// </summary>
        private Models.ResultsModel CheckIntersectionError(Models.ResultsModel resultsModel, int kari)
        {
            // Works out how many integer digits each result set needs and formats all its values
            // as strings with a matching number of decimals.
            MaxMin threePointZero;
            MaxMin equalDiagonal;
            MaxMin minimumZone;

            threePointZero = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD, resultsModel.ThreePointZero.CenterX, resultsModel.ThreePointZero.CenterY);

            // The CenterZero sets reuse the extremes and digit counts of their base sets; each of
            // the five sets is then formatted with its own digit count and the shared kari value.
            equalDiagonal = MaxAndMin(resultsModel.EqualDiagonal.DataXY, resultsModel.EqualDiagonal.DataD, resultsModel.EqualDiagonal.CenterX, resultsModel.EqualDiagonal.CenterY);

            minimumZone = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);

            // The digit count is the length of the larger extreme rounded to an integer; Max is at
            // least 0 and Min at most 0, so no minus sign enters it. e.g. Max 12.7 and Min -3.2
            // give 13, two digits; Max 0.4 gives 0, one digit.
            resultsModel.ThreePointZero.IntegerDigitCount = threePointZero.Max >= Math.Abs(threePointZero.Min) ? Math.Truncate(threePointZero.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(threePointZero.Min) + 0.5).ToString().Length;
            resultsModel.EqualDiagonal.IntegerDigitCount = equalDiagonal.Max >= Math.Abs(equalDiagonal.Min) ? Math.Truncate(equalDiagonal.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(equalDiagonal.Min) + 0.5).ToString().Length;
            resultsModel.EqualDiagonal_CenterZero.IntegerDigitCount = equalDiagonal.Max >= Math.Abs(equalDiagonal.Min) ? Math.Truncate(equalDiagonal.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(equalDiagonal.Min) + 0.5).ToString().Length;
            resultsModel.MinimumZone.IntegerDigitCount = minimumZone.Max >= Math.Abs(minimumZone.Min) ? Math.Truncate(minimumZone.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(minimumZone.Min) + 0.5).ToString().Length;
            resultsModel.MinimumZone_CenterZero.IntegerDigitCount = minimumZone.Max >= Math.Abs(minimumZone.Min) ? Math.Truncate(minimumZone.Max + 0.5).ToString().Length : Math.Truncate(Math.Abs(minimumZone.Min) + 0.5).ToString().Length;

            (resultsModel.ThreePointZero.CenterX_String, resultsModel.ThreePointZero.CenterY_String, resultsModel.ThreePointZero.CenterD_String, resultsModel.ThreePointZero.DataXY_String, resultsModel.ThreePointZero.DataD_String) = PutNumberData(
                resultsModel.ThreePointZero.IntegerDigitCount,
                kari,
                resultsModel.ThreePointZero.CenterX,
                resultsModel.ThreePointZero.CenterY,
                resultsModel.ThreePointZero.CenterD,
                resultsModel.ThreePointZero.DataXY,
                resultsModel.ThreePointZero.DataD
                );
            (resultsModel.EqualDiagonal.CenterX_String, resultsModel.EqualDiagonal.CenterY_String, resultsModel.EqualDiagonal.CenterD_String, resultsModel.EqualDiagonal.DataXY_String, resultsModel.EqualDiagonal.DataD_String) = PutNumberData(
                resultsModel.EqualDiagonal.IntegerDigitCount,
                kari,
                resultsModel.EqualDiagonal.CenterX,
                resultsModel.EqualDiagonal.CenterY,
                resultsModel.EqualDiagonal.CenterD,
                resultsModel.EqualDiagonal.DataXY,
                resultsModel.EqualDiagonal.DataD
                );
            (resultsModel.EqualDiagonal_CenterZero.CenterX_String, resultsModel.EqualDiagonal_CenterZero.CenterY_String, resultsModel.EqualDiagonal_CenterZero.CenterD_String, resultsModel.EqualDiagonal_CenterZero.DataXY_String, resultsModel.EqualDiagonal_CenterZero.DataD_String) = PutNumberData(
                resultsModel.EqualDiagonal_CenterZero.IntegerDigitCount,
                kari,
                resultsModel.EqualDiagonal_CenterZero.CenterX,
                resultsModel.EqualDiagonal_CenterZero.CenterY,
                resultsModel.EqualDiagonal_CenterZero.CenterD,
                resultsModel.EqualDiagonal_CenterZero.DataXY,
                resultsModel.EqualDiagonal_CenterZero.DataD
                );
            (resultsModel.MinimumZone.CenterX_String, resultsModel.MinimumZone.CenterY_String, resultsModel.MinimumZone.CenterD_String, resultsModel.MinimumZone.DataXY_String, resultsModel.MinimumZone.DataD_String) = PutNumberData(
                resultsModel.MinimumZone.IntegerDigitCount,
                kari,
                resultsModel.MinimumZone.CenterX,
                resultsModel.MinimumZone.CenterY,
                resultsModel.MinimumZone.CenterD,
                resultsModel.MinimumZone.DataXY,
                resultsModel.MinimumZone.DataD
                );
            (resultsModel.MinimumZone_CenterZero.CenterX_String, resultsModel.MinimumZone_CenterZero.CenterY_String, resultsModel.MinimumZone_CenterZero.CenterD_String, resultsModel.MinimumZone_CenterZero.DataXY_String, resultsModel.MinimumZone_CenterZero.DataD_String) = PutNumberData(
                resultsModel.MinimumZone_CenterZero.IntegerDigitCount,
                kari,
                resultsModel.MinimumZone_CenterZero.CenterX,
                resultsModel.MinimumZone_CenterZero.CenterY,
                resultsModel.MinimumZone_CenterZero.CenterD,
                resultsModel.MinimumZone_CenterZero.DataXY,
                resultsModel.MinimumZone_CenterZero.DataD
                );
            return resultsModel;
        }

        /// <summary>
        /// Finds the lowest and highest numbers in a string grid and returns a copy with "@" before
        /// the lowest and "*" before the highest; cells that do not parse are copied unchanged.
        /// minValue and maxValue go in as extra bounds (NaN for none) and come out as the bounds
        /// found; a passed bound beyond every cell matches no cell, so that mark is not set. With
        /// no numeric cell they come out as double.MaxValue and double.MinValue.
        /// </summary>
        public static string[,] MarkMinMax(string[,] strArray, ref double maxValue, ref double minValue)
        {
            int rows = strArray.GetLength(0); ;
            int cols = strArray.GetLength(1); ;
            double[,] numericArray = new double[rows, cols];
            double localMax, localMin;

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    // Parsing uses the current culture's number format; strings such as "---" or
                    // "***" become NaN and are skipped below.
                    if (double.TryParse(strArray[i, j], out double result))
                    {
                        numericArray[i, j] = result;
                    }
                    else
                    {
                        numericArray[i, j] = double.NaN; // 数値以外はNaNにする
                    }
                }
            }

            // 最大値と最小値を見つける
            localMin = double.MaxValue;
            // Starting from the opposite extremes lets the first number replace both bounds.
            localMax = double.MinValue;
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    double value = numericArray[i, j];
                    if (!double.IsNaN(value))
                    {
                        // When a bound is passed in (not NaN), each value is compared against that
                        // bound and the running result, so the passed bounds also count as
                        // extremes.
                        if (!double.IsNaN(minValue))
                        {
                            localMin = Math.Min(localMin, Math.Min(minValue, value));
                        }
                        else
                        {
                            localMin = Math.Min(localMin, value);
                        }
                        if (!double.IsNaN(maxValue))
                        {
                            localMax = Math.Max(localMax, Math.Max(maxValue, value));
                        }
                        else
                        {
                            localMax = Math.Max(localMax, value);
                        }
                    }
                }
            }
            // The bounds are handed back through the ref parameters before the marks are placed.
            minValue = localMin;
            maxValue = localMax;
            string[,] returnStrArray = new string[rows, cols];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    // A value that parses as zero loses its leading minus, e.g. "-0.00" becomes
                    // "0.00". Marks follow the parsed value, so every cell equal to the lowest or
                    // highest value is marked, not only the first.
                    string?[,] strArray2 = new string[rows, cols];
                    strArray2[i, j] = strArray[i, j];
                    if (double.TryParse(strArray2[i, j], out double result))
                    {
                        if (result == 0 && strArray2[i, j]!.StartsWith("-"))
                        {
                            strArray2[i, j] = strArray2[i, j]!.Substring(1);
                        }
                        // When the lowest and highest are equal, a cell gets only "@" because this
                        // test comes first.
                        if (result == localMin)
                        {
                            returnStrArray[i, j] = "@" + strArray2[i, j];
                        }
                        else if (result == localMax)
                        {
                            returnStrArray[i, j] = "*" + strArray2[i, j];
                        }
                        else
                        {
                            returnStrArray[i, j] = strArray2[i, j]!;
                        }
                    }
                    else
                    {
                        // Unparsed cells are copied as they were.
                        returnStrArray[i, j] = strArray2[i, j]!;
                    }
                }
            }
            return returnStrArray;
        }

        /// <summary>
        /// Formats one result set for display. The digit count picks two decimals for up to three
        /// integer digits, one for four, none beyond; grid cells with no reading become "---". Only
        /// for LatticeAndDiagonal, it compares the three centre estimates at the shown precision:
        /// if any differs the centre cell shows "***" and the three centre strings are filled,
        /// otherwise they stay null. DataD strings are filled only for diagonal methods.
        /// </summary>
        private (string? centerX, string? centerY, string? centerD, string[,] dataXY, string[,] dataD) PutNumberData(int integerDigit, int kari, double? centerX, double? centerY, double? centerD, double[,] dataXY, double[,] dataD)
        {
            int centerDPlus100;
            int centerXPlus100;
            int centerYPlus100;
            // Set only for LatticeAndDiagonal when the centre estimates disagree at the displayed
            // precision.
            bool daiHosei = false;
            (string? centerX, string? centerY, string? centerD, string[,] dataXY, string[,] dataD) returnValues = (null, null, null, new string[dataXY.GetLength(0), dataXY.GetLength(1)], new string[dataD.GetLength(0), dataD.GetLength(1)]);
            if (Method == Models.MeasureMethod.LatticeAndDiagonal)
            {
                if (integerDigit <= 3)
                {
                    // Rounds to the displayed precision by scaling by 100, 10 or 1, adding 0.5 and
                    // casting, which truncates toward zero. e.g. CenterD 0.123 and CenterX 0.127
                    // give 12 and 13, so they differ and daiHosei is set.
                    centerDPlus100 = (int)((centerD!.Value * 100) + 0.5);
                    centerXPlus100 = (int)((centerX!.Value * 100) + 0.5);
                    centerYPlus100 = (int)((centerY!.Value * 100) + 0.5);
                }
                else if (integerDigit == 4)
                {
                    centerDPlus100 = (int)((centerD!.Value * 10) + 0.5);
                    centerXPlus100 = (int)((centerX!.Value * 10) + 0.5);
                    centerYPlus100 = (int)((centerY!.Value * 10) + 0.5);
                }
                else
                {
                    centerDPlus100 = (int)(centerD!.Value + 0.5);
                    centerXPlus100 = (int)(centerX!.Value + 0.5);
                    centerYPlus100 = (int)(centerY!.Value + 0.5);
                }
                // CenterD is compared with each of CenterX and CenterY; one difference is enough.
                if (centerDPlus100 != centerXPlus100 || centerDPlus100 != centerYPlus100)
                {
                    daiHosei = true;
                }
            }
            // x runs over Y positions and y over X positions, so dataXY is still read as [x
            // position, y position].
            for (int x = 0; x <= SplitY; x++)
            {
                for (int y = 0; y <= SplitX; y++)
                {
                    // Full grids: every cell is shown at the chosen precision.
                    if (Method == Models.MeasureMethod.Lattice || Method == Models.MeasureMethod.ThreePointing)
                    {
                        if (integerDigit <= 3)
                        {
                            returnValues.dataXY[y, x] = $"{dataXY[y, x]:F2}";
                        }
                        else if (integerDigit == 4)
                        {
                            returnValues.dataXY[y, x] = $"{dataXY[y, x]:F1}";
                        }
                        else
                        {
                            returnValues.dataXY[y, x] = $"{dataXY[y, x]:F0}";
                        }
                    }
                    else if (((Method == Models.MeasureMethod.Diagonal || Method == Models.MeasureMethod.LatticeAndDiagonal) && (x == 0 || x == SplitY || y == 0 || y == SplitX || (x == (double)SplitY / 2 && y == (double)SplitX / 2 && kari == 0))) || (Method == Models.MeasureMethod.LatticeAndDiagonal && (x == (double)SplitY / 2 && y != (double)SplitX / 2 || y == (double)SplitX / 2 && x != (double)SplitY / 2)))
                    {
                        // Shown cells for diagonal methods are the four edges and, when SplitX and
                        // SplitY are both even and kari is 0, the centre cell; LatticeAndDiagonal
                        // adds the centre row when SplitY is even and the centre column when
                        // SplitX is even. The centre cell prints "***" when daiHosei is set.
                        if ((y == (double)SplitX / 2 && x == (double)SplitY / 2) & daiHosei)
                        {
                            returnValues.dataXY[y, x] = "***";
                        }
                        else if (integerDigit <= 3)
                        {
                            returnValues.dataXY[y, x] = $"{dataXY[y, x]:F2}";
                        }
                        else if (integerDigit == 4)
                        {
                            returnValues.dataXY[y, x] = $"{dataXY[y, x]:F1}";
                        }
                        else
                        {
                            returnValues.dataXY[y, x] = $"{dataXY[y, x]:F0}";
                        }
                    }
                    else
                    {
                        // Cells with no reading are printed as "---".
                        returnValues.dataXY[y, x] = "---";
                    }
                }
            }
            // Diagonal strings exist only for the diagonal methods; for the others the DataD
            // string array keeps null entries.
            if (Method == Models.MeasureMethod.Diagonal || Method == Models.MeasureMethod.LatticeAndDiagonal)
            {
                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y <= SplitD; y++)
                    {
                        if (integerDigit <= 3)
                        {
                            returnValues.dataD[x, y] = $"{dataD[x, y]:F2}";
                        }
                        else if (integerDigit == 4)
                        {
                            returnValues.dataD[x, y] = $"{dataD[x, y]:F1}";
                        }
                        else
                        {
                            returnValues.dataD[x, y] = $"{dataD[x, y]:F0}";
                        }
                    }
                }
            }
            // Centre strings are filled only when the estimates disagree, in the same precision as
            // the grid.
            if (daiHosei)
            {
                if (integerDigit <= 3)
                {
                    returnValues.centerD = $"{centerD:F2}";
                    returnValues.centerY = $"{centerY:F2}";
                    returnValues.centerX = $"{centerX:F2}";
                }
                else if (integerDigit == 4)
                {
                    returnValues.centerD = $"{centerD:F1}";
                    returnValues.centerY = $"{centerY:F1}";
                    returnValues.centerX = $"{centerX:F1}";
                }
                else
                {
                    returnValues.centerD = $"{centerD:F0}";
                    returnValues.centerY = $"{centerY:F0}";
                    returnValues.centerX = $"{centerX:F0}";
                }
            }
            // The tuple returns the three centre strings (null when not filled) and the two string
            // grids, each sized like its numeric source.
            return returnValues;
        }
    }
}
