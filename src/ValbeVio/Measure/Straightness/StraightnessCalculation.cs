/*
 * Builds straightness results from a run of readings, in three steps that each work on the
 * previous step's output. The readings become a height profile that starts at 0. A line through
 * the first and last points is taken off that profile, and then the line through two profile
 * points that leaves the narrowest band is taken off as well. The StInfo given to the constructor
 * supplies the value type, pitch and data count. ExecuteAllCalculation runs the steps in order and
 * fills a ResultsModel with the arrays, both band widths, two slopes and two-decimal strings.
 */
using ValbeVio.Measure.Straightness.Models;
using System;

namespace ValbeVio.Measure.Straightness;

public class StraightnessCalculation
{
    private readonly StInfo _stInfo;

    public StraightnessCalculation(StInfo stInfo)
    {
        _stInfo = stInfo;
    }

    //全ての計算を実行
    public ResultsModel ExecuteAllCalculation(double[] data)
    {
        var results = new ResultsModel();

        // Absolute readings are per-pitch values that get summed into heights. Any other value
        // type is taken as heights already and is only shifted right by one, so in both branches
        // index 0 is 0 and the array is one longer than data.
        if (_stInfo.ValueType is ValueType.Absolute)
        {
            results.TotalHeight = CalculateTotalHeight(data);
        }
        else
        {
            results.TotalHeight = new double[data.Length + 1];

            for (int i = 0; i < data.Length; i++)
            {
                results.TotalHeight[i + 1] = data[i];
            }
        }

        (double[] sz, double minMaxState, double sz_slope) = CalculateSideZero(results.TotalHeight);
        (double[] m, double straightness, double m_slope) = CalculateStraightness(sz, minMaxState);
        results.SideZero = sz;
        results.MinimumZone = m;
        results.MinToMax = minMaxState;
        results.Straightness = straightness;
        // SideZero ends at about 0, so this slope is roughly the end height over the measured
        // length. For MinimumZone the difference equals the best slope times (TotalHeight.Length -
        // 1). A zero Pitch or DataCount gives infinity or NaN, not an exception, because this is
        // double division.
        results.SideZeroSlope = (results.TotalHeight[^1] - results.SideZero[^1]) / (_stInfo.Pitch * _stInfo.DataCount);
        results.StraightnessSlope = (results.TotalHeight[^1] - results.MinimumZone[^1]) / (_stInfo.Pitch * _stInfo.DataCount);

        //小数点以下2桁までの文字列に変換
        results.TotalHeight_String = new string[results.TotalHeight.Length];

        for (int i = 0; i < results.TotalHeight.Length; i++)
        {
            // "F2" follows the current culture, so the decimal separator can be a comma.
            results.TotalHeight_String[i] = results.TotalHeight[i].ToString("F2");
        }

        results.SideZero_String = new string[results.SideZero.Length];

        for (int i = 0; i < results.SideZero.Length; i++)
        {
            results.SideZero_String[i] = results.SideZero[i].ToString("F2");
        }

        results.MinimumZone_String = new string[results.MinimumZone.Length];

        for (int i = 0; i < results.MinimumZone.Length; i++)
        {
            results.MinimumZone_String[i] = results.MinimumZone[i].ToString("F2");
        }

        return results;
    }

    //総和を計算
    private double[] CalculateTotalHeight(double[] data)
    {
        // Example: data [1, 2, -1] with Pitch 10 gives [0, 10, 30, 20].
        double[] totalHeight = new double[data.Length + 1];

        for (int i = 0; i < data.Length; i++)
        {
            //見やすさのため0の次から計算開始
            totalHeight[i + 1] = data[i] * _stInfo.Pitch + totalHeight[i];
        }

        return totalHeight;
    }

    //0点傾斜
    private static (double[], double, double) CalculateSideZero(double[] data)
    {
        // Slope per index step of the line from the origin (index 0, height 0) to the last point.
        // For example, heights [0, 1, 4, 3] give 1, residuals [0, 0, 2, 0] and a range of 2. With
        // only the leading 0 the divisor is 0 and this is NaN, but the loop below then never runs.
        double njnc = data[^1] / (data.Length - 1);
        double[] sz = new double[data.Length];
        // Starting both extremes at 0 brings index 0, whose residual is always 0, into the range.
        double maxNum = 0.0;
        double minNum = 0.0;

        for (int i = 1; i < data.Length; i++)
        {
            sz[i] = data[i] - njnc * i;

            if (sz[i] > maxNum)
            {
                maxNum = sz[i];
            }

            if (sz[i] < minNum)
            {
                minNum = sz[i];
            }
        }

        double maxdiff = maxNum - minNum;

        return (sz, maxdiff, njnc / 10.0);
    }

    //最小領域法
    private static (double[], double, double) CalculateStraightness(double[] data, double maxdiff)
    {
        // Tries the line through every pair of points, which is O(n³) in all, and keeps the slope
        // whose residuals have the smallest max minus min. m[0] is never written and stays 0,
        // which matches data[0] for side-zero input.
        double[] m = new double[data.Length];
        double maxnum, minnum;
        double slope = 0.0;

        for (int i = 0; i < data.Length - 1; i++)
        {
            for (int ii = i + 1; ii < data.Length; ii++)
            {
                maxnum = 0.0;
                minnum = 0.0;

                //傾き
                double slope_temp = (data[ii] - data[i]) / (ii - i);

                for (int iii = 1; iii < data.Length; iii++)
                {
                    m[iii] = data[iii] - slope_temp * iii;

                    if (m[iii] > maxnum)
                    {
                        maxnum = m[iii];
                    }

                    if (m[iii] < minnum)
                    {
                        minnum = m[iii];
                    }
                }

                // The first pair replaces the passed-in width, so the argument only comes back
                // when fewer than two points exist and the loops never run.
                if (i == 0 && ii == 1)
                {
                    maxdiff = maxnum - minnum;
                    slope = slope_temp;
                }

                // The comparison is strict, so on a tie the earliest pair wins.
                if (maxdiff > maxnum - minnum)
                {
                    maxdiff = maxnum - minnum;
                    slope = slope_temp;
                }
            }
        }

        // m still holds the last pair's residuals, so they are recomputed here with the best
        // slope.
        for (int i = 1; i < data.Length; i++)
        {
            m[i] = data[i] - slope * i;
        }

        return (m, maxdiff, slope / 10.0);
    }
}
