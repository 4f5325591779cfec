/*
 * Code-behind for the main WPF window. It turns menu, toolbar, list, context-menu and
 * global-hotkey events into calls on the MainViewModel held in DataContext, and reports most
 * outcomes with a short-lived toast or a modal ConfirmDialog. On load it subscribes to the view
 * model, registers three system-wide hotkeys whose WM_HOTKEY messages arrive through a window
 * hook, and starts a delayed LAN-only update check. Closing the window releases the hotkeys. Child
 * windows for history, queue and the floating panel are kept in fields so each exists once and is
 * rebuilt after it closes, while the update workflow is guarded by a flag so that only one run is
 * active at a time.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using 光泽度Pro.Core.InputBridge.Models;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.Core.Updates;
using 光泽度Pro.Model;
using 光泽度Pro.Service;
using 光泽度Pro.ViewModel;
using 光泽度Pro.Views.Products.Colorimeter;
using 光泽度Pro.Views.Products.Gloss;
using 光泽度Pro.Views.InputBridge;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using Clipboard = System.Windows.Clipboard;
using VerticalAlignment = System.Windows.VerticalAlignment;
using UserControl = System.Windows.Controls.UserControl;
using TextBox = System.Windows.Controls.TextBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Image = System.Windows.Controls.Image;
using StackPanel = System.Windows.Controls.StackPanel;
using RadioButton = System.Windows.Controls.RadioButton;
using Dispatcher = System.Windows.Threading.Dispatcher;
using System.Windows.Interop;
using System.Reflection;

namespace 光泽度Pro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Identifiers passed to RegisterHotKey for this window. The same numbers come back in
        /// wParam of the hotkey message, which is how InputBridgeHotkeyHook tells send, pause and
        /// emergency stop apart. They only need to differ from one another within this window.
        /// </summary>
        private const int HotkeySendId = 0x5101;
        private const int HotkeyPauseId = 0x5102;
        private const int HotkeyEmergencyStopId = 0x5103;
        /// <summary>
        /// Win32 WM_HOTKEY message number. The hook ignores every other message.
        /// </summary>
        private const int WmHotkey = 0x0312;
        /// <summary>
        /// Saves and loads project files and writes CSV exports. It is created once in the
        /// constructor and shared by the save, load and export handlers.
        /// </summary>
        private readonly DataService _dataService;
        /// <summary>
        /// Renders the PDF quality report from the view model plus the details entered in
        /// ReportInfoDialog.
        /// </summary>
        private readonly QualityReportService _qualityReportService;
        /// <summary>
        /// Set from DataContext when the window loads, so the PropertyChanged subscription can be
        /// removed and re-added if Loaded runs again.
        /// </summary>
        private MainViewModel? _viewModel;
        /// <summary>
        /// Each of these child-window fields holds the single live instance, or null. Each window's
        /// Closed handler sets its field back to null, so the next request builds a fresh window
        /// instead of reshowing a closed one.
        /// </summary>
        private ColorimeterHistoryWindow? _colorimeterHistoryWindow;
        private InputBridgeFloatingWindow? _inputBridgeFloatingWindow;
        private InputBridgeHistoryWindow? _inputBridgeHistoryWindow;
        private InputBridgeQueueWindow? _inputBridgeQueueWindow;
        /// <summary>
        /// The HwndSource that carries InputBridgeHotkeyHook. It is kept so the hook can be
        /// detached on re-registration and on close.
        /// </summary>
        private HwndSource? _hotkeySource;
        /// <summary>
        /// True while RunUpdateWorkflowAsync runs. A second check, manual or startup, returns early
        /// instead of opening a second update UI.
        /// </summary>
        private bool _isUpdateUiActive;
        /// <summary>
        /// Hide timer of the toast currently on screen. ShowToast stops it when a newer toast
        /// replaces the old one.
        /// </summary>
        private DispatcherTimer? _toastTimer;

        /// <summary>
        /// Win32 RegisterHotKey binds a system-wide key to this window, so WM_HOTKEY arrives even
        /// while another application has focus. Registering an id that is already registered for
        /// the same window fails, which is why registration first unregisters all three ids.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        /// <summary>
        /// Win32 UnregisterHotKey. For an id that is not registered it just returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Only creates the two services and attaches window events. Work that needs a native
        /// window handle or the view model waits for Loaded, because the handle does not exist
        /// before the window is shown.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // 初始化数据服务
            _dataService = new DataService();
            _qualityReportService = new QualityReportService();

            // 窗口加载完成后绑定数据
            Loaded += MainWindow_Loaded;
            // Closed releases the global hotkeys and detaches the message hook.
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// Runs once the window has a native handle. It sets the icon, attaches the view-model
        /// listener, registers the hotkeys, and then starts the startup update check without
        /// awaiting it, so loading is not held up.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 设置窗口图标
            SetWindowIcon();

            _viewModel = DataContext as MainViewModel;
            if (_viewModel != null)
            {
                // Remove-then-add keeps exactly one subscription even when Loaded fires more than
                // once. Otherwise each LatestMeasurement change would start the animation twice.
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }

            RegisterInputBridgeHotkeys();
            // The task is discarded: the startup check waits two seconds on its own, and Loaded
            // returns immediately.
            _ = CheckLanUpdatesOnStartupAsync();
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            UnregisterInputBridgeHotkeys();
        }

        /// <summary>
        /// Releases all three hotkey ids and detaches the hook. A zero handle means the window
        /// never had a native window, so there is nothing registered against it to release.
        /// </summary>
        private void UnregisterInputBridgeHotkeys()
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
            {
                UnregisterHotKey(handle, HotkeySendId);
                UnregisterHotKey(handle, HotkeyPauseId);
                UnregisterHotKey(handle, HotkeyEmergencyStopId);
            }

            _hotkeySource?.RemoveHook(InputBridgeHotkeyHook);
        }

        /// <summary>
        /// Binds the three hotkeys to the keys in the current input-bridge settings. It is called
        /// on load and again after the settings dialog is accepted, so it first unregisters every
        /// id and removes the hook before adding it back. Without that, re-registering an existing
        /// id would fail, and the hook could be attached twice and handle each press twice.
        /// </summary>
        private void RegisterInputBridgeHotkeys()
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Before the window has a native handle there is nothing to register against, so the
            // call is skipped.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            UnregisterHotKey(handle, HotkeySendId);
            UnregisterHotKey(handle, HotkeyPauseId);
            UnregisterHotKey(handle, HotkeyEmergencyStopId);

            _hotkeySource = HwndSource.FromHwnd(handle);
            _hotkeySource?.RemoveHook(InputBridgeHotkeyHook);
            _hotkeySource?.AddHook(InputBridgeHotkeyHook);

            // Reads a snapshot of the settings rather than the live object. If DataContext is not
            // a MainViewModel, the defaults of a new InputBridgeSettingsData are used.
            var settings = (DataContext as MainViewModel)?.InputBridge.CreateSettingsSnapshot() ?? new InputBridgeSettingsData();
            RegisterInputBridgeHotkey(handle, HotkeySendId, settings.SendHotkey);
            RegisterInputBridgeHotkey(handle, HotkeyPauseId, settings.PauseHotkey);
            RegisterInputBridgeHotkey(handle, HotkeyEmergencyStopId, settings.EmergencyStopHotkey);
        }

        /// <summary>
        /// Window message hook. Only WM_HOTKEY messages carrying one of the three ids are marked
        /// handled; every other message, including a hotkey with any other id, is left for WPF. The
        /// return value is always zero.
        /// </summary>
        private IntPtr InputBridgeHotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WmHotkey)
            {
                return IntPtr.Zero;
            }

            var id = wParam.ToInt32();
            if (id == HotkeySendId)
            {
                handled = true;
                // The send is asynchronous and its task is discarded, so the hook returns at once.
                // The result is reported later by a toast from SendInputBridgeFromHotkeyAsync.
                _ = SendInputBridgeFromHotkeyAsync();
            }
            else if (id == HotkeyPauseId)
            {
                handled = true;
                ToggleInputBridgePauseFromHotkey();
            }
            else if (id == HotkeyEmergencyStopId)
            {
                handled = true;
                EmergencyStopInputBridgeFromHotkey();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The hotkey send stays quiet on success and shows a toast only on failure: Warning when
        /// the result is marked Blocked, Error otherwise. The menu path,
        /// InputBridgeSendCurrent_Click, also announces success.
        /// </summary>
        private async Task SendInputBridgeFromHotkeyAsync()
        {
            if (DataContext is not MainViewModel viewModel)
            {
                return;
            }

            var result = await viewModel.SendCurrentInputBridgeDataAsync();
            if (!result.Success)
            {
                ShowToast(result.Message, result.Blocked ? ToastType.Warning : ToastType.Error);
            }
        }

        /// <summary>
        /// Flips the pause state, saves it together with the other input-bridge settings, then
        /// shows the bridge's own LastStatusText. Both the pause hotkey and the pause menu item use
        /// this method.
        /// </summary>
        private void ToggleInputBridgePauseFromHotkey()
        {
            if (DataContext is not MainViewModel viewModel)
            {
                return;
            }

            viewModel.InputBridge.SetPaused(!viewModel.InputBridge.IsPaused);
            viewModel.SaveInputBridgeSettings();
            ShowToast(viewModel.InputBridge.LastStatusText, ToastType.Info);
        }

        /// <summary>
        /// Same sequence as the pause toggle, but for emergency stop. The new state is saved right
        /// away and the status text is shown as a Warning.
        /// </summary>
        private void EmergencyStopInputBridgeFromHotkey()
        {
            if (DataContext is not MainViewModel viewModel)
            {
                return;
            }

            viewModel.InputBridge.EmergencyStop();
            viewModel.SaveInputBridgeSettings();
            ShowToast(viewModel.InputBridge.LastStatusText, ToastType.Warning);
        }

        /// <summary>
        /// A setting that does not parse to a key leaves that id unregistered. Keys are registered
        /// with zero modifier flags, so the bare key alone triggers the action anywhere in the
        /// system.
        /// </summary>
        private static void RegisterInputBridgeHotkey(IntPtr handle, int id, string hotkey)
        {
            if (!TryParseInputBridgeHotkey(hotkey, out var key))
            {
                return;
            }

            // KeyInterop converts the WPF Key into the Win32 virtual-key code that RegisterHotKey
            // expects.
            RegisterHotKey(handle, id, 0, (uint)KeyInterop.VirtualKeyFromKey(key));
        }

        /// <summary>
        /// Accepts a Key enum name, trimmed and case-insensitive: "f9" and " F9 " both give Key.F9.
        /// Null, blank, "None" and combinations such as "Ctrl+F9" are rejected. Enum.TryParse also
        /// accepts a plain integer string, which maps to the Key with that numeric value unless it
        /// is None.
        /// </summary>
        private static bool TryParseInputBridgeHotkey(string? hotkey, out Key key)
        {
            key = default;
            return !string.IsNullOrWhiteSpace(hotkey)
                && Enum.TryParse<Key>(hotkey.Trim(), ignoreCase: true, out key)
                && key != Key.None;
        }

        /// <summary>
        /// Only a LatestMeasurement change starts the update animation; every other property change
        /// is ignored.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.LatestMeasurement))
            {
                BeginMeasurementUpdateAnimation();
            }
        }

        private void BeginMeasurementUpdateAnimation()
        {
            GlossWorkspacePanel.BeginMeasurementUpdateAnimation();
        }

        // ========== 窗口图标方法 ==========
        private void SetWindowIcon()
        {
            // Loads the icon from the application's packed resources. A missing or unreadable
            // resource only writes a debug message, and the window keeps its default icon.
            try
            {
                // 优先使用 .ico 格式（Windows 首选）
                this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/velrotix-app.ico", UriKind.Absolute));
            }
            catch (Exception ex)
            {
                // 图标设置失败，记录日志但不影响程序运行
                System.Diagnostics.Debug.WriteLine($"Failed to set window icon: {ex.Message}");
            }
        }

        // ========== 菜单栏事件 ==========
        private void GenerateReport_Click(object sender, RoutedEventArgs e)
        {
            // Two dialogs run in sequence: ReportInfoDialog collects the report details, and only
            // if it is accepted does the save dialog appear. Cancelling either one writes nothing.
            // The suggested name is the sanitized project name, or "GlossReport" when there is no
            // active project, followed by "_QCReport_" and a yyyyMMdd_HHmmss timestamp.
            var viewModel = (MainViewModel)DataContext;

            var infoDialog = new ReportInfoDialog
            {
                Owner = this
            };

            if (infoDialog.ShowDialog() != true)
            {
                return;
            }

            // An active project whose name is blank becomes "GlossData" inside SanitizeFileName.
            // The "GlossReport" fallback only applies when ActiveProject itself is null.
            var safeProjectName = SanitizeFileName(viewModel.ActiveProject?.Name ?? "GlossReport");
            var dialog = new SaveFileDialog
            {
                Filter = viewModel.CurrentLanguage == "zh"
                    ? "PDF文件 (*.pdf)|*.pdf"
                    : "PDF files (*.pdf)|*.pdf",
                Title = viewModel.CurrentLanguage == "zh" ? "生成质检报告" : "Generate QC Report",
                FileName = $"{safeProjectName}_QCReport_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Any exception from the PDF export lands in the catch below as an error
                    // toast. The open prompt appears only after a successful write.
                    _qualityReportService.ExportToPdf(viewModel, dialog.FileName, infoDialog.ReportInfo);
                    ShowToast(viewModel.CurrentLanguage == "zh" ? "质检报告已生成" : "QC report generated", ToastType.Success);
                    PromptOpenGeneratedReport(viewModel, dialog.FileName);
                }
                catch (Exception ex)
                {
                    ShowToast(viewModel.CurrentLanguage == "zh" ? $"报告生成失败：{ex.Message}" : $"Report failed: {ex.Message}", ToastType.Error);
                }
            }
        }

        /// <summary>
        /// Offers to open the new PDF. On Yes the path is handed to the shell, which opens it with
        /// the program associated with the file type. A launch failure becomes an error toast and
        /// leaves the saved file as it is.
        /// </summary>
        private void PromptOpenGeneratedReport(MainViewModel viewModel, string filePath)
        {
            var lang = viewModel.CurrentLanguage;
            var title = lang == "zh" ? "报告已生成" : "Report Generated";
            var message = lang == "zh"
                ? "质检报告已生成，是否现在打开？"
                : "The QC report has been generated. Open it now?";

            var result = ConfirmDialog.ShowMessage(
                this,
                title,
                message,
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                lang == "zh" ? "打开" : "Open",
                lang == "zh" ? "稍后" : "Later");

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // UseShellExecute must be true for a document path; otherwise Process.Start tries
                // to run the file itself as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ShowToast(lang == "zh" ? $"打开报告失败：{ex.Message}" : $"Open failed: {ex.Message}", ToastType.Error);
            }
        }

        private void AiAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // Shows only an info toast; no analysis runs from this handler.
            ShowToast("AI分析功能已触发", ToastType.Info);
        }

        // ========== 项目菜单事件 ==========
        private void SaveProject_Click(object sender, RoutedEventArgs e)
        {
            // Saves under the name of the first project flagged IsActive. With no active project,
            // only a warning appears. Both toasts are in Chinese regardless of CurrentLanguage.
            var viewModel = (MainViewModel)DataContext;
            var activeProject = viewModel.Projects.FirstOrDefault(p => p.IsActive);

            if (activeProject != null)
            {
                _dataService.SaveProject(viewModel, activeProject.Name);
                ShowToast($"项目 '{activeProject.Name}' 已保存", ToastType.Success);
            }
            else
            {
                ShowToast("请先选择一个活动项目", ToastType.Warning);
            }
        }

        private void LoadProject_Click(object sender, RoutedEventArgs e)
        {
            // Takes the first name returned by GetSavedProjects and copies only its HazeFactor
            // into the view model. If LoadProject returns null, no toast appears; with no saved
            // projects, a warning is shown.
            var savedProjects = _dataService.GetSavedProjects();
            if (savedProjects.Count > 0)
            {
                var projectName = savedProjects[0];
                var projectData = _dataService.LoadProject(projectName);
                if (projectData != null)
                {
                    var viewModel = (MainViewModel)DataContext;
                    viewModel.HazeFactor = projectData.HazeFactor;
                    ShowToast($"项目 '{projectName}' 已加载", ToastType.Success);
                }
            }
            else
            {
                ShowToast("没有找到保存的项目", ToastType.Warning);
            }
        }

        private void ExportData_Click(object sender, RoutedEventArgs e)
        {
            // Tries the common QC CSV format first, built by CreateActiveProjectExportData for the
            // active product kind. If that throws InvalidOperationException or
            // NotSupportedException, the whole-view-model ExportToCsv writes the same file
            // instead. Any other exception, or a failure in that fallback, reaches the outer catch
            // as an error toast.
            var viewModel = (MainViewModel)DataContext;
            // The suggested name is the sanitized project name, or "GlossData", followed by a
            // yyyyMMdd_HHmmss timestamp and ".csv".
            var safeProjectName = SanitizeFileName(viewModel.ActiveProject?.Name ?? "GlossData");
            var dialog = new SaveFileDialog
            {
                Filter = viewModel.CurrentLanguage == "zh" ? "CSV文件 (*.csv)|*.csv" : "CSV files (*.csv)|*.csv",
                Title = viewModel.CurrentLanguage == "zh" ? "导出数据为CSV" : "Export data to CSV",
                FileName = $"{safeProjectName}_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    try
                    {
                        var projectData = viewModel.CreateActiveProjectExportData();
                        _dataService.ExportCommonQcToCsv(projectData, dialog.FileName, viewModel.ActiveProductKind);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
                    {
                        _dataService.ExportToCsv(viewModel, dialog.FileName);
                    }

                    ShowToast(viewModel.CurrentLanguage == "zh" ? "数据已成功导出" : "Data exported", ToastType.Success);
                }
                catch (Exception ex)
                {
                    ShowToast(viewModel.CurrentLanguage == "zh" ? $"导出失败：{ex.Message}" : $"Export failed: {ex.Message}", ToastType.Error);
                }
            }
        }

        /// <summary>
        /// Menu version of the send. Unlike the hotkey path, it also shows a success toast with the
        /// message returned by the view model.
        /// </summary>
        private async void InputBridgeSendCurrent_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            var result = await viewModel.SendCurrentInputBridgeDataAsync();
            if (result.Success)
            {
                ShowToast(result.Message, ToastType.Success);
            }
            else
            {
                ShowToast(result.Message, result.Blocked ? ToastType.Warning : ToastType.Error);
            }
        }

        private void InputBridgeEnabled_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // Saves the input-bridge settings, then reports the Enabled value as read after
            // saving.
            viewModel.SaveInputBridgeSettings();
            var message = viewModel.InputBridge.Enabled
                ? viewModel.CurrentLanguage == "zh" ? "智能输入桥已启用" : "Smart Input Bridge enabled"
                : viewModel.CurrentLanguage == "zh" ? "智能输入桥已关闭" : "Smart Input Bridge disabled";
            ShowToast(message, ToastType.Info);
        }

        private void InputBridgeSettings_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            ShowInputBridgeSettings(viewModel);
        }

        private void InputBridgePause_Click(object sender, RoutedEventArgs e)
        {
            ToggleInputBridgePauseFromHotkey();
        }

        private void InputBridgeEmergencyStop_Click(object sender, RoutedEventArgs e)
        {
            EmergencyStopInputBridgeFromHotkey();
        }

        /// <summary>
        /// Creates the floating window on first use and wires its three request events to the same
        /// dialogs the menu opens. Each lambda captures the view model from that moment. Its Closed
        /// handler clears the field, so a later click builds a new window. Unlike the history and
        /// queue windows, it gets no Owner.
        /// </summary>
        private void InputBridgeFloating_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            if (_inputBridgeFloatingWindow == null)
            {
                _inputBridgeFloatingWindow = new InputBridgeFloatingWindow(viewModel);
                _inputBridgeFloatingWindow.SettingsRequested += (_, _) => ShowInputBridgeSettings(viewModel);
                _inputBridgeFloatingWindow.HistoryRequested += (_, _) => ShowInputBridgeHistory(viewModel);
                _inputBridgeFloatingWindow.QueueRequested += (_, _) => ShowInputBridgeQueue(viewModel);
                _inputBridgeFloatingWindow.Closed += (_, _) => _inputBridgeFloatingWindow = null;
            }

            // Each click re-shows and activates the existing window, bringing it forward if it is
            // hidden or behind others.
            _inputBridgeFloatingWindow.Show();
            _inputBridgeFloatingWindow.Activate();
        }

        private void InputBridgeHistory_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            ShowInputBridgeHistory(viewModel);
        }

        private void InputBridgeQueue_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            ShowInputBridgeQueue(viewModel);
        }

        /// <summary>
        /// Modal dialog that works on the live InputBridge plus a context built by the view model.
        /// On OK the settings are saved and the hotkeys re-registered, so a changed key takes
        /// effect at once. On cancel this method saves nothing.
        /// </summary>
        private void ShowInputBridgeSettings(MainViewModel viewModel)
        {
            var dialog = new InputBridgeSettingsDialog(
                viewModel.InputBridge,
                viewModel.BuildInputBridgeContext())
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true)
            {
                viewModel.SaveInputBridgeSettings();
                RegisterInputBridgeHotkeys();
                ShowToast(viewModel.CurrentLanguage == "zh" ? "智能输入桥设置已保存" : "Smart Input Bridge saved", ToastType.Success);
            }
        }

        /// <summary>
        /// Shows the single history window, creating it owned by this window if needed. An owned
        /// window stays above its owner and closes with it. Its Closed handler clears the field so
        /// the next call creates it again.
        /// </summary>
        private void ShowInputBridgeHistory(MainViewModel viewModel)
        {
            if (_inputBridgeHistoryWindow == null)
            {
                _inputBridgeHistoryWindow = new InputBridgeHistoryWindow(viewModel.InputBridge)
                {
                    Owner = this
                };
                _inputBridgeHistoryWindow.Closed += (_, _) => _inputBridgeHistoryWindow = null;
            }

            _inputBridgeHistoryWindow.Show();
            _inputBridgeHistoryWindow.Activate();
        }

        /// <summary>
        /// Same single-instance pattern as the history window, for InputBridgeQueueWindow.
        /// </summary>
        private void ShowInputBridgeQueue(MainViewModel viewModel)
        {
            if (_inputBridgeQueueWindow == null)
            {
                _inputBridgeQueueWindow = new InputBridgeQueueWindow(viewModel.InputBridge)
                {
                    Owner = this
                };
                _inputBridgeQueueWindow.Closed += (_, _) => _inputBridgeQueueWindow = null;
            }

            _inputBridgeQueueWindow.Show();
            _inputBridgeQueueWindow.Activate();
        }

        /// <summary>
        /// When raised from an element whose DataContext is a MeasurementItem, that item is first
        /// made the selected standard, so the dialog edits the standard that was clicked rather
        /// than whichever was selected before. Raised from anywhere else, it uses the current
        /// StandardMeasurement. Without one, it stops with an info toast.
        /// </summary>
        private void ToleranceSettings_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            if (sender is FrameworkElement element && element.DataContext is MeasurementItem targetStandard)
            {
                viewModel.SelectStandard(targetStandard);
            }

            var standard = viewModel.StandardMeasurement;
            if (standard == null)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "请先采集或选择一个标准品" : "Select or capture a standard first", ToastType.Info);
                return;
            }

            var dialog = new ToleranceSettingsDialog(viewModel, standard.Tolerance20, standard.Tolerance60, standard.Tolerance85)
            {
                Owner = this
            };

            // Accepted values go to the view model's working tolerances and onto the standard
            // itself. The latest evaluation is then recomputed so the shown result uses the new
            // limits. On cancel both keep their old values.
            if (dialog.ShowDialog() == true)
            {
                viewModel.Tolerance20 = dialog.Tolerance20;
                viewModel.Tolerance60 = dialog.Tolerance60;
                viewModel.Tolerance85 = dialog.Tolerance85;
                standard.Tolerance20 = dialog.Tolerance20;
                standard.Tolerance60 = dialog.Tolerance60;
                standard.Tolerance85 = dialog.Tolerance85;
                viewModel.RefreshLatestEvaluation();
                ShowToast(viewModel.CurrentLanguage == "zh" ? "容差设置已保存" : "Tolerance settings saved", ToastType.Success);
            }
        }

        private void SwitchLanguage_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // “中”与“EN”各自选定语言，已是该语言时不切换
            var language = (sender as Button)?.Content as string == "EN" ? "en" : "zh";
            // SwitchLanguage toggles, so it is called only when the chosen language differs from
            // the current one. Pressing "EN" while in Chinese switches; pressing it again changes
            // nothing. Any button whose content is not "EN" selects Chinese. The toast appears in
            // every case.
            if (viewModel.CurrentLanguage != language)
            {
                viewModel.SwitchLanguage();
            }

            ShowToast(viewModel.CurrentLanguage == "zh" ? "语言已切换为中文" : "Language switched to English", ToastType.Info);
        }

        private void Calibrate_Click(object sender, RoutedEventArgs e)
        {
            // Editing standard tile values needs both a connected device and the Gloss product.
            // Each missing condition stops with its own info toast before
            // StandardValueSettingsDialog opens.
            var viewModel = (MainViewModel)DataContext;
            if (!viewModel.IsConnected)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "请先连接光泽度仪" : "Connect the gloss meter first.", ToastType.Info);
                return;
            }

            if (viewModel.ActiveProductKind != ProductKind.Gloss)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "标准板定标值仅支持光泽度仪" : "Standard tile value editing is only available for gloss meters.", ToastType.Info);
                return;
            }

            var dialog = new StandardValueSettingsDialog(viewModel)
            {
                Owner = this
            };

            dialog.ShowDialog();
        }

        // ========== 工具栏事件 ==========
        private async void MeasureStandard_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            ShowToast(viewModel.CurrentLanguage == "zh" ? "正在采集标准品，请保持标准板不动..." : "Capturing standard. Keep the tile steady...", ToastType.Info);
            // The first toast shows before the command is awaited. True from MeasureStandardAsync
            // means the command went out, and the reading arrives later from the device. On false,
            // LastConnectionError is shown as the error text.
            var requested = await viewModel.MeasureStandardAsync();
            if (requested)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "采集指令已发送，等待设备返回" : "Capture command sent. Waiting for device data", ToastType.Info);
            }
            else
            {
                ShowToast(viewModel.LastConnectionError, ToastType.Error);
            }
        }

        private void StandardItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking a standard's row selects it. Marking the event handled keeps the bubbling
            // click from also reaching ancestor elements.
            if (sender is Border border && border.DataContext is MeasurementItem item)
            {
                var viewModel = (MainViewModel)DataContext;
                viewModel.SelectStandard(item);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Puts the standard into edit mode, then focuses its name box. The focus step is queued at
        /// Loaded dispatcher priority so it runs after the layout pass that follows the IsEditing
        /// change. The box is found by climbing to the nearest ancestor Border and taking the first
        /// TextBox inside it.
        /// </summary>
        private void StandardName_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBlock textBlock)
            {
                var item = textBlock.DataContext as MeasurementItem;
                if (item != null)
                {
                    item.IsEditing = true;
                    e.Handled = true;
                    
                    // 延迟设置焦点，等待TextBox加载
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Walks up from the clicked TextBlock to the nearest Border. If the walk
                        // reaches the root without finding one, focus is left alone.
                        var parent = VisualTreeHelper.GetParent(textBlock);
                        while (parent != null && !(parent is Border))
                        {
                            parent = VisualTreeHelper.GetParent(parent);
                        }
                        
                        var border = parent as Border;
                        if (border != null)
                        {
                            var textBox = FindVisualChild<TextBox>(border, "");
                            if (textBox != null)
                            {
                                textBox.Focus();
                                textBox.SelectAll();
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
        }

        private void DeleteStandard_Click(object sender, RoutedEventArgs e)
        {
            // A standard is deleted only when the destructive-styled confirmation returns Yes.
            // Closing the dialog any other way keeps it.
            var button = sender as Button;
            if (button != null)
            {
                var item = button.DataContext as MeasurementItem;
                if (item != null)
                {
                    var viewModel = (MainViewModel)DataContext;
                    var title = viewModel.CurrentLanguage == "zh" ? "确认删除" : "Confirm Delete";
                    var message = viewModel.CurrentLanguage == "zh" ? "确定要删除此标准品吗？" : "Are you sure you want to delete this standard?";
                    var confirmText = viewModel.CurrentLanguage == "zh" ? "确认删除" : "Delete";
                    var cancelText = viewModel.CurrentLanguage == "zh" ? "取消" : "Cancel";
                    var result = ConfirmDialog.ShowMessage(
                        this,
                        title,
                        message,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        confirmText,
                        cancelText,
                        isDestructive: true);

                    if (result == MessageBoxResult.Yes)
                    {
                        viewModel.DeleteStandard(item);
                        ShowToast(viewModel.CurrentLanguage == "zh" ? "标准品已删除" : "Standard deleted", ToastType.Success);
                    }
                }
            }
        }

        /// <summary>
        /// Enter leaves edit mode with a success toast, and Escape leaves it silently. This handler
        /// does not touch the name value itself, only IsEditing.
        /// </summary>
        private void StandardNameEdit_KeyDown(object sender, KeyEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                var item = textBox.DataContext as MeasurementItem;
                if (item != null)
                {
                    if (e.Key == Key.Enter)
                    {
                        item.IsEditing = false;
                        // 触发标准品名称修改成功提示
                        var viewModel = (MainViewModel)DataContext;
                        ShowToast(viewModel.CurrentLanguage == "zh" ? "标准品名称已修改" : "Standard name updated", ToastType.Success);
                    }
                    else if (e.Key == Key.Escape)
                    {
                        item.IsEditing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Losing focus also ends editing, but only while IsEditing is still true. A box already
        /// closed by Enter or Escape is not processed again, and this path shows no toast.
        /// </summary>
        private void StandardNameEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                var item = textBox.DataContext as MeasurementItem;
                if (item != null && item.IsEditing)
                {
                    item.IsEditing = false;
                }
            }
        }

        private async void MeasureSample_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // True means the measure command went out. On false, a generic localized message
            // replaces LastConnectionError when that is blank.
            var requested = await viewModel.MeasureSampleAsync();

            if (requested)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "测量指令已发送" : "Measurement command sent", ToastType.Info);
            }
            else
            {
                var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                    ? viewModel.CurrentLanguage == "zh" ? "测量指令发送失败" : "Failed to send measurement command"
                    : viewModel.LastConnectionError;
                ShowToast(message, ToastType.Warning);
            }
        }

        private async void ReflectanceMeasureOpacityBlack_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // Begins the black-backing capture in the view model before sending the measure
            // command. If the send fails, CancelReflectanceOpacityCapture undoes it, so every
            // Begin without a sent command is paired with a Cancel.
            viewModel.BeginReflectanceOpacityBlackCapture();
            var requested = await viewModel.MeasureSampleAsync();

            if (requested)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "黑底采样指令已发送" : "Black backing command sent", ToastType.Info);
            }
            else
            {
                viewModel.CancelReflectanceOpacityCapture();
                var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                    ? viewModel.CurrentLanguage == "zh" ? "黑底采样指令发送失败" : "Failed to send black backing command"
                    : viewModel.LastConnectionError;
                ShowToast(message, ToastType.Warning);
            }
        }

        private async void ReflectanceMeasureOpacityWhite_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // Same Begin-send-Cancel sequence as the black backing, using the white-backing
            // capture.
            viewModel.BeginReflectanceOpacityWhiteCapture();
            var requested = await viewModel.MeasureSampleAsync();

            if (requested)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "白底采样指令已发送" : "White backing command sent", ToastType.Info);
            }
            else
            {
                viewModel.CancelReflectanceOpacityCapture();
                var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                    ? viewModel.CurrentLanguage == "zh" ? "白底采样指令发送失败" : "Failed to send white backing command"
                    : viewModel.LastConnectionError;
                ShowToast(message, ToastType.Warning);
            }
        }

        private void ReflectanceSaveOpacity_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // Saving and resetting the opacity result act at once, with no confirmation.
            viewModel.SaveReflectanceOpacityResult();
            ShowToast(viewModel.CurrentLanguage == "zh" ? "遮盖力已保存" : "Opacity saved", ToastType.Success);
        }

        private void ReflectanceResetOpacity_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            viewModel.ResetReflectanceOpacity();
            ShowToast(viewModel.CurrentLanguage == "zh" ? "遮盖力采样已清空" : "Opacity samples cleared", ToastType.Info);
        }

        private async void ColorimeterMeasureStandard_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            ShowToast(viewModel.CurrentLanguage == "zh" ? "正在发送色差仪标准样测量指令..." : "Sending color standard measurement command...", ToastType.Info);
            // Sends the colorimeter standard command and reports only whether it was sent; the
            // measurement itself comes back later from the device. A blank LastConnectionError is
            // replaced by a localized generic text.
            var requested = await viewModel.RequestColorimeterStandardMeasureAsync();
            if (requested)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "色差仪标准样指令已发送，等待下位机返回" : "Color standard command sent. Waiting for device data", ToastType.Info);
            }
            else
            {
                var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                    ? viewModel.CurrentLanguage == "zh" ? "色差仪标准样指令发送失败" : "Failed to send color standard command"
                    : viewModel.LastConnectionError;
                ShowToast(message, ToastType.Warning);
            }
        }

        private async void ColorimeterMeasureSample_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            ShowToast(viewModel.CurrentLanguage == "zh" ? "正在发送色差仪样品测量指令..." : "Sending color sample measurement command...", ToastType.Info);
            // Same flow as the colorimeter standard handler, for a sample measurement.
            var requested = await viewModel.RequestColorimeterSampleMeasureAsync();
            if (requested)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "色差仪样品指令已发送，等待下位机返回" : "Color sample command sent. Waiting for device data", ToastType.Info);
            }
            else
            {
                var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                    ? viewModel.CurrentLanguage == "zh" ? "色差仪样品指令发送失败" : "Failed to send color sample command"
                    : viewModel.LastConnectionError;
                ShowToast(message, ToastType.Warning);
            }
        }

        // ========== 项目面板事件 ==========
        private void AddProject_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // The default name counts the existing projects: with three projects the new one is
            // "New Project 4", or the Chinese form. The success toast is in Chinese regardless of
            // CurrentLanguage.
            var newProjectName = viewModel.CurrentLanguage == "zh" 
                ? $"新建项目 {viewModel.Projects.Count + 1}" 
                : $"New Project {viewModel.Projects.Count + 1}";
            viewModel.AddProject(newProjectName);
            ShowToast($"项目 '{newProjectName}' 已创建", ToastType.Success);
        }

        private void ProjectItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is ProjectItem project)
            {
                var viewModel = (MainViewModel)DataContext;
                viewModel.SetActiveProject(project);
            }
        }

        /// <summary>
        /// Right-clicking a project row makes it active before its context menu opens. Menu items
        /// that read the row's DataContext and those that act on the active project then refer to
        /// the same project.
        /// </summary>
        private void ProjectContextMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            if (sender is Border border && border.DataContext is ProjectItem project)
            {
                var viewModel = (MainViewModel)DataContext;
                viewModel.SetActiveProject(project);
            }
        }

        private void RenameProject_Click(object sender, RoutedEventArgs e)
        {
            // The project comes from the element the context menu was opened on. A null result
            // does nothing.
            var project = GetProjectFromContextMenuItem(sender);
            if (project != null)
            {
                BeginProjectRename(project);
            }
        }

        private void RenameActiveProject_Click(object sender, RoutedEventArgs e)
        {
            // Toolbar rename works on ActiveProject and warns when no project is active.
            var viewModel = (MainViewModel)DataContext;
            var activeProject = viewModel.ActiveProject;
            if (activeProject == null)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "请先选择一个项目" : "Select a project first", ToastType.Warning);
                return;
            }

            BeginProjectRename(activeProject);
        }

        /// <summary>
        /// Turns on edit mode, then, at Loaded dispatcher priority, searches the whole window for
        /// that project's edit box and focuses it with its text selected. If the box is not found,
        /// only edit mode changes.
        /// </summary>
        private void BeginProjectRename(ProjectItem project)
        {
            project.IsEditing = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var textBox = FindProjectEditTextBox(this, project);
                if (textBox != null)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Enter ends editing with a "renamed" toast, and Escape ends it without one. Both only
        /// clear IsEditing; the name value is whatever the binding has already written.
        /// </summary>
        private void EditTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                var textBox = sender as TextBox;
                if (textBox != null)
                {
                    var project = textBox.DataContext as ProjectItem;
                    if (project != null)
                    {
                        project.IsEditing = false;
                        var viewModel = (MainViewModel)DataContext;
                        ShowToast(viewModel.CurrentLanguage == "zh" ? "项目已重命名" : "Project renamed", ToastType.Success);
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                var textBox = sender as TextBox;
                if (textBox != null)
                {
                    var project = textBox.DataContext as ProjectItem;
                    if (project != null)
                    {
                        // 取消编辑
                        project.IsEditing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Clicking away also ends editing with the same toast, but only while editing is still on.
        /// After Enter or Escape, IsEditing is already false, so the toast is not repeated when
        /// focus leaves.
        /// </summary>
        private void EditTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                var project = textBox.DataContext as ProjectItem;
                if (project != null && project.IsEditing)
                {
                    project.IsEditing = false;
                    // 完成编辑
                    var viewModel = (MainViewModel)DataContext;
                    ShowToast(viewModel.CurrentLanguage == "zh" ? "项目已重命名" : "Project renamed", ToastType.Success);
                }
            }
        }

        // 辅助方法：查找Visual Child
        private static T? FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            // Depth-first search in visual-tree order: each child is tested before its own
            // descendants, and the first match wins. An empty name matches any element of type T,
            // which is how the edit-box lookups pick the first TextBox in a row. Only the visual
            // tree is searched, so elements not yet generated are not found.
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    if (string.IsNullOrEmpty(name) || typedChild.Name == name)
                    {
                        return typedChild;
                    }
                }

                var result = FindVisualChild<T>(child, name);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the visual tree from the given root for a TextBox named "EditTextBox" whose
        /// DataContext is this exact project instance. The name alone cannot decide, because each
        /// project row carries its own box with that name. ReferenceEquals picks the right row even
        /// when two projects hold equal values.
        /// </summary>
        private static TextBox? FindProjectEditTextBox(DependencyObject parent, ProjectItem project)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is TextBox textBox && textBox.Name == "EditTextBox")
                {
                    if (textBox.DataContext is ProjectItem projectItem && ReferenceEquals(projectItem, project))
                    {
                        return textBox;
                    }
                }

                var result = FindProjectEditTextBox(child, project);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        // ========== 测量列表事件 ==========
        private void MeasurementName_Click(object sender, MouseButtonEventArgs e)
        {
            // Same edit-then-focus pattern as standard names, except the row container is the
            // DataGridCell found by walking up from the TextBlock.
            if (sender is TextBlock textBlock)
            {
                var item = textBlock.DataContext as MeasurementItem;
                if (item != null)
                {
                    item.IsEditing = true;
                    e.Handled = true;
                    
                    // 延迟设置焦点，等待TextBox加载
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // 通过VisualTreeHelper找到DataGridCell，然后找到TextBox
                        var parent = VisualTreeHelper.GetParent(textBlock);
                        while (parent != null && !(parent is DataGridCell))
                        {
                            parent = VisualTreeHelper.GetParent(parent);
                        }
                        
                        var cell = parent as DataGridCell;
                        if (cell != null)
                        {
                            var textBox = FindVisualChild<TextBox>(cell, "");
                            if (textBox != null)
                            {
                                textBox.Focus();
                                textBox.SelectAll();
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
        }

        private void MeasurementNameEdit_KeyDown(object sender, KeyEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                var item = textBox.DataContext as MeasurementItem;
                if (item != null)
                {
                    // Enter ends editing with a toast, and Escape ends it silently, matching the
                    // standard-name editor.
                    if (e.Key == Key.Enter)
                    {
                        item.IsEditing = false;
                        var viewModel = (MainViewModel)DataContext;
                        ShowToast(viewModel.CurrentLanguage == "zh" ? "记录名称已修改" : "Record name updated", ToastType.Success);
                    }
                    else if (e.Key == Key.Escape)
                    {
                        item.IsEditing = false;
                    }
                }
            }
        }

        private void MeasurementNameEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                var item = textBox.DataContext as MeasurementItem;
                // Ends editing on focus loss without a toast, and only if Enter or Escape has not
                // already done so.
                if (item != null && item.IsEditing)
                {
                    item.IsEditing = false;
                }
            }
        }

        private void DeleteProject_Click(object sender, RoutedEventArgs e)
        {
            // Deletes from the project context menu. The project is resolved from the menu's
            // placement target and confirmed before removal.
            var project = GetProjectFromContextMenuItem(sender);
            if (project != null)
            {
                DeleteProjectWithConfirmation(project);
            }
        }

        /// <summary>
        /// Resolves the row a context-menu item was opened on, going from the MenuItem to its
        /// parent ContextMenu, then to the element the menu was placed on, then to that element's
        /// DataContext. Only items placed directly in the ContextMenu qualify. Any other sender, or
        /// a target bound to something other than a ProjectItem, yields null.
        /// </summary>
        private static ProjectItem? GetProjectFromContextMenuItem(object sender)
        {
            if (sender is MenuItem menuItem && menuItem.Parent is ContextMenu contextMenu && contextMenu.PlacementTarget is FrameworkElement target)
            {
                return target.DataContext as ProjectItem;
            }

            return null;
        }

        private void DeleteActiveProject_Click(object sender, RoutedEventArgs e)
        {
            // Toolbar delete works on ActiveProject and warns when none is active.
            var viewModel = (MainViewModel)DataContext;
            var activeProject = viewModel.ActiveProject;
            if (activeProject == null)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "请先选择一个项目" : "Select a project first", ToastType.Warning);
                return;
            }

            DeleteProjectWithConfirmation(activeProject);
        }

        /// <summary>
        /// Shared by the context-menu and toolbar delete paths. Removal happens only on an explicit
        /// Yes in the destructive confirmation.
        /// </summary>
        private void DeleteProjectWithConfirmation(ProjectItem project)
        {
            var viewModel = (MainViewModel)DataContext;

            var title = viewModel.CurrentLanguage == "zh" ? "确认删除" : "Confirm Delete";
            var message = viewModel.CurrentLanguage == "zh" ? $"确定要删除项目 '{project.Name}' 吗？" : $"Are you sure you want to delete '{project.Name}'?";
            var confirmText = viewModel.CurrentLanguage == "zh" ? "确认删除" : "Delete";
            var cancelText = viewModel.CurrentLanguage == "zh" ? "取消" : "Cancel";
            var result = ConfirmDialog.ShowMessage(
                this,
                title,
                message,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                confirmText,
                cancelText,
                isDestructive: true);

            if (result == MessageBoxResult.Yes)
            {
                viewModel.DeleteProject(project);
                ShowToast(viewModel.CurrentLanguage == "zh" ? "项目已删除" : "Project deleted", ToastType.Info);
            }
        }

        private void ClearRecords_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // What counts as a record depends on the product. For the colorimeter, it is any entry
            // whose Type is not "standard"; for every other product, any item in Measurements. For
            // example, a colorimeter project holding only two standards reports "No records to
            // clear" and asks nothing.
            var hasRecords = viewModel.ActiveProductKind == ProductKind.Colorimeter
                ? viewModel.ColorimeterMeasurements.Any(item => item.Type != "standard")
                : viewModel.Measurements.Count > 0;
            if (!hasRecords)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "当前项目没有可清空的记录" : "No records to clear", ToastType.Info);
                return;
            }

            var title = viewModel.CurrentLanguage == "zh" ? "确认清空" : "Confirm Clear";
            var message = viewModel.CurrentLanguage == "zh"
                ? $"确定要清空项目“{viewModel.ActiveProject?.Name}”中的全部测量记录吗？标准品会保留。"
                : $"Clear all measurement records in \"{viewModel.ActiveProject?.Name}\"? Standards will be kept.";
            var confirmText = viewModel.CurrentLanguage == "zh" ? "清空" : "Clear";
            var cancelText = viewModel.CurrentLanguage == "zh" ? "取消" : "Cancel";
            var result = ConfirmDialog.ShowMessage(
                this,
                title,
                message,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                confirmText,
                cancelText,
                isDestructive: true);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Runs only after Yes. The confirmation text states that standards are kept.
            viewModel.ClearRecords();
            ShowToast(viewModel.CurrentLanguage == "zh" ? "记录已清空" : "Records cleared", ToastType.Warning);
        }

        private void DeleteMeasurement_Click(object sender, RoutedEventArgs e)
        {
            // A single measurement row is removed immediately, without the confirmation used for
            // standards, projects and colorimeter records.
            var button = sender as Button;
            if (button != null)
            {
                var item = button.DataContext as MeasurementItem;
                if (item != null)
                {
                    var viewModel = (MainViewModel)DataContext;
                    viewModel.DeleteMeasurement(item);
                    ShowToast(viewModel.CurrentLanguage == "zh" ? "记录已删除" : "Record deleted", ToastType.Info);
                }
            }
        }

        private void MeasurementHistoryNameCommitted(object? sender, MeasurementRecordData record)
        {
            var viewModel = (MainViewModel)DataContext;
            // Shows a toast only when the view model reports that the commit was applied. A false
            // result passes silently.
            if (viewModel.CommitMeasurementHistoryRecordName(record))
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "记录名称已修改" : "Record name updated", ToastType.Success);
            }
        }

        private void MeasurementHistoryDeleteRequested(object? sender, MeasurementRecordData record)
        {
            var viewModel = (MainViewModel)DataContext;
            // Shows a toast only when DeleteMeasurementHistoryRecord reports a deletion.
            if (viewModel.DeleteMeasurementHistoryRecord(record))
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "记录已删除" : "Record deleted", ToastType.Info);
            }
        }

        private void ColorimeterMeasurementNameCommitted(object? sender, ColorimeterMeasurementItem measurement)
        {
            var viewModel = (MainViewModel)DataContext;
            // The colorimeter name commit shows its success toast without checking a result.
            viewModel.CommitColorimeterMeasurementName(measurement);
            ShowToast(viewModel.CurrentLanguage == "zh" ? "色差记录名称已修改" : "Color record name updated", ToastType.Success);
        }

        private void ColorimeterStandardSelected(object? sender, ColorimeterMeasurementItem measurement)
        {
            var viewModel = (MainViewModel)DataContext;
            viewModel.SelectColorimeterStandard(measurement);
            ShowToast(viewModel.CurrentLanguage == "zh" ? "已切换当前色差标准样" : "Color standard selected", ToastType.Info);
        }

        /// <summary>
        /// The signature matches an (object?, ColorimeterMeasurementItem) event handler, so this
        /// method can be wired to a child control's event or called from the record adapter below.
        /// Deletion follows a Yes in the destructive confirmation.
        /// </summary>
        private void DeleteColorimeterMeasurement_Click(object? sender, ColorimeterMeasurementItem measurement)
        {
            var viewModel = (MainViewModel)DataContext;
            var title = viewModel.CurrentLanguage == "zh" ? "确认删除" : "Confirm Delete";
            var message = viewModel.CurrentLanguage == "zh"
                ? $"确定要删除色差记录“{measurement.Name}”吗？"
                : $"Delete color record \"{measurement.Name}\"?";
            var confirmText = viewModel.CurrentLanguage == "zh" ? "确认删除" : "Delete";
            var cancelText = viewModel.CurrentLanguage == "zh" ? "取消" : "Cancel";
            var result = ConfirmDialog.ShowMessage(
                this,
                title,
                message,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                confirmText,
                cancelText,
                isDestructive: true);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            viewModel.DeleteColorimeterMeasurement(measurement);
            ShowToast(viewModel.CurrentLanguage == "zh" ? "色差记录已删除" : "Color record deleted", ToastType.Info);
        }

        private void DeleteColorimeterMeasurementRecord_Click(object? sender, MeasurementRecordData record)
        {
            // Adapter for the history window, which raises record data rather than items. The
            // record is mapped back to the live colorimeter item and then takes the normal
            // confirmation path. Records that match no item are ignored.
            var measurement = FindColorimeterMeasurement(record);
            if (measurement != null)
            {
                DeleteColorimeterMeasurement_Click(sender, measurement);
            }
        }

        private async void RetestColorimeterMeasurement_Click(object? sender, ColorimeterMeasurementItem measurement)
        {
            var viewModel = (MainViewModel)DataContext;
            // True means the retest command went out. The reply arriving later updates the
            // selected record, as the toast tells the user.
            var requested = await viewModel.RequestColorimeterRetestAsync(measurement);
            if (requested)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "已发送重测指令，返回后将覆盖选中记录" : "Retest command sent. The selected record will be updated.", ToastType.Info);
            }
            else
            {
                var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                    ? viewModel.CurrentLanguage == "zh" ? "重测指令发送失败" : "Failed to send retest command"
                    : viewModel.LastConnectionError;
                ShowToast(message, ToastType.Warning);
            }
        }

        private void RetestColorimeterMeasurementRecord_Click(object? sender, MeasurementRecordData record)
        {
            // Same record-to-item mapping as the delete adapter, here leading to a retest.
            var measurement = FindColorimeterMeasurement(record);
            if (measurement != null)
            {
                RetestColorimeterMeasurement_Click(sender, measurement);
            }
        }

        private ColorimeterMeasurementItem? FindColorimeterMeasurement(MeasurementRecordData record)
        {
            // A record of any other product kind gives null at once. Otherwise the first item
            // whose Id equals the record's Id, ignoring case, is returned, or null if none
            // matches.
            if (ProductRegistry.FromKey(record.ProductKind) != ProductKind.Colorimeter)
            {
                return null;
            }

            var viewModel = (MainViewModel)DataContext;
            return viewModel.ColorimeterMeasurements.FirstOrDefault(item =>
                string.Equals(item.Id, record.Id, StringComparison.OrdinalIgnoreCase));
        }

        private void MaximizeColorimeterHistory_Click(object sender, EventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // Keeps one history window: a second request only activates the open one.
            if (_colorimeterHistoryWindow != null)
            {
                _colorimeterHistoryWindow.Activate();
                return;
            }

            _colorimeterHistoryWindow = new ColorimeterHistoryWindow
            {
                Owner = this
            };
            // The window shows CommonMeasurementHistory, and its three events are wired to the
            // handlers here. The Closed handler removes those subscriptions and clears the field,
            // so the next request builds a new window.
            _colorimeterHistoryWindow.DataContext = viewModel.CommonMeasurementHistory;
            _colorimeterHistoryWindow.MeasurementNameCommitted += MeasurementHistoryNameCommitted;
            _colorimeterHistoryWindow.DeleteMeasurementRequested += DeleteColorimeterMeasurementRecord_Click;
            _colorimeterHistoryWindow.RetestMeasurementRequested += RetestColorimeterMeasurementRecord_Click;
            _colorimeterHistoryWindow.Closed += (_, _) =>
            {
                if (_colorimeterHistoryWindow != null)
                {
                    _colorimeterHistoryWindow.MeasurementNameCommitted -= MeasurementHistoryNameCommitted;
                    _colorimeterHistoryWindow.DeleteMeasurementRequested -= DeleteColorimeterMeasurementRecord_Click;
                    _colorimeterHistoryWindow.RetestMeasurementRequested -= RetestColorimeterMeasurementRecord_Click;
                    _colorimeterHistoryWindow = null;
                }
            };
            _colorimeterHistoryWindow.Show();
        }

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // A manual check always uses WAN-only settings and shows the checking dialog from the
            // start.
            await RunUpdateWorkflowAsync(showCheckingDialog: true, CreateManualWanUpdateSettings());
        }

        private void OpenManual_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // Picks the English manual only when CurrentLanguage is "en", in any case; every other
            // value gets the Chinese file. The file opens through the shell with the system's PDF
            // handler.
            var fileName = string.Equals(viewModel.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase)
                ? "DaltaRix_User_Manual_EN.pdf"
                : "DaltaRix_使用说明书_中文.pdf";

            var manualPath = FindManualPath(fileName);
            if (manualPath == null)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? $"未找到说明书文件：{fileName}" : $"Manual file not found: {fileName}", ToastType.Error);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = manualPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? $"打开说明书失败：{ex.Message}" : $"Failed to open manual: {ex.Message}", ToastType.Error);
            }
        }

        private static string? FindManualPath(string fileName)
        {
            // Checks three fixed places first: docs under the app folder, the app folder itself,
            // then docs under the current working directory. If none has the file, it walks up
            // from the app folder, checking the docs folder at each level for up to six levels and
            // stopping early at the root. For example, from app\bin\Debug it tries
            // app\bin\Debug\docs, app\bin\docs, app\docs, and then the docs folder beside app.
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "docs", fileName),
                Path.Combine(AppContext.BaseDirectory, fileName),
                Path.Combine(Environment.CurrentDirectory, "docs", fileName)
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            for (var i = 0; i < 6 && directory != null; i++, directory = directory.Parent)
            {
                var candidate = Path.Combine(directory.FullName, "docs", fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private async Task CheckLanUpdatesOnStartupAsync()
        {
            // Waits two seconds, then gives up if the window is no longer loaded or another update
            // run is active.
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (!IsLoaded || _isUpdateUiActive)
            {
                return;
            }

            var settings = UpdateSettings.Load();
            // Continues only when startup checks are on and the mode is neither Disabled nor
            // WanOnly. It then forces LanOnly with the WAN address cleared. Because no checking
            // dialog is shown, failures and "no update" results stay silent; only an available
            // update brings up UI.
            if (!settings.CheckOnStartup
                || settings.Mode == UpdateMode.Disabled
                || settings.Mode == UpdateMode.WanOnly)
            {
                return;
            }

            settings.Mode = UpdateMode.LanOnly;
            settings.WanBaseUrl = string.Empty;
            await RunUpdateWorkflowAsync(showCheckingDialog: false, settings);
        }

        private static UpdateSettings CreateManualWanUpdateSettings()
        {
            // Mirror of the startup settings: the saved settings are loaded, then the mode is
            // forced to WanOnly and the LAN address emptied.
            var settings = UpdateSettings.Load();
            settings.Mode = UpdateMode.WanOnly;
            settings.LanBaseUrl = string.Empty;
            return settings;
        }

        private async Task RunUpdateWorkflowAsync(bool showCheckingDialog, UpdateSettings settingsOverride)
        {
            // Runs the steps in order: guard, optional checking dialog, check, offer download,
            // download with progress, offer install, then launch the updater and shut down. Each
            // step returns early on failure or refusal.
            var viewModel = (MainViewModel)DataContext;
            var isChinese = viewModel.CurrentLanguage == "zh";
            var currentVersion = GetDisplayVersion();

            UpdateProgressDialog? dialog = null;
            // A run already in progress wins. A manual request gets a toast, while the silent
            // startup request just returns.
            if (_isUpdateUiActive)
            {
                if (showCheckingDialog)
                {
                    ShowToast(isChinese ? "更新检查正在进行中" : "Update check is already running", ToastType.Info);
                }
                return;
            }

            _isUpdateUiActive = true;

            try
            {
                if (showCheckingDialog)
                {
                    dialog = CreateUpdateProgressDialog(isChinese);
                    dialog.ShowChecking(currentVersion);
                    dialog.Show();
                }

                // The UpdateService is disposed when control leaves the try block, on every path
                // out of it.
                using var updateService = new UpdateService();
                var checkResult = await updateService.CheckForUpdatesAsync(currentVersion, settingsOverride);
                // If the user closed the checking dialog while the check ran, the run ends here
                // with no further UI.
                if (dialog is not null && !dialog.IsVisible)
                {
                    return;
                }

                // In silent mode there is no dialog, so a failed check ends without any message.
                if (!checkResult.IsSuccess)
                {
                    var failedMessage = isChinese
                        ? $"检查更新失败：\n{checkResult.Message}"
                        : $"Update check failed:\n{checkResult.Message}";
                    if (dialog is not null)
                    {
                        dialog.ShowError(failedMessage);
                        ShowToast(isChinese ? "检查更新失败" : "Update check failed", ToastType.Error);
                    }
                    return;
                }

                // A missing manifest is treated the same as no update. Silent mode again shows
                // nothing.
                if (!checkResult.IsUpdateAvailable || checkResult.Manifest is null)
                {
                    if (dialog is not null)
                    {
                        dialog.ShowNoUpdate(currentVersion);
                        ShowToast(isChinese ? "当前已是最新版本" : "Already up to date", ToastType.Success);
                    }
                    return;
                }

                // From here on a dialog always exists. A startup run creates its dialog only now,
                // when there is an update to offer.
                dialog ??= CreateUpdateProgressDialog(isChinese);
                if (!dialog.IsVisible)
                {
                    dialog.Show();
                }

                // Waits for the user's choice. False closes the dialog if it is still open and
                // ends the run with a toast.
                var shouldDownload = await dialog.ShowUpdateAvailableAsync(checkResult);
                if (!shouldDownload)
                {
                    if (dialog.IsVisible)
                    {
                        dialog.Close();
                    }
                    ShowToast(isChinese ? "已取消更新" : "Update canceled", ToastType.Info);
                    return;
                }

                dialog.ShowDownloading(0);
                // A Progress<double> created on the UI thread posts its callback back to that
                // thread, so the dialog can be updated directly. Each value is compared with
                // 0.999: a report of 1.0 switches to the verifying state, while 0.5 keeps the
                // downloading state at that value.
                var progress = new Progress<double>(value =>
                {
                    if (value >= 0.999)
                    {
                        dialog.ShowVerifying();
                    }
                    else
                    {
                        dialog.ShowDownloading(value);
                    }
                });

                var downloadResult = await updateService.DownloadPackageAsync(checkResult, progress);
                // Any unsuccessful download result ends the run with its message shown in the
                // dialog and an error toast.
                if (!downloadResult.IsSuccess)
                {
                    var packageFailedMessage = isChinese
                        ? $"更新包校验失败：\n{downloadResult.Message}"
                        : $"Update package verification failed:\n{downloadResult.Message}";
                    dialog.ShowError(packageFailedMessage);
                    ShowToast(isChinese ? "更新包校验失败" : "Package verification failed", ToastType.Error);
                    return;
                }

                // Second confirmation: a downloaded package can still be postponed. The dialog
                // closes and nothing is installed.
                var shouldInstall = await dialog.ShowReadyToInstallAsync(checkResult);
                if (!shouldInstall)
                {
                    if (dialog.IsVisible)
                    {
                        dialog.Close();
                    }
                    ShowToast(isChinese ? "已暂不安装更新" : "Install postponed", ToastType.Info);
                    return;
                }

                dialog.ShowStartingUpdater();
                // Pauses half a second with the starting-updater state on screen before the
                // updater process is launched.
                await Task.Delay(500);

                var targetExePath = GetCurrentExecutablePath();
                // Passes the downloaded package, this executable's path and the application folder
                // to StartUpdaterAndExit. On true, this process shuts itself down through
                // Application.Current.Shutdown.
                var started = updateService.StartUpdaterAndExit(
                    downloadResult,
                    targetExePath,
                    AppContext.BaseDirectory);

                if (!started)
                {
                    dialog.ShowError(isChinese ? "启动更新器失败" : "Failed to start updater");
                    ShowToast(isChinese ? "启动更新器失败" : "Failed to start updater", ToastType.Error);
                    return;
                }

                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are shown only when a dialog exists. A silent startup run
                // that fails before an update is found ends without UI.
                var message = isChinese ? $"更新失败：{ex.Message}" : $"Update failed: {ex.Message}";
                if (dialog is not null)
                {
                    dialog.ShowError(message);
                    ShowToast(message, ToastType.Error);
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns, so a finished or failed
                // run never blocks a later check.
                _isUpdateUiActive = false;
            }
        }

        private UpdateProgressDialog CreateUpdateProgressDialog(bool isChinese)
        {
            // The progress dialog is owned by this window, so it stays above it.
            return new UpdateProgressDialog(isChinese)
            {
                Owner = this
            };
        }

        private static string GetCurrentExecutablePath()
        {
            // Executable path handed to the updater: Environment.ProcessPath first, then the main
            // module's file name, and only if both are null a fixed file name in the application
            // folder.
            return Environment.ProcessPath
                   ?? Process.GetCurrentProcess().MainModule?.FileName
                   ?? Path.Combine(AppContext.BaseDirectory, "DaltaRix.exe");
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var vm = (MainViewModel)DataContext;
            // The About dialog receives the language flag, brand and edition names, the displayed
            // version, and the connected device's name and serial number.
            var dialog = new AboutDialog(vm.CurrentLanguage == "zh", vm.BrandName, vm.EditionName, GetDisplayVersion(), vm.Device.Name, vm.Device.SerialNumber)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private static string GetDisplayVersion()
        {
            // This version string is both shown to the user and sent to the update check. It is
            // the assembly's informational version, or a fixed fallback string when that attribute
            // is absent.
            return Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "2.1.01";
        }

        private static string SanitizeFileName(string value)
        {
            var safe = string.IsNullOrWhiteSpace(value) ? "GlossData" : value.Trim();
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalidChar, '_');
            }

            return safe;
        }

        // ========== 窗口控制 ==========
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            // Posts WM_SYSCOMMAND with SC_MINIMIZE to this window's handle, so the minimize goes
            // through the same system-command handling as the caption buttons. PostMessage queues
            // the message and returns at once.
            NativeMethods.PostMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                NativeMethods.WM_SYSCOMMAND,
                new IntPtr(NativeMethods.SC_MINIMIZE),
                IntPtr.Zero);
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            // From Normal the window maximizes. From any other state, maximized or minimized, it
            // restores.
            if (WindowState == WindowState.Normal)
            {
                NativeMethods.PostMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                    NativeMethods.WM_SYSCOMMAND,
                    new IntPtr(NativeMethods.SC_MAXIMIZE),
                    IntPtr.Zero);
            }
            else
            {
                NativeMethods.PostMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                    NativeMethods.WM_SYSCOMMAND,
                    new IntPtr(NativeMethods.SC_RESTORE),
                    IntPtr.Zero);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // SC_CLOSE takes the system-command path, so the usual closing sequence runs,
            // including the hotkey cleanup in MainWindow_Closed.
            NativeMethods.PostMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                NativeMethods.WM_SYSCOMMAND,
                new IntPtr(NativeMethods.SC_CLOSE),
                IntPtr.Zero);
        }

        // ========== 通信菜单事件 ==========
        private async void RefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            ShowToast(viewModel.CurrentLanguage == "zh" ? "正在搜索设备..." : "Searching for devices...", ToastType.Info);
            await viewModel.RefreshPortsAsync();
            // After the refresh, a non-blank LastConnectionError is shown as an error; otherwise
            // the view model's ConnectionHintText is shown as info.
            var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                ? viewModel.ConnectionHintText
                : viewModel.LastConnectionError;
            ShowToast(message,
                string.IsNullOrWhiteSpace(viewModel.LastConnectionError) ? ToastType.Info : ToastType.Error);
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            ShowToast(viewModel.CurrentLanguage == "zh" ? "正在连接设备..." : "Connecting to device...", ToastType.Info);
            await viewModel.ConnectCommand.ExecuteAsync(null);
            // Success is judged by IsConnected after the command finishes, not by a return value.
            if (viewModel.IsConnected)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "设备连接成功" : "Device connected successfully", ToastType.Success);
            }
            else
            {
                var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                    ? viewModel.CurrentLanguage == "zh" ? "设备连接失败" : "Failed to connect to device"
                    : viewModel.LastConnectionError;
                ShowToast(message, ToastType.Error);
            }
        }

        private void ConnectOrDisconnect_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // A single toggle button dispatches on the current IsConnected. Connect_Click is async
            // void, so this handler returns before the connection attempt completes.
            if (viewModel.IsConnected)
            {
                Disconnect_Click(sender, e);
            }
            else
            {
                Connect_Click(sender, e);
            }
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // The disconnect command runs synchronously, and the toast is shown without checking
            // its outcome.
            viewModel.DisconnectCommand.Execute(null);
            ShowToast(viewModel.CurrentLanguage == "zh" ? "设备已断开连接" : "Device disconnected", ToastType.Info);
        }

        private async void ReadDeviceInfo_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // Requires a connected device. The colorimeter is asked for its info over the
            // connection. Other products only restate the Device name and serial number the view
            // model already holds.
            if (!viewModel.IsConnected)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "请先连接设备" : "Connect a device first", ToastType.Warning);
                return;
            }

            if (viewModel.ActiveProductKind == ProductKind.Colorimeter)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "正在读取设备信息..." : "Reading device info...", ToastType.Info);
                if (!await viewModel.RequestColorimeterDeviceInfoAsync())
                {
                    var message = string.IsNullOrWhiteSpace(viewModel.LastConnectionError)
                        ? viewModel.CurrentLanguage == "zh" ? "设备信息读取失败" : "Failed to read device info"
                        : viewModel.LastConnectionError;
                    ShowToast(message, ToastType.Warning);
                }
                return;
            }

            var infoMessage = viewModel.CurrentLanguage == "zh"
                ? $"设备信息已在左侧面板显示：{viewModel.Device.Name} / {viewModel.Device.SerialNumber}"
                : $"Device info is shown in the left panel: {viewModel.Device.Name} / {viewModel.Device.SerialNumber}";
            ShowToast(infoMessage, ToastType.Info);
        }

        private async void Account_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;

            // The signed-in branch refreshes the user, then acts on what the account dialog
            // returns, checking in this order: sign-out request, bind request, otherwise a profile
            // save. The signed-out branch opens the email sign-in dialog.
            if (viewModel.IsSignedIn)
            {
                // A failed refresh warns only when it left an error text. The account dialog opens
                // only if a current user is still available.
                if (!await viewModel.RefreshCurrentUserAsync() && !string.IsNullOrWhiteSpace(viewModel.LastAuthError))
                {
                    ShowToast(viewModel.LastAuthError, ToastType.Warning);
                }

                if (viewModel.CurrentUser == null)
                {
                    return;
                }

                var accountDialog = new AccountDialog(viewModel.CurrentUser, viewModel.CurrentLanguage == "zh")
                {
                    Owner = this
                };

                if (accountDialog.ShowDialog() != true)
                {
                    return;
                }

                // Sign-out needs a second confirmation. The text promises that local projects and
                // measurements remain.
                if (accountDialog.IsSignOutRequested)
                {
                    var confirmText = viewModel.CurrentLanguage == "zh" ? "确定要退出当前账号吗？本地项目和测量记录会保留。" : "Sign out of this account? Local projects and measurements will remain.";
                    var confirmTitle = viewModel.CurrentLanguage == "zh" ? "退出登录" : "Sign out";
                    if (ConfirmDialog.ShowMessage(
                            this,
                            confirmTitle,
                            confirmText,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question,
                            viewModel.CurrentLanguage == "zh" ? "退出登录" : "Sign out",
                            viewModel.CurrentLanguage == "zh" ? "取消" : "Cancel") != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    await viewModel.SignOutAsync();
                    ShowToast(viewModel.CurrentLanguage == "zh" ? "已退出登录" : "Signed out", ToastType.Info);
                    return;
                }

                if (accountDialog.IsBindWechatRequested)
                {
                    // The bind flow first obtains a ticket. A failed result or missing value ends
                    // with an error toast.
                    var ticketResult = await viewModel.CreateWechatBindTicketAsync();
                    if (!ticketResult.IsSuccess || ticketResult.Value == null)
                    {
                        ShowToast(ticketResult.Message, ToastType.Error);
                        return;
                    }

                    // The dialog gets a callback that asks for the bind status using the ticket's
                    // BindToken.
                    var wechatDialog = new WechatBindDialog(
                        ticketResult.Value,
                        viewModel.CurrentLanguage == "zh",
                        () => viewModel.GetWechatBindStatusAsync(ticketResult.Value.BindToken))
                    {
                        Owner = this
                    };

                    wechatDialog.ShowDialog();
                    // After the dialog closes, the user is refreshed and a toast shown only when
                    // binding was confirmed.
                    if (wechatDialog.IsBindingConfirmed)
                    {
                        await viewModel.RefreshCurrentUserAsync();
                        ShowToast(viewModel.CurrentLanguage == "zh" ? "小程序已绑定到当前桌面账号" : "Mini app bound to this desktop account", ToastType.Success);
                    }
                    return;
                }

                // Any other accepted result saves display name, company name and avatar key. The
                // toast shows success, or LastAuthError as an error.
                var profileSaved = await viewModel.UpdateAccountProfileAsync(
                    accountDialog.DisplayName,
                    accountDialog.CompanyName,
                    accountDialog.AvatarKey);
                ShowToast(profileSaved ? viewModel.CurrentLanguage == "zh" ? "账号资料已保存" : "Account profile saved" : viewModel.LastAuthError, profileSaved ? ToastType.Success : ToastType.Error);
                return;
            }

            // The recent emails are offered in the dialog. The dialog also receives
            // RequestEmailCodeAsync, so it can request a code on its own.
            var recentEmails = await viewModel.GetRecentEmailsAsync();
            var dialog = new EmailLoginDialog(
                viewModel.CurrentLanguage == "zh" ? "邮箱登录" : "Email Sign In",
                viewModel.CurrentLanguage == "zh" ? "登录后可同步云端项目和测量数据。" : "Sign in to sync cloud projects and measurements.",
                viewModel.RequestEmailCodeAsync,
                recentEmails)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The dialog mode picks the call: Password signs in with email and password,
            // SetPassword sets a password using the emailed code, and any other mode signs in with
            // the code alone.
            var signedIn = dialog.Mode switch
            {
                EmailLoginDialogMode.Password => await viewModel.SignInWithEmailPasswordAsync(dialog.Email, dialog.Password),
                EmailLoginDialogMode.SetPassword => await viewModel.SetEmailPasswordAsync(dialog.Email, dialog.Code, dialog.Password),
                _ => await viewModel.SignInWithEmailCodeAsync(dialog.Email, dialog.Code)
            };

            if (signedIn)
            {
                var message = dialog.Mode == EmailLoginDialogMode.SetPassword
                    ? viewModel.CurrentLanguage == "zh" ? "密码已设置，登录成功" : "Password set and signed in"
                    : viewModel.CurrentLanguage == "zh" ? "登录成功" : "Signed in";
                ShowToast(message, ToastType.Success);
            }
            else
            {
                ShowToast(viewModel.LastAuthError, ToastType.Error);
            }
        }
        private async void SyncNow_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // A manual sync always reports success.
            await RunCloudSyncAsync(viewModel, showSuccessToast: true);
        }

        private async Task RunCloudSyncAsync(MainViewModel viewModel, bool showSuccessToast)
        {
            // When not signed in, the sync stops with a warning. A failed sync always shows
            // result.Message as an error; a successful one shows it only when showSuccessToast is
            // true.
            if (!viewModel.IsSignedIn)
            {
                ShowToast(viewModel.CurrentLanguage == "zh" ? "请先登录后再同步" : "Sign in before syncing", ToastType.Warning);
                return;
            }

            ShowToast(viewModel.CurrentLanguage == "zh" ? "正在同步云端..." : "Syncing cloud...", ToastType.Info);
            var result = await viewModel.SyncNowAsync();

            if (result.IsSuccess)
            {
                if (showSuccessToast)
                {
                    ShowToast(result.Message, ToastType.Success);
                }
            }
            else
            {
                ShowToast(result.Message, ToastType.Error);
            }
        }

        // ========== Toast通知方法 ==========
        private enum ToastType
        {
            /// <summary>
            /// Each type maps to one background color in ShowToast. Callers use Warning for blocked
            /// or declined actions and Error for failures.
            /// </summary>
            Success,
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// One toast at a time: each call replaces the text and color of any toast on screen and
        /// restarts the three-second hide countdown. If the Toast elements are not available, a
        /// modal OK dialog with a fixed Chinese title is shown instead.
        /// </summary>
        private void ShowToast(string message, ToastType type)
        {
            if (Toast != null && ToastMessage != null)
            {
                ToastMessage.Text = message;
                Toast.Visibility = Visibility.Visible;

                // 设置颜色
                switch (type)
                {
                    case ToastType.Success:
                        // A new brush is built from its hex string on every call, one per toast
                        // type.
                        Toast.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#16A34A"));
                        break;
                    case ToastType.Info:
                        Toast.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#3B82F6"));
                        break;
                    case ToastType.Warning:
                        Toast.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#F59E0B"));
                        break;
                    case ToastType.Error:
                        Toast.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#EF4444"));
                        break;
                }

                // 3秒后自动隐藏
                _toastTimer?.Stop();
                // The previous timer was stopped just before this line, so an older toast's
                // countdown cannot hide a newer one early. For example, if toast A appears at 0 s
                // and toast B at 2 s, A's timer is stopped and B stays until 5 s instead of
                // vanishing at 3 s.
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                _toastTimer = timer;
                // Each timer stops itself after its first tick, so the hide runs once per toast.
                timer.Tick += (s, args) =>
                {
                    Toast.Visibility = Visibility.Collapsed;
                    timer.Stop();
                };
                timer.Start();
            }
            else
            {
                // 降级方案：使用弹窗
                ConfirmDialog.ShowMessage(
                    this,
                    "提示",
                    message,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    "知道了");
            }
        }
    }
}
