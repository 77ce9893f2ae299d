/*
 * Loads and saves measurement data for the section chosen at construction: straightness, flatness,
 * or flatness templates. LoadData checks FilePath's extension, which also records _fileExtension.
 * It then sends the file to a JSON parser or to a line-based legacy parser (SID for straightness,
 * FID for flatness) and replaces the matching data group. SaveData works from StInfo or FlInfo,
 * which callers must assign first, and writes indented JSON to FilePath. Templates are written as
 * separate JSON files in the TEMPLATE folder, and a duplicate template Name asks the user before
 * overwriting.
 */
using Talrovel.Common.Helpers;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Measure.Straightness.Models;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Talrovel.Common.Services
{
    /// <summary>
    /// データの処理を行うクラス
    /// </summary>
    public class MeasureDataManager
    {
        /// <summary>
        /// 測定セクションの種類
        /// </summary>
        public enum Measurement
        {
            Straightness,
            Flatness,
            FlatnessTemplate,
        }
        /// <summary>
        /// Set once in the constructor; chooses which parser LoadData runs and which saver SaveData
        /// runs.
        /// </summary>
        private Measurement _measurement;
        /// <summary>
        /// Upper-cased extension such as ".JSON" or ".SID", set only by a successful
        /// IsValidFilePath and read by the parse methods to choose a format.
        /// </summary>
        private string _fileExtension = string.Empty;
        /// <summary>
        /// ファイルパス
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// フォルダパス
        /// </summary>
        public string FolderPath { get; set; }
        /// <summary>
        /// 真直度データ
        /// </summary>
        public StraightnessDataGroup StraightnessData { get; set; }
        /// <summary>
        /// 平面度データ
        /// </summary>
        public FlatnessDataGroup FlatnessData { get; set; }
        /// <summary>
        /// 平面度テンプレートデータ
        /// </summary>
        public FlatnessTemplateDataGroup FlatnessTemplateData { get; set; }
        /// <summary>
        /// 真直度の計測データ
        /// </summary>
        public StInfo StInfo { get; set; }
        /// <summary>
        /// 平面度の計測データ
        /// </summary>
        public FlInfo FlInfo { get; set; }
        /// <summary>
        /// マネージャーのバージョン番号
        /// </summary>
        public static readonly int ManagerVersion = 1;
        /// <summary>
        /// テンプレートフォルダ名
        /// </summary>
        public static readonly string TemplateFolderName = "TEMPLATE";
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="measurement">測定セクション</param>
        public MeasureDataManager(Measurement measurement)
        {
            this._measurement = measurement;
            FilePath = "";
            FolderPath = "";
            // All three groups start as empty objects, so the data properties are non-null before
            // any load.
            StraightnessData = new StraightnessDataGroup();
            FlatnessData = new FlatnessDataGroup();
            FlatnessTemplateData = new FlatnessTemplateDataGroup();
        }
        /// <summary>
        /// データを読み込む
        /// </summary>
        /// <returns>データの読み取りに成功したか</returns>
        public bool LoadData()
        {
            bool result = true;
            // Only the extension is checked here; an unrecognised or missing extension leaves the
            // current data untouched and returns false.
            if (IsValidFilePath()) {
                // Only template JSON errors are caught further down; a missing file or malformed
                // straightness/flatness JSON reaches the caller as an exception instead of a false
                // result.
                switch (_measurement) {
                    case Measurement.Straightness:
                        ParseStraightnessData();
                        break;
                    case Measurement.Flatness:
                        ParseFlatnessData();
                        break;
                    case Measurement.FlatnessTemplate:
                        // The template branch ignores _fileExtension; for this section
                        // IsValidFilePath accepts only ".JSON", so the file is always deserialized
                        // as JSON.
                        FlatnessTemplateData = ParseFlatnessTemplateData(FilePath);
                        break;
                }
            }
            else {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// データを保存する
        /// </summary>
        /// <returns>データの書き込みに成功したか</returns>
        public bool SaveData()
        {
            bool result = true;
            // Straightness and flatness saves return normally only after writing the file and
            // report failure by throwing, so only the template save can make this return false.
            switch (_measurement) {
                case Measurement.Straightness:
                    SaveDataForStraightness();
                    break;
                case Measurement.Flatness:
                    SaveDataForFlatness();
                    break;
                case Measurement.FlatnessTemplate:
                    // False here means the user declined to overwrite an existing template with
                    // the same name.
                    result = SaveDataForFlatnessTemplate();
                    break;
            }
            return result;
        }
        /// <summary>
        /// ファイルパスが正しい拡張子を持っているかを検査
        /// </summary>
        /// <returns></returns>
        private bool IsValidFilePath()
        {
            // Path.GetExtension keeps the dot, and upper-casing makes the check case-insensitive;
            // for example "run1.sid" gives ".SID".
            string ext = Path.GetExtension(FilePath).ToUpper();
            // JSON is accepted for every section before the section-specific checks run.
            if (ext == ".JSON") {
                _fileExtension = ext;
                return true;
            }
            else if (ext == null || ext == string.Empty) {
                return false;
            }
            // Each legacy extension belongs to one section only; for example "a.fid" with
            // Straightness falls through and returns false.
            switch (_measurement) {
                case Measurement.Straightness:
                    if (ext == ".SID") {
                        _fileExtension = ext;
                        return true;
                    }
                    break;
                case Measurement.Flatness:
                    if (ext == ".FID") {
                        _fileExtension = ext;
                        return true;
                    }
                    break;
            }
            return false;
        }
        /// <summary>
        /// フォルダパスが正しいかを検査
        /// </summary>
        /// <returns></returns>
        private bool IsValidFolderPath()
        {
            return false;
        }
        /// <summary>
        /// 真直度データを解析する
        /// </summary>
        private void ParseStraightnessData()
        {
            if (_fileExtension == ".JSON") {
                // Replaces the whole StraightnessData object instead of merging into it.
                StraightnessData = ParseStraightnessDataForJson();
            }
            else if (_fileExtension == ".SID") {
                StraightnessData = ParseStraightnessDataForSID();
            }
        }
        /// <summary>
        /// 平面度データを解析する
        /// </summary>
        private void ParseFlatnessData()
        {
            if (_fileExtension == ".JSON") {
                FlatnessData = ParseFlatnessDataForJson();
            }
            else if (_fileExtension == ".FID") {
                FlatnessData = ParseFlatnessDataForFID();
                // Only the FID path needs splitting, because JSON files written by
                // SaveDataForFlatness already carry ValueX, ValueY and ValueD.
                SortInputtedDataByMethod();
            }
        }
        /// <summary>
        /// 平面度のテンプレートデータを解析する
        /// </summary>
        /// <param name="templateFileName">テンプレートファイル名</param>
        /// <returns>デシリアライズしたオブジェクト</returns>
        private FlatnessTemplateDataGroup ParseFlatnessTemplateData(string templateFileName)
        {
            // JSON文字列を取得
            string jsonString = File.ReadAllText(templateFileName);
            // JSONの読み込みの設定を行う
            JsonSerializerOptions serializerOptions = new JsonSerializerOptions();
            // A JSON literal null or any deserialization error gives an empty group, and
            // GetTemplateNames depends on that so one bad file still yields a name (empty).
            try {
                // JSON文字列を非直列化(オブジェクトに変換)して返す
                return JsonSerializer.Deserialize<FlatnessTemplateDataGroup>(jsonString, serializerOptions) 
                    ?? new FlatnessTemplateDataGroup();
            }
            catch {
                // 失敗した時は空データを返す
                return new FlatnessTemplateDataGroup();
            }
        }
        /// <summary>
        /// SID形式の真直度データを解析する
        /// </summary>
        /// <returns>SID形式の真直度データ</returns>
        private StraightnessDataGroup ParseStraightnessDataForSID()
        {
            // SID形式の真直度データ
            var data = new StraightnessDataGroup();
            // ファイルパスから，ファイルを開く
            StreamReader stream = new StreamReader(FilePath);
            // ファイルの中身を読み取って，改行区切りの配列へ
            string[] Text = stream.ReadToEnd().Split(Environment.NewLine);
            // The text is fully read before this point, so the file is closed before any parsing
            // happens.
            stream.Dispose();
            // 比較のため，トリム
            for (int i = 0; i < Text.Length; i++) {
                // Trimming lets header values such as "1 " match the case labels and turns
                // whitespace-only lines into empty strings, which end the data block below.
                Text[i] = Text[i].Trim();
            }
            int x;
            // 測定モード
            string _mode = Text[0];
            // A mode other than "1", "2" or "3" leaves InputMode and ValueType at 0.
            switch (_mode) {
                case "1":
                    // 手動，レベル
                    data.InputMode = 1;
                    data.ValueType = 1;
                    break;
                case "2":
                    // オート，レベル
                    data.InputMode = 2;
                    data.ValueType = 1;
                    break;
                case "3":
                    // オート，変位量
                    data.InputMode = 2;
                    data.ValueType = 2;
                    break;
            }
            // データ数
            data.DataCount = int.TryParse(Text[1], out x) ? x : 0;
            // 間隔
            data.Pitch = int.TryParse(Text[2], out x) ? x : 0;
            // 作業名
            data.WorkName = Text[5];
            // 作業番号
            data.WorkNumber = Text[6];
            // 測定者
            data.Measurer = Text[7];
            // 一時的なデータを入れるのに使う
            string[] sTemp = new string[300];
            // Counts readings taken from index 11 onward; sTemp holds at most 300, and a 301st
            // reading line would throw IndexOutOfRangeException.
            int valueCount = 0;
            // 計測データを読み取る
            for (int i = 11; i < Text.Length; i++)
            {
                // The first empty line ends the readings, so a blank at index 11 gives zero
                // values.
                if(Text[i] == string.Empty) { break; }
                // Takes the first signed decimal in the line; for example "+1.2" gives "1.2" and
                // "-.5" gives "-.5", while a line with no digits gives "", which becomes 0 below.
                sTemp[valueCount++] = Regex.Match(Text[i], @"-?(?:\d*\.\d+|\d+)").Value;
            }
            // データ数分の配列を生成
            data.Value = new double[valueCount];
            // 数値に変換したものを格納
            for (int i = 0; i < valueCount; i++)
            {
                double d;
                // The array length comes from the number of lines read, not from the DataCount
                // header.
                data.Value[i] = double.TryParse(sTemp[i], out d) ? d : 0;
            }
            return data;
        }
        /// <summary>
        /// JSON形式の真直度データを解析する
        /// </summary>
        /// <returns>JSON形式の真直度データ</returns>
        private StraightnessDataGroup ParseStraightnessDataForJson()
        {
            // JSON形式の真直度データ(実体)
            var data = JsonSerializer.Deserialize<StraightnessDataGroup>(File.ReadAllText(FilePath)) 
                ?? new StraightnessDataGroup(); // nullの場合は空データを返す
            return data;
        }
        /// <summary>
        /// FID形式の平面度データを解析する
        /// </summary>
        /// <returns>FID形式の平面度データ</returns>
        private FlatnessDataGroup ParseFlatnessDataForFID()
        {
            // The using block disposes the reader even when a header index is out of range and
            // throws.
            using (StreamReader stream = new StreamReader(FilePath))
            {
                string[] text = stream.ReadToEnd().Split(Environment.NewLine);
                // 比較のため，トリムする
                for (int i = 0; i < text.Length; i++)
                {
                    // Header fields come from fixed indices: mode 0, method 1, splits 2 to 4,
                    // pitches 5 and 6, work details 8 to 10.
                    text[i] = text[i].Trim();
                }
                // パース結果挿入用(一時用)
                ushort usTemp;
                // FID形式の平面度データ(実体)
                FlatnessDataGroup data = new FlatnessDataGroup()
                {
                    Method = text[1],
                    SplitX = ushort.TryParse(text[2], out usTemp) ? usTemp : (ushort)0,
                    SplitY = ushort.TryParse(text[3], out usTemp) ? usTemp : (ushort)0,
                    SplitD = ushort.TryParse(text[4], out usTemp) ? usTemp : (ushort)0,
                    PitchX = ushort.TryParse(text[5], out usTemp) ? usTemp : (ushort)0,
                    PitchY = ushort.TryParse(text[6], out usTemp) ? usTemp : (ushort)0,
                    WorkName = text[8],
                    WorkNumber = text[9],
                    Measurer = text[10],
                };
                // モードによって，データに挿入する値を変更する
                string _mode = text[0];
                // Same mapping as the SID parser; an unknown mode leaves both fields at 0, which
                // sends the data through the level-style reader below.
                switch (_mode)
                {
                    case "1":
                        // 手動，レベル
                        data.InputMode = 1;
                        data.ValueType = 1;
                        break;
                    case "2":
                        // オート，レベル
                        data.InputMode = 2;
                        data.ValueType = 1;
                        break;
                    case "3":
                        // オート，変位量
                        data.InputMode = 2;
                        data.ValueType = 2;
                        break;
                }
                // 計測データの格納用(一時用)
                string[,] sTemp = new string[50, 50];
                // Holds how many cells each row really received, since the 50×50 sTemp grid is
                // larger than the data.
                int[] valueRowLength = new int[50];
                // 改行を無視するか
                bool ignoreLn = false;
                // 配列用のカウンタ
                int row = 0;
                int col = 0;
                // 配列の列の最大長
                int maxColumnLength = 0;
                // 計測データを読み取る
                if (data.ValueType != 2)
                {
                    // Level data starts at index 13, and a single blank line separates rows; for
                    // example "1","2","","3","","" gives rows [1,2] and [3].
                    for (int i = 13; i < text.Length; i++)
                    {
                        if (text[i] != string.Empty)
                        {
                            ignoreLn = false;
                            sTemp[row, col++] = Regex.Match(text[i], @"-?(?:\d*\.\d+|\d+)").Value;   // 数値以外の値をはじく
                        }
                        else
                        {
                            // A second blank line in a row ends reading, and a row is committed
                            // only when a blank line follows it.
                            if(ignoreLn) { break; }
                            valueRowLength[row] = col;
                            row++;
                            if(col > maxColumnLength) { maxColumnLength = col; }
                            col = 0;
                            ignoreLn = true;
                        }
                    }
                }
                else
                {
                    // 要素サイズとデータを格納する行の長さ
                    ushort[] arraySizes; int lineOfValues = 12, dataNestCounter = 0;
                    // 要素サイズ
                    if (text[1] == "2" || text[1] == "3") {
                        // Method "2" or "3" adds a diagonal group of SplitD+1 points per line;
                        // every other method reads only the X and Y groups.
                        arraySizes = new ushort[3];
                        arraySizes[2] = (ushort)(data.SplitD + 1);
                    }
                    else {
                        arraySizes = new ushort[2];
                    }
                    arraySizes[0] = (ushort)(data.SplitX + 1);
                    arraySizes[1] = (ushort)(data.SplitY + 1);
                    // 要素サイズの配列短でループ
                    for (int is_ = 0; is_ < arraySizes.GetLength(0); is_++)
                    {
                        // 対角線測定のみの時，足りない2行分をループで埋める(2回ループ開始)
                        int loopCountArray0 = is_ == 2 ? 2 : text[1] == "2" ? 2 : 3;
                        // Diagonal groups always have 2 lines; X and Y groups have 2 lines for
                        // method "2" and 3 otherwise. For method "1" with SplitX=4 and SplitY=3
                        // that gives 3 rows of 5 and 3 rows of 4, that is 6 rows from 27 lines
                        // starting at index 12.
                        for (int i2 = 0; i2 < loopCountArray0; i2++)
                        {
                            // 要素サイズ分ループ
                            for (int i2_ = 0; i2_ < arraySizes[is_]; i2_++)
                            {
                                // Displacement data has no blank separators; lineOfValues moves
                                // through every group in one pass, and running out of lines throws
                                // IndexOutOfRangeException.
                                sTemp[row, col++] = Regex.Match(text[lineOfValues++], @"-?(?:\d*\.\d+|\d+)").Value;
                            }
                            // 終端処理と列の初期化処理
                            row++;
                            col = 0;
                            // 各行の長さを記憶しておく
                            valueRowLength[dataNestCounter++] = arraySizes[is_];
                        }
                    }
                }
                // 要素全体の配列サイズ
                data.Values = new double[row][];
                // Each row takes its recorded length; cells never written are null in sTemp, fail
                // TryParse, and become 0.
                for (int i = 0; i < data.Values.Length; i++)
                {
                    data.Values[i] = new double[valueRowLength[i]];
                    for (int j = 0; j < data.Values[i].Length; j++)
                    {
                        double d;
                        data.Values[i][j] = double.TryParse(sTemp[i, j], out d) ? d : 0;
                    }
                }
                return data;
            }
        }
        /// <summary>
        /// JSON形式の平面度データを解析する
        /// </summary>
        /// <returns>JSON形式の平面度データ</returns>
        public FlatnessDataGroup ParseFlatnessDataForJson()
        {
            // Unlike the private parsers this method is public, and it still reads FilePath with
            // no extension check.
            string jsonString = File.ReadAllText(FilePath);
            JsonSerializerOptions serializerOptions = new JsonSerializerOptions()
            {
                Converters = { new FlatArrayConverter() }
            };
            // FlatArrayConverter handles every double[][] property here, matching the format
            // SaveDataForFlatness writes.
            var data = JsonSerializer.Deserialize<FlatnessDataGroup>(jsonString, serializerOptions);
            if(data != null)
            {
                return data;
            }
            // 空のデータを返す
            return new FlatnessDataGroup();
        }
        /// <summary>
        /// 真直度データをJson形式で保存する
        /// </summary>
        private void SaveDataForStraightness()
        {
            // 真直度情報のNullチェック
            if (StInfo == null) { throw new NullReferenceException("\"StInfo\" property is null."); }
            // フォーマット用
            var data = new StraightnessDataGroup()
            {
                JsonFileType = "ST-MEASURE",
                Date = DateTime.Now.ToString(),
                // モードをByteに変換
                InputMode = StInfo.InputMode switch
                {
                    InputMode.Levelnic => 1,
                    InputMode.Key => 2,
                    _ => throw new NotImplementedException("\"InputMode\" is invalid value."),
                },
                // 読み取っていたデータの形式をByteに変換
                ValueType = StInfo.ValueType switch
                {
                    Enums.ValueType.Level => 1,
                    Enums.ValueType.Displacement => 2,
                    _ => throw new NotImplementedException("\"ValueType\" is invalid value."),
                },
                WorkName = StInfo.WorkInfo.WorkName,
                WorkNumber = StInfo.WorkInfo.WorkNumber,
                Measurer = StInfo.WorkInfo.Measurer,
                Description = StInfo.WorkInfo.Description,
                MeasureDate = StInfo.WorkInfo.MeasureDate,
                DataCount = StInfo.DataCount,
                Pitch = StInfo.Pitch,
                Value = StInfo.MeasuredData,
            };
            // シリアライズ
            JsonSerializerOptions serializerOptions = new JsonSerializerOptions 
            { 
                WriteIndented = true    // 見やすく改行をいれる
            };
            // The enum switches above throw before serialization, so an invalid mode or value type
            // leaves an existing file unchanged.
            string json = JsonSerializer.Serialize(data, serializerOptions);
            // 保存
            File.WriteAllText(FilePath, json);
        }
        /// <summary>
        /// 平面度データをJson形式で保存する
        /// </summary>
        private void SaveDataForFlatness()
        {
            // 平面度情報のNullチェック
            if (FlInfo == null) { throw new NullReferenceException("\"FlInfo\" property is null."); }
            // フォーマット用
            var data = new FlatnessDataGroup()
            {
                JsonFileType = "FL-MEASURE",
                Date = DateTime.Now.ToString(),
                InputMode = FlInfo.InputMode switch
                {
                    InputMode.Levelnic => 1,
                    InputMode.Key => 2,
                    _ => throw new NotImplementedException("\"InputMode\" is invalid value."),
                },
                ValueType = FlInfo.ValueType switch
                {
                    Enums.ValueType.Level => 1,
                    Enums.ValueType.Displacement => 2,
                    _ => throw new NotImplementedException("\"ValueType\" is invalid value."),
                },
                Method = FlInfo.MeasureMethod switch
                {
                    MeasureMethod.Lattice => "1",
                    MeasureMethod.Diagonal => "2",
                    MeasureMethod.LatticeAndDiagonal => "3",
                    MeasureMethod.ThreePointing => "4",
                    _ => throw new NotImplementedException("\"Method\" is invalid value.")
                },
                SplitX = FlInfo.DirectionInfoX.Split,
                SplitY = FlInfo.DirectionInfoY.Split,
                SplitD = FlInfo.DirectionInfoD.Split,
                PitchX = FlInfo.DirectionInfoX.Pitch,
                PitchY = FlInfo.DirectionInfoY.Pitch,
                WorkName = FlInfo.WorkInfo.WorkName,
                WorkNumber = FlInfo.WorkInfo.WorkNumber,
                Measurer = FlInfo.WorkInfo.Measurer,
                Description = FlInfo.WorkInfo.Description,
                MeasureDate = FlInfo.WorkInfo.MeasureDate,
            };
            // ValueX and ValueY are both required; if either is null the exception is thrown
            // before anything is written.
            if(FlInfo.ValueX != null && FlInfo.ValueY != null) {
                data.ValueX = FlInfo.ValueX;
                data.ValueY = FlInfo.ValueY;
            }
            else { throw new NullReferenceException(); }    // エラー
            // 計測方法によっては対角データを処理する
            if(FlInfo.MeasureMethod == MeasureMethod.Diagonal || FlInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal) {
                // Diagonal data is required only for Diagonal and LatticeAndDiagonal; other
                // methods keep the empty ValueD default.
                if(FlInfo.ValueD != null) {
                    data.ValueD = FlInfo.ValueD;
                }
                else { throw new NullReferenceException(); }    // エラー
            }
            // シリアライズ
            JsonSerializerOptions serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true    // 見やすく改行をいれる
            };
            // Without this converter each number in the arrays would go on its own line because of
            // WriteIndented; with it each row goes on one line.
            serializerOptions.Converters.Add(new FlatArrayConverter()); // 独自にデータ形式を修正するために使用
            string json = JsonSerializer.Serialize(data, serializerOptions);
            // 保存
            File.WriteAllText(FilePath, json);
        }
        /// <summary>
        /// 平面度のテンプレートデータを保存する
        /// </summary>
        /// <returns>保存したか</returns>
        private bool SaveDataForFlatnessTemplate()
        {
            // The type tag is stamped onto the live FlatnessTemplateData object, so the caller's
            // object keeps it after saving.
            FlatnessTemplateData.JsonFileType = "FL-TEMPLATE";
            // シリアライズ
            JsonSerializerOptions serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true    // 見やすく改行をいれる
            };
            string json = JsonSerializer.Serialize(FlatnessTemplateData, serializerOptions);
            // 保存先のディレクトリがなければ生成
            if (!Directory.Exists(TemplateFolderName)) {
                // The relative folder name is resolved against the process's current working
                // directory.
                Directory.CreateDirectory(TemplateFolderName);
            }
            // 保存されているテンプレ名と被っていないか確認する
            if (Array.IndexOf(GetTemplateNames(), FlatnessTemplateData.Name) > -1) {
                // 上書きして保存しますか？
                CustomMessageBox cmb = new CustomMessageBox(
                    $"テンプレート：{FlatnessTemplateData.Name} はすでに存在しています。{Environment.NewLine}上書きして保存しますか？",
                    "テンプレート名重複", CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OKCancel);
                // ShowDialog is modal, so saving pauses until the user answers.
                cmb.ShowDialog();
                // The index into GetTemplateNames is reused as an index into a fresh
                // Directory.GetFiles listing; both come from the same folder listing, so index i
                // names file i as long as the folder does not change between the calls.
                if (cmb.Result == CustomMessageBoxResult.OK) {
                    // Choosing "overwrite" writes over the existing file that has the same Name.
                    File.WriteAllText(Directory.GetFiles(TemplateFolderName)[Array.IndexOf(GetTemplateNames(), FlatnessTemplateData.Name)], json);
                    return true;
                }
                else return false;
            }
            else {
                // 保存
                File.WriteAllText(Path.Combine(TemplateFolderName, $"{DateTime.Now.ToString("yyyyMMdd-HHmmss")}.json"), json);
                // New templates are named after the local time as yyyyMMdd-HHmmss, so two saves
                // within the same second go to the same file and the second overwrites the first.
                return true;
            }
        }
        /// <summary>
        /// テンプレートの名前を配列で返す関数
        /// </summary>
        /// <returns>テンプレートの名前(string[])</returns>
        public string[] GetTemplateNames()
        {
            // Directory.GetFiles throws DirectoryNotFoundException when TEMPLATE does not exist
            // yet; the save path creates the folder before calling this.
            string[] files = Directory.GetFiles(TemplateFolderName);
            string[] result = new string[files.GetLength(0)];
            for(int i = 0; i < files.GetLength(0); i++)
            {
                // Every call re-reads and deserializes each file in the folder, and non-JSON or
                // broken files give an empty name.
                result[i] = ParseFlatnessTemplateData(files[i]).Name;
            }
            return result;
        }
        /// <summary>
        /// 平面度データの入力方法ごとに対向点を作る処理
        /// </summary>
        private void SortInputtedDataByMethod()
        {
            // A method string outside "1" to "4" matches no case, and ValueX, ValueY and ValueD
            // keep their previous arrays.
            string method = FlatnessData.Method;
            // 計測方法の数値により分岐
            switch (method)
            {
                // 格子測定
                case "1":
                    FlatnessData.ValueX = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 0, FlatnessData.SplitY);
                    FlatnessData.ValueY = ArrayHelper.SliceJaggedArray(FlatnessData.Values, FlatnessData.SplitY + 1, FlatnessData.Values.Length - 1);
                    break;
                // 対角測定
                case "2":
                    FlatnessData.ValueX = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 0, 1);
                    FlatnessData.ValueY = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 2, 3);
                    FlatnessData.ValueD = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 4, 5);
                    break;
                // 格子プラス対角測定
                case "3":
                    // For method "3" the row ranges 0–2, 3–5 and 6–7 line up with the 3+3+2 rows
                    // the displacement reader produces, and method "2" uses 2+2+2 the same way.
                    FlatnessData.ValueX = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 0, 2);
                    FlatnessData.ValueY = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 3, 5);
                    FlatnessData.ValueD = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 6, 7);
                    break;
                // 3点指定
                case "4":
                    // For the three-point method every row but the last goes to ValueX and the
                    // last row alone goes to ValueY.
                    FlatnessData.ValueX = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 0, FlatnessData.Values.Length - 2);
                    FlatnessData.ValueY = ArrayHelper.SliceJaggedArray(FlatnessData.Values, FlatnessData.Values.Length - 1, FlatnessData.Values.Length - 1);
                    break;
            }
        }
    }
}
