using System.CodeDom.Compiler;
using TrackPixel;

namespace TrackPixel.Tests;

public class UpdateTests
{
    /// <summary>A small managed installer that writes a marker file, served by the stand-in under the given version.</summary>
    static string Publish(string version, string marker)
    {
        Directory.CreateDirectory(TemporaryData.Updates);
        // Old installers are removed so a check sees only the version published here.
        foreach (var old in Directory.GetFiles(TemporaryData.Updates)) File.Delete(old);
        string installer = Path.Combine(TemporaryData.Updates, "TrackPixel-Setup-" + version + ".exe");
        using var compiler = new Microsoft.CSharp.CSharpCodeProvider();
        // AppendAllText adds one line per run, so the marker file counts how often the installer
        // ran.
        var result = compiler.CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = installer },
            "class Setup { static void Main() { System.IO.File.AppendAllText(@\"" + marker + "\", \"installed\\n\"); } }");
        Assert.Empty(result.Errors);
        return installer;
    }

    [Fact]
    public async Task ANewerReleaseIsDownloadedAndInstalledOnceAfterExit()
    {
        using var data = new TemporaryData();
        string marker = Path.Combine(data.Root, "installed.txt");
        Publish("2.1.0", marker);
        var check = await SoftwareUpdates.Check();
        Assert.Equal("2.1.0", check.Release!.Version);
        var pending = await SoftwareUpdates.Download(check.Release);
        Assert.Equal(check.Release.Size, new FileInfo(pending.Path).Length);
        SoftwareUpdates.InstallAfterExit();
        // A second call must not start the installer again; the marker must end up holding one
        // line.
        SoftwareUpdates.InstallAfterExit();
        // Waits up to 100 × 100 ms = 10 s for the first run, then 500 ms more so a second run
        // would show.
        for (int i = 0; i < 100 && !File.Exists(marker); i++) await Task.Delay(100);
        await Task.Delay(500);
        Assert.Equal(new[] { "installed" }, File.ReadAllLines(marker));
    }

    [Fact]
    public async Task TheSameVersionIsNotOfferedAndAWrongHashIsRefused()
    {
        using var data = new TemporaryData();
        Publish("2.0.0", Path.Combine(data.Root, "never.txt"));
        var same = await SoftwareUpdates.Check();
        Assert.Null(same.Release);
        Assert.Equal("TrackPixel est à jour (version 2.0.0).", same.Message);
        Publish("2.2.0", Path.Combine(data.Root, "never.txt"));
        var release = (await SoftwareUpdates.Check()).Release!;
        await Assert.ThrowsAsync<InvalidDataException>(() => SoftwareUpdates.Download(release with { Sha256 = new string('0', 64) }));
        // A refused download must leave no file behind in MisesAJour.
        Assert.Empty(Directory.GetFiles(Path.Combine(data.Root, "MisesAJour")));
        SoftwareUpdates.InstallAfterExit();
        Assert.False(File.Exists(Path.Combine(data.Root, "never.txt")));
    }
}
