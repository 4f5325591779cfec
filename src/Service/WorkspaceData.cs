/*
 * Plain data classes making up the saved workspace. One WorkspaceData holds every ProjectData, and
 * each project holds its measurement and standard lists, optional colorimeter data, and the QC
 * standards and records that QualityReportService filters by product key. Initializers give a new
 * instance empty strings, empty lists and default tolerances instead of nulls. Properties declared
 * nullable are the ones that may be absent.
 */
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Service;

/// <summary>
/// 工作区存档：全部项目与上次的设备、语言、波特率。
/// </summary>
public class WorkspaceData
{
    public int SchemaVersion { get; set; } = 3;
    public string? ActiveProjectId { get; set; }
    /// <summary>
    /// Holds the string key from ProductRegistry.ToKey, not the enum value.
    /// </summary>
    public string ActiveProductKind { get; set; } = ProductRegistry.ToKey(ProductKind.Gloss);
    public string CurrentLanguage { get; set; } = "zh";
    public int SerialBaudRate { get; set; } = 115200;
    /// <summary>
    /// A different type from ProjectData.LastDevice, which the report header reads.
    /// </summary>
    public DeviceData LastDevice { get; set; } = new();
    public List<ProjectData> Projects { get; set; } = new();
    public DateTime? LastSyncedAt { get; set; }
}

/// <summary>
/// 项目存档：光泽度测量与标准品、色度计数据、通用质检记录和设置。
/// </summary>
public class ProjectData
{
    public string Id { get; set; } = "";
    public string? CloudId { get; set; }
    /// <summary>
    /// Stored as text; an empty string until it is set.
    /// </summary>
    public string ProductKind { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// FindStandard uses this id for every product except the colorimeter. When it matches no QC
    /// standard, the first one is used.
    /// </summary>
    public string? StandardMeasurementId { get; set; }
    /// <summary>
    /// All three timestamps take local time when the instance is constructed.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public DateTime SaveDate { get; set; } = DateTime.Now;
    public bool IsActive { get; set; }
    /// <summary>
    /// Each of these per-project tolerances defaults to 2.0.
    /// </summary>
    public double Tolerance20 { get; set; } = 2.0;
    public double Tolerance60 { get; set; } = 2.0;
    public double Tolerance85 { get; set; } = 2.0;
    public double Gloss20 { get; set; }
    public double Gloss60 { get; set; }
    public double Gloss85 { get; set; }
    public double HazeFactor { get; set; } = 0.12;
    public MeasurementData LatestMeasurement { get; set; } = new();
    public List<MeasurementData> Measurements { get; set; } = new();
    public List<MeasurementData> Standards { get; set; } = new();
    /// <summary>
    /// May be null; for a colorimeter FindStandard then has no id and falls back to the first
    /// standard.
    /// </summary>
    public ColorimeterProjectData? ColorimeterData { get; set; }
    /// <summary>
    /// The PDF header prints ModelName and SerialNumber from here.
    /// </summary>
    public DeviceInfoData LastDevice { get; set; } = new();
    public ProductSettingsData Settings { get; set; } = new();
    /// <summary>
    /// The report keeps entries whose ProductKind matches the product key, ignoring case, so one
    /// project can hold entries for several products.
    /// </summary>
    public List<StandardSampleData> QcStandards { get; set; } = new();
    public List<MeasurementRecordData> QcMeasurements { get; set; } = new();
}

/// <summary>
/// 光泽度/反射率/透光率测量记录存档（MeasurementItem 的存储形式）。
/// </summary>
public class MeasurementData
{
    public string Id { get; set; } = "";
    public string? CloudId { get; set; }
    public string Name { get; set; } = "";
    public string Timestamp { get; set; } = "";
    /// <summary>
    /// New records count as samples unless set otherwise.
    /// </summary>
    public string Type { get; set; } = "sample";
    public string Status { get; set; } = "";
    public string Status20 { get; set; } = "";
    public string Status60 { get; set; } = "";
    public string Status85 { get; set; } = "";
    public string Channel { get; set; } = "";
    public double Angle20 { get; set; }
    public double Angle60 { get; set; }
    public double Angle85 { get; set; }
    public double Tolerance20 { get; set; } = 2.0;
    public double Tolerance60 { get; set; } = 2.0;
    public double Tolerance85 { get; set; } = 2.0;
    public bool IsSelected { get; set; }
}

/// <summary>
/// 上次连接的设备。
/// </summary>
public class DeviceData
{
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    /// <summary>
    /// Stays default(DateTime) when no calibration time was set.
    /// </summary>
    public DateTime LastCalibration { get; set; }
    public int BatteryLevel { get; set; }
}

/// <summary>
/// 项目中的色度计设置与记录；容差可缺省，读取时回退到 Tolerance。
/// </summary>
public class ColorimeterProjectData
{
    public string? StandardMeasurementId { get; set; }
    public double Tolerance { get; set; } = 1.0;
    public string Formula { get; set; } = "";
    public string ColorSpace { get; set; } = "";
    public string Illuminant { get; set; } = "";
    public string Observer { get; set; } = "";
    public string SampleNameSeed { get; set; } = "";
    public string StandardNameSeed { get; set; } = "";
    public string HistoryColumnPresetKey { get; set; } = "";
    public int? SecondIlluminantCode { get; set; }
    public int? SecondObserverCode { get; set; }
    public int? LanguageCode { get; set; }
    public double? DeltaE76Tolerance { get; set; }
    public double? CmcTolerance { get; set; }
    public double? DeltaE00Tolerance { get; set; }
    public double? DeltaE94Tolerance { get; set; }
    /// <summary>
    /// Null and an empty list remain distinguishable here.
    /// </summary>
    public List<HistoryColumnPreferenceData>? HistoryColumns { get; set; }
    public ColorimeterMeasurementData? LatestMeasurement { get; set; }
    public List<ColorimeterMeasurementData> Measurements { get; set; } = new();
}

/// <summary>
/// 色度计测量记录存档（ColorimeterMeasurementItem 的存储形式）。
/// </summary>
public class ColorimeterMeasurementData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public string Type { get; set; } = "sample";
    public string Status { get; set; } = "";
    public string Illuminant { get; set; } = "";
    public string Observer { get; set; } = "";
    public string Formula { get; set; } = "";
    public string Hex { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double L { get; set; }
    public double A { get; set; }
    public double B { get; set; }
    public double C { get; set; }
    public double H { get; set; }
    public double DeltaL { get; set; }
    public double DeltaA { get; set; }
    public double DeltaB { get; set; }
    public double DeltaE76 { get; set; }
    public double DeltaE00 { get; set; }
    public double DeltaECmc { get; set; }
    public double DeltaE94 { get; set; }
    public int RetestCount { get; set; }
    /// <summary>
    /// Starts as an empty list but is nullable, so readers must handle both null and empty.
    /// </summary>
    public List<double>? Spectrum { get; set; } = new();
}
