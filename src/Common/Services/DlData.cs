/*
 * Parses the text a level sends into reading values, choosing the parse rule by instrument family.
 * StrToData1Axis returns one value with a success flag, and StrToData2Axis returns X and Y values.
 * On failure the value holds an error marker, the instrument's own error text or an empty string.
 * Exceptions are thrown only for malformed fixed-width input.
 */
using System.Text.RegularExpressions;
using Talrovel.Enums;

namespace Talrovel.Common.Services
{
    public static class DlData
    {
        /// <summary>
        /// 1軸パワソン:有効なら値と成否を返す
        /// 普通パワソン:失敗時ERRを返す
        /// 角パワソン・1.2:失敗時FAILを返す
        /// </summary>
        /// <param name="baseStr"></param>
        /// <param name="levelnic"></param>
        /// <returns></returns>
        public static (string Value, bool IsGood) StrToData1Axis(string baseStr, LevelnicFamily levelnic)
        {
            string value;
            bool IsGood;

            switch (levelnic)
            {
                case LevelnicFamily.DL_m5W:
                case LevelnicFamily.DL_m5:
                case LevelnicFamily.DL_m4M:
                case LevelnicFamily.DL_m4:
                case LevelnicFamily.DL_mini:
                case LevelnicFamily.DL_S3L:
                case LevelnicFamily.DL_S3:
                case LevelnicFamily.DL_S4W:
                case LevelnicFamily.DL_mXY:
                case LevelnicFamily.DL_SXY:

                    // Takes the first number anywhere in the text, so "-0.012 mm/M" gives "-0.012"
                    // and success. A number without the mm/M unit gives ERR(DEG). Text with no
                    // number gives the trimmed text if it contains Error, otherwise FAIL.
                    var match = Regex.Match(baseStr, @"-?\d+(\.\d+)?");
                    if (!match.Success)
                    {
                        if (baseStr.Contains("Error"))
                            value = baseStr.Trim();
                        else
                            value = "FAIL";
                        IsGood = false;
                    }
                    else if (baseStr.Contains("mm/M"))
                    {
                        value = match.Value.Trim();
                        IsGood = true;
                    }
                    else
                    {
                        value = "ERR(DEG)";
                        IsGood = false;
                    }

                    break;

                case LevelnicFamily.DL_S2W:

                    // The fixed-width format is two integer digits, three fraction digits, then
                    // the sign character, so "01234-" gives "-1.234". Non-digits in the first two
                    // characters make int.Parse throw FormatException, while the fraction
                    // characters are copied unchecked.
                    if (string.IsNullOrWhiteSpace(baseStr) || baseStr.Length < 6)
                        throw new ArgumentException("入力が不正です。最低6文字必要です。");

                    string firstTwo = $"{baseStr[0]}{baseStr[1]}";
                    string nextThree = $"{baseStr[2]}{baseStr[3]}{baseStr[4]}";
                    bool negative = baseStr[5] == '-';

                    // 数値にして文字列に戻す（先頭の0除去のため）
                    value = $"{(negative ? "-" : "")}{int.Parse(firstTwo)}.{nextThree}";

                    IsGood = true;
                    break;

                // Families not listed above return an empty value and failure.
                default:

                    value = "";
                    IsGood = false;
                    break;
            }

            return (value, IsGood);
        }

        /// <summary>
        /// ツーレベラー:成否を返す
        /// </summary>
        /// <param name="baseStr"></param>
        /// <returns></returns>
        public static (string XValue, string YValue, bool IsGood) StrToData2Axis(string baseStr, LevelnicFamily levelnic)
        {
            string value_x = "";
            string value_y = "";
            bool isGood = false;

            switch (levelnic)
            {
                case LevelnicFamily.DL_mXY:
                case LevelnicFamily.DL_SXY:

                    // Each axis needs its letter, then the first signed number after it, then
                    // optional spaces or tabs and a CR. "X +0.010\rY -0.020\r" gives "+0.010" and
                    // "-0.020". Success requires both to match, and other families return empty
                    // strings.
                    var match = Regex.Match(baseStr, @"X.*?([+-]?\d+(\.\d+)?)[ \t]*\r");
                    if (match.Success)
                    {
                        value_x = match.Groups[1].Value;
                        match = Regex.Match(baseStr, @"Y.*?([+-]?\d+(\.\d+)?)[ \t]*\r");
                        if (match.Success)
                        {
                            value_y = match.Groups[1].Value;
                            isGood = true;
                        }
                    }

                    break;
                default:
                    break;
            }
            return (value_x, value_y, isGood);
        }
    }
}
