using Talrovel.Common.Helpers;
using Talrovel.Enums;
using System;
using System.IO.Ports;
using System.Text.Json.Serialization;
using System.Windows;

namespace Talrovel.Common.Models
{
    /// <summary>
    /// 設定情報項目
    /// </summary>
    public class ConfigInfo
    {
        /// <summary>
        /// JSON保存用
        /// ConfigInfoのキー名
        /// </summary>
        public static readonly string AppPropsKey = "ConfigInfo";

        /// <summary>
        /// アプリケーション情報の項目
        /// </summary>
        public CiApp App { get; set; }
        /// <summary>
        /// AppPropsKey is static, so it is not serialised; it names the section key in the stored
        /// settings.
        /// </summary>
        public class CiApp
        {
            /// <summary>
            /// JSON保存用
            /// CiAppのキー名
            /// </summary>
            public static readonly string AppPropsKey = "CiApp";
            /// <summary>
            /// バージョン
            /// </summary>
            public string Version { get; set; } = "";
        }
        /// <summary>
        /// レベルニック設定の項目
        /// </summary>
        public CiLevelnic Levelnic { get; set; }
        public class CiLevelnic
        {
            /// <summary>
            /// JSON保存用
            /// CiLevelnicのキー名
            /// </summary>
            public static readonly string AppPropsKey = "CiLevelnic";
            /// <summary>
            /// レベルニック機種
            /// </summary>
            public string YourLevelnic { get; set; }
            /// <summary>
            /// 指定するCOMポート
            /// </summary>
            public string? ComPort { get; set; }
            /// <summary>
            /// ボーレート
            /// </summary>
            public int BaudRate { get; set; }
            /// <summary>
            /// 接続方法
            /// </summary>
            public byte ConnectionMethod { get; set; }
            /// <summary>
            /// レベル取得タイミング
            /// </summary>
            public byte AcquisitionTiming { get; set; }
        }

        /// <summary>
        /// システム設定の項目
        /// </summary>
        public CiSystem System { get; set; }
        public class CiSystem
        {
            /// <summary>
            /// JSON保存用
            /// CiSystemのキー名
            /// </summary>
            public static readonly string AppPropsKey = "CiSystem";
            /// <summary>
            /// 文字の大きさ
            /// </summary>
            public byte FontSize { get; set; }
            /// <summary>
            /// ダークモードにするか
            /// </summary>
            public bool DarkMode { get; set; }
            /// <summary>
            /// 起動画面
            /// </summary>
            public string? StartPage { get; set; }
            /// <summary>
            /// 入力時ビープ音を有効にするか
            /// </summary>
            public bool BeepError { get; set; }
            /// <summary>
            /// 取得音を有効にするか
            /// </summary>
            public bool BeepAcquire { get; set; }
            /// <summary>
            /// 小数点種類
            /// </summary>
            public string DeciamlSeparator { get; set; }
            /// <summary>
            /// メニューバーを有効にするか
            /// </summary>
            public bool MenuBar { get; set; }
            /// <summary>
            /// スタート案内を開くか
            /// </summary>
            public bool StartGuidance { get; set; }
        }
        /// <summary>
        /// 真直度グラフの色設定の項目
        /// </summary>
        public CiStraightnessGraph StraightnessGraph { get; set; }
        public class CiStraightnessGraph
        {
            /// <summary>
            /// JSON保存用
            /// CiStraightnessGraphのキー名
            /// </summary>
            public static readonly string AppPropsKey = "CiStraightnessGraph";
            /// <summary>
            /// 0軸
            /// </summary>
            public string SideZero { get; set; }
            /// <summary>
            /// 真直度
            /// </summary>
            public string Straightness { get; set; }
            /// <summary>
            /// 基準線
            /// </summary>
            public string ReferenceLine { get; set; }
            /// <summary>
            /// グリッド
            /// </summary>
            public string GridLine { get; set; }
            /// <summary>
            /// 背景
            /// </summary>
            public string Background { get; set; }
        }
        /// <summary>
        /// 平面度グラフの色設定の項目
        /// </summary>
        public CiFlatnessGraph FlatnessGraph { get; set; }
        public class CiFlatnessGraph
        {
            /// <summary>
            /// JSON保存用
            /// CiFlatnessGraphのキー名
            /// </summary>
            public static readonly string AppPropsKey = "CiFlatnessGraph";
            /// <summary>
            /// 凸
            /// </summary>
            public string DisplacementPlus { get; set; }
            /// <summary>
            /// 凹
            /// </summary>
            public string DisplacementMinus { get; set; }
            /// <summary>
            /// 計測線
            /// </summary>
            public string MeasuredLine { get; set; }
            /// <summary>
            /// 基準線
            /// </summary>
            public string ReferenceLine { get; set; }
            /// <summary>
            /// 基準平面
            /// </summary>
            public string ReferencePlane { get; set; }
            /// <summary>
            /// 背景
            /// </summary>
            public string Background { get; set; }
        }
    }
}
