using Talrovel.Common.Models;
using Talrovel.Enums;
using System.Windows;
using System.Windows.Controls;

namespace Talrovel.Measure.Flatness.Models
{
    /// <summary>
    /// 真直度データ
    /// </summary>
    public class DirectionInfo
    {
        //! 【横縞】LSB if(Direction = hor && method = ZMZ, uint)
        public ushort Split { get; set; } = 65535;
        //! 【縦縞】LSB if(Direction = hor && method = ZMZ, uint)
        public ushort Pitch { get; set; } = 65535;
        //! 【斜めライン】LSB if(Direction = hor && method = ZMZ, uint)
        public uint Length { get; set; } = 0xFFFFFFFF;
    }

    /// <summary>
    /// 真直度の入力データ、入力された条件および計算結果をまとめたデータ構造
    /// </summary>
    public class FlInfo
    {
        /// <summary>
        /// データタイプ Formula or Measure Data
        /// </summary>
        public InputMode InputMode { get; set; }
        /// <summary>
        /// 測定方法 ZZ/ZMZ
        /// </summary>
        public MeasureMethod MeasureMethod { get; set; }
        /// <summary>
        /// 式で登録するとき、その入力データパターンをテンプレートに登録する
        /// </summary>
        public bool RegisterTemplate { get; set; }
        /// <summary>
        /// テンプレート名称
        /// </summary>
        public string TemplateName { get; set; }
        /// <summary>
        /// ZZ/ZMZ の測定値を選ぶ
        /// </summary>
        public Enums.ValueType ValueType { get; set; }
        //! 【横縞】[行数][列数] 各行の列数が可変である事に注意
        /// <summary>
        /// 横縞に対する真直度データ。HorizontalまたはBothの時に利用
        /// </summary>
        public double[][] ValueX { get; set; }
        /// <summary>
        /// 縦縞に対する真直度データ。VerticalまたはBothの時に利用 
        /// </summary>
        public double[][] ValueY { get; set; }
        /// <summary>
        /// 斜めラインに対する真直度データ。Diagonalの時に利用
        /// </summary>
        public double[][] ValueD { get; set; }
        /// <summary>
        /// ワーク情報
        /// </summary>
        public WorkInfo WorkInfo { get; set; } = new();
        /// <summary>
        /// Each direction's settings start from their own DirectionInfo instance, so changing one
        /// direction never alters the others. Split and Pitch start at ushort.MaxValue and Length
        /// at uint.MaxValue.
        /// </summary>
        public DirectionInfo DirectionInfoX { get; set; } = new();
        public DirectionInfo DirectionInfoY { get; set; } = new();
        public DirectionInfo DirectionInfoD { get; set; } = new();
        public FlInfo()
        {
            // TemplateName starts empty rather than null, so callers can read it before a template
            // is chosen.
            TemplateName = string.Empty;
        }
    }

    /// <summary>
    /// Holds the zero-adjusted base tables per direction and one result set for each calculation
    /// method. Every result object is created up front, so none of them is null before a
    /// calculation runs.
    /// </summary>
    public  class ResultsModel
    {
        /// <summary>
        /// 各データの基準値（ゼロ点調整）
        /// </summary>
        public double[,]? BaseDataX { get; set; }
        public double[,]? BaseDataY { get; set; }
        public double[,]? BaseDataD { get; set; }
        /// <summary>
        /// 中心点がゼロ点調整の計算結果
        /// </summary>
        public ThreePointZeroData ThreePointZero { get; set; } = new ThreePointZeroData();
        /// <summary>
        /// 等偏差線（計算値）の計算結果
        /// </summary>
        public EqualDiagonalData EqualDiagonal { get; set; } = new EqualDiagonalData();
        /// <summary>
        /// 等偏差線（中心合わせ）の計算結果
        /// </summary>
        public EqualDiagonalData EqualDiagonal_CenterZero { get; set; } = new EqualDiagonalData();
        /// <summary>
        /// 最小領域法の計算結果
        /// </summary>
        public MinimumZoneData MinimumZone { get; set; } = new MinimumZoneData();
        /// <summary>
        /// 最小領域法（中心合わせ）の計算結果
        /// </summary>
        public MinimumZoneData MinimumZone_CenterZero { get; set; } = new MinimumZoneData();

        /// <summary>
        /// Common shape of every calculation result. X and Y share one table, and the diagonal has
        /// its own table.
        /// </summary>
        public abstract class Results
        {
            /// <summary>
            /// 各データの直線セット中心
            /// </summary>
            public double? CenterX { get; set; }
            /// <summary>
            /// Each numeric value has a matching string that is stored separately, so the string is
            /// not derived from the number here.
            /// </summary>
            public string? CenterX_String { get; set; }
            public double? CenterY { get; set; }
            public string? CenterY_String { get; set; }
            public double? CenterD { get; set; }
            public string? CenterD_String { get; set; }

            /// <summary>
            /// 各データの整数桁数（見出し作成用）
            /// </summary>
            public int IntegerDigitCount { get; set; }

            /// <summary>
            /// データの格納場所
            /// </summary>
            public double[,] DataXY { get; set; } = new double[1, 0];
            /// <summary>
            /// Every table starts as one row by zero columns rather than null, so reading its
            /// dimensions never needs a null check.
            /// </summary>
            public string[,] DataXY_String { get; set; } = new string[1, 0];
            public double[,] DataD { get; set; } = new double[1, 0];
            public string[,] DataD_String { get; set; } = new string[1, 0];
        }

        /// <summary>
        /// 中央合わせで計算した結果
        /// </summary>
        public class ThreePointZeroData : Results
        {
            /// <summary>
            /// 最大の偏差
            /// </summary>
            public double TallestDifference { get;  set; }
        }

        /// <summary>
        /// 等偏差線（機械側計算）の計算結果
        /// </summary>
        public class EqualDiagonalData : Results
        {
            /// <summary>
            /// 最大の偏差
            /// </summary>
            public double TallestDifference { get;  set; }
        }

        /// <summary>
        /// 最小領域法による計算結果
        /// </summary>
        public class MinimumZoneData : Results
        {
            /// <summary>
            /// 最大の偏差（ダブル m単位表記）
            /// </summary>
            public double Flatness { get; set; }
        }
    }
}
