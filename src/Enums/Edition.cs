namespace Talrovel.Enums;

/// <summary>
/// 製品エディション。Trial is the state with no licence read from the dongle.
/// </summary>
public enum Edition
{
    Trial,
    Demo,
    Lite,
    Full,
    Free_License,
}
