using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

public sealed class SettingsStore
{
    private readonly AppPaths _paths;

    public SettingsStore(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Without a saved file the defaults apply: no server address and no prayer location yet.
    /// </summary>
    public async Task<DeviceSettings> LoadAsync() =>
        await AtomicJsonStore.ReadAsync<DeviceSettings>(_paths.Settings) ?? new DeviceSettings();

    public Task SaveAsync(DeviceSettings settings) => AtomicJsonStore.WriteAsync(_paths.Settings, settings);
}
