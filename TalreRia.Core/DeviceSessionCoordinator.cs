/*
 * Talks to the site's device API: pairs this machine from a pairing ticket, renews the access
 * token from the stored refresh token, sends heartbeats and claims download tasks, handing each
 * claimed ticket to the sink. One cycle makes at most one refresh, one heartbeat and one claim.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace TalreRia.Core;

/// <summary>
/// Idle means not bound. Placed means present but not receiving. Claimed means the claim succeeded
/// but no ticket could be parsed. Received means a ticket went to the sink. Rebind means the server
/// rejected the credentials.
/// </summary>
public enum DeviceCycleStatus { Idle, Placed, Claimed, Received, TransientFailure, Rebind, Revoked }

/// <summary>
/// A blank AccessToken makes CycleAsync refresh first. HeartbeatDue decides whether this cycle
/// sends a heartbeat.
/// </summary>
public sealed record DeviceCycleRequest(
    string? DeviceId, string? RefreshToken, string? AccessToken, string AppVersion,
    bool AutoReceive, bool HasFolder, bool HeartbeatDue);

/// <summary>
/// AccessToken is the token used in this cycle. RefreshToken is set only when this cycle ran a
/// refresh and the reply carried one.
/// </summary>
public sealed record DeviceCycleResult(DeviceCycleStatus Status, string? AccessToken = null, string? RefreshToken = null);

public sealed record DevicePairResult(bool Succeeded, string? DeviceId, string? RefreshToken, string? AccessToken, string? Error);

public sealed class DeviceSessionCoordinator(HttpClient http, IDownloadTicketSink sink)
{
    const string Devices = "/api/v1/downloader/devices/";

    /// <summary>
    /// Posts the pairing ticket with the machine details. A 404 or 410 gets the expired message,
    /// any other failure includes its status code, and a success body without full credentials also
    /// fails.
    /// </summary>
    public async Task<DevicePairResult> PairAsync(string ticket, string machineId, string appVersion,
        string os, string machineName, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsJsonAsync(Devices + "pair",
            new { ticket, machineId, appVersion, os, machineName }, cancellationToken);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            return new DevicePairResult(false, null, null, null, response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone
                ? "配对请求已过期，请回到网页重新发起绑定。" : $"配对失败（{(int)response.StatusCode}），请回到网页重新发起绑定。");
        return DeviceApiParser.TryParseSession(body, out var tokens) && tokens!.HasPairingCredentials
            ? new DevicePairResult(true, tokens.DeviceId, tokens.RefreshToken, tokens.AccessToken, null)
            : new DevicePairResult(false, null, null, null, "配对回复无效，请回到网页重新发起绑定。");
    }

    /// <summary>
    /// Order: refresh only when there is no access token, send a heartbeat only when due, and claim
    /// only with automatic receive and a folder. A 401, 403 or 410 at any step ends the cycle with
    /// Rebind and returns no tokens.
    /// </summary>
    public async Task<DeviceCycleResult> CycleAsync(DeviceCycleRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.DeviceId) || string.IsNullOrWhiteSpace(request.RefreshToken))
            return new DeviceCycleResult(DeviceCycleStatus.Idle);
        var access = request.AccessToken;
        // Stays null unless a refresh ran, so the result carries a new refresh token only when one
        // was issued.
        string? refresh = null;
        try
        {
            if (string.IsNullOrWhiteSpace(access))
            {
                using var renewed = await http.PostAsJsonAsync(Devices + "refresh",
                    new { deviceId = request.DeviceId, refreshToken = request.RefreshToken, appVersion = request.AppVersion }, cancellationToken);
                if (IsRevoked(renewed.StatusCode)) return new DeviceCycleResult(DeviceCycleStatus.Rebind);
                // Any other failed status, an unparsable body or an empty access token is
                // transient; no tokens are returned because none were obtained.
                if (!renewed.IsSuccessStatusCode || !DeviceApiParser.TryParseSession(await renewed.Content.ReadAsStringAsync(), out var tokens)
                    || string.IsNullOrWhiteSpace(tokens!.AccessToken))
                    return new DeviceCycleResult(DeviceCycleStatus.TransientFailure);
                access = tokens.AccessToken;
                refresh = tokens.RefreshToken;
            }
            if (request.HeartbeatDue)
            {
                using var heartbeat = await SendAsync("heartbeat", access!,
                    new { appVersion = request.AppVersion, autoReceive = request.AutoReceive, hasFolder = request.HasFolder }, cancellationToken);
                if (IsRevoked(heartbeat.StatusCode)) return new DeviceCycleResult(DeviceCycleStatus.Rebind);
                if (!heartbeat.IsSuccessStatusCode) return new DeviceCycleResult(DeviceCycleStatus.TransientFailure, access, refresh);
            }
            // Without automatic receive or a folder the device only stays present.
            if (!request.AutoReceive || !request.HasFolder) return new DeviceCycleResult(DeviceCycleStatus.Placed, access, refresh);
            using var claim = await SendAsync("claim", access!, new { appVersion = request.AppVersion }, cancellationToken);
            if (IsRevoked(claim.StatusCode)) return new DeviceCycleResult(DeviceCycleStatus.Rebind);
            if (!claim.IsSuccessStatusCode) return new DeviceCycleResult(DeviceCycleStatus.TransientFailure, access, refresh);
            // A successful claim whose body holds no ticket is Claimed, not Received.
            if (!DeviceApiParser.TryParseDownloadTicket(await claim.Content.ReadAsStringAsync(), out var ticket))
                return new DeviceCycleResult(DeviceCycleStatus.Claimed, access, refresh);
            sink.TryEnqueue(ticket!);
            return new DeviceCycleResult(DeviceCycleStatus.Received, access, refresh);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Network errors and timeouts become transient failures that keep any tokens gained so
            // far. When the caller's token has been cancelled, the exception is not caught.
            return new DeviceCycleResult(DeviceCycleStatus.TransientFailure, access, refresh);
        }
    }

    /// <summary>
    /// Builds an authenticated POST for each call. The request message is disposed after sending,
    /// and the response goes back to the caller to dispose.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(string action, string accessToken, object body, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, Devices + action) { Content = JsonContent.Create(body) };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await http.SendAsync(message, cancellationToken);
    }

    /// <summary>
    /// 401, 403 and 410 mean the device must be paired again.
    /// </summary>
    static bool IsRevoked(HttpStatusCode status) => status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone;
}
