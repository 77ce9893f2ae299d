/*
 * Checks on text typed into numeric fields.
 */
using System.Globalization;

namespace Talrovel.Common.Helpers;

public static class NumberHelper
{
    /// <summary>True when the text is digits only and fits in an int: "120" passes, "-1", "1.5" and "" do not.</summary>
    public static bool IsIntegerStr(string text)
    {
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out _);
    }
}
