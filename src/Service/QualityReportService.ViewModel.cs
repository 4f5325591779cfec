/*
 * Builds report data from the view model's active project, product kind and a snapshot of its
 * measurement list, stamps it with the current local time, then writes the PDF.
 */
using 光泽度Pro.ViewModel;

namespace 光泽度Pro.Service;

/// <summary>
/// QualityReportService 中读取 MainViewModel 的部分：只收集当前项目的数据。
/// </summary>
public partial class QualityReportService
{
    public void ExportToPdf(MainViewModel viewModel, string filePath, QualityReportInfo info)
    {
        var data = CreateReportData(
            viewModel.CreateActiveProjectExportData(),
            viewModel.ActiveProductKind,
            viewModel.Measurements.ToList(),
            info,
            DateTime.Now);
        ExportToPdf(data, filePath);
    }
}
