/*
 * Holds the smart input bridge's settings and pushes them to a UI through property-change
 * notifications, then hands each measurement to the injected service for preview and sending.
 * Every bound setting property reads and writes one shared settings object, and SetSetting raises
 * the notifications for it and for the properties derived from it. Named profiles live in an
 * observable list, and every change to that list is copied back into the settings as clones. A
 * send first waits through an optional countdown that an emergency stop can cancel, and only one
 * send can be waiting or running at a time. A queue lets measurements be held and sent one by one
 * later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using 光泽度Pro.Core.InputBridge.Models;
using 光泽度Pro.Core.InputBridge.Services;
using 光泽度Pro.Core.Products;

namespace 光泽度Pro.ViewModel.InputBridge;

/// <summary>
/// View model for the input bridge page; its settings can be exchanged with callers as clones
/// through CreateSettingsSnapshot and ApplySettings.
/// </summary>
public sealed class InputBridgeViewModel : ObservableObject
{
    private readonly InputBridgeService _service;
    private readonly InputBridgeHistoryStore _historyStore;
    private readonly IForegroundWindowService _foregroundWindowService;
    /// <summary>
    /// Read once at construction and compared with the foreground window's process so that this
    /// application's own window is not reported as the target.
    /// </summary>
    private readonly string _currentProcessName = Process.GetCurrentProcess().ProcessName;
    /// <summary>
    /// Non-null only while a SendAsync call is counting down or sending; it acts as the busy flag
    /// and is the source that EmergencyStop cancels.
    /// </summary>
    private CancellationTokenSource? _pendingOutputCancellation;
    /// <summary>
    /// Single store for every setting property; ApplySettings replaces it with a clone, so outside
    /// copies never alias it.
    /// </summary>
    private InputBridgeSettingsData _settings = new();
    private string _previewText = "";
    private string _lastStatusText = "等待发送";
    private string _currentForegroundWindowText = "未检测到前台窗口";
    private string _currentForegroundWindowTitle = "";
    private string _currentForegroundProcessName = "";
    private InputBridgeProfileData? _selectedProfile;

    /// <summary>
    /// Parameterless constructor for designers or XAML; it builds the default service and history
    /// store and chains to the full constructor.
    /// </summary>
    public InputBridgeViewModel()
        : this(new InputBridgeService(), new InputBridgeHistoryStore())
    {
    }

    public InputBridgeViewModel(InputBridgeService service, InputBridgeHistoryStore historyStore)
        : this(service, historyStore, new ForegroundWindowService())
    {
    }

    /// <summary>
    /// The queue handler is attached before anything else runs, so the queue count shown is always
    /// current. Built-in profiles are added next and synced into the settings. The first foreground
    /// refresh always fills the window fields, because the own-window skip needs a process name
    /// that was captured earlier.
    /// </summary>
    public InputBridgeViewModel(InputBridgeService service, InputBridgeHistoryStore historyStore, IForegroundWindowService foregroundWindowService)
    {
        _service = service;
        _historyStore = historyStore;
        _foregroundWindowService = foregroundWindowService;
        QueueItems.CollectionChanged += QueueItems_CollectionChanged;
        EnsureDefaultProfiles();
        RefreshForegroundWindowInfo();
    }

    public ObservableCollection<InputBridgeProfileData> Profiles { get; } = new();
    public ObservableCollection<InputBridgeQueueItem> QueueItems { get; } = new();
    /// <summary>
    /// The keys here are the same strings that IsCsvChannel, IsHttpApiChannel, IsTcpChannel and
    /// ChannelHint compare against OutputChannel.
    /// </summary>
    public IReadOnlyList<InputBridgeChannelOption> ChannelOptions { get; } = new InputBridgeChannelOption[]
    {
        new("keyboard", "填入当前软件/网页输入框"),
        new("clipboard", "粘贴到 Excel/表格"),
        new("csv", "保存成 CSV 文件"),
        new("excel-active", "写入已打开的 Excel"),
        new("http-api", "上传到系统接口 HTTP"),
        new("tcp", "发送到网关/旧系统 TCP")
    };

    /// <summary>
    /// The same five verbs that NormalizeHttpMethod accepts; any other value is stored as POST.
    /// </summary>
    public IReadOnlyList<string> HttpMethodOptions { get; } = new[] { "POST", "PUT", "PATCH", "GET", "DELETE" };
    /// <summary>
    /// Only F6 to F12 are offered for picking, yet NormalizeHotkey accepts F1 to F24 when a value
    /// is set in code.
    /// </summary>
    public IReadOnlyList<string> HotkeyOptions { get; } = new[] { "F6", "F7", "F8", "F9", "F10", "F11", "F12" };

    /// <summary>
    /// Each setting property below follows one pattern. The getter reads the field on _settings,
    /// and the setter passes the old value, the new value (clamped or normalized first where
    /// needed) and a write-back lambda to SetSetting.
    /// </summary>
    public bool Enabled
    {
        get => _settings.Enabled;
        set => SetSetting(_settings.Enabled, value, item => _settings.Enabled = item);
    }

    public string ProfileName
    {
        get => _settings.ProfileName;
        set => SetSetting(_settings.ProfileName, value, item => _settings.ProfileName = item);
    }

    public string OutputTemplate
    {
        get => _settings.OutputTemplate;
        set => SetSetting(_settings.OutputTemplate, value, item => _settings.OutputTemplate = item);
    }

    public string OutputChannel
    {
        get => _settings.OutputChannel;
        set => SetSetting(_settings.OutputChannel, value, item => _settings.OutputChannel = item);
    }

    public int DecimalPlaces
    {
        get => _settings.DecimalPlaces;
        // The value is clamped before the comparison. Setting 9 stores 6 and setting -1 stores 0,
        // and setting 9 when the value is already 6 raises no notification.
        set => SetSetting(_settings.DecimalPlaces, Math.Clamp(value, 0, 6), item => _settings.DecimalPlaces = item);
    }

    public bool IncludeUnit
    {
        get => _settings.IncludeUnit;
        set => SetSetting(_settings.IncludeUnit, value, item => _settings.IncludeUnit = item);
    }

    public bool TargetWindowEnabled
    {
        get => _settings.TargetWindowEnabled;
        set => SetSetting(_settings.TargetWindowEnabled, value, item => _settings.TargetWindowEnabled = item);
    }

    /// <summary>
    /// Stored as the TriggerMode string, and only "auto", in any letter case, reads as true. The
    /// setter bypasses SetSetting, so it raises its own notifications for the run-state text and
    /// colour that depend on it.
    /// </summary>
    public bool AutoOutput
    {
        get => string.Equals(_settings.TriggerMode, "auto", StringComparison.OrdinalIgnoreCase);
        set
        {
            var triggerMode = value ? "auto" : "manual";
            // An unrecognised stored TriggerMode does not match "manual", so setting false still
            // writes "manual" and notifies.
            if (string.Equals(_settings.TriggerMode, triggerMode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _settings.TriggerMode = triggerMode;
            OnPropertyChanged(nameof(AutoOutput));
            OnPropertyChanged(nameof(RunStateText));
            OnPropertyChanged(nameof(RunStateBrush));
        }
    }

    public string TargetWindowTitle
    {
        get => _settings.TargetWindowTitle;
        set => SetSetting(_settings.TargetWindowTitle, value, item => _settings.TargetWindowTitle = item);
    }

    public bool TargetProcessEnabled
    {
        get => _settings.TargetProcessEnabled;
        set => SetSetting(_settings.TargetProcessEnabled, value, item => _settings.TargetProcessEnabled = item);
    }

    public string TargetProcessName
    {
        get => _settings.TargetProcessName;
        set => SetSetting(_settings.TargetProcessName, value, item => _settings.TargetProcessName = item);
    }

    public bool OnlyPass
    {
        get => _settings.OnlyPass;
        set => SetSetting(_settings.OnlyPass, value, item => _settings.OnlyPass = item);
    }

    public bool DuplicateFilterEnabled
    {
        get => _settings.DuplicateFilterEnabled;
        set => SetSetting(_settings.DuplicateFilterEnabled, value, item => _settings.DuplicateFilterEnabled = item);
    }

    /// <summary>
    /// Handled by hand rather than through SetSetting because the pause button caption and the
    /// run-state text and colour all change with it.
    /// </summary>
    public bool IsPaused
    {
        get => _settings.IsPaused;
        set
        {
            if (_settings.IsPaused == value)
            {
                return;
            }

            _settings.IsPaused = value;
            OnPropertyChanged(nameof(IsPaused));
            OnPropertyChanged(nameof(PauseButtonText));
            OnPropertyChanged(nameof(RunStateText));
            OnPropertyChanged(nameof(RunStateBrush));
        }
    }

    public string CsvFilePath
    {
        get => _settings.CsvFilePath;
        set => SetSetting(_settings.CsvFilePath, value, item => _settings.CsvFilePath = item);
    }

    public string HttpUrl
    {
        get => _settings.HttpUrl;
        set => SetSetting(_settings.HttpUrl, value, item => _settings.HttpUrl = item);
    }

    public string HttpMethod
    {
        get => _settings.HttpMethod;
        // For example, " put " is stored as "PUT", while "HEAD" or an empty value is stored as
        // "POST".
        set => SetSetting(_settings.HttpMethod, NormalizeHttpMethod(value), item => _settings.HttpMethod = item);
    }

    public string HttpHeaders
    {
        get => _settings.HttpHeaders;
        set => SetSetting(_settings.HttpHeaders, value, item => _settings.HttpHeaders = item);
    }

    public string HttpBodyTemplate
    {
        get => _settings.HttpBodyTemplate;
        set => SetSetting(_settings.HttpBodyTemplate, value, item => _settings.HttpBodyTemplate = item);
    }

    public string HttpContentType
    {
        get => _settings.HttpContentType;
        set => SetSetting(_settings.HttpContentType, value, item => _settings.HttpContentType = item);
    }

    public int HttpTimeoutSeconds
    {
        get => _settings.HttpTimeoutSeconds;
        // The HTTP and TCP timeouts are both limited to 1 to 60 seconds, so a zero or negative
        // timeout can never be stored.
        set => SetSetting(_settings.HttpTimeoutSeconds, Math.Clamp(value, 1, 60), item => _settings.HttpTimeoutSeconds = item);
    }

    public string TcpHost
    {
        get => _settings.TcpHost;
        set => SetSetting(_settings.TcpHost, value, item => _settings.TcpHost = item);
    }

    public int TcpPort
    {
        get => _settings.TcpPort;
        // Clamped to the valid TCP port range; 0 is allowed and stored as given.
        set => SetSetting(_settings.TcpPort, Math.Clamp(value, 0, 65535), item => _settings.TcpPort = item);
    }

    public string TcpPayloadTemplate
    {
        get => _settings.TcpPayloadTemplate;
        set => SetSetting(_settings.TcpPayloadTemplate, value, item => _settings.TcpPayloadTemplate = item);
    }

    public int TcpTimeoutSeconds
    {
        get => _settings.TcpTimeoutSeconds;
        set => SetSetting(_settings.TcpTimeoutSeconds, Math.Clamp(value, 1, 60), item => _settings.TcpTimeoutSeconds = item);
    }

    public bool TcpAppendNewLine
    {
        get => _settings.TcpAppendNewLine;
        set => SetSetting(_settings.TcpAppendNewLine, value, item => _settings.TcpAppendNewLine = item);
    }

    public int OutputCountdownSeconds
    {
        get => _settings.OutputCountdownSeconds;
        // Limited to 0 to 10 seconds; WaitForCountdownAsync clamps again because ApplySettings can
        // load an unclamped value directly.
        set => SetSetting(_settings.OutputCountdownSeconds, Math.Clamp(value, 0, 10), item => _settings.OutputCountdownSeconds = item);
    }

    public string SendHotkey
    {
        get => _settings.SendHotkey;
        // Each hotkey falls back to its own default (F8 send, F9 pause, F10 emergency stop) when
        // the value is blank or not F1 to F24.
        set => SetSetting(_settings.SendHotkey, NormalizeHotkey(value, "F8"), item => _settings.SendHotkey = item);
    }

    public string PauseHotkey
    {
        get => _settings.PauseHotkey;
        set => SetSetting(_settings.PauseHotkey, NormalizeHotkey(value, "F9"), item => _settings.PauseHotkey = item);
    }

    public string EmergencyStopHotkey
    {
        get => _settings.EmergencyStopHotkey;
        set => SetSetting(_settings.EmergencyStopHotkey, NormalizeHotkey(value, "F10"), item => _settings.EmergencyStopHotkey = item);
    }

    /// <summary>
    /// The status and preview properties below are set only by this class and hold display text,
    /// not settings.
    /// </summary>
    public string PreviewText
    {
        get => _previewText;
        private set => SetProperty(ref _previewText, value);
    }

    public string LastStatusText
    {
        get => _lastStatusText;
        private set => SetProperty(ref _lastStatusText, value);
    }

    public string CurrentForegroundWindowText
    {
        get => _currentForegroundWindowText;
        private set => SetProperty(ref _currentForegroundWindowText, value);
    }

    public string CurrentForegroundWindowTitle
    {
        get => _currentForegroundWindowTitle;
        private set => SetProperty(ref _currentForegroundWindowTitle, value);
    }

    public string CurrentForegroundProcessName
    {
        get => _currentForegroundProcessName;
        private set => SetProperty(ref _currentForegroundProcessName, value);
    }

    /// <summary>
    /// These display properties are derived, so they are never stored; SetSetting, the AutoOutput
    /// and IsPaused setters and NotifyAllSettingsChanged raise their change events.
    /// </summary>
    public string PauseButtonText => IsPaused ? "继续" : "暂停";
    /// <summary>
    /// Checked in priority order: disabled, then paused, then auto, then manual. A paused but
    /// disabled bridge therefore shows "未启用".
    /// </summary>
    public string RunStateText => !Enabled ? "未启用" : IsPaused ? "已暂停，不会自动输出" : AutoOutput ? "自动输出运行中" : "手动发送模式";
    /// <summary>
    /// Hex colour strings for binding: grey when disabled, red when paused, and green in both auto
    /// and manual mode.
    /// </summary>
    public string RunStateBrush => !Enabled ? "#64748B" : IsPaused ? "#DC2626" : "#16A34A";
    public string QueueSummaryText => $"队列中共 {QueueItems.Count} 条数据";
    public bool IsCsvChannel => string.Equals(OutputChannel, "csv", StringComparison.OrdinalIgnoreCase);
    public bool IsHttpApiChannel => string.Equals(OutputChannel, "http-api", StringComparison.OrdinalIgnoreCase);
    public bool IsTcpChannel => string.Equals(OutputChannel, "tcp", StringComparison.OrdinalIgnoreCase);
    public bool IsStandardTemplateChannel => !IsHttpApiChannel && !IsTcpChannel;
    /// <summary>
    /// Falls back to the raw channel key when it matches no option.
    /// </summary>
    public string SelectedChannelLabel => ChannelOptions.FirstOrDefault(item => string.Equals(item.Key, OutputChannel, StringComparison.OrdinalIgnoreCase))?.Label ?? OutputChannel;
    /// <summary>
    /// This switch matches the keys exactly and is case-sensitive, unlike the case-insensitive
    /// IsXxxChannel checks, so a key such as "CSV" gets the generic hint.
    /// </summary>
    public string ChannelHint => OutputChannel switch
    {
        "keyboard" => "适合客户软件、网页表单或旧系统只有输入框的场景。",
        "clipboard" => "适合 Excel、网页表格或支持粘贴的一行录入场景。",
        "csv" => "适合离线归档、后续批量导入或接口暂时未开放的场景。",
        "excel-active" => "适合客户使用固定 Excel 模板，直接写入当前活动工作簿。",
        "http-api" => "适合 MES、ERP、LIMS、云平台或客户已有 Web 接口。",
        "tcp" => "适合 Socket 网关、旧 MES、SCADA 或工控中间件。",
        _ => "选择输出方式后，只显示该方式需要配置的内容。"
    };

    /// <summary>
    /// Only records the choice; the profile's values reach the settings only when
    /// ApplySelectedProfile or ApplyProductDefaults copies them.
    /// </summary>
    public InputBridgeProfileData? SelectedProfile
    {
        get => _selectedProfile;
        set => SetProperty(ref _selectedProfile, value);
    }

    public InputBridgeSettingsData CreateSettingsSnapshot()
    {
        return _settings.Clone();
    }

    /// <summary>
    /// The profile list is rebuilt from clones, so editing a profile item does not change the
    /// incoming settings. Missing built-ins are re-added, which also writes the merged list back
    /// into _settings.Profiles. The selection goes to the profile whose name matches ProfileName,
    /// or else to the first one. Because the fields were replaced directly and not through the
    /// setters, every property is re-announced at the end.
    /// </summary>
    public void ApplySettings(InputBridgeSettingsData settings)
    {
        _settings = settings.Clone();
        Profiles.Clear();
        foreach (var profile in _settings.Profiles.Select(item => item.Clone()))
        {
            Profiles.Add(profile);
        }

        EnsureDefaultProfiles();
        SelectedProfile = Profiles.FirstOrDefault(item => string.Equals(item.Name, _settings.ProfileName, StringComparison.OrdinalIgnoreCase))
            ?? Profiles.FirstOrDefault();
        NotifyAllSettingsChanged();
    }

    /// <summary>
    /// Unknown is treated as Gloss. The product's built-in profile is applied only when the current
    /// template belongs to a different product or is a bare value template. That keeps a user's
    /// custom template for the same product.
    /// </summary>
    public void ApplyProductDefaults(ProductKind productKind)
    {
        EnsureDefaultProfiles();
        var target = productKind == ProductKind.Unknown ? ProductKind.Gloss : productKind;
        if (!ShouldApplyProductProfile(target, OutputTemplate))
        {
            return;
        }

        var profileName = GetDefaultProfileName(target);
        var profile = Profiles.FirstOrDefault(item => string.Equals(item.Name, profileName, StringComparison.OrdinalIgnoreCase));
        // The built-in may have been deleted since EnsureDefaultProfiles ran only if another call
        // removed it in between; when it is absent nothing changes.
        if (profile is null)
        {
            return;
        }

        ApplyProfile(profile);
        SelectedProfile = profile;
        // ApplyProfile has already raised per-property events, and the full notification
        // afterwards also covers derived properties such as PauseButtonText.
        SyncProfilesToSettings();
        NotifyAllSettingsChanged();
    }

    public void RefreshPreview(InputBridgeContext context)
    {
        PreviewText = _service.BuildPreview(_settings, context);
    }

    /// <summary>
    /// Only one send may be waiting or sending at a time. A second call made during a countdown
    /// returns a blocked result at once and starts nothing. The preview is refreshed first, so the
    /// UI shows what was attempted even when the call is blocked.
    /// </summary>
    public async Task<InputBridgeOutputResult> SendAsync(InputBridgeContext context, bool allowDuplicate = false)
    {
        RefreshPreview(context);
        if (_pendingOutputCancellation is not null)
        {
            var busy = InputBridgeOutputResult.Block("已有输出任务正在等待或发送，请先紧急停止后再重试");
            LastStatusText = busy.Message;
            return busy;
        }

        using var cancellation = new CancellationTokenSource();
        try
        {
            _pendingOutputCancellation = cancellation;
            // The countdown and the service call share one token. An emergency stop during either
            // one ends in the OperationCanceledException branch, provided the service observes the
            // token.
            await WaitForCountdownAsync(cancellation.Token);
            var result = await _service.SendAsync(_settings, context, cancellation.Token, allowDuplicate);
            LastStatusText = result.Message;
            return result;
        }
        catch (OperationCanceledException)
        {
            var result = InputBridgeOutputResult.Block("智能输入桥输出已紧急停止");
            LastStatusText = result.Message;
            return result;
        }
        finally
        {
            // Clears the busy flag only if it still refers to this call's source, so this call
            // never clears a flag owned by another send.
            if (ReferenceEquals(_pendingOutputCancellation, cancellation))
            {
                _pendingOutputCancellation = null;
            }
        }
    }

    /// <summary>
    /// Measurements without an id are ignored, and one whose id is already queued is not added
    /// again. New items go to the front, so the list shows the newest first. The preview is built
    /// with the settings in force at enqueue time and is not rebuilt if the settings change later.
    /// </summary>
    public void Enqueue(InputBridgeContext context)
    {
        if (string.IsNullOrWhiteSpace(context.MeasurementId))
        {
            return;
        }

        if (QueueItems.Any(item => item.Context.MeasurementId == context.MeasurementId))
        {
            return;
        }

        QueueItems.Insert(0, new InputBridgeQueueItem
        {
            CreatedAt = DateTime.Now,
            SampleId = context.SampleId,
            Value = context.TargetValue,
            Unit = context.Unit,
            Result = string.IsNullOrWhiteSpace(context.Result) ? context.Status : context.Result,
            Preview = _service.BuildPreview(_settings, context),
            Context = context
        });
    }

    /// <summary>
    /// A deliberate resend from the queue is flagged with allowDuplicate. The outcome maps to "已发送"
    /// on success, to "已拦截" when blocked (including the busy case) and to "失败" otherwise.
    /// </summary>
    public async Task SendQueueItemAsync(InputBridgeQueueItem item)
    {
        var result = await SendAsync(item.Context, allowDuplicate: true);
        item.SendStatus = result.Success ? "已发送" : result.Blocked ? "已拦截" : "失败";
    }

    public async Task SendQueuedItemsAsync(IEnumerable<InputBridgeQueueItem> items)
    {
        // Copies the items first so that removing them from the queue while the sends run does not
        // break the loop. Awaiting each send in turn means each one gets its own countdown and
        // never trips the busy check.
        foreach (var item in items.ToList())
        {
            await SendQueueItemAsync(item);
        }
    }

    public void RemoveQueueItem(InputBridgeQueueItem item)
    {
        QueueItems.Remove(item);
    }

    public void ClearQueue()
    {
        QueueItems.Clear();
    }

    /// <summary>
    /// Any add, remove or clear changes the count shown in QueueSummaryText.
    /// </summary>
    private void QueueItems_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(QueueSummaryText));
    }

    public void SetPaused(bool paused)
    {
        IsPaused = paused;
        LastStatusText = paused ? "已暂停自动输出" : "已恢复自动输出";
    }

    /// <summary>
    /// Cancels a pending countdown or send if there is one, and pauses auto output in every case.
    /// The cancelled SendAsync later writes its own stop message, which may replace the status text
    /// set here.
    /// </summary>
    public void EmergencyStop()
    {
        _pendingOutputCancellation?.Cancel();
        IsPaused = true;
        LastStatusText = "已紧急停止，并暂停自动输出";
    }

    public IReadOnlyList<InputBridgeOutputRecord> LoadHistory()
    {
        return _historyStore.Load();
    }

    /// <summary>
    /// When the foreground window belongs to this application and a process name is already known,
    /// the previous values are kept. Clicking a button in this window therefore still leaves the
    /// last external window as the one to target.
    /// </summary>
    public void RefreshForegroundWindowInfo()
    {
        var info = _foregroundWindowService.GetForegroundWindowInfo();
        if (IsCurrentApplicationWindow(info) && !string.IsNullOrWhiteSpace(CurrentForegroundProcessName))
        {
            return;
        }

        CurrentForegroundWindowTitle = info.Title;
        CurrentForegroundProcessName = info.ProcessName;
        var title = string.IsNullOrWhiteSpace(info.Title) ? "无标题窗口" : info.Title;
        var process = string.IsNullOrWhiteSpace(info.ProcessName) ? "未知进程" : info.ProcessName;
        CurrentForegroundWindowText = $"{title}  /  {process}";
    }

    /// <summary>
    /// A blank title leaves the current target and its enable flag unchanged; the process variant
    /// below follows the same rule.
    /// </summary>
    public void UseCurrentForegroundWindowAsTarget()
    {
        RefreshForegroundWindowInfo();
        if (!string.IsNullOrWhiteSpace(CurrentForegroundWindowTitle))
        {
            TargetWindowTitle = CurrentForegroundWindowTitle;
            TargetWindowEnabled = true;
        }
    }

    public void UseCurrentForegroundProcessAsTarget()
    {
        RefreshForegroundWindowInfo();
        if (!string.IsNullOrWhiteSpace(CurrentForegroundProcessName))
        {
            TargetProcessName = CurrentForegroundProcessName;
            TargetProcessEnabled = true;
        }
    }

    /// <summary>
    /// A blank name saves as "自定义". A name that matches an existing profile, ignoring case,
    /// overwrites that profile in place and keeps its original name spelling, because CopyProfile
    /// does not copy Name. Otherwise a new profile is appended.
    /// </summary>
    public void SaveCurrentAsProfile()
    {
        var name = string.IsNullOrWhiteSpace(ProfileName) ? "自定义" : ProfileName.Trim();
        var profile = Profiles.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        var current = BuildProfile(name);
        if (profile is null)
        {
            Profiles.Add(current);
            SelectedProfile = current;
        }
        else
        {
            CopyProfile(current, profile);
            SelectedProfile = profile;
        }

        SyncProfilesToSettings();
        LastStatusText = $"配置档案“{name}”已保存";
    }

    /// <summary>
    /// The values are copied through the public setters, so clamps and normalization apply and each
    /// changed field notifies. The profile list itself is not changed.
    /// </summary>
    public void ApplySelectedProfile()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        ApplyProfile(SelectedProfile);
        LastStatusText = $"已应用配置档案“{SelectedProfile.Name}”";
    }

    /// <summary>
    /// Built-in profiles can be deleted too, and EnsureDefaultProfiles adds them back on the next
    /// ApplySettings or ApplyProductDefaults.
    /// </summary>
    public void DeleteSelectedProfile()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        var removedName = SelectedProfile.Name;
        Profiles.Remove(SelectedProfile);
        // Selects the first remaining profile, or null when the list is now empty.
        SelectedProfile = Profiles.FirstOrDefault();
        SyncProfilesToSettings();
        LastStatusText = $"配置档案“{removedName}”已删除";
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name. The comparison uses the value after
    /// clamping or normalization, so a value that clamps to the current one causes no write and no
    /// event. Changes to Enabled or the channel also raise events for the properties that depend on
    /// them.
    /// </summary>
    private void SetSetting<T>(T oldValue, T newValue, Action<T> setter, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
        {
            return;
        }

        setter(newValue);
        OnPropertyChanged(propertyName);
        if (propertyName is nameof(Enabled) or nameof(AutoOutput))
        {
            OnPropertyChanged(nameof(RunStateText));
            OnPropertyChanged(nameof(RunStateBrush));
        }

        if (propertyName == nameof(OutputChannel))
        {
            OnPropertyChanged(nameof(IsCsvChannel));
            OnPropertyChanged(nameof(IsHttpApiChannel));
            OnPropertyChanged(nameof(IsTcpChannel));
            OnPropertyChanged(nameof(IsStandardTemplateChannel));
            OnPropertyChanged(nameof(SelectedChannelLabel));
            OnPropertyChanged(nameof(ChannelHint));
        }
    }

    /// <summary>
    /// Used after the whole settings object or many of its fields change at once. It lists every
    /// bound setting together with the derived display properties.
    /// </summary>
    private void NotifyAllSettingsChanged()
    {
        OnPropertyChanged(nameof(Enabled));
        OnPropertyChanged(nameof(ProfileName));
        OnPropertyChanged(nameof(OutputTemplate));
        OnPropertyChanged(nameof(OutputChannel));
        OnPropertyChanged(nameof(IsCsvChannel));
        OnPropertyChanged(nameof(IsHttpApiChannel));
        OnPropertyChanged(nameof(IsTcpChannel));
        OnPropertyChanged(nameof(IsStandardTemplateChannel));
        OnPropertyChanged(nameof(SelectedChannelLabel));
        OnPropertyChanged(nameof(ChannelHint));
        OnPropertyChanged(nameof(DecimalPlaces));
        OnPropertyChanged(nameof(IncludeUnit));
        OnPropertyChanged(nameof(AutoOutput));
        OnPropertyChanged(nameof(TargetWindowEnabled));
        OnPropertyChanged(nameof(TargetWindowTitle));
        OnPropertyChanged(nameof(TargetProcessEnabled));
        OnPropertyChanged(nameof(TargetProcessName));
        OnPropertyChanged(nameof(OnlyPass));
        OnPropertyChanged(nameof(DuplicateFilterEnabled));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(PauseButtonText));
        OnPropertyChanged(nameof(RunStateText));
        OnPropertyChanged(nameof(RunStateBrush));
        OnPropertyChanged(nameof(CsvFilePath));
        OnPropertyChanged(nameof(HttpUrl));
        OnPropertyChanged(nameof(HttpMethod));
        OnPropertyChanged(nameof(HttpHeaders));
        OnPropertyChanged(nameof(HttpBodyTemplate));
        OnPropertyChanged(nameof(HttpContentType));
        OnPropertyChanged(nameof(HttpTimeoutSeconds));
        OnPropertyChanged(nameof(TcpHost));
        OnPropertyChanged(nameof(TcpPort));
        OnPropertyChanged(nameof(TcpPayloadTemplate));
        OnPropertyChanged(nameof(TcpTimeoutSeconds));
        OnPropertyChanged(nameof(TcpAppendNewLine));
        OnPropertyChanged(nameof(OutputCountdownSeconds));
        OnPropertyChanged(nameof(SendHotkey));
        OnPropertyChanged(nameof(PauseHotkey));
        OnPropertyChanged(nameof(EmergencyStopHotkey));
    }

    /// <summary>
    /// Each built-in is added only if no profile already has its name, ignoring case, so user edits
    /// to a built-in survive. The list is always synced into the settings afterwards, even when
    /// nothing was added.
    /// </summary>
    private void EnsureDefaultProfiles()
    {
        AddProfileIfMissing(new InputBridgeProfileData
        {
            Name = "光泽度整行",
            OutputTemplate = "{date}{TAB}{time}{TAB}{sample_id}{TAB}{value20}{TAB}{value60}{TAB}{value85}{TAB}{unit}{TAB}{status}{ENTER}",
            OutputChannel = "clipboard",
            DecimalPlaces = 1,
            IncludeUnit = true,
            AutoOutput = true
        });
        AddProfileIfMissing(new InputBridgeProfileData
        {
            Name = "基础值",
            OutputTemplate = "{value}{ENTER}",
            OutputChannel = "clipboard",
            DecimalPlaces = 1,
            AutoOutput = true
        });
        AddProfileIfMissing(new InputBridgeProfileData
        {
            Name = "Excel 行",
            OutputTemplate = "{date}{TAB}{time}{TAB}{sample_id}{TAB}{value}{TAB}{unit}{TAB}{status}{ENTER}",
            OutputChannel = "clipboard",
            DecimalPlaces = 1,
            IncludeUnit = true,
            AutoOutput = true
        });
        AddProfileIfMissing(new InputBridgeProfileData
        {
            Name = "Excel直接写入",
            OutputTemplate = "{date}{TAB}{time}{TAB}{sample_id}{TAB}{value}{TAB}{unit}{TAB}{status}{ENTER}",
            OutputChannel = "excel-active",
            DecimalPlaces = 1,
            IncludeUnit = true,
            AutoOutput = true
        });
        AddProfileIfMissing(new InputBridgeProfileData
        {
            Name = "色差整行",
            OutputTemplate = "{type_text}{TAB}{sample_id}{TAB}{x}{TAB}{y}{TAB}{z}{TAB}{l}{TAB}{a}{TAB}{b}{TAB}{delta_e76}{TAB}{delta_e00}{ENTER}",
            OutputChannel = "clipboard",
            DecimalPlaces = 3,
            AutoOutput = true
        });
        AddProfileIfMissing(new InputBridgeProfileData
        {
            Name = "反射率整行",
            OutputTemplate = "{date}{TAB}{time}{TAB}{sample_id}{TAB}{reflectance}{TAB}{unit}{TAB}{type}{ENTER}",
            OutputChannel = "clipboard",
            DecimalPlaces = 1,
            IncludeUnit = true,
            AutoOutput = true
        });
        AddProfileIfMissing(new InputBridgeProfileData
        {
            Name = "反射率遮盖力",
            OutputTemplate = "{date}{TAB}{time}{TAB}{sample_id}{TAB}{reflectance}{TAB}{opacity}{TAB}{black_reflectance}{TAB}{white_reflectance}{TAB}{unit}{ENTER}",
            OutputChannel = "clipboard",
            DecimalPlaces = 1,
            IncludeUnit = true,
            AutoOutput = true
        });
        AddProfileIfMissing(new InputBridgeProfileData
        {
            Name = "透光率整行",
            OutputTemplate = "{date}{TAB}{time}{TAB}{sample_id}{TAB}{channel_name}{TAB}{transmittance}{TAB}{unit}{TAB}{delta_transmittance}{TAB}{raw_transmittance}{ENTER}",
            OutputChannel = "clipboard",
            DecimalPlaces = 2,
            IncludeUnit = true,
            AutoOutput = true
        });
        SyncProfilesToSettings();
    }

    /// <summary>
    /// Gloss, Unknown and any other value all map to the gloss profile.
    /// </summary>
    private static string GetDefaultProfileName(ProductKind productKind)
    {
        return productKind switch
        {
            ProductKind.Colorimeter => "色差整行",
            ProductKind.Reflectance => "反射率整行",
            ProductKind.Transmittance => "透光率整行",
            _ => "光泽度整行"
        };
    }

    /// <summary>
    /// Decides whether a product switch should replace the template. For Colorimeter,
    /// "{value}{ENTER}" has no colour tokens and is generic, so it returns true, while a template
    /// holding "{l}" returns false. The default (gloss) branch switches only on other products'
    /// tokens, so a generic template is kept for gloss.
    /// </summary>
    private static bool ShouldApplyProductProfile(ProductKind productKind, string template)
    {
        var text = template ?? "";
        var hasGloss = ContainsAny(text, "{value20}", "{value60}", "{value85}", "{angle}");
        var hasColor = ContainsAny(text, "{x}", "{y}", "{z}", "{l}", "{a}", "{b}", "{c}", "{h}", "{delta_l}", "{delta_a}", "{delta_b}", "{delta_e76}", "{delta_e00}", "{delta_e}", "{hex}");
        // "{channel}" includes its closing brace, so it does not match inside "{channel_name}",
        // which counts toward transmittance instead.
        var hasReflectance = ContainsAny(text, "{reflectance}", "{opacity}", "{black_reflectance}", "{white_reflectance}", "{channel}");
        var hasTransmittance = ContainsAny(text, "{transmittance}", "{raw_transmittance}", "{delta_transmittance}", "{channel_name}");

        return productKind switch
        {
            ProductKind.Colorimeter => hasGloss || hasReflectance || hasTransmittance || (!hasColor && IsGenericMeasurementTemplate(text)),
            ProductKind.Reflectance => hasGloss || hasColor || hasTransmittance || (!hasReflectance && IsGenericMeasurementTemplate(text)),
            ProductKind.Transmittance => hasGloss || hasColor || hasReflectance || (!hasTransmittance && IsGenericMeasurementTemplate(text)),
            _ => hasColor || hasReflectance || hasTransmittance
        };
    }

    /// <summary>
    /// Only spaces are removed before the comparison, so "{value} {ENTER}" counts as generic but a
    /// template with a tab character does not.
    /// </summary>
    private static bool IsGenericMeasurementTemplate(string template)
    {
        var compact = template.Replace(" ", "", StringComparison.Ordinal);
        return compact.Equals("{value}{TAB}", StringComparison.OrdinalIgnoreCase)
            || compact.Equals("{value}{ENTER}", StringComparison.OrdinalIgnoreCase)
            || compact.Equals("{value}", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsAny(string value, params string[] tokens)
    {
        return tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Names are compared ignoring case, so "excel 行" would block adding the built-in "Excel 行".
    /// </summary>
    private void AddProfileIfMissing(InputBridgeProfileData profile)
    {
        if (Profiles.Any(item => string.Equals(item.Name, profile.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        Profiles.Add(profile);
    }

    /// <summary>
    /// Captures the current settings through the properties, so the values are already clamped and
    /// normalized.
    /// </summary>
    private InputBridgeProfileData BuildProfile(string name)
    {
        return new InputBridgeProfileData
        {
            Name = name,
            OutputTemplate = OutputTemplate,
            OutputChannel = OutputChannel,
            DecimalPlaces = DecimalPlaces,
            IncludeUnit = IncludeUnit,
            AutoOutput = AutoOutput,
            TargetWindowEnabled = TargetWindowEnabled,
            TargetWindowTitle = TargetWindowTitle,
            TargetProcessEnabled = TargetProcessEnabled,
            TargetProcessName = TargetProcessName,
            OnlyPass = OnlyPass,
            DuplicateFilterEnabled = DuplicateFilterEnabled,
            OutputCountdownSeconds = OutputCountdownSeconds,
            CsvFilePath = CsvFilePath,
            HttpUrl = HttpUrl,
            HttpMethod = HttpMethod,
            HttpHeaders = HttpHeaders,
            HttpBodyTemplate = HttpBodyTemplate,
            HttpContentType = HttpContentType,
            HttpTimeoutSeconds = HttpTimeoutSeconds,
            TcpHost = TcpHost,
            TcpPort = TcpPort,
            TcpPayloadTemplate = TcpPayloadTemplate,
            TcpTimeoutSeconds = TcpTimeoutSeconds,
            TcpAppendNewLine = TcpAppendNewLine
        };
    }

    /// <summary>
    /// ProfileName is set first, so saving again afterwards targets the same profile.
    /// </summary>
    private void ApplyProfile(InputBridgeProfileData profile)
    {
        ProfileName = profile.Name;
        OutputTemplate = profile.OutputTemplate;
        OutputChannel = profile.OutputChannel;
        DecimalPlaces = profile.DecimalPlaces;
        IncludeUnit = profile.IncludeUnit;
        AutoOutput = profile.AutoOutput;
        TargetWindowEnabled = profile.TargetWindowEnabled;
        TargetWindowTitle = profile.TargetWindowTitle;
        TargetProcessEnabled = profile.TargetProcessEnabled;
        TargetProcessName = profile.TargetProcessName;
        OnlyPass = profile.OnlyPass;
        DuplicateFilterEnabled = profile.DuplicateFilterEnabled;
        OutputCountdownSeconds = profile.OutputCountdownSeconds;
        CsvFilePath = profile.CsvFilePath;
        HttpUrl = profile.HttpUrl;
        HttpMethod = profile.HttpMethod;
        HttpHeaders = profile.HttpHeaders;
        HttpBodyTemplate = profile.HttpBodyTemplate;
        HttpContentType = profile.HttpContentType;
        HttpTimeoutSeconds = profile.HttpTimeoutSeconds;
        TcpHost = profile.TcpHost;
        TcpPort = profile.TcpPort;
        TcpPayloadTemplate = profile.TcpPayloadTemplate;
        TcpTimeoutSeconds = profile.TcpTimeoutSeconds;
        TcpAppendNewLine = profile.TcpAppendNewLine;
    }

    /// <summary>
    /// Name is deliberately not copied, so the target keeps its identity in the list.
    /// </summary>
    private static void CopyProfile(InputBridgeProfileData source, InputBridgeProfileData target)
    {
        target.OutputTemplate = source.OutputTemplate;
        target.OutputChannel = source.OutputChannel;
        target.DecimalPlaces = source.DecimalPlaces;
        target.IncludeUnit = source.IncludeUnit;
        target.AutoOutput = source.AutoOutput;
        target.TargetWindowEnabled = source.TargetWindowEnabled;
        target.TargetWindowTitle = source.TargetWindowTitle;
        target.TargetProcessEnabled = source.TargetProcessEnabled;
        target.TargetProcessName = source.TargetProcessName;
        target.OnlyPass = source.OnlyPass;
        target.DuplicateFilterEnabled = source.DuplicateFilterEnabled;
        target.OutputCountdownSeconds = source.OutputCountdownSeconds;
        target.CsvFilePath = source.CsvFilePath;
        target.HttpUrl = source.HttpUrl;
        target.HttpMethod = source.HttpMethod;
        target.HttpHeaders = source.HttpHeaders;
        target.HttpBodyTemplate = source.HttpBodyTemplate;
        target.HttpContentType = source.HttpContentType;
        target.HttpTimeoutSeconds = source.HttpTimeoutSeconds;
        target.TcpHost = source.TcpHost;
        target.TcpPort = source.TcpPort;
        target.TcpPayloadTemplate = source.TcpPayloadTemplate;
        target.TcpTimeoutSeconds = source.TcpTimeoutSeconds;
        target.TcpAppendNewLine = source.TcpAppendNewLine;
    }

    /// <summary>
    /// Stores clones, so later edits to the items in Profiles do not reach the settings until the
    /// next sync.
    /// </summary>
    private void SyncProfilesToSettings()
    {
        _settings.Profiles = Profiles.Select(item => item.Clone()).ToList();
    }

    private bool IsCurrentApplicationWindow(ForegroundWindowInfo info)
    {
        // A blank process name never counts as this application.
        return !string.IsNullOrWhiteSpace(info.ProcessName)
            && string.Equals(info.ProcessName, _currentProcessName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With 3 seconds, the status reads 3, 2 and then 1, one second apart, before the method
    /// returns; with 0 it returns at once. Cancelling the token makes Task.Delay throw, which ends
    /// the countdown early.
    /// </summary>
    private async Task WaitForCountdownAsync(CancellationToken cancellationToken)
    {
        var seconds = Math.Clamp(_settings.OutputCountdownSeconds, 0, 10);
        for (var remaining = seconds; remaining > 0; remaining--)
        {
            LastStatusText = $"输出倒计时 {remaining} 秒，按 {EmergencyStopHotkey} 可紧急停止";
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }

    private static string NormalizeHotkey(string value, string fallback)
    {
        // For example, " f8 " becomes "F8", while "F25", "Ctrl" or a bare "F" (nothing to parse
        // after the letter) return the fallback.
        var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
        if (!text.StartsWith("F", StringComparison.Ordinal)
            || !int.TryParse(text[1..], out var number)
            || number is < 1 or > 24)
        {
            return fallback;
        }

        return text;
    }

    private static string NormalizeHttpMethod(string value)
    {
        var method = string.IsNullOrWhiteSpace(value)
            ? "POST"
            : value.Trim().ToUpperInvariant();
        return method is "GET" or "POST" or "PUT" or "PATCH" or "DELETE" ? method : "POST";
    }
}
