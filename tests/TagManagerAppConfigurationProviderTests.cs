/*
 * Tests that the configuration provider chooses a container host by environment and reads the sync
 * interval from configuration. Exp and Test each get their own storage bucket URL. Production and
 * an undefined enum value both get the same fallback host. The interval is 1440 unless the
 * SyncTagManagerInMinutes value parses as an integer.
 */
using System.Collections.Generic;
using QuareFen.Configuration;
using QuareFen.Constants;
using Xunit;

namespace QuareFen.TagManagerDownloader.Service.Tests;
public class TagManagerAppConfigurationProviderTests
{
    [Theory]
    [InlineData(EnvironmentType.Exp, "https://storage.googleapis.com/ms-apps-config-exp/containers/")]
    [InlineData(EnvironmentType.Test, "https://storage.googleapis.com/ms-apps-config-test/containers/")]
    [InlineData(EnvironmentType.Production, "https://cfg.config-host.example/containers/")]
    [InlineData((EnvironmentType)99, "https://cfg.config-host.example/containers/")]
    public void GetTagManagerUrl_GivesTheHostOfTheEnvironment(EnvironmentType environment, string url)
    {
        Assert.Equal(url, Provider(environment, new Dictionary<string, string>()).GetTagManagerUrl());
    }

    [Theory]
    [InlineData(null, 1440)]
    [InlineData("5", 5)]
    [InlineData("soon", 1440)]
    public void GetSyncTagManagerInMinutes_TakesOnlyAnIntegerOverride(string minutes, int expected)
    {
        var values = new Dictionary<string, string>();
        // With null the key is left out entirely, which tests the missing-key path rather than an
        // empty value.
        if (minutes != null)
        {
            values["SyncTagManagerInMinutes"] = minutes;
        }

        Assert.Equal(expected, Provider(EnvironmentType.Production, values).GetSyncTagManagerInMinutes());
    }

    /// <summary>
    /// Each provider gets its own in-memory configuration, so values set in one case never leak
    /// into another.
    /// </summary>
    private static TagManagerAppConfigurationProvider Provider(EnvironmentType environment, Dictionary<string, string> values) =>
        new TagManagerAppConfigurationProvider(new EnvironmentContext(environment), new TestConfiguration(values));
}
