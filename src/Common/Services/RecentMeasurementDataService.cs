/*
 * Keeps the recently loaded measurement files in one JSON file under the app's local data folder.
 * LoadItems reads and orders that file. RecordLoadedFile and RemoveLoadedFile each reload it,
 * change the list and write it back through SaveItems, so the file on disk is the only shared
 * state. Display-only text on each entry is rebuilt by UpdateDisplayValues on every load and is
 * never stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talrovel.Common.Models;

namespace Talrovel.Common.Services;

public static class RecentMeasurementDataService
{
    /// <summary>
    /// Sets indentation only. With no enum converter, Measurement is stored as its numeric enum
    /// value, so renumbering that enum would change what stored entries mean.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private const int MaxItems = 10;
    private const string FileName = "recent_measurement_data.json";

    private static string RecentDataFilePath => Path.Combine(App.LocalAppDataPath, FileName);

    /// <summary>
    /// 最近使用したファイルリストをロードします。リストの順序は最終読み込み日時の降順とします。
    /// 最大10件まで表示します。
    /// 存在しない履歴情報が登録されている場合は、ファイル読み込み時にエラーとなるので
    /// ファイルが移動・削除された場合は、リストから削除する必要がある
    /// </summary>
    /// <returns>読み込み済みのファイルリスト</returns>
    public static ObservableCollection<RecentMeasurementDataItem> LoadItems()
    {
        if (!File.Exists(RecentDataFilePath))
        {
            return [];
        }

        // Only IOException and JsonException are turned into an empty list here; any other
        // exception from reading reaches the caller.
        try
        {
            var json = File.ReadAllText(RecentDataFilePath);
            var store = JsonSerializer.Deserialize<RecentMeasurementDataStore>(json);
            // A file whose JSON is null, or whose Items is null, yields an empty list rather than
            // a null reference.
            var items = store?.Items ?? [];

            // Drops entries with blank paths, sorts them newest first and keeps at most ten. The
            // ten-entry cap applies here as well as on save, so a hand-edited file with more
            // entries still shows only the newest ten. Each kept entry gets its display text
            // filled in.
            return new ObservableCollection<RecentMeasurementDataItem>(items
                .Where(item => !string.IsNullOrWhiteSpace(item.FilePath))
                .OrderByDescending(item => item.LastLoadedAt)
                .Take(MaxItems)
                .Select(UpdateDisplayValues));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// ファイルを読み込んでいる場合、リストに登録する
    /// 現在のファイルパスが登録済みリストに重複する場合は削除してからリストの一番上に追加する
    /// 10件を超える場合は最大件数に収まるように古い履歴を破棄する
    /// </summary>
    /// <param name="measurement">測定種別</param>
    /// <param name="filePath">保存ファイルパス</param>
    /// <param name="workInfo">作業名、作業指示書番号</param>
    public static void RecordLoadedFile(MeasureDataManager.Measurement measurement, string filePath, WorkInfo workInfo)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        if (!string.Equals(Path.GetExtension(filePath), ".json", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Removes any earlier entry for the same path, compared without regard to case, so
        // reopening a file moves it to the top instead of listing it twice.
        var items = LoadItems()
            .Where(item => !string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        items.Insert(0, UpdateDisplayValues(new RecentMeasurementDataItem()
        {
            Measurement = measurement,
            FilePath = filePath,
            WorkName = workInfo.WorkName,
            WorkNumber = workInfo.WorkNumber,
            LastLoadedAt = DateTimeOffset.Now,
        }));

        // LoadItems already returned at most ten entries, newest first, so inserting one and
        // taking ten drops the oldest. With ten stored and a new path, eleven entries become ten.
        // Reopening a listed path keeps the count at ten.
        SaveItems(items.Take(MaxItems));
    }

    /// <summary>
    /// ファイルが移動・削除された場合、最近使用したファイルリスト情報から削除する
    /// ファイル読み込みが失敗した場合などに呼び出される
    /// </summary>
    /// <param name="filePath">保存ファイルパス</param>
    public static void RemoveLoadedFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // Rewrites the file without that path. When no history file exists, this still writes an
        // empty list to disk.
        SaveItems(LoadItems()
            .Where(item => !string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
            .ToList());
    }

    /// <summary>
    /// 最近使用したファイルリスト情報を保存ファイルに保存する
    /// </summary>
    /// <param name="items">最近使用したファイルリスト情報</param>
    private static void SaveItems(IEnumerable<RecentMeasurementDataItem> items)
    {
        Directory.CreateDirectory(App.LocalAppDataPath);

        var store = new RecentMeasurementDataStore()
        {
            Version = 1,
            Items = [.. items]
        };

        File.WriteAllText(RecentDataFilePath, JsonSerializer.Serialize(store, JsonOptions));
    }

    /// <summary>
    /// Changes the item in place and returns the same object, so it can be used directly inside
    /// Select and Insert.
    /// </summary>
    private static RecentMeasurementDataItem UpdateDisplayValues(RecentMeasurementDataItem item)
    {
        item.MeasurementName = item.Measurement switch
        {
            MeasureDataManager.Measurement.Straightness => App.GetResource("LR_St_MeasStraightness"),
            MeasureDataManager.Measurement.Flatness => App.GetResource("LR_Fl_MeasFlatness"),
            MeasureDataManager.Measurement.PitchRoll => App.GetResource("LR_Pr_MeasPitchRoll"),
            _ => string.Empty
        };
        item.FileName = Path.GetFileName(item.FilePath);
        // Converts the stored offset to local time. The slashes in the format follow the current
        // culture's date separator.
        item.LastLoadedText = $"{App.GetResource("LR_File_LastUsed")}: {item.LastLoadedAt.ToLocalTime():yyyy/MM/dd HH:mm}";
        item.WorkNameDisplay = string.IsNullOrWhiteSpace(item.WorkName) ? "-" : item.WorkName;
        item.WorkNumberDisplay = string.IsNullOrWhiteSpace(item.WorkNumber) ? "-" : item.WorkNumber;

        return item;
    }
}

public class RecentMeasurementDataStore
{
    /// <summary>
    /// 最近の測定使用したファイルリストのバーション（互換性チェック用）
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// 最近の測定使用したファイルリスト
    /// </summary>
    public List<RecentMeasurementDataItem> Items { get; set; } = [];
}

/// <summary>
/// Only Measurement, WorkName, WorkNumber, LastLoadedAt and FilePath are persisted. The JsonIgnore
/// fields are recomputed after each load.
/// </summary>
public class RecentMeasurementDataItem
{
    public MeasureDataManager.Measurement Measurement { get; set; }

    [JsonIgnore]
    public string MeasurementName { get; set; } = string.Empty;

    public string WorkName { get; set; } = string.Empty;

    [JsonIgnore]
    public string WorkNameDisplay { get; set; } = string.Empty;

    public string WorkNumber { get; set; } = string.Empty;

    [JsonIgnore]
    public string WorkNumberDisplay { get; set; } = string.Empty;

    public DateTimeOffset LastLoadedAt { get; set; }

    [JsonIgnore]
    public string LastLoadedText { get; set; } = string.Empty;

    /// <summary>
    /// UI 表示用のファイル名のみのテキストは永続化しない。
    /// </summary>
    [JsonIgnore]
    public string FileName { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;
}
