/*
 * The helper's settings, kept as one JSON file. The refresh token is written only in the form the
 * secret protector gives; a missing or unreadable file reads as defaults.
 */
using System.Text.Json;

namespace TalreRia.Core;

/// <summary>
/// Settings as callers see them. RefreshToken holds the plain token; only AssistantSettingsFile
/// converts it to and from its protected stored form.
/// </summary>
public sealed class AssistantSettingsData
{
    public string? Folder { get; set; }
    public string? DeviceId { get; set; }
    public string? RefreshToken { get; set; }
    public string? MachineId { get; set; }
    public bool AutoReceive { get; set; }
    public bool LaunchAtStartup { get; set; }
    public bool TrayNoticeShown { get; set; }
    /// <summary>
    /// Both values must be non-blank, so a whitespace-only device id, or a token that Load could
    /// not recover, reads as unbound.
    /// </summary>
    public bool IsBound => !string.IsNullOrWhiteSpace(DeviceId) && !string.IsNullOrWhiteSpace(RefreshToken);
}

/// <summary>
/// Every stored field is copied by hand between AssistantSettingsData and StoredSettings, so a new
/// setting has to be added in Load, in Update and in StoredSettings alike.
/// </summary>
public sealed class AssistantSettingsFile(string path, ISecretProtector protector)
{
    /// <summary>
    /// Static, so every instance in the process shares one lock, even for different paths. Monitor
    /// locks are reentrant, which lets Update and GetOrCreateMachineId call Load while they already
    /// hold it.
    /// </summary>
    static readonly object Gate = new();

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalreRia", "settings.json");

    public AssistantSettingsData Load()
    {
        lock (Gate)
        {
            try
            {
                // A missing file gives all-default settings rather than an error.
                if (!File.Exists(path)) return new AssistantSettingsData();
                // A JSON literal null deserializes to null and is treated as an empty stored
                // object.
                var stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(path)) ?? new StoredSettings();
                // An absent or empty protected token maps to a null RefreshToken without calling
                // the protector.
                return new AssistantSettingsData
                {
                    Folder = stored.Folder, DeviceId = stored.DeviceId, MachineId = stored.MachineId,
                    AutoReceive = stored.AutoReceive, LaunchAtStartup = stored.LaunchAtStartup,
                    TrayNoticeShown = stored.TrayNoticeShown,
                    RefreshToken = stored.ProtectedRefreshToken is { Length: > 0 } token ? protector.TryUnprotect(token) : null,
                };
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                // Only I/O, access and JSON errors are turned into defaults; any other exception,
                // such as one from the protector, propagates.
                return new AssistantSettingsData();
            }
        }
    }

    /// <summary>
    /// Read-modify-write under the lock: the current settings are loaded, mutate edits them, and
    /// the result is written to a .tmp sibling that then takes the place of the real file, so an
    /// error while writing leaves the old file untouched.
    /// </summary>
    public void Update(Action<AssistantSettingsData> mutate)
    {
        lock (Gate)
        {
            // If the file could not be read, Load returns defaults, so this save overwrites it
            // with defaults plus the mutation.
            var data = Load();
            mutate(data);
            // GetFullPath makes a bare relative file name resolve to a real directory, so
            // GetDirectoryName does not come back empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new StoredSettings
            {
                Folder = data.Folder, DeviceId = data.DeviceId, MachineId = data.MachineId,
                AutoReceive = data.AutoReceive, LaunchAtStartup = data.LaunchAtStartup,
                TrayNoticeShown = data.TrayNoticeShown,
                ProtectedRefreshToken = string.IsNullOrEmpty(data.RefreshToken) ? null : protector.Protect(data.RefreshToken!),
            }));
            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }

    public void UpdateFolder(string folder) => Update(data => data.Folder = folder);

    public void ClearDeviceBinding() => Update(data => { data.DeviceId = null; data.RefreshToken = null; });

    /// <summary>
    /// Gate is held across the read and the Update, so two callers cannot each create a different
    /// id. A new id is a GUID in format N: 32 hex digits with no dashes.
    /// </summary>
    public string GetOrCreateMachineId()
    {
        lock (Gate)
        {
            var id = Load().MachineId;
            if (!string.IsNullOrWhiteSpace(id)) return id!;
            id = Guid.NewGuid().ToString("N");
            Update(data => data.MachineId = id);
            return id;
        }
    }

    private sealed class StoredSettings
    {
        public string? Folder { get; set; }
        public string? DeviceId { get; set; }
        public string? ProtectedRefreshToken { get; set; }
        public string? MachineId { get; set; }
        public bool AutoReceive { get; set; }
        public bool LaunchAtStartup { get; set; }
        public bool TrayNoticeShown { get; set; }
    }
}
