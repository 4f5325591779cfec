/*
 * Renders a gloss quality report to PDF and checks its text by running the external pdftotext
 * tool, which must be on the path. The constructor prepares the temp folder and, off Windows, a
 * font at the place where the report looks for simhei.ttf. ExportAndRead builds report data with a
 * fixed report time, exports the PDF and splits the extracted text into pages. Projects come from
 * DataServiceTests.Project, so records reach the report through the same projection used by the
 * CSV tests.
 */
using System.Diagnostics;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Service;

namespace 光泽度Pro.Tests.Service;

public sealed class QualityReportServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "daltarix-report-" + Guid.NewGuid().ToString("N"));

    public QualityReportServiceTests()
    {
        Directory.CreateDirectory(_folder);
        // 字体查找读 Windows 目录下的 Fonts\simhei.ttf；Linux 上没有 Windows 目录，路径落在工作目录下，
        // 在那里放一个指向 Debian 的中文 TrueType 字体（fonts-arphic-gbsn00lp，ASCII 与黑体一样为半角）的链接。
        var fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", "simhei.ttf");
        // File.CreateSymbolicLink throws if the path already exists, so the link is made only once
        // per working directory.
        if (!OperatingSystem.IsWindows() && !File.Exists(fontPath))
        {
            // The link's parent folder must exist before the link is created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fontPath))!);
            File.CreateSymbolicLink(fontPath, "/usr/share/fonts/truetype/arphic-gbsn00lp/gbsn00lp.ttf");
        }
    }

    /// <summary>
    /// The constructor always creates the folder, so deleting it without a check is fine.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    private static readonly QualityReportInfo Info = new()
    {
        CustomerName = "华东涂料厂", SampleName = "白色面漆", BatchNumber = "B2024-031", InspectionDate = "2024-03-01",
        Inspector = "张三", Reviewer = "李四", Approver = "王五", Environment = "23℃ 50%RH", Location = "二号实验室",
        Remarks = "按客户要求检测"
    };

    private string[] ExportAndRead(ProjectData project)
    {
        // The fixed time yields the report number QC-20240301-120000 that the first test expects.
        var data = QualityReportService.CreateReportData(project, ProductKind.Gloss, [], Info, new DateTime(2024, 3, 1, 12, 0, 0));
        var path = Path.Combine(_folder, "report.pdf");
        new QualityReportService().ExportToPdf(data, path);

        // -raw keeps the text in content-stream order, and "-" sends it to standard output.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-raw", path, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        // pdftotext ends every page with a form feed, so the split leaves an empty last element,
        // which is dropped.
        return text.Split('\f')[..^1];
    }

    [Fact]
    public void Report_of_thirty_records_has_the_planned_pages_info_values_and_statuses()
    {
        var project = DataServiceTests.Project("p1", "外壳喷涂", ProductKind.Gloss, p =>
        {
            p.Standards.Add(DataServiceTests.Gloss("s1", "标准板", "standard", "2024-03-01 08:00:00", 50, 80, 95, ""));
            p.StandardMeasurementId = "s1";
            for (var i = 1; i <= 30; i++)
            {
                // Thirty samples at 09:01 to 09:30 with angle60 = 80 + i/10 (i = 30 gives 83.0);
                // every fifth fails, so 6 fail and 24 pass, giving 80.0%.
                p.Measurements.Add(DataServiceTests.Gloss($"m{i}", $"样品{i:00}", "sample", $"2024-03-01 09:{i:00}:00",
                    50, 80 + i / 10.0, 95, i % 5 == 0 ? "fail" : "pass"));
            }
        });

        var pages = ExportAndRead(project);

        // Newest first: page 1 holds records 1 to 8 (样品30 down to 样品23), page 2 holds records 9
        // and 10 (样品22, 样品21), and page 3 holds the other 20.
        Assert.Equal(3, pages.Length);
        Assert.All(
            ["QC-20240301-120000", "外壳喷涂", "华东涂料厂", "白色面漆", "B2024-031", "2024-03-01", "23℃ 50%RH", "二号实验室",
             "标准板", "60° ±2.0 GU", "第 1—8 条 共 30 条", "第 1 页 共 3 页"],
            expected => Assert.Contains(expected, pages[0]));
        Assert.Contains("1 样品30 2024-03-01 09:30:00 50.0 83.0 95.0 不合格", pages[0]);
        Assert.Contains("2 样品29 2024-03-01 09:29:00 50.0 82.9 95.0 合格", pages[0]);
        Assert.Contains("样品23", pages[0]);
        Assert.DoesNotContain("样品22", pages[0]);
        Assert.Contains("样品22", pages[1]);
        Assert.Contains("样品21", pages[1]);
        Assert.DoesNotContain("样品20", pages[1]);
        Assert.Contains("第 9—10 条 共 30 条", pages[1]);
        Assert.Contains("样品01", pages[2]);
        Assert.All(
            ["第 11—30 条 共 30 条", "记录总数：30", "合格率：80.0%", "总判定：不合格", "按客户要求检测", "张三", "李四", "王五", "第 3 页 共 3 页"],
            expected => Assert.Contains(expected, pages[2]));
    }

    [Fact]
    public void Project_without_records_gives_one_page_saying_so()
    {
        // An empty fill gives a project with no standards or measurements.
        var pages = ExportAndRead(DataServiceTests.Project("p2", "空项目", ProductKind.Gloss, _ => { }));

        var page = Assert.Single(pages);
        Assert.Contains("暂无测量记录", page);
        // With no records, the overall verdict stays undetermined instead of pass or fail.
        Assert.Contains("总判定：未判定", page);
    }
}
