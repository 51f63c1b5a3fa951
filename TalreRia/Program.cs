/*
 * Starts the helper from command-line or link arguments and uses PrimaryInstanceBroker to decide
 * which process owns the session. A link either goes to an already running copy or makes this
 * process the resident instance that hosts MainForm. Links that other processes forward later
 * arrive through the broker subscription and are handed to the form's UI thread, or queued until
 * the form is shown. Folder, installation and classification-folder requests open a folder dialog
 * and PUT the choice to the site's API, encrypted with the request's key through
 * FolderSelectionCipher, or a cancellation if the dialog is dismissed. Every HTTP call uses a
 * client from CreateHttpClient, so all requests go to ProductionOrigin with the helper's version
 * in the User-Agent.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using TalreRia.Core;

namespace TalreRia;

internal static class Program
{
    private static readonly string ProductionOrigin = Environment.GetEnvironmentVariable("TALRERIA_ORIGIN") ?? "https://site.example";
    private const string AppVersion = "1.1.6";
    /// <summary>
    /// Holds the single classification window allowed at a time; OpenClassification checks it and
    /// the window's FormClosed handler clears it.
    /// </summary>
    private static ClassificationForm? _activeClassifyForm;

    [STAThread]
    private static void Main(string[] args)
    {
        // A call with exactly four arguments starting with "--broker-test" skips all UI and only
        // exercises the broker with the given version, link and marker folder.
        if (args.Length == 4 && string.Equals(args[0], "--broker-test", StringComparison.Ordinal))
        {
            RunBrokerProcessTest(args[1], args[2], args[3]);
            return;
        }

        ApplicationConfiguration.Initialize();
        StartupArguments startup = StartupArgumentsParser.Parse(args);
        FolderSettings settings = new();
        // When startup reports an installation, the site is opened with the saved folder before
        // anything else, whether or not a link was also passed.
        if (startup.Installed)
        {
            OpenBrowserCallback(settings.Load());
        }

        LaunchRequest? initialRequest = null;
        if (startup.ProtocolArgs.Length > 0)
        {
            // Link arguments that fail to parse end the process after a notice; with no link,
            // ShouldEnterResident decides whether a bare start may keep running.
            if (!LaunchRequestParser.TryParse(startup.ProtocolArgs, out initialRequest) || initialRequest is null)
            {
                MessageBox.Show("请从云图 AI 网站启动极速下载助手。", "云图极速下载助手");
                return;
            }
        }
        else if (!StartupArgumentsParser.ShouldEnterResident(startup, initialRequest))
        {
            MessageBox.Show("请从云图 AI 网站启动极速下载助手。", "云图极速下载助手");
            return;
        }

        string? protocolUrl = startup.ProtocolUrl;
        // With no link the process only tries to become resident; with a link it either
        // becomes primary or passes the link to the running copy. The async calls are blocked
        // on because Main is synchronous.
        PrimaryInstanceBrokerResult brokerResult = protocolUrl is null
            ? PrimaryInstanceBroker.AcquireResidentAsync(AppVersion).GetAwaiter().GetResult()
            : PrimaryInstanceBroker.AcquireOrForwardAsync(protocolUrl, AppVersion).GetAwaiter().GetResult();
        // Once the link is forwarded, the running copy handles it, and this process may only
        // try a silent update before exiting.
        if (brokerResult.Status == PrimaryInstanceBrokerStatus.Forwarded)
        {
            if (protocolUrl is not null && StartupArgumentsParser.ShouldAttemptSilentUpdate(startup, initialRequest))
            {
                TrySilentUpdate(protocolUrl);
            }
            return;
        }
        // Any status other than Primary, or a missing broker, means this process neither owns
        // the session nor forwarded the link, so it shows a warning and exits.
        if (brokerResult.Status != PrimaryInstanceBrokerStatus.Primary || brokerResult.Broker is null)
        {
            _ = MessageBox.Show(
                "无法连接已运行的极速下载助手，请关闭所有助手窗口后重试。",
                "云图极速下载助手",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        PrimaryInstanceBroker broker = brokerResult.Broker;

        try
        {
            ConcurrentQueue<LaunchRequest> pendingRequests = new();
            MainForm? activeForm = null;
            // The subscription is made before the form exists so links forwarded during startup
            // are kept. They go to pendingRequests while activeForm is null or disposed, and the
            // Shown handler drains them.
            _ = broker.Subscribe(protocol =>
            {
                if (!LaunchRequestParser.TryParse([protocol], out LaunchRequest? forwarded) || forwarded is null)
                {
                    return;
                }

                MainForm? form = activeForm;
                if (form is null || form.IsDisposed)
                {
                    pendingRequests.Enqueue(forwarded);
                    return;
                }

                try
                {
                    // BeginInvoke runs the enqueue on the form's UI thread; if it throws
                    // InvalidOperationException, for example when the window handle is not
                    // available, the request is queued instead.
                    _ = form.BeginInvoke(new Action(() => form.EnqueueLaunchRequest(forwarded)));
                }
                catch (InvalidOperationException)
                {
                    pendingRequests.Enqueue(forwarded);
                }
            });

            // A successful silent update ends this instance here, and the finally block still
            // disposes the broker.
            if (protocolUrl is not null
                && StartupArgumentsParser.ShouldAttemptSilentUpdate(startup, initialRequest)
                && TrySilentUpdate(protocolUrl))
            {
                return;
            }
            // oneShot covers a folder, installation or classify-folder link that does not call for
            // staying resident. It is handled without a main window. A forwarded download or
            // classification request then keeps the process alive; without one the process exits.
            bool oneShot = !StartupArgumentsParser.ShouldEnterResident(startup, initialRequest)
                && initialRequest is not null
                && initialRequest.Mode is LaunchMode.Folder or LaunchMode.Installation or LaunchMode.ClassifyFolder;
            if (oneShot)
            {
                HandleAuxiliaryRequest(initialRequest!, null, settings);
                initialRequest = TakeForwardedDownloadOrHandleOneShot(pendingRequests, settings);
                if (initialRequest is null)
                {
                    return;
                }
            }
            LaunchRequest? residentInitialRequest = initialRequest;

            using HttpClient httpClient = CreateHttpClient(Timeout.InfiniteTimeSpan);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TalreRia/" + AppVersion);
            // The side-request callback reads activeForm when it runs, so dialogs it opens are
            // owned by the main window.
            activeForm = new MainForm(
                new DownloadCoordinator(httpClient, 128, AppVersion),
                auxiliary => HandleLaunchSideRequest(auxiliary, activeForm, settings, httpClient),
                settings,
                StartupArgumentsParser.ShouldStartInTray(startup, residentInitialRequest));

            // DeviceClaimService shares the client, form and settings; pairing and input changes on
            // the form are routed to it, and it is disposed both when the form closes and after Run
            // returns.
            DeviceClaimService claim = new(httpClient, activeForm, settings, AppVersion);
            activeForm.BindPairing(claim.PairAsync);
            activeForm.InputsChanged += claim.NotifyChanged;
            activeForm.FormClosed += (_, _) => claim.Dispose();
            // Work starts only once the form is shown: the claim service starts, the first request
            // is dispatched, and then requests queued by the broker callback are drained in arrival
            // order. Any exception is shown in a message box rather than ending the process.
            activeForm.Shown += async (_, _) =>
            {
                try
                {
                    claim.Start();
                    if (residentInitialRequest is not null)
                    {
                        await activeForm.DispatchLaunchRequestAsync(residentInitialRequest);
                    }
                    while (pendingRequests.TryDequeue(out LaunchRequest? pending))
                    {
                        await activeForm.DispatchLaunchRequestAsync(pending);
                    }
                }
                catch (Exception exception)
                {
                    _ = MessageBox.Show(activeForm, "助手启动失败：" + exception.Message, "云图极速下载助手", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            Application.Run(activeForm);
            claim.Dispose();
        }
        finally
        {
            // Runs on every exit from the try block, including the return after a silent update.
            broker?.Dispose();
        }
    }

    /// <summary>
    /// Uses its own client with a three-minute timeout; the caller exits when TryApplyAndRelaunch
    /// returns true.
    /// </summary>
    private static bool TrySilentUpdate(string protocolUrl)
    {
        using HttpClient httpClient = CreateHttpClient(TimeSpan.FromMinutes(3));
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TalreRia/" + AppVersion);
        return SilentSelfUpdate.TryApplyAndRelaunch(protocolUrl, AppVersion, httpClient);
    }

    /// <summary>
    /// A process that becomes primary writes a marker named with its process id and version, then
    /// holds the broker for two seconds before disposing it. A process that forwards or fails
    /// writes nothing.
    /// </summary>
    private static void RunBrokerProcessTest(string version, string protocolUrl, string markerDirectory)
    {
        Directory.CreateDirectory(markerDirectory);
        PrimaryInstanceBrokerResult result = PrimaryInstanceBroker.AcquireOrForwardAsync(protocolUrl, version).GetAwaiter().GetResult();
        if (result.Status != PrimaryInstanceBrokerStatus.Primary || result.Broker is null)
        {
            return;
        }
        using PrimaryInstanceBroker brokerHandle = result.Broker;
        _ = brokerHandle.Subscribe(_ => { });
        File.WriteAllText(Path.Combine(markerDirectory, $"primary-{Environment.ProcessId}-{version}.marker"), version);
        Thread.Sleep(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Waits 250 ms so that links forwarded right after startup can arrive, then handles queued
    /// folder-type requests in order. The first Normal or ImageClassification request is returned
    /// and becomes the resident start request. Example: a queue of [Folder, Normal, Folder] handles
    /// the first Folder, returns Normal, and leaves the second Folder queued for the Shown handler.
    /// </summary>
    private static LaunchRequest? TakeForwardedDownloadOrHandleOneShot(ConcurrentQueue<LaunchRequest> pendingRequests, FolderSettings settings)
    {
        Thread.Sleep(250);
        while (pendingRequests.TryDequeue(out LaunchRequest? pending))
        {
            if (pending.Mode is LaunchMode.Normal or LaunchMode.ImageClassification)
            {
                return pending;
            }
            HandleAuxiliaryRequest(pending, null, settings);
        }
        return null;
    }

    /// <summary>
    /// ImageClassification opens a classification window; every other mode goes to
    /// HandleAuxiliaryRequest, which ignores Normal and any mode it does not list.
    /// </summary>
    private static void HandleLaunchSideRequest(LaunchRequest request, IWin32Window? owner, FolderSettings settings, HttpClient httpClient)
    {
        if (request.Mode == LaunchMode.ImageClassification)
        {
            OpenClassification(request, owner, httpClient);
            return;
        }
        HandleAuxiliaryRequest(request, owner, settings);
    }
    private static void HandleAuxiliaryRequest(LaunchRequest request, IWin32Window? owner, FolderSettings settings)
    {
        if (request.Mode == LaunchMode.Folder)
        {
            ConfigureFolder(request, owner, settings);
        }
        else if (request.Mode == LaunchMode.Installation)
        {
            ReportInstallation(request, settings);
        }
        else if (request.Mode == LaunchMode.ClassifyFolder)
        {
            PickClassifyFolder(request, owner);
        }
    }

    /// <summary>
    /// A request without a Ticket or EncryptionKey is dropped silently. A second request while a
    /// window is open shows a notice and brings the existing window forward. The close handler
    /// clears the field only if it still points at this form, so a newer window is not forgotten.
    /// </summary>
    private static void OpenClassification(LaunchRequest request, IWin32Window? owner, HttpClient httpClient)
    {
        if (request.Ticket is null || request.EncryptionKey is null)
        {
            return;
        }
        ClassificationForm? existing = _activeClassifyForm;
        if (existing is not null && !existing.IsDisposed)
        {
            _ = MessageBox.Show(owner, "已有图片分类任务在进行，请先完成或停止当前任务。", "云图极速下载助手", MessageBoxButtons.OK, MessageBoxIcon.Information);
            try { existing.Activate(); } catch { }
            return;
        }
        ClassificationForm form = new(httpClient, ProductionOrigin, AppVersion, request.Ticket, request.EncryptionKey);
        _activeClassifyForm = form;
        form.FormClosed += (_, _) => { if (ReferenceEquals(_activeClassifyForm, form)) { _activeClassifyForm = null; } };
        form.Show(owner);
    }

    /// <summary>
    /// A Purpose of "output" selects the result-folder prompt; any other value, including null,
    /// selects the source-folder prompt.
    /// </summary>
    private static void PickClassifyFolder(LaunchRequest request, IWin32Window? owner)
    {
        using FolderBrowserDialog dialog = new()
        {
            UseDescriptionForTitle = true,
            Description = request.Purpose == "output" ? "选择分类结果保存目录" : "选择要分类的源图片目录",
        };
        // Cancelling sends a CANCELLED status when a Ticket exists and ignores any failure to send
        // it.
        if (ForegroundActivator.ShowFolderBrowserDialog(dialog, owner) != DialogResult.OK)
        {
            if (request.Ticket is not null)
            {
                try { SendClassifyFolderCancellation(request.Ticket); } catch { }
            }
            return;
        }
        // A chosen folder is reported only when both Ticket and EncryptionKey are present, as JSON
        // holding the folder and version.
        if (request.Ticket is null || request.EncryptionKey is null)
        {
            return;
        }
        try
        {
            string resultJson = JsonSerializer.Serialize(new { folder = dialog.SelectedPath, version = AppVersion });
            SendClassifyFolderResult(request.Ticket, request.EncryptionKey, resultJson);
        }
        catch (Exception exception)
        {
            // A 404 from EnsureSuccessStatusCode means the site no longer knows this request and
            // gets its own message; other failures show the exception text.
            string message = exception is HttpRequestException requestException
                && requestException.StatusCode == System.Net.HttpStatusCode.NotFound
                ? "网页上的这次「选择目录」请求已过期。请回到网页再点一次选择目录。"
                : exception.Message + "\n请确认网络正常并更新到最新版助手后重试。";
            _ = MessageBox.Show(owner, "目录选择成功，但同步到网页失败：" + message, "云图极速下载助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static void ConfigureFolder(LaunchRequest request, IWin32Window? owner, FolderSettings settings)
    {
        using FolderBrowserDialog dialog = new()
        {
            InitialDirectory = settings.Load() ?? settings.DefaultFolder,
            UseDescriptionForTitle = true,
            Description = "选择生成图片保存位置",
        };
        if (ForegroundActivator.ShowFolderBrowserDialog(dialog, owner) != DialogResult.OK)
        {
            if (request.Ticket is not null)
            {
                try
                {
                    SendFolderCancellation(request.Ticket);
                }
                catch
                {
                }
            }
            return;
        }

        try
        {
            // The folder is saved locally before any sync, so it stays set even if reporting to
            // the site fails. That failure shows a warning and returns early, skipping the
            // confirmation.
            settings.Save(dialog.SelectedPath);
            if (request.Ticket is not null && request.EncryptionKey is not null)
            {
                try
                {
                    SendFolderResult(request.Ticket, request.EncryptionKey, InstallationPayload(settings, dialog.SelectedPath));
                }
                catch (Exception exception)
                {
                    string message = exception is HttpRequestException requestException
                        && requestException.StatusCode == System.Net.HttpStatusCode.NotFound
                        ? "网页上的这次「选择目录」请求已过期（找窗口或选文件夹时间过长时常见）。目录已留在助手里，请回到网页再点一次「选择或更换」完成同步。"
                        : exception.Message + "\n请确认网络正常并更新到最新版助手后重试。";
                    _ = MessageBox.Show(
                        owner,
                        "目录已保存在助手中，但原网页同步失败：" + message,
                        "云图极速下载助手",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }
            _ = MessageBox.Show(
                owner,
                "保存目录已设置为：\n" + dialog.SelectedPath,
                "云图极速下载助手",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // Without a Ticket there is no pending request to answer, so the site is opened with
            // the folder in its address instead.
            if (request.Ticket is null)
            {
                OpenBrowserCallback(dialog.SelectedPath);
            }
        }
        catch (Exception exception)
        {
            _ = MessageBox.Show(
                owner,
                "保存目录设置失败：" + exception.Message,
                "云图极速下载助手",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void ReportInstallation(LaunchRequest request, FolderSettings settings)
    {
        // Sends the saved folder, possibly null and then sent as empty, together with the device
        // id; errors are swallowed without notice.
        if (request.Ticket is null || request.EncryptionKey is null)
        {
            return;
        }
        try
        {
            SendFolderResult(request.Ticket, request.EncryptionKey, InstallationPayload(settings, settings.Load()));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A blank or whitespace device id is sent as null rather than as an empty string.
    /// </summary>
    private static object InstallationPayload(FolderSettings settings, string? folder)
    {
        string deviceId = settings.LoadData().DeviceId;
        return new
        {
            folder = folder ?? string.Empty,
            version = AppVersion,
            deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId,
        };
    }

    /// <summary>
    /// Each send creates its own client with a 15-second timeout and blocks on the PUT. The
    /// serialized result is encrypted with the request's key and sent with status COMPLETED. A
    /// non-success reply becomes an HttpRequestException carrying StatusCode, which callers check
    /// for 404.
    /// </summary>
    private static void SendFolderResult(string ticket, string encryptionKey, object result)
    {
        using HttpClient httpClient = CreateHttpClient(TimeSpan.FromSeconds(15));
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TalreRia/" + AppVersion);
        string resultJson = JsonSerializer.Serialize(result);
        using HttpResponseMessage response = httpClient.PutAsJsonAsync(
            "/api/v1/downloader/folder-settings-tickets/" + Uri.EscapeDataString(ticket),
            new
            {
                status = "COMPLETED",
                payload = FolderSelectionCipher.Encrypt(encryptionKey, resultJson),
            }).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A cancellation sends only the status, unencrypted, and needs no key.
    /// </summary>
    private static void SendFolderCancellation(string ticket)
    {
        using HttpClient httpClient = CreateHttpClient(TimeSpan.FromSeconds(15));
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TalreRia/" + AppVersion);
        using HttpResponseMessage response = httpClient.PutAsJsonAsync(
            "/api/v1/downloader/folder-settings-tickets/" + Uri.EscapeDataString(ticket),
            new { status = "CANCELLED" }).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Works like SendFolderResult but uses the image-classification folder-picks path and takes
    /// JSON that is already serialized.
    /// </summary>
    private static void SendClassifyFolderResult(string ticket, string encryptionKey, string payloadJson)
    {
        using HttpClient httpClient = CreateHttpClient(TimeSpan.FromSeconds(15));
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TalreRia/" + AppVersion);
        using HttpResponseMessage response = httpClient.PutAsJsonAsync(
            "/api/v1/image-classification/folder-picks/" + Uri.EscapeDataString(ticket),
            new
            {
                status = "COMPLETED",
                payload = FolderSelectionCipher.Encrypt(encryptionKey, payloadJson),
            }).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
    }

    private static void SendClassifyFolderCancellation(string ticket)
    {
        using HttpClient httpClient = CreateHttpClient(TimeSpan.FromSeconds(15));
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TalreRia/" + AppVersion);
        using HttpResponseMessage response = httpClient.PutAsJsonAsync(
            "/api/v1/image-classification/folder-picks/" + Uri.EscapeDataString(ticket),
            new { status = "CANCELLED" }).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Opens the site in the default browser through shell execute and adds the folder as an
    /// escaped fragment parameter when it is not blank; a failure to start the browser is ignored.
    /// </summary>
    private static void OpenBrowserCallback(string? folder)
    {
        try
        {
            string url = "https://site.example/#downloader-installed=1&downloader-version=" + AppVersion;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                url += "&downloader-folder=" + Uri.EscapeDataString(folder);
            }
            _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        // Every client targets ProductionOrigin and asks for HTTP/2, falling back to a lower
        // version when the server does not offer it. Connect attempts stop after 15 seconds
        // regardless of the overall timeout. Pooled connections are replaced after ten minutes,
        // which also lets DNS changes take effect in long-running use.
        return new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15),
            EnableMultipleHttp2Connections = true,
            MaxConnectionsPerServer = 128,
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        })
        {
            BaseAddress = new Uri(ProductionOrigin),
            Timeout = timeout,
            DefaultRequestVersion = System.Net.HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
    }
}
