// One test per job, run against the stand-in server as the program joins the parts.
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using NUnit.Framework;
using TalreRia.Core;
using TalreRia.Core.Classification;

namespace TalreRia.Tests;

public class JobTests
{
    /// <summary>
    /// Bytes 1 to 32, base64url-encoded; every test encrypts and decrypts its payloads with this
    /// same key.
    /// </summary>
    static readonly string Key = FolderSelectionCipher.Base64UrlEncode(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());

    /// <summary>
    /// The prefix is followed by the first ten hex digits of a new GUID, so tickets differ between
    /// runs and ReceivedFor can find each one by substring.
    /// </summary>
    static string Ticket(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Calls a non-public static method of Program by reflection. The TargetInvocationException is
    /// unwrapped so that Assert.Throws sees the real exception type, such as HttpRequestException.
    /// </summary>
    static void CallProgram(string method, params object[] args)
    {
        try { typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args); }
        catch (TargetInvocationException error) { throw error.InnerException!; }
    }

    /// <summary>
    /// Parses everything the server received as a JSON array and takes the last record whose path
    /// contains the ticket, so a later send replaces an earlier one. It throws when nothing
    /// matches.
    /// </summary>
    static JsonElement ReceivedFor(string ticket) => JsonDocument.Parse(StubServer.Received()).RootElement.EnumerateArray()
        .Last(record => record.GetProperty("path").GetString()!.Contains(ticket));

    [Test]
    public void FolderChoiceIsSentEncryptedAndAnExpiredTicketReportsNotFound()
    {
        var ticket = Ticket("f");
        // The ticket goes through the admin path before the send; "unknown-ticket" below never
        // does, and it is expected to get 404.
        StubServer.Admin("/admin/tickets/" + ticket);
        CallProgram("SendFolderResult", ticket, Key, new { folder = "/data/pictures", version = "1.1.6" });
        var body = ReceivedFor(ticket).GetProperty("body");
        Assert.That(body.GetProperty("status").GetString(), Is.EqualTo("COMPLETED"));
        Assert.That(FolderSelectionCipher.Decrypt(Key, body.GetProperty("payload").GetString()!), Does.Contain("/data/pictures"));
        // HttpRequestException.StatusCode carries the response status, so the 404 is checked
        // directly.
        var expired = Assert.Throws<HttpRequestException>(() => CallProgram("SendFolderResult", "unknown-ticket", Key, new { folder = "x" }));
        Assert.That(expired!.StatusCode, Is.EqualTo(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Runs the built TalreRia.exe under mono with --broker-test, a version, a link and a marker
    /// folder. The tests read each file left in that folder as one process that became primary.
    /// </summary>
    static Process StartBrokerTest(string url, string markers) => Process.Start(new ProcessStartInfo("mono",
        $"{Path.Combine(TestContext.CurrentContext.TestDirectory, "TalreRia.exe")} --broker-test 1.1.6 {url} {markers}") { UseShellExecute = false })!;

    [Test]
    public void OfTwoProcessesStartedTogetherOneBecomesPrimary()
    {
        var markers = StubServer.NewFolder();
        var first = StartBrokerTest("talreria://open", markers);
        var second = StartBrokerTest("talreria://open", markers);
        // The WaitForExit results are ignored, so a child that hangs shows up only as a wrong
        // marker count.
        first.WaitForExit(20000);
        second.WaitForExit(20000);
        Assert.That(Directory.GetFiles(markers), Has.Length.EqualTo(1));
    }

    [Test]
    public async Task ASecondProcessForwardsItsLinkToThePrimary()
    {
        // This test process itself takes the primary role; the using disposes the broker when the
        // test ends.
        var result = await PrimaryInstanceBroker.AcquireOrForwardAsync("talreria://open", "1.1.6");
        Assert.That(result.Status, Is.EqualTo(PrimaryInstanceBrokerStatus.Primary));
        using var broker = result.Broker!;
        var received = new TaskCompletionSource<string>();
        // The handler is set before the child starts, and TrySetResult keeps a second delivery
        // from throwing.
        broker.Subscribe(link => received.TrySetResult(link));
        var markers = StubServer.NewFolder();
        StartBrokerTest("talreria://download?ticket=abc", markers).WaitForExit(20000);
        // WhenAny returns the received task only if the link arrives within ten seconds.
        Assert.That(await Task.WhenAny(received.Task, Task.Delay(10000)), Is.SameAs(received.Task));
        Assert.That(received.Task.Result, Is.EqualTo("talreria://download?ticket=abc"));
        // A child that forwarded its link did not become primary, so it leaves no marker.
        Assert.That(Directory.GetFiles(markers), Is.Empty);
    }

    [Test]
    public async Task PairedDeviceReceivesAssignedTicketsUntilRevoked()
    {
        var pairing = Ticket("p");
        StubServer.Admin("/admin/tickets/" + pairing);
        var queue = new DownloadLaunchQueue();
        var coordinator = new DeviceSessionCoordinator(StubServer.Http, queue);
        var paired = await coordinator.PairAsync(pairing, "machine", "1.1.6", "Linux", "pc", default);
        Assert.That(paired.Succeeded, Is.True);
        var assigned = Ticket("d");
        StubServer.Admin("/admin/assign/" + assigned);
        // The first cycle has only the refresh token and a null access token; the tokens it
        // returns are used by the cycles below.
        var cycle = await coordinator.CycleAsync(new DeviceCycleRequest(paired.DeviceId, paired.RefreshToken, null, "1.1.6", true, true, true), default);
        Assert.That(cycle.Status, Is.EqualTo(DeviceCycleStatus.Received));
        // The expression yields null when the queue is empty, so a failure shows null instead of a
        // bool.
        Assert.That(queue.TryDequeue(out var ticket) ? ticket : null, Is.EqualTo(assigned));
        // Only the first flag is cleared here; the expected status changes from Received to
        // Placed.
        var paused = await coordinator.CycleAsync(new DeviceCycleRequest(paired.DeviceId, cycle.RefreshToken, cycle.AccessToken, "1.1.6", false, true, true), default);
        Assert.That(paused.Status, Is.EqualTo(DeviceCycleStatus.Placed));
        StubServer.Admin("/admin/revoke");
        var revoked = await coordinator.CycleAsync(new DeviceCycleRequest(paired.DeviceId, cycle.RefreshToken, cycle.AccessToken, "1.1.6", true, true, true), default);
        Assert.That(revoked.Status, Is.EqualTo(DeviceCycleStatus.Rebind));
        // After the revoke, pairing again with the same pairing ticket is expected to fail.
        Assert.That((await coordinator.PairAsync(pairing, "machine", "1.1.6", "Linux", "pc", default)).Succeeded, Is.False);
    }

    [Test]
    public async Task DownloadSavesGeneratedImagesThroughFallbackAndRefreshAndCountsFailedAndGoneOnes()
    {
        var ticket = Ticket("d");
        // The JSON names five kinds of image, one of each, registered with this ticket.
        StubServer.Admin("/admin/downloads/" + ticket, "{\"generating\":1,\"failed\":1,\"gone\":1,\"expired\":1,\"broken\":1}");
        var folder = StubServer.NewFolder();
        var coordinator = new DownloadCoordinator(StubServer.Http, 4, "1.1.6");
        var first = new TaskCompletionSource<bool>();
        // ProgressChanged fires many times, and TrySetResult ignores every call after the first.
        coordinator.ProgressChanged += _ => first.TrySetResult(true);
        var run = coordinator.RunAsync(ticket, folder, default);
        // The wait ensures the first run is under way before the sibling starts on the same
        // ticket.
        await first.Task;
        Assert.ThrowsAsync<TaskAlreadyDownloadingException>(() => coordinator.CreateConcurrentSibling().RunAsync(ticket, folder, default));
        var result = await run;
        Assert.That((result.Phase, result.VerifiedSaved, result.UnavailableRemote, result.GenerationFailed), Is.EqualTo((DeliveryPhase.Completed, 3, 1, 1)));
        // EquivalentTo ignores order, since directory listing order is not fixed.
        Assert.That(Directory.GetFiles(folder).Select(Path.GetFileName), Is.EquivalentTo(new[] { "g.jpg", "r.png", "r2.png" }));
        Assert.That(File.ReadAllBytes(Path.Combine(folder, "r.png")), Is.EqualTo(File.ReadAllBytes(Path.Combine(StubServer.Images, "r.png"))));
    }

    [Test]
    public async Task SeveralTasksSaveIntoOneFolderWithoutTakingEachOthersNames()
    {
        var folder = StubServer.NewFolder();
        var coordinator = new DownloadCoordinator(StubServer.Http, 4, "1.1.6");
        // ToList starts all three runs at once, each on its own sibling, before any of them is
        // awaited.
        var runs = new[] { Ticket("d"), Ticket("d"), Ticket("d") }.Select(ticket =>
        {
            StubServer.Admin("/admin/downloads/" + ticket);
            return coordinator.CreateConcurrentSibling().RunAsync(ticket, folder, default);
        }).ToList();
        var results = await Task.WhenAll(runs);
        Assert.That(results.Select(result => (result.VerifiedSaved, result.PendingRecovery)), Is.All.EqualTo((4, 0)));
        // Four saved files per run and twelve files in all means no run overwrote another's name
        // and no other file was left behind.
        Assert.That(Directory.GetFiles(folder), Has.Length.EqualTo(12));
    }

    [Test]
    public async Task UnwritableImageIsLeftPendingAndARetrySavesOnlyTheRest()
    {
        var ticket = Ticket("d");
        StubServer.Admin("/admin/downloads/" + ticket);
        var folder = StubServer.NewFolder();
        // A directory named g.jpg.part occupies the path of g.jpg's partial file, so only that
        // image cannot be written.
        Directory.CreateDirectory(Path.Combine(folder, "g.jpg.part"));
        var coordinator = new DownloadCoordinator(StubServer.Http, 4, "1.1.6");
        var first = await coordinator.RunAsync(ticket, folder, default);
        Assert.That((first.Phase, first.VerifiedSaved, first.PendingRecovery), Is.EqualTo((DeliveryPhase.PartiallyCompleted, 3, 1)));
        Assert.That(first.PendingSummary, Is.Not.Empty);
        // With the blocker gone, the retry uses the same coordinator and ticket.
        Directory.Delete(Path.Combine(folder, "g.jpg.part"));
        var phases = new List<DeliveryPhase>();
        // List is not thread-safe, and the lock guards against reports raised on different
        // threads.
        coordinator.ProgressChanged += progress => { lock (phases) phases.Add(progress.Phase); };
        var retry = await coordinator.RunAsync(ticket, folder, default);
        Assert.That((retry.Phase, retry.VerifiedSaved, retry.PendingRecovery), Is.EqualTo((DeliveryPhase.Completed, 4, 0)));
        Assert.That(phases, Does.Contain(DeliveryPhase.ReconciliationRequired).And.Contain(DeliveryPhase.Recovering));
        // Four files after the retry means the three earlier images were not saved a second time.
        Assert.That(Directory.GetFiles(folder), Has.Length.EqualTo(4));
    }

    /// <summary>
    /// Report runs directly on the caller's thread, unlike Progress&lt;T&gt;, which posts to a
    /// synchronization context; the lock allows concurrent calls.
    /// </summary>
    sealed class Collect(List<ClassificationProgress> into) : IProgress<ClassificationProgress>
    {
        public void Report(ClassificationProgress value) { lock (into) into.Add(value); }
    }

    /// <summary>
    /// Each folder is chosen under its own ticket through SendClassifyFolderResult. The job is then
    /// registered with those two tickets as source and output, and the job ticket is returned.
    /// </summary>
    static string ClassificationJob(string source, string output)
    {
        string Pick(string folder)
        {
            var pick = Ticket("k");
            StubServer.Admin("/admin/tickets/" + pick);
            // Here the result is passed as a JSON string, while the folder test passes an
            // anonymous object.
            CallProgram("SendClassifyFolderResult", pick, Key, JsonSerializer.Serialize(new { folder, version = "1.1.6" }));
            return pick;
        }
        var job = Ticket("c");
        StubServer.Admin("/admin/classify/" + job, JsonSerializer.Serialize(new { source = Pick(source), output = Pick(output) }));
        return job;
    }

    [Test]
    public async Task ClassificationSortsImagesByStyleReportsAndSkipsOnRerun()
    {
        var source = StubServer.NewFolder();
        var output = StubServer.NewFolder();
        foreach (var name in new[] { "r.png", "g.jpg", "b.png" }) File.Copy(Path.Combine(StubServer.Images, name), Path.Combine(source, name));
        // The text file cannot be classified, and it makes the run PARTIAL with one failure.
        File.WriteAllText(Path.Combine(source, "notes.txt"), "not an image");
        var job = ClassificationJob(source, output);
        var reports = new List<ClassificationProgress>();
        var coordinator = new ClassificationCoordinator(StubServer.Http, StubServer.Origin, "1.1.6");
        await coordinator.RunAsync(job, Key, new Collect(reports), default);
        // Each image lands in a subfolder of output named after its style.
        Assert.That(File.Exists(Path.Combine(output, "红", "r.png")) && File.Exists(Path.Combine(output, "绿", "g.jpg")) && File.Exists(Path.Combine(output, "蓝", "b.png")));
        var last = reports.Last();
        Assert.That((last.Status, last.Transferred, last.Failed), Is.EqualTo(("PARTIAL", 3, 1)));
        Assert.That(last.PerStyleCounts["红"], Is.EqualTo(1));
        // The single CSV report in output lists notes.txt as failed.
        Assert.That(File.ReadAllText(Directory.GetFiles(output, "*.csv").Single()), Does.Contain("notes.txt").And.Contain("failed"));
        Assert.That(ReceivedFor(job).GetProperty("body").GetProperty("status").GetString(), Is.EqualTo("PARTIAL"));
        reports.Clear();
        // A second run of the same job finds the three images already placed and counts them as
        // skipped.
        await coordinator.RunAsync(job, Key, new Collect(reports), default);
        Assert.That(reports.Last().Skipped, Is.EqualTo(3));
        // A final state whose flush is cancelled or finds the sidecar locked stays for the next flush.
        var held = "held-" + job;
        // Revision 999 makes this saved final state recognisable when it reaches the server.
        ClassificationTerminalSync.Save(held, job, reports.Last() with { Revision = 999 });
        // A flush with a cancelled token throws and leaves the saved state in place.
        Assert.CatchAsync<OperationCanceledException>(() => ClassificationTerminalSync.FlushAsync(StubServer.Http, StubServer.Origin, held, new CancellationToken(true)));
        // FileShare.None holds the sidecar open, so the flush inside finds it locked.
        using (File.Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalreRia", "classify-pending", held + ".json"), FileMode.Open, FileAccess.Read, FileShare.None))
            await ClassificationTerminalSync.FlushAsync(StubServer.Http, StubServer.Origin, held, default);
        // Once the lock is released, this flush sends the kept state; the received revision 999
        // proves it.
        await ClassificationTerminalSync.FlushAsync(StubServer.Http, StubServer.Origin, held, default);
        Assert.That(ReceivedFor(job).GetProperty("body").GetProperty("revision").GetInt32(), Is.EqualTo(999));
    }

    [Test]
    public void ClassificationStopsWhenTheSiteSaysSo()
    {
        // The server's own image folder serves as the source, and the output is a fresh folder.
        var job = ClassificationJob(StubServer.Images, StubServer.NewFolder());
        StubServer.Admin($"/admin/classify/{job}/stop");
        // The stop must end the run with ClassificationStoppedException and send CANCELLED for the
        // job.
        var stopped = Assert.ThrowsAsync<ClassificationStoppedException>(() =>
            new ClassificationCoordinator(StubServer.Http, StubServer.Origin, "1.1.6").RunAsync(job, Key, new Collect([]), default));
        Assert.That(stopped!.Reason, Is.EqualTo("网页已停止此分类任务"));
        Assert.That(ReceivedFor(job).GetProperty("body").GetProperty("status").GetString(), Is.EqualTo("CANCELLED"));
    }

    [Test]
    public void SilentUpdateFetchesANewerInstallerOnly()
    {
        // Version 1.1.6 is offered a newer installer of at least 1,000,000 bytes; for 9.9.9 there
        // is none, so the call returns null.
        var setup = SilentSelfUpdate.TryDownloadResidentInstaller("1.1.6", StubServer.Http, default);
        Assert.That(new FileInfo(setup!).Length, Is.GreaterThanOrEqualTo(1_000_000));
        SilentSelfUpdate.DiscardInstaller(setup!);
        Assert.That(SilentSelfUpdate.TryDownloadResidentInstaller("9.9.9", StubServer.Http, default), Is.Null);
        // A start with a link gets the newer installer, runs no update for one that lacks this
        // program's signature, and goes on with the link.
        var scripts = Path.Combine(Path.GetTempPath(), "talreria-update");
        // The talreria-update folder must already exist here, or GetFiles throws.
        var before = Directory.GetFiles(scripts, "*.cmd").Length;
        var ticket = Ticket("i");
        StubServer.Admin("/admin/tickets/" + ticket);
        // The link is quoted because it contains '&'; the child gets up to sixty seconds.
        Process.Start(new ProcessStartInfo("mono", $"{Path.Combine(TestContext.CurrentContext.TestDirectory, "TalreRia.exe")} \"talreria://install?ticket={ticket}&key={Key}\"") { UseShellExecute = false })!.WaitForExit(60000);
        Assert.That(ReceivedFor(ticket).GetProperty("body").GetProperty("status").GetString(), Is.EqualTo("COMPLETED"));
        // An unchanged count of .cmd files means no update script was started for the unsigned
        // installer.
        Assert.That(Directory.GetFiles(scripts, "*.cmd"), Has.Length.EqualTo(before));
    }
}
