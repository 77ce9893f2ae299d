namespace Talrovel.Measure.Flatness.Models;

/// <summary>
/// 平面度の測定方法。The numbers are the method codes of the data files ("1" to "4").
/// </summary>
public enum MeasureMethod
{
    Lattice = 1,
    Diagonal = 2,
    LatticeAndDiagonal = 3,
    ThreePointing = 4,
}
