/*
 * Passes folder, binding and machine-id reads and writes through to one settings file. By default
 * the file is at its default path with secrets protected by DPAPI.
 */
namespace TalreRia;

internal sealed class FolderSettings {
    private readonly TalreRia.Core.AssistantSettingsFile _file;

    public FolderSettings() : this(
        new TalreRia.Core.AssistantSettingsFile(
            TalreRia.Core.AssistantSettingsFile.DefaultPath,
            new TalreRia.Core.DpapiSecretProtector()))
    {
    }

    public FolderSettings(TalreRia.Core.AssistantSettingsFile file) => _file = file;

    /// <summary>
    /// Load does not fall back to this path, so callers choose when to use it.
    /// </summary>
    public string DefaultFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "云图AI");

    public string? Load() => _file.Load().Folder;

    public void Save(string folder) => _file.UpdateFolder(folder);

    public TalreRia.Core.AssistantSettingsData LoadData() => _file.Load();

    public void Update(Action<TalreRia.Core.AssistantSettingsData> mutate) => _file.Update(mutate);

    public void ClearDeviceBinding() => _file.ClearDeviceBinding();

    public string GetOrCreateMachineId() => _file.GetOrCreateMachineId();
}
