/*
 * Turns one or more two-dimensional double tables into comma-separated text, puts it on the
 * clipboard and shows a confirmation popup. Each Set method takes tables from the constructor's
 * array by position, so callers must pass them in the order that method expects. Only the first
 * table a method writes gets a column-number header row, so the rows of later tables sit under the
 * same columns. Row labels come from the offset and format properties, CustomRowHeader or an
 * explicit list. The text is also returned to the caller.
 */
using Talrovel.Common.Views;
using System.Text;
using System.Windows;

namespace Talrovel.Common.Services;

class ClipboardCopier
{
    /// <summary>
    /// Added to the zero-based row index for labels: 1 with format D2 turns the first row into
    /// [01].
    /// </summary>
    public int RowNumberOffset { get; set; }
    public int ColumnNumberOffset { get; set; }
    /// <summary>
    /// D2 pads row numbers to two digits, so 7 becomes 07 and 123 stays 123.
    /// </summary>
    public string RowHeaderFormat { get; set; } = "D2";
    /// <summary>
    /// When not empty, replaces the label and bracketed number on every row written by the
    /// single-label conversion; the list-based conversion ignores it.
    /// </summary>
    public string CustomRowHeader { get; set; } = "";
    public string ColumnHeaderFormat { get; set; } = "D2";

    /// <summary>
    /// Indexed by position; each Set method reads fixed indexes, so passing too few tables throws
    /// IndexOutOfRangeException.
    /// </summary>
    private readonly double[][,] _arrays;

    public ClipboardCopier(params double[][,] arrays)
    {
        _arrays = arrays;
    }

    /// <summary>
    /// クリップボードに平たん度測定結果をコピー
    /// </summary>
    /// <returns></returns>
    public string SetResultsData_Fl(int decimalPlaces, bool appendDiagonal)
    {
        StringBuilder builder = new();

        // 縦
        builder.Append(ConvertDoubleArrayToString(_arrays[0], decimalPlaces, App.GetResource("LR_Fig_Vertical")));

        // 斜め
        if (appendDiagonal)
        {
            // Written without a second header row, so diagonal rows continue under the vertical
            // table's column numbers.
            builder.Append(ConvertDoubleArrayToString(_arrays[1], decimalPlaces, App.GetResource("LR_Fig_Diagonal"), false));
        }

        //クリップボードに貼り付け
        string ret = builder.ToString();
        // WPF clipboard and window calls need the UI thread, and Invoke blocks until both finish,
        // so the text is already on the clipboard when this returns.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Clipboard.SetText(ret);
            MessagePopup.Show(App.GetResource("LR_Msg_Copied"), 200, 2000, 300);
        }
        );
        return ret;
    }

    /// <summary>
    /// クリップボードに測定結果をコピー
    /// </summary>
    /// <returns></returns>
    public string SetOriginalsData_Fl(bool appendDiagonal)
    {
        StringBuilder builder = new();

        // A value of -1 for decimal places leaves the format empty, so raw readings print in
        // .NET's shortest round-trip form.
        builder.Append(ConvertDoubleArrayToString(_arrays[0], -1, App.GetResource("LR_Fig_Horizontal")));
        builder.Append(ConvertDoubleArrayToString(_arrays[1], -1, App.GetResource("LR_Fig_Vertical"), false));
        // Diagonal output needs both the flag and a non-null third table.
        if (appendDiagonal && _arrays[2] != null)
        {
            builder.Append(ConvertDoubleArrayToString(_arrays[2], -1, App.GetResource("LR_Fig_Diagonal"), false));
        }

        //クリップボードに貼り付け
        string ret = builder.ToString();
        Application.Current.Dispatcher.Invoke(() =>
        {
            Clipboard.SetText(ret);
            MessagePopup.Show(App.GetResource("LR_Msg_Copied"), 200, 2000, 300);
        }
        );
        return ret;
    }

    /// <summary>
    /// クリップボードにステー測定結果をコピー
    /// </summary>
    /// <returns></returns>
    public string SetResultsData_St()
    {
        StringBuilder builder = new();

        //埋め込みY値
        CustomRowHeader = App.GetResource("LR_St_CumulativeHeight") + " [um]";
        // Each table gets one label on all of its rows; CustomRowHeader keeps the last label after
        // this returns, which affects later single-label conversions on this instance.
        builder.Append(ConvertDoubleArrayToString(_arrays[0], -1, ""));
        CustomRowHeader = App.GetResource("LR_St_StartEndZero") + " [um]";
        builder.Append(ConvertDoubleArrayToString(_arrays[1], -1, "", false));
        CustomRowHeader = App.GetResource("LR_St_MinZoneMethod") + " [um]";
        builder.Append(ConvertDoubleArrayToString(_arrays[2], -1, "", false));

        //クリップボードに貼り付け
        string ret = builder.ToString();
        Application.Current.Dispatcher.Invoke(() =>
        {
            Clipboard.SetText(ret);
            MessagePopup.Show(App.GetResource("LR_Msg_Copied"), 200, 2000, 300);
        }
        );
        return ret;
    }

    /// <summary>
    /// クリップボードに測定結果をコピー
    /// </summary>
    /// <returns></returns>
    public string SetOriginalsData_St(bool twoAxis = false)
    {
        StringBuilder builder = new();
        if (twoAxis)
        {
            // Uses the list overload: row 0 is labelled X, row 1 is labelled Y, and any further
            // row falls back to the empty prefix plus its number, such as [02] with offset 0.
            builder.Append(ConvertDoubleArrayToString(_arrays[0], -1, [App.GetResource("LR_Meas_MeasuredValue") + " X [mm/M]", App.GetResource("LR_Meas_MeasuredValue") + " Y [mm/M]"], ""));
        }
        else
        {
            builder.Append(ConvertDoubleArrayToString(_arrays[0], -1, App.GetResource("LR_Meas_MeasuredValue") + " [mm/M]"));
        }

        //クリップボードに貼り付け
        string ret = builder.ToString();
        Application.Current.Dispatcher.Invoke(() =>
        {
            Clipboard.SetText(ret);
            MessagePopup.Show(App.GetResource("LR_Msg_Copied"), 200, 2000, 300);
        }
        );
        return ret;
    }

    /// <summary>
    /// クリップボードにピッチ・ロール測定結果をコピー
    /// </summary>
    /// <returns></returns>
    public string SetResultsData_Pr(IList<string> rowHeaders)
    {
        string ret = ConvertDoubleArrayToString(_arrays[0], 2, rowHeaders);
        Application.Current.Dispatcher.Invoke(() =>
        {
            Clipboard.SetText(ret);
            MessagePopup.Show(App.GetResource("LR_Msg_Copied"), 200, 2000, 300);
        }
        );
        return ret;
    }

    /// <summary>
    /// データ文字列に変換
    /// </summary>
    /// <param name="array"></param>
    /// <param name="decimalPlaces"></param>
    /// <param name="rowHeader"></param>
    /// <param name="appendColumn"></param>
    /// <returns></returns>
    private string ConvertDoubleArrayToString(double[,] array, int decimalPlaces = -1, string rowHeader = "", bool appendColumn = true)
    {
        string format = "";
        // For example, 3 gives F3, which prints 1.23456 as 1.235.
        if (decimalPlaces >= 0)
        {
            format = "F" + decimalPlaces.ToString();
        }
        int rows = array.GetLength(0); // 行数
        int cols = array.GetLength(1); // 列数

        StringBuilder sb = new StringBuilder();

        // ヘッダー (列番号を追加)
        if (appendColumn)
        {
            // The empty first cell sits above the row labels, so the column numbers line up with
            // the values.
            sb.Append(','); // 先頭のカンマ（行番号部分）
            for (int c = 0; c < cols; c++)
            {
                sb.Append($"[{(c + ColumnNumberOffset).ToString(ColumnHeaderFormat)}]");
                if (c < cols - 1) sb.Append(','); // 最後の列以外はカンマ
            }
            sb.AppendLine(); // 改行
        }

        // 各行のデータを処理
        for (int r = 0; r < rows; r++)
        {
            if (CustomRowHeader == "")
            {
                sb.Append($"{rowHeader}[{(r + RowNumberOffset).ToString(RowHeaderFormat)}],"); // 行のヘッダー
            }
            else
            {
                sb.Append($"{CustomRowHeader},"); // 行のヘッダー
            }

            for (int c = 0; c < cols; c++)
            {
                sb.Append(array[r, c].ToString(format)); // 値
                if (c < cols - 1) sb.Append(','); // 最後の列以外はカンマ
            }

            // AppendLine ends each row with Environment.NewLine.
            sb.AppendLine(); // 1行の終わりに改行
        }

        return sb.ToString();
    }

    /// <summary>
    /// Same layout as the single-label version, but labels come per row from rowHeaders; rows past
    /// the end of the list, or all rows when it is null, get defaultRowHeader plus the bracketed
    /// row number.
    /// </summary>
    private string ConvertDoubleArrayToString(double[,] array, int decimalPlaces = -1, IList<string>? rowHeaders = null, string defaultRowHeader = "", bool appendColumn = true)
    {
        string format = "";
        if (decimalPlaces >= 0)
        {
            format = "F" + decimalPlaces.ToString();
        }

        int rows = array.GetLength(0); // 行数
        int cols = array.GetLength(1); // 列数

        StringBuilder sb = new StringBuilder();

        // ヘッダー (列番号を追加)
        if (appendColumn)
        {
            sb.Append(','); // 先頭のカンマ（行番号部分）
            for (int c = 0; c < cols; c++)
            {
                sb.Append($"[{(c + ColumnNumberOffset).ToString(ColumnHeaderFormat)}]"); // 列ヘッダー
                if (c < cols - 1) sb.Append(','); // 最後の列以外はカンマ
            }
            sb.AppendLine(); // 改行
        }

        // 各行のデータを処理
        for (int r = 0; r < rows; r++)
        {
            // 行ヘッダーを取得（rowHeaders が提供されている場合とそうでない場合を区別）
            string rowHeader;
            if (rowHeaders != null && r < rowHeaders.Count)
            {
                rowHeader = rowHeaders[r];  // rowHeaders から行ヘッダーを取得
            }
            else
            {
                rowHeader = defaultRowHeader + "[" + (r + RowNumberOffset).ToString(RowHeaderFormat) + "]";  // デフォルトの行ヘッダーを生成
            }

            sb.Append(rowHeader + ","); // 行ヘッダー（項目名、rowHeaders から）

            for (int c = 0; c < cols; c++)
            {
                // An empty format prints the default form, and F-formats round to the requested
                // decimals.
                sb.Append(array[r, c].ToString(format)); // 値
                if (c < cols - 1) sb.Append(','); // 最後の列以外はカンマ
            }

            sb.AppendLine(); // 1行の終わりに改行
        }

        return sb.ToString();
    }
}
