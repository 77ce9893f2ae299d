/*
 * Holds the flatness results for each reference method, plus optional base grids for the X, Y and
 * diagonal directions. The diagonal and minimum-zone methods each have two independent instances,
 * the second under the _CenterZero name. Every method object inherits the shared Results base of
 * center values, grids, string grids and an IntegerDigitCount. Each subclass adds a single scalar.
 * The three BaseData arrays start null.
 */
namespace Talrovel.Measure.Flatness.Models
{
    public class ResultsModel
    {
        public ThreePointZeroData ThreePointZero { get; set; } = new ThreePointZeroData();
        public EqualDiagonalData EqualDiagonal { get; set; } = new EqualDiagonalData();
        /// <summary>
        /// Same type as EqualDiagonal but a separate instance, so the two result sets never share
        /// grids.
        /// </summary>
        public EqualDiagonalData EqualDiagonal_CenterZero { get; set; } = new EqualDiagonalData();
        public MinimumZoneData MinimumZone { get; set; } = new MinimumZoneData();
        public MinimumZoneData MinimumZone_CenterZero { get; set; } = new MinimumZoneData();
        public double[,]? BaseDataX { get; set; }
        public double[,]? BaseDataY { get; set; }
        public double[,]? BaseDataD { get; set; }

        /// <summary>
        /// Abstract, so only the three method-specific subclasses below can be created.
        /// </summary>
        public abstract class Results
        {
            public double? CenterX { get; set; }
            public string? CenterX_String { get; set; }
            public double? CenterY { get; set; }
            public string? CenterY_String { get; set; }
            public double? CenterD { get; set; }
            public string? CenterD_String { get; set; }
            /// <summary>
            /// These grids default to a 1-by-0 array rather than null, so a reader gets an empty
            /// grid with zero columns until results are assigned.
            /// </summary>
            public double[,] DataXY { get; set; } = new double[1, 0];
            public string[,] DataXY_String { get; set; } = new string[1, 0];
            public double[,] DataD { get; set; } = new double[1, 0];
            public string[,] DataD_String { get; set; } = new string[1, 0];
            public int IntegerDigitCount { get; set; }
        }

        public class ThreePointZeroData : Results
        {
            public double TallestDifference { get; set; }
        }

        public class EqualDiagonalData : Results
        {
            public double TallestDifference { get; set; }
        }

        public class MinimumZoneData : Results
        {
            public double Flatness { get; set; }
        }
    }
}
