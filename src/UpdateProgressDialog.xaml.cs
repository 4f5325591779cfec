/*
 * Runs one window through the update flow by switching its state: each Show method rewrites the
 * title, message, progress bar and buttons through ShowState, and the two question methods also
 * reveal the primary button and return a task the caller awaits. Every answer goes through the
 * single TaskCompletionSource in _answer. The primary button completes it with true, and the
 * secondary button or closing the window completes it with false. Once the window is closed, later
 * questions answer false at once. The methods touch WPF controls directly, so they must run on the
 * window's dispatcher thread.
 */
using System.Windows;
using 光泽度Pro.Core.Updates;

namespace 光泽度Pro;

// 帮助›检查更新的进度窗口：检查、询问、下载、校验、启动更新程序；关闭窗口即放弃本次更新
public partial class UpdateProgressDialog : Window
{
    private readonly bool _isChinese;
    /// <summary>
    /// Pending answer for the latest question; it stays null until the first AskAsync and is
    /// replaced by each new question.
    /// </summary>
    private TaskCompletionSource<bool>? _answer;
    /// <summary>
    /// Set by the Closed handler so that AskAsync called after closing returns false instead of
    /// showing buttons on a closed window.
    /// </summary>
    private bool _isClosed;

    public UpdateProgressDialog(bool isChinese)
    {
        InitializeComponent();

        _isChinese = isChinese;
        Title = isChinese ? "检查更新" : "Check for Updates";
        // Closing by any route completes a pending question with false; TrySetResult does nothing
        // if the question was already answered.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _answer?.TrySetResult(false);
        };
    }

    public void ShowChecking(string currentVersion)
    {
        ShowState(
            _isChinese ? "正在检查更新" : "Checking for updates",
            _isChinese ? $"当前版本：{currentVersion}" : $"Current version: {currentVersion}",
            isIndeterminate: true,
            closeText: _isChinese ? "取消" : "Cancel");
    }

    public void ShowNoUpdate(string currentVersion)
    {
        ShowState(
            _isChinese ? "当前已是最新版本" : "Already up to date",
            _isChinese ? $"当前版本：{currentVersion}" : $"Current version: {currentVersion}",
            closeText: _isChinese ? "关闭" : "Close");
    }

    public void ShowError(string message)
    {
        ShowState(_isChinese ? "更新失败" : "Update failed", message, closeText: _isChinese ? "关闭" : "Close");
    }

    public Task<bool> ShowUpdateAvailableAsync(UpdateCheckResult checkResult)
    {
        return AskAsync(
            _isChinese ? "发现新版本" : "Update available",
            BuildUpdatePrompt(checkResult, _isChinese),
            _isChinese ? "下载并安装" : "Download",
            _isChinese ? "暂不更新" : "Not now");
    }

    public void ShowDownloading(double progress)
    {
        // Out-of-range input is clamped, so 1.2 shows as 100 %; the P0 format multiplies by 100
        // and rounds, so 0.456 shows as about 46 % in the current culture's style.
        var percent = Math.Clamp(progress, 0, 1);
        ShowState(
            _isChinese ? "正在下载更新包" : "Downloading update",
            $"{percent:P0}",
            progress: percent);
    }

    public void ShowVerifying()
    {
        ShowState(
            _isChinese ? "正在校验更新包" : "Verifying package",
            _isChinese ? "正在核对文件大小与 SHA-256…" : "Checking file size and SHA-256…",
            isIndeterminate: true);
    }

    public Task<bool> ShowReadyToInstallAsync(UpdateCheckResult checkResult)
    {
        // With no manifest, the prompt shows an empty version instead of failing.
        var version = checkResult.Manifest?.Version ?? "";
        return AskAsync(
            _isChinese ? "更新包已就绪" : "Ready to install",
            _isChinese
                ? $"新版本 {version} 已下载并校验通过。\n安装时程序将关闭，完成后自动重新启动。\n\n是否立即安装？"
                : $"Version {version} has been downloaded and verified.\nThe program will close during installation and restart afterwards.\n\nInstall now?",
            _isChinese ? "立即安装" : "Install now",
            _isChinese ? "稍后" : "Later");
    }

    public void ShowStartingUpdater()
    {
        ShowState(
            _isChinese ? "正在启动更新程序" : "Starting updater",
            _isChinese ? "程序即将关闭并安装更新。" : "The program will close and install the update.",
            isIndeterminate: true);
    }

    /// <summary>
    /// Resets every control on each call. The bar appears only for a progress value or
    /// indeterminate mode. The primary button is always hidden, so only AskAsync can show it. A
    /// null closeText hides the secondary button, so the downloading, verifying and starting states
    /// offer no button.
    /// </summary>
    private void ShowState(string title, string message, double? progress = null, bool isIndeterminate = false, string? closeText = null)
    {
        TitleText.Text = title;
        MessageText.Text = message;
        DownloadProgressBar.Visibility = progress.HasValue || isIndeterminate ? Visibility.Visible : Visibility.Collapsed;
        DownloadProgressBar.IsIndeterminate = isIndeterminate;
        DownloadProgressBar.Value = progress ?? 0;
        PrimaryButton.Visibility = Visibility.Collapsed;
        SecondaryButton.Visibility = closeText is null ? Visibility.Collapsed : Visibility.Visible;
        SecondaryButton.Content = closeText;
    }

    private Task<bool> AskAsync(string title, string message, string yesText, string noText)
    {
        if (_isClosed)
        {
            return Task.FromResult(false);
        }

        // ShowState hides the primary button, so it has to be shown again after this call.
        ShowState(title, message, closeText: noText);
        PrimaryButton.Content = yesText;
        PrimaryButton.Visibility = Visibility.Visible;
        _answer = new TaskCompletionSource<bool>();
        return _answer.Task;
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no question is pending or it was already answered.
        _answer?.TrySetResult(true);
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        // While a question is pending, this button means "no" and keeps the window open; otherwise
        // it acts as Cancel/Close and closes the window, which in turn answers nothing further.
        if (_answer is { Task.IsCompleted: false })
        {
            _answer.TrySetResult(false);
            return;
        }

        Close();
    }

    private static string BuildUpdatePrompt(UpdateCheckResult checkResult, bool isChinese)
    {
        // The manifest must be present here; a result without one throws when Notes is read.
        var manifest = checkResult.Manifest!;
        var source = checkResult.SourceKind == UpdateSourceKind.Lan
            ? (isChinese ? "局域网" : "LAN")
            : (isChinese ? "广域网" : "WAN");
        // Two notes "A" and "B" give a blank line, the header, then "- A" and "- B" on separate
        // lines; with no notes the section is omitted.
        var notes = manifest.Notes.Count == 0
            ? string.Empty
            : Environment.NewLine + Environment.NewLine +
              (isChinese ? "更新内容：" : "Release notes:") +
              Environment.NewLine +
              string.Join(Environment.NewLine, manifest.Notes.Select(note => "- " + note));

        if (!isChinese)
        {
            // The update is marked as required when the manifest forces it or the current version
            // is reported unsupported.
            var forcedHintEn = manifest.Force || checkResult.IsCurrentVersionUnsupported
                ? Environment.NewLine + Environment.NewLine + "This update is required."
                : string.Empty;
            return $"Current version: {checkResult.CurrentVersion}\nNew version: {manifest.Version}\nSource: {source}{forcedHintEn}{notes}\n\nDownload and install?";
        }

        // Chinese prompt, built with the same pieces as the English one above.
        var forcedHint = manifest.Force || checkResult.IsCurrentVersionUnsupported
            ? Environment.NewLine + Environment.NewLine + (isChinese ? "此版本需要完成更新后继续使用。" : "This update is required.")
            : string.Empty;

        return $"当前版本：{checkResult.CurrentVersion}\n新版本：{manifest.Version}\n更新源：{source}{forcedHint}{notes}\n\n是否下载并安装？";
    }
}
