/*
 * Carries the inputs for one straightness measurement: work details, input mode, value type, point
 * count, pitch and the measured values, which may be null.
 */
using Talrovel.Common.Models;
using Talrovel.Enums;
using ValueType = Talrovel.Enums.ValueType;

namespace Talrovel.Measure.Straightness.Models
{
    public class StInfo
    {
        /// <summary>
        /// Starts as a new instance, so it is non-null unless a caller assigns null.
        /// </summary>
        public WorkInfo WorkInfo { get; set; } = new();
        public InputMode InputMode { get; set; }
        public ValueType ValueType { get; set; }
        public int DataCount { get; set; }
        public int Pitch { get; set; }
        public double[]? MeasuredData { get; set; }
    }
}
