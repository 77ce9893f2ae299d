/*
 * Plain holder for computed results: five arrays of heights and differences plus three scalar
 * values, with no logic of its own.
 */
namespace Talrovel.Measure.PitchRoll.Models
{
    /// <summary>
    /// Arrays stay null until assigned, since default! only silences nullability warnings; scalars
    /// start as NaN, so an unset value can be told apart from a computed zero.
    /// </summary>
    public class ResultsModel
    {
        /// <summary>
        /// リファレンス累積高さ
        /// </summary>
        public double[] RefCumulativeHeight { get; set; } = default!;

        /// <summary>
        /// ロール累積高さ
        /// </summary>
        public double[] RollCumulativeHeight { get; set; } = default!;

        /// <summary>
        /// リファレンス高さ
        /// </summary>
        public double[] RefHeight { get; set; } = default!;

        /// <summary>
        /// ロール高さ
        /// </summary>
        public double[] RollHeight { get; set; } = default!;

        /// <summary>
        /// 内外差
        /// </summary>
        public double[] RollDiff { get; set; } = default!;

        /// <summary>
        /// 最大内外差
        /// </summary>
        public double MaxDiff { get; set; } = double.NaN;

        /// <summary>
        /// リファレンス平行補正値
        /// </summary>
        public double RefSlopeCorrection { get; set; } = double.NaN;

        /// <summary>
        /// ロール平行補正値
        /// </summary>
        public double RollSlopeCorrection { get; set; } = double.NaN;
    }
}
