/*
 * Contract for the tag manager base URL and its sync interval in minutes.
 */
namespace QuareFen.TagManagerDownloader.Service;
public interface ITagManagerAppConfigurationProvider
{
    string GetTagManagerUrl();

    int GetSyncTagManagerInMinutes();
}
