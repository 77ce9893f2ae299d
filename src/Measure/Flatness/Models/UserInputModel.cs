/*
 * Holds the user's settings for a flatness measurement, and Validate judges whether they can be
 * used for a given edition. Validate runs its checks in a fixed order: enum fields, then split
 * counts chosen by measure method and edition, then X and Y pitches, then the template name only
 * when one is being registered. It returns false at the first failed check and throws no
 * validation errors of its own. The measured arrays, WorkInfo, ViewMode, every Length and D's
 * pitch are never checked.
 */
namespace Talrovel.Measure.Flatness.Models
{
    using System;
    using System.Linq;
    using Talrovel.Common.Models;
    using Talrovel.Enums;
    using ValueType = Talrovel.Enums.ValueType;

    public class UserInputModel
    {
        public InputMode InputMode { get; set; } = InputMode.Levelnic;
        public MeasureMethod MeasureMethod { get; set; }
        public DirectionInfo DirectionInfoX { get; set; } = new DirectionInfo();
        public DirectionInfo DirectionInfoY { get; set; } = new DirectionInfo();
        public DirectionInfo DirectionInfoD { get; set; } = new DirectionInfo();
        public bool RegisterTemplate { get; set; }
        public string TemplateName { get; set; } = string.Empty;
        public ValueType ValueType { get; set; } = ValueType.Level;
        public WorkInfo WorkInfo { get; set; } = new WorkInfo();
        public double[][]? ValueX { get; set; }
        public double[][]? ValueY { get; set; }
        public double[][]? ValueD { get; set; }
        public bool ViewMode { get; set; } = false;
        /// <summary>
        /// The edition only narrows the split ranges. Lite allows at most 3 splits per axis, and
        /// every other edition allows 50.
        /// </summary>
        public bool Validate(Edition edition)
        {
            // Enum.IsDefined rejects integers cast into the enum without a named member. Invalid
            // is a named member, so it needs its own comparison.
            if (!Enum.IsDefined(typeof(InputMode), InputMode) || InputMode == InputMode.Invalid)
            {
                return false;
            }

            if (!Enum.IsDefined(typeof(ValueType), ValueType) || ValueType == ValueType.Invalid)
            {
                return false;
            }

            // MeasureMethod has no Invalid comparison, so any named member passes. A named member
            // not listed in the switch skips every split check.
            if (!Enum.IsDefined(typeof(MeasureMethod), MeasureMethod))
            {
                return false;
            }

            switch (MeasureMethod)
            {
                // Lattice and ThreePointing need at least one split on X and Y and ignore
                // DirectionInfoD entirely.
                case MeasureMethod.Lattice:
                case MeasureMethod.ThreePointing:
                    if (edition == Edition.Lite)
                    {
                        if (DirectionInfoX!.Split < 1 || DirectionInfoX!.Split > 3)
                        {
                            return false;
                        }

                        if (DirectionInfoY!.Split < 1 || DirectionInfoY!.Split > 3)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (DirectionInfoX!.Split < 1 || DirectionInfoX!.Split > 50)
                        {
                            return false;
                        }

                        if (DirectionInfoY!.Split < 1 || DirectionInfoY!.Split > 50)
                        {
                            return false;
                        }
                    }
                    break;

                // The diagonal methods need at least 2 splits on X, Y and D.
                case MeasureMethod.Diagonal:
                case MeasureMethod.LatticeAndDiagonal:
                    if (edition == Edition.Lite)
                    {
                        if (DirectionInfoX!.Split < 2 || DirectionInfoX!.Split > 3)
                        {
                            return false;
                        }

                        if (DirectionInfoY!.Split < 2 || DirectionInfoY!.Split > 3)
                        {
                            return false;
                        }

                        if (DirectionInfoD!.Split < 2 || DirectionInfoD!.Split > 3)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (DirectionInfoX!.Split < 2 || DirectionInfoX!.Split > 50)
                        {
                            return false;
                        }

                        if (DirectionInfoY!.Split < 2 || DirectionInfoY!.Split > 50)
                        {
                            return false;
                        }

                        if (DirectionInfoD!.Split < 2 || DirectionInfoD!.Split > 50)
                        {
                            return false;
                        }
                    }

                    // For LatticeAndDiagonal, the X and Y splits must also be even. Under Lite the
                    // 2..3 range then leaves only 2, because 3 fails here.
                    if (MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                    {
                        if ((DirectionInfoX!.Split % 2) != 0)
                        {
                            return false;
                        }

                        if ((DirectionInfoY!.Split % 2) != 0)
                        {
                            return false;
                        }
                    }
                    break;
            }

            // The pitch range 10..1000 applies to every measure method, but only to X and Y. A
            // DirectionInfo left at its -1 default fails here.
            if (DirectionInfoX!.Pitch < 10 || DirectionInfoX!.Pitch > 1000)
            {
                return false;
            }
            if (DirectionInfoY!.Pitch < 10 || DirectionInfoY!.Pitch > 1000)
            {
                return false;
            }

            // The name rules apply only when registering. Otherwise TemplateName may be empty or
            // hold any characters.
            if (RegisterTemplate)
            {
                if (string.IsNullOrEmpty(TemplateName))
                {
                    return false;
                }

                // GetInvalidFileNameChars returns a platform-dependent set, so which names are
                // rejected follows the operating system.
                var invalidChars = System.IO.Path.GetInvalidFileNameChars();
                if (TemplateName.Any(c => invalidChars.Contains(c)))
                {
                    return false;
                }

                // A name of exactly 40 characters passes and 41 fails. The name is already known
                // to be non-empty and free of invalid characters.
                if (TemplateName.Length > 40)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Split and Pitch start at -1, below every accepted range, so an unset Pitch always fails
    /// Validate. An unset Split fails too whenever the method is one of the four listed in the
    /// switch.
    /// </summary>
    public class DirectionInfo
    {
        public int Split { get; set; } = -1;
        public int Pitch { get; set; } = -1;
        public int Length { get; set; } = -1;
    }
}
