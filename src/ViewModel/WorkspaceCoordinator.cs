/*
 * Debounces workspace saves, runs them, and loads the workspace at start-up. RequestAutoSave
 * restarts a dispatcher timer, so a burst of requests leads to one save after the delay. The tick
 * takes a snapshot on the dispatcher thread and writes it on the thread pool. ForceSave writes
 * synchronously after waiting for the pending background save, and a semaphore stops the two paths
 * from calling SaveWorkspace at the same time. Failed saves are traced and an auto-save is
 * requested again, and every save path first checks that the coordinator is not disposed and that
 * canSave allows it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using 光泽度Pro.Service;

namespace 光泽度Pro.ViewModel;

public sealed class WorkspaceCoordinator : IDisposable
{
    private const int DefaultAutoSaveDelayMs = 1500;

    private readonly DataService _dataService;
    private readonly Func<WorkspaceData> _createWorkspaceData;
    private readonly Func<bool> _canSave;
    private readonly DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// Allows one SaveWorkspace call at a time across the background and forced save paths.
    /// </summary>
    private readonly SemaphoreSlim _saveSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Latest background save, which ForceSave waits on so that the queued save finishes before the
    /// forced one is written.
    /// </summary>
    private Task _lastSaveTask = Task.CompletedTask;
    private bool _disposed;

    public WorkspaceCoordinator(
        DataService dataService,
        Func<WorkspaceData> createWorkspaceData,
        Func<bool> canSave,
        int autoSaveDelayMs = DefaultAutoSaveDelayMs)
    {
        _dataService = dataService;
        _createWorkspaceData = createWorkspaceData;
        _canSave = canSave;
        // DispatcherTimer raises Tick on the dispatcher of the thread that constructs it, and the
        // snapshot delegate then runs on that thread.
        _autoSaveTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(autoSaveDelayMs)
        };
        _autoSaveTimer.Tick += AutoSaveTimer_Tick;
    }

    public void RequestAutoSave()
    {
        if (!CanSave())
        {
            return;
        }

        // Stopping and then starting restarts the countdown, so each new request pushes the save
        // back by the full delay.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    public void LoadWorkspaceOrCreateDefault(
        Action<WorkspaceData> applyWorkspace,
        Action createDefaultWorkspace,
        Action loadActiveProjectState,
        Action<bool> setApplyingWorkspace)
    {
        // The flag stays set for the whole load and is cleared in finally even if loading throws;
        // loadActiveProjectState runs only after the flag is cleared.
        setApplyingWorkspace(true);
        try
        {
            var workspace = _dataService.LoadWorkspace();
            // A null workspace, or one with no projects, falls back to the default, and so does
            // any exception while loading.
            if (workspace?.Projects.Count > 0)
            {
                applyWorkspace(workspace);
            }
            else
            {
                createDefaultWorkspace();
            }
        }
        catch (Exception)
        {
            createDefaultWorkspace();
        }
        finally
        {
            setApplyingWorkspace(false);
        }

        loadActiveProjectState();
    }

    public void ForceSave()
    {
        if (!CanSave())
        {
            return;
        }

        _autoSaveTimer.Stop();

        try
        {
            // The snapshot is taken on the calling thread before the call blocks.
            var workspace = _createWorkspaceData();
            if (!_lastSaveTask.IsCompleted)
            {
                // Blocks the caller until the queued background save has finished.
                _lastSaveTask.GetAwaiter().GetResult();
            }

            _saveSemaphore.Wait();
            try
            {
                _dataService.SaveWorkspace(workspace);
            }
            finally
            {
                _saveSemaphore.Release();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError($"Save failed: {ex}");
            // On failure the save is retried later through the debounce timer.
            RequestAutoSave();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _autoSaveTimer.Stop();
        _autoSaveTimer.Tick -= AutoSaveTimer_Tick;
        _saveSemaphore.Dispose();
    }

    private void AutoSaveTimer_Tick(object? sender, EventArgs e)
    {
        _autoSaveTimer.Stop();
        QueueSave();
    }

    private void QueueSave()
    {
        if (!CanSave())
        {
            return;
        }

        // Exceptions from the snapshot delegate or from scheduling the task are swallowed here,
        // and no retry is scheduled for them.
        try
        {
            var workspace = _createWorkspaceData();
            // The snapshot is taken here on the dispatcher thread; only the write runs on the
            // thread pool.
            _lastSaveTask = Task.Run(async () =>
            {
                await _saveSemaphore.WaitAsync();
                try
                {
                    _dataService.SaveWorkspace(workspace);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Auto-save failed: {ex}");
                    // The retry is posted back to the dispatcher because RequestAutoSave uses the
                    // timer and the canSave delegate from that thread.
                    _autoSaveTimer.Dispatcher.BeginInvoke(new Action(RequestAutoSave));
                }
                finally
                {
                    _saveSemaphore.Release();
                }
            });
        }
        catch (Exception)
        {
        }
    }

    private bool CanSave()
    {
        return !_disposed && _canSave();
    }
}
