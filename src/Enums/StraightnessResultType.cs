namespace Talrovel.Enums;

/// <summary>
/// 真直度の結果種別。The numbers are the codes of the data files (OneAxis 1, TwoAxis 2).
/// </summary>
public enum StraightnessResultType
{
    OneAxis = 1,
    TwoAxis = 2,
}
