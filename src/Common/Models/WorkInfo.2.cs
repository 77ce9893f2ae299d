namespace Talrovel.Common.Models
{
    /// <summary>
    /// 作業情報項目
    /// </summary>
    public class WorkInfo
    {
        /// <summary>
        /// 作業名
        /// </summary>
        public string WorkName { get; set; } = "";
        /// <summary>
        /// 作業番号
        /// </summary>
        public string WorkNumber { get; set; } = "";
        /// <summary>
        /// 測定者
        /// </summary>
        public string Measurer { get; set; } = "";
        /// <summary>
        /// 作業説明
        /// </summary>
        public string Description { get; set; } = "";
    }
}
