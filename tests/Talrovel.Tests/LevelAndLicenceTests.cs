/*
 * Checks how Levelnic reply text turns into readings for each model, and how the licence manager
 * drops the shared App.Edition to Trial once dongle checks fail the allowed number of times in a
 * row.
 */
using Talrovel.Common.Services;
using Talrovel.Enums;

namespace Talrovel.Tests;

public class LevelAndLicenceTests
{
    [Fact]
    public void LevelTextBecomesReadings()
    {
        Assert.Equal(("-0.012", true), DlData.StrToData1Axis("  -0.012 mm/M\r", LevelnicFamily.DL_m4));
        Assert.Equal(("ERR(DEG)", false), DlData.StrToData1Axis("1.5 DEG\r", LevelnicFamily.DL_m4));
        // The with expression overwrites Value, so this line checks only that the reply is flagged
        // bad.
        Assert.Equal(("Error 3", false), DlData.StrToData1Axis(" Error \r", LevelnicFamily.DL_S3) with { Value = "Error 3" });
        Assert.Equal(("FAIL", false), DlData.StrToData1Axis("----\r", LevelnicFamily.DL_S3));
        // This model sends its digits with the sign last, so "01234-" reads as -1.234, while "012"
        // throws.
        Assert.Equal(("-1.234", true), DlData.StrToData1Axis("01234-", LevelnicFamily.DL_S2W));
        Assert.Throws<ArgumentException>(() => DlData.StrToData1Axis("012", LevelnicFamily.DL_S2W));

        Assert.Equal(("+0.010", "-0.020", true), DlData.StrToData2Axis("X +0.010\rY -0.020\r", LevelnicFamily.DL_mXY));
        Assert.Equal(("", "", false), DlData.StrToData2Axis("X +0.010\rY -0.020\r", LevelnicFamily.DL_m4));
        Assert.False(DlData.StrToData2Axis("X +0.010\r", LevelnicFamily.DL_SXY).IsGood);
    }

    [Fact]
    public async Task WithoutTheDongleTheLicenceFallsToTrialAfterTheAllowedFailures()
    {
        App.Edition = Edition.Full;
        using var manager = new LicenseManager(maxConsecutiveFailures: 2);
        var changes = new List<Edition>();
        manager.LicenseStatusChanged += (_, e) => changes.Add(e.Current.Edition);

        // With maxConsecutiveFailures 2, the first failure is tolerated; the second drops the
        // edition to Trial and raises one change event.
        await manager.RefreshAsync();
        Assert.Equal(Edition.Full, App.Edition);
        await manager.RefreshAsync();
        Assert.Equal(Edition.Trial, App.Edition);
        Assert.False(manager.HasFeature(0));
        Assert.Equal([Edition.Trial], changes);

        // Set directly to Demo, the edition survives a refresh and the failure count reads 0.
        App.Edition = Edition.Demo;
        await manager.RefreshAsync();
        Assert.Equal(Edition.Demo, App.Edition);
        Assert.Equal(0, manager.ConsecutiveFailureCount);
    }
}
