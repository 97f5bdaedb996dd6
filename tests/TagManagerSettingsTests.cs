/*
 * Round-trips a UTC check time through the shared settings file repository. The write is made
 * under a notification subscription, and exactly one notification naming the changed property is
 * expected. A separate repository instance must read back the same ticks and Kind. After an atomic
 * update made by another instance, the first repository must see the new value when it reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OfficeSuite.Settings;
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.TagManagerDownloader.Service.Settings;
using Xunit;

namespace QuareFen.TagManagerDownloader.Service.Tests;
public class TagManagerSettingsTests
{
    [Fact]
    public void Settings_AreReadBackNotifiedAndStoredAtomically()
    {
        var fileName = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        var repository = new SharedSettingsFileRepository(fileName);
        // AddTicks adds sub-second precision, so the equality check fails if the stored time loses
        // anything below a second.
        var time = new DateTime(2026, 12, 1, 8, 30, 15, DateTimeKind.Utc).AddTicks(1234567);
        var heard = new List<string>();

        // The subscription is disposed right after the write, so only notifications raised by that
        // write are collected.
        using (repository.SubscribeForNotifications<ITagManagerSettings>(heard.AddRange))
        {
            repository.Write(settings => settings.LastCheckTimeUtc = time);
        }

        var readBack = new SharedSettingsFileRepository(fileName).Read<ITagManagerSettings>().LastCheckTimeUtc;
        Assert.Equal(new[] { "LastCheckTimeUtc" }, heard);
        Assert.Equal((time, DateTimeKind.Utc), (readBack, readBack.Kind));

        new SharedSettingsFileRepository(fileName).ReadWriteAtomic(settings => settings.LastCheckTimeUtc = time.AddDays(1));

        // DataLoadingMode.Reload makes the first repository read the file again, so it picks up
        // the change written by the other instance.
        Assert.Equal(time.AddDays(1), repository.Read<ITagManagerSettings>(DataLoadingMode.Reload).LastCheckTimeUtc);
    }
}
