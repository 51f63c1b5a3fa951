/*
 * Holds the device id, refresh token and access token read from a session reply, any of which may
 * be absent; HasPairingCredentials requires all three to be nonblank.
 */
namespace TalreRia.Core;

public sealed record DeviceSessionTokens(
    string? DeviceId,
    string? RefreshToken,
    string? AccessToken) {
    public bool HasPairingCredentials => !string.IsNullOrWhiteSpace(DeviceId) &&
                                         !string.IsNullOrWhiteSpace(RefreshToken) &&
                                         !string.IsNullOrWhiteSpace(AccessToken);
}
