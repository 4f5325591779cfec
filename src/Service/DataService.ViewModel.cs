using System.Globalization;
using System.IO;
using System.Text;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro.Service;

/// <summary>
/// DataService 中读取 MainViewModel 的部分：保存当前项目、旧版光泽度 CSV 导出。
/// </summary>
public partial class DataService
{
    public void SaveProject(MainViewModel viewModel, string projectName)
    {
        SaveProjectData(viewModel.CreateActiveProjectExportData(), projectName);
    }

    /// <summary>
    /// 通用质检导出不可用时的回退：当前项目的光泽度测量表。
    /// </summary>
    public void ExportToCsv(MainViewModel viewModel, string filePath)
    {
        using var writer = new StreamWriter(filePath, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        CommonQcCsvExporter.WriteCsvRow(writer, "项目名称", viewModel.ActiveProject?.Name ?? "");
        CommonQcCsvExporter.WriteCsvRow(writer, "导出时间", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        writer.WriteLine();
        CommonQcCsvExporter.WriteCsvRow(writer, "类型", "名称", "时间", "状态", "20°(GU)", "60°(GU)", "85°(GU)");
        foreach (var item in viewModel.Measurements)
        {
            CommonQcCsvExporter.WriteCsvRow(writer,
                item.Type,
                item.Name,
                item.Timestamp,
                item.Status,
                item.Angle20.ToString("0.0", CultureInfo.InvariantCulture),
                item.Angle60.ToString("0.0", CultureInfo.InvariantCulture),
                item.Angle85.ToString("0.0", CultureInfo.InvariantCulture));
        }
    }
}
