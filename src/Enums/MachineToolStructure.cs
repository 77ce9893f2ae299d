namespace Talrovel.Enums;

/// <summary>
/// 測定対象の工作機械構造
/// </summary>
public enum MachineToolStructure
{
    None,
    Column,
    Bed,
    Ram,
}
