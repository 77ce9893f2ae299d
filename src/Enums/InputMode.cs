namespace Talrovel.Enums;

/// <summary>
/// 入力モード。The numbers are the codes of the data files (Levelnic 1, Key 2).
/// </summary>
public enum InputMode
{
    None = 0,
    Levelnic = 1,
    Key = 2,
    Invalid = 3,
}
