/*
 * Startup decides whether this process runs as the recovery supervisor or as the radio itself, and
 * allows one radio per session through a named mutex. A later launch signals the running one
 * through a named auto-reset event and exits. The running instance waits for that event on a
 * worker thread and passes each signal to the dispatcher, keeping a flag for signals that arrive
 * before the window exists. It then writes a recovery pulse every ten seconds, requires a prayer
 * province and district, builds the services and agent, and starts the agent.
 */
using System.Windows;
using SelriRix.Radio.Models;
using SelriRix.Radio.Services;

namespace SelriRix.Radio;

public partial class App : Application
{
    private const string InstanceMutexName = @"Local\SelriRix.Radio.SingleInstance";
    private const string InstanceSignalName = @"Local\SelriRix.Radio.ShowWindow";

    private RadioAgent? _agent;
    private LocationDirectoryService? _locationDirectory;
    private MainWindow? _window;
    private Mutex? _instanceMutex;
    private EventWaitHandle? _instanceSignal;
    private CancellationTokenSource? _instanceSignalCancellation;
    private bool _ownsInstanceMutex;
    /// <summary>
    /// Set when a restore signal arrives before the window exists; OnStartup uses it after the
    /// window is shown and then clears it.
    /// </summary>
    private bool _restoreRequested;
    private System.Windows.Threading.DispatcherTimer? _recoveryPulse;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var paths = new AppPaths();

        if (RecoverySupervisor.IsSupervisor(e.Args))
        {
            await RecoverySupervisor.RunAsync(e.Args, paths);
            Shutdown();
            return;
        }

        // The resume step runs only when neither --after-update nor --background is among the
        // arguments.
        if (!e.Args.Contains("--after-update", StringComparer.OrdinalIgnoreCase) &&
            !e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase))
        {
            RecoverySupervisor.ResumeAfterUpdate(paths);
        }

        // If another instance already holds the mutex, createdNew is false and this process does
        // not own it, so OnExit must not call ReleaseMutex.
        _instanceMutex = new Mutex(true, InstanceMutexName, out var createdNew);
        _ownsInstanceMutex = createdNew;
        if (!createdNew)
        {
            try
            {
                // If the running instance has not yet created the event, the exception is
                // swallowed and this launch simply exits without restoring it.
                using var existingInstance = EventWaitHandle.OpenExisting(InstanceSignalName);
                existingInstance.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }

            Shutdown();
            return;
        }

        _instanceSignal = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceSignalName);
        _instanceSignalCancellation = new CancellationTokenSource();
        _ = ListenForInstanceSignalsAsync(_instanceSignalCancellation.Token);
        StartupRegistration.EnsureCurrentUserStartup(paths);
        RecoverySupervisor.WritePulse(paths);
        // This constructor starts the timer at once, so the pulse and supervisor check repeat on
        // the UI thread every ten seconds.
        _recoveryPulse = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(10),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) =>
            {
                RecoverySupervisor.WritePulse(paths);
                RecoverySupervisor.EnsureRunning(paths);
            },
            Dispatcher);
        RecoverySupervisor.EnsureRunning(paths);
        // Marking UI errors handled keeps the app running once the agent exists; an error before
        // that shuts the app down.
        DispatcherUnhandledException += (_, args) =>
        {
            paths.AppendLog($"UI error: {args.Exception}");
            args.Handled = true;
            if (_agent is null) Shutdown();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            paths.AppendLog($"Fatal error: {args.ExceptionObject}");

        var store = new SettingsStore(paths);
        var settings = await store.LoadAsync();
        _locationDirectory = new LocationDirectoryService(paths);
        if (string.IsNullOrWhiteSpace(settings.PrayerProvince) ||
            string.IsNullOrWhiteSpace(settings.PrayerDistrict))
        {
            var setup = new PrayerLocationSetupWindow(_locationDirectory, settings);
            if (setup.ShowDialog() != true)
            {
                // Asking the supervisor to stop before shutting down keeps it from relaunching the
                // app after the user cancels the required setup.
                RecoverySupervisor.RequestStop();
                Shutdown();
                return;
            }

            settings = setup.UpdatedSettings!;
            try
            {
                await store.SaveAsync(settings);
            }
            catch (Exception ex)
            {
                paths.AppendLog($"Required prayer location could not be saved: {ex}");
                MessageBox.Show(
                    "İl ve ilçe bilgisi kaydedilemedi. Radyo güvenli şekilde başlatılmadı. Lütfen tekrar deneyin.",
                    "SelriRix Radyo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                RecoverySupervisor.RequestStop();
                Shutdown();
                return;
            }
        }
        var api = new RadioApiClient();
        var cache = new MediaCache(paths, api);
        var audio = new AudioEngine(paths);
        var silence = new PrayerSilenceService(paths, audio);
        var updater = new AppUpdateService(paths);
        _agent = new RadioAgent(store, api, cache, audio, silence, updater, paths);
        _window = new MainWindow(_agent, store, _locationDirectory, settings);
        _window.Show();
        // A --background launch starts hidden, unless a second launch asked for the window while
        // startup was still running.
        if (e.Args.Any(x => string.Equals(x, "--background", StringComparison.OrdinalIgnoreCase)) &&
            !_restoreRequested)
        {
            _window.Hide();
        }
        else if (_restoreRequested)
        {
            _window.RestoreFromExternalLaunch();
            _restoreRequested = false;
        }

        await _agent.StartAsync(settings);
    }

    private async Task ListenForInstanceSignalsAsync(CancellationToken cancellationToken)
    {
        if (_instanceSignal is null) return;
        await Task.Run(() =>
        {
            var handles = new WaitHandle[] { _instanceSignal, cancellationToken.WaitHandle };
            // Index 0 is the instance event and index 1 is cancellation, so the loop ends once the
            // token is cancelled; being auto-reset, each Set wakes the wait once.
            while (WaitHandle.WaitAny(handles) == 0)
            {
                _ = Dispatcher.BeginInvoke(new Action(HandleInstanceSignal));
            }
        }, cancellationToken);
    }

    private void HandleInstanceSignal()
    {
        // A signal that arrives before the window is built is only recorded here.
        if (_window is null)
        {
            _restoreRequested = true;
            return;
        }
        _window.RestoreFromExternalLaunch();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instanceSignalCancellation?.Cancel();
        _recoveryPulse?.Stop();
        _instanceSignal?.Set();
        _agent?.Dispose();
        _locationDirectory?.Dispose();
        _instanceSignalCancellation?.Dispose();
        _instanceSignal?.Dispose();
        // Only the instance that created the mutex owns it; releasing an unowned mutex throws.
        if (_ownsInstanceMutex) _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
