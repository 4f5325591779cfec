/*
 * Re-raises the hosted history panel's name-commit, delete and retest events with this window as
 * the sender, so the owner subscribes here instead of on the panel. The window keeps no state and
 * passes each record on unchanged.
 */
using System.Windows;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Views.Products.Colorimeter;

/// <summary>
/// 色差测量记录的最大化窗口：承载通用测量记录面板（显示重测、隐藏最大化），转发其三个事件。
/// </summary>
public partial class ColorimeterHistoryWindow : Window
{
    public ColorimeterHistoryWindow()
    {
        InitializeComponent();
    }

    public event EventHandler<MeasurementRecordData>? MeasurementNameCommitted;
    public event EventHandler<MeasurementRecordData>? DeleteMeasurementRequested;
    public event EventHandler<MeasurementRecordData>? RetestMeasurementRequested;

    private void HistoryPanel_MeasurementNameCommitted(object? sender, MeasurementRecordData record)
        => MeasurementNameCommitted?.Invoke(this, record);

    private void HistoryPanel_DeleteMeasurementRequested(object? sender, MeasurementRecordData record)
        => DeleteMeasurementRequested?.Invoke(this, record);

    private void HistoryPanel_RetestMeasurementRequested(object? sender, MeasurementRecordData record)
        => RetestMeasurementRequested?.Invoke(this, record);
}
