/*
 * Turns one or more two-dimensional double arrays, passed in at construction, into comma-separated
 * text with column and row headers, puts that text on the system clipboard through the application
 * dispatcher, and returns the same text. Each public method chooses which arrays to write by their
 * position and in what order, and labels each block with a resource string. Only the first block
 * gets the bracketed column-number line, so the blocks after it line up under the same columns.
 * Row labels come either from the per-call label plus the row index or from CustomRowHeader;
 * SetResultsData_St overwrites CustomRowHeader, and the last value stays set for later calls on
 * the same instance.
 */
using System.Linq;
using System.Text;
using System.Windows;

namespace Talrovel.Common.Services
{
    internal class ClipboardCopier
    {
        /// <summary>
        /// Arrays are read by position, so callers must pass them in the order each method expects:
        /// index 2 is read unguarded by SetResultsData_St.
        /// </summary>
        private readonly double[][,] _arrays;

        /// <summary>
        /// Added to the zero-based loop index before formatting, so an offset of 1 makes the first
        /// row label [01] instead of [00].
        /// </summary>
        public int RowNumberOffset { get; set; } = 0;
        public int ColumnNumberOffset { get; set; } = 0;

        /// <summary>
        /// Standard numeric format applied to the offset index; "D2" pads to two digits, so 3
        /// becomes "03" while 123 stays "123".
        /// </summary>
        public string RowHeaderFormat { get; set; } = "D2";
        /// <summary>
        /// When not empty, every row of every block gets this text and no index, replacing the
        /// per-call label.
        /// </summary>
        public string CustomRowHeader { get; set; } = "";
        public string ColumnHeaderFormat { get; set; } = "D2";

        public ClipboardCopier(params double[][,] arrays)
        {
            _arrays = arrays;
        }

        /// <summary>
        /// フラットネス計算結果をクリップボードにセットする
        /// </summary>
        public string SetResultsData_Fl(int decimalPlaces, bool appendDiagonal)
        {
            StringBuilder sb = new ();

            // The vertical block carries the column header line; the diagonal block is appended
            // without one, so its values fall under the same column labels.
            sb.Append(ConvertDoubleArrayToString(_arrays[0], decimalPlaces, App.GetResource("LR_Fig_Vertical"), true));
            if (appendDiagonal)
            {
                sb.Append(ConvertDoubleArrayToString(_arrays[1], decimalPlaces, App.GetResource("LR_Fig_Diagonal"), false));
            }

            var ret = sb.ToString();
            // Invoke runs the clipboard call on the UI thread and waits for it, because the WPF
            // Clipboard must be used from an STA thread.
            Application.Current.Dispatcher.Invoke(() => { Clipboard.SetText(ret); });
            return ret;
        }

        /// <summary>
        /// フラットネス元データをクリップボードにセットする
        /// </summary>
        public string SetOriginalsData_Fl(bool appendDiagonal)
        {
            StringBuilder sb = new();

            // Passing -1 leaves the format string empty, so values are written with default double
            // formatting instead of a fixed number of decimals.
            sb.Append(ConvertDoubleArrayToString(_arrays[0], -1, App.GetResource("LR_Fig_Horizontal"), true));
            sb.Append(ConvertDoubleArrayToString(_arrays[1], -1, App.GetResource("LR_Fig_Vertical"), false));
            // Only the third array is checked for null; the first two are assumed to be present.
            if (appendDiagonal && _arrays[2] != null)
            {
                sb.Append(ConvertDoubleArrayToString(_arrays[2], -1, App.GetResource("LR_Fig_Diagonal"), false));
            }

            var ret = sb.ToString();
            Application.Current.Dispatcher.Invoke(() => { Clipboard.SetText(ret); });
            return ret;
        }

        /// <summary>
        /// 直進度計算結果をクリップボードにセットする
        /// </summary>
        public string SetResultsData_St()
        {
            StringBuilder sb = new();

            // CustomRowHeader is read inside ConvertDoubleArrayToString, so it must be set before
            // each block; every row of that block gets this one label.
            CustomRowHeader = App.GetResource("LR_St_CumulativeHeight") + " [um]";
            sb.Append(ConvertDoubleArrayToString(_arrays[0]));

            CustomRowHeader = App.GetResource("LR_St_StartEndZero") + " [um]";
            sb.Append(ConvertDoubleArrayToString(_arrays[1], -1, "", false));

            CustomRowHeader = App.GetResource("LR_St_MinZoneMethod") + " [um]";
            sb.Append(ConvertDoubleArrayToString(_arrays[2], -1, "", false));

            var ret = sb.ToString();
            Application.Current.Dispatcher.Invoke(() => { Clipboard.SetText(ret); });
            return ret;
        }

        /// <summary>
        /// 直進度元データをクリップボードにセットする
        /// </summary>
        public string SetOriginalsData_St()
        {
            StringBuilder sb = new();

            // Uses the default appendColumn of true, so this block starts with the column header
            // line; a CustomRowHeader left set earlier on this instance overrides the label here.
            sb.Append(ConvertDoubleArrayToString(_arrays[0], -1, App.GetResource("LR_Meas_MeasuredValue") + " [mm/M]"));

            var ret = sb.ToString();
            Application.Current.Dispatcher.Invoke(() => { Clipboard.SetText(ret); });
            return ret;
        }

        /// <summary>
        /// 2次元の数値配列をカンマ区切りの文字列に変換する（改行コード付き）
        /// </summary>
        private string ConvertDoubleArrayToString(double[,] array, int decimalPlaces = -1, string rowHeader = "", bool appendColumn = true)
        {
            // Stays empty unless decimalPlaces is 0 or more; with 2 it becomes "F2", so 3.14159 is
            // written as 3.14.
            string formatString = "";
            int rows = array.GetLength(0);
            int cols = array.GetLength(1);

            StringBuilder sb = new();

            if (decimalPlaces >= 0)
            {
                formatString = "F" + decimalPlaces.ToString();
            }

            // カンマ区切りの文字列に変換する
            if (appendColumn)
            {
                // The leading comma leaves an empty cell above the row-label column; with 3
                // columns and offset 0 this line is ",[00],[01],[02]".
                sb.Append(',');
                for (int j = 0; j < cols; j++)
                {
                    sb.Append($"[{(j + ColumnNumberOffset).ToString(ColumnHeaderFormat)}]");
                    if (j < cols - 1)
                    {
                        sb.Append(',');
                    }
                }
                sb.AppendLine("");
            }

            for (int i = 0; i < rows; i++)
            {
                // 行ヘッダ出力
                if (CustomRowHeader == "")
                {
                    // With rowHeader "V", i = 0 and RowNumberOffset 1, this writes "V[01]," before
                    // the values.
                    sb.Append($"{rowHeader}[{(i + RowNumberOffset).ToString(RowHeaderFormat)}],");
                }
                else
                {
                    sb.Append($"{CustomRowHeader},");
                }

                // 数値出力
                for (int j = 0; j < cols; j++)
                {
                    // The comma is written only between values, so no row ends with a trailing
                    // separator.
                    sb.Append(array[i, j].ToString(formatString));
                    if (j < cols - 1)
                    {
                        sb.Append(',');
                    }
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
