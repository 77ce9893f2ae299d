/*
 * Settings for a pitch and roll measurement, with a check of whether they can be used. Validate
 * accepts exactly one combination of input mode, value type, axis and target, then range-checks
 * the integer settings, returning false at the first failure without saying which one.
 */
using System;
using Talrovel.Enums;
using Talrovel.Common.Models;
using ValueType = Talrovel.Enums.ValueType;
using InputMode = Talrovel.Enums.InputMode;

namespace Talrovel.Measure.PitchRoll.Models
{
    /// <summary>
    /// Integer settings default to -1, which fails every range check in Validate, so a new instance
    /// is rejected until they are filled in.
    /// </summary>
    public class UserInputModel
    {
        /// <summary>
        /// 入力モード
        /// </summary>
        public InputMode InputMode { get; set; }

        /// <summary>
        /// 値タイプ
        /// </summary>
        public ValueType ValueType { get; set; }

        /// <summary>
        /// 測定軸
        /// </summary>
        public Axis MeasureAxis { get; set; }

        /// <summary>
        /// 測定対象
        /// </summary>
        public MachineToolStructure MeasureTarget { get; set; }

        /// <summary>
        ///送りピッチ
        /// </summary>
        public int FeedPitch { get; set; } = -1;

        /// <summary>
        /// 分割数
        /// </summary>
        public int Split { get; set; } = -1;

        /// <summary>
        /// ピッチ長
        /// </summary>
        public int PitchLegnth { get; set; } = -1;

        /// <summary>
        /// ロール差分測定長さ
        /// </summary>
        public int RollLength { get; set; } = -1;

        /// <summary>
        /// 測定データ
        /// </summary>
        public double[,] MeasuredData { get; set; } = default!;

        /// <summary>
        /// 測定情報
        /// </summary>
        public WorkInfo WorkInfo { get; set; } = new WorkInfo();

        /// <summary>
        /// 入力値検証
        /// </summary>
        public bool Validate()
        {
            // Each enum is first checked for being a defined member, since a cast integer can hold
            // any value, and then for being the single supported one.
            if (!Enum.IsDefined(typeof(InputMode), InputMode))
            {
                return false;
            }
            else if (InputMode != InputMode.Levelnic)
            {
                return false;
            }

            if (!Enum.IsDefined(typeof(ValueType), ValueType))
            {
                return false;
            }
            else if (ValueType != ValueType.Curvature)
            {
                return false;
            }

            if (!Enum.IsDefined(typeof(Axis), MeasureAxis))
            {
                return false;
            }
            else if (MeasureAxis != Axis.AxisX)
            {
                return false;
            }

            if (!Enum.IsDefined(typeof(MachineToolStructure), MeasureTarget))
            {
                return false;
            }
            else if (MeasureTarget != MachineToolStructure.Ram)
            {
                return false;
            }

            // Ranges are inclusive: FeedPitch 50 and 2000 pass, 49 and 2001 fail; RollLength uses
            // the same bounds.
            if (FeedPitch is < 50 or > 2000)
            {
                return false;
            }

            if (Split is < 1 or > 50)
            {
                return false;
            }

            // Only a lower bound here: zero passes, as does any positive length.
            if (PitchLegnth is < 0)
            {
                return false;
            }

            if (RollLength is < 50 or > 2000)
            {
                return false;
            }

            return true;
        }
    }
}
