/*
 * Replays a job's JSON-lines log into an in-memory map from source path to style and destination,
 * then answers whether each source is already classified and appends new records as work proceeds.
 * Open must run first: it folds pending, aborted and completed lines together, drops completions
 * whose destination has vanished, and settles interrupted transfers by checking the destination's
 * size. During a run, the commit log from CommitLogFor writes a flushed pending line before a
 * transfer and an aborted line after a failure, while MarkDone adds the completion line. One lock
 * guards the map and every append.
 */
using System.Text;
using System.Text.Json;
namespace TalreRia.Core.Classification;
/// <summary>
/// Append-only per-job log that decides whether a source has already been
/// classified (put-if-absent). A transfer is recorded as pending before it
/// happens, so a restart can resolve operations that were interrupted.
/// </summary>
public sealed class ClassificationJournal
{
    const string KindPending = "pending";
    const string KindAborted = "aborted";

    readonly string _path;
    /// <summary>
    /// Keys are source paths compared case-insensitively; values hold the style alone, or the style
    /// and destination joined by Pack.
    /// </summary>
    readonly Dictionary<string, string> _done;
    readonly object _gate = new();

    ClassificationJournal(string path, Dictionary<string, string> done)
    {
        _path = path;
        _done = done;
    }

    public static string PathFor(string jobId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalreRia", "classify-jobs", jobId + ".jsonl");

    public static ClassificationJournal Open(string jobId)
    {
        var path = PathFor(jobId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Both maps ignore case, so C:\a.jpg and c:\A.JPG count as one source on replay.
        var done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Holds the latest open pending record per source; completion lines and matching aborted
        // lines remove it, and whatever remains after the last line is resolved below.
        var pending = new Dictionary<string, PendingRecord>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path))
        {
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    var source = ReadString(root, "source");
                    if (string.IsNullOrWhiteSpace(source)) continue;
                    var destination = ReadString(root, "destination");
                    var style = ReadString(root, "style");
                    var kind = ReadString(root, "kind");
                    if (kind == KindPending)
                    {
                        // A pending line without a numeric bytes field gets -1, which
                        // TryResolvePending treats as unresolvable.
                        var bytes = root.TryGetProperty("bytes", out var size) && size.TryGetInt64(out var n)
                            ? n
                            : -1L;
                        pending[source] = new PendingRecord(
                            source,
                            destination,
                            style,
                            ReadString(root, "mode"),
                            bytes);
                        continue;
                    }

                    if (kind == KindAborted)
                    {
                        // The aborted line closes the pending record only if it names the same
                        // destination, so an aborted line for an older destination leaves a newer
                        // pending record open.
                        if (pending.TryGetValue(source, out var open)
                            && string.Equals(
                                open.Destination,
                                destination,
                                StringComparison.OrdinalIgnoreCase))
                            pending.Remove(source);
                        continue;
                    }

                    // A line with any other kind, or none, is a completion: it closes the open
                    // pending record, and a later completion for the same source replaces an
                    // earlier one.
                    pending.Remove(source);
                    // A completed record whose destination has since been
                    // moved or deleted is not carried forward.
                    if (!string.IsNullOrWhiteSpace(destination)
                        && !File.Exists(destination))
                        continue;
                    done[source] = Pack(style, destination);
                }
                catch (JsonException)
                {
                    // A torn final record indicates an interrupted append, not
                    // a completion claim. Never resume from bytes we did not
                    // fully parse.
                }
            }
        }

        var journal = new ClassificationJournal(path, done);
        // Crash recovery: if the destination of an open pending record is
        // present and its byte size matches the pending record, restart does
        // not transfer it a second time.
        foreach (var entry in pending.Values)
        {
            // A source whose completion was already replayed keeps that result.
            if (done.ContainsKey(entry.Source)) continue;
            if (!TryResolvePending(entry)) continue;
            // Writes a completion line, so the next Open finds the source done without resolving
            // this pending record again.
            journal.MarkDone(entry.Source, entry.Destination, entry.Style);
        }
        return journal;
    }

    public bool IsDone(string sourcePath)
    {
        lock (_gate)
        {
            if (!_done.TryGetValue(sourcePath, out var packed)) return false;
            var destination = UnpackDestination(packed);
            // A completion recorded without a destination counts as done without any file check.
            if (string.IsNullOrWhiteSpace(destination)) return true;
            if (File.Exists(destination)) return true;
            // Treat moved/deleted old output as a miss. The source may then be
            // classified again.
            _done.Remove(sourcePath);
            return false;
        }
    }

    public int Count { get { lock (_gate) return _done.Count; } }

    /// <summary>
    /// Every style currently recorded by this job's completed work.
    /// </summary>
    public IEnumerable<string> Styles
    {
        // Copies to a list inside the lock so callers can enumerate it while other threads add
        // entries; one style is returned per completed source, so repeats are expected.
        get { lock (_gate) return _done.Values.Select(UnpackStyle).ToList(); }
    }

    public bool TryGetStyle(string sourcePath, out string style)
    {
        lock (_gate)
        {
            if (!_done.TryGetValue(sourcePath, out var packed))
            {
                style = "";
                return false;
            }
            style = UnpackStyle(packed);
            return true;
        }
    }

    /// <summary>
    /// The returned log binds the source, style and mode, so its Pending and Aborted calls need
    /// only the destination.
    /// </summary>
    public ITransferCommitLog CommitLogFor(string sourcePath, string style, string transferMode)
        => new CommitLog(this, sourcePath, style, transferMode);

    /// <summary>
    /// Records one completed source. A failed append is deliberately
    /// tolerated: the transfer already happened.
    /// </summary>
    public void MarkDone(string sourcePath, string destinationPath, string style)
    {
        lock (_gate)
        {
            // The first completion for a source wins; a repeated call neither changes the map nor
            // appends a line.
            if (!_done.TryAdd(sourcePath, Pack(style, destinationPath))) return; // duplicate list entry
            try { Append(new { source = sourcePath, destination = destinationPath, style, at = DateTimeOffset.UtcNow }, durable: false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Durably records a transfer before it happens. The pending
    /// record carries the expected byte size and the transfer mode so
    /// startup can distinguish a committed move (destination exists,
    /// source is gone) from an interrupted one (destination exists,
    /// complete source also remains).</summary>
    void MarkPending(string sourcePath, string destinationPath, string style, string transferMode, long bytes)
    {
        lock (_gate)
        {
            // Unlike MarkDone and MarkAborted there is no catch here, so a failed durable write
            // reaches the caller before any transfer.
            Append(new
            {
                kind = KindPending,
                source = sourcePath,
                destination = destinationPath,
                style,
                mode = transferMode,
                bytes,
                at = DateTimeOffset.UtcNow
            }, durable: true);
        }
    }

    /// <summary>Closes a pending record after its primitive failed. Replay
    /// strictly matches the destination first, so a later success for the
    /// same source cannot be unpaired by this line.</summary>
    void MarkAborted(string sourcePath, string destinationPath)
    {
        lock (_gate)
        {
            try
            {
                Append(new
                {
                    kind = KindAborted,
                    source = sourcePath,
                    destination = destinationPath,
                    at = DateTimeOffset.UtcNow
                }, durable: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    void Append(object record, bool durable)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record) + Environment.NewLine);
        using FileStream stream = new(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(bytes);
        // Only the pending record, written before the effect, is flushed
        // through to disk.
        stream.Flush(flushToDisk: durable);
    }

    static bool TryResolvePending(PendingRecord record)
    {
        // Example: a pending record for 1024 bytes resolves only if the destination exists and is
        // exactly 1024 bytes long; at 512 bytes it stays unresolved and the source is not marked
        // done.
        if (string.IsNullOrWhiteSpace(record.Destination) || record.Bytes < 0L)
            return false;
        if (!File.Exists(record.Destination)) return false;
        if (new FileInfo(record.Destination).Length != record.Bytes) return false;

        // Complete destination + surviving source is legal for copy/link.
        // Only finish a move's cleanup; never delete an ordinary copy.
        if (record.Mode.Equals("move", StringComparison.OrdinalIgnoreCase)
            && File.Exists(record.Source)
            && new FileInfo(record.Source).Length == record.Bytes)
        {
            try { File.Delete(record.Source); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return true;
    }

    private sealed record PendingRecord(
        string Source, string Destination, string Style, string Mode, long Bytes);

    private sealed class CommitLog(
        ClassificationJournal journal, string sourcePath, string style, string transferMode)
        : ITransferCommitLog
    {
        public void Pending(string destination, long bytes)
            => journal.MarkPending(sourcePath, destination, style, transferMode, bytes);

        public void Aborted(string destination) => journal.MarkAborted(sourcePath, destination);
    }

    /// <summary>
    /// Returns "" for a missing property or a non-string value, so callers never get null.
    /// </summary>
    static string ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>
    /// Example: Pack("landscape", @"D:\out\a.jpg") gives "landscape\x1fD:\out\a.jpg"; with a blank
    /// destination only "landscape" is stored, and UnpackDestination then returns "".
    /// </summary>
    private static string Pack(string style, string destination)
        => string.IsNullOrWhiteSpace(destination)
            ? style
            : $"{style}\x1f{destination}";

    /// <summary>
    /// With no separator the whole value is the style.
    /// </summary>
    private static string UnpackStyle(string packed)
    {
        var separator = packed.IndexOf('\x1f');
        return separator < 0 ? packed : packed[..separator];
    }

    private static string UnpackDestination(string packed)
    {
        var separator = packed.IndexOf('\x1f');
        return separator < 0 ? "" : packed[(separator + 1)..];
    }
}
