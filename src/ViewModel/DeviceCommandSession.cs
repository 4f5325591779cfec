/*
 * Tracks one in-flight device command with a timeout. Begin starts a timer, and either Finish or
 * the timer running out clears the in-flight flag and runs the finished callback. Each Begin
 * replaces any earlier timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace 光泽度Pro.ViewModel;

public sealed class DeviceCommandSession : IDisposable
{
    private readonly int _timeoutMs;
    private readonly Action _finished;
    private CancellationTokenSource? _timeoutCts;

    public DeviceCommandSession(int timeoutMs, Action finished)
    {
        _timeoutMs = timeoutMs;
        _finished = finished;
    }

    public bool IsInFlight { get; private set; }

    public void Begin()
    {
        // Cancelling first stops a previous command's timer from ending this one.
        CancelTimeout();
        IsInFlight = true;
        var cts = new CancellationTokenSource();
        _timeoutCts = cts;
        _ = FinishAfterTimeoutAsync(cts);
    }

    public void Finish()
    {
        IsInFlight = false;
        CancelTimeout();
        _finished();
    }

    private async Task FinishAfterTimeoutAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(_timeoutMs, cts.Token);
            // Skips finishing if the timer was replaced or cleared after this delay began.
            if (!ReferenceEquals(_timeoutCts, cts))
            {
                return;
            }

            // Finish runs on the UI thread when an application dispatcher exists.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                await dispatcher.InvokeAsync(() => Finish());
                return;
            }

            Finish();
        }
        catch (TaskCanceledException)
        {
        }
    }

    private void CancelTimeout()
    {
        _timeoutCts?.Cancel();
        _timeoutCts?.Dispose();
        _timeoutCts = null;
    }

    /// <summary>
    /// Stops the timer without calling the finished callback.
    /// </summary>
    public void Dispose()
    {
        CancelTimeout();
    }
}
