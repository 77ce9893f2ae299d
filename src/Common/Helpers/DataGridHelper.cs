/*
 * Helpers shared by the measurement tables: columns, selection, focus and editing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Talrovel.Common.Helpers;

public static class DataGridHelper
{
    /// <summary>
    /// Replaces the columns with colCount text columns bound to Cells[i]. Headers are i + 1 +
    /// numberOffset written with the given digits: digits 3 and offset -1 give 000, 001, ….
    /// </summary>
    public static void GenerateColumns(DataGrid targetTable, int colCount, int digits = 2, int numberOffset = 0)
    {
        targetTable.Columns.Clear();
        for (int i = 0; i < colCount; i++)
        {
            targetTable.Columns.Add(new DataGridTextColumn
            {
                Header = (i + 1 + numberOffset).ToString("D" + digits),
                Binding = new Binding($"Cells[{i}]")
            });
        }
    }

    /// <summary>Commits the cell and row being edited in each grid.</summary>
    public static void CommitEditDataGrids(params DataGrid[] dataGrids)
    {
        foreach (var dataGrid in dataGrids)
        {
            dataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            dataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    /// <summary>True when keyboard focus is inside the given grid, at any depth.</summary>
    public static bool IsFocusedDataGrid(DataGrid dataGrid)
    {
        var current = Keyboard.FocusedElement as DependencyObject;
        while (current != null)
        {
            if (current == dataGrid) return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Makes the cell at rowIndex and colIndex (an index into Columns) the only selected and
    /// current cell, focuses the grid and, with showEditing, opens the cell for editing.
    /// </summary>
    public static DataGridCellInfo SelectCell(DataGrid dataGrid, int rowIndex, int colIndex, bool showEditing = false)
    {
        var gridCell = new DataGridCellInfo(dataGrid.Items[rowIndex], dataGrid.Columns[colIndex]);
        dataGrid.SelectedCells.Clear();
        dataGrid.SelectedCells.Add(gridCell);
        dataGrid.CurrentCell = gridCell;
        dataGrid.Focus();
        // Queued at Input priority so that it runs after the focus and current-cell changes.
        if (showEditing) dataGrid.Dispatcher.InvokeAsync(() => dataGrid.BeginEdit(), System.Windows.Threading.DispatcherPriority.Input);
        return gridCell;
    }

    /// <summary>
    /// Row index and column display index of the cell that a mouse event came from; false with
    /// both at -1 when the source is not inside a cell.
    /// </summary>
    public static bool TryGetCellFromEvent(DataGrid grid, object originalSource, out int row, out int col)
    {
        row = -1;
        col = -1;

        if (originalSource is not DependencyObject d) return false;
        var cell = ControlHelper.FindParent<DataGridCell>(d);
        if (cell == null) return false;

        var rowContainer = ControlHelper.FindParent<DataGridRow>(cell);
        if (rowContainer == null) return false;

        row = grid.ItemContainerGenerator.IndexFromContainer(rowContainer);
        col = cell.Column?.DisplayIndex ?? -1;
        return row >= 0 && col >= 0;
    }
}
