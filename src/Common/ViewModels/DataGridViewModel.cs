/*
 * Holds a grid of string cells for numeric input, built once from the row and column counts given
 * to the constructor, where an empty string marks an empty cell. Rows and cells raise change
 * notifications so bound views follow edits. Values are parsed to double on read: one cell at a
 * time, one row up to its first gap, or the whole table. Other methods detect gaps, clear cells
 * and join the grid into tab-separated text.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;

namespace Talrovel.Common.ViewModels
{
    public class DataGridViewModel
    {
        public ObservableCollection<RowData> Items { get; } = new ObservableCollection<RowData>();

        public int RowCount { get; }

        public int ColumnCount { get; }

        public DataGridViewModel(int rows, int columns)
        {
            RowCount = rows;
            ColumnCount = columns;

            InitializeModel();
        }

        private void InitializeModel()
        {
            // 既存の要素をクリア
            Items.Clear();

            // 指定した行数と列数でモデルを初期化
            for (int i = 0; i < RowCount; i++)
            {
                var row = new RowData();

                for (int j = 0; j < ColumnCount; j++)
                {
                    row.Cells.Add(new CellData());
                }

                Items.Add(row);
            }
        }

        public void SetRowHeader(string header, string[]? headers = null)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                // Without a names array, rows are numbered from 1 and padded to two digits: header
                // "No" gives "No01", "No02", and "No100" for row 100. A names array must hold at
                // least one entry per row.
                Items[i].Header = (headers == null) ? $"{header}{i + 1:00}" : headers[i];
            }
        }

        /// <summary>
        /// 指定した行・列のデータ取得
        /// </summary>
        public double GetItemDouble(int rowIndex, int colIndex)
        {
            // double.Parse uses the current culture and throws on an empty or non-numeric cell.
            return double.Parse(Items[rowIndex].Cells[colIndex].Value);
        }
        public string GetItemString(int rowIndex, int colIndex)
        {
            return Items[rowIndex].Cells[colIndex].Value;
        }

        public void SetItemString(int rowIndex, int colIndex, string? item)
        {
            Items[rowIndex].Cells[colIndex].Value = item!;
        }

        public double[] GetArray(int rowIndex)
        {
            var result = new double[Items[rowIndex].Cells.Count];
            
            for (int i = 0; i < Items[rowIndex].Cells.Count; i++)
            {
                // Stops at the first empty cell and returns only the values before it. For
                // example, "1","2","","4" gives [1, 2], and an empty first cell gives an empty
                // array.
                if (Items[rowIndex].Cells[i].Value != "")
                {
                    result[i] = double.Parse(Items[rowIndex].Cells[i].Value);
                }
                else
                {
                    // 空データがある場合は、直前までの配列を渡す
                    Array.Resize(ref result, i);
                    return result;
                }
            }

            return result;
        }

        public double[,] Get2DArray()
        {
            // The column count comes from the first row, so the grid needs at least one row. Every
            // cell must parse, so check for empty cells before calling this.
            var result = new double[Items.Count, Items[0].Cells.Count];

            for (int i = 0; i < Items.Count; i++)
            {
                for (int j = 0; j < Items[i].Cells.Count; j++)
                {
                    result[i, j] = double.Parse(Items[i].Cells[j].Value);
                }
            }

            return result;
        }

        public bool IsContainEmptyCell()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                for (int j = 0; j < Items[i].Cells.Count; j++)
                {
                    if (Items[i].Cells[j].Value == "")
                        return true;
                }
            }

            return false;
        }

        public bool IsContainEmptyCellAtBetweenData()
        {
            // Scans row by row from left to right and returns true only when a filled cell comes
            // anywhere after an empty one, even in a later row. Row 0 "1","" followed by row 1 "3"
            // gives true. Trailing empties, or a grid that is entirely empty, give false.
            bool findEmpty = false;

            for (int i = 0; i < Items.Count; i++)
            {
                for (int j = 0; j < Items[i].Cells.Count; j++)
                {
                    if (Items[i].Cells[j].Value == "")
                    {
                        findEmpty = true;
                    }
                    else if (findEmpty)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void ClearCell(int rowIndex, int colIndex)
        {
            // Indexes at or past the grid's size are ignored instead of throwing.
            if (rowIndex < Items.Count && colIndex < Items[rowIndex].Cells.Count)
            {
                Items[rowIndex].Cells[colIndex].Value = string.Empty;
            }
        }

        public void AllClearCell()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                for (int j = 0; j < Items[i].Cells.Count; j++)
                {
                    // Every cell is set to the empty string, and each cell that changes notifies
                    // its bound view.
                    Items[i].Cells[j].Value = "";
                }
            }
        }

        public string BuildClipboardText(bool includeHeader = false)
        {
            var builder = new StringBuilder();

            for (int rowIndex = 0; rowIndex < Items.Count; rowIndex++)
            {
                if (includeHeader)
                {
                    // With headers, each line starts with the row header and a tab. Cells are
                    // tab-separated and each row ends with a newline, for example "No01\t1\t2".
                    builder.Append(Items[rowIndex].Header);
                    builder.Append('\t');
                }

                for (int colIndex = 0; colIndex < Items[rowIndex].Cells.Count; colIndex++)
                {
                    if (colIndex > 0)
                    {
                        builder.Append('\t');
                    }

                    builder.Append(Items[rowIndex].Cells[colIndex].Value);
                }

                builder.AppendLine();
            }

            return builder.ToString();
        }
    }

    public class CellData : INotifyPropertyChanged
    {
        private string _value = "";

        public string Value 
        { 
            get => _value;
            set
            {
                // An unchanged value raises no PropertyChanged, so clearing an already empty cell
                // notifies nothing.
                if (_value == value)
                {
                    return;
                }

                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    public class RowData : INotifyPropertyChanged
    {
        private string? _header;
        public string? Header 
        { 
            get => _header;
            set
            {
                // Notifies only on a real change, in the same way as CellData.Value.
                if (_header == value)
                {
                    return;
                }

                _header = value;
                OnPropertyChanged(nameof(Header));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Created once per row and filled by InitializeModel with one CellData per column.
        /// </summary>
        public ObservableCollection<CellData> Cells { get; } = new ObservableCollection<CellData>();
    }
}
