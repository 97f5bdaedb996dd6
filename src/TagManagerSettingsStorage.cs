/*
 * Keeps the tag manager's last check time in the shared settings repository. It reads
 * LastCheckTimeUtc through the settings extensions and writes it with a load-and-store that sets
 * only that value to the current UTC time.
 */
using System;
using QuareFen.TagManagerDownloader.Service.Settings;
using OfficeSuite.Settings;
using OfficeSuite.TagManager.MsTagManager.Fetch;

namespace QuareFen.TagManagerDownloader.Service;
public class TagManagerSettingsStorage : ITagManagerSettingsStorage
{
    private readonly ISharedSettingsRepository sharedSettingsRepository;

    public TagManagerSettingsStorage(ISharedSettingsRepository sharedSettingsRepository)
    {
        this.sharedSettingsRepository = sharedSettingsRepository;
    }

    public DateTime GetLastCheckTime()
    {
        return sharedSettingsRepository.Read<ITagManagerSettings>().LastCheckTimeUtc;
    }

    public void SetLastCheckTime()
    {
        sharedSettingsRepository.Write((settings) => settings.LastCheckTimeUtc = DateTime.UtcNow);
    }
}
