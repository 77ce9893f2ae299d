namespace Talrovel.Enums;

/// <summary>
/// 測定軸
/// </summary>
public enum Axis
{
    None,
    X,
    Y,
    Z,
    AxisX,
}
