/*
 * Reads and writes measurement records for straightness, flatness, flatness templates and
 * pitch/roll, choosing the parse and save routines from the Measurement value fixed in the
 * constructor. LoadData first checks FilePath's extension. For a JSON file it then compares the
 * JsonFileType tag with the expected one, and finally fills a data group. SaveData builds a group
 * from the matching user-input property, writes it as indented JSON and replaces the cached group.
 * The straightness, flatness and pitch/roll groups are static, so every instance reads and
 * overwrites the same shared results, while template data lives on each instance. Legacy SID and
 * FID text files are parsed by fixed line positions, and templates are stored as timestamped files
 * in a relative template folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talrovel.Common.Helpers;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Measure.PitchRoll.Models;
using Talrovel.Measure.Straightness.Models;
using ValueType = Talrovel.Enums.ValueType;

namespace Talrovel.Common.Services
{
    /// <summary>
    /// Create one instance per file operation with the measurement kind and set FilePath. Before
    /// saving, also set the matching input property. Then call LoadData or SaveData; after a false
    /// load, LoadErrorMessage holds the text to show.
    /// </summary>
    public class MeasureDataManager
    {
        #region fields
        /// <summary>
        /// Tags written into, and compared against, each file's top-level JsonFileType property; a
        /// loaded JSON file is accepted only when its tag matches the one for the manager's
        /// measurement.
        /// </summary>
        private const string JsonFileTypeStraightness = "ST-MEASURE";
        private const string JsonFileTypeFlatness = "FL-MEASURE";
        private const string JsonFileTypeFlatnessTemplate = "FL-TEMPLATE";
        private const string JsonFileTypePitchRoll = "PITCH-ROLL-MEASURE";
        /// <summary>
        /// Fixed at construction; the switches in LoadData, SaveData, IsValidFilePath and
        /// GetExpectedJsonFileType all branch on it.
        /// </summary>
        private MeasureDataManager.Measurement _measurement;
        /// <summary>
        /// Per-instance result of loading a template and the source for saving one; the constructor
        /// starts it as an empty group.
        /// </summary>
        public FlatnessTemplateDataGroup FlatnessTemplateData { get; set; }
        /// <summary>
        /// The save routines read these models; the one matching the measurement must be set before
        /// SaveData, or the save throws (straightness, flatness) or returns false (pitch/roll).
        /// </summary>
        public Measure.Straightness.Models.UserInputModel StraightnessUserInputModel { get; set; }
        public Measure.Flatness.Models.UserInputModel FlatnessUserInput { get; set; }
        public Measure.PitchRoll.Models.UserInputModel PitchRollInput { get; set; }

        /// <summary>
        /// Detects which measurement a JSON file holds without needing a manager instance. Returns
        /// true only for the straightness, flatness or pitch/roll tags. A template tag, a missing
        /// tag or a non-string tag gives false, with the tag or the not-set text appended to the
        /// message. The measurement output is meaningful only when true is returned.
        /// </summary>
        public static bool TryGetMeasurementFromJsonFile(string filePath, out Measurement measurement, out string errorMessage)
        {
            // Defaults are assigned first because out parameters must be set on every path,
            // including the catch.
            measurement = Measurement.Straightness;
            errorMessage = string.Empty;

            try
            {
                // ToUpper lets ".json" and ".Json" pass; a missing file and any other extension
                // share one message.
                if (!File.Exists(filePath) || Path.GetExtension(filePath).ToUpper() != ".JSON")
                {
                    errorMessage = App.GetResource("LR_Err305");
                    return false;
                }

                var jsonFileType = ReadJsonFileType(filePath);
                // The default arm maps unknown tags to Straightness, but the check below rejects
                // them before true can be returned.
                measurement = jsonFileType switch
                {
                    JsonFileTypeStraightness => Measurement.Straightness,
                    JsonFileTypeFlatness => Measurement.Flatness,
                    JsonFileTypePitchRoll => Measurement.PitchRoll,
                    _ => Measurement.Straightness
                };

                if (jsonFileType != JsonFileTypeStraightness
                    && jsonFileType != JsonFileTypeFlatness
                    && jsonFileType != JsonFileTypePitchRoll)
                {
                    errorMessage = $"{App.GetResource("LR_Err306")}{Environment.NewLine}JsonFileType: {(string.IsNullOrEmpty(jsonFileType) ? App.GetResource("LR_Gen_NotSet") : jsonFileType)}";
                    return false;
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                // Read failures and malformed JSON become a message carrying the exception text;
                // other exception types leave the method.
                errorMessage = $"{App.GetResource("LR_Err303")}{Environment.NewLine}{ex.Message}";
                return false;
            }
        }
        #endregion

        public static readonly int ManagerVersion = 1;
        /// <summary>
        /// A relative path, so the template folder is resolved against the process's current
        /// directory.
        /// </summary>
        public static readonly string TemplateFolderName = "template";

        /// <summary>
        /// Upper-cased extension recorded by IsValidFilePath; the parse methods read it to choose
        /// JSON or legacy text parsing, so it holds a usable value only after that check has run.
        /// </summary>
        private string _fileExtension = string.Empty;
        public string FilePath { get; set; } = "";
        public string FolderPath { get; set; } = "";
        /// <summary>
        /// Static: loading or saving through any instance replaces these, and every other instance
        /// then sees the new value.
        /// </summary>
        public static StraightnessDataGroup StraightnessData { get; set; } = new StraightnessDataGroup();
        public static FlatnessDataGroup FlatnessData { get; set; } = new FlatnessDataGroup();
        /// <summary>
        /// UserInput is pre-filled so readers get a non-null model before any pitch/roll file is
        /// loaded.
        /// </summary>
        public static PitchRollDataGroup PitchRollData { get; set; } = new PitchRollDataGroup() { UserInput = new Measure.PitchRoll.Models.UserInputModel() };
        /// <summary>
        /// Cleared at the start of each LoadData and assigned on each false return.
        /// </summary>
        public string LoadErrorMessage { get; private set; } = string.Empty;

        public MeasureDataManager(Measurement measurement)
        {
            _measurement = measurement;
            FlatnessTemplateData = new FlatnessTemplateDataGroup();
        }

        /// <summary>
        /// Returns false with LoadErrorMessage set when the extension check fails, a JSON tag does
        /// not match, or reading and parsing throw one of the caught exception types; any other
        /// exception propagates to the caller.
        /// </summary>
        public bool LoadData()
        {
            LoadErrorMessage = string.Empty;

            try
            {
                // Must run first: it records _fileExtension, which the type check and the parse
                // methods depend on.
                if (!IsValidFilePath())
                {
                    LoadErrorMessage = App.GetResource("LR_Err307");
                    return false;
                }

                // Only JSON files carry a type tag, so SID and FID files go straight to parsing.
                // IsExpectedJsonFileType writes its own message, which is why none is set here.
                if (_fileExtension == ".JSON" && !IsExpectedJsonFileType())
                {
                    return false;
                }

                switch (this._measurement)
                {
                    case Measurement.Straightness:
                        this.ParseStraightnessData();
                        break;

                    case Measurement.Flatness:
                        this.ParseFlatnessData();
                        break;

                    case Measurement.FlatnessTemplate:
                        // Templates are kept on this instance; the other kinds replace the shared
                        // static groups, either inside their parse methods or here.
                        this.FlatnessTemplateData = this.ParseFlatnessTemplateData(this.FilePath);
                        break;

                    case Measurement.PitchRoll:
                        // ParsePitchRollData does not look at _fileExtension; it is reached only
                        // for .JSON because IsValidFilePath accepts nothing else for pitch/roll.
                        PitchRollData = this.ParsePitchRollData();
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is InvalidOperationException || ex is ArgumentOutOfRangeException || ex is IndexOutOfRangeException)
            {
                // InvalidOperationException covers unsupported FID method codes and JSON roots
                // that are not objects. The index exceptions come from legacy files with too few
                // lines or more values than the fixed buffers hold.
                LoadErrorMessage = $"{App.GetResource("LR_Err303")}{Environment.NewLine}{ex.Message}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Straightness and flatness saves signal failure only by throwing, for a missing input, an
        /// unmapped enum or an I/O error, so they return true whenever they return. A template save
        /// returns false when the user cancels an overwrite, and a pitch/roll save returns false on
        /// any exception.
        /// </summary>
        public bool SaveData()
        {
            bool result = true;
            switch (this._measurement)
            {
                case Measurement.Straightness:
                    this.SaveDataForStraightness();
                    break;

                case Measurement.Flatness:
                    this.SaveDataForFlatness();
                    break;

                case Measurement.FlatnessTemplate:
                    result = this.SaveDataForFlatnessTemplate();
                    break;

                case Measurement.PitchRoll:
                    result = this.SaveDataForPitchRoll();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Accepts .JSON for every measurement, .SID only for straightness and .FID only for
        /// flatness. For example, "run1.fid" becomes ".FID" and passes only when the manager was
        /// built for Flatness. Templates and pitch/roll can therefore load only from JSON.
        /// </summary>
        private bool IsValidFilePath()
        {
            string extension = Path.GetExtension(this.FilePath).ToUpper();

            if (extension == ".JSON")
            {
                this._fileExtension = extension;
                return true;
            }

            // A path without an extension, such as the default empty FilePath, gives an empty
            // extension and is rejected here.
            if (extension == null || extension == string.Empty)
            {
                return false;
            }

            switch (this._measurement)
            {
                case Measurement.Straightness:
                    if (extension == ".SID")
                    {
                        this._fileExtension = extension;
                        return true;
                    }
                    break;

                case Measurement.Flatness:
                    if (extension == ".FID")
                    {
                        this._fileExtension = extension;
                        return true;
                    }
                    break;
            }

            return false;
        }

        private bool IsValidFolderPath()
        {
            return false;
        }

        /// <summary>
        /// Maps the measurement to the tag a loaded JSON file must carry; the empty default makes
        /// IsExpectedJsonFileType accept any file for an unmapped value.
        /// </summary>
        private string GetExpectedJsonFileType()
        {
            return this._measurement switch
            {
                Measurement.Straightness => JsonFileTypeStraightness,
                Measurement.Flatness => JsonFileTypeFlatness,
                Measurement.FlatnessTemplate => JsonFileTypeFlatnessTemplate,
                Measurement.PitchRoll => JsonFileTypePitchRoll,
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Compares the file's tag with the expected one exactly, including case; on a mismatch the
        /// message lists both, showing the not-set text when the file has no tag.
        /// </summary>
        private bool IsExpectedJsonFileType()
        {
            var expectedType = this.GetExpectedJsonFileType();
            if (string.IsNullOrEmpty(expectedType))
            {
                return true;
            }

            // The file is read here and again by the parser, so each JSON load reads it twice.
            var actualType = ReadJsonFileType(this.FilePath);
            if (actualType == expectedType)
            {
                return true;
            }

            this.LoadErrorMessage = $"{App.GetResource("LR_Err308")}{Environment.NewLine}{App.GetResource("LR_Gen_Expected")}: {expectedType}{Environment.NewLine}{App.GetResource("LR_Gen_Actual")}: {(string.IsNullOrEmpty(actualType) ? App.GetResource("LR_Gen_NotSet") : actualType)}";
            return false;
        }

        /// <summary>
        /// Returns the top-level JsonFileType string, or an empty string when the property is
        /// absent or is not a JSON string, including JSON null. Malformed JSON throws
        /// JsonException, and a root that is not an object makes TryGetProperty throw
        /// InvalidOperationException; LoadData catches both.
        /// </summary>
        private static string ReadJsonFileType(string filePath)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            if (document.RootElement.TryGetProperty("JsonFileType", out var jsonFileTypeProperty)
                && jsonFileTypeProperty.ValueKind == JsonValueKind.String)
            {
                return jsonFileTypeProperty.GetString() ?? string.Empty;
            }

            return string.Empty;
        }

        #region ParseFile
        /// <summary>
        /// Dispatches on the extension recorded by IsValidFilePath and stores the result in the
        /// shared StraightnessData.
        /// </summary>
        private void ParseStraightnessData()
        {
            if (this._fileExtension == ".JSON")
            {
                StraightnessData = ParseStraightnessDataForJson();
            }
            else if (this._fileExtension == ".SID")
            {
                StraightnessData = ParseStraightnessDataForSID();
            }
        }

        /// <summary>
        /// FID data arrives as one flat list of rows, so SortInputtedDataByMethod must run after
        /// FlatnessData is assigned, since it reads and splits that static group. JSON files
        /// already hold the split arrays written by SaveDataForFlatness.
        /// </summary>
        private void ParseFlatnessData()
        {
            if (this._fileExtension == ".JSON")
            {
                FlatnessData = ParseFlatnessDataForJson();
            }
            else if (this._fileExtension == ".FID")
            {
                FlatnessData = ParseFlatnessDataForFID();
                this.SortInputtedDataByMethod();
            }
        }

        /// <summary>
        /// Read errors propagate to LoadData. Any deserialization failure, or a JSON null, yields
        /// an empty template group instead of an error, so LoadData still returns true for such a
        /// file.
        /// </summary>
        private FlatnessTemplateDataGroup ParseFlatnessTemplateData(string templateFileName)
        {
            string jsonString = File.ReadAllText(templateFileName);
            JsonSerializerOptions options = new JsonSerializerOptions();

            try
            {
                FlatnessTemplateDataGroup dataBuff = JsonSerializer.Deserialize<FlatnessTemplateDataGroup>(jsonString, options);
                return dataBuff ?? new FlatnessTemplateDataGroup();
            }
            catch (Exception)
            {
                return new FlatnessTemplateDataGroup();
            }
        }

        private StraightnessDataGroup ParseStraightnessDataForSID()
        {
            StraightnessDataGroup sidfileData = new StraightnessDataGroup();
            StreamReader sr = new StreamReader(this.FilePath);
            // Splitting on Environment.NewLine requires the file's line breaks to match the
            // platform's sequence; the trim below strips surrounding spaces so the code and number
            // comparisons work.
            string[] line = sr.ReadToEnd().Split(Environment.NewLine);
            sr.Dispose();

            int i;
            for (i = 0; i < line.Length; i++)
            {
                line[i] = line[i].Trim();
            }

            for (i = 0; i < 1; i++)
            {
                string text = line[i];

                switch (text)
                {
                    case "1":
                        sidfileData.InputMode = 1;
                        sidfileData.ValueType = 1;
                        break;

                    case "2":
                        sidfileData.InputMode = 2;
                        sidfileData.ValueType = 1;
                        break;

                    case "3":
                        sidfileData.InputMode = 2;
                        sidfileData.ValueType = 2;
                        break;
                }
            }

            // The legacy format holds a single axis, so the result type is set to 1, the code
            // SaveDataForStraightness writes for OneAxis.
            sidfileData.ResultType = 1;

            for (i = 1; i < 2; i++)
            {
                // Non-numeric count or pitch text becomes 0 rather than failing the load.
                sidfileData.DataCount = int.TryParse(line[i], out int dataCount) ? dataCount : 0;
            }

            for (i = 2; i < 3; i++)
            {
                sidfileData.Pitch = int.TryParse(line[i], out int pitch) ? pitch : 0;
            }

            sidfileData.WorkName = line[5];
            sidfileData.WorkNumber = line[6];
            sidfileData.Measurer = line[7];
            sidfileData.Description = line[9];

            // Holds at most 300 values; a longer value block throws IndexOutOfRangeException,
            // which LoadData turns into an error message.
            string[] bufferString = new string[300];
            int j = 0;
            for (i = 0 + 11; i < line.Length; i++)
            {
                if (line[i] == string.Empty)
                {
                    break;
                }

                // Keeps only the first number in the line, so "  -0.012 mm/M" yields "-0.012". A
                // line without a number yields an empty string, which becomes 0.0 below.
                bufferString[j++] = System.Text.RegularExpressions.Regex.Match(line[i], @"-?(?:\d*\.\d+|\d+)").Value;
            }

            // Sized to the number of values actually read (j), not to DataCount.
            sidfileData.Value = new double[j];
            for (i = 0; i < j; i++)
            {
                sidfileData.Value[i] = double.TryParse(bufferString[i], out double value) ? value : 0.0;
            }

            return sidfileData;
        }

        /// <summary>
        /// Uses default serializer options, so property names must match the group's names exactly;
        /// a JSON null gives an empty group.
        /// </summary>
        private StraightnessDataGroup ParseStraightnessDataForJson()
        {
            var method = File.ReadAllText(this.FilePath);
            var data = JsonSerializer.Deserialize<StraightnessDataGroup>(method);
            return data ?? new StraightnessDataGroup();
        }

        private FlatnessDataGroup ParseFlatnessDataForFID()
        {
            string[] line;
            using (StreamReader sr = new StreamReader(this.FilePath))
            {
                line = sr.ReadToEnd().Split(Environment.NewLine);
            }

            int i;
            for (i = 0; i < line.Length; i++)
            {
                line[i] = line[i].Trim();
            }

            // Unparsable or out-of-range numbers, such as negatives or values above 65535, become
            // 0 instead of failing.
            FlatnessDataGroup data = new FlatnessDataGroup
            {
                Method = line[1],
                SplitX = (ushort)(ushort.TryParse(line[2], out ushort x) ? x : 0),
                SplitY = (ushort)(ushort.TryParse(line[3], out ushort y) ? y : 0),
                SplitD = (ushort)(ushort.TryParse(line[4], out ushort sd) ? sd : 0),
                PitchX = (ushort)(ushort.TryParse(line[5], out ushort px) ? px : 0),
                PitchY = (ushort)(ushort.TryParse(line[6], out ushort py) ? py : 0),
                WorkName = line[8],
                WorkNumber = line[9],
                Measurer = line[10],
                Description = line[11]
            };

            // Checked before any value parsing, so an unknown method stops the load with an
            // InvalidOperationException that LoadData reports.
            if (!IsSupportedFlatnessFidMethod(data.Method))
            {
                throw new InvalidOperationException($"未対応のFIDファイル形式です。測定方法: {data.Method}");
            }

            // Same mode code mapping as the SID reader: "1" gives 1 and 1, "2" gives 2 and 1, and
            // "3" gives 2 and 2.
            for (i = 0; i < 1; i++)
            {
                string text = line[i];

                switch (text)
                {
                    case "1":
                        data.InputMode = 1;
                        data.ValueType = 1;
                        break;

                    case "2":
                        data.InputMode = 2;
                        data.ValueType = 1;
                        break;

                    case "3":
                        data.InputMode = 2;
                        data.ValueType = 2;
                        break;
                }
            }

            // The fixed buffers hold at most 50 rows of 50 values each; larger data throws
            // IndexOutOfRangeException, which LoadData reports. splitCount records each row's
            // length so rows may differ in size.
            string[,] bufferString = new string[50, 50];
            int[] splitCount = new int[50];
            bool blankFlag = false;
            int n = 0, m = 0, splitcount = 0;

            // Level data, meaning any value type other than 2, is free-form: numbers grouped into
            // rows separated by single blank lines.
            if (data.ValueType != 2)
            {
                for (i = 3 + 10; i < line.Length; i++)
                {
                    string inputLine = line[i];

                    if (inputLine.Contains('\x1a'))
                    {
                        break;
                    }

                    System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                        inputLine,
                        @"^\s*(?<value>-?(?:\d*\.\d+|\d+))(?:\s*mm/M)?\s*$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    if (match.Success)
                    {
                        blankFlag = false;
                        bufferString[n, m++] = match.Groups["value"].Value;
                        continue;
                    }

                    // Text that is not a number ends the block, and so does a blank directly after
                    // another blank, because blankFlag is still set.
                    if (!string.IsNullOrWhiteSpace(inputLine) || blankFlag)
                    {
                        break;
                    }

                    // This guard keeps a blank line with no pending values from creating an empty
                    // row.
                    if (m > 0)
                    {
                        splitCount[n] = m;
                        n++;

                        if (m > splitcount)
                        {
                            splitcount = m;
                        }

                        m = 0;
                    }

                    blankFlag = true;
                }

                // Closes a last row that was not followed by a blank line, for example when
                // reading stopped at text or at the end of the file.
                if (!blankFlag && m > 0)
                {
                    splitCount[n] = m;
                    n++;

                    if (m > splitcount)
                    {
                        splitcount = m;
                    }
                }
            }
            else
            { 
                // ファイルデータ取り込み
                ushort[] data2;
                int d = 0 + 10 + 2, l = 0;
                    
                if (line[1] == "2" || line[1] == "3")  //対角測定有り
                {
                    data2 = new ushort[3];
                    data2[2] = (ushort)(data.SplitD + 1);
                }
                else
                    data2 = new ushort[2];

                // Each direction has one more point than its split count; SplitX 2, for example,
                // gives three values per X row.
                data2[0] = (ushort)(data.SplitX + 1);
                data2[1] = (ushort)(data.SplitY + 1);

                for (int k = 0; k < data2.GetLength(0); k++)
                {
                    int p;

                    if (k == 2) p = 2;  // 対角測定値は2座標固定
                    else
                    {
                        p = line[1] == "2" ? 2 : 3;
                    }

                    for (; p > 0; p--)
                    {
                        for (int o = 0; o < data2[k]; o++)
                        {
                            // Each line contributes its first number; a line without one stores an
                            // empty string, which is converted to 0.0 below.
                            bufferString[n, m++] = System.Text.RegularExpressions.Regex.Match(line[d++], @"-?(?:\d*\.\d+|\d+)").Value;
                        }

                        n++;
                        m = 0;
                        // l advances in step with n, so splitCount[i] is the length of row i.
                        splitCount[l++] = data2[k];
                    }
                }
            }


            // convert to double value
            data.Values = new double[n][];

            // Builds one inner array per row, sized from splitCount; empty or unparsable entries
            // become 0.0.
            for (i = 0; i < data.Values.Length; i++)
            {
                data.Values[i] = new double[splitCount[i]];

                for (int o = 0; o < data.Values[i].Length; o++)
                {
                    data.Values[i][o] = double.TryParse(bufferString[i, o], out double value) ? value : 0.0;
                }
            }

            return data;
        }

        /// <summary>
        /// Reads with FlatArrayConverter, the converter SaveDataForFlatness writes with, so saved
        /// files are read with matching options; a JSON null gives an empty group.
        /// </summary>
        public FlatnessDataGroup ParseFlatnessDataForJson()
        {
            string jsonString = File.ReadAllText(this.FilePath);

            var options = new JsonSerializerOptions
            {
                Converters = { new FlatArrayConverter() }
            };

            FlatnessDataGroup? data = JsonSerializer.Deserialize<FlatnessDataGroup>(jsonString, options);
            if (data == null)
            {
                return new FlatnessDataGroup();
            }

            return data;
        }

        /// <summary>
        /// Deserializes the JSON-shaped group, then copies each field into a UserInputModel. The
        /// jagged MeasuredData is turned back into a 2D array with
        /// ArrayHelper.ConvertJaggedTo2DWithNaN, the counterpart of the conversion used when
        /// saving. A JSON null gives an empty group whose UserInput is non-null, matching the
        /// static initial value.
        /// </summary>
        public PitchRollDataGroup ParsePitchRollData()
        {
            string jsonString = File.ReadAllText(this.FilePath);

            var options = new JsonSerializerOptions
            {
                Converters = { new FlatArrayConverter() }
            };

            PitchRollDataGroupForJson? dataForJson = JsonSerializer.Deserialize<PitchRollDataGroupForJson>(jsonString, options);
            if (dataForJson != null)
            {
                var data = new Measure.PitchRoll.Models.UserInputModel
                {
                    InputMode = dataForJson.UserInput.InputMode,
                    ValueType = dataForJson.UserInput.ValueType,
                    MeasureAxis = dataForJson.UserInput.MeasureAxis,
                    MeasureTarget = dataForJson.UserInput.MeasureTarget,
                    FeedPitch = dataForJson.UserInput.FeedPitch,
                    Split = dataForJson.UserInput.Split,
                    PitchLegnth = dataForJson.UserInput.PitchLegnth,
                    RollLength = dataForJson.UserInput.RollLength,
                    MeasuredData = ArrayHelper.ConvertJaggedTo2DWithNaN(dataForJson.UserInput.MeasuredData),
                    WorkInfo = dataForJson.UserInput.WorkInfo
                };

                var dataGroup = new PitchRollDataGroup()
                {
                    JsonFileType = dataForJson.JsonFileType,
                    Version = dataForJson.Version,
                    ManagerVersion = dataForJson.ManagerVersion,
                    Date = dataForJson.Date,
                    UserInput = data
                };

                return dataGroup;
            }

            return new PitchRollDataGroup() { UserInput = new Measure.PitchRoll.Models.UserInputModel() };
        }
        #endregion ParseFile

        #region SaveFile
        /// <summary>
        /// Builds a straightness group from StraightnessUserInputModel, mapping enums to integer
        /// codes: Levelnic 1, Key 2, Level 1, Displacement 2, OneAxis 1, TwoAxis 2. The input mode
        /// and value type codes match those the SID reader assigns. A missing model or an unmapped
        /// enum throws before anything is written, and the exception leaves SaveData. Date is the
        /// current local time in the current culture's default format.
        /// </summary>
        private void SaveDataForStraightness()
        {
            if (this.StraightnessUserInputModel == null)
            {
                throw new NullReferenceException($"\"{nameof(this.StraightnessUserInputModel)}\" property is null.");
            }

            StraightnessDataGroup data = new StraightnessDataGroup
            {
                JsonFileType = JsonFileTypeStraightness,
                Date = DateTime.Now.ToString(),
                InputMode = this.StraightnessUserInputModel.InputMode switch
                {
                    InputMode.Levelnic => 1,
                    InputMode.Key => 2,
                    _ => throw new NotImplementedException($"\"{nameof(this.StraightnessUserInputModel.InputMode)}\" is invalid value."),
                },
                ValueType = this.StraightnessUserInputModel.ValueType switch
                {
                    ValueType.Level => 1,
                    ValueType.Displacement => 2,
                    _ => throw new NotImplementedException($"\"{nameof(this.StraightnessUserInputModel.ValueType)}\" is invalid value."),
                },
                ResultType = this.StraightnessUserInputModel.ResultType switch
                {
                    StraightnessResultType.OneAxis => 1,
                    StraightnessResultType.TwoAxis => 2,
                    _ => throw new NotImplementedException($"\"{nameof(this.StraightnessUserInputModel.ResultType)}\" is invalid value."),
                },
                WorkName = this.StraightnessUserInputModel.WorkInfo.WorkName,
                WorkNumber = this.StraightnessUserInputModel.WorkInfo.WorkNumber,
                Measurer = this.StraightnessUserInputModel.WorkInfo.Measurer,
                Description = this.StraightnessUserInputModel.WorkInfo.Description,
                DataCount = this.StraightnessUserInputModel.DataCount,
                Pitch = this.StraightnessUserInputModel.Pitch,
                Value = this.StraightnessUserInputModel.MeasuredData,
                ValueY = this.StraightnessUserInputModel.MeasuredDataY
            };

            var options = new JsonSerializerOptions { WriteIndented = true };

            string jsonString = JsonSerializer.Serialize(data, options);

            File.WriteAllText(this.FilePath, jsonString);

            // The shared group is replaced only after the write succeeds, so a failed write leaves
            // the previous data in place.
            StraightnessData = data;
        }

        /// <summary>
        /// Method codes "1" to "4" are the ones the FID reader accepts. ValueX and ValueY are
        /// always required. ValueD is required, and written, only for Diagonal and
        /// LatticeAndDiagonal, codes "2" and "3", the methods whose FID data carries diagonal rows.
        /// Any missing array throws before the file is written.
        /// </summary>
        private void SaveDataForFlatness()
        {
            if (this.FlatnessUserInput == null)
            {
                throw new NullReferenceException($"\"{nameof(this.FlatnessUserInput)}\" property is null.");
            }

            FlatnessDataGroup data = new FlatnessDataGroup
            {
                JsonFileType = JsonFileTypeFlatness,
                Date = DateTime.Now.ToString(),
                InputMode = this.FlatnessUserInput.InputMode switch
                {
                    InputMode.Levelnic => 1,
                    InputMode.Key => 2,
                    _ => throw new NotImplementedException($"\"{nameof(this.FlatnessUserInput.InputMode)}\" is invalid value."),
                },
                ValueType = this.FlatnessUserInput.ValueType switch
                {
                    ValueType.Level => 1,
                    ValueType.Displacement => 2,
                    _ => throw new NotImplementedException($"\"{nameof(this.FlatnessUserInput.ValueType)}\" is invalid value."),
                },
                Method = this.FlatnessUserInput.MeasureMethod switch
                {
                    MeasureMethod.Lattice => "1",
                    MeasureMethod.Diagonal => "2",
                    MeasureMethod.LatticeAndDiagonal => "3",
                    MeasureMethod.ThreePointing => "4",
                    _ => throw new NotImplementedException($"\"{nameof(FlatnessDataGroup.Method)}\" is invalid value."),
                },
                SplitX = this.FlatnessUserInput.DirectionInfoX.Split,
                SplitY = this.FlatnessUserInput.DirectionInfoY.Split,
                SplitD = this.FlatnessUserInput.DirectionInfoD.Split,
                PitchX = this.FlatnessUserInput.DirectionInfoX.Pitch,
                PitchY = this.FlatnessUserInput.DirectionInfoY.Pitch,
                WorkName = this.FlatnessUserInput.WorkInfo.WorkName,
                WorkNumber = this.FlatnessUserInput.WorkInfo.WorkNumber,
                Measurer = this.FlatnessUserInput.WorkInfo.Measurer,
                Description = this.FlatnessUserInput.WorkInfo.Description
            };

            if (this.FlatnessUserInput.ValueX != null && this.FlatnessUserInput.ValueY != null)
            {
                data.ValueX = this.FlatnessUserInput.ValueX;
                data.ValueY = this.FlatnessUserInput.ValueY;
            }
            else
            {
                throw new NullReferenceException();
            }

            if (this.FlatnessUserInput.MeasureMethod == MeasureMethod.Diagonal
                || this.FlatnessUserInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                if (this.FlatnessUserInput.ValueD != null)
                {
                    data.ValueD = this.FlatnessUserInput.ValueD;
                }
                else
                {
                    throw new NullReferenceException();
                }
            }

            var options = new JsonSerializerOptions { WriteIndented = true };
            // Same converter that ParseFlatnessDataForJson reads with.
            options.Converters.Add(new FlatArrayConverter());

            string jsonString = JsonSerializer.Serialize(data, options);

            File.WriteAllText(this.FilePath, jsonString);

            FlatnessData = data;
        }

        /// <summary>
        /// Tags the template so it passes the FL-TEMPLATE check when loaded back, then writes it
        /// into the template folder under a yyyyMMdd-HHmmss timestamp file name. If a stored
        /// template already has the same Name, the user is asked first. Cancel returns false with
        /// nothing written, and OK replaces the stored files of that Name with a new timestamped file.
        /// </summary>
        private bool SaveDataForFlatnessTemplate()
        {
            this.FlatnessTemplateData.JsonFileType = JsonFileTypeFlatnessTemplate;

            var options = new JsonSerializerOptions { WriteIndented = true };

            string jsonString = JsonSerializer.Serialize(this.FlatnessTemplateData, options);

            if (!Directory.Exists(TemplateFolderName))
            {
                Directory.CreateDirectory(TemplateFolderName);
            }

            string saveFileName = string.Empty;

            // Collecting names loads every stored template, so this check costs one full load per
            // file in the folder.
            string[] names = this.GetTemplateNames();
            if (Array.IndexOf(names, this.FlatnessTemplateData.Name) > -1)
            {
                var cmb = new CustomMessageBox(
                    $"{App.GetResource("LR_File_TemplateExists1")}{this.FlatnessTemplateData.Name}{App.GetResource("LR_File_TemplateExists2")}{Environment.NewLine}{App.GetResource("LR_File_OverwriteTemplate")}",
                    App.GetResource("LR_File_TemplateNameDuplicate"),
                    CustomMessageBoxIcon.Warning,
                    CustomMessageBoxButton.OKCancel);
                cmb.ShowDialog();
                if (cmb.Result == CustomMessageBoxResult.OK)
                {
                    foreach (string path in GetTemplateFilePaths())
                    {
                        MeasureDataManager fm = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate)
                        {
                            FilePath = path
                        };

                        if (fm.LoadData() && fm.FlatnessTemplateData.Name == this.FlatnessTemplateData.Name)
                        {
                            File.Delete(path);
                        }
                    }

                    saveFileName = Path.Combine(TemplateFolderName, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                    File.WriteAllText(saveFileName, jsonString);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                saveFileName = Path.Combine(TemplateFolderName, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                File.WriteAllText(saveFileName, jsonString);
                return true;
            }
        }

        /// <summary>
        /// Every exception, including the missing-input check below, is swallowed and reported only
        /// as false.
        /// </summary>
        private bool SaveDataForPitchRoll()
        {
            try
            {
                if (this.PitchRollInput == null)
                {
                    throw new NullReferenceException($"\"{nameof(this.PitchRollInput)}\" property is null.");
                }

                // Measured data is stored as a jagged array via
                // ArrayHelper.Convert2DToJaggedSkipNaN, the counterpart of the conversion in
                // ParsePitchRollData.
                PitchRollDataGroupForJson dataGroup = new PitchRollDataGroupForJson
                {
                    JsonFileType = JsonFileTypePitchRoll,
                    Date = DateTime.Now.ToString(),
                    ManagerVersion = MeasureDataManager.ManagerVersion,
                    UserInput = new UserInputModelForJson
                    {
                        InputMode = this.PitchRollInput.InputMode,
                        ValueType = this.PitchRollInput.ValueType,
                        MeasureAxis = this.PitchRollInput.MeasureAxis,
                        MeasureTarget = this.PitchRollInput.MeasureTarget,
                        FeedPitch = this.PitchRollInput.FeedPitch,
                        Split = this.PitchRollInput.Split,
                        PitchLegnth = this.PitchRollInput.PitchLegnth,
                        RollLength = this.PitchRollInput.RollLength,
                        MeasuredData = ArrayHelper.Convert2DToJaggedSkipNaN(this.PitchRollInput.MeasuredData),
                        WorkInfo = this.PitchRollInput.WorkInfo
                    }
                };

                var options = new JsonSerializerOptions { WriteIndented = true };
                options.Converters.Add(new FlatArrayConverter());

                string jsonString = JsonSerializer.Serialize(dataGroup, options);
                File.WriteAllText(this.FilePath, jsonString);

                // The shared group is built from the caller's PitchRollInput rather than the
                // converted JSON form, and is replaced only after the write succeeds.
                PitchRollData = new PitchRollDataGroup()
                {
                    JsonFileType = dataGroup.JsonFileType,
                    Date = dataGroup.Date,
                    ManagerVersion = dataGroup.ManagerVersion,
                    UserInput = this.PitchRollInput,
                };

                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion SaveFile

        #region other functions
        /// <summary>
        /// Kinds of data the manager handles; the value passed to the constructor selects the parse
        /// routine, the save routine and the expected file type.
        /// </summary>
        public enum Measurement
        {
            Straightness = 0,
            Flatness = 1,
            FlatnessTemplate = 2,
            PitchRoll = 3
        }

        /// <summary>
        /// Creates the folder when it is missing so GetFiles has a directory to list; returns every
        /// file in it, whatever the extension.
        /// </summary>
        public static string[] GetTemplateFilePaths()
        {
            if (!Directory.Exists(TemplateFolderName))
            {
                Directory.CreateDirectory(TemplateFolderName);
            }

            return Directory.GetFiles(TemplateFolderName);
        }

        /// <summary>
        /// Loads each file as a template through a new manager and leaves out files that fail to
        /// load or carry an empty Name. Non-JSON files fail the extension check, and JSON files
        /// with another type tag fail the type check. Duplicate names are kept, one entry per file.
        /// </summary>
        public string[] GetTemplateNames()
        {
            string[] fileNames = GetTemplateFilePaths();

            List<string> names = new List<string>();
            for (int i = 0; i < fileNames.GetLength(0); i++)
            {
                MeasureDataManager fm = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate)
                {
                    FilePath = fileNames[i]
                };

                if (fm.LoadData() && fm.FlatnessTemplateData.Name != string.Empty)
                {
                    names.Add(fm.FlatnessTemplateData.Name);
                }
            }

            return names.ToArray();
        }

        /// <summary>
        /// Splits the flat row list from an FID file into X, Y and diagonal sets by method code,
        /// passing start and end row indexes to ArrayHelper.SliceJaggedArray. Codes "2" and "3" use
        /// fixed indexes that follow the displacement layout of two or three rows per direction.
        /// Codes "1" and "4" split at SplitY: for SplitY 2, the X set spans indexes 0 to 2 and the
        /// Y set starts at index 3.
        /// </summary>
        private void SortInputtedDataByMethod()
        {
            switch (FlatnessData.Method)
            {
                case "1":
                    FlatnessData.ValueX = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 0, FlatnessData.SplitY);
                    FlatnessData.ValueY = ArrayHelper.SliceJaggedArray(FlatnessData.Values, FlatnessData.SplitY + 1, FlatnessData.Values.Length - 1);
                    break;

                case "2":
                    FlatnessData.ValueX = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 0, 1);
                    FlatnessData.ValueY = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 2, 3);
                    FlatnessData.ValueD = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 4, 5);
                    break;

                case "3":
                    FlatnessData.ValueX = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 0, 2);
                    FlatnessData.ValueY = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 3, 5);
                    FlatnessData.ValueD = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 6, 7);
                    break;

                case "4":
                    FlatnessData.ValueX = ArrayHelper.SliceJaggedArray(FlatnessData.Values, 0, FlatnessData.SplitY);
                    FlatnessData.ValueY = ArrayHelper.SliceJaggedArray(FlatnessData.Values, FlatnessData.SplitY + 1, FlatnessData.SplitY + 1);
                    break;
            }
        }

        /// <summary>
        /// These codes match the four MeasureMethod codes that SaveDataForFlatness writes.
        /// </summary>
        private static bool IsSupportedFlatnessFidMethod(string method)
        {
            return method == "1" || method == "2" || method == "3" || method == "4";
        }
        #endregion
    }
}
