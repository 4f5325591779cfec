/*
 * Header bar that re-raises its three button clicks (calibrate, measure standard, measure sample)
 * as public events. Each event passes the original button sender and routed event args unchanged,
 * so a parent can react without reaching into the control.
 */
namespace 光泽度Pro.Views.Products.Gloss;

public partial class GlossWorkspaceHeaderPanel : System.Windows.Controls.UserControl
{
    public event System.Windows.RoutedEventHandler? CalibrateRequested;

    public event System.Windows.RoutedEventHandler? MeasureStandardRequested;

    public event System.Windows.RoutedEventHandler? MeasureSampleRequested;

    public GlossWorkspaceHeaderPanel()
    {
        this.InitializeComponent();
    }

    private void CalibrateButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        CalibrateRequested?.Invoke(sender, e);
    }

    private void MeasureStandardButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        MeasureStandardRequested?.Invoke(sender, e);
    }

    private void MeasureSampleButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        MeasureSampleRequested?.Invoke(sender, e);
    }
}
