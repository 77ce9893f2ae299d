/*
 * Runs flatness calculations on small grids whose answers can be worked out by hand, and checks
 * input validation and the min/max marking of result tables. Every calculation goes through one
 * helper that fills the input and base data, picks the three-point reference by value type and
 * ends with the minimum zone.
 */
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Logics;
using Talrovel.Measure.Flatness.Models;
using ValueType = Talrovel.Enums.ValueType;

namespace Talrovel.Tests;

public class FlatnessTests
{
    // A 2 x 2 grid at 100 mm pitch, calculated as DataEntry's next-page button does.
    private static ResultsModel Calculate(MeasureMethod method, double[,] x, double[,] y, double[,]? d = null, ValueType valueType = ValueType.Level, int split = 2)
    {
        var input = new UserInputModel { MeasureMethod = method, ValueType = valueType };
        input.DirectionInfoX.Split = input.DirectionInfoY.Split = input.DirectionInfoD.Split = split;
        input.DirectionInfoX.Pitch = input.DirectionInfoY.Pitch = 100;
        var calculation = new Calculation(input, out var results);
        results.BaseDataX = x;
        results.BaseDataY = y;
        results.BaseDataD = d;
        // Level readings and displacement readings take different three-point reference paths, and
        // MinimumZone then works on the results they return.
        results = valueType == ValueType.Level
            ? calculation.ThreePointReferences(results)
            : calculation.ThreePointReferencesByDisplacementValue(results);
        return calculation.MinimumZone(results, "", "");
    }

    [Fact]
    public void TiltedPlaneIsFlatAndOneRaisedPointGivesItsHeight()
    {
        // Every line rises steadily: the surface is a tilted plane.
        var plane = Calculate(MeasureMethod.Lattice,
            new double[,] { { 0.01, 0.01 }, { 0.01, 0.01 }, { 0.01, 0.01 } },
            new double[,] { { 0.02, 0.02 }, { 0.02, 0.02 } });
        Assert.Equal(0, plane.MinimumZone.Flatness, 6);
        Assert.Equal(0, plane.ThreePointZero.TallestDifference, 6);

        // The middle row climbs 1 to the centre point and falls back.
        var bump = Calculate(MeasureMethod.Lattice,
            new double[,] { { 0, 0 }, { 0.01, -0.01 }, { 0, 0 } },
            new double[,] { { 0, 0 }, { 0, 0 } });
        // With every other line flat, the 0.01 readings over the 100 mm pitch put the centre point
        // 1 above the three-point reference, and that one point alone sets the flatness.
        Assert.Equal(1, bump.ThreePointZero.DataXY[1, 1], 6);
        Assert.Equal(1, bump.MinimumZone.Flatness, 6);
    }

    [Fact]
    public void AFlatPlateOnALargeGridHasNoFlatness()
    {
        // All 22 x 22 points touch the zone, more than a 21 x 21 grid holds.
        var flat = Calculate(MeasureMethod.Lattice, new double[22, 21], new double[21, 22], split: 21);
        Assert.Equal(0, flat.MinimumZone.Flatness, 6);
    }

    [Fact]
    public void DisplacementReadingsAreHeightsShiftedPerLine()
    {
        // Heights of a plane rising 1 per point along X, each line read from its own zero,
        // with the centre point 2 higher than the plane.
        var bump = Calculate(MeasureMethod.Lattice,
            new double[,] { { 5, 6, 7 }, { 0, 3, 2 }, { 9, 10, 11 } },
            new double[,] { { 4, 4, 4 }, { 1, 1, 1 } }, valueType: ValueType.Displacement);
        // Removing the plane's rise of 0, 1, 2 from the middle row's 0, 3, 2 leaves 0, 2, 0, so
        // the centre stands 2 above the plane.
        Assert.Equal(2, bump.ThreePointZero.DataXY[1, 1], 6);
        Assert.Equal(2, bump.MinimumZone.Flatness, 6);
    }

    [Fact]
    public void ConditionsAreCheckedAgainstTheEditionAndMethod()
    {
        UserInputModel Input(MeasureMethod method, int split, int pitch = 100)
        {
            var input = new UserInputModel { MeasureMethod = method };
            input.DirectionInfoX.Split = input.DirectionInfoY.Split = input.DirectionInfoD.Split = split;
            input.DirectionInfoX.Pitch = input.DirectionInfoY.Pitch = pitch;
            return input;
        }

        // Full accepts a 50-split lattice and Lite refuses one of 4; Diagonal refuses 1 split, the
        // combined method refuses 3 and accepts 4, and a 5 mm pitch is refused.
        Assert.True(Input(MeasureMethod.Lattice, 50).Validate(Edition.Full));
        Assert.False(Input(MeasureMethod.Lattice, 4).Validate(Edition.Lite));
        Assert.False(Input(MeasureMethod.Diagonal, 1).Validate(Edition.Full));
        Assert.False(Input(MeasureMethod.LatticeAndDiagonal, 3).Validate(Edition.Full));
        Assert.True(Input(MeasureMethod.LatticeAndDiagonal, 4).Validate(Edition.Full));
        Assert.False(Input(MeasureMethod.Lattice, 2, pitch: 5).Validate(Edition.Full));

        var template = Input(MeasureMethod.Lattice, 2);
        template.RegisterTemplate = true;
        // With RegisterTemplate set, the name is checked too: a name that is missing, 41
        // characters long or holding a slash fails, while a name with a space passes.
        Assert.False(template.Validate(Edition.Full));
        template.TemplateName = new string('a', 41);
        Assert.False(template.Validate(Edition.Full));
        template.TemplateName = "plate/1";
        Assert.False(template.Validate(Edition.Full));
        template.TemplateName = "plate 1";
        Assert.True(template.Validate(Edition.Full));
    }

    [Fact]
    public void TableMarksTheLargestAndSmallestNumbersOfBothGrids()
    {
        // Results marks the grid, then the diagonals with the bounds the grid left.
        double max = double.NaN, min = double.NaN;
        // The bounds start as NaN and end as the grid's extremes; "---" is skipped, the smallest
        // value gains a leading @ and the largest a leading *.
        var grid = Calculation.MarkMinMax(new[,] { { "1.0", "-2.0" }, { "---", "3.5" } }, ref max, ref min);
        Assert.Equal((3.5, -2.0), (max, min));
        Assert.Equal(new[,] { { "1.0", "@-2.0" }, { "---", "*3.5" } }, grid);

        // Passing the same bounds on carries the grid's extremes into the diagonals: -4.0
        // undercuts -2.0 and becomes the marked minimum, while 3.5 stays the maximum even though
        // it is not in this table.
        var diagonals = Calculation.MarkMinMax(new[,] { { "-4.0", "0.5" } }, ref max, ref min);
        Assert.Equal((3.5, -4.0), (max, min));
        Assert.Equal("@-4.0", diagonals[0, 0]);
    }
}
