/*
 * Container that forwards its child panels' requests upward as its own events: header buttons,
 * report generation from the trend panel, and export, rename and delete from the history panel.
 * Routed-event relays pass the child's sender and args through unchanged, while the two history
 * relays put this panel in as the sender. It also passes the measurement update animation call on
 * to the result panel.
 */
namespace 光泽度Pro.Views.Products.Gloss;

public partial class GlossWorkspacePanel : System.Windows.Controls.UserControl
{
    public event System.Windows.RoutedEventHandler? CalibrateRequested;

    public event System.Windows.RoutedEventHandler? MeasureStandardRequested;

    public event System.Windows.RoutedEventHandler? MeasureSampleRequested;

    public event System.Windows.RoutedEventHandler? GenerateReportRequested;

    public event System.Windows.RoutedEventHandler? ExportRequested;

    public event System.EventHandler<光泽度Pro.Core.Qc.MeasurementRecordData>? HistoryMeasurementNameCommitted;

    public event System.EventHandler<光泽度Pro.Core.Qc.MeasurementRecordData>? HistoryMeasurementDeleteRequested;

    public GlossWorkspacePanel()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Lets callers start the result panel's animation without reaching into the inner panel.
    /// </summary>
    public void BeginMeasurementUpdateAnimation()
    {
        this.MeasurementResultPanel.BeginMeasurementUpdateAnimation();
    }

    private void GlossWorkspaceHeaderPanel_CalibrateRequested(object sender, System.Windows.RoutedEventArgs e)
    {
        CalibrateRequested?.Invoke(sender, e);
    }

    private void GlossWorkspaceHeaderPanel_MeasureStandardRequested(object sender, System.Windows.RoutedEventArgs e)
    {
        MeasureStandardRequested?.Invoke(sender, e);
    }

    private void GlossWorkspaceHeaderPanel_MeasureSampleRequested(object sender, System.Windows.RoutedEventArgs e)
    {
        MeasureSampleRequested?.Invoke(sender, e);
    }

    private void GlossTrendQualityPanel_GenerateReportRequested(object sender, System.Windows.RoutedEventArgs e)
    {
        GenerateReportRequested?.Invoke(sender, e);
    }

    private void MeasurementHistoryPanel_ExportRequested(object sender, System.Windows.RoutedEventArgs e)
    {
        ExportRequested?.Invoke(sender, e);
    }

    /// <summary>
    /// The sender is replaced with this panel, so subscribers see the workspace as the source; the
    /// record is passed through as it is.
    /// </summary>
    private void MeasurementHistoryPanel_MeasurementNameCommitted(object? sender, 光泽度Pro.Core.Qc.MeasurementRecordData e)
    {
        HistoryMeasurementNameCommitted?.Invoke(this, e);
    }

    private void MeasurementHistoryPanel_DeleteMeasurementRequested(object? sender, 光泽度Pro.Core.Qc.MeasurementRecordData e)
    {
        HistoryMeasurementDeleteRequested?.Invoke(this, e);
    }
}
