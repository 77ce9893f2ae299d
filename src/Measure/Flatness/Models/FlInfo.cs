using Talrovel.Common.Models;
using Talrovel.Enums;
using System.Windows;
using System.Windows.Controls;

namespace Talrovel.Measure.Flatness.Models
{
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
        /// direction never alters the others. Split, Pitch and Length start at -1.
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
}
