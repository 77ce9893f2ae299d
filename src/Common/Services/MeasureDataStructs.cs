using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talrovel.Common.Services
{
    /// <summary>
    /// JSON形式の配列(double[][])を読み書きするコンバータ
    /// </summary>
    public class FlatArrayConverter : JsonConverter<double[][]>
    {
        /// <summary>
        /// JSON形式から復元
        /// </summary>
        public override double[][] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Expects the reader to be on the outer '[', then collects each inner array as one
            // row.
            var rows = new List<double[]>();
            while (reader.Read()) {
                if (reader.TokenType == JsonTokenType.StartArray) {
                    var row = new List<double>();
                    while (reader.Read()) {
                        if (reader.TokenType == JsonTokenType.Number) {
                            row.Add(reader.GetDouble());
                        }
                        else if (reader.TokenType == JsonTokenType.EndArray) {
                            // 空行保存するため追加処理
                            rows.Add(row.ToArray());
                            break;
                        }
                    }
                }
                else if (reader.TokenType == JsonTokenType.EndArray) {
                    break;
                }
            }
            return rows.ToArray();
        }
        /// <summary>
        /// JSON形式に変換
        /// </summary>
        public override void Write(Utf8JsonWriter writer, double[][] value, JsonSerializerOptions options)
        {
            // [ と ]の間で改行しつつ
            // [ [0, 1, 3, 4,....], [5, 6, 7, 8,....], ...  ]
            // この形で出力したいときに使う
            writer.WriteRawValue($$"""
                [
                  {{string.Join(",\n  ", value.Select(row => 
                    "[" + string.Join(",", row.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "]"))}}
                ]
                """);
        }
    }
    /// <summary>
    /// 真直度データ郡クラス
    /// </summary>
    public class StraightnessDataGroup
    {
        /// <summary>
        /// Json形式のファイルの種類("ST-MEASURE")
        /// </summary>
        public string JsonFileType { get; set; } = string.Empty;
        /// <summary>
        /// アプリケーションのバージョン
        /// </summary>
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// マネージャーのバージョン
        /// </summary>
        public int ManagerVersion { get; set; } = -1;
        /// <summary>
        /// データ生成日
        /// </summary>
        public string Date { get; set; } = string.Empty;
        /// <summary>
        /// 入力形式
        /// (1:手動, 2:オート)
        /// </summary>
        public byte InputMode { get; set; }
        /// <summary>
        /// 記録された値の種類
        /// (1:レベル, 2:変位量)
        /// </summary>
        public byte ValueType { get; set; }
        /// <summary>
        /// データ数
        /// </summary>
        public int DataCount { get; set; }
        /// <summary>
        /// 間隔
        /// </summary>
        public int Pitch { get; set; }
        /// <summary>
        /// 作業名
        /// </summary>
        public string WorkName { get; set; } = string.Empty;
        /// <summary>
        /// 作業番号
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
        /// 測定日
        /// </summary>
        public string MeasureDate { get; set; } = string.Empty;
        /// <summary>
        /// 計測データ
        /// </summary>
        public double[] Value { get; set; } = Array.Empty<double>();
    }
    /// <summary>
    /// 平面度データ郡クラス
    /// </summary>
    public class FlatnessDataGroup
    {
        /// <summary>
        /// Json形式のファイルの種類("FL-MEASURE")
        /// </summary>
        public string JsonFileType { get; set; } = string.Empty;
        /// <summary>
        /// アプリケーションのバージョン
        /// </summary>
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// マネージャーのバージョン
        /// </summary>
        public int ManagerVersion { get; set; } = -1;
        /// <summary>
        /// データ生成日
        /// </summary>
        public string Date { get; set; } = string.Empty;
        /// <summary>
        /// 入力形式
        /// (1:手動, 2:オート)
        /// </summary>
        public byte InputMode { get; set; }
        /// <summary>
        /// 記録された値の種類
        /// (1:レベル, 2:変位量)
        /// </summary>
        public byte ValueType { get; set; }
        /// <summary>
        /// 測定方法
        /// (1:格子, 2:対角, 3:格子+対角, 4:3点指定)
        /// </summary>
        public string Method { get; set; } = string.Empty;
        /// <summary>
        /// X方向の分割数
        /// </summary>
        public ushort SplitX { get; set; }
        /// <summary>
        /// Y方向の分割数
        /// </summary>
        public ushort SplitY { get; set; }
        /// <summary>
        /// 対角方向の分割数
        /// </summary>
        public ushort SplitD { get; set; }
        /// <summary>
        /// X方向の間隔
        /// </summary>
        public ushort PitchX { get; set; }
        /// <summary>
        /// Y方向の間隔
        /// </summary>
        public ushort PitchY { get; set; }
        /// <summary>
        /// 作業名
        /// </summary>
        public string WorkName { get; set; } = string.Empty;
        /// <summary>
        /// 作業番号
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
        /// 測定日
        /// </summary>
        public string MeasureDate { get; set; } = string.Empty;
        /// <summary>
        /// 計測データ配列
        /// </summary>
        public double[][] Values { get; set; } = Array.Empty<double[]>();
        /// <summary>
        /// X方向の平面度データ
        /// </summary>
        public double[][] ValueX { get; set; } = Array.Empty<double[]>();
        /// <summary>
        /// Y方向の平面度データ
        /// </summary>
        public double[][] ValueY { get; set; } = Array.Empty<double[]>();
        /// <summary>
        /// 対角方向の平面度データ
        /// </summary>
        public double[][] ValueD { get; set; } = Array.Empty<double[]>();
    }
    /// <summary>
    /// 平面度テンプレートデータ郡クラス
    /// </summary>
    public class FlatnessTemplateDataGroup
    {
        /// <summary>
        /// Json形式のファイルの種類
        /// ("FL-TEMPLATE")
        /// </summary>
        public string JsonFileType { get; set; } = string.Empty;
        /// <summary>
        /// アプリケーションのバージョン
        /// </summary>
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// マネージャーのバージョン
        /// </summary>
        public int ManagerVersion { get; set; } = -1;
        /// <summary>
        /// テンプレート名
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// 保存日時
        /// </summary>
        public string SaveDate { get; set; } = string.Empty;
        /// <summary>
        /// 入力形式
        /// (Levelnic, Key)
        /// </summary>
        public string InputMode { get; set; } = string.Empty;
        /// <summary>
        /// 記録された値の種類
        /// (Level, Displacement)
        /// </summary>
        public string ValueType { get; set; } = string.Empty;
        /// <summary>
        /// 測定方法
        /// (格子, 対角, 格子+対角, 3点指定)
        /// </summary>
        public string Method { get; set; } = string.Empty;
        /// <summary>
        /// X方向の分割数
        /// </summary>
        public ushort SplitX { get; set; }
        /// <summary>
        /// Y方向の分割数
        /// </summary>
        public ushort SplitY { get; set; }
        /// <summary>
        /// 対角線方向の分割数
        /// </summary>
        public ushort SplitD { get; set; }
        /// <summary>
        /// X方向の間隔
        /// </summary>
        public ushort PitchX { get; set; }
        /// <summary>
        /// Y方向の間隔
        /// </summary>
        public ushort PitchY { get; set; }
    }
}
