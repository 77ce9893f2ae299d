namespace Talrovel.Enums;

/// <summary>
/// メッセージボックスのアイコン
/// </summary>
public enum CustomMessageBoxIcon
{
    None,
    Info,
    Question,
    Warning,
    Error,
}

/// <summary>
/// メッセージボックスのボタン構成
/// </summary>
public enum CustomMessageBoxButton
{
    OK,
    OKCancel,
    YesNo,
    YesNoCancel,
}

/// <summary>
/// メッセージボックスの結果。None until a button is pressed.
/// </summary>
public enum CustomMessageBoxResult
{
    None,
    OK,
    Cancel,
    Yes,
    No,
}
