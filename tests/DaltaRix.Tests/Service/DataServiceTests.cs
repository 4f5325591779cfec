/*
 * Tests DataService workspace persistence and CSV export in a per-test temp folder that Dispose
 * removes. Project builds ProjectData in two stages. First the fill callback adds raw gloss and
 * colorimeter records, then WorkspaceQcProjection derives LastDevice, QcStandards and
 * QcMeasurements from what was added. GlossProject and ColorimeterProject feed the round-trip
 * test. GlossProject also feeds both CSV tests, which check that export for a given ProductKind
 * writes only that kind's records under that kind's column schema. Gloss and Project are internal
 * so QualityReportServiceTests can build its projects the same way.
 */
using System.Text.Json;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Service;

namespace 光泽度Pro.Tests.Service;

public sealed class DataServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder; it is created only
    /// when a test needs it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "daltarix-data-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Tests that never write leave no folder behind, hence the existence check.
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// Gloss record whose three per-angle statuses all copy the overall status.
    /// </summary>
    internal static MeasurementData Gloss(string id, string name, string type, string time, double a20, double a60, double a85, string status) => new()
    {
        Id = id, Name = name, Type = type, Timestamp = time, Status = status,
        Angle20 = a20, Angle60 = a60, Angle85 = a85,
        Status20 = status, Status60 = status, Status85 = status
    };

    /// <summary>
    /// Colorimeter record with fixed XYZ, a, b, hex and spectrum and status "pass"; only L and ΔE00
    /// vary between calls.
    /// </summary>
    private static ColorimeterMeasurementData Color(string id, string name, string type, string time, double l, double dE00) => new()
    {
        Id = id, Name = name, Type = type, Timestamp = time, Status = "pass", Formula = "dE*00",
        Illuminant = "D65", Observer = "10°", Hex = "#7F7F7F",
        X = 20.1, Y = 21.2, Z = 22.3, L = l, A = 0.5, B = -0.25, DeltaE00 = dE00,
        Spectrum = [1.5, 2.5, 3.5]
    };

    // 与 MainViewModel.CreateWorkspaceData 一样：先填项目，再由 WorkspaceQcProjection 投影出通用质检数据。
    internal static ProjectData Project(string id, string name, ProductKind kind, Action<ProjectData> fill)
    {
        // The registry key string is stored on the project and also passed to the device
        // projection.
        var key = ProductRegistry.ToKey(kind);
        var project = new ProjectData
        {
            Id = id,
            ProjectName = name,
            ProductKind = key,
            CreatedDate = new DateTime(2024, 3, 1, 8, 0, 0),
            ColorimeterData = new ColorimeterProjectData { Formula = "dE*00", Tolerance = 1.0 }
        };
        // Running fill before the projections lets them see the records it adds.
        fill(project);
        project.LastDevice = WorkspaceQcProjection.ToDeviceInfoData(
            new DeviceData { Model = "SMN20/60/85", SerialNumber = "SN12345678" }, key, "UsbSerial", "COM3");
        // Both projections take LastDevice, whose model and serial show up in the CSV header
        // lines.
        project.QcStandards = WorkspaceQcProjection.ToStandardSamples(project, project.LastDevice);
        project.QcMeasurements = WorkspaceQcProjection.ToMeasurementRecords(project, project.LastDevice);
        return project;
    }

    private static ProjectData GlossProject() => Project("p-gloss", "涂层A, 批次1", ProductKind.Gloss, p =>
    {
        p.Standards.Add(Gloss("s1", "标准1", "standard", "2024-03-01 09:00:00", 50.04, 80.96, 95, ""));
        p.StandardMeasurementId = "s1";
        p.Measurements.Add(Gloss("m1", "样品1", "sample", "2024-03-01 10:00:00", 49.5, 81.26, 94.9, "pass"));
        p.Measurements.Add(Gloss("m2", "样品2", "sample", "2024-03-01 11:00:00", 40, 70, 90, "fail"));
        // A colorimeter sample inside a gloss project; the colorimeter CSV test expects it as its
        // only row.
        p.ColorimeterData!.Measurements.Add(Color("c1", "色样1", "sample", "2024-03-01 12:00:00", 51.2, 0.8));
    });

    private static ProjectData ColorimeterProject() => Project("p-color", "色差项目", ProductKind.Colorimeter, p =>
    {
        p.ColorimeterData!.StandardMeasurementId = "cs1";
        p.ColorimeterData.Measurements.Add(Color("cs1", "色标1", "standard", "2024-03-02 09:00:00", 50, 0));
        p.ColorimeterData.Measurements.Add(Color("c2", "色样2", "sample", "2024-03-02 10:00:00", 52.5, 1.234));
        // Index 1 is c2, the sample, not the cs1 standard.
        p.ColorimeterData.LatestMeasurement = p.ColorimeterData.Measurements[1];
    });

    [Fact]
    public void Workspace_with_two_projects_saves_and_loads_back_equal()
    {
        var workspace = new WorkspaceData
        {
            ActiveProjectId = "p-color",
            ActiveProductKind = "colorimeter",
            CurrentLanguage = "en",
            SerialBaudRate = 9600,
            LastDevice = new DeviceData { Name = "QL", Model = "SMN20/60/85", SerialNumber = "SN12345678", BatteryLevel = 80, LastCalibration = new DateTime(2024, 2, 1) },
            LastSyncedAt = new DateTime(2024, 3, 3, 12, 0, 0),
            Projects = { GlossProject(), ColorimeterProject() }
        };

        // Separate DataService instances write and read, so the load goes only through the file on
        // disk.
        new DataService(_folder).SaveWorkspace(workspace);
        var loaded = new DataService(_folder).LoadWorkspace();

        Assert.NotNull(loaded);
        Assert.Equal(2, loaded.Projects.Count);
        // Serializing both sides with the same default options compares every serialized property
        // at once.
        Assert.Equal(JsonSerializer.Serialize(workspace), JsonSerializer.Serialize(loaded));
        // Only workspace.json may remain, so saving leaves no side files in the folder.
        Assert.Equal(["workspace.json"], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }

    [Fact]
    public void Missing_or_unreadable_workspace_loads_as_none()
    {
        var service = new DataService(_folder);
        // Before the folder exists, loading gives null rather than throwing.
        Assert.Null(service.LoadWorkspace());

        Directory.CreateDirectory(_folder);
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(Path.Combine(_folder, "workspace.json"), "{ \"Projects\": [ {\"Id\": ");
        Assert.Null(service.LoadWorkspace());
        // The unreadable file's exact text is kept as workspace.json.unreadable.
        Assert.Equal("{ \"Projects\": [ {\"Id\": ", File.ReadAllText(Path.Combine(_folder, "workspace.json.unreadable")));
    }

    [Fact]
    public void Saves_from_several_threads_leave_a_whole_workspace()
    {
        var service = new DataService(_folder);
        // Sixteen concurrent saves with baud rates 1000 to 1015 on one service.
        Parallel.For(0, 16, i => service.SaveWorkspace(new WorkspaceData { SerialBaudRate = 1000 + i, Projects = { GlossProject() } }));

        var loaded = service.LoadWorkspace();
        Assert.NotNull(loaded);
        // The file must still parse whole and hold one of the written baud rates.
        Assert.InRange(loaded.SerialBaudRate, 1000, 1015);
    }

    [Fact]
    public void Gloss_csv_has_header_rows_schema_columns_and_standards_then_records_newest_first()
    {
        var path = Path.Combine(_folder, "export.csv");
        Directory.CreateDirectory(_folder);

        new DataService(_folder).ExportCommonQcToCsv(GlossProject(), path, ProductKind.Gloss);

        var bytes = File.ReadAllBytes(path);
        // The file starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = File.ReadAllLines(path);
        // The project name contains a comma, so it is quoted.
        Assert.Equal("项目名称,\"涂层A, 批次1\"", lines[0]);
        Assert.Equal("产品,光泽度仪", lines[1]);
        Assert.StartsWith("导出时间,", lines[2]);
        Assert.Equal("设备型号,SMN20/60/85", lines[3]);
        Assert.Equal("设备序列号,SN12345678", lines[4]);
        // A blank line separates the header block from the table.
        Assert.Equal("", lines[5]);
        Assert.Equal("类型,名称,时间,状态,20°(GU),60°(GU),85°(GU)", lines[6]);
        // The standard comes first, then samples newest first (m2 at 11:00 before m1 at 10:00);
        // values round to one decimal, e.g. 80.96 to 81.0 and 81.26 to 81.3.
        Assert.Equal(
        [
            "standard,标准1,2024-03-01 09:00:00,,50.0,81.0,95.0",
            "sample,样品2,2024-03-01 11:00:00,fail,40.0,70.0,90.0",
            "sample,样品1,2024-03-01 10:00:00,pass,49.5,81.3,94.9"
        ], lines[7..]);
    }

    [Fact]
    public void Colorimeter_csv_uses_its_schema_and_only_its_records()
    {
        var path = Path.Combine(_folder, "color.csv");
        Directory.CreateDirectory(_folder);

        new DataService(_folder).ExportCommonQcToCsv(GlossProject(), path, ProductKind.Colorimeter);

        var lines = File.ReadAllLines(path);
        Assert.Equal("产品,色差仪", lines[1]);
        Assert.StartsWith("类型,名称,时间,状态,X,Y,Z,L*,a*,b*,C*,h,HEX,R,G,B,ΔL,Δa,Δb,ΔE76,ΔE00", lines[6]);
        var row = Assert.Single(lines[7..]);
        // XYZ print with three decimals and L*, a*, b* with two; R, G and B are 127 each, matching
        // #7F7F7F. Columns after these are not checked.
        Assert.StartsWith("sample,色样1,2024-03-01 12:00:00,pass,20.100,21.200,22.300,51.20,0.50,-0.25,0.00,0.00,#7F7F7F,127,127,127,", row);
    }
}
