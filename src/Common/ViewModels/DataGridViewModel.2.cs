/*
 * Holds a table of string cells as a list of rows, each with a header and one string per column,
 * and converts it to and from numbers. The constructor or SetRowHeader builds every row with its
 * header and blank cells. Callers then fill cells by index, check for blanks with
 * IsContainEmptyCell or IsContainEmptyCellAtBetweenData, and read rows or the whole table as
 * doubles. An empty string marks a blank cell throughout. Static helpers move selection on a
 * DataGrid and map a mouse event's source back to a row and column index.
 */
using Talrovel.Enums;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace Talrovel.Common.ViewModels
{
    public class DataGridViewModel
    {
        public ICommand CopyTableData { get; }
        /// <summary>
        /// These are set only by the constructor.
        /// </summary>
        public int RowCount { get; private set; }
        public int ColumnCount { get; private set; } 

        /// <summary>
        /// データグリッドのアイテム
        /// </summary>
        public ObservableCollection<RowData> Items { get; set; }

        public DataGridViewModel(int rows, int columns, Direction direction, string rowHeader = "")
        {
            var baseHead = rowHeader;
            // A non-empty rowHeader is used as given. When it is empty, the prefix comes from a
            // resource chosen by direction, and any other direction leaves the prefix empty.
            if (baseHead == string.Empty)
            {
                switch (direction)
                {
                    case Direction.Horizontal:
                        baseHead = App.GetResource("LR_Fig_ShortHorizontal");
                        break;
                    case Direction.Vertical:
                        baseHead = App.GetResource("LR_Fig_ShortVertical");
                        break;
                    case Direction.Diagonal:
                        baseHead = App.GetResource("LR_Fig_ShortDiagonal");
                        break;
                }
            }

            // 事前にアイテム数分の配列を作る
            Items = new ObservableCollection<RowData>();
            for (int i = 0; i < rows; i++)
            {
                // The header is the prefix plus a row number of at least two digits: index 0 gives
                // "01", index 9 gives "10" and index 99 gives "100".
                RowData r = new RowData()
                {
                    Header = $"{baseHead}{(i + 1):00}",
                };
                for (int j = 0; j < columns; j++)
                {
                    // Every cell starts as an empty string, which the other methods read as blank.
                    r.Cells.Add("");
                }
                Items.Add(r);
            }

            RowCount = rows;
            ColumnCount = columns;
        }

        /// <summary>
        /// 行の見出しセル名を変更する
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="columns"></param>
        /// <param name="header"></param>
        /// <param name="headers"></param>
        public void SetRowHeader(int rows, int columns, string header, string[] headers = null)
        {
            // 事前にアイテム数分の配列を作る
            Items = new ObservableCollection<RowData>();
            // Replaces Items with a new collection, so all earlier cell contents are discarded.
            // When headers is null, headers are built the same way as in the constructor.
            for (int i = 0; i < rows; i++)
            {
                RowData r = new RowData();
                if (headers == null)
                {
                    r.Header = $"{header}{(i + 1):00}";
                }
                else
                {
                    // When headers is given, it must have at least rows entries, or indexing past
                    // its end throws.
                    r.Header = headers[i];
                }
                for (int j = 0; j < columns; j++)
                {
                    r.Cells.Add("");
                }
                Items.Add(r);
            }
        }

        /// <summary>
        /// 指定した個所のデータを取得
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        /// <returns></returns>
        public double GetItemDouble(int rowIndex, int columnIndex)
        {
            // double.Parse uses the current culture and throws FormatException on a blank cell.
            return double.Parse(Items[rowIndex].Cells[columnIndex]);
        }

        /// <summary>
        /// 指定した個所のデータを取得
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        /// <returns></returns>
        public string GetItemString(int rowIndex, int columnIndex)
        {
            return Items[rowIndex].Cells[columnIndex];
        }

        /// <summary>
        /// データアイテムに代入する
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <param name="colIndex"></param>
        /// <param name="item"></param>
        public void SetItemString(int rowIndex, int colIndex, string item)
        {
            // Assigning through the ObservableCollection indexer raises a Replace
            // CollectionChanged notification for that cell.
            Items[rowIndex].Cells[colIndex] = item;
        }

        /// <summary>
        /// 指定した行の1次元配列を取得
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <returns></returns>
        public double[] GetArray(int rowIndex)
        {
            // The array is sized for the full row first and cut at the first blank cell. Any
            // values after a blank are ignored.
            var result = new double[Items[rowIndex].Cells.Count];

            // 空欄が見つかった時点で処理を終了する
            for (int i = 0; i < Items[rowIndex].Cells.Count; i++)
            {
                if (Items[rowIndex].Cells[i] != "")
                {
                    result[i] = double.Parse(Items[rowIndex].Cells[i]);
                }
                else
                {
                    //空欄の位置から配列を削除する
                    Array.Resize(ref result, i);
                    // For cells "1","2","","4", i is 2 here, so the result is resized to [1, 2].
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// 2次元配列を取得
        /// </summary>
        /// <returns></returns>
        public double[,] Get2DArray()
        {
            // The column count is taken from the first row, so an empty Items throws here. Every
            // cell must parse, so a blank anywhere throws.
            var result = new double[Items.Count, Items[0].Cells.Count];

            for (int i = 0; i < Items.Count; i++)
            {
                for (int j = 0; j < Items[i].Cells.Count; j++)
                {
                    result[i, j] = double.Parse(Items[i].Cells[j]);
                }
            }

            return result;
        }

        /// <summary>
        /// テーブルに空欄があるかどうか調べる
        /// </summary>
        /// <returns></returns>
        public bool IsContainEmptyCell()
        {
            // Returns true on the first blank found in row-major order, and false for a table with
            // no rows or no cells.
            for (int i = 0; i < Items.Count; i++)
            {
                for (int j = 0; j < Items[i].Cells.Count; j++)
                {
                    //空欄があった場合
                    if (Items[i].Cells[j] == "")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// データの間に空欄があるかどうか
        /// </summary>
        /// <returns></returns>
        public bool IsContainEmptyCellAtBetweenData()
        {
            // Once set, this flag is never reset, so it carries across row boundaries.
            bool IsFindEmptyCell = false;

            for (int i = 0; i < Items.Count; i++)
            {
                for (int j = 0; j < Items[i].Cells.Count; j++)
                {
                    if (Items[i].Cells[j] == "")
                    {
                        // The scan is row-major. A blank at the end of row 0 followed by a value
                        // at the start of row 1 counts as a gap, while blanks only at the very end
                        // return false.
                        IsFindEmptyCell = true;
                    }
                    else if (IsFindEmptyCell)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 指定した座標のセルを空欄にする
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <param name="colIndex"></param>
        public void ClearCell(int rowIndex, int colIndex)
        {
            // Only the upper bounds are checked, so indices past the end are silently ignored.
            if (rowIndex < Items.Count && colIndex < Items[rowIndex].Cells.Count)
            {
                Items[rowIndex].Cells[colIndex] = string.Empty;
            }
        }

        /// <summary>
        /// すべてのセルを空欄にする
        /// </summary>
        public void AllClearCell()
        {
            // Keeps the existing rows, headers and column counts, and only blanks the cell
            // strings.
            for (int i = 0; i < Items.Count; i++)
            {
                for (int j = 0; j < Items[i].Cells.Count; j++)
                {
                    Items[i].Cells[j] = "";
                }
            }
        }

        /// <summary>
        /// 指定した位置を選択状態にする
        /// </summary>
        /// <param name="dataGrid"></param>
        /// <param name="rowIndex"></param>
        /// <param name="colIndex"></param>
        /// <param name="beginEdit"></param>
        /// <returns></returns>
        public static DataGridCellInfo SelectCell(DataGrid dataGrid, int rowIndex, int colIndex, bool beginEdit)
        {
            // The cell is addressed by the grid's own item and column collections, so the indices
            // are positions in dataGrid.Items and dataGrid.Columns.
            var gridCell = new DataGridCellInfo(dataGrid.Items[rowIndex], dataGrid.Columns[colIndex]);
            dataGrid.SelectedCells.Clear();
            dataGrid.SelectedCells.Add(gridCell);
            dataGrid.CurrentCell = gridCell;
            dataGrid.Focus();
            // BeginEdit is queued on the dispatcher at Input priority instead of being called
            // directly, so it runs after this method has returned and the selection and focus
            // changes have been applied.
            if (beginEdit) dataGrid.Dispatcher.InvokeAsync(new Action(() =>
            {
                dataGrid.BeginEdit();
            }), System.Windows.Threading.DispatcherPriority.Input);

            return gridCell;
        }

        /// <summary>
        /// マウスイベントを介して DataGrid 行列インデックスを取得
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="originalSource"></param>
        /// <param name="row"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        public static bool TryGetCellFromEvent(DataGrid grid, object originalSource, out int row, out int col)
        {
            row = -1;
            col = -1;

            // Both outs stay -1 whenever the method returns false.
            if (originalSource is not DependencyObject d) return false;
            var cell = FindParent<DataGridCell>(d);
            if (cell == null) return false;

            var rowContainer = FindParent<DataGridRow>(cell);
            if (rowContainer == null) return false;

            // IndexFromContainer returns -1 if the row container does not belong to this grid's
            // generator, which makes the result false.
            row = grid.ItemContainerGenerator.IndexFromContainer(rowContainer);
            // DisplayIndex is the column's on-screen position, which can differ from its index in
            // grid.Columns after columns are reordered.
            col = cell.Column?.DisplayIndex ?? -1;

            return row >= 0 && col >= 0;
        }

        /// <summary>
        /// 指定した ビジュアルツリー／論理ツリー上で、指定型 T の最も近い祖先エレメント(親)を探す
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="child"></param>
        /// <returns></returns>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The search starts at the parent, so a child that is itself of type T is not
            // returned. It walks VisualTreeHelper parents only and returns null at the root.
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T t) return t;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }

    /// <summary>
    /// データグリッドにBindingする行ごとのデータ
    /// </summary>
    public class RowData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // データグリッドのセルの内容
        private string _value = "";
        /// <summary>
        /// Only Value raises PropertyChanged. Setting Header or replacing Cells sends no
        /// notification.
        /// </summary>
        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// 行の先頭に書かれるデータ
        /// </summary>
        public string Header
        {
            get;
            set;
        }

        /// <summary>
        /// 各列のセル内容
        /// </summary>
        public ObservableCollection<string> Cells { get; set; } = new ObservableCollection<string>();
    }

}
