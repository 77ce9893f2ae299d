/*
 * Groups the application's settings into one object, with a nested class for each area: program,
 * Levelnic connection, system display and sound, straightness graph colours, flatness graph
 * colours and pitch/roll defaults. Each nested class, and the outer class too, carries a static
 * AppPropsKey string equal to its class name, giving that settings block a fixed lookup name. The
 * classes only hold values. Colours are kept as nullable strings, and nothing here checks them.
 */
namespace Talrovel.Common.Models;

/// <summary>
/// 基本設定の情報を格納するクラス
/// </summary>
public class ConfigInfo
{
    /// <summary>
    /// Being static, this key belongs to the type and is not part of any instance's settings data.
    /// </summary>
    public static readonly string AppPropsKey = "ConfigInfo";

    /// <summary>
    /// プログラム設定値
    /// </summary>
    public class CiApp
    {
        /// <summary>
        /// Defaults to an empty string, unlike the other text settings, which start as null.
        /// </summary>
        public string Version { get; set; } = "";

        public static readonly string AppPropsKey = "CiApp";
    }

    /// <summary>
    /// Levelnic の接続設定値
    /// </summary>
    public class CiLevelnic
    {
        /// <summary>
        /// 接続する Levelnic
        /// </summary>
        public string? YourLevelnic { get; set; }
        /// <summary>
        /// シリアルポート名
        /// </summary>
        public string? ComPort { get; set; }
        /// <summary>
        /// ボーレート
        /// </summary>
        public int BaudRate { get; set; }
        /// <summary>
        /// 接続方式(0:ボタン 1:コマンド)
        /// </summary>
        public byte ConnectionMethod { get; set; }
        /// <summary>
        /// 種子方式(0:ボタン 1:コマンド)
        /// </summary>
        public byte AcquisitionTiming { get; set; }

        /// <summary>
        /// Key strings are plain literals, so renaming a class does not change its key.
        /// </summary>
        public static readonly string AppPropsKey = "CiLevelnic";
    }

    /// <summary>
    /// システム設定値
    /// </summary>
    public class CiSystem
    {
        /// <summary>
        /// フォントサイズ
        /// </summary>
        public byte FontSize { get; set; }
        /// <summary>
        /// ダークモード設定
        /// </summary>
        public bool DarkMode { get; set; }
        /// <summary>
        /// メニューバーFile 設定
        /// </summary>
        public string? StartPage { get; set; }
        /// <summary>
        /// ビープ音(エラー)設定
        /// </summary>
        public bool BeepError { get; set; }
        /// <summary>
        /// ビープ音(取込)設定
        /// </summary>
        public bool BeepAcquire { get; set; }
        /// <summary>
        /// メニューバー表示設定
        /// </summary>
        public bool MenuBar { get; set; }
        /// <summary>
        /// 起動時ガイドンス設定
        /// </summary>
        public bool StartGuidance { get; set; }

        public static readonly string AppPropsKey = "CiSystem";
    }

    /// <summary>
    /// 直線度計測グラフ色設定値
    /// </summary>
    public class CiStraightnessGraph
    {
        /// <summary>
        /// デフォルトの左右0線色
        /// </summary>
        public string? SideZero { get; set; }
        /// <summary>
        ///デフォルトの測定点群のライン
        /// </summary>
        public string? Straightness { get; set; }
        /// <summary>
        ///デフォルトの基準線
        /// </summary>
        public string? ReferenceLine { get; set; }
        /// <summary>
        ///デフォルトのグリッド線  
        /// </summary>
        public string? GridLine { get; set; }
        /// <summary>
        ///デフォルトのバッググラウンド
        /// </summary>
        public string? Background { get; set; }

        public static readonly string AppPropsKey = "CiStraightnessGraph";
    }

    /// <summary>
    /// 平面度計測グラフ色設定値
    /// </summary>
    public class CiFlatnessGraph
    {
        /// <summary>
        /// デフォルトのプラス変位色
        /// </summary>
        public string? DisplacementPlus { get; set; }
        /// <summary>
        /// デフォルトのマイナス変位色
        /// </summary>
        public string? DisplacementMinus { get; set; }
        /// <summary>
        /// デフォルトの測定線色
        /// </summary>
        public string? MeasuredLine { get; set; }
        /// <summary>
        /// デフォルトの基準線色
        /// </summary>
        public string? ReferenceLine { get; set; }
        /// <summary>
        /// デフォルトの基準平面色
        /// </summary>
        public string? ReferencePlane { get; set; }
        /// <summary>
        /// デフォルトのバッググラウンド色
        /// </summary>
        public string? Background { get; set; }

        public static readonly string AppPropsKey = "CiFlatnessGraph";
    }

    /// <summary>
    /// ピッチ・ロール計測デフォルト値設定値
    /// </summary>
    public class CiPitchRoll
    {
        /// <summary>
        /// 測定部コントローラの形状
        /// </summary>
        public int MachineShape { get; set; }

        public static readonly string AppPropsKey = "CiPitchRoll";

    }

    /// <summary>
    /// All six sections are initialised with default!, so each starts as null despite its
    /// non-nullable type and must be assigned before its members are read.
    /// </summary>
    public CiApp App { get; set; } = default!;
    public CiLevelnic Levelnic { get; set; } = default!;
    /// <summary>
    /// Inside ConfigInfo the simple names System and App resolve to these properties, not to the
    /// System namespace or an App type. Code added here must therefore use global::System to reach
    /// the namespace.
    /// </summary>
    public CiSystem System { get; set; } = default!;
    public CiStraightnessGraph StraightnessGraph { get; set; } = default!;
    public CiFlatnessGraph FlatnessGraph { get; set; } = default!;
    public CiPitchRoll PitchRoll { get; set; } = default!;
}
