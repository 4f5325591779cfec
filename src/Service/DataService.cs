using System.IO;
using System.Text;
using System.Text.Json;
using 光泽度Pro.Core.Products;

namespace 光泽度Pro.Service;

/// <summary>
/// 本地数据：工作区存档（workspace.json）、CSV 导出与单个项目的保存/读取。
/// 文件位于 我的文档\光泽度Pro\Data\。
/// </summary>
public partial class DataService
{
    private const string WorkspaceFileName = "workspace.json";
    private const string ProjectsFolderName = "Projects";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    // 自动保存在后台线程，强制保存在界面线程：同一时刻只写一次。
    private static readonly object WorkspaceLock = new();

    private readonly string _dataDirectory;

    public DataService(string? dataDirectory = null)
    {
        _dataDirectory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "光泽度Pro",
            "Data");
    }

    private string WorkspaceFilePath => Path.Combine(_dataDirectory, WorkspaceFileName);

    private string ProjectsDirectory => Path.Combine(_dataDirectory, ProjectsFolderName);

    /// <summary>
    /// 读取工作区；文件不存在或无法读取时返回 null（由调用方创建默认工作区），读不出的文件另存为 workspace.json.unreadable。
    /// </summary>
    public WorkspaceData? LoadWorkspace()
    {
        lock (WorkspaceLock)
        {
            try
            {
                if (!File.Exists(WorkspaceFilePath))
                {
                    return null;
                }

                var json = File.ReadAllText(WorkspaceFilePath, Encoding.UTF8);
                return JsonSerializer.Deserialize<WorkspaceData>(json, JsonOptions);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // 读不出的存档另存一份，随后保存的默认工作区不会把它覆盖掉
                File.Copy(WorkspaceFilePath, WorkspaceFilePath + ".unreadable", overwrite: true);
                return null;
            }
        }
    }

    /// <summary>
    /// 保存工作区：先写临时文件再替换，写到一半不会留下残缺的存档。
    /// </summary>
    public void SaveWorkspace(WorkspaceData workspace)
    {
        lock (WorkspaceLock)
        {
            WriteJsonAtomically(WorkspaceFilePath, workspace);
        }
    }

    /// <summary>
    /// 按产品导出通用质检 CSV：只含该产品的标准品与测量记录。
    /// </summary>
    public void ExportCommonQcToCsv(ProjectData project, string filePath, ProductKind productKind)
    {
        var productKey = ProductRegistry.ToKey(productKind);
        CommonQcCsvExporter.ExportToFile(
            filePath,
            project.ProjectName,
            ProductRegistry.Get(productKind),
            project.QcStandards.Where(item => string.Equals(item.ProductKind, productKey, StringComparison.OrdinalIgnoreCase)),
            project.QcMeasurements.Where(item => string.Equals(item.ProductKind, productKey, StringComparison.OrdinalIgnoreCase)),
            project.LastDevice);
    }

    public List<string> GetSavedProjects()
    {
        if (!Directory.Exists(ProjectsDirectory))
        {
            return new List<string>();
        }

        return new DirectoryInfo(ProjectsDirectory)
            .GetFiles("*.json")
            .OrderByDescending(file => file.LastWriteTime)
            .Select(file => Path.GetFileNameWithoutExtension(file.Name))
            .ToList();
    }

    public ProjectData? LoadProject(string projectName)
    {
        var path = GetProjectFilePath(projectName);
        if (!File.Exists(path))
        {
            return null;
        }

        return JsonSerializer.Deserialize<ProjectData>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
    }

    private void SaveProjectData(ProjectData project, string projectName)
    {
        project.SaveDate = DateTime.Now;
        WriteJsonAtomically(GetProjectFilePath(projectName), project);
    }

    private string GetProjectFilePath(string projectName)
    {
        var safeName = string.Join("_", projectName.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(ProjectsDirectory, safeName + ".json");
    }

    private static void WriteJsonAtomically<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false));
        File.Move(tempPath, path, overwrite: true);
    }
}
