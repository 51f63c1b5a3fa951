/*
 * Keeps one background loop running that calls the session coordinator. Each call carries the
 * stored binding, the in-memory access token and a heartbeat flag, and the loop then waits
 * according to the result status. Pairing saves the device id and refresh token to settings, keeps
 * the access token only in memory, and wakes the loop through NotifyChanged. NotifyChanged works
 * by cancelling the current cycle's token. The access token, failure count and rebind flag are
 * shared under _gate. Start launches the loop once, and Dispose cancels it and waits briefly.
 */
using System.Runtime.InteropServices;

namespace TalreRia;
/// <summary>
/// Single resident device-session orchestrator: pairing, presence, automatic receive, and
/// downloader-folder changes all retain one device identity and one in-memory access token.
/// </summary>
internal sealed class DeviceClaimService : IDisposable
{
    /// <summary>
    /// A heartbeat is requested once 25 seconds have passed since the last successful one. The
    /// presence text counts anything within 45 seconds as connected.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Update checks run at most every 6 hours, and only after Idle, Placed or Claimed results.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);
    private readonly MainForm _form;
    private readonly FolderSettings _settings;
    private readonly TalreRia.Core.DeviceSessionCoordinator _coordinator;
    private readonly HttpClient _http;
    private readonly string _appVersion;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _gate = new();
    /// <summary>
    /// Replaced at the start of every loop iteration. Cancelling it ends the current call or wait
    /// early without stopping the loop.
    /// </summary>
    private CancellationTokenSource _cycle = new();
    private string? _accessToken;
    private int _failures;
    /// <summary>
    /// Together with _disposed, this is swapped with Interlocked so that Start and Dispose each act
    /// only once.
    /// </summary>
    private int _started;
    private int _disposed;
    /// <summary>
    /// MinValue makes the first iteration heartbeat-due and shows the connecting text.
    /// </summary>
    private DateTimeOffset _lastHeartbeat = DateTimeOffset.MinValue;
    private DateTimeOffset _lastUpdateCheck = DateTimeOffset.MinValue;
    private bool _rebindNotified;
    private Task? _loop;
    public DeviceClaimService(HttpClient http, MainForm form, FolderSettings settings, string appVersion) { _form = form; _settings = settings; _appVersion = appVersion; _http = http; _coordinator = new TalreRia.Core.DeviceSessionCoordinator(http, form); }
    public void Start() { if (Interlocked.Exchange(ref _started, 1) == 1) return; _loop = Task.Run(() => LoopAsync(_shutdown.Token)); }
    /// <summary>
    /// Used after pairing or a settings change to restart the cycle at once.
    /// ObjectDisposedException is ignored because the loop may already have swapped out and
    /// disposed the source.
    /// </summary>
    public void NotifyChanged() { try { _cycle.Cancel(); } catch (ObjectDisposedException) { } }
    public async Task PairAsync(string ticket)
    {
        try
        {
            // The same machine id is sent to the server and written back into settings with the
            // binding.
            var machineId = _settings.GetOrCreateMachineId();
            var result = await _coordinator.PairAsync(
                ticket,
                machineId,
                _appVersion,
                Trim(RuntimeInformation.OSDescription, 128),
                Trim(string.IsNullOrWhiteSpace(Environment.MachineName) ? "Windows" : Environment.MachineName, 64),
                _shutdown.Token);
            // A result missing any identifier or token counts as failure, and nothing is stored.
            if (!result.Succeeded || result.DeviceId is null || result.RefreshToken is null || result.AccessToken is null) { _form.ShowPairingError(result.Error ?? "配对失败，请回到网页重新发起绑定。"); return; }
            // A successful pairing also turns automatic receive on.
            _settings.Update(data => { data.DeviceId = result.DeviceId; data.RefreshToken = result.RefreshToken; data.AutoReceive = true; data.MachineId = machineId; });
            // Resetting _rebindNotified lets a later Rebind result show the prompt again.
            lock (_gate) { _accessToken = result.AccessToken; _failures = 0; _rebindNotified = false; }
            _form.ShowPairingSuccess();
            NotifyChanged();
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception exception) { _form.ShowPairingError("配对失败：" + exception.Message); }
    }
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _shutdown.Cancel(); NotifyChanged();
        // Waits up to 2 seconds for the loop. _shutdown is disposed only if the loop ended within
        // that time, and a faulted loop's AggregateException is ignored.
        try { if (_loop is not null && _loop.Wait(TimeSpan.FromSeconds(2))) _shutdown.Dispose(); } catch (AggregateException) { }
    }
    private async Task LoopAsync(CancellationToken shutdown)
    {
        while (!shutdown.IsCancellationRequested)
        {
            // The new linked source is swapped in before the old one is cancelled and disposed, so
            // NotifyChanged always reaches the current cycle.
            var cycle = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
            var currentCycle = Interlocked.Exchange(ref _cycle, cycle);
            try { currentCycle.Cancel(); }
            catch (ObjectDisposedException) { }
            currentCycle.Dispose();
            try
            {
                var data = _settings.LoadData();
                string? token;
                lock (_gate) token = _accessToken;
                // Presence text appears only when the device is bound, receiving automatically and
                // has a folder.
                if (data.IsBound && data.AutoReceive && !string.IsNullOrWhiteSpace(data.Folder))
                    _form.ShowPresence(data, DateTimeOffset.UtcNow - _lastHeartbeat <= TimeSpan.FromSeconds(45) ? "已连接，正在等待新的下载任务。" : "正在连接服务器，等待确认自动接收状态…");
                else _form.ShowPresence(data, null);
                // If the last heartbeat was at t and it is now t+30s, then 30 ≥ 25 and a heartbeat
                // is sent.
                var heartbeatDue = DateTimeOffset.UtcNow - _lastHeartbeat >= HeartbeatInterval;
                var result = await _coordinator.CycleAsync(
                    new TalreRia.Core.DeviceCycleRequest(
                        data.DeviceId,
                        data.RefreshToken,
                        token,
                        _appVersion,
                        data.AutoReceive,
                        !string.IsNullOrWhiteSpace(data.Folder),
                        heartbeatDue),
                    cycle.Token);
                // Only Claimed or Received results count as a successful heartbeat.
                if (heartbeatDue && result.Status is TalreRia.Core.DeviceCycleStatus.Claimed or TalreRia.Core.DeviceCycleStatus.Received)
                    _lastHeartbeat = DateTimeOffset.UtcNow;
                // The stored binding and token are dropped. The prompt is shown once until the
                // next pairing, and the loop retries after 1 second.
                if (result.Status == TalreRia.Core.DeviceCycleStatus.Rebind) {
                    lock (_gate) { _accessToken = null; _failures = 0; }
                    _settings.ClearDeviceBinding();
                    if (!_rebindNotified) { _rebindNotified = true; _form.ShowRebindPrompt(); }
                    await DelayAsync(TimeSpan.FromSeconds(1), cycle.Token);
                    continue;
                }
                // A missing token in the result keeps the old one. Consecutive TransientFailure
                // results raise the backoff count, and any other status resets it.
                lock (_gate) { if (result.AccessToken is not null) _accessToken = result.AccessToken; if (result.Status == TalreRia.Core.DeviceCycleStatus.TransientFailure) _failures++; else _failures = 0; }
                // The refresh token is written only when it differs from the stored one.
                if (!string.IsNullOrWhiteSpace(result.RefreshToken)) _settings.Update(current => { if (!string.Equals(current.RefreshToken, result.RefreshToken, StringComparison.Ordinal)) current.RefreshToken = result.RefreshToken; });
                // Idle and Placed wait until NotifyChanged or shutdown, and Claimed polls again
                // after 2 seconds. Statuses not listed, such as Received, loop at once.
                if (result.Status == TalreRia.Core.DeviceCycleStatus.TransientFailure) { _form.ShowPresence(data, "网络不稳定，正在重试连接…"); await DelayAsync(TalreRia.Core.ClaimBackoff.ForAttempt(_failures), cycle.Token); }
                else if (result.Status is TalreRia.Core.DeviceCycleStatus.Idle or TalreRia.Core.DeviceCycleStatus.Placed) { ScheduleUpdateCheckIfDue(); await DelayAsync(Timeout.InfiniteTimeSpan, cycle.Token); }
                else if (result.Status == TalreRia.Core.DeviceCycleStatus.Claimed) { ScheduleUpdateCheckIfDue(); await DelayAsync(TimeSpan.FromSeconds(2), cycle.Token); }
            }
            catch (OperationCanceledException) when (!shutdown.IsCancellationRequested) { }
            catch when (!shutdown.IsCancellationRequested)
            {
                // Unexpected errors share the failure count and backoff with transient failures. A
                // cancelled backoff just starts the next iteration.
                int value;
                lock (_gate) value = ++_failures;
                _form.ShowPresence(_settings.LoadData(), "网络不稳定，正在重试连接…");
                try { await Task.Delay(TalreRia.Core.ClaimBackoff.ForAttempt(value), cycle.Token); } catch (OperationCanceledException) when (!shutdown.IsCancellationRequested) { }
            }
        }
    }
    /// <summary>
    /// Cancellation comes out as OperationCanceledException, which the loop catches before starting
    /// the next iteration.
    /// </summary>
    private static async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        await Task.Delay(delay, cancellationToken);
    private void ScheduleUpdateCheckIfDue()
    {
        if (DateTimeOffset.UtcNow - _lastUpdateCheck < UpdateCheckInterval) return;
        // The timestamp is set before the check, so a failed check waits a full interval before it
        // runs again.
        _lastUpdateCheck = DateTimeOffset.UtcNow;
        _form.CheckForResidentUpdate(_http, _appVersion);
    }
    /// <summary>
    /// Cuts to the first max characters. A 70-character machine name keeps its first 64.
    /// </summary>
    private static string Trim(string value, int max) => value.Length <= max ? value : value[..max];
}
