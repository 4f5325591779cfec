/*
 * Writes a Tab- and Enter-separated template straight into the active worksheet of an Excel
 * instance that is already running. SendAsync attaches to Excel through COM, BuildCellRows turns
 * the action list into rows of cell strings, and those rows are written as a block starting at the
 * current selection. All work runs synchronously on the calling thread. Every outcome, including
 * COM and late-binding errors, comes back as an InputBridgeOutputResult instead of an exception.
 */
using 光泽度Pro.Core.InputBridge.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace 光泽度Pro.Core.InputBridge.Output;

/// <summary>
/// 通过已打开 Excel 的当前工作簿/工作表直接写入模板单元格。
/// </summary>
public sealed class ExcelActiveWorkbookOutputChannel : IInputBridgeOutputChannel
{
    /// <summary>
    /// 渠道唯一标识。
    /// </summary>
    public string ChannelKey => "excel-active";

    /// <summary>
    /// 将表格模板直接写入当前已打开的工作表。
    /// </summary>
    public Task<InputBridgeOutputResult> SendAsync(
        IReadOnlyList<InputBridgeOutputAction> actions,
        InputBridgeSettingsData settings,
        InputBridgeContext context,
        string preview,
        CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is checked only here; once writing starts, the loop runs to the end.
            cancellationToken.ThrowIfCancellationRequested();

            // Null means no running Excel instance could be found; this code never starts a new
            // one.
            var excel = GetActiveExcelApplication();
            if (excel is null)
            {
                return Task.FromResult(InputBridgeOutputResult.Fail("Excel 直接写入失败：未检测到已打开的 Excel，请先打开工作簿并选中起始单元格"));
            }

            dynamic dynamicExcel = excel;
            dynamic activeWorkbook = dynamicExcel.ActiveWorkbook;
            dynamic activeSheet = dynamicExcel.ActiveSheet;
            dynamic selection = dynamicExcel.Selection;
            if (activeWorkbook is null || activeSheet is null || selection is null)
            {
                return Task.FromResult(InputBridgeOutputResult.Fail("Excel 直接写入失败：请先打开工作簿并选中起始单元格"));
            }

            // A selection's Row and Column are those of its first cell, so a multi-cell selection
            // anchors the block at its top-left corner.
            int startRow = Convert.ToInt32(selection.Row);
            int startColumn = Convert.ToInt32(selection.Column);
            var rows = BuildCellRows(actions);
            if (rows.Count == 0)
            {
                return Task.FromResult(InputBridgeOutputResult.Fail("Excel 直接写入失败：模板没有可写入内容"));
            }

            for (var rowOffset = 0; rowOffset < rows.Count; rowOffset++)
            {
                var row = rows[rowOffset];
                for (var columnOffset = 0; columnOffset < row.Count; columnOffset++)
                {
                    // Rows can differ in length and each starts at the start column, so cells to
                    // the right of a short row are left untouched.
                    activeSheet.Cells[startRow + rowOffset, startColumn + columnOffset].Value2 = row[columnOffset];
                }
            }

            // Selects the cell just below the block in the start column, so a second send
            // continues underneath instead of overwriting. Example: starting at B3 with 2 rows
            // selects B5.
            activeSheet.Cells[startRow + rows.Count, startColumn].Select();
            string workbookName = Convert.ToString(activeWorkbook.Name) ?? "当前工作簿";
            string worksheetName = Convert.ToString(activeSheet.Name) ?? "当前工作表";
            // The count covers only the non-empty rows kept by BuildCellRows, not the number of
            // Enter keys.
            return Task.FromResult(InputBridgeOutputResult.Ok($"Excel 已写入：{workbookName} / {worksheetName}，{rows.Count} 行"));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult(InputBridgeOutputResult.Fail("Excel 直接写入已取消"));
        }
        catch (COMException ex)
        {
            return Task.FromResult(InputBridgeOutputResult.Fail($"Excel 直接写入失败：{ex.Message}"));
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ex)
        {
            return Task.FromResult(InputBridgeOutputResult.Fail($"Excel 直接写入失败：{ex.Message}"));
        }
        catch (InvalidCastException ex)
        {
            return Task.FromResult(InputBridgeOutputResult.Fail($"Excel 直接写入失败：{ex.Message}"));
        }
    }

    [DllImport("ole32.dll", EntryPoint = "CLSIDFromProgID", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll", EntryPoint = "GetActiveObject", PreserveSig = false)]
    private static extern void GetActiveObject(
        ref Guid clsid,
        nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object activeObject);

    private static object? GetActiveExcelApplication()
    {
        try
        {
            // With PreserveSig false, a failing HRESULT from either call is thrown as a
            // COMException, which is caught below.
            CLSIDFromProgID("Excel.Application", out var clsid);
            GetActiveObject(ref clsid, nint.Zero, out var activeObject);
            return activeObject;
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Text accumulates into the current cell, Tab closes the cell, and Enter closes both the cell
    /// and the row. Example: "a", Tab, "b", Enter, Enter, "c" gives ["a","b"], [""], ["c"]; the
    /// blank middle row is then dropped, so "c" lands directly under "a".
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> BuildCellRows(IEnumerable<InputBridgeOutputAction> actions)
    {
        var rows = new List<List<string>>();
        var current = new List<string>();
        var currentCell = string.Empty;

        foreach (var action in actions)
        {
            if (action.Kind == InputBridgeOutputActionKind.Text)
            {
                currentCell += action.Text;
                continue;
            }

            // Special keys other than Tab, Enter and Space are ignored.
            if (action.Key == InputBridgeSpecialKey.Tab)
            {
                current.Add(currentCell);
                currentCell = string.Empty;
            }
            else if (action.Key == InputBridgeSpecialKey.Enter)
            {
                current.Add(currentCell);
                rows.Add(current);
                current = new List<string>();
                currentCell = string.Empty;
            }
            else if (action.Key == InputBridgeSpecialKey.Space)
            {
                currentCell += " ";
            }
        }

        // Flushes a last row that was not closed by Enter. After a trailing Enter both are empty,
        // so no extra row is added.
        if (currentCell.Length > 0 || current.Count > 0)
        {
            current.Add(currentCell);
            rows.Add(current);
        }

        // Drops rows whose cells are all empty, so an empty action list yields an empty list,
        // which SendAsync reports as a failure.
        return rows
            .Where(row => row.Any(cell => !string.IsNullOrEmpty(cell)))
            .Select(row => (IReadOnlyList<string>)row)
            .ToList();
    }
}
