using System.IO;
using Xunit;

namespace TaskPreview.Tests;

/// <summary>Settings load and save, in a temporary config folder, never the real one.</summary>
public class AppSettingsTests
{
    private static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "tp-config-" + Guid.NewGuid().ToString("N"));

    static AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    [Fact]
    public void MissingOrBrokenFileGivesTheDefaults()
    {
        Assert.StartsWith(ConfigHome, AppSettings.StorePath);
        File.Delete(AppSettings.StorePath);
        Assert.Equal(0.35, AppSettings.Load().InitialScale);

        Directory.CreateDirectory(AppSettings.StoreDirectory);
        File.WriteAllText(AppSettings.StorePath, "{ not json");
        var loaded = AppSettings.Load();
        Assert.True(loaded.AlwaysOnTop);
        Assert.Equal(255, loaded.Opacity);
        Assert.Equal(AppSettings.StorePath, loaded.Path);
    }

    [Fact]
    public void SavedValuesLoadBack()
    {
        Assert.StartsWith(ConfigHome, AppSettings.StorePath);
        var settings = AppSettings.Load();
        settings.Opacity = 128;
        settings.AlwaysOnTop = false;
        settings.InitialScale = 0.5;
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal(128, loaded.Opacity);
        Assert.False(loaded.AlwaysOnTop);
        Assert.Equal(0.5, loaded.InitialScale);
    }
}
