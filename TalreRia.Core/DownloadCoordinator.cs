/*
 * Delivers one download ticket into a folder. The manifest is read page by page through nextCursor
 * and polled after pollAfterMs until the server calls it terminal. Each generated asset is fetched
 * (its url, then fallbackUrl, then a fresh address from refreshUrl), written, and verified for size,
 * structure and SHA-256. Failures are kept as pending recovery with a summary; a later run of the
 * same task reconciles the files already saved by their fingerprints and retries only the rest.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace TalreRia.Core;

public enum DeliveryPhase { Preparing, Downloading, Verifying, ReconciliationRequired, Recovering, Completed, PartiallyCompleted }

/// <summary>
/// Accounted sums saved, download-failed, unavailable and generation-failed counts.
/// </summary>
public sealed record DownloadProgress(
    string TaskId, DeliveryPhase Phase, int Total, int Generated, int GeneratedSucceeded, int Generating,
    int GenerationFailed, int Downloading, int Saved, int DownloadFailed, int Accounted, int UnavailableRemote,
    bool IsTerminal, string Message, IoSchedulerSnapshot? Io = null);

/// <summary>
/// ExpectedGenerated is the succeeded count from the last manifest read; VerifiedSaved counts that
/// manifest's assets found in the saved state.
/// </summary>
public sealed record DownloadResult(
    string OutputDirectory, DeliveryPhase Phase, int ExpectedGenerated, int VerifiedSaved, int PendingRecovery,
    string PendingSummary, int GenerationFailed, int UnavailableRemote);

/// <summary>
/// The static ActiveTasks set is shared by every instance in the process. CreateConcurrentSibling
/// returns a new instance with the same client and settings but without this instance's
/// ProgressChanged handlers.
/// </summary>
public sealed class DownloadCoordinator(HttpClient http, int maxConnections, string appVersion)
{
    /// <summary>
    /// Ids of the tasks running in this process; access is guarded by locking the set itself.
    /// </summary>
    static readonly HashSet<string> ActiveTasks = new(StringComparer.Ordinal);
    static readonly string[] TerminalStatuses = ["COMPLETED", "PARTIAL", "FAILED", "CANCELLED", "EXPIRED"];
    /// <summary>
    /// Limits each GET in GetAsync. SendAsync buffers the response content by default, so the 30
    /// seconds cover reading the body as well as the headers.
    /// </summary>
    static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Raised from parallel save tasks as well, so handlers can run on several threads at once.
    /// </summary>
    public event Action<DownloadProgress>? ProgressChanged;

    public DownloadCoordinator CreateConcurrentSibling() => new(http, maxConnections, appVersion);

    /// <summary>
    /// Fetches the whole manifest, claims the task and loads the earlier state. It then loops: save
    /// every open asset over a limited number of connections, stop when the manifest is terminal,
    /// otherwise wait and fetch it again. The state is saved in finally, even on cancellation.
    /// </summary>
    public async Task<DownloadResult> RunAsync(string ticket, string folder, CancellationToken cancellationToken)
    {
        var manifest = await FetchManifestAsync(ticket, cancellationToken);
        // Throws TaskAlreadyDownloadingException if this process or another live one holds the
        // task; the claim is released when RunAsync exits.
        using var claim = TaskClaim.Acquire(manifest.Id);
        var state = DeliveryState.Load(manifest.Id);
        Directory.CreateDirectory(folder);
        // Names already in the folder, both files and directories, are reserved so saved images
        // never take them.
        var used = new HashSet<string>(Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
        // Assets that failed stay out of later passes in this run; only a later run retries them.
        var failures = new Dictionary<string, DeliveryFailure>(StringComparer.Ordinal);
        var unavailable = new HashSet<string>(StringComparer.Ordinal);
        var gate = new object();
        if (state.Saved.Count > 0)
        {
            Report(DeliveryPhase.ReconciliationRequired, "正在核对已保存的文件");
            // A file that was moved, changed or deleted since the last run is fetched again.
            foreach (var entry in state.Saved.ToList())
                if (!LocalFileProbe.FingerprintMatches(entry.Value.Path, entry.Value.Bytes, entry.Value.Fingerprint)) state.Saved.Remove(entry.Key);
        }
        // Failures left pending by the previous run put progress in the Recovering phase.
        var recovering = state.PendingRecovery > 0;
        // Parallelism is maxConnections clamped to 1 through 8, so 0 gives 1 and 20 gives 8.
        using var connections = new SemaphoreSlim(Math.Max(1, Math.Min(maxConnections, 8)));
        try
        {
            while (true)
            {
                // Each pass takes only assets that are not yet saved, failed or unavailable, so a
                // refetched manifest adds new assets without redoing old ones.
                var open = manifest.Assets.Where(asset => !state.Saved.ContainsKey(asset.Id) && !failures.ContainsKey(asset.Id) && !unavailable.Contains(asset.Id)).ToList();
                Report(recovering ? DeliveryPhase.Recovering : DeliveryPhase.Downloading, "正在保存图片");
                await Task.WhenAll(open.Select(async asset =>
                {
                    await connections.WaitAsync(cancellationToken);
                    try
                    {
                        var failure = await SaveAsync(asset, folder, used, state, gate, cancellationToken);
                        lock (gate)
                        {
                            // Success needs no bookkeeping here, because SaveAsync has already
                            // recorded the file in state.Saved.
                            if (failure is null) { }
                            else if (failure.Kind == DeliveryFailureKind.RemoteUnavailable) unavailable.Add(asset.Id);
                            else failures[asset.Id] = failure;
                        }
                    }
                    finally { connections.Release(); }
                    Report(recovering ? DeliveryPhase.Recovering : DeliveryPhase.Downloading, "正在保存图片");
                }));
                // Either the snapshot flag or a terminal status ends polling; the pass above has
                // already covered that manifest's asset list.
                if (manifest.IsTerminalSnapshot == true || TerminalStatuses.Contains(manifest.Status, StringComparer.OrdinalIgnoreCase)) break;
                // Waits pollAfterMs, with a minimum of 100 ms and 1000 ms when the value is
                // absent.
                await Task.Delay(Math.Max(100, manifest.PollAfterMs ?? 1000), cancellationToken);
                manifest = await FetchManifestAsync(ticket, cancellationToken);
            }
        }
        finally
        {
            // Runs on cancellation and errors too, so saved files and failures are kept for the
            // next run. Unavailable assets are not counted as pending recovery.
            state.PendingRecovery = failures.Count;
            state.Failures = failures.Values.ToList();
            // Environment details are captured only when something failed, passing paths in the
            // folder named after the failed asset ids.
            if (failures.Count > 0)
                state.Environment = DeliveryEnvironmentProbe.Capture(folder, failures.Keys.Select(id => Path.Combine(folder, id))).ToTelemetry();
            state.Save(manifest.Id);
        }
        // Groups failures by kind, one part per kind with its count, joined by a full-width
        // semicolon; for example, locked and download-failed files give two parts.
        var summary = string.Join("；", failures.Values.GroupBy(failure => failure.Kind).Select(group => $"{Describe(group.Key)} {group.Count()} 张"));
        var phase = failures.Count == 0 ? DeliveryPhase.Completed : DeliveryPhase.PartiallyCompleted;
        Report(phase, failures.Count == 0 ? "保存完成" : "部分图片待恢复：" + summary, terminal: true);
        return new DownloadResult(folder, phase, manifest.SucceededCount, CountSaved(), failures.Count, summary, manifest.FailedCount, unavailable.Count);

        int CountSaved() => manifest.Assets.Count(asset => state.Saved.ContainsKey(asset.Id));

        // The counts are read under gate, while the manifest figures come from whichever manifest
        // is current.
        void Report(DeliveryPhase phase, string message, bool terminal = false)
        {
            int saved, failed, gone;
            lock (gate) { saved = CountSaved(); failed = failures.Count; gone = unavailable.Count; }
            var generated = manifest.SucceededCount + manifest.FailedCount;
            // Generating is the total minus the generated count, never below 0. Downloading is the
            // number of assets not yet saved, failed or gone. For example, 10 total, 8 succeeded,
            // 1 failed, 8 assets, 5 saved, 1 failed and 1 gone give generating 1, downloading 1
            // and accounted 8.
            ProgressChanged?.Invoke(new DownloadProgress(manifest.Id, phase, manifest.TotalCount, generated, manifest.SucceededCount,
                Math.Max(0, manifest.TotalCount - generated), manifest.FailedCount, Math.Max(0, manifest.Assets.Count - saved - failed - gone),
                saved, failed, saved + failed + gone + manifest.FailedCount, gone, terminal, message));
        }
    }

    /// <summary>
    /// Returns null after recording the file in state.Saved; otherwise returns a failure from the
    /// fetch, write or verify step.
    /// </summary>
    async Task<DeliveryFailure?> SaveAsync(DownloadAsset asset, string folder, HashSet<string> used, DeliveryState state, object gate, CancellationToken cancellationToken)
    {
        (DownloadAsset Asset, byte[] Bytes)? fetched;
        try { fetched = await FetchAssetAsync(asset, cancellationToken); }
        catch (DeliveryFailureException error) { return error.Failure; }
        // Null from FetchAssetAsync means the image is gone at every address; this kind keeps the
        // asset out of failures and out of recovery.
        if (fetched is null) return new DeliveryFailure { Kind = DeliveryFailureKind.RemoteUnavailable, Message = "远端图片已过期", Source = asset.Url };
        var (current, bytes) = fetched.Value;
        string path = "", partial = "";
        try
        {
            // Another task writing into the same folder may take a name first; the next free one is used.
            while (true)
            {
                // Unique is called under gate because the used set is shared by all parallel
                // saves.
                lock (gate) path = Path.Combine(folder, FileNames.Unique(FileNames.Sanitize(current.FileName, current.Id, current.ContentType), used));
                partial = path + ".part";
                // If a file has appeared at this name since the folder was listed, the loop tries
                // the next name.
                if (File.Exists(path)) continue;
                // CreateNew fails if the .part file already exists, so two writers never share one
                // partial file.
                try { using var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write); output.Write(bytes); }
                catch (IOException) when (File.Exists(partial) || File.Exists(path)) { continue; }
                // If the move fails because the target now exists, the partial file is deleted and
                // the loop tries another name. Any other I/O error goes to the outer handler.
                try { File.Move(partial, path); break; }
                catch (IOException) when (File.Exists(path)) { File.Delete(partial); }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Cleanup errors are ignored so that the original error is the one reported.
            try { File.Delete(partial); } catch (Exception) { }
            // Frees the name for other assets; path is still empty if the error came before a name
            // was chosen.
            lock (gate) used.Remove(Path.GetFileName(path));
            return new DeliveryFailure
            {
                Kind = error is UnauthorizedAccessException ? DeliveryFailureKind.LocalAccessDenied
                    : error is IOException io && LocalFileProbe.IsSharingViolation(io, path) ? DeliveryFailureKind.LocalFileLocked : DeliveryFailureKind.LocalWriteFailed,
                Phase = "write", Message = error.Message, ExpectedBytes = current.ByteSize, Source = path,
            };
        }
        // The saved file is checked against the manifest's size, content type and SHA-256. A
        // failed check leaves the file on disk but keeps the asset out of state.Saved.
        var outcome = LocalFileProbe.Verify(path, current.ByteSize, current.ContentType, current.ContentSha256);
        if (outcome != LocalFileOutcome.Ok)
            return new DeliveryFailure
            {
                Kind = LocalFileProbe.KindOf(outcome), Phase = "verify", Message = outcome.ToString(), ExpectedBytes = current.ByteSize,
                ActualBytes = bytes.Length, HashMatched = outcome != LocalFileOutcome.HashMismatch, StructureValid = outcome != LocalFileOutcome.StructureInvalid, Source = path,
            };
        // Keyed by the original asset id even when a refreshed address was used. The fingerprint
        // lets the next run tell whether the file has changed since.
        lock (gate) state.Saved[asset.Id] = new SavedFile(path, current.ByteSize, LocalFileProbe.TryFingerprint(path));
        return null;
    }

    /// <summary>Returns null when the image stays gone at every address the manifest gives.</summary>
    async Task<(DownloadAsset, byte[])?> FetchAssetAsync(DownloadAsset asset, CancellationToken cancellationToken)
    {
        // Only the first failure is kept. A 403, 404 or 410 is not a failure, so when every
        // address reports gone, the refresh url is tried.
        DeliveryFailure? failed = null;
        foreach (var url in new[] { asset.Url, asset.FallbackUrl })
        {
            if (string.IsNullOrWhiteSpace(url)) continue;
            try
            {
                using var response = await GetAsync(url!, cancellationToken);
                if (response.IsSuccessStatusCode) return (asset, await response.Content.ReadAsByteArrayAsync());
                if (!IsGone(response.StatusCode))
                    failed ??= new DeliveryFailure { Kind = DeliveryFailureKind.RemoteFailed, HttpStatus = (int)response.StatusCode, Message = response.ReasonPhrase ?? "", Source = url };
            }
            catch (Exception error) when (error is HttpRequestException or TimeoutException or IOException && !cancellationToken.IsCancellationRequested)
            {
                failed ??= new DeliveryFailure { Kind = DeliveryFailureKind.RemoteFailed, Message = error.Message, Source = url };
            }
        }
        // A failure other than gone on either address ends the fetch here, without trying the
        // refresh url.
        if (failed is not null) throw new DeliveryFailureException(failed);
        if (string.IsNullOrWhiteSpace(asset.RefreshUrl)) return null;
        using var refreshed = await GetAsync(asset.RefreshUrl!, cancellationToken);
        if (!refreshed.IsSuccessStatusCode) return null;
        var renewed = JsonSerializer.Deserialize<DownloadAsset>(await refreshed.Content.ReadAsStringAsync());
        // A refresh that returns the same url counts as gone, so a dead address is not fetched
        // again.
        if (renewed is null || renewed.Url == asset.Url) return null;
        using var retry = await GetAsync(renewed.Url, cancellationToken);
        // The renewed asset is returned so that its file name, size and hash are used when saving
        // and verifying.
        return retry.IsSuccessStatusCode ? (renewed, await retry.Content.ReadAsByteArrayAsync()) : null;
    }

    /// <summary>
    /// Follows nextCursor until it is blank. Metadata comes from the first page, and assets are
    /// gathered from every page in order.
    /// </summary>
    async Task<DownloadManifest> FetchManifestAsync(string ticket, CancellationToken cancellationToken)
    {
        DownloadManifest? first = null;
        var assets = new List<DownloadAsset>();
        string? cursor = null;
        do
        {
            var path = "/api/v1/downloads/" + Uri.EscapeDataString(ticket) + "/manifest" + (cursor is null ? "" : "?cursor=" + Uri.EscapeDataString(cursor));
            using var response = await GetAsync(path, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("下载任务不存在或链接已过期");
            response.EnsureSuccessStatusCode();
            var page = JsonSerializer.Deserialize<DownloadManifest>(await response.Content.ReadAsStringAsync())
                       ?? throw new InvalidOperationException("下载清单无效");
            first ??= page;
            assets.AddRange(page.Assets ?? []);
            cursor = string.IsNullOrWhiteSpace(page.NextCursor) ? null : page.NextCursor;
        } while (cursor is not null);
        // The with expression copies the first page and replaces only its Assets.
        return first with { Assets = assets };
    }

    /// <summary>
    /// Every request carries X-Helper-Version. When the time limit cancels the request, it becomes
    /// RequestHeaderTimeoutException; cancellation by the caller passes through unchanged.
    /// </summary>
    async Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellationToken)
    {
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        headers.CancelAfter(HeaderTimeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-Helper-Version", appVersion);
            return await http.SendAsync(request, headers.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new RequestHeaderTimeoutException("等待服务器响应超时：" + url);
        }
    }

    /// <summary>
    /// 403 is grouped with 404 and 410 as gone, which sends the fetch on to the refresh url.
    /// </summary>
    static bool IsGone(HttpStatusCode status) => status is HttpStatusCode.NotFound or HttpStatusCode.Gone or HttpStatusCode.Forbidden;

    /// <summary>
    /// The three verification kinds share one label; any other kind gets the generic label.
    /// </summary>
    static string Describe(DeliveryFailureKind kind) => kind switch
    {
        DeliveryFailureKind.LocalAccessDenied => "目录无写入权限",
        DeliveryFailureKind.LocalFileLocked => "文件被占用",
        DeliveryFailureKind.LocalWriteFailed => "写入失败",
        DeliveryFailureKind.RemoteFailed => "下载失败",
        DeliveryFailureKind.LocalHashMismatch or DeliveryFailureKind.LocalSizeChanged or DeliveryFailureKind.LocalStructureInvalid => "校验失败",
        _ => "其他原因",
    };

    public sealed record SavedFile(string Path, long Bytes, LocalFileFingerprint? Fingerprint);

    /// <summary>What earlier runs of one task saved and left pending, kept under the user's local data.</summary>
    sealed class DeliveryState
    {
        /// <summary>
        /// Keyed by asset id, compared ordinally.
        /// </summary>
        public Dictionary<string, SavedFile> Saved { get; set; } = new(StringComparer.Ordinal);
        public int PendingRecovery { get; set; }
        public List<DeliveryFailure> Failures { get; set; } = [];
        public object? Environment { get; set; }
        /// <summary>
        /// Defaults to the current build. A loaded state keeps the build stored in its file when
        /// the file has one.
        /// </summary>
        public string Build { get; set; } = DeliveryEnvironmentProbe.BuildId;

        public static string PathFor(string taskId) => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TalreRia", "deliveries",
            FileNames.Sanitize(taskId, "task") + ".json");

        public static DeliveryState Load(string taskId)
        {
            // A missing or malformed state file starts a fresh state, so every asset is fetched
            // again.
            try { return File.Exists(PathFor(taskId)) ? JsonSerializer.Deserialize<DeliveryState>(File.ReadAllText(PathFor(taskId))) ?? new() : new(); }
            catch (Exception error) when (error is IOException or JsonException) { return new(); }
        }

        public void Save(string taskId)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathFor(taskId))!);
            File.WriteAllText(PathFor(taskId), JsonSerializer.Serialize(this));
        }
    }

    /// <summary>One task runs in one process at a time: a lock file names the process that owns it.</summary>
    sealed class TaskClaim(string taskId, string path) : IDisposable
    {
        /// <summary>
        /// Two checks: the in-process set rejects a second run in this process, and the lock file
        /// rejects a run while it names another live process. A lock left by a dead process, or by
        /// this process, is taken over.
        /// </summary>
        public static TaskClaim Acquire(string taskId)
        {
            var path = Path.ChangeExtension(DeliveryState.PathFor(taskId), ".lock");
            lock (ActiveTasks)
            {
                if (!ActiveTasks.Add(taskId)) throw new TaskAlreadyDownloadingException(taskId);
                // If a check or the write throws, the id is taken out of the set so that a later
                // attempt can try again.
                try
                {
                    if (File.Exists(path) && int.TryParse(File.ReadAllText(path), out var owner) && owner != System.Environment.ProcessId && IsAlive(owner))
                        throw new TaskAlreadyDownloadingException(taskId);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, System.Environment.ProcessId.ToString());
                }
                catch { ActiveTasks.Remove(taskId); throw; }
            }
            return new TaskClaim(taskId, path);
        }

        /// <summary>
        /// Any error while looking up the process, such as there being no process with that id,
        /// counts as not alive.
        /// </summary>
        static bool IsAlive(int processId)
        {
            try { using var process = Process.GetProcessById(processId); return !process.HasExited; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Errors deleting the lock file are ignored, and the in-process entry is still removed.
        /// </summary>
        public void Dispose()
        {
            try { File.Delete(path); } catch (Exception) { }
            lock (ActiveTasks) ActiveTasks.Remove(taskId);
        }
    }
}
