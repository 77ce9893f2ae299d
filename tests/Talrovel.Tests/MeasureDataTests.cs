/*
 * Round-trips flatness and pitch-and-roll input through MeasureDataManager's JSON files, records
 * and removes a recent-file entry, and checks the message key given for a file of the wrong kind,
 * a missing file and unreadable JSON. Saving takes the model set on the manager, while loading
 * fills the static FlatnessData or PitchRollData, so each test reads its results from there.
 */
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Models;
using static Talrovel.Common.Services.MeasureDataManager;

namespace Talrovel.Tests;

// Loading sets MeasureDataManager's shared data, so these classes do not run side by side.
[Collection("Saved measurement data")]
public class MeasureDataTests
{
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    private static string SaveFlatness()
    {
        // Key-mode lattice input of split 2, with three X lines and two Y lines of two readings
        // each, plus work details to check after loading.
        var input = new UserInputModel
        {
            InputMode = InputMode.Key, MeasureMethod = MeasureMethod.Lattice,
            ValueX = [[0.01, 0.02], [0.03, 0.04], [0.05, 0.06]], ValueY = [[0.1, 0.2], [0.3, 0.4]],
            WorkInfo = new WorkInfo { WorkName = "Plate A", WorkNumber = "7" },
        };
        input.DirectionInfoX.Split = input.DirectionInfoY.Split = 2;
        input.DirectionInfoX.Pitch = input.DirectionInfoY.Pitch = 100;
        var path = TempFile("plate.json");
        Assert.True(new MeasureDataManager(Measurement.Flatness) { FilePath = path, FlatnessUserInput = input }.SaveData());
        return path;
    }

    [Fact]
    public void SavedFlatnessDataLoadsBackAndIsRecordedAsRecent()
    {
        var path = SaveFlatness();
        // Resetting the shared data first means the values checked below can only come from the
        // file.
        FlatnessData = new FlatnessDataGroup();

        Assert.True(TryGetMeasurementFromJsonFile(path, out var measurement, out _));
        Assert.Equal(Measurement.Flatness, measurement);
        var manager = new MeasureDataManager(Measurement.Flatness) { FilePath = path };
        Assert.True(manager.LoadData(), manager.LoadErrorMessage);
        // The method is stored as its file code, "1" for Lattice.
        Assert.Equal("1", FlatnessData.Method);
        Assert.Equal(0.04, FlatnessData.ValueX[1][1]);
        Assert.Equal(0.3, FlatnessData.ValueY[1][0]);
        Assert.Equal("Plate A", FlatnessData.WorkName);

        RecentMeasurementDataService.RecordLoadedFile(measurement, path, new WorkInfo { WorkName = "Plate A" });
        // The same path in another case replaces the first entry rather than adding a second one,
        // and the list keeps the later spelling; removing by the original case still finds it.
        RecentMeasurementDataService.RecordLoadedFile(measurement, path.ToUpperInvariant(), new WorkInfo { WorkName = "Plate A" });
        var recent = Assert.Single(RecentMeasurementDataService.LoadItems());
        Assert.Equal("plate.json".ToUpperInvariant(), recent.FileName);
        Assert.Equal("LR_Fl_MeasFlatness", recent.MeasurementName);
        RecentMeasurementDataService.RemoveLoadedFile(path);
        Assert.Empty(RecentMeasurementDataService.LoadItems());
    }

    [Fact]
    public void PitchRollDataLoadsBackAsA2DArray()
    {
        var path = TempFile("roll.json");
        var input = new Measure.PitchRoll.Models.UserInputModel { FeedPitch = 100, Split = 2, MeasuredData = new double[,] { { 1, 2 }, { 3, 4 } } };
        Assert.True(new MeasureDataManager(Measurement.PitchRoll) { FilePath = path, PitchRollInput = input }.SaveData());
        Assert.True(new MeasureDataManager(Measurement.PitchRoll) { FilePath = path }.LoadData());
        // The 2 x 2 shape and its values survive saving and loading.
        Assert.Equal(new double[,] { { 1, 2 }, { 3, 4 } }, PitchRollData.UserInput.MeasuredData);
        Assert.Equal(100, PitchRollData.UserInput.FeedPitch);
    }

    [Fact]
    public void WrongKindMissingFileAndBrokenJsonAreRefusedWithTheirMessage()
    {
        var flatness = SaveFlatness();
        var straightness = new MeasureDataManager(Measurement.Straightness) { FilePath = flatness };
        // A flatness file offered to a straightness manager is refused, and the message starts
        // with its key.
        Assert.False(straightness.LoadData());
        Assert.StartsWith("LR_Err308", straightness.LoadErrorMessage);

        Assert.False(TryGetMeasurementFromJsonFile(TempFile("none.json"), out _, out var missing));
        Assert.Equal("LR_Err305", missing);

        var broken = TempFile("broken.json");
        File.WriteAllText(broken, "{ \"JsonFileType\": ");
        Assert.False(TryGetMeasurementFromJsonFile(broken, out _, out var unreadable));
        Assert.StartsWith("LR_Err303", unreadable);

        // Valid JSON that is an array rather than an object is refused with the same key as
        // truncated JSON.
        File.WriteAllText(broken, "[]");
        Assert.False(TryGetMeasurementFromJsonFile(broken, out _, out var notAnObject));
        Assert.StartsWith("LR_Err303", notAnObject);
    }
}
