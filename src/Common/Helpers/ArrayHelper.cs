/*
 * Array conversions shared by the calculations, the saved-data files and the result tables:
 * transposing grids, slicing and padding jagged rows, and building 2D tables from 1D rows.
 */
namespace Talrovel.Common.Helpers;

public static class ArrayHelper
{
    /// <summary>Which way CombineTo2D lays the given arrays out.</summary>
    public enum Direction
    {
        Row,
        Column
    }

    /// <summary>Swaps rows and columns: a [2, 3] grid becomes a [3, 2] grid.</summary>
    public static T[,] Transpose<T>(T[,] source)
    {
        var result = new T[source.GetLength(1), source.GetLength(0)];
        for (int i = 0; i < source.GetLength(0); i++)
        {
            for (int j = 0; j < source.GetLength(1); j++)
            {
                result[j, i] = source[i, j];
            }
        }
        return result;
    }

    /// <summary>Rows first to last of a jagged array, both ends included.</summary>
    public static T[][] SliceJaggedArray<T>(T[][] source, int first, int last)
    {
        return source[first..(last + 1)];
    }

    /// <summary>Smallest and largest values of a grid; NaN cells are skipped.</summary>
    public static (double min, double max) GetMinMax(double[,] values)
    {
        return values.Cast<double>().Where(v => !double.IsNaN(v)).ToArray().GetMinMax();
    }

    /// <summary>Smallest and largest values of an array.</summary>
    public static (T min, T max) GetMinMax<T>(this T[] values) where T : IComparable<T>
    {
        return (values.Min()!, values.Max()!);
    }

    /// <summary>Each row keeps only its numbers: the NaN cells that pad a grid are dropped.</summary>
    public static double[][] Convert2DToJaggedSkipNaN(double[,] source)
    {
        var result = new double[source.GetLength(0)][];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = Enumerable.Range(0, source.GetLength(1))
                .Select(j => source[i, j])
                .Where(v => !double.IsNaN(v))
                .ToArray();
        }
        return result;
    }

    /// <summary>Puts jagged rows in a grid as wide as the longest row; the cells past a shorter row are NaN.</summary>
    public static double[,] ConvertJaggedTo2DWithNaN(double[][] source)
    {
        int columns = source.Length == 0 ? 0 : source.Max(row => row.Length);
        var result = new double[source.Length, columns];
        for (int i = 0; i < source.Length; i++)
        {
            for (int j = 0; j < columns; j++)
            {
                result[i, j] = j < source[i].Length ? source[i][j] : double.NaN;
            }
        }
        return result;
    }

    /// <summary>Repeats the array on each of rowCount rows.</summary>
    public static T[,] ExpandTo2D<T>(T[] source, int rowCount)
    {
        return CombineTo2D(Direction.Row, Enumerable.Repeat(source, rowCount).ToArray());
    }

    /// <summary>Lays each array along one row (or one column); the grid is as long as the longest array.</summary>
    public static T[,] CombineTo2D<T>(Direction direction, params T[][] arrays)
    {
        int length = arrays.Length == 0 ? 0 : arrays.Max(a => a.Length);
        var result = direction == Direction.Row ? new T[arrays.Length, length] : new T[length, arrays.Length];
        for (int i = 0; i < arrays.Length; i++)
        {
            for (int j = 0; j < arrays[i].Length; j++)
            {
                if (direction == Direction.Row) result[i, j] = arrays[i][j];
                else result[j, i] = arrays[i][j];
            }
        }
        return result;
    }
}
