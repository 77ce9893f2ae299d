namespace Talrovel.Enums;

/// <summary>
/// 値タイプ。The numbers are the codes of the data files (Level 1, Displacement 2).
/// </summary>
public enum ValueType
{
    None = 0,
    Level = 1,
    Displacement = 2,
    Angular = 3,
    Curvature = 4,
    Invalid = 5,
}
