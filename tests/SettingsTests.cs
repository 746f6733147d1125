/*
 * Runs SettingsStore against paths inside a fresh temporary folder named by a GUID, so no earlier
 * settings file can be found.
 */
using System;
using System.IO;
using Xunit;

namespace AlnoTec.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void AFirstRunLoadsEmptyAccountsWithTheDownloadsFolder()
    {
        var settings = SettingsStore.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.dat"));
        Assert.False(settings.IsNewsConfigured);
        Assert.False(string.IsNullOrEmpty(settings.DownloadFolder));
    }

    [Fact]
    public void AHomePageThatCannotBeReopenedIsNotSaved()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.dat");
        // Save must throw before writing anything, since the path is checked afterwards and no
        // file may exist there.
        var settings = new AppSettings { GeekStartUrl = "https://nzbgeek.info/logout.php" };
        Assert.Throws<InvalidDataException>(() => SettingsStore.Save(path, settings));
        Assert.False(File.Exists(path));
    }
}
