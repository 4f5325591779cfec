/*
 * Carries the text a user enters for one quality report. Every field starts empty; the PDF shows
 * blank header fields and remarks as a dash, while signer names print exactly as entered.
 */
namespace 光泽度Pro.Service;

/// <summary>
/// 质检报告信息（报告信息对话框填写）。
/// </summary>
public class QualityReportInfo
{
    public string CustomerName { get; set; } = "";
    public string SampleName { get; set; } = "";
    public string BatchNumber { get; set; } = "";
    public string InspectionDate { get; set; } = "";
    public string Inspector { get; set; } = "";
    public string Reviewer { get; set; } = "";
    /// <summary>
    /// Printed only in the signature block at the end of the report, never among the header fields.
    /// </summary>
    public string Approver { get; set; } = "";
    public string Environment { get; set; } = "";
    public string Location { get; set; } = "";
    public string Remarks { get; set; } = "";
}
