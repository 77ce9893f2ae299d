namespace Talrovel.Common.Models;

/// <summary>
/// 作業情報を保持するクラス
/// </summary>
public class WorkInfo
{
    /// <summary>
    /// 作業名
    /// </summary>
    public string WorkName { get; set; } = "";

    /// <summary>
    /// 作業指示書番号
    /// </summary>
    public string WorkNumber { get; set; } = "";

    /// <summary>
    /// 測定者
    /// </summary>
    public string Measurer { get; set; } = "";

    /// <summary>
    /// 説明
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// 作業日付
    /// </summary>
    public string MeasureDate { get; set; } = "";
}
