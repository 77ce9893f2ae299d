/*
 * Holds straightness results: per-point arrays for total height, side-zero and minimum-zone
 * values, each with a string array beside it, plus single figures for min-to-max, straightness and
 * two slopes.
 */
namespace Talrovel.Measure.Straightness.Models
{
    public class ResultsModel
    {
        // Straight Lines
        public double[] TotalHeight { get; set; }
        public string[] TotalHeight_String { get; set; }
        public double[] SideZero { get; set; }
        public string[] SideZero_String { get; set; }
        public double[] MinimumZone { get; set; }
        public string[] MinimumZone_String { get; set; }

        /// <summary>
        /// These scalars sit beside the arrays and are set independently of them, so nothing here
        /// keeps them consistent with the array contents.
        /// </summary>
        public double MinToMax { get; set; }
        public double Straightness { get; set; }

        public double SideZeroSlope { get; set; }
        public double StraightnessSlope { get; set; }
    }
}
