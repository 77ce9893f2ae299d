using Talrovel.Enums;
using Talrovel.Measure.Straightness.Logics;
using Talrovel.Measure.Straightness.Models;
using ValueType = Talrovel.Enums.ValueType;

namespace Talrovel.Tests;

public class StraightnessTests
{
    // Calculated as DataEntry's next-step button does for one axis, at 100 mm pitch.
    private static ResultsModel Calculate(double[] readings, ValueType valueType = ValueType.Level)
    {
        var input = new UserInputModel { Pitch = 100, DataCount = readings.Length, ValueType = valueType, MeasuredData = readings };
        var results = new ResultsModel();
        return new Calculation(input).ExecuteAllCalculation(ref results, readings);
    }

    [Fact]
    public void TiltedLineIsStraightAndOneRaisedPointGivesItsHeight()
    {
        var tilted = Calculate([0.01, 0.01, 0.01]);
        Assert.Equal([0, 1, 2, 3], tilted.TotalHeight);
        Assert.Equal(0, tilted.Straightness, 9);
        Assert.Equal(0, tilted.MinToMax, 9);
        Assert.Equal(0.01, tilted.SideZeroSlope, 9);

        var bump = Calculate([0.01, -0.01, 0, 0]);
        Assert.Equal(1, bump.Straightness, 9);
        Assert.Equal(1, bump.MinToMax, 9);
        Assert.Equal("1.00", bump.TotalHeight_String[1]);
    }

    [Fact]
    public void MinimumZoneIsNarrowerThanTheEndPointLine()
    {
        // Heights 0, 2, -2, 0 read as displacements: the end-point line leaves a band of 4, a
        // line falling 1 per point a band of 3.
        var zigzag = Calculate([2, -2, 0], ValueType.Displacement);
        Assert.Equal([0, 2, -2, 0], zigzag.TotalHeight);
        Assert.Equal(4, zigzag.MinToMax, 9);
        Assert.Equal(3, zigzag.Straightness, 9);
        Assert.Equal([0, 3, 0, 3], zigzag.MinimumZone);
    }

    [Fact]
    public void TwoAxisReadingsAreLevelledAgainstTheirCornerPlane()
    {
        var input = new UserInputModel { Pitch = 100, DataCount = 3, MeasuredData = [1, 2, 3], MeasuredDataY = [2, 2, 2] };
        var results = new ResultsModel();
        new Calculation(input, twoAxis: true).TwoAxisCorrection(ref results, input.MeasuredData, input.MeasuredDataY);

        // The plane through the two column-0 rows and the last X reading is subtracted, behind a
        // zero column.
        Assert.Equal(new double[,] { { 0, 0, -1.5, -3 }, { 0, 1, 0.5, 0 }, { 0, 0, -1.5, -3 } }, results.TwoAxisZero);

        // A Y reading of the other sign tilts the other way: rows 0 and 2 trade places.
        var up = new ResultsModel();
        var down = new ResultsModel();
        new Calculation(input, twoAxis: true).TwoAxisCorrection(ref up, input.MeasuredData, [0, 2, 0]);
        new Calculation(input, twoAxis: true).TwoAxisCorrection(ref down, input.MeasuredData, [0, -2, 0]);
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(up.TwoAxisZero[0, i], down.TwoAxisZero[2, i], 9);
            Assert.Equal(up.TwoAxisZero[2, i], down.TwoAxisZero[0, i], 9);
        }

        Assert.Throws<Exception>(() => new Calculation(input, twoAxis: true).TwoAxisCorrection(ref results, [1, 2], [1]));
        Assert.Throws<ArgumentException>(() => new Calculation(new UserInputModel(), twoAxis: true));
    }
}
