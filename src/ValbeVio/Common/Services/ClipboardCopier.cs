/*
 * Builds comma-separated text from two-dimensional double arrays, puts it on the clipboard and
 * returns the same text. Each public Set method takes arrays by their position in the constructor
 * arguments and labels them with localized resource strings. It passes each array to
 * ConvertDoubleArrayToString, and only the first block gets the column header row. The offset and
 * format properties shape the headers and must be set before a Set call. SetResultsData_St leaves
 * CustomRowHeader holding its last label, so later calls on the same instance use that text for
 * every row.
 */
using System.Text;
using System.Windows;

namespace ValbeVio.Common.Services;

/// <summary>
/// 配列のデータをコピーするクラス
/// </summary>
internal class ClipboardCopier(params double[][,] arrays)
{
    /// <summary>
    /// Arrays are read by index, so the order of the constructor arguments decides which block each
    /// Set method labels horizontal, vertical, diagonal and so on.
    /// </summary>
    private readonly double[][,] _arrays = arrays;

    /// <summary>
    /// Added to the zero-based loop index in headers; with offset 1 and format "D2" the first row
    /// label reads [01].
    /// </summary>
    public int RowNumberOffset { get; set; } = 0;
    public int ColumnNumberOffset { get; set; } = 0;
    public string RowHeaderFormat { get; set; } = "D2";
    /// <summary>
    /// When not empty, this text replaces the bracketed index label on every row of every block
    /// written afterwards.
    /// </summary>
    public string CustomRowHeader { get; set; } = "";
    public string ColumnHeaderFormat { get; set; } = "D2";

    // 全分析データコピーボタン(垂直)
    public string SetResultsData_Fl(int decimalPlaces, bool appendDiagonal)
    {
        StringBuilder sb = new();
        // Only this first block writes the column header row; later blocks pass false so they sit
        // under the same header.
        sb.Append(ConvertDoubleArrayToString(_arrays[0], decimalPlaces, App.GetResource("LR_Fig_Vertical"), true));
        if (appendDiagonal)
        {
            sb.Append(ConvertDoubleArrayToString(_arrays[1], decimalPlaces, App.GetResource("LR_Fig_Diagonal"), false));
        }

        string ret = sb.ToString();
        // Dispatcher.Invoke runs the clipboard write on the UI thread, which WPF's Clipboard
        // needs, and blocks until it finishes.
        Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(ret));
        return ret;
    }

    // 生データコピーボタン（フラットネス）
    public string SetOriginalsData_Fl(bool appendDiagonal)
    {
        StringBuilder sb = new();
        // Passing -1 leaves the format string empty, so values use the default double formatting.
        sb.Append(ConvertDoubleArrayToString(_arrays[0], -1, App.GetResource("LR_Fig_Horizontal"), true));
        sb.Append(ConvertDoubleArrayToString(_arrays[1], -1, App.GetResource("LR_Fig_Vertical"), false));
        if (appendDiagonal && _arrays[2] != null)
        {
            sb.Append(ConvertDoubleArrayToString(_arrays[2], -1, App.GetResource("LR_Fig_Diagonal"), false));
        }

        string ret = sb.ToString();
        Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(ret));
        return ret;
    }

    // 分析結果
    public string SetResultsData_St()
    {
        StringBuilder sb = new();
        // The label is set before each block because ConvertDoubleArrayToString reads the
        // property, not a parameter, and every row of that block gets the same text.
        CustomRowHeader = $"{App.GetResource("LR_St_CumulativeHeight")} [um]";
        sb.Append(ConvertDoubleArrayToString(_arrays[0], -1, "", true));
        CustomRowHeader = $"{App.GetResource("LR_St_StartEndZero")} [um]";
        sb.Append(ConvertDoubleArrayToString(_arrays[1], -1, "", false));
        CustomRowHeader = $"{App.GetResource("LR_St_MinZoneMethod")} [um]";
        sb.Append(ConvertDoubleArrayToString(_arrays[2], -1, "", false));

        string ret = sb.ToString();
        Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(ret));
        return ret;
    }

    // 生データコピーボタン（直線度）
    public string SetOriginalsData_St()
    {
        StringBuilder sb = new();
        sb.Append(ConvertDoubleArrayToString(_arrays[0], -1, $"{App.GetResource("LR_Meas_MeasuredValue")} [mm/M]", true));

        string ret = sb.ToString();
        Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(ret));
        return ret;
    }

    private string ConvertDoubleArrayToString(
        double[,] array, int decimalPlaces = -1, string rowHeader = "", bool appendColumn = true)
    {
        string formatStr = "";
        int rowCount = array.GetLength(0);
        int colCount = array.GetLength(1);
        StringBuilder sb = new();

        // For example, 3 gives "F3", so 1.23456 prints as 1.235; a negative count keeps the empty
        // format.
        if (decimalPlaces >= 0) { formatStr = "F" + decimalPlaces.ToString(); }

        if (appendColumn) // 列ヘッダ
        {
            // The leading comma leaves the top-left cell empty above the row header column.
            sb.Append(',');
            for (int j = 0; j < colCount; j++) // 列ラベル
            {
                sb.Append($"[{(j + ColumnNumberOffset).ToString(ColumnHeaderFormat)}]");
                if (j < colCount - 1) { sb.Append(','); }
            }
            sb.AppendLine("");
        }

        for (int i = 0; i < rowCount; i++)
        {
            if (CustomRowHeader == "")
            {
                // For example, rowHeader "V", i = 0, offset 0 and format "D2" give "V[00],".
                sb.Append($"{rowHeader}[{(i + RowNumberOffset).ToString(RowHeaderFormat)}],"); // 行ヘッダ
            }
            else
            {
                sb.Append($"{CustomRowHeader},");
            }

            for (int j = 0; j < colCount; j++) // データ
            {
                sb.Append(array[i, j].ToString(formatStr));
                if (j < colCount - 1) { sb.Append(','); }
            }

            // Each row ends with a line break, and the next block's rows follow directly with no
            // blank line.
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
