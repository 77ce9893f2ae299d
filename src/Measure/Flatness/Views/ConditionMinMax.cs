/*
 * Four independent settable integers; nothing enforces ordering between any of them.
 */
namespace Talrovel.Measure.Flatness.Views
{
    public class ConditionMinMax
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public int LimitedMin { get; set; }
        public int LimitedMax { get; set; }
    }
}
