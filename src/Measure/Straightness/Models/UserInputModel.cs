/*
 * Carries settings and readings into Calculation, which checks MeasuredDataY in two-axis mode,
 * reads ValueType to decide whether readings are accumulated, and divides slopes by Pitch *
 * DataCount.
 */
using Talrovel.Common.Models;
using Talrovel.Enums;
using System;
using System.Windows.Media.Media3D;
using InputMode = Talrovel.Enums.InputMode;

namespace Talrovel.Measure.Straightness.Models
{
    public class UserInputModel
    {
        public InputMode InputMode { get; set; } = InputMode.Levelnic;
        public Enums.ValueType ValueType { get; set; } = Enums.ValueType.Level;
        /// <summary>
        /// Both start at -1; ExecuteAllCalculation uses them in its slope divisor.
        /// </summary>
        public int DataCount { get; set; } = -1;
        public int Pitch { get; set; } = -1;
        public double[] MeasuredData { get; set; }

        public double[] MeasuredDataY { get; set; }

        // 2x2対応
        public double[,] MeasuredDataTwoAxis { get; set; }
        public WorkInfo WorkInfo { get; set; } = new WorkInfo();

        public StraightnessResultType ResultType { get; set; }

        public bool ViewMode { get; set; }
    }
}
