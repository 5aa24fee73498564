using AIAssistantSetup;
using AIAssistantSetup.Services;
using Xunit;

namespace AIAssistant.Tests;

public class SetupTests
{
    [Fact]
    public void Parse_reads_the_installers_command_line()
    {
        // The later "--source" value is the one kept, "--unknown" doesn't stop parsing, and a
        // final "--version" with no value after it is ignored.
        var c = InstallConfig.Parse(new[]
        {
            "--SOURCE", "pkg", "--default-dir", "dir", "--version", "2.1.0", "--result-file", "r.txt",
            "--show-license", "--silent", "--unknown", "--source", "pkg2", "--version",
        });
        Assert.Equal("pkg2", c.SourcePath);   // last one wins
        Assert.Equal("dir", c.InstallDir);
        Assert.Equal("2.1.0", c.Version);     // trailing value option keeps the earlier value
        Assert.Equal("r.txt", c.ResultFile);
        Assert.True(c.ShowLicense);
        Assert.True(c.Silent);

        // With no arguments the defaults apply: this install folder, version 1.0.0 and not silent.
        var d = InstallConfig.Parse(Array.Empty<string>());
        Assert.Equal((@"C:\Program Files\SWork", "1.0.0", false), (d.InstallDir, d.Version, d.Silent));
    }

    [Theory]
    [InlineData(17762, false)]
    [InlineData(17763, true)]
    [InlineData(22631, true)]
    public void Os_check_needs_build_17763(int build, bool ok)
    {
        // 17763 is the lowest accepted build, and one below it is refused.
        Assert.Equal(ok, OsRequirement.IsSupportedBuild(build));
    }

    /// <summary>
    /// Keeps every report in arrival order so the tests can check the sequence of percentages.
    /// </summary>
    private sealed class Recorder : IProgress<InstallProgress>
    {
        public readonly List<InstallProgress> Reports = new();
        public void Report(InstallProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task Prepares_the_folder_and_copies_files_with_progress()
    {
        // Each run gets its own temp folder, which the finally block deletes even when an
        // assertion fails.
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var src = Path.Combine(root, "src");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "A");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "B");
            // The install folder lies under a "dst" folder that doesn't exist yet, so preparing
            // has to create the parents as well.
            var cfg = new InstallConfig { SourcePath = src, InstallDir = Path.Combine(root, "dst", "app") };
            var svc = new InstallService(cfg);

            var prep = new Recorder();
            await svc.PrepareAsync(prep, CancellationToken.None);
            Assert.True(Directory.Exists(cfg.InstallDir));
            Assert.Equal(100, prep.Reports[^1].Percent);

            var copy = new Recorder();
            await svc.CopyFilesAsync(copy, CancellationToken.None);
            Assert.Equal("B", File.ReadAllText(Path.Combine(cfg.InstallDir, "sub", "b.txt")));
            // Two files give one report each: 1 of 2 is 50 and 2 of 2 is 100.
            Assert.Equal(new[] { 50, 100 }, copy.Reports.Select(p => p.Percent));
            // CurrentFile holds the path relative to the source folder, not the full path.
            Assert.Contains(copy.Reports, p => p.CurrentFile == Path.Combine("sub", "b.txt"));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task Copy_fails_when_the_source_is_missing()
    {
        // A fresh GUID name under the temp folder, which is never created.
        var cfg = new InstallConfig { SourcePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) };
        await Assert.ThrowsAsync<DirectoryNotFoundException>(
            () => new InstallService(cfg).CopyFilesAsync(new Recorder(), CancellationToken.None));
    }
}
