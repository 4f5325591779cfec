/*
 * Holds the colorimeter device panel's info summary, last frame summary and event log for binding,
 * and replaces them together through Update.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace 光泽度Pro.ViewModel;

public sealed class ColorimeterDeviceViewModel : ObservableObject
{
    private string _deviceInfoSummary = "";
    private string _lastFrameSummary = "";
    private System.Collections.ObjectModel.ObservableCollection<ColorimeterEventLogItem> _eventLogs = new();
    private bool _hasEventLogs;

    public string DeviceInfoSummary
    {
        get => _deviceInfoSummary;
        private set => SetProperty(ref _deviceInfoSummary, value);
    }

    public string LastFrameSummary
    {
        get => _lastFrameSummary;
        private set => SetProperty(ref _lastFrameSummary, value);
    }

    public System.Collections.ObjectModel.ObservableCollection<ColorimeterEventLogItem> EventLogs
    {
        get => _eventLogs;
        private set => SetProperty(ref _eventLogs, value);
    }

    public bool HasEventLogs
    {
        get => _hasEventLogs;
        private set => SetProperty(ref _hasEventLogs, value);
    }

    /// <summary>
    /// Assigns all three values, raising change notifications only for those that differ, then
    /// recomputes HasEventLogs from the new collection.
    /// </summary>
    public void Update(
        string deviceInfoSummary,
        string lastFrameSummary,
        System.Collections.ObjectModel.ObservableCollection<ColorimeterEventLogItem> eventLogs)
    {
        DeviceInfoSummary = deviceInfoSummary;
        LastFrameSummary = lastFrameSummary;
        EventLogs = eventLogs;
        RefreshEventLogState();
    }

    /// <summary>
    /// HasEventLogs is recomputed only here and in Update; the collection itself is not observed,
    /// so adding or removing log items needs a call to this method.
    /// </summary>
    public void RefreshEventLogState()
    {
        HasEventLogs = EventLogs.Count > 0;
    }
}
