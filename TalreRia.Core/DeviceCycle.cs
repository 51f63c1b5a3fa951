/*
 * Decides how a device-cycle result changes stored settings, and extracts session tokens,
 * assignment ids and download tickets from JSON replies. Each parser first checks that the text is
 * a JSON object. It then calls Find, which searches the top level and then a fixed list of wrapper
 * properties depth-first, using Match to pick a usable scalar. The parsers return false when the
 * reply cannot be read or holds no usable value.
 */
using System.Text.Json;

namespace TalreRia.Core;

public static class DeviceCycleEffects {
    /// <summary>
    /// Returns true only when a stored value actually changed. A revoked result clears both the
    /// device id and the refresh token; any other status can only replace the refresh token.
    /// </summary>
    public static bool Apply(AssistantSettingsData data, DeviceCycleResult result) {
        if (result.Status == DeviceCycleStatus.Revoked) {
            var changed = data.DeviceId is not null || data.RefreshToken is not null;
            data.DeviceId = null;
            data.RefreshToken = null;
            return changed;
        }
        if (!string.IsNullOrWhiteSpace(result.RefreshToken) &&
            !string.Equals(result.RefreshToken, data.RefreshToken, StringComparison.Ordinal)) {
            data.RefreshToken = result.RefreshToken;
            return true;
        }
        return false;
    }
}

public static class DeviceApiParser {
    public static bool TryParseSession(string? json, out DeviceSessionTokens? tokens) {
        tokens = null;
        if (!TryRead(json, out var root)) return false;
        var nested = new[] { "data", "device", "result", "session" };
        // The bare "id" name is tried only when no deviceId or device_id is found at any depth, so
        // a generic id never shadows a specific one.
        var deviceId = Find(root, ["deviceId", "device_id"], nested) ?? Find(root, ["id"], nested);
        var refresh = Find(root, ["refreshToken", "refresh_token"], nested);
        var access = Find(root, ["accessToken", "access_token", "token"], nested);
        // A reply holding only some of the three values still succeeds, so the tokens may be
        // partial; HasPairingCredentials reports whether all three are present.
        if (deviceId is null && refresh is null && access is null) return false;
        tokens = new DeviceSessionTokens(deviceId, refresh, access);
        return true;
    }

    public static bool TryParseAssignmentId(string? json, out string? assignmentId) {
        assignmentId = null;
        if (!TryRead(json, out var root)) return false;
        assignmentId = Find(root, ["assignmentId", "assignment_id", "id"], ["data", "assignment", "result"]);
        return !string.IsNullOrWhiteSpace(assignmentId);
    }

    public static bool TryParseDownloadTicket(string? json, out string? ticket) {
        ticket = null;
        if (!TryRead(json, out var root)) return false;
        ticket = Find(root, ["ticket", "downloadTicket", "download_ticket"], ["data", "assignment", "result"]);
        return !string.IsNullOrWhiteSpace(ticket);
    }

    private static bool TryRead(string? json, out JsonElement root) {
        root = default;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            // Clone copies the root out of the document, which the using declaration disposes on
            // return; without it root would point into released memory.
            root = document.RootElement.Clone();
            return true;
        } catch (JsonException) {
            return false;
        }
    }

    /// <summary>
    /// Example: for {"data":{"session":{"token":"x"}}}, nothing matches at the top or directly in
    /// data, so Find recurses into data and matches token inside session, returning "x".
    /// </summary>
    private static string? Find(JsonElement element, string[] names, string[] nested) {
        var direct = Match(element, names);
        if (direct is not null) return direct;
        foreach (var name in nested) {
            if (TryGetProperty(element, name, out var child) && child.ValueKind == JsonValueKind.Object) {
                var value = Match(child, names);
                if (value is not null) return value;
                value = Find(child, names, nested);
                if (value is not null) return value;
            }
        }
        return null;
    }

    private static string? Match(JsonElement element, string[] names) {
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in element.EnumerateObject()) {
            // Priority follows property order in the JSON, not the order of names: for
            // {"token":"a","accessToken":"b"}, an access-token search returns "a".
            if (!names.Any(name => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
            var value = ReadScalar(property.Value);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return null;
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value) {
        if (element.ValueKind == JsonValueKind.Object) {
            foreach (var property in element.EnumerateObject()) {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Numbers come back as raw text, so 42 becomes "42"; booleans, nulls, arrays and objects count
    /// as missing.
    /// </summary>
    private static string? ReadScalar(JsonElement value) => value.ValueKind switch {
        JsonValueKind.String => BlankToNull(value.GetString()),
        JsonValueKind.Number => value.GetRawText(),
        _ => null
    };

    private static string? BlankToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
