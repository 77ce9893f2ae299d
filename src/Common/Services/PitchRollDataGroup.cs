using System;
using System.Text.Json.Serialization;
using Talrovel.Common.Models;

namespace Talrovel.Common.Services;

/// <summary>
/// ピッチ・ロール計測を管理するクラス
/// </summary>
public class PitchRollDataGroup
{
    /// <summary>
    /// ファイルタイプ（デシリアライズで上書きされるため初期値空文字）
    /// </summary>
    public string JsonFileType { get; set; } = string.Empty;

    /// <summary>
    /// ソフトウェアバージョン（デシリアライズで上書きされるため初期値空文字）
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// データファイルバージョン（デシリアライズで上書きされるため初期値は無効値）
    /// </summary>
    public int ManagerVersion { get; set; } = -1;

    /// <summary>
    /// 作成日（デシリアライズで上書きされるため初期値空文字）
    /// </summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>
    /// ユーザー入力情報
    /// </summary>
    public required Talrovel.Measure.PitchRoll.Models.UserInputModel UserInput { get; set; }
}

/// <summary>
/// UserInputModelからJsonSerializerオプションに対応した独自構造体
/// JsonSerializerでシリアライズ・デシリアライズできない型を置き換えている
/// </summary>
public class PitchRollDataGroupForJson
{
    /// <summary>
    /// ファイルタイプ（デシリアライズで上書きされるため初期値空文字）
    /// </summary>
    public string JsonFileType { get; set; } = string.Empty;

    /// <summary>
    /// ソフトウェアバージョン（デシリアライズで上書きされるため初期値空文字）
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// データファイルバージョン（デシリアライズで上書きされるため初期値は無効値）
    /// </summary>
    public int ManagerVersion { get; set; } = -1;

    /// <summary>
    /// 作成日（デシリアライズで上書きされるため初期値空文字）
    /// </summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>
    /// ユーザー入力情報
    /// </summary>
    public required UserInputModelForJson UserInput { get; set; }
}

/// <summary>
/// UserInputModelを置き換えるJSONシリアライズ用モデル
/// </summary>
public class UserInputModelForJson
{
    /// <summary>
    /// 入力モード（パルスまたは度）
    /// </summary>
    public Enums.InputMode InputMode { get; set; }
    /// <summary>
    /// 値タイプ（姿勢誤差または傾斜）
    /// </summary>
    public Enums.ValueType ValueType { get; set; }
    /// <summary>
    /// 測定軸（X軸またはY軸）
    /// </summary>
    public Enums.Axis MeasureAxis { get; set; }
    /// <summary>
    /// 測定対象（工作機械の構造）
    /// </summary>
    public Enums.MachineToolStructure MeasureTarget { get; set; }
    /// <summary>
    /// 送りピッチ（デシリアライズで上書きされるため初期値は無効値）
    /// </summary>
    public int FeedPitch { get; set; } = -1;
    /// <summary>
    /// 分割数（デシリアライズで上書きされるため初期値は無効値）
    /// </summary>
    public int Split { get; set; } = -1;
    /// <summary>
    /// ピッチ方向の測定距離（mm単位、デシリアライズで上書きされるため初期値は無効値）
    /// </summary>
    public int PitchLegnth { get; set; } = -1;
    /// <summary>
    /// ロール方向の測定距離（mm単位、デシリアライズで上書きされるため初期値は無効値）
    /// </summary>
    public int RollLength { get; set; } = -1;
    /// <summary>
    /// 測定値（姿勢誤差または傾斜の値）
    /// </summary>
    public double[][] MeasuredData { get; set; } = Array.Empty<double[]>();
    /// <summary>
    /// 作業情報（デシリアライズで上書きされるため初期値は無効値）
    /// </summary>
    public WorkInfo WorkInfo { get; set; } = new();
}
