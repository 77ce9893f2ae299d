/*
 * Turns readings taken along the lines of a measured surface into height grids and flatness
 * values. The constructor sizes every result grid from the split counts, and either
 * ThreePointReferences (per-step slope readings, each multiplied by the pitch and summed) or
 * ThreePointReferencesByDisplacementValue (heights read at each point) then fills ThreePointZero
 * from the model's base data. MinimumZone must run after one of them, because it starts from the
 * ThreePointZero heights. It derives the equal-diagonal and minimum-zone maps, places the diagonal
 * intersection, shifts the center-zero copies, builds the display strings and finally transposes
 * every grid. The split counts, pitches and method are copied once in the constructor and bound
 * every loop, and MaxAndMin and bb are the shared helpers for extremes and text.
 */
using System;

using ValbeVio.Common.Helpers;
using ValbeVio.Measure.Flatness.Models;

using static System.Convert;
using static System.Math;

namespace ValbeVio.Measure.Flatness;

/// <summary>
/// Holds the grid shape and measuring method for one surface. Each public method reads and writes
/// the ResultsModel passed in, so that model must carry the arrays allocated by the constructor:
/// every loop runs to SplitX, SplitY and SplitD inclusive.
/// </summary>
public class FlatnessCalculation {
  /// <summary>
  /// Upper bound for any split count. The scratch line arrays in the three-point methods have
  /// MaxSplit + 1 entries, and the contact-point lists in MinimumZone have (MaxSplit + 1)² + 1.
  /// With SplitX = 51, arr[51] is out of range and throws IndexOutOfRangeException.
  /// </summary>
  private const int MaxSplit = 50;

  /// <summary>
  /// Number of intervals along X. X indexes run 0..SplitX, so a grid row has SplitX + 1 points.
  /// </summary>
  private ushort SplitX { get; set; }
  /// <summary>
  /// Number of intervals along Y. Y indexes run 0..SplitY.
  /// </summary>
  private ushort SplitY { get; set; }
  /// <summary>
  /// Number of intervals along each diagonal. A diagonal row in DataD has SplitD + 1 points, and
  /// its geometric midpoint is where the two diagonals cross.
  /// </summary>
  private ushort SplitD { get; set; }
  /// <summary>
  /// Spacing of X points. It turns a slope reading into a height step, and together with PitchY it
  /// gives the physical directions used by the minimum-zone search.
  /// </summary>
  private ushort PitchX { get; set; }
  private ushort PitchY { get; set; }
  /// <summary>
  /// Chooses which lines carry data: the whole grid for Lattice and ThreePointing, the outline and
  /// both diagonals for Diagonal, plus the center row and column for LatticeAndDiagonal, as
  /// MaxAndMin reads them.
  /// </summary>
  private MeasureMethod Method { get; set; }


  /// <summary>
  /// Copies the grid settings and hands back, through the out parameter, a new ResultsModel. Its XY
  /// grids are (SplitX + 1) by (SplitY + 1), and its diagonal grids are 2 by (SplitD + 1), with row
  /// 0 and row 1 being the two diagonals. For example, SplitX = 4 and SplitY = 3 give 5-by-4 XY
  /// arrays. The base data arrays are not set here.
  /// </summary>
  public FlatnessCalculation(FlInfo flInfo, out ResultsModel resultsModel) {
    ResultsModel resModel = new();
    SplitX = flInfo.DirectionInfoX.Split;
    SplitY = flInfo.DirectionInfoY.Split;
    SplitD = flInfo.DirectionInfoD.Split;
    PitchX = flInfo.DirectionInfoX.Pitch;
    PitchY = flInfo.DirectionInfoY.Pitch;
    Method = flInfo.MeasureMethod;

    // 配列を初期化 
    resModel.ThreePointZero.DataXY = new double[SplitX + 1, SplitY + 1];
    resModel.ThreePointZero.DataD = new double[2, SplitD + 1];
    resModel.EqualDiagonal.DataXY = new double[SplitX + 1, SplitY + 1];
    resModel.EqualDiagonal_CenterZero.DataXY = new double[SplitX + 1, SplitY + 1];
    resModel.EqualDiagonal.DataD = new double[2, SplitD + 1];
    resModel.EqualDiagonal_CenterZero.DataD = new double[2, SplitD + 1];
    resModel.MinimumZone.DataXY = new double[SplitX + 1, SplitY + 1];
    resModel.MinimumZone.DataD = new double[2, SplitD + 1];
    resModel.MinimumZone_CenterZero.DataXY = new double[SplitX + 1, SplitY + 1];
    resModel.MinimumZone_CenterZero.DataD = new double[2, SplitD + 1];
    // The new arrays are zero-filled, and the three-point methods depend on that. The start corner
    // (0,0), and any cell they never write, stays 0.
    resultsModel = resModel;
  }

  /// <summary>
  /// ３点法前提の算出
  /// </summary>
  /// <param name="resultsModel">結果データが詰められるオブジェクト</param>
  public ResultsModel ThreePointReferences(ResultsModel resultsModel) {
    // In this method each reading is a per-step slope. A height step is reading × pitch, added to
    // the previous point, so an input row has one value fewer than its line has points. In Lattice
    // and ThreePointing, xData row iy feeds grid row iy; yData rows, and for diagonal methods
    // xData rows too, select whole lines by index.
    double[,] xData = resultsModel.BaseDataX;
    double[,] yData = resultsModel.BaseDataY;
    double[,] dData = resultsModel.BaseDataD;
    double a, b;
    // Scratch line of up to MaxSplit + 1 heights. A line is integrated into it before being fitted
    // between two known end heights.
    double[] arr = new double[MaxSplit + 1];
    double restore;
    MaxMin maxminObject;

    // 3点法
    switch (Method) {
      // 格子状
      case MeasureMethod.Lattice:
        // Lattice: the left edge (yData row 0) and the right edge (yData row 1) are integrated
        // upward. Both start from DataXY[*,0] = 0, which comes from the zero-filled array.
        for (int iy = 1; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] = yData[0, iy - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, iy - 1];
          resultsModel.ThreePointZero.DataXY[SplitX, iy] = yData[1, iy - 1] * PitchY + resultsModel.ThreePointZero.DataXY[SplitX, iy - 1];
        }

        // The tilt taken from the left edge alone is removed from both edges. The left edge then
        // ends at 0, while the right edge keeps its twist relative to it. For example, a left end
        // of 6 with SplitY = 3 gives a = 2, and 2, 4 and 6 are subtracted.
        a = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;
        for (int iy = 1; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] -= a * iy;
          resultsModel.ThreePointZero.DataXY[SplitX, iy] -= a * iy;
        }

        // Each row is integrated from its left-edge height. A straight line is then subtracted so
        // the row lands on the right-edge height. The end cells are not rewritten, so the edge
        // values from above stay in place.
        for (int iy = 0; iy <= SplitY; iy++) {
          arr[0] = resultsModel.ThreePointZero.DataXY[0, iy];
          for (int ix = 1; ix <= SplitX; ix++) {
            arr[ix] = xData[iy, ix - 1] * PitchX + arr[ix - 1];
          }

          // Example: SplitX = 4, an integrated end of 10 and a right-edge height of 2 give a = 2,
          // so point 2 becomes arr[2] − 4. At ix = 4 the same formula would give exactly 2.
          a = (arr[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, iy]) / SplitX;
          for (int ix = 1; ix < SplitX; ix++) {
            resultsModel.ThreePointZero.DataXY[ix, iy] = arr[ix] - a * ix;
          }
        }

        break;
      // 対角線 or Lattice & Diagonal
      case MeasureMethod.Diagonal:
      // Diagonal methods: all four edges are integrated, and each edge's own tilt is removed so
      // every corner is 0. The diagonals then decide the height of corner (SplitX, SplitY).
      case MeasureMethod.LatticeAndDiagonal:
        // The diagonal methods need the diagonal readings. Without them this throws before any
        // cell is written.
        if (dData == null) {
          throw new InvalidOperationException("対角線測定値がnull値です。");
        }
        // ixEnd selects the reading row for the far edges: 1 for Diagonal and 2 for
        // LatticeAndDiagonal, where row 1 holds the center lines used further down.
        int ixEnd = Method == MeasureMethod.Diagonal ? 1 : 2;
        for (int iy = 1; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] = yData[0, iy - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, iy - 1];
          resultsModel.ThreePointZero.DataXY[SplitX, iy] = yData[ixEnd, iy - 1] * PitchY + resultsModel.ThreePointZero.DataXY[SplitX, iy - 1];
        }

        // Separate tilts a and b make both the left edge and the right edge end at 0 at the top.
        a = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;
        b = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitY;
        for (int iy = 1; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] -= a * iy;
          resultsModel.ThreePointZero.DataXY[SplitX, iy] -= b * iy;
        }

        // The bottom and top rows start from the left-edge corners, which are both 0, and
        // overwrite the right-edge corner cells. After the tilt below, those cells are 0 as well.
        for (int ix = 1; ix <= SplitX; ix++) {
          resultsModel.ThreePointZero.DataXY[ix, 0] = xData[0, ix - 1] * PitchX + resultsModel.ThreePointZero.DataXY[ix - 1, 0];
          resultsModel.ThreePointZero.DataXY[ix, SplitY] = xData[ixEnd, ix - 1] * PitchX + resultsModel.ThreePointZero.DataXY[ix - 1, SplitY];
        }

        // Each row has its own tilt, so (SplitX, 0) and (SplitX, SplitY) both become 0.
        a = resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX;
        b = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitX;
        for (int ix = 1; ix <= SplitX; ix++) {
          resultsModel.ThreePointZero.DataXY[ix, 0] -= a * ix;
          resultsModel.ThreePointZero.DataXY[ix, SplitY] -= b * ix;
        }

        // restore is the step length along a diagonal: the rectangle's diagonal divided by SplitD.
        // For example, SplitX·PitchX = 300, SplitY·PitchY = 400 and SplitD = 10 give 500 / 10 =
        // 50.
        restore = Math.Sqrt(Math.Pow(SplitX * PitchX, 2) + Math.Pow(SplitY * PitchY, 2)) / SplitD;
        for (int id = 1; id <= SplitD; id++) {
          resultsModel.ThreePointZero.DataD[0, id] = dData[0, id - 1] * restore + resultsModel.ThreePointZero.DataD[0, id - 1];
          resultsModel.ThreePointZero.DataD[1, id] = dData[1, id - 1] * restore + resultsModel.ThreePointZero.DataD[1, id - 1];
        }

        // Both diagonals are levelled so they start and end at 0, matching the zeroed corners.
        a = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitD;
        b = resultsModel.ThreePointZero.DataD[1, SplitD] / SplitD;
        for (int id = 1; id <= SplitD; id++) {
          resultsModel.ThreePointZero.DataD[0, id] -= a * id;
          resultsModel.ThreePointZero.DataD[1, id] -= b * id;
        }

        // Diagonal 0 is tilted so its midpoint meets diagonal 1's midpoint, because both diagonals
        // pass through the center. Even SplitD uses the middle point: SplitD = 4, D0[2] = 3 and
        // D1[2] = 1 give a = (3 − 1) / 2 = 1. Odd SplitD averages the two middle points and
        // divides by the half-length: SplitD = 5 uses indexes 2 and 3 and divides by 2.5.
        if (SplitD % 2 == 0) {
          restore = resultsModel.ThreePointZero.DataD[1, (int)Truncate((double)SplitD / 2)];
          a = (resultsModel.ThreePointZero.DataD[0, (int)Truncate((double)SplitD / 2)] - restore) / (SplitD / 2);
        } else {
          restore = (resultsModel.ThreePointZero.DataD[1, (int)Truncate((double)SplitD / 2)] +
                     resultsModel.ThreePointZero.DataD[1, (int)Truncate((double)SplitD / 2) + 1]) / 2;
          a = ((resultsModel.ThreePointZero.DataD[0, (int)Truncate((double)SplitD / 2)] + resultsModel.ThreePointZero.DataD[0, (int)Truncate((double)SplitD / 2) + 1]) / 2
                 - restore) / (SplitD / 2d);
        }

        // After this loop diagonal 0 ends at −a·SplitD instead of 0. That value becomes the height
        // of corner (SplitX, SplitY); in the even example above it is −4.
        for (int id = 1; id <= SplitD; id++) {
          resultsModel.ThreePointZero.DataD[0, id] -= a * id;
        }

        // The right edge and the top row are raised linearly so they end at that corner. Corners
        // (0,0), (SplitX,0) and (0,SplitY) stay at 0 as the three references.
        resultsModel.ThreePointZero.DataXY[SplitX, SplitY] = resultsModel.ThreePointZero.DataD[0, SplitD];
        a = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitY;
        b = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitX;
        for (int iy = 1; iy < SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[SplitX, iy] += a * iy;
        }
        for (int ix = 1; ix < SplitX; ix++) {
          resultsModel.ThreePointZero.DataXY[ix, SplitY] += b * ix;
        }

        // LatticeAndDiagonal only: the center column (x index SplitX / 2, yData row 1) is
        // integrated from the bottom row and fitted to the top-row height at the same x. Its
        // crossing with the center row is stored in CenterY, not in the grid.
        if (Method == MeasureMethod.LatticeAndDiagonal) {
          arr[0] = resultsModel.ThreePointZero.DataXY[SplitX / 2, 0];
          for (int iy = 1; iy <= SplitY; iy++) {
            arr[iy] = yData[1, iy - 1] * PitchY + arr[iy - 1];
          }

          a = (arr[SplitY] - resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY]) / SplitY;
          for (int iy = 1; iy < SplitY; iy++) {
            // The comparison with SplitY / 2 as a double can only match when SplitY is even. For
            // odd SplitY every interior point goes into the grid and CenterY is not written.
            if (iy == (double)SplitY / 2) {
              resultsModel.ThreePointZero.CenterY = arr[iy] - a * iy;
            } else {
              resultsModel.ThreePointZero.DataXY[SplitX / 2, iy] = arr[iy] - a * iy;
            }
          }

          // The center row (y index SplitY / 2, xData row 1) is fitted between the left and right
          // edges in the same way, and its crossing value goes to CenterX. The center thus has
          // separate estimates from the row, from the column and, through CenterD later, from the
          // diagonals.
          arr[0] = resultsModel.ThreePointZero.DataXY[0, SplitY / 2];
          for (int ix = 1; ix <= SplitX; ix++) {
            arr[ix] = xData[1, ix - 1] * PitchX + arr[ix - 1];
          }

          a = (arr[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY / 2]) / SplitX;
          for (int ix = 1; ix < SplitX; ix++) {
            if (ix == (double)SplitX / 2) {
              resultsModel.ThreePointZero.CenterX = arr[ix] - a * ix;
            } else {
              resultsModel.ThreePointZero.DataXY[ix, SplitY / 2] = arr[ix] - a * ix;
            }
          }

        }

        break;
      // 3点法
      case MeasureMethod.ThreePointing:
        // ThreePointing: only the left edge is read along Y. It is integrated and levelled so that
        // (0,0) and (0,SplitY) are 0.
        for (int iy = 1; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] = yData[0, iy - 1] * PitchY + resultsModel.ThreePointZero.DataXY[0, iy - 1];
        }

        a = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;
        for (int iy = 1; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] -= a * iy;
        }

        // Every row is integrated from its left-edge height with no end constraint, so only the
        // three reference corners end up fixed.
        for (int iy = 0; iy <= SplitY; iy++) {
          for (int ix = 1; ix <= SplitX; ix++) {
            resultsModel.ThreePointZero.DataXY[ix, iy] = xData[iy, ix - 1] * PitchX + resultsModel.ThreePointZero.DataXY[ix - 1, iy];
          }
        }

        // One tilt along X, taken from the end of the bottom row, is subtracted from every point,
        // which makes (SplitX,0) the third zero corner. For example, a bottom end of 8 with SplitX
        // = 4 subtracts 2 per X step on every row.
        a = resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX;
        for (int iy = 0; iy <= SplitY; iy++) {
          for (int ix = 0; ix <= SplitX; ix++) {
            resultsModel.ThreePointZero.DataXY[ix, iy] -= a * ix;
          }
        }

        break;
    }

    // MaxAndMin starts from 0, so the range always includes the zero reference. No center
    // estimates are passed, so they are left out of this value.
    maxminObject = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD);

    resultsModel.ThreePointZero.TallestDifference = maxminObject.Max - maxminObject.Min;

    return resultsModel;
  }

  /// <summary>
  /// ３点法（変位量を用いて）
  /// </summary>
  /// <param name="resultsModel">結果データが詰められるオブジェクト</param>
  public ResultsModel ThreePointReferencesByDisplacementValue(ResultsModel resultsModel) {
    // Here each reading is a height at a point, including the start point, so a line has SplitX +
    // 1 or SplitY + 1 values. A line is brought to its reference by subtracting its first reading
    // instead of summing steps.
    double[,] xData = resultsModel.BaseDataX;
    double[,] yData = resultsModel.BaseDataY;
    double[,] dData = resultsModel.BaseDataD;
    // Scratch line as in the slope version, with the same MaxSplit + 1 limit.
    double[] arr = new double[MaxSplit + 1];
    double min;
    double offsetValue;
    double maxValue;
    MaxMin maxMinObject;

    // 3点法
    switch (Method) {
      // 格子状
      case MeasureMethod.Lattice:
        // Y方向の初期化を行う
        min = yData[0, 0];
        // min and maxValue hold the first readings of the left and right edges, so both edges
        // start at 0.
        maxValue = yData[1, 0];
        for (int iy = 0; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] = yData[0, iy] - min;
          // Y方向の先頭値を引く
          // 計算処理を行うにあたってY方向の初期化を同時に行う
          resultsModel.ThreePointZero.DataXY[SplitX, iy] = yData[1, iy] - maxValue;
        }

        //Y軸の傾斜を消す
        offsetValue = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;
        // As in the slope version, the left edge's tilt is removed from both edges. At iy = 0 the
        // subtraction is zero.
        for (int iy = 0; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] -= offsetValue * iy;
          resultsModel.ThreePointZero.DataXY[SplitX, iy] -= offsetValue * iy;
        }

        // X方向の初期化を行う
        for (int iy = 0; iy <= SplitY; iy++) {
          // Each row is shifted so its first reading lands on the left-edge height by subtracting
          // (first reading − left height). For example, readings 5 and 7 with a left height of 1
          // become 1 and 3.
          min = xData[iy, 0];

          // X方向の先頭値を引く
          for (int ix = 1; ix <= SplitX; ix++) {
            arr[ix] = xData[iy, ix] - (min - resultsModel.ThreePointZero.DataXY[0, iy]);
          }

          //0基準との差分を出す
          //X軸の傾斜を消す
          offsetValue = (arr[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, iy]) / SplitX;
          // Interior points are pulled onto the straight line that ends at the right-edge height.
          // The end cells keep the edge values.
          for (int ix = 1; ix < SplitX; ix++) {
            resultsModel.ThreePointZero.DataXY[ix, iy] = arr[ix] - offsetValue * ix;
          }
        }

        break;
      // 対角線 or Lattice & Diagonal
      case MeasureMethod.Diagonal:
      case MeasureMethod.LatticeAndDiagonal:
        if (dData == null) {
          throw new InvalidOperationException("対角線測定値がnull値です。");
        }
        // ixEnd follows the same rule as in the slope version: row 1 is the far edge for Diagonal,
        // and row 2 for LatticeAndDiagonal.
        int ixEnd = Method == MeasureMethod.Diagonal ? 1 : 2;
        // Y方向の初期化を行う
        min = yData[0, 0];
        maxValue = yData[ixEnd, 0];
        for (int iy = 0; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] = yData[0, iy] - min;
          // Y方向の先頭値を引く
          // 計算処理を行うにあたってY方向の初期化を同時に行う
          resultsModel.ThreePointZero.DataXY[SplitX, iy] = yData[ixEnd, iy] - maxValue;
        }

        //Y軸の傾斜を消す
        offsetValue = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;
        // maxValue is reused here as the right edge's own tilt, so each side edge ends at 0.
        maxValue = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitY;
        for (int iy = 1; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] -= offsetValue * iy;
          resultsModel.ThreePointZero.DataXY[SplitX, iy] -= maxValue * iy;
        }

        // X方向の初期化を行う
        min = xData[0, 0];
        // The bottom and top rows start from their own first readings and overwrite the right-edge
        // corner cells. The tilt below returns those cells to 0.
        maxValue = xData[ixEnd, 0];
        for (int ix = 1; ix <= SplitX; ix++) {
          resultsModel.ThreePointZero.DataXY[ix, 0] = xData[0, ix] - min;
          resultsModel.ThreePointZero.DataXY[ix, SplitY] = xData[ixEnd, ix] - maxValue;
        }

        //X軸の傾斜を消す
        offsetValue = resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX;
        maxValue = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitX;
        for (int ix = 1; ix <= SplitX; ix++) {
          resultsModel.ThreePointZero.DataXY[ix, 0] -= offsetValue * ix;
          resultsModel.ThreePointZero.DataXY[ix, SplitY] -= maxValue * ix;
        }

        // D方向の初期化を行う
        min = dData[0, 0];
        // The diagonals are shifted to start at 0 by their first readings, then levelled to end at
        // 0. No step length is needed because the readings are already heights.
        offsetValue = dData[1, 0];
        for (int id = 0; id <= SplitD; id++) {
          resultsModel.ThreePointZero.DataD[0, id] = dData[0, id] - min;
          resultsModel.ThreePointZero.DataD[1, id] = dData[1, id] - offsetValue;
        }

        //D軸の傾斜を消す
        offsetValue = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitD;
        maxValue = resultsModel.ThreePointZero.DataD[1, SplitD] / SplitD;
        for (int id = 1; id <= SplitD; id++) {
          resultsModel.ThreePointZero.DataD[0, id] -= offsetValue * id;
          resultsModel.ThreePointZero.DataD[1, id] -= maxValue * id;
        }

        // Same intersection fit as the slope version: diagonal 0's midpoint, or the average of its
        // two middle points, is moved onto diagonal 1's. Its end value then becomes corner
        // (SplitX, SplitY).
        if (SplitD % 2 == 0) {
          min = resultsModel.ThreePointZero.DataD[1, (int)Truncate((double)SplitD / 2)];
          offsetValue = (resultsModel.ThreePointZero.DataD[0, (int)Truncate((double)SplitD / 2)] - min) / (SplitD / 2);
        } else {
          min = (resultsModel.ThreePointZero.DataD[1, (int)Truncate((double)SplitD / 2)] +
                 resultsModel.ThreePointZero.DataD[1, (int)Truncate((double)SplitD / 2) + 1]) / 2;
          offsetValue = ((resultsModel.ThreePointZero.DataD[0, (int)Truncate((double)SplitD / 2)] +
                         resultsModel.ThreePointZero.DataD[0, (int)Truncate((double)SplitD / 2) + 1]) / 2 - min) / (SplitD / 2d);
        }

        // This loop starts at id = 0, where nothing is subtracted, so the result matches a start
        // at 1.
        for (int id = 0; id <= SplitD; id++) {
          resultsModel.ThreePointZero.DataD[0, id] -= offsetValue * id;
        }

        // The right edge and the top row are raised linearly to reach that corner, as in the slope
        // version.
        resultsModel.ThreePointZero.DataXY[SplitX, SplitY] = resultsModel.ThreePointZero.DataD[0, SplitD];
        offsetValue = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitY;
        maxValue = resultsModel.ThreePointZero.DataD[0, SplitD] / SplitX;
        for (int iy = 1; iy < SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[SplitX, iy] += offsetValue * iy;
        }

        for (int ix = 1; ix < SplitX; ix++) {
          resultsModel.ThreePointZero.DataXY[ix, SplitY] += maxValue * ix;
        }

        // LatticeAndDiagonal: the center column and center row are shifted so they start on the
        // bottom-row and left-edge heights. Each is then fitted to the height on the opposite
        // edge.
        if (Method == MeasureMethod.LatticeAndDiagonal) {
          min = yData[1, 0];
          for (int iy = 1; iy <= SplitY; iy++) {
            arr[iy] = yData[1, iy] - (min - resultsModel.ThreePointZero.DataXY[SplitX / 2, 0]);
          }

          offsetValue = (arr[SplitY] - resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY]) / SplitY;
          for (int iy = 1; iy < SplitY; iy++) {
            // This crossing test uses integer division. With SplitY = 5, the point at iy = 2 is
            // stored in CenterY; in the slope version only an even SplitY diverts a point.
            if (iy == SplitY / 2) {
              resultsModel.ThreePointZero.CenterY = arr[iy] - offsetValue * iy;
            } else {
              resultsModel.ThreePointZero.DataXY[SplitX / 2, iy] = arr[iy] - offsetValue * iy;
            }
          }

          min = xData[1, 0];
          for (int ix = 1; ix <= SplitX; ix++) {
            arr[ix] = xData[1, ix] - (min - resultsModel.ThreePointZero.DataXY[0, SplitY / 2]);
          }

          offsetValue = (arr[SplitX] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY / 2]) / SplitX;
          for (int ix = 1; ix < SplitX; ix++) {
            if (ix == SplitX / 2) {
              resultsModel.ThreePointZero.CenterX = arr[ix] - offsetValue * ix;
            } else {
              resultsModel.ThreePointZero.DataXY[ix, SplitY / 2] = arr[ix] - offsetValue * ix;
            }
          }

        }

        break;
      // 3点法
      case MeasureMethod.ThreePointing:
        // ThreePointing: the left edge starts at 0 from its first reading and is then levelled so
        // (0,SplitY) is 0.
        min = yData[0, 0];
        for (int iy = 0; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] = yData[0, iy] - min;
        }

        offsetValue = resultsModel.ThreePointZero.DataXY[0, SplitY] / SplitY;
        for (int iy = 1; iy <= SplitY; iy++) {
          resultsModel.ThreePointZero.DataXY[0, iy] -= offsetValue * iy;
        }

        // X方向の初期化を行う
        for (int iy = 0; iy <= SplitY; iy++) {
          // Each row is shifted by (first reading − left-edge height), so column 0 keeps the
          // left-edge value and the other points follow the row's readings.
          min = xData[iy, 0];
          // X方向の先頭値を引く
          for (int ix = 1; ix <= SplitX; ix++) {
            resultsModel.ThreePointZero.DataXY[ix, iy] = xData[iy, ix] - (min - resultsModel.ThreePointZero.DataXY[0, iy]);
          }
        }

        //X軸の傾斜を消す
        offsetValue = resultsModel.ThreePointZero.DataXY[SplitX, 0] / SplitX;
        // This tilt starts at ix = 1, which gives the same result as starting at 0 because ix = 0
        // subtracts nothing. It makes (SplitX,0) zero.
        for (int iy = 0; iy <= SplitY; iy++) {
          for (int ix = 1; ix <= SplitX; ix++) {
            resultsModel.ThreePointZero.DataXY[ix, iy] -= offsetValue * ix;
          }
        }

        break;
    }

    // 最大値と最小値を出す
    maxMinObject = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD);
    // Range of the three-point heights, including 0, with center estimates left out.
    resultsModel.ThreePointZero.TallestDifference = maxMinObject.Max - maxMinObject.Min;

    return resultsModel;
  }

  /// <summary>
  /// 最小領域中心法
  /// </summary>
  /// <param name="resultsModel">結果データが詰められるオブジェクト</param>
  /// <param name="restoreX">X方向の最大値と最小値の差</param>
  /// <param name="restoreY">Y方向の最大値と最小値の差</param>
  public ResultsModel MinimumZone (ResultsModel resultsModel, string restoreX, string restoreY) {
    // xAxisAddValue and yAxisAddValue are tilt amounts: the height added at ix = SplitX and at iy
    // = SplitY respectively. Each grows linearly from 0 at index 0.
    double xAxisAddValue;
    double yAxisAddValue;
    // Grid coordinates of the second point in the pair being tried. newRestoreX and newRestoreY
    // hold the first point's coordinates.
    double restoreXValue = 0;
    double restoreYValue = 0;
    double[,] arr;
    double[,] arr2;
    // Contact-point lists, filled from index 1. pointType is +1 or −1 for a grid point at the top
    // or bottom of the band, and +2 or −2 for a diagonal point. pointX and pointY hold grid
    // indexes, or, for a diagonal point, the diagonal row and the position along it.
    int[] pointType = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];
    int[] pointX = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];
    int[] pointY = new int[(MaxSplit + 1) * (MaxSplit + 1) + 1];
    // rssCnt counts search passes and is not reset on a restart. It drives the stop rules at 400
    // and 4000 passes and the stall check at passes 1000 and 5000.
    int rssCnt = 0;
    double max;
    double min;
    // xAngleValue and yAngleValue are the trial tilt being searched, in the same units as
    // xAxisAddValue and yAxisAddValue.
    double xAngleValue = 0;
    double yAngleValue = 0;
    // Tilted copies of CenterX and CenterY. Outside LatticeAndDiagonal they stay 0, and MaxAndMin
    // does not read them there.
    double centerXValue = 0;
    double centerYValue = 0;
    // flag2 is set once the search stalls. It switches the line search to accept moves that keep
    // the band width equal.
    bool flag2 = false;
    // restart asks the outer loop to rebuild the start values and search again.
    bool restart = false;
    double a;
    double b;
    double newRestoreX = 0;
    double newRestoreY = 0;
    double newRestoreD = 0;
    double oldRestoreD = 0;
    // swapFlag means a pair produced a nonzero tilt that narrows the band and should be applied to
    // MinimumZone.
    bool swapFlag = false;
    // a0 and b0 are band widths sampled near passes 1000 and 5000 to detect a stall.
    double a0 = 0;
    double b0 = 0;
    double f = 0;
    // next counts how many center-related estimates touch the band.
    int next = 0;
    // blueFlag ends the do loop once the contact check has run.
    bool blueFlag = false;
    int okCnt;

    // Given tilts: when both strings are non-empty they are parsed and applied directly, and the
    // search below is skipped. On this path the EqualDiagonal sets are not filled.
    if (restoreX != string.Empty && restoreY != string.Empty) {
      // A plain decimal gets ten zeros appended before parsing, which leaves a value such as 1.5
      // unchanged. Strings containing E or D are parsed as they are. double.Parse uses the current
      // culture and throws FormatException for text that is not a number.
      if (restoreX.Contains('.') && !restoreX.Contains('E') && !restoreX.Contains('D')) {
        xAxisAddValue = double.Parse(restoreX + "0000000000");
      } else {
        xAxisAddValue = double.Parse(restoreX);
      }


      if (restoreY.Contains('.') && !restoreY.Contains('E') && !restoreY.Contains('D')) {
        yAxisAddValue = double.Parse(restoreY + "0000000000");
      } else {
        yAxisAddValue = double.Parse(restoreY);
      }

      // The tilt adds ix·x/SplitX + iy·y/SplitY to each three-point height. For example, SplitX =
      // 4 and x = 2 add 0.5 per X step, so the right edge gains 2.
      switch (Method) {
        case MeasureMethod.Lattice:
        case MeasureMethod.ThreePointing:
          for (int iy = 0; iy <= SplitY; iy++) {
            for (int ix = 0; ix <= SplitX; ix++) {
              resultsModel.MinimumZone.DataXY[ix, iy] = resultsModel.ThreePointZero.DataXY[ix, iy] + ix * xAxisAddValue /
                                              SplitX + iy * yAxisAddValue / SplitY;
            }
          }
          break;
        // Only lines that carry data are tilted: the four edges, both diagonals and, for
        // LatticeAndDiagonal, the center lines and center estimates. Diagonal 0 runs from (0,0) to
        // (SplitX,SplitY) and so gains id·(x + y)/SplitD. Diagonal 1 runs from (0,SplitY) to
        // (SplitX,0), so its added value goes from y at id = 0 to x at id = SplitD.
        case MeasureMethod.Diagonal:
        case MeasureMethod.LatticeAndDiagonal:
          for (int ix = 0; ix <= SplitX; ix++) {
            resultsModel.MinimumZone.DataXY[ix, 0] = resultsModel.ThreePointZero.DataXY[ix, 0] + ix * xAxisAddValue / SplitX;
            resultsModel.MinimumZone.DataXY[ix, SplitY] = resultsModel.ThreePointZero.DataXY[ix, SplitY] + ix * xAxisAddValue / SplitX + yAxisAddValue;
          }

          for (int iy = 0; iy <= SplitY; iy++) {
            resultsModel.MinimumZone.DataXY[0, iy] = resultsModel.ThreePointZero.DataXY[0, iy] + iy * yAxisAddValue / SplitY;
            resultsModel.MinimumZone.DataXY[SplitX, iy] = resultsModel.ThreePointZero.DataXY[SplitX, iy] + xAxisAddValue + iy * yAxisAddValue / SplitY;
          }

          for (int id = 0; id <= SplitD; id++) {
            resultsModel.MinimumZone.DataD[0, id] = resultsModel.ThreePointZero.DataD[0, id] + id * (xAxisAddValue + yAxisAddValue) / SplitD;
            resultsModel.MinimumZone.DataD[1, id] = resultsModel.ThreePointZero.DataD[1, id] + id * xAxisAddValue / SplitD + (SplitD - id) * yAxisAddValue / SplitD;
          }

          // Center-row points gain y/2 and center-column points gain x/2, the plane's value at
          // half the span. Both center estimates gain (x + y)/2, the plane's value at the center.
          if (Method == MeasureMethod.LatticeAndDiagonal) {
            for (int ix = 0; ix <= SplitX; ix++) {
              if (ix != SplitX / 2) {
                resultsModel.MinimumZone.DataXY[ix, SplitY / 2] = resultsModel.ThreePointZero.DataXY[ix, SplitY / 2] + ix * xAxisAddValue / SplitX + yAxisAddValue / 2;
              }
            }
            for (int iy = 0; iy <= SplitY; iy++) {
              if (iy != SplitY / 2) {
                resultsModel.MinimumZone.DataXY[SplitX / 2, iy] = resultsModel.ThreePointZero.DataXY[SplitX / 2, iy] + xAxisAddValue / 2 + iy * yAxisAddValue / SplitY;
              }
            }

            resultsModel.MinimumZone.CenterX = resultsModel.ThreePointZero.CenterX + (xAxisAddValue + yAxisAddValue) / 2;
            resultsModel.MinimumZone.CenterY = resultsModel.ThreePointZero.CenterY + (xAxisAddValue + yAxisAddValue) / 2;
          }

          break;
      }


    } else {

      // Search path: arr and arr2 hold a trial tilted copy of the minimum-zone grid and diagonals,
      // sized like the result arrays.
      arr = new double[SplitX+1,SplitY+1];
      arr2 = new double[2,SplitD+1];

      // The outer loop reruns the whole search from the equal-diagonal start when a stall requests
      // a restart. It leaves on the break below once the do loop finishes without a restart.
      while (true) {
        restart = false;
        blueFlag = false;
        // The search starts from the equal-diagonal plane. With C as the height of corner
        // (SplitX,SplitY), subtracting C/2 across X and C/2 across Y sets that corner to 0 and the
        // two other three-point corners to −C/2, so each diagonal's ends are level. For example, C
        // = 4 gives corners 0, −2, −2 and 0.
        xAxisAddValue = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2 / SplitX;
        yAxisAddValue = resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2 / SplitY;

        // All three sets start from identical values. The search then changes only the
        // minimum-zone copy, and the two equal-diagonal sets are kept.
        for (int ix = 0; ix <= SplitX; ix++) {
          for (int iy = 0; iy <= SplitY; iy++) {

            resultsModel.EqualDiagonal.DataXY[ix, iy] = resultsModel.ThreePointZero.DataXY[ix, iy] - xAxisAddValue * ix - yAxisAddValue * iy;
            resultsModel.EqualDiagonal_CenterZero.DataXY[ix, iy] = resultsModel.ThreePointZero.DataXY[ix, iy] - xAxisAddValue * ix - yAxisAddValue * iy;
            resultsModel.MinimumZone.DataXY[ix, iy] = resultsModel.ThreePointZero.DataXY[ix, iy] - xAxisAddValue * ix - yAxisAddValue * iy;
          }
        }

        // Diagonal 0 loses C·id/SplitD, so it ends at 0 like its corners. Diagonal 1 loses C/2 at
        // every point, matching its end corners at −C/2.
        if (Method == MeasureMethod.Diagonal || Method == MeasureMethod.LatticeAndDiagonal) {
          for (int id = 0; id <= SplitD; id++) {
            oldRestoreD = resultsModel.ThreePointZero.DataD[0, id] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / SplitD * id;
            newRestoreD = resultsModel.ThreePointZero.DataD[1, id] - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2;
            resultsModel.EqualDiagonal.DataD[0, id] = oldRestoreD;
            resultsModel.EqualDiagonal_CenterZero.DataD[0, id] = oldRestoreD;
            resultsModel.MinimumZone.DataD[0, id] = oldRestoreD;
            resultsModel.EqualDiagonal.DataD[1, id] = newRestoreD;
            resultsModel.EqualDiagonal_CenterZero.DataD[1, id] = newRestoreD;
            resultsModel.MinimumZone.DataD[1, id] = newRestoreD;
          }
          // Each center estimate loses C/2, the plane's value at the center.
          if (Method == MeasureMethod.LatticeAndDiagonal) {
            resultsModel.EqualDiagonal.CenterX = resultsModel.ThreePointZero.CenterX - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2;
            resultsModel.EqualDiagonal.CenterY = resultsModel.ThreePointZero.CenterY - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2;
            resultsModel.EqualDiagonal_CenterZero.CenterX = resultsModel.ThreePointZero.CenterX - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2;
            resultsModel.EqualDiagonal_CenterZero.CenterY = resultsModel.ThreePointZero.CenterY - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2;
            resultsModel.MinimumZone.CenterX = resultsModel.ThreePointZero.CenterX - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2;
            resultsModel.MinimumZone.CenterY = resultsModel.ThreePointZero.CenterY - resultsModel.ThreePointZero.DataXY[SplitX, SplitY] / 2;
          }

        }

        // 最大値と最小値を計算する
        MaxMin maxMinObject1 = MaxAndMin(resultsModel.EqualDiagonal.DataXY, resultsModel.EqualDiagonal.DataD);
        // These ranges leave the center estimates out because none are passed. The minimum-zone
        // range below includes them.
        resultsModel.EqualDiagonal.TallestDifference = maxMinObject1.Max - maxMinObject1.Min;

        // 最大値と最小値を計算する
        MaxMin maxMinObject2 = MaxAndMin(resultsModel.EqualDiagonal_CenterZero.DataXY, resultsModel.EqualDiagonal_CenterZero.DataD);
        resultsModel.EqualDiagonal_CenterZero.TallestDifference = maxMinObject2.Max - maxMinObject2.Min;

        // Each pass finds the points at the top and bottom of the band, tries a tilt for each pair
        // of them, and applies the first tilt that narrows the band. Passes repeat until no pair
        // helps or a stop rule fires.
        do {
          swapFlag = false;
          rssCnt++;
          // This range includes the center estimates, so they can become contact points.
          MaxMin maxMinObject = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);
          // Points within 0.004 of an extreme count as touching the band. For example, a maximum
          // of 3.000 marks every point at or above 2.996.
          max = maxMinObject.Max - 0.004;
          min = maxMinObject.Min + 0.004;

          // okCnt is both the number of contact points and the last filled index in the lists.
          okCnt = 0;

          switch (Method) {
            case MeasureMethod.Lattice:
            case MeasureMethod.ThreePointing:
              // Lattice and ThreePointing test every grid point.
              for (int iy = 0; iy <= SplitY; iy++) {
                for (int ix = 0; ix <= SplitX; ix++) {
                  if (resultsModel.MinimumZone.DataXY[ix, iy] >= max) {
                    okCnt++;
                    pointType[okCnt] = 1;
                    pointX[okCnt] = ix;
                    pointY[okCnt] = iy;
                  } else if (resultsModel.MinimumZone.DataXY[ix, iy] <= min) {
                    okCnt++;
                    pointType[okCnt] = -1;
                    pointX[okCnt] = ix;
                    pointY[okCnt] = iy;
                  }
                }
              }
              break;
            case MeasureMethod.Diagonal:
            case MeasureMethod.LatticeAndDiagonal:
              // Diagonal methods test only points that carry data: the top and bottom rows in
              // full, the side edges without their corners, and the diagonals without their end
              // points, which are corners already tested.
              for (int iy = 0; iy <= 1; iy++) {
                for (int ix = 0; ix <= SplitX; ix++) {
                  if (resultsModel.MinimumZone.DataXY[ix, iy * SplitY] >= max) {
                    okCnt++;
                    pointType[okCnt] = 1;
                    pointX[okCnt] = ix;
                    pointY[okCnt] = iy * SplitY;
                  } else if (resultsModel.MinimumZone.DataXY[ix, iy * SplitY] <= min) {
                    okCnt++;
                    pointType[okCnt] = -1;
                    pointX[okCnt] = ix;
                    pointY[okCnt] = iy * SplitY;
                  }
                }
              }

              for (int ix = 0; ix <= 1; ix++) {
                for (int iy = 1; iy < SplitY; iy++) {
                  if (resultsModel.MinimumZone.DataXY[ix * SplitX, iy] >= max) {
                    okCnt++;
                    pointType[okCnt] = 1;
                    pointX[okCnt] = ix * SplitX;
                    pointY[okCnt] = iy;
                  } else if (resultsModel.MinimumZone.DataXY[ix * SplitX, iy] <= min) {
                    okCnt++;
                    pointType[okCnt] = -1;
                    pointX[okCnt] = ix * SplitX;
                    pointY[okCnt] = iy;
                  }
                }
              }

              for (int ix = 0; ix <= 1; ix++) {
                for (int iy = 1; iy < SplitD; iy++) {
                  // The point at SplitD / 2 on diagonal 1 is skipped. For even SplitD that is the
                  // center, where diagonal 0 has the same value after the intersection fit and is
                  // still tested.
                  if (ix == 0 || iy != SplitD / 2) {
                    if (resultsModel.MinimumZone.DataD[ix, iy] >= max) {
                      okCnt++;
                      pointType[okCnt] = 2;
                      pointX[okCnt] = ix;
                      pointY[okCnt] = iy;
                    } else if (resultsModel.MinimumZone.DataD[ix, iy] <= min) {
                      okCnt++;
                      pointType[okCnt] = -2;
                      pointX[okCnt] = ix;
                      pointY[okCnt] = iy;
                    }
                  }
                }
              }

              // The center row and column skip their ends and their crossing. CenterX and CenterY
              // are tested separately, and each may add a contact at the center indexes, so the
              // center can be listed twice.
              if (Method == MeasureMethod.LatticeAndDiagonal) {
                for (int ix = 1; ix < SplitX; ix++) {
                  if (ix != SplitX / 2) {
                    if (resultsModel.MinimumZone.DataXY[ix, SplitY / 2] >= max) {
                      okCnt++;
                      pointType[okCnt] = 1;
                      pointX[okCnt] = ix;
                      pointY[okCnt] = SplitY / 2;
                    } else if (resultsModel.MinimumZone.DataXY[ix, SplitY / 2] <= min) {
                      okCnt++;
                      pointType[okCnt] = -1;
                      pointX[okCnt] = ix;
                      pointY[okCnt] = SplitY / 2;
                    }
                  }
                }
                for (int iy = 1; iy < SplitY; iy++) {
                  if (iy != SplitY / 2) {
                    if (resultsModel.MinimumZone.DataXY[SplitX / 2, iy] >= max) {
                      okCnt++;
                      pointType[okCnt] = 1;
                      pointX[okCnt] = SplitX / 2;
                      pointY[okCnt] = iy;
                    } else if (resultsModel.MinimumZone.DataXY[SplitX / 2, iy] <= min) {
                      okCnt++;
                      pointType[okCnt] = -1;
                      pointX[okCnt] = SplitX / 2;
                      pointY[okCnt] = iy;
                    }
                  }
                }
                if (resultsModel.MinimumZone.CenterX >= max) {
                  okCnt++;
                  pointType[okCnt] = 1;
                  pointX[okCnt] = SplitX / 2;
                  pointY[okCnt] = SplitY / 2;
                } else if (resultsModel.MinimumZone.CenterX <= min) {
                  okCnt++;
                  pointType[okCnt] = -1;
                  pointX[okCnt] = SplitX / 2;
                  pointY[okCnt] = SplitY / 2;
                }
                if (resultsModel.MinimumZone.CenterY >= max) {
                  okCnt++;
                  pointType[okCnt] = 1;
                  pointX[okCnt] = SplitX / 2;
                  pointY[okCnt] = SplitY / 2;
                } else if (resultsModel.MinimumZone.CenterY <= min) {
                  okCnt++;
                  pointType[okCnt] = -1;
                  pointX[okCnt] = SplitX / 2;
                  pointY[okCnt] = SplitY / 2;
                }
              }

              break;
          }

          // oldRestoreD starts as the current band width. The line search accepts only tilts that
          // beat it.
          oldRestoreD = maxMinObject.Max - maxMinObject.Min;

          // Pairs i < j of contact points are tried in order. Each point is turned into grid
          // coordinates, and a diagonal point is placed on the line it lies on. For example, with
          // SplitX = 4, SplitY = 2 and SplitD = 4, diagonal 1 at position 1 sits at (1, 1.5).
          for (int i = 1; i < okCnt; i++) {
            if (pointType[i] == 1 || pointType[i] == -1) {
              newRestoreX = pointX[i];
              newRestoreY = pointY[i];
            } else if (pointType[i] == 2 || pointType[i] == -2) {
              if (pointX[i] == 0) {
                newRestoreX = (double)SplitX / SplitD * pointY[i];
                newRestoreY = (double)SplitY / SplitD * pointY[i];
              } else if (pointX[i] == 1) {
                newRestoreX = (double)SplitX / SplitD * pointY[i];
                newRestoreY = SplitY - (double)SplitY / SplitD * pointY[i];
              }
            }

            for (int j = i + 1; j <= okCnt; j++) {
              if (pointType[j] == 1 || pointType[j] == -1) {
                restoreXValue = pointX[j];
                restoreYValue = pointY[j];
              } else if (pointType[j] == 2 || pointType[j] == -2) {
                if (pointX[j] == 0) {
                  restoreXValue = (double)SplitX / SplitD * pointY[j];
                  restoreYValue = (double)SplitY / SplitD * pointY[j];
                } else if (pointX[j] == 1) {
                  restoreXValue = (double)SplitX / SplitD * pointY[j];
                  restoreYValue = SplitY - (double)SplitY / SplitD * pointY[j];
                }
              }

              // a and b are the physical offset between the pair. The chain below scales them so
              // one component is 1 and the other is the ratio. For example, a = −6 and b = 3 give
              // (1, −0.5). The sign of the whole vector may flip, and both search directions below
              // cover either sign.
              a = (restoreXValue - newRestoreX) * PitchX;
              b = (restoreYValue - newRestoreY) * PitchY;

              if (a == 0) {
                b = 1;
              } else if (b == 0) {
                a = 1;
              } else if (Abs(a) == Abs(b)) {
                if (a * b > 0) {
                  b = 1;
                } else {
                  b = -1;
                }

                a = 1;
              } else if (Abs(a) > Abs(b)) {
                b /= a;
                a = 1;
              } else if (Abs(a) < Abs(b)) {
                a /=  b;
                b = 1;
              }

              // For two points of the same kind, both high or both low, the direction is turned
              // 90° from (a, b) to (b, −a), so the tilt leaves their height difference unchanged.
              // For a high–low pair the tilt acts along the line joining them.
              if (pointType[i] * pointType[j] > 0) {
                f = a;
                a = b;
                b = -f;
              }

              // Converts the physical direction into tilt amounts. A tilt x rises over
              // SplitX·PitchX and a tilt y over SplitY·PitchY, so b is scaled by SplitY·PitchY /
              // (SplitX·PitchX) and then normalized as above. For example, spans of 200 and 100
              // turn (1, 1) into (1, 0.5).
              b = (double)(b * SplitY * PitchY) / (SplitX * PitchX);
              if (a == 0) {
                b = 1;
              }
              else if (b == 0) {
                a = 1;
              }
              else if (Abs(a) == Abs(b)) {
                if (a * b > 0) {
                  b = 1;
                }
                else {
                  b = -1;
                }

                a = 1;
              } else if (Abs(a) > Abs(b)) {
                b /= a;
                a = 1;
              } else if (Abs(a) < Abs(b)) {
                a /= b;
                b = 1;
              }


              // dir 0 searches along +(a, b) and dir 1 along −(a, b). The first direction that
              // ends with a nonzero tilt sets swapFlag and stops all the pair loops.
              for (int dir = 0; dir <= 1; dir++) {
                xAngleValue = 0;
                yAngleValue = 0;

                // Coarse-to-fine line search: the step k2 is 2000 after the first division and
                // shrinks fivefold over 12 levels to about 0.00004. At each level the tilt
                // advances while the band improves and then steps back once.
                double k2 = 10000;
                for (int iz = 1; iz <= 12; iz++) {
                  k2 /= 5;

                  // Each trial builds the tilted copy in arr and arr2 with the same formulas as
                  // the given-tilt path and measures its band.
                  while (true) {

                    if (dir == 0) {
                      xAngleValue += k2 * a;
                      yAngleValue += k2 * b;
                    } else {
                      xAngleValue -= k2 * a;
                      yAngleValue -= k2 * b;
                    }


                    switch (Method) {
                      case MeasureMethod.Lattice:
                      case MeasureMethod.ThreePointing:
                        // In this loop ix runs over Y and iy1 over X. The formula is the same
                        // plane tilt as elsewhere.
                        for (int ix = 0; ix <= SplitY; ix++) {
                          for (int iy1 = 0; iy1 <= SplitX; iy1++) {
                            arr[iy1, ix] = resultsModel.MinimumZone.DataXY[iy1, ix] + iy1 * xAngleValue / SplitX + ix * yAngleValue / SplitY;
                          }
                        }
                        break;
                      case MeasureMethod.Diagonal:
                      case MeasureMethod.LatticeAndDiagonal:
                        for (int ix = 0; ix <= SplitX; ix++) {
                          arr[ix, 0] = resultsModel.MinimumZone.DataXY[ix, 0] + ix * xAngleValue / SplitX;
                          arr[ix, SplitY] = resultsModel.MinimumZone.DataXY[ix, SplitY] + ix * xAngleValue / SplitX + yAngleValue;
                        }

                        for (int iy = 0; iy <= SplitY; iy++) {
                          arr[0, iy] = resultsModel.MinimumZone.DataXY[0, iy] + iy * yAngleValue / SplitY;
                          arr[SplitX, iy] = resultsModel.MinimumZone.DataXY[SplitX, iy] + xAngleValue + iy * yAngleValue / SplitY;
                        }

                        for (int id = 0; id <= SplitD; id++) {
                          arr2[0, id] = resultsModel.MinimumZone.DataD[0, id] + id * (xAngleValue + yAngleValue) / SplitD;
                          arr2[1, id] = resultsModel.MinimumZone.DataD[1, id] + id * xAngleValue / SplitD + (SplitD - id) * yAngleValue / SplitD;
                        }

                        if (Method == MeasureMethod.LatticeAndDiagonal) {
                          for (int ix = 0; ix <= SplitX; ix++) {
                            if (ix != SplitX / 2) {
                              arr[ix, SplitY / 2] = resultsModel.MinimumZone.DataXY[ix, SplitY / 2] + ix * xAngleValue / SplitX + yAngleValue / 2;
                            }
                          }
                          for (int iy = 0; iy <= SplitY; iy++) {
                            if (iy != SplitY / 2) {
                              arr[SplitX / 2, iy] = resultsModel.MinimumZone.DataXY[SplitX / 2, iy] + xAngleValue / 2 + iy * yAngleValue / SplitY;
                            }
                          }

                          // Center estimates are tilted by (x + y)/2, the plane's value at the
                          // center.
                          centerXValue = (double)resultsModel.MinimumZone.CenterX + (xAngleValue + yAngleValue) / 2;
                          centerYValue = (double)resultsModel.MinimumZone.CenterY + (xAngleValue + yAngleValue) / 2;
                        }

                        break;
                    }

                    // MaxAndMin reads centerXValue and centerYValue only for LatticeAndDiagonal.
                    MaxMin maxMinObject33 = MaxAndMin(arr, arr2, centerXValue, centerYValue);

                    // Stall detection: the band width is sampled at pass 1000 and at pass 5000. At
                    // pass 5001, if it shrank by less than 0.0001, the search restarts from the
                    // equal-diagonal start with flag2 set. These checks run inside the trial loop,
                    // so each stored value is the last one seen during that pass.
                    if (rssCnt == 1000) {
                      a0 = oldRestoreD;
                    }

                    if (rssCnt == 5000) {
                      b0 = oldRestoreD;
                    }

                    if (rssCnt == 5001) {
                      if (b0 >= a0 - 0.0001) {
                        flag2 = true;
                        restart = true;
                        break;
                      }
                    }

                    // With flag2, only a strictly wider band stops the walk. Moves at equal width
                    // are accepted, so the tilt can slide along a flat stretch.
                    if (flag2) {
                      if (!blueFlag) {
                        if (oldRestoreD < maxMinObject33.Max - maxMinObject33.Min) {
                          break;
                        }

                        oldRestoreD = maxMinObject33.Max - maxMinObject33.Min;
                      } else {
                        // In this branch the target width is not updated. Stepping continues while
                        // the width does not exceed the target and stops at the first wider band.
                        if (!(oldRestoreD < maxMinObject33.Max - maxMinObject33.Min)) {
                          continue;
                        }

                        break;
                      }
                    } else {
                      if (!blueFlag) {
                        // Normal mode stops when the width grows or changes by less than 1e-10.
                        // Otherwise it records the narrower width as the new target.
                        if (Abs(oldRestoreD - (maxMinObject33.Max - maxMinObject33.Min)) < 0.0000000001 || oldRestoreD < maxMinObject33.Max - maxMinObject33.Min) {
                          break;
                        }

                        oldRestoreD = maxMinObject33.Max - maxMinObject33.Min;
                      } else {
                        if (!(oldRestoreD + 0.00000000001 < maxMinObject33.Max - maxMinObject33.Min)) {
                          continue;
                        }

                        break;
                      }
                    }
                  }

                  // A restart abandons the current level, direction, pair and pass in turn through
                  // the breaks that follow.
                  if (restart) {
                    break;
                  }

                  // Undoes the step that ended the walk, so the tilt stays at the last accepted
                  // value before the next, smaller step.
                  if (dir == 0) {
                    xAngleValue -= k2 * a;
                    yAngleValue -= k2 * b;
                  } else {
                    xAngleValue += k2 * a;
                    yAngleValue += k2 * b;
                  }
                  
                }

                if (restart) {
                  break;
                }

                // A tilt larger than 1e-9 in either component counts as progress and ends the
                // search for this pass.
                if (Abs(xAngleValue) > 0.000000001 || Abs(yAngleValue) > 0.000000001) {
                  swapFlag = true;
                  break;
                }
              }

              if (swapFlag || restart) {
                break;
              }
            }

            if (swapFlag || restart) {
              break;
            }
          }

          if (restart) {
            break;
          }

          // No pair narrowed the band, so the pass checks whether enough contact points support
          // the result. For LatticeAndDiagonal, next counts how many of CenterX, CenterY and, for
          // even SplitD, diagonal 0's midpoint touch the band. These all sit at one location, so
          // each extra one raises the required count.
          if (!swapFlag) {
            next = 0;
            if (Method == MeasureMethod.LatticeAndDiagonal) {
              if (resultsModel.MinimumZone.CenterX >= max || resultsModel.MinimumZone.CenterX <= min) {
                next++;
              }
              if (resultsModel.MinimumZone.CenterY >= max || resultsModel.MinimumZone.CenterY <= min) {
                next++;
              }
              if (SplitD % 2 == 0) {
                if (resultsModel.MinimumZone.DataD[0, SplitD / 2] >= max || resultsModel.MinimumZone.DataD[0, SplitD / 2] <= min) {
                  next++;
                }
              }
            }

            // The result is accepted with at least 4 contacts when next is 0 or 1, 5 when next is
            // 2, 6 when next is 3, or after more than 400 passes. For example, next = 2 with okCnt
            // = 4 fails the count. restoreX and restoreY receive the tilts as text, measured at
            // corners (SplitX,0) and (0,SplitY).
            if ((next == 0 || next == 1) && okCnt >= 4 || next == 2 && okCnt >= 5 || next == 3 && okCnt >= 6 || rssCnt > 400) {
              restoreX = (resultsModel.MinimumZone.DataXY[SplitX, 0] - resultsModel.ThreePointZero.DataXY[SplitX, 0]).ToString();
              restoreY = (resultsModel.MinimumZone.DataXY[0, SplitY] - resultsModel.ThreePointZero.DataXY[0, SplitY]).ToString();
              break;
            }

            // blueFlag ends the do loop even when the contact count was not met.
            blueFlag = true;
          }

          // After 4000 passes the search stops as soon as at least four points touch the band.
          if (okCnt >= 4 && rssCnt > 4000) {
            restoreX = (resultsModel.MinimumZone.DataXY[SplitX, 0] - resultsModel.ThreePointZero.DataXY[SplitX, 0]).ToString();
            restoreY = (resultsModel.MinimumZone.DataXY[0, SplitY] - resultsModel.ThreePointZero.DataXY[0, SplitY]).ToString();
            break;
          }

          // Applies the found tilt to MinimumZone through arr and arr2. For diagonal methods only
          // the lines that carry data are written. The next pass measures the contacts again on
          // the tilted values.
          if (swapFlag) {
            switch (Method) {
              case MeasureMethod.Lattice:
              case MeasureMethod.ThreePointing:
                for (int iy = 0; iy <= SplitY; iy++) {
                  for (int ix = 0; ix <= SplitX; ix++) {
                    arr[ix, iy] = resultsModel.MinimumZone.DataXY[ix, iy] + ix * xAngleValue / SplitX + iy * yAngleValue / SplitY;
                  }
                }
                break;
              case MeasureMethod.Diagonal:
              case MeasureMethod.LatticeAndDiagonal:
                for (int ix = 0; ix <= SplitX; ix++) {
                  arr[ix, 0] = resultsModel.MinimumZone.DataXY[ix, 0] + ix * xAngleValue / SplitX;
                  arr[ix, SplitY] = resultsModel.MinimumZone.DataXY[ix, SplitY] + ix * xAngleValue / SplitX + yAngleValue;
                }

                for (int iy = 0; iy <= SplitY; iy++) {
                  arr[0, iy] = resultsModel.MinimumZone.DataXY[0, iy] + iy * yAngleValue / SplitY;
                  arr[SplitX, iy] = resultsModel.MinimumZone.DataXY[SplitX, iy] + xAngleValue + iy * yAngleValue / SplitY;
                }

                for (int id = 0; id <= SplitD; id++) {
                  arr2[0, id] = resultsModel.MinimumZone.DataD[0, id] + id * (xAngleValue + yAngleValue) / SplitD;
                  arr2[1, id] = resultsModel.MinimumZone.DataD[1, id] + id * xAngleValue / SplitD + (SplitD - id) * yAngleValue / SplitD;
                }

                if (Method == MeasureMethod.LatticeAndDiagonal) {
                  for (int ix = 0; ix <= SplitX; ix++) {
                    if (ix != SplitX / 2) {
                      arr[ix, SplitY / 2] = resultsModel.MinimumZone.DataXY[ix, SplitY / 2] + ix * xAngleValue / SplitX + yAngleValue / 2;
                    }
                  }
                  for (int iy = 0; iy <= SplitY; iy++) {
                    if (iy != SplitY / 2) {
                      arr[SplitX / 2, iy] = resultsModel.MinimumZone.DataXY[SplitX / 2, iy] + xAngleValue / 2 + iy * yAngleValue / SplitY;
                    }
                  }

                  centerXValue = (double)resultsModel.MinimumZone.CenterX + (xAngleValue + yAngleValue) / 2;
                  centerYValue = (double)resultsModel.MinimumZone.CenterY + (xAngleValue + yAngleValue) / 2;
                }

                break;
            }

            // Copies the trial values back. For diagonal methods, unmeasured interior cells keep
            // their earlier values.
            switch (Method) {
              case MeasureMethod.Lattice:
              case MeasureMethod.ThreePointing:
                for (int iy = 0; iy <= SplitY; iy++) {
                  for (int ix = 0; ix <= SplitX; ix++) {
                    resultsModel.MinimumZone.DataXY[ix, iy] = arr[ix, iy];
                  }
                }
                break;
              case MeasureMethod.Diagonal:
              case MeasureMethod.LatticeAndDiagonal:
                for (int ix = 0; ix <= SplitX; ix++) {
                  resultsModel.MinimumZone.DataXY[ix, 0] = arr[ix, 0];
                  resultsModel.MinimumZone.DataXY[ix, SplitY] = arr[ix, SplitY];
                }

                for (int iy = 0; iy <= SplitY; iy++) {
                  resultsModel.MinimumZone.DataXY[0, iy] = arr[0, iy];
                  resultsModel.MinimumZone.DataXY[SplitX, iy] = arr[SplitX, iy];
                }

                for (int id = 0; id <= SplitD; id++) {
                  resultsModel.MinimumZone.DataD[0, id] = arr2[0, id];
                  resultsModel.MinimumZone.DataD[1, id] = arr2[1, id];
                }

                if (Method == MeasureMethod.LatticeAndDiagonal) {
                  for (int ix = 0; ix <= SplitX; ix++) {
                    if (ix != SplitX / 2) {
                      resultsModel.MinimumZone.DataXY[ix, SplitY / 2] = arr[ix, SplitY / 2];
                    }
                  }

                  for (int iy = 0; iy <= SplitY; iy++) {
                    if (iy != SplitY / 2) {
                      resultsModel.MinimumZone.DataXY[SplitX / 2, iy] = arr[SplitX / 2, iy];
                    }
                  }

                  resultsModel.MinimumZone.CenterX = centerXValue;
                  resultsModel.MinimumZone.CenterY = centerYValue;
                }

                break;
            }
          }
        } while (!blueFlag);

        // The restart re-enters the outer loop with flag2 still set and rssCnt kept.
        if (restart) {
          continue;
        }

        break;
      }

      // The final tilts are read back as the change at corners (SplitX,0) and (0,SplitY) relative
      // to the three-point heights.
      restoreX = (resultsModel.MinimumZone.DataXY[SplitX, 0] - resultsModel.ThreePointZero.DataXY[SplitX, 0]).ToString();
      restoreY = (resultsModel.MinimumZone.DataXY[0, SplitY] - resultsModel.ThreePointZero.DataXY[0, SplitY]).ToString();
    }

    // The center-zero minimum-zone set starts as a copy of MinimumZone, and CenterZeroConversion
    // shifts it later.
    for (int ix = 0; ix <= SplitX; ix++) {
      for (int iy = 0; iy <= SplitY; iy++) {
        resultsModel.MinimumZone_CenterZero.DataXY[ix, iy] = resultsModel.MinimumZone.DataXY[ix, iy];
      }
    }

    for (int ix = 0; ix < 2; ix++) {
      for (int iy = 0; iy <= SplitD; iy++) {
        resultsModel.MinimumZone_CenterZero.DataD[ix, iy] = resultsModel.MinimumZone.DataD[ix, iy];
      }
    }

    resultsModel.MinimumZone_CenterZero.CenterX = resultsModel.MinimumZone.CenterX;
    resultsModel.MinimumZone_CenterZero.CenterY = resultsModel.MinimumZone.CenterY;

    // 最大と最小にくる点を誰にするか
    // 最大値と最小値を取る
    MaxMin maxMinObjectMZ = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);
    // Flatness is the band width with the center estimates included.
    resultsModel.MinimumZone.Flatness = maxMinObjectMZ.Max - maxMinObjectMZ.Min;
    MaxMin maxMinObjectMZC = MaxAndMin(resultsModel.MinimumZone_CenterZero.DataXY, resultsModel.MinimumZone_CenterZero.DataD, resultsModel.MinimumZone_CenterZero.CenterX, resultsModel.MinimumZone_CenterZero.CenterY);
    // This is taken before SetIntersection. SetIntersection must run before CenterZeroConversion,
    // which needs CenterD, and before CheckIntersectionError, which formats using the intersection
    // flag it returns.
    resultsModel.MinimumZone_CenterZero.Flatness = maxMinObjectMZC.Max - maxMinObjectMZC.Min;

    // 交点が中心に来るように設定
    resultsModel = SetIntersection(resultsModel, out int intersectionFlag);

    // 交点が中心に来るようにプロデータを再補正
    resultsModel = CenterZeroConversion(resultsModel);

    // 交点の位置により指定回数値が異なるため再計算
    resultsModel = CheckIntersectionError(resultsModel, intersectionFlag);

    //配列を入れ替える
    resultsModel.ThreePointZero.DataXY = ArrayHelper.Transpose(resultsModel.ThreePointZero.DataXY);
    // Transposing comes last, so every computation and string above works in [x, y] order. The
    // returned grids, both numeric and text, are indexed [y, x].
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
  /// 最小値のデータと最大値のデータを取得
  /// </summary>
  private MaxMin MaxAndMin(double[,] xyData, double[,] dData, double? dxycx = null, double? dxycy = null) {
    // Both extremes start at 0, so the maximum is never below 0 and the minimum never above 0. For
    // example, values from 2 to 5 give max 5 and min 0.
    double maxValue = 0;
    double minValue = 0;

    switch (Method) {
      case MeasureMethod.Lattice:
      case MeasureMethod.ThreePointing:
        // Lattice and ThreePointing scan every grid cell.
        for (int iy = 0; iy <= SplitY; iy++) {
          for (int ix = 0; ix <= SplitX; ix++) {
            maxValue = Max(xyData[ix, iy], maxValue);
            minValue = Min(xyData[ix, iy], minValue);
          }
        }
        break;
      case MeasureMethod.Diagonal:
      case MeasureMethod.LatticeAndDiagonal:
        // Diagonal methods read only the lines that carry data: rows 0 and SplitY, columns 0 and
        // SplitX, and both diagonals. Interior cells are ignored.
        for (int ix = 0; ix <= 1; ix++) {
          for (int iy = 0; iy <= SplitX; iy++) {
            maxValue = Max(xyData[iy, ix * SplitY], maxValue);
            minValue = Min(xyData[iy, ix * SplitY], minValue);
          }
        }

        for (int ix = 0; ix <= 1; ix++) {
          for (int iy = 0; iy <= SplitY; iy++) {
            maxValue = Max(xyData[ix * SplitX, iy], maxValue);
            minValue = Min(xyData[ix * SplitX, iy], minValue);
          }
        }

        for (int ix = 0; ix <= 1; ix++) {
          for (int iy = 0; iy <= SplitD; iy++) {
            maxValue = Max(dData[ix, iy], maxValue);
            minValue = Min(dData[ix, iy], minValue);
          }
        }

        // LatticeAndDiagonal also reads the center row and column, except their crossing cell, and
        // the center estimates when they are given.
        if (Method == MeasureMethod.LatticeAndDiagonal) {
          // 上のでデータが追加されてるのでデータを消したいため以下のような記述に。
          for (int ix = 0; ix <= SplitX; ix++)
            if (ix != SplitX / 2) {
              maxValue = Max(xyData[ix, SplitY / 2], maxValue);
              minValue = Min(xyData[ix, SplitY / 2], minValue);
            }
          for (int iy = 0; iy <= SplitY; iy++)
            if (iy != SplitY / 2) {
              maxValue = Max(xyData[SplitX / 2, iy], maxValue);
              minValue = Min(xyData[SplitX / 2, iy], minValue);
            }

          // A null estimate is skipped, which is how callers leave the centers out.
          if (dxycx != null) {
            maxValue = Max((double)dxycx, maxValue);
            minValue = Min((double)dxycx, minValue);
          }
          if (dxycy != null) {
            maxValue = Max((double)dxycy, maxValue);
            minValue = Min((double)dxycy, minValue);
          }
        }
        break;
    }
    return new MaxMin { Max = maxValue, Min = minValue };
  }

  /// <summary>
  /// 交点が存在する場合には中心0になるように設定
  /// </summary>
  private ResultsModel CenterZeroConversion(ResultsModel resultsModel) {
    // Only diagonal methods have an intersection. If SetIntersection has not set CenterD, nothing
    // changes.
    if (Method == MeasureMethod.Lattice || Method == MeasureMethod.ThreePointing) { return resultsModel; }
    if (resultsModel.EqualDiagonal.CenterD == null) { return resultsModel; }

    double offset1;
    // offset1 equals −CenterD of EqualDiagonal (the three branches amount to negation), so the
    // shifted intersection lands on 0. For example, a CenterD of 1.25 gives −1.25.
    if (resultsModel.EqualDiagonal.CenterD > 0) {
      offset1 = (double)-resultsModel.EqualDiagonal.CenterD;
    } else if (resultsModel.EqualDiagonal.CenterD < 0) {
      offset1 = Abs((double)resultsModel.EqualDiagonal.CenterD);
    } else {
      offset1 = 0;
    }

    double offset2;
    // offset2 works the same way from MinimumZone.CenterD. A null CenterD compares false both ways
    // and gives 0.
    if (resultsModel.MinimumZone.CenterD > 0) {
      offset2 = (double)-resultsModel.MinimumZone.CenterD;
    } else if (resultsModel.MinimumZone.CenterD < 0) {
      offset2 = Abs((double)resultsModel.MinimumZone.CenterD);
    } else {
      offset2 = 0;
    }

    // A zero offset leaves the center-zero copy as it was. That copy was set equal to its base set
    // earlier in MinimumZone.
    for (int i = 0; i < SplitX + 1; i++) {
      for (int j = 0; j < SplitY + 1; j++) {
        if (offset1 != 0) {
          resultsModel.EqualDiagonal_CenterZero.DataXY[i, j] = resultsModel.EqualDiagonal.DataXY[i, j] + offset1;
        }

        if (offset2 != 0) {
          resultsModel.MinimumZone_CenterZero.DataXY[i, j] = resultsModel.MinimumZone.DataXY[i, j] + offset2;
        }
      }
    }

    for (int i = 0; i < 2; i++) {
      for (int j = 0; j < SplitD + 1; j++) {
        if (offset1 != 0) {
          resultsModel.EqualDiagonal_CenterZero.DataD[i, j] = resultsModel.EqualDiagonal.DataD[i, j] + offset1;
        }

        if (offset2 != 0) {
          resultsModel.MinimumZone_CenterZero.DataD[i, j] = resultsModel.MinimumZone.DataD[i, j] + offset2;
        }
      }
    }

    // The center estimates and CenterD move by the same offset, so the center-zero CenterD becomes
    // 0.
    if (offset1 != 0) {
      resultsModel.EqualDiagonal_CenterZero.CenterD = resultsModel.EqualDiagonal.CenterD + offset1;
      resultsModel.EqualDiagonal_CenterZero.CenterX = resultsModel.EqualDiagonal.CenterX + offset1;
      resultsModel.EqualDiagonal_CenterZero.CenterY = resultsModel.EqualDiagonal.CenterY + offset1;
    }

    if (offset2 != 0) {
      resultsModel.MinimumZone_CenterZero.CenterD = resultsModel.MinimumZone.CenterD + offset2;
      resultsModel.MinimumZone_CenterZero.CenterX = resultsModel.MinimumZone.CenterX + offset2;
      resultsModel.MinimumZone_CenterZero.CenterY = resultsModel.MinimumZone.CenterY + offset2;
    }

    return resultsModel;
  }

  /// <summary>
  /// 交点が中心0になるように設定
  /// </summary>
  private ResultsModel SetIntersection(ResultsModel resultsModel, out int kari) {
    // kari reports where the intersection falls. It is 0 when the intersection lies on a diagonal
    // point (even SplitD) or the method has no diagonals, and 1 when it lies between the two
    // middle points (odd SplitD).
    kari = 0;
    if (Method == MeasureMethod.Diagonal || Method == MeasureMethod.LatticeAndDiagonal) {
      // Even SplitD: CenterD is diagonal 1's middle point, where both diagonals cross. For
      // example, SplitD = 6 uses index 3.
      if (SplitD / 2d == Truncate(SplitD / 2d)) {
        resultsModel.ThreePointZero.CenterD = resultsModel.ThreePointZero.DataD[1, SplitD / 2];
        resultsModel.EqualDiagonal.CenterD = resultsModel.EqualDiagonal.DataD[1, SplitD / 2];
        resultsModel.EqualDiagonal_CenterZero.CenterD = resultsModel.EqualDiagonal_CenterZero.DataD[1, SplitD / 2];
        resultsModel.MinimumZone.CenterD = resultsModel.MinimumZone.DataD[1, SplitD / 2];
        resultsModel.MinimumZone_CenterZero.CenterD = resultsModel.MinimumZone_CenterZero.DataD[1, SplitD / 2];

        // When SplitX and SplitY are both even, the center is also a grid cell, and that cell
        // receives CenterD.
        if (SplitX % 2 == 0 && SplitY % 2 == 0) {
          resultsModel.ThreePointZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.ThreePointZero.CenterD;
          resultsModel.EqualDiagonal.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.EqualDiagonal.CenterD;
          resultsModel.EqualDiagonal_CenterZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.EqualDiagonal_CenterZero.CenterD;
          resultsModel.MinimumZone.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.MinimumZone.CenterD;
          resultsModel.MinimumZone_CenterZero.DataXY[SplitX / 2, SplitY / 2] = (double)resultsModel.MinimumZone_CenterZero.CenterD;
        }
      } else {
        // Odd SplitD: CenterD is the average of the two middle points. For example, SplitD = 5
        // averages indexes 2 and 3.
        resultsModel.ThreePointZero.CenterD = (resultsModel.ThreePointZero.DataD[1, SplitD / 2] + resultsModel.ThreePointZero.DataD[1, SplitD / 2 + 1]) / 2;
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
  /// 交点の位置により指定回数値が異なるため再計算
  /// </summary>
  private ResultsModel CheckIntersectionError(ResultsModel resultsModel, int kari) {
    // 最大値と最小値を出す
    MaxMin maxMinObject1 = MaxAndMin(resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD, resultsModel.ThreePointZero.CenterX, resultsModel.ThreePointZero.CenterY);
    // These ranges include the center estimates. The center-zero sets reuse the digit counts of
    // their base sets.
    MaxMin maxMinObject2 = MaxAndMin(resultsModel.EqualDiagonal.DataXY, resultsModel.EqualDiagonal.DataD, resultsModel.EqualDiagonal.CenterX, resultsModel.EqualDiagonal.CenterY);
    MaxMin maxMinObject3 = MaxAndMin(resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY);
    
    // 格納するフォーマットの桁数を取得
    resultsModel.ThreePointZero.IntegerDigitCount = maxMinObject1.Max >= Abs(maxMinObject1.Min) ? Truncate(maxMinObject1.Max + 0.5).ToString().Length : Truncate(Abs(maxMinObject1.Min) + 0.5).ToString().Length;
    // The digit count is the length of the larger magnitude rounded half up. For example, max
    // 123.4 and min −5 give "123", so 3. bb uses it to choose 2, 1 or 0 decimals.
    resultsModel.EqualDiagonal.IntegerDigitCount = maxMinObject2.Max >= Abs(maxMinObject2.Min) ? Truncate(maxMinObject2.Max + 0.5).ToString().Length : Truncate(Abs(maxMinObject2.Min) + 0.5).ToString().Length;
    resultsModel.EqualDiagonal_CenterZero.IntegerDigitCount = maxMinObject2.Max >= Abs(maxMinObject2.Min) ? Truncate(maxMinObject2.Max + 0.5).ToString().Length : Truncate(Abs(maxMinObject2.Min) + 0.5).ToString().Length;
    resultsModel.MinimumZone.IntegerDigitCount = maxMinObject3.Max >= Abs(maxMinObject3.Min) ? Truncate(maxMinObject3.Max + 0.5).ToString().Length : Truncate(Abs(maxMinObject3.Min) + 0.5).ToString().Length;
    resultsModel.MinimumZone_CenterZero.IntegerDigitCount = maxMinObject3.Max >= Abs(maxMinObject3.Min) ? Truncate(maxMinObject3.Max + 0.5).ToString().Length : Truncate(Abs(maxMinObject3.Min) + 0.5).ToString().Length;
    
    // ダミー値を取り除いて値を画面に表示する用にして返却
    var tuple = bb(resultsModel.ThreePointZero.IntegerDigitCount, kari, resultsModel.ThreePointZero.CenterX, resultsModel.ThreePointZero.CenterY, resultsModel.ThreePointZero.CenterD, resultsModel.ThreePointZero.DataXY, resultsModel.ThreePointZero.DataD);
    // Each result set gets its own strings from bb, all built in [x, y] order before the
    // transpose.
    resultsModel.ThreePointZero.CenterX_String = tuple.CenterX_String;
    resultsModel.ThreePointZero.CenterY_String = tuple.CenterY_String;
    resultsModel.ThreePointZero.CenterD_String = tuple.CenterD_String;
    resultsModel.ThreePointZero.DataXY_String = tuple.DataXY_String;
    resultsModel.ThreePointZero.DataD_String = tuple.DataD_String;

    tuple = bb(resultsModel.EqualDiagonal.IntegerDigitCount, kari, resultsModel.EqualDiagonal.CenterX, resultsModel.EqualDiagonal.CenterY, resultsModel.EqualDiagonal.CenterD, resultsModel.EqualDiagonal.DataXY, resultsModel.EqualDiagonal.DataD);
    resultsModel.EqualDiagonal.CenterX_String = tuple.CenterX_String;
    resultsModel.EqualDiagonal.CenterY_String = tuple.CenterY_String;
    resultsModel.EqualDiagonal.CenterD_String = tuple.CenterD_String;
    resultsModel.EqualDiagonal.DataXY_String = tuple.DataXY_String;
    resultsModel.EqualDiagonal.DataD_String = tuple.DataD_String;

    tuple = bb(resultsModel.EqualDiagonal_CenterZero.IntegerDigitCount, kari, resultsModel.EqualDiagonal_CenterZero.CenterX, resultsModel.EqualDiagonal_CenterZero.CenterY, resultsModel.EqualDiagonal_CenterZero.CenterD, resultsModel.EqualDiagonal_CenterZero.DataXY, resultsModel.EqualDiagonal_CenterZero.DataD);
    resultsModel.EqualDiagonal_CenterZero.CenterX_String = tuple.CenterX_String;
    resultsModel.EqualDiagonal_CenterZero.CenterY_String = tuple.CenterY_String;
    resultsModel.EqualDiagonal_CenterZero.CenterD_String = tuple.CenterD_String;
    resultsModel.EqualDiagonal_CenterZero.DataXY_String = tuple.DataXY_String;
    resultsModel.EqualDiagonal_CenterZero.DataD_String = tuple.DataD_String;

    tuple = bb(resultsModel.MinimumZone.IntegerDigitCount, kari, resultsModel.MinimumZone.CenterX, resultsModel.MinimumZone.CenterY, resultsModel.MinimumZone.CenterD, resultsModel.MinimumZone.DataXY, resultsModel.MinimumZone.DataD);
    resultsModel.MinimumZone.CenterX_String = tuple.CenterX_String;
    resultsModel.MinimumZone.CenterY_String = tuple.CenterY_String;
    resultsModel.MinimumZone.CenterD_String = tuple.CenterD_String;
    resultsModel.MinimumZone.DataXY_String = tuple.DataXY_String;
    resultsModel.MinimumZone.DataD_String = tuple.DataD_String;

    tuple = bb(resultsModel.MinimumZone_CenterZero.IntegerDigitCount, kari, resultsModel.MinimumZone_CenterZero.CenterX, resultsModel.MinimumZone_CenterZero.CenterY, resultsModel.MinimumZone_CenterZero.CenterD, resultsModel.MinimumZone_CenterZero.DataXY, resultsModel.MinimumZone_CenterZero.DataD);
    resultsModel.MinimumZone_CenterZero.CenterX_String = tuple.CenterX_String;
    resultsModel.MinimumZone_CenterZero.CenterY_String = tuple.CenterY_String;
    resultsModel.MinimumZone_CenterZero.CenterD_String = tuple.CenterD_String;
    resultsModel.MinimumZone_CenterZero.DataXY_String = tuple.DataXY_String;
    resultsModel.MinimumZone_CenterZero.DataD_String = tuple.DataD_String;

    return resultsModel;
  }

  /// <summary>
  /// 最大値と最小値に印を付ける
  /// </summary>
  public static string[,] MarkMinMax (string[,] strArray, ref double maxValue, ref double minValue) {
    // Marks extremes in a text grid: every value equal to the minimum gets "@" and every value
    // equal to the maximum gets "*". Text that does not parse, such as "---" or "***", is skipped
    // and returned unchanged. Parsing uses the current culture.
    int rows = strArray.GetLength(0);
    int cols = strArray.GetLength(1);

    double[,] doubleArray = new double[rows, cols];

    for (int i = 0; i < rows; i++) {
      for (int j = 0; j < cols; j++) {
        if (double.TryParse(strArray[i, j], out var number)) {
          doubleArray[i, j] = number;
        } else {
          doubleArray[i, j] = double.NaN;
        }
      }
    }

    // The incoming minValue and maxValue take part unless they are NaN, so a caller can carry
    // extremes across several grids. They are replaced by the combined result. If no cell parses,
    // they come back as double.MaxValue and double.MinValue.
    double actualMinValue = double.MaxValue;
    double actualMaxValue = double.MinValue;

    for (int i = 0; i < rows; i++) {
      for (int j = 0; j < cols; j++) {
        double currentValue = doubleArray[i, j];
        if (!double.IsNaN(currentValue)) {
          // For example, cells 1.00 and 3.00 with an incoming min of −2 give a min of −2, so no
          // cell here gets "@".
          if (!double.IsNaN(minValue)) {
            actualMinValue = Min(actualMinValue, Min(minValue, currentValue));
          } else {
            actualMinValue = Min(actualMinValue, currentValue);
          }

          if (!double.IsNaN(maxValue)) {
            actualMaxValue = Max(actualMaxValue, Max(maxValue, currentValue));
          } else {
            actualMaxValue = Max(actualMaxValue, currentValue);
          }
        }
      }
    }

    minValue = actualMinValue;
    maxValue = actualMaxValue;

    string[,] result = new string[rows, cols];

    for (int i = 0; i < rows; i++) {
      for (int j = 0; j < cols; j++) {
        string value = strArray[i, j];
        double currentValue;
        if (double.TryParse(value, out currentValue)) {
          // A zero written as "-0.00" loses its sign before marking.
          if (currentValue == 0 && value.StartsWith("-")) {
            value = value.Substring(1);
          }

          // When the minimum and maximum are equal, "@" is applied and "*" is not.
          if (currentValue == actualMinValue) {
            result[i, j] = "@" + value;
          } else if (currentValue == actualMaxValue) {
            result[i, j] = "*" + value;
          } else {
            result[i, j] = value;
          }
        } else {
          result[i, j] = value;
        }
      }
    }

    return result;
  }

  /// <summary>
  /// 布目データを出力用に成型
  /// </summary>
  /// <param name="integerDigit">整数幅</param>
  /// <param name="kari">交点</param>
  /// <param name="centerX">中心X</param>
  /// <param name="centerY">中心Y</param>
  /// <param name="centerD">中心D</param>
  /// <param name="dataXY">XYデータ</param>
  /// <param name="dataD">Dデータ</param>
  private (string CenterX_String, string CenterY_String, string CenterD_String, string[,] DataXY_String, string[,] DataD_String) bb(int integerDigit, int kari, double? centerX, double? centerY, double? centerD, double[,] dataXY, double[,] dataD) {
    // cx becomes true when, for LatticeAndDiagonal, the three center estimates differ at display
    // precision.
    bool cx;
    int a1, a2, a3;

    cx = false;
    (string CenterX_String, string CenterY_String, string CenterD_String, string[,] DataXY_String, string[,] DataD_String) returnT = new() {
      DataXY_String = new string[dataXY.GetLength(0), dataXY.GetLength(1)],
      DataD_String = new string[dataD.GetLength(0), dataD.GetLength(1)]
    };

    // CenterD, CenterX and CenterY are rounded half up at the precision used below. For example,
    // at two decimals 1.234 gives 123 and 1.236 gives 124, which differ. The center cell then
    // shows "***" and the three center strings are filled; otherwise the center strings stay null.
    if (Method == MeasureMethod.LatticeAndDiagonal) {
      if (integerDigit <= 3) {
        a1 = (int)(centerD * 100 + 0.5);
        a2 = (int)(centerX * 100 + 0.5);
        a3 = (int)(centerY * 100 + 0.5);
      } else if (integerDigit == 4) {
        a1 = (int)(centerD * 10 + 0.5);
        a2 = (int)(centerX * 10 + 0.5);
        a3 = (int)(centerY * 10 + 0.5);
      } else {
        a1 = (int)(centerD + 0.5);
        a2 = (int)(centerX + 0.5);
        a3 = (int)(centerY + 0.5);
      }

      if (a1 != a2 || a1 != a3) {
        cx = true;
      }
    }

    // Cells that carry data are formatted with 2, 1 or 0 decimals for digit counts of at most 3,
    // exactly 4, and more; all other cells get "---". For diagonal methods those cells are the
    // edges, the center cell when it is a grid point and kari is 0, and, for LatticeAndDiagonal,
    // the center row and column.
    for (int j = 0; j <= SplitY; j++) {
      for (int i = 0; i <= SplitX; i++) {

        if (Method == MeasureMethod.Lattice || Method == MeasureMethod.ThreePointing
            || (Method == MeasureMethod.Diagonal || Method == MeasureMethod.LatticeAndDiagonal) && (j == 0 || j == SplitY || i == 0 || i == SplitX || (j == SplitY / 2d && i == SplitX / 2d && kari == 0))
            || Method == MeasureMethod.LatticeAndDiagonal && ((j == SplitY / 2d && i != SplitX / 2d) || (i == SplitX / 2d && j != SplitY / 2d))) {
          // Differing center estimates are shown as "***" in place of a single value, and the
          // separate center strings carry the numbers.
          if (i == SplitX / 2d && j == SplitY / 2d && cx) {
            returnT.DataXY_String[i, j] = "***";
            continue;
          }

          if (integerDigit <= 3) {
            returnT.DataXY_String[i, j] = $"{dataXY[i, j]:F2}";
          } else if (integerDigit == 4) {
            returnT.DataXY_String[i, j] = $"{dataXY[i, j]:F1}";
          } else {
            returnT.DataXY_String[i, j] = $"{dataXY[i, j]:F0}";
          }
        } else {
          returnT.DataXY_String[i, j] = "---";
        }
      }
    }

    // Diagonal strings are built only for diagonal methods; otherwise DataD_String keeps null
    // entries.
    if (Method == MeasureMethod.Diagonal || Method == MeasureMethod.LatticeAndDiagonal) {
      for (int i = 0; i < 2; i++) {
        for (int j = 0; j <= SplitD; j++) {
          if (integerDigit <= 3) {
            returnT.DataD_String[i, j] = $"{dataD[i, j]:F2}";
          } else if (integerDigit == 4) {
            returnT.DataD_String[i, j] = $"{dataD[i, j]:F1}";
          } else {
            returnT.DataD_String[i, j] = $"{dataD[i, j]:F0}";
          }
        }
      }
    }

    // Center strings use the same precision as the grid, and are only set when the estimates
    // differ.
    if (cx) {
      if (integerDigit <= 3) {
        returnT.CenterD_String = $"{centerD:F2}";
        returnT.CenterY_String = $"{centerY:F2}";
        returnT.CenterX_String = $"{centerX:F2}";
      } else if (integerDigit == 4) {
        returnT.CenterD_String = $"{centerD:F1}";
        returnT.CenterY_String = $"{centerY:F1}";
        returnT.CenterX_String = $"{centerX:F1}";
      } else {
        returnT.CenterD_String = $"{centerD:F0}";
        returnT.CenterY_String = $"{centerY:F0}";
        returnT.CenterX_String = $"{centerX:F0}";
      }
    }

    return returnT;
  }


  /// <summary>
  /// 最小値最大値を格納するためのオブジェクト
  /// </summary>
  private struct MaxMin {
    /// <summary>
    /// Extremes of one MaxAndMin scan. Max is at least 0 and Min at most 0 because the scan starts
    /// from 0.
    /// </summary>
    public double Max;
    public double Min;
  }
}
