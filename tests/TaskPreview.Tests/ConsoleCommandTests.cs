using Xunit;

namespace TaskPreview.Tests;

/// <summary>Jobs 1 to 3: the console commands that print and exit before any UI.</summary>
public class ConsoleCommandTests
{
    [Fact]
    public void HelpInEachFormPrintsTheUsage()
    {
        using var desktop = new Desktop(display: false);
        foreach (var form in new[] { "--help", "-h", "/?" })
            Assert.StartsWith("TaskPreview - pin a live", desktop.Run(form));
    }

    [Fact]
    public void UnknownOptionIsNamedBeforeTheUsage()
    {
        using var desktop = new Desktop(display: false);
        var output = desktop.Run("--bogus");
        Assert.StartsWith("unknown option '--bogus'", output);
        Assert.Contains("usage: TaskPreview.exe [options]", output);
    }

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        using var desktop = new Desktop(display: false);
        var output = desktop.Run("--selftest");
        Assert.DoesNotContain("FAIL", output);
        Assert.EndsWith("all checks passed\n", output.Replace("\r", ""));
    }
}
