/*
 * One straightness result: heights with a leading zero point, their two-decimal strings, a 3-row
 * two-axis table, and the zone widths and slopes that Calculation fills in.
 */
using Talrovel.Common.Models;
using Talrovel.Enums;
using System.Windows.Media.Media3D;

namespace Talrovel.Measure.Straightness.Models
{
    public class ResultsModel
    {
        // 文字列にしたときは小数点以下2桁表示とする

        /*
         * 測定ソフトで使用するときは1回目のデータを0とする。
         */
        public double[] TotalHeight { get; set; }
        public string[] TotalHeight_String { get; set; }

        /* 
         * 形状図データ 配列長 = 測定データ + 1
         */
        public double[] SideZero { get; set; }
        public string[] SideZero_String { get; set; }

        public double[] MinimumZone { get; set; }
        public string[] MinimumZone_String { get; set; }

        /// <summary>
        /// Three rows by reading count plus one; column 0 is all zeros and the later columns hold
        /// plane-corrected values.
        /// </summary>
        public double[,] TwoAxisZero { get; set; }

        // 最小二乗法と直線度で選ばれた最大値と最小値の差
        public double MinToMax { get; set; }

        // 直線度の値
        public double Straightness { get; set; }

        // 最小二乗法の後の直線の傾き
        public double SideZeroSlope { get; set; }

        // 直線度の後の直線の傾き
        public double StraightnessSlope { get; set; }

    }
}
