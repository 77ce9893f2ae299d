/*
 * Wraps a native device library that is loaded at runtime. Load maps a DLL from a given path and
 * binds six exported functions to private delegates, and each public static method forwards to one
 * of them. All state is static and shared by every caller. Load must therefore succeed before any
 * call other than RY2_Find, which returns 0 when nothing is bound.
 */
using Talrovel.Services;
using System.Runtime.InteropServices;
using System.Text;

namespace Talrovel.Resources.Libraries;

public class Rockey2
{
    public const int HID_MODE = -1; // RY2_Open()関数 第１引数指定値  従来のUSBのHIDデバイスアクセス方式
    public const int AUTO_MODE = 0; // RY2_Open()関数 第１引数指定値  （推奨）GUID方式自動判定(WinXPSP2 以降)
    public const int UID = 0;  // 本製品の認証キー

    /// <summary>
    /// Open returns an int and GenUID, Read and Write return a uint, so each result needs a cast to
    /// compare with these members.
    /// </summary>
    public enum ErrorCode : int
    {
        RY2ERR_SUCCESS = 0,                   // 成功（正常終了）
        RY2ERR_NO_SUCH_DEVICE = 1,            // 指定デバイスが見つからない
        RY2ERR_NOT_OPENED_DEVICE = 2,         // オープンしていないデバイス
        RY2ERR_WRONG_UID = 3,                 // UIDが不正（ベンダーID＋プロダクトID＋UID）
        RY2ERR_WRONG_INDEX = 4,               // 指定ブロック番号が不正（０～７）
        RY2ERR_TOO_LONG_SEED = 5,             // 認証キー生成用シード文字列が長すぎる
        RY2ERR_WRITE_PROTECT = 6,             // 指定ブロック番号が０で書き込もうとした場合のエラー
        RY2ERR_OPEN_DEVICE = 7,               // デバイスオープンでエラー（内部エラー）
        RY2ERR_READ_REPORT = 8,               // HIDレポートの読み出しでエラー（通信エラー）
        RY2ERR_WRITE_REPORT = 9,              // HIDレポートの書き込みでエラー（通信エラー）
        RY2ERR_SETUP_DI_GET_DEVICE_INTERFACE_DETAIL = 10, // デバイスオープンでエラー（内部エラー）
        RY2ERR_GET_ATTRIBUTES = 11,           // デバイスオープンでエラー（内部エラー）
        RY2ERR_GET_PREPARSED_DATA = 12,       // デバイスオープンでエラー（内部エラー）
        RY2ERR_GETCAPS = 13,                  // デバイスオープンでエラー（内部エラー）
        RY2ERR_FREE_PREPARSED_DATA = 14,      // デバイスオープンでエラー（内部エラー）
        RY2ERR_FLUSH_QUEUE = 15,              // デバイスオープンでエラー（内部エラー）
        RY2ERR_SETUP_DI_CLASS_DEVS = 16,      // GUID方式のデバイスオープンでエラー（内部エラー）
        RY2ERR_GET_SERIAL = 17,               // シリアル番号の取得に失敗した
        RY2ERR_GET_PRODUCT_STRING = 18,       // プロダクトIDの取得に失敗した
        RY2ERR_TOO_LONG_DEVICE_DETAIL = 19,   // 指定デバイスが見つかった。

        RY2ERR_WRONG_REPORT_LENGTH = 32,      // HIDレポートの長さが不正のエラー（内部エラー）
        RY2ERR_VERIFY = 33,                   // 認証キー生成でエラー（通信エラー）

        RY2ERR_UNKNOWN_ERROR = 0xFFFF,        // 未定義のエラー
    }

    // ライブラリーをDLLロード静的呼び出し方法にしており、IntPtrを使ってDLLロードし各々関数ポインタを得る。
    public static NativeDllLoader.SafeLibraryHandle? ModuleHandle { get; private set; }

    /// <summary>
    /// Each delegate stays null until Load binds it. The wrappers other than RY2_Find use !, so
    /// calling them before that throws NullReferenceException.
    /// </summary>
    private static RY2_Find_Delegate? _RY2_Find;
    private static RY2_Open_Delegate? _RY2_Open;
    private static RY2_Close_Delegate? _RY2_Close;
    private static RY2_GenUID_Delegate? _RY2_GenUID;
    private static RY2_Read_Delegate? _RY2_Read;
    private static RY2_Write_Delegate? _RY2_Write;

    // 該当するAPIロード呼出し
    public static void Load(string dllPath)
    {
        // Any failure, whether the DLL cannot be loaded or an export is not found, surfaces as one
        // generic Exception. ModuleHandle and any delegates bound before the failing export keep
        // their values.
        try
        {
            // LOAD_WITH_ALTERED_SEARCH_PATH makes Windows resolve the DLL's own dependencies from
            // its folder when dllPath is absolute.
            ModuleHandle = NativeDllLoader.LoadLibrarySafe(dllPath, NativeDllLoader.LoadLibraryFlags.LOAD_WITH_ALTERED_SEARCH_PATH);

            _RY2_Find = NativeDllLoader.LoadFunction<RY2_Find_Delegate>(ModuleHandle, "RY2_Find");
            _RY2_Open = NativeDllLoader.LoadFunction<RY2_Open_Delegate>(ModuleHandle, "RY2_Open");
            _RY2_Close = NativeDllLoader.LoadFunction<RY2_Close_Delegate>(ModuleHandle, "RY2_Close");
            _RY2_GenUID = NativeDllLoader.LoadFunction<RY2_GenUID_Delegate>(ModuleHandle, "RY2_GenUID");
            _RY2_Read = NativeDllLoader.LoadFunction<RY2_Read_Delegate>(ModuleHandle, "RY2_Read");
            _RY2_Write = NativeDllLoader.LoadFunction<RY2_Write_Delegate>(ModuleHandle, "RY2_Write");
        }
        catch
        {
            throw new Exception("API load failed.");
        }
    }

    /// <summary>
    /// No UnmanagedFunctionPointer attribute is given, so these delegates use the platform default
    /// calling convention. Each signature must match its native export exactly, or the call can
    /// corrupt the stack.
    /// </summary>
    [return: MarshalAs(UnmanagedType.I4)]
    private delegate int RY2_Find_Delegate();

    public static int RY2_Find()
    {
        // A library that never loaded finds no dongle.
        return _RY2_Find?.Invoke() ?? 0;
    }

    [return: MarshalAs(UnmanagedType.I4)]
    private delegate int RY2_Open_Delegate(
        [MarshalAs(UnmanagedType.I4)] int mode,
        [MarshalAs(UnmanagedType.I4)] int uid,
        [MarshalAs(UnmanagedType.I4)] ref int hid);

    /// <summary>
    /// Passes mode (HID_MODE or AUTO_MODE) and uid through and returns the native status. Because
    /// hid is marshalled by ref, the value the native call writes comes back to the caller.
    /// </summary>
    public static int RY2_Open(
        [MarshalAs(UnmanagedType.I4)] int mode,
        [MarshalAs(UnmanagedType.I4)] int uid,
        [MarshalAs(UnmanagedType.I4)] ref int hid)
    {
        return _RY2_Open!.Invoke(mode, uid, ref hid);
    }

    private delegate void RY2_Close_Delegate([MarshalAs(UnmanagedType.I4)] int handle);

    public static void RY2_Close([MarshalAs(UnmanagedType.I4)] int handle)
    {
        _RY2_Close!(handle);
    }

    /// <summary>
    /// The seed is marshalled as an ANSI string, so characters outside the system code page are
    /// replaced before the native code sees them.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U4)]
    private delegate uint RY2_GenUID_Delegate(
        [MarshalAs(UnmanagedType.I4)] int handle,
        [MarshalAs(UnmanagedType.I4)] ref int uid,
        [MarshalAs(UnmanagedType.LPStr)] string seed,
        [MarshalAs(UnmanagedType.I4)] int isProtect);

    public static uint RY2_GenUID(
        [MarshalAs(UnmanagedType.I4)] int handle,
        [MarshalAs(UnmanagedType.I4)] ref int uid,
        [MarshalAs(UnmanagedType.LPStr)] string seed,
        [MarshalAs(UnmanagedType.I4)] int isProtect)
    {
        return _RY2_GenUID!.Invoke(handle, ref uid, seed, isProtect);
    }

    [return: MarshalAs(UnmanagedType.U4)]
    private delegate uint RY2_Read_Delegate(
    [MarshalAs(UnmanagedType.I4)] int handle,
    [MarshalAs(UnmanagedType.I4)] int block_index,
    [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer512);

    /// <summary>
    /// A StringBuilder marshalled as LPStr gets a native buffer sized by its capacity, and the
    /// native text is copied back into it. The caller must therefore set enough capacity before
    /// calling.
    /// </summary>
    public static uint RY2_Read(
        [MarshalAs(UnmanagedType.I4)] int handle,
        [MarshalAs(UnmanagedType.I4)] int block_index,
        [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer512)
    {
        return _RY2_Read!.Invoke(handle, block_index, buffer512);
    }

    [return: MarshalAs(UnmanagedType.U4)]
    private delegate uint RY2_Write_Delegate(
        [MarshalAs(UnmanagedType.I4)] int handle,
        [MarshalAs(UnmanagedType.I4)] int block_index,
        [MarshalAs(UnmanagedType.LPStr)] string buffer512);

    /// <summary>
    /// Only an ANSI copy of the string goes out; nothing comes back through it, unlike Read's
    /// StringBuilder.
    /// </summary>
    public static uint RY2_Write(
        [MarshalAs(UnmanagedType.I4)] int handle,
        [MarshalAs(UnmanagedType.I4)] int block_index,
        [MarshalAs(UnmanagedType.LPStr)] string buffer512)
    {
        return _RY2_Write!.Invoke(handle, block_index, buffer512);
    }
}
