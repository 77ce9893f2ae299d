/*
 * Defines the JSON shapes for straightness, flatness and flatness-template files, plus a converter
 * for jagged double arrays. The three data groups are plain property bags with no logic. Text
 * fields default to empty strings, and ManagerVersion defaults to -1, so it stays -1 when the JSON
 * omits it. The measurement groups hold input mode and value type as bytes, while the template
 * holds the same settings as strings. FlatArrayConverter reads a two-level array back token by
 * token and writes it out as one bracketed row per line.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Talrovel.Common.Services;

/// <summary>
/// 二次元配列（ジャグ配列 double[][]）を
/// [ [a,b],[c,d] ] のように1行1配列で出力するカスタムコンバータ。
/// 各行への改行を確実に挿入する。
/// </summary>
public class FlatArrayConverter : JsonConverter<double[][]>
{
    /// <summary>
    /// System.Text.Json hands the reader to a converter positioned on the outer StartArray. Each
    /// Read below advances one token, so the first one lands either on the first row's opening
    /// bracket or on the outer closing bracket.
    /// </summary>
    public override double[][] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // デシリアライズ時は、標準のロジックを模倣して double[][] を復元
        var list = new System.Collections.Generic.List<double[]>();
        // Walks the outer array. For [[1,2],[3.5]] the loop sees StartArray and collects row
        // {1,2}, sees StartArray again and collects {3.5}, then stops on the outer EndArray and
        // returns two rows. An empty [] exits on its first token with zero rows.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                // Row values go into a list because the row length is not known until its closing
                // bracket.
                var row = new System.Collections.Generic.List<double>();
                while (reader.Read())
                {
                    // Only number tokens are kept. Any other token inside a row, such as null or a
                    // string, is passed over without being added, so that row comes back shorter.
                    if (reader.TokenType == JsonTokenType.Number)
                    {
                        row.Add(reader.GetDouble());
                    }
                    else if (reader.TokenType == JsonTokenType.EndArray)
                    {
                        // The row's closing bracket finishes it, and the break returns control to
                        // the outer loop, which then looks for the next row or the outer EndArray.
                        list.Add(row.ToArray());
                        break;
                    }
                }
            }
            else if (reader.TokenType == JsonTokenType.EndArray)
            {
                // Stops on the outer closing bracket and leaves the reader there, which is where a
                // converter must finish.
                break;
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Builds the whole array as text and hands it to WriteRawValue, so the layout is one row per
    /// line whatever the writer's WriteIndented setting. Numbers use the invariant culture, so the
    /// decimal separator is a dot under any current culture. For {{1,2},{3.5}} the output is an
    /// opening bracket, a newline, two spaces and [1,2], a comma, a newline, two spaces and [3.5],
    /// then a newline and the closing bracket. An empty array still gives a JSON array with only
    /// whitespace inside.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, double[][] value, JsonSerializerOptions options)
    {
        // 単純な Synchronous WriteString ではなく、RawValue を使用して
        // 構造（特に行ごとの改行）を厳密に制御した文字列を出力する
        var lines = value.Select(row =>
            "[" + string.Join(",", row.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "]");

        // 外側の括弧も含めて、整形された全体の文字列を生成
        var json = "[\n  " + string.Join(",\n  ", lines) + "\n]";

        // 生成した文字列を直接、書き込みプロセスに流し込む
        writer.WriteRawValue(json);
    }
}

/// <summary>
/// 直線度計測時の測定データを管理するクラス
/// </summary>
public class StraightnessDataGroup
{
    ///<summary>
    ///ファイルタイプ
    /// </summary>
    public string JsonFileType { get; set; } = string.Empty;

    ///<summary>
    ///Software
    /// </summary>
    public string Version { get; set; } = string.Empty;

    ///<summary>
    ///データファイルバージョン
    /// </summary>
    public int ManagerVersion { get; set; } = -1;

    ///<summary>
    ///作成日
    /// </summary>
    public string Date { get; set; } = string.Empty;

    ///<summary>
    ///作業名
    /// </summary>
    public string WorkName { get; set; } = string.Empty;

    ///<summary>
    ///作業番号
    /// </summary>
    public string WorkNumber { get; set; } = string.Empty;

    /// <summary>
    /// 測定者
    /// </summary>
    public string Measurer { get; set; } = string.Empty;

    /// <summary>
    /// 説明
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 入力方法(パルス：perPulse，角度：degree)
    /// </summary>
    public byte InputMode { get; set; }

    /// <summary>
    /// 測定値タイプ(真直度：straightness，両端真直度：secondStraightness，傾斜：tilt，方向：direction，姿勢誤差：postureError)
    /// </summary>
    public byte ValueType { get; set; }

    /// <summary>
    /// 計算結果タイプ(ステップ値：stepValue，端点直線原点：endPoint，最小自乗原点：leastSquares)
    /// </summary>
    public byte ResultType { get; set; }

    /// <summary>
    /// 測定点数
    /// </summary>
    public int DataCount { get; set; }

    /// <summary>
    /// 送りピッチ(full,half,fourth,custom)
    /// </summary>
    public int Pitch { get; set; }

    /// <summary>
    /// 測定値(double配列)
    /// </summary>
    public double[] Value { get; set; } = System.Array.Empty<double>();

    /// <summary>
    /// 第二軸の測定値(double配列)
    /// </summary>
    public double[] ValueY { get; set; } = System.Array.Empty<double>();
}

/// <summary>
/// 平面度計測を管理するクラス
/// </summary>
public class FlatnessDataGroup
{
    ///<summary>
    ///ファイルタイプ
    /// </summary>
    public string JsonFileType { get; set; } = string.Empty;

    ///<summary>
    ///Software
    /// </summary>
    public string Version { get; set; } = string.Empty;

    ///<summary>
    ///データファイルバージョン
    /// </summary>
    public int ManagerVersion { get; set; } = -1;

    ///<summary>
    ///作成日
    /// </summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>
    /// 計測方法
    /// </summary>
    public string Method { get; set; } = string.Empty;

    ///<summary>
    ///作業指示書名
    /// </summary>
    public string WorkName { get; set; } = string.Empty;

    ///<summary>
    ///作業指示書番号
    /// </summary>
    public string WorkNumber { get; set; } = string.Empty;

    /// <summary>
    /// 測定者
    /// </summary>
    public string Measurer { get; set; } = string.Empty;

    /// <summary>
    /// 説明
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 測定モード(パルス：perPulse，角度：degree)
    /// </summary>
    public byte InputMode { get; set; }

    /// <summary>
    /// 測定値(変位：value,傾斜：tilt,傾き方向：tilDir,姿勢：posture ) 
    /// </summary>
    public byte ValueType { get; set; }

    /// <summary>
    /// X軸分割数
    /// </summary>
    public int SplitX { get; set; }

    /// <summary>
    /// Y軸分割数
    /// </summary>
    public int SplitY { get; set; }

    /// <summary>
    /// D軸分割数
    /// </summary>
    public int SplitD { get; set; }

    /// <summary>
    /// X軸送りピッチ
    /// </summary>
    public int PitchX { get; set; }

    /// <summary>
    /// Y軸送りピッチ
    /// </summary>
    public int PitchY { get; set; }

    /// <summary>
    /// 測定値
    /// </summary>
    public double[][] Values { get; set; } = Array.Empty<double[]>();

    /// <summary>
    /// X軸測定データ
    /// </summary>
    public double[][] ValueX { get; set; } = Array.Empty<double[]>();

    /// <summary>
    /// Y軸測定データ
    /// </summary>
    public double[][] ValueY { get; set; } = Array.Empty<double[]>();

    /// <summary>
    /// D軸測定データ
    /// </summary>
    public double[][] ValueD { get; set; } = Array.Empty<double[]>();
}

/// <summary>
/// 平面度計測テンプレート管理クラス
/// </summary>
public class FlatnessTemplateDataGroup
{
    ///<summary>
    ///ファイルタイプ
    /// </summary>
    public string JsonFileType { get; set; } = string.Empty;

    ///<summary>
    ///Software
    /// </summary>
    public string Version { get; set; } = string.Empty;

    ///<summary>
    ///データファイルバージョン
    /// </summary>
    public int ManagerVersion { get; set; } = -1;

    /// <summary>
    /// テンプレート名
    /// </summary>
    public string Name { get; set; } = string.Empty;

    ///<summary>
    ///保存日
    /// </summary>
    public string SaveDate { get; set; } = string.Empty;

    /// <summary>
    /// 測定モード(パルス：perpulse，角度：degree)
    /// </summary>
    public string InputMode { get; set; } = string.Empty;

    /// <summary>
    /// 測定値(変位：value,傾斜：tilt,傾き方向：tilDir,姿勢:posture)
    /// </summary>
    public string ValueType { get; set; } = string.Empty;

    /// <summary>
    /// 計測方法
    /// </summary>
    public string Method { get; set; } = string.Empty;

    /// <summary>
    /// X軸分割数
    /// </summary>
    public int SplitX { get; set; }

    /// <summary>
    /// Y軸分割数
    /// </summary>
    public int SplitY { get; set; }

    /// <summary>
    /// D軸分割数
    /// </summary>
    public int SplitD { get; set; }

    /// <summary>
    /// X軸送りピッチ
    /// </summary>
    public int PitchX { get; set; }

    /// <summary>
    /// Y軸送りピッチ
    /// </summary>
    public int PitchY { get; set; }
}
