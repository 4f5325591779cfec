/*
 * Turns one product's QC data into a multi-page A4 PDF drawn as raw content-stream operators.
 * CreateReportData gathers the product's standards and records and builds the common table.
 * ExportToPdf asks ReportLayoutBuilder how many rows go on each page and calls BuildPage once per
 * plan. The first page carries the full header, later pages a one-line running header, every page
 * a table slice and a page number, and only the last page the summary and signatures. Drawing runs
 * top-down: each Draw step takes a baseline y in points from the bottom edge and returns the y
 * where the next block starts.
 */
using System.Globalization;
using System.Text;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro.Service;

/// <summary>
/// 质检报告（PDF）：按 ReportLayoutBuilder 的分页计划排版每一页，由 VectorPdfWriter 写出。
/// </summary>
public partial class QualityReportService
{
    // A4 纵向，单位 pt
    private const double PageWidth = 595;
    private const double PageHeight = 842;
    /// <summary>
    /// Margins are 40 pt on each side, leaving a usable width of 515 pt that GetColumnWidths shares
    /// among the table columns.
    /// </summary>
    private const double Left = 40;
    private const double Right = PageWidth - 40;
    /// <summary>
    /// Vertical step between table rows, and also the gap from the heading row to the first data
    /// row.
    /// </summary>
    private const double RowHeight = 18;
    private const double TableFontSize = 8;

    /// <summary>
    /// 汇总报告数据：该产品的标准品与测量记录、记录表和报告编号。
    /// </summary>
    public static QualityReportData CreateReportData(
        ProjectData project,
        ProductKind productKind,
        List<MeasurementItem> records,
        QualityReportInfo info,
        DateTime generatedAt)
    {
        var product = ProductRegistry.Get(productKind);
        // An entry is kept only when its ProductKind text equals this product's registry key,
        // ignoring case, so a project's entries for other products are left out.
        var standards = project.QcStandards
            .Where(item => string.Equals(item.ProductKind, product.Key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var commonRecords = project.QcMeasurements
            .Where(item => string.Equals(item.ProductKind, product.Key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The number has one-second resolution and invariant digits, so two reports generated
        // within the same second share a number.
        var reportNumber = "QC-" + generatedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // The common table is built once from the filtered records, and every page later slices
        // its Rows by index.
        return new QualityReportData(
            records,
            new QualityReportContext(reportNumber, generatedAt, info),
            product,
            project,
            standards,
            commonRecords,
            CommonQcReportTableBuilder.Build(product, commonRecords));
    }

    public void ExportToPdf(QualityReportData data, string filePath)
    {
        // Plans depend only on the row count; each plan gives a StartIndex and a TakeCount into
        // CommonTable.Rows.
        var plans = ReportLayoutBuilder.CreatePagePlans(data.CommonTable.Rows.Count);
        // The total page count is passed into every page because each footer prints "page n of
        // total" and only the last page gets the summary.
        var pages = plans.Select((plan, index) => BuildPage(data, plan, index, plans.Count)).ToList();
        VectorPdfWriter.Write(filePath, pages, PageWidth, PageHeight);
    }

    private static VectorPdfPage BuildPage(QualityReportData data, ReportPagePlan plan, int pageIndex, int pageCount)
    {
        var page = new ReportPage();
        var title = data.Product.DisplayNameZh + "质检报告";
        double y;
        if (pageIndex == 0)
        {
            y = DrawHeader(page, data, title);
        }
        else
        {
            // Later pages put title and report number at 802 pt with a rule at 796 pt, then start
            // the table at 772 pt.
            page.Text(Left, PageHeight - 40, 9, $"{title}    报告编号：{data.Context.ReportNumber}");
            page.Line(Left, PageHeight - 46, Right, PageHeight - 46);
            y = PageHeight - 70;
        }

        // Every page draws its slice; a plan with TakeCount 0 prints the empty-table notice
        // instead.
        y = DrawTable(page, data.CommonTable, plan, pageIndex > 0, y);
        if (pageIndex == pageCount - 1)
        {
            DrawSummary(page, data, y);
        }

        // The footer sits at a fixed 28 pt, whatever y the content reached.
        page.TextCentered(PageWidth / 2, 28, 9, $"第 {pageIndex + 1} 页 共 {pageCount} 页");
        return page.ToPdfPage();
    }

    private static double DrawHeader(ReportPage page, QualityReportData data, string title)
    {
        var context = data.Context;
        var info = context.Info;
        // The blocks down to 708 pt use fixed positions: title, number and time, a rule, then the
        // project and device line. From the report-info section on, y is tracked.
        page.TextCentered(PageWidth / 2, 790, 20, title);
        page.Text(Left, 762, 10, $"报告编号：{context.ReportNumber}");
        page.TextRight(Right, 762, 10, $"生成时间：{context.GeneratedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}");
        page.Line(Left, 754, Right, 754);

        var device = data.Project.LastDevice;
        page.Text(Left, 736, 10, $"项目：{OrDash(data.Project.ProjectName)}");
        // Model and serial are joined and then trimmed, so if both are blank a dash prints, and if
        // one is blank only the other shows.
        page.Text(Left + 260, 736, 10, $"设备：{OrDash($"{device.ModelName} {device.SerialNumber}".Trim())}");

        var y = Section(page, "报告信息", 708);
        // The loop below reads these entries in pairs i and i+1, so the array must keep an even
        // length. Its eight entries give four rows and move y down 64 pt.
        var fields = new[]
        {
            ("客户/送检单位", info.CustomerName),
            ("样品名称", info.SampleName),
            ("批次号", info.BatchNumber),
            ("检测日期", info.InspectionDate),
            ("检测人员", info.Inspector),
            ("复核人员", info.Reviewer),
            ("环境条件", info.Environment),
            ("检测地点", info.Location)
        };
        for (var i = 0; i < fields.Length; i += 2)
        {
            page.Text(Left, y, 10, $"{fields[i].Item1}：{OrDash(fields[i].Item2)}");
            page.Text(Left + 260, y, 10, $"{fields[i + 1].Item1}：{OrDash(fields[i + 1].Item2)}");
            y -= 16;
        }

        // Only primary measurement columns, not index, name, time or status, label the standard's
        // values and the tolerance rules.
        var fieldColumns = data.CommonTable.Columns.Where(item => item.IsPrimary && !IsMetaColumn(item.Key)).ToList();
        // FindStandard can return null when the product has no standards.
        var standard = FindStandard(data);
        y = Section(page, "标准品", y - 8);
        if (standard is null)
        {
            page.Text(Left, y, 10, "暂无标准品");
            y -= 16;
        }
        else
        {
            page.Text(Left, y, 10, $"{standard.Name}    {FormatTime(standard.MeasuredAt)}");
            y -= 16;
            // Each value is looked up by column key; a field the standard lacks gives the default
            // element, and FormatValue decides how that prints. All values share one unwrapped
            // line.
            var values = fieldColumns.Select(column =>
                $"{column.Header} {CommonQcReportTableBuilder.FormatValue(standard.Values.FirstOrDefault(item => item.Key == column.Key), column)} {column.Unit}".Trim());
            page.Text(Left, y, 10, string.Join("    ", values));
            y -= 16;
        }

        y = Section(page, "容差规则", y - 8);
        // Only rules with an absolute tolerance are listed. With no standard the list is empty and
        // the line shows 暂无.
        var rules = (standard?.Tolerances ?? new List<ToleranceRuleData>())
            .Where(item => item.AbsoluteTolerance.HasValue)
            .Select(item =>
            {
                // Falls back to the raw field key when no primary field column has that key.
                var header = fieldColumns.FirstOrDefault(column => column.Key == item.FieldKey)?.Header ?? item.FieldKey;
                // The format "0.0##" keeps one to three decimals: 2 prints as 2.0 and 0.125 as
                // 0.125.
                return $"{header} ±{item.AbsoluteTolerance!.Value.ToString("0.0##", CultureInfo.InvariantCulture)} {item.Unit}".Trim();
            })
            .ToList();
        page.Text(Left, y, 10, rules.Count == 0 ? "暂无" : string.Join("    ", rules));
        y -= 16;
        page.Text(Left, y, 9, "任一参与判定的测量值超过对应容差，则该条记录判定为不合格。");
        return y - 28;
    }

    private static double DrawTable(ReportPage page, CommonQcReportTable table, ReportPagePlan plan, bool continued, double y)
    {
        var heading = continued ? "测量值明细（续）" : "测量值明细";
        if (table.Rows.Count > 0)
        {
            // Example: StartIndex 30, TakeCount 30 and 65 rows give "第 31—60 条 共 65 条".
            heading += $"    第 {plan.StartIndex + 1}—{plan.StartIndex + plan.TakeCount} 条 共 {table.Rows.Count} 条";
        }

        y = Section(page, heading, y);
        if (plan.TakeCount == 0)
        {
            page.Text(Left, y, 10, "暂无测量记录");
            return y - 28;
        }

        // Unlike the header, the table includes the meta columns index, name, time and status.
        var columns = table.Columns.Where(item => item.IsPrimary).ToList();
        var widths = GetColumnWidths(columns);
        // The heading row sits between a rule 12 pt above its baseline and one 6 pt below it.
        page.Line(Left, y + 12, Right, y + 12);
        DrawCells(page, columns, widths, y, column => string.IsNullOrWhiteSpace(column.Unit) ? column.Header : $"{column.Header}({column.Unit})");
        page.Line(Left, y - 6, Right, y - 6);
        foreach (var row in table.Rows.Skip(plan.StartIndex).Take(plan.TakeCount))
        {
            y -= RowHeight;
            // The status cell is rendered from row.Status through StatusText; a key missing from
            // Cells prints as an empty cell.
            DrawCells(page, columns, widths, y, column => column.Key == "status"
                ? StatusText(row.Status)
                : row.Cells.TryGetValue(column.Key, out var value) ? value : "");
        }

        page.Line(Left, y - 6, Right, y - 6);
        // Leaves a 34 pt gap below the closing rule for the next block.
        return y - 34;
    }

    private static void DrawCells(ReportPage page, List<CommonQcReportColumn> columns, List<double> widths, double y, Func<CommonQcReportColumn, string> textOf)
    {
        var x = Left;
        for (var i = 0; i < columns.Count; i++)
        {
            // Text is cut to the column width minus 4 pt, matching the 2 pt left inset. Only a
            // fitted text exactly equal to 不合格 turns red.
            var text = Fit(textOf(columns[i]), widths[i] - 4, TableFontSize);
            // In PDF, "0.8 0 0 rg" sets a dark red fill and "0 g" sets black.
            page.Text(x + 2, y, TableFontSize, text, text == "不合格" ? "0.8 0 0 rg" : "0 g");
            x += widths[i];
        }
    }

    private static void DrawSummary(ReportPage page, QualityReportData data, double y)
    {
        var info = data.Context.Info;
        var total = data.CommonRecords.Count;
        // Status is compared without regard to case; records with any other status count as
        // undetermined.
        var pass = data.CommonRecords.Count(item => IsStatus(item.Result.OverallStatus, "pass"));
        var fail = data.CommonRecords.Count(item => IsStatus(item.Result.OverallStatus, "fail"));
        // Example: 7 passes out of 8 give 87.5%. With no records the rate is a dash rather than a
        // division by zero.
        var passRate = total == 0 ? "—" : (pass * 100.0 / total).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        // Any failure makes the whole report fail. It passes only when there is at least one
        // record and all of them passed; otherwise it is undetermined.
        var overall = fail > 0 ? "不合格" : total > 0 && pass == total ? "合格" : "未判定";

        page.Text(Left, y, 10, $"记录总数：{total}    合格：{pass}    不合格：{fail}    未判定：{total - pass - fail}");
        y -= 18;
        page.Text(Left, y, 10, $"合格率：{passRate}");
        page.Text(Left + 260, y, 12, $"总判定：{overall}", overall == "不合格" ? "0.8 0 0 rg" : "0 g");
        y -= 24;
        // Remarks wrap across the full 515 pt width, and only the first three lines print.
        foreach (var line in Wrap($"备注：{OrDash(info.Remarks)}", Right - Left, 10).Take(3))
        {
            page.Text(Left, y, 10, line);
            y -= 16;
        }

        y -= 16;
        // Three signer columns 175 pt apart start at x 40, 215 and 390. Each has a signature rule
        // from x+32 to x+150.
        var signers = new[] { ("检测人员", info.Inspector), ("复核人员", info.Reviewer), ("批准", info.Approver) };
        for (var i = 0; i < signers.Length; i++)
        {
            var x = Left + i * 175;
            page.Text(x, y, 10, $"{signers[i].Item1}：{signers[i].Item2}");
            page.Text(x, y - 26, 10, "签字：");
            page.Line(x + 32, y - 28, x + 150, y - 28);
        }

        // The note is placed at a fixed 50 pt, independent of y.
        page.Text(Left, 50, 8, "本报告由软件根据当前项目测量记录生成。");
    }

    /// <summary>
    /// Draws a 12 pt heading with a rule 5 pt below it and returns y lowered by 22 pt for the first
    /// content line.
    /// </summary>
    private static double Section(ReportPage page, string title, double y)
    {
        page.Text(Left, y, 12, title);
        page.Line(Left, y - 5, Right, y - 5);
        return y - 22;
    }

    private static StandardSampleData? FindStandard(QualityReportData data)
    {
        // Colorimeter projects keep their standard id in ColorimeterData; other products use the
        // project's own id. When the id matches nothing, the first standard is used, and null
        // comes back only when there are none.
        var standardId = data.Product.Kind == ProductKind.Colorimeter
            ? data.Project.ColorimeterData?.StandardMeasurementId
            : data.Project.StandardMeasurementId;
        return data.Standards.FirstOrDefault(item => item.Id == standardId) ?? data.Standards.FirstOrDefault();
    }

    // 序号、时间、状态定宽；名称占其余的三成，测量字段平分剩下的宽度。
    private static List<double> GetColumnWidths(List<CommonQcReportColumn> columns)
    {
        static double FixedWidth(string key) => key switch { "index" => 26, "time" => 100, "status" => 50, _ => 0 };
        // Example: index, name, time, status and two fields give fixed 176 pt and a rest of 339
        // pt. Name then gets 101.7 pt and each field 118.65 pt.
        var rest = Right - Left - columns.Sum(item => FixedWidth(item.Key));
        var fieldCount = columns.Count(item => FixedWidth(item.Key) == 0 && item.Key != "name");
        // With no field columns, name takes the whole rest. Any key other than the three fixed
        // ones and name counts as a field.
        var nameWidth = fieldCount == 0 ? rest : rest * 0.3;
        var fieldWidth = fieldCount == 0 ? 0 : (rest - nameWidth) / fieldCount;
        return columns
            .Select(item => item.Key == "name" ? nameWidth : FixedWidth(item.Key) > 0 ? FixedWidth(item.Key) : fieldWidth)
            .ToList();
    }

    private static bool IsMetaColumn(string key) => key is "index" or "name" or "time" or "status";

    private static bool IsStatus(string status, string expected) => string.Equals(status, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything other than pass or fail, including an empty status, shows as 未判定.
    /// </summary>
    private static string StatusText(string status)
        => IsStatus(status, "pass") ? "合格" : IsStatus(status, "fail") ? "不合格" : "未判定";

    private static string OrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// A default DateTime prints as an empty string.
    /// </summary>
    private static string FormatTime(DateTime value)
        => value == default ? "" : value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    // 估算宽度：ASCII 约半个字宽，其余（中文）一个字宽。
    private static double TextWidth(string text, double size) => text.Sum(c => c < 0x80 ? 0.55 : 1.0) * size;

    /// <summary>
    /// Drops characters from the end until the estimate fits. At size 8 and width 40, nine ASCII
    /// characters fit (9×0.55×8 = 39.6). The result may be empty.
    /// </summary>
    private static string Fit(string text, double width, double size)
    {
        while (text.Length > 0 && TextWidth(text, size) > width)
        {
            text = text[..^1];
        }

        return text;
    }

    /// <summary>
    /// Greedy per-character wrapping: a character that would push the line over the width starts a
    /// new line, and a line always takes at least one character. Results are yielded lazily, so
    /// Take(3) stops the work early.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, double width, double size)
    {
        var line = new StringBuilder();
        foreach (var c in text)
        {
            if (line.Length > 0 && TextWidth(line.ToString() + c, size) > width)
            {
                yield return line.ToString();
                line.Clear();
            }

            line.Append(c);
        }

        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }

    /// <summary>
    /// 一页的内容流（ASCII 操作符，文字为 /F0 的四位十六进制码）与其全部文字。
    /// </summary>
    private sealed class ReportPage
    {
        /// <summary>
        /// In PDF, "0.5 w 0.6 G" sets a 0.5 pt line width and a gray stroke that every Line on the
        /// page inherits.
        /// </summary>
        private readonly StringBuilder _content = new("0.5 w 0.6 G\n");
        /// <summary>
        /// Plain text of every drawn string, one per line, handed to VectorPdfPage alongside the
        /// operator stream.
        /// </summary>
        private readonly StringBuilder _text = new();

        public void Text(double x, double y, double size, string text, string color = "0 g")
        {
            // Empty text adds nothing to either the stream or the plain text.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Each UTF-16 char becomes four hex digits ('A' gives 0041) for font /F0. The fill
            // color is set before each text object, so every call sets its own color.
            var hex = string.Concat(text.Select(c => ((int)c).ToString("X4", CultureInfo.InvariantCulture)));
            _content.Append($"{color} BT /F0 {Number(size)} Tf {Number(x)} {Number(y)} Td <{hex}> Tj ET\n");
            _text.AppendLine(text);
        }

        /// <summary>
        /// Centering and right alignment use the TextWidth estimate, so positions are approximate.
        /// </summary>
        public void TextCentered(double centerX, double y, double size, string text)
            => Text(centerX - TextWidth(text, size) / 2, y, size, text);

        public void TextRight(double right, double y, double size, string text)
            => Text(right - TextWidth(text, size), y, size, text);

        /// <summary>
        /// Moves to the start point (m), draws a line to the end point (l) and strokes it (S) with
        /// the page's line settings.
        /// </summary>
        public void Line(double x1, double y1, double x2, double y2)
            => _content.Append($"{Number(x1)} {Number(y1)} m {Number(x2)} {Number(y2)} l S\n");

        public VectorPdfPage ToPdfPage() => new(_content.ToString(), _text.ToString());

        /// <summary>
        /// Prints up to two decimals with a dot: 118.65 stays 118.65 and 40.0 prints as 40.
        /// </summary>
        private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
