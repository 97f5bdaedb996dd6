/*
 * Supplies the tag manager base URL for the current environment and the sync interval, which is a
 * day unless a test configuration entry overrides it.
 */
using QuareFen.Configuration;
using QuareFen.Constants;

namespace QuareFen.TagManagerDownloader.Service;
public class TagManagerAppConfigurationProvider : ITagManagerAppConfigurationProvider
{
    private readonly IEnvironmentContext environmentContext;
    private readonly ITestConfiguration testConfiguration;

    public TagManagerAppConfigurationProvider(IEnvironmentContext environmentContext, ITestConfiguration testConfiguration)
    {
        this.environmentContext = environmentContext;
        this.testConfiguration = testConfiguration;
    }

    public string GetTagManagerUrl()
    {
        var environment = environmentContext.GetEnvironment();
        // Exp and Test each have their own container location. Production and any other
        // environment share one.
        return environment switch
        {
            EnvironmentType.Exp => "https://storage.googleapis.com/ms-apps-config-exp/containers/",
            EnvironmentType.Test => "https://storage.googleapis.com/ms-apps-config-test/containers/",
            EnvironmentType.Production => "https://cfg.config-host.example/containers/",
            _ => "https://cfg.config-host.example/containers/",
        };
    }

    public int GetSyncTagManagerInMinutes()
    {
        // 1440 minutes is 24 hours. A test value of "30" gives 30, while an unparsable one such as
        // "abc" keeps 1440. Any parsed integer is returned as it is, including zero or a negative
        // number.
        var recheckTimeInMinutes = 1440;
        if (testConfiguration.TryReadValue<string>("SyncTagManagerInMinutes", out var syncTagManagerInMinutes))
        {
            if (int.TryParse(syncTagManagerInMinutes, out var parsedMinutes))
            {
                recheckTimeInMinutes = parsedMinutes;
            }
        }

        return recheckTimeInMinutes;
    }
}
