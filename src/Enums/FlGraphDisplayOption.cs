/*
 * Three named reference choices for displaying the flatness graph.
 */
namespace Talrovel.Enums;

/// <summary>
/// 平面度グラフの表示基準
/// </summary>
public enum FlGraphDisplayOption
{
    MinimumZone,
    CornerZeroReference,
    EqualDiagonal,
}
