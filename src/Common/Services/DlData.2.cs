/*
 * Turns raw text lines from a device of the given LevelnicFamily into numeric strings.
 * StrToData1Axis handles one value per line, either by pulling the first number out of free text
 * or by decoding a fixed six-character layout, and StrToData2Axis pulls separate X and Y values
 * from one line. Both return a tuple with a success flag, so the caller can tell a value from an
 * error marker.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Talrovel.Enums;

namespace Talrovel.Common.Services;

public static class DlData
{
    /// <summary>
    /// １軸用のデータ文字列を処理用データに変換
    /// </summary>
    /// <param name="baseStr">
    /// 基本データ文字列
    /// </param>
    /// <param name="levelnic">
    /// レベルニックの種類
    /// </param>
    public static (string strText, bool success) StrToData1Axis(
        string baseStr,
        LevelnicFamily levelnic
    )
    {
        string retStr;
        bool success = false;
        switch (levelnic)
        {
            // 簡易計測器の場合
            case LevelnicFamily.DL_m5:
            case LevelnicFamily.DL_m5W:
            case LevelnicFamily.DL_m4:
            case LevelnicFamily.DL_m4M:
            case LevelnicFamily.DL_mini:
            case LevelnicFamily.DL_S3L:
            case LevelnicFamily.DL_S3:
            case LevelnicFamily.DL_S4W:
            case LevelnicFamily.DL_mXY:
            case LevelnicFamily.DL_SXY:
                // 正規表現を使用して数字部分を抽出
                var match = Regex.Match(baseStr, @"-?\d+(\.\d+)?");

                // Without any number the text is passed on trimmed when it contains "Error", or
                // replaced by "FAIL"; success stays false in both cases.
                if (!match.Success) // 数字部分が見つからない場合
                {
                    if (baseStr.Contains("Error")) // "Error"文字列が含まれている場合
                    {
                        // 文字列をそのまま返す
                        retStr = baseStr.Trim();
                    }
                    else
                    {
                        // "FAIL"を返して終了
                        retStr = "FAIL";
                    }
                    break;
                }
                else if (baseStr.Contains("mm/M"))
                {
                    // A number is accepted only when the text also contains "mm/M", e.g. "-0.012
                    // mm/M" gives "-0.012" with success true.
                    retStr = match.Value.Trim();
                    success = true;
                }
                else
                {
                    // A number in any other unit is reported as "ERR(DEG)" with success false.
                    retStr = "ERR(DEG)";
                }
                break;

            // S2W型の場合
            case LevelnicFamily.DL_S2W:
                // A null, blank or short string throws instead of returning a failure tuple.
                if (string.IsNullOrWhiteSpace(baseStr) || baseStr.Length < 6)
                {
                    throw new ArgumentException("入力が不正です。最低6文字必要です。");
                }

                // Fixed layout: characters 0-1 are the integer part, 2-4 the decimals, 5 the sign.
                // For "01250-" this gives int.Parse("01") = 1 and the result "-1.250"; non-digits
                // in the first two characters make int.Parse throw FormatException, while the
                // decimal characters are copied unchecked.
                var intPart = $"{baseStr[0]}{baseStr[1]}";
                var decimalPart = $"{baseStr[2]}{baseStr[3]}{baseStr[4]}";
                var isNegative = baseStr[5] == '-';

                retStr = $"{(isNegative ? "-" : "")}{int.Parse(intPart)}.{decimalPart}";
                success = true;
                break;

            default:
                // Other models produce an empty string and false.
                retStr = "";
                break;
        }
        return (retStr, success);
    }

    /// <summary>
    /// ２軸用のデータ文字列を処理用データに変換
    /// </summary>
    /// <param name="baseStr">
    /// 基本データ文字列
    /// </param>
    /// <param name="levelnic">
    /// レベルニックの種類
    /// </param>
    public static (string strTextX, string strTextY, bool Success) StrToData2Axis(
        string baseStr,
        LevelnicFamily levelnic
    )
    {
        string retStrX = "";
        string retStrY = "";
        bool success = false;

        // Only the two XY models are parsed; every other model returns empty strings and false.
        switch (levelnic)
        {
            // XYの場合
            case LevelnicFamily.DL_mXY:
            case LevelnicFamily.DL_SXY:
                // f"X{X_value,7:F4}   {88}\rY{Y_value,7:F4}   {88}\r\n"
                // f"X{X_value,7:F4}% {88}\rY{Y_value,7:F4}% {88}\r\n"
                // X軸のデータを抽出
                var matchX = Regex.Match(baseStr, @"X.*?([+-]?\d+(\.\d+)?)[ \t]*\r");
                // Each pattern starts at the first 'X' (or 'Y') in the string and captures the
                // number that sits just before the next carriage return, with only spaces or tabs
                // between. The X value is kept even when the Y match fails, but success is true
                // only when both are found.
                if (matchX.Success)
                {
                    retStrX = matchX.Groups[1].Value; // キャプチャグループの値を取得
                    // Y軸のデータを抽出
                    var matchY = Regex.Match(baseStr, @"Y.*?([+-]?\d+(\.\d+)?)[ \t]*\r");
                    if (matchY.Success)
                    {
                        retStrY = matchY.Groups[1].Value; // キャプチャグループの値を取得
                        success = true;
                    }
                }
                break;
        }
        return (retStrX, retStrY, success);
    }
}
