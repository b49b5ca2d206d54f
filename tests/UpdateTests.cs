/*
 * Drives UpdateManager against a release folder named by BD2_RELEASES, where each zip's file name
 * is its version, and then calls the updater's Main directly. The tests check four things. Only a
 * newer version counts as available, and a missing release is reported as a failure. Prepare
 * unpacks only bytes matching what Check saw, and CleanOldWork clears earlier work folders. The
 * helper copies a package into the program folder and then starts the program.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using BD2ModDesktop;

namespace BD2ModDesktop.Tests;

/// <summary>
/// Runs against the update server stand-in, which serves the folder named by BD2_RELEASES.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// Read once; if it is unset, the type initializer throws and every test in the class fails.
    /// </summary>
    static readonly string Releases = Environment.GetEnvironmentVariable("BD2_RELEASES")
        ?? throw new InvalidOperationException("BD2_RELEASES names the stand-in's releases folder");

    public UpdateTests()
    {
        // xUnit creates a new instance for each test, so every test starts with no releases.
        foreach (var file in Directory.GetFiles(Releases, "*.zip")) File.Delete(file);
    }

    static void Release(string version, string content)
    {
        // Each release holds one entry, lib/readme.txt, whose text lets tests tell packages apart.
        using var archive = ZipFile.Open(Path.Combine(Releases, version + ".zip"), ZipArchiveMode.Create);
        using var writer = new StreamWriter(archive.CreateEntry("lib/readme.txt").Open());
        writer.Write(content);
    }

    [Fact]
    public async Task CheckFindsANewerReleaseOnly()
    {
        using var updates = new UpdateManager();
        // The test expects version 1.0.0 not to count as newer, while 1.0.1 does.
        Release("1.0.0", "same");
        await updates.Check();
        Assert.False(updates.Available);
        Release("1.0.1", "newer");
        await updates.Check();
        Assert.True(updates.Available);
        Assert.Contains("1.0.1", JsonSerializer.Serialize(updates.Snapshot));
    }

    [Fact]
    public async Task CheckWithNoReleaseReportsAFailure()
    {
        using var updates = new UpdateManager();
        await updates.Check();
        Assert.False(updates.Available);
        Assert.Contains("失败", JsonSerializer.Serialize(updates.Snapshot, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    [Fact]
    public async Task PrepareUnpacksTheCheckedPackageAndRefusesOtherBytes()
    {
        using var updates = new UpdateManager();
        Release("1.0.1", "newer");
        await updates.Check();
        var ticket = await updates.Prepare();
        Assert.NotNull(ticket);
        // The ticket sits in the unpacked folder, next to lib.
        Assert.Equal("newer", File.ReadAllText(Path.Combine(Path.GetDirectoryName(ticket)!, "lib", "readme.txt")));

        // Same version, different bytes: Prepare must now return null, so a matching version alone
        // is not enough.
        File.Delete(Path.Combine(Releases, "1.0.1.zip"));
        Release("1.0.1", "changed after the check");
        Assert.Null(await updates.Prepare());
    }

    [Fact]
    public void CleanOldWorkRemovesAnEarlierWorkFolder()
    {
        // A non-empty folder, so removal has to be recursive.
        var work = Directory.CreateDirectory(Path.Combine(LicenseClient.Storage, "update-earlier")).FullName;
        File.WriteAllText(Path.Combine(work, "left.txt"), "");
        UpdateManager.CleanOldWork();
        Assert.False(Directory.Exists(work));
    }

    [Fact]
    public async Task HelperCopiesThePackageAndStartsTheProgram()
    {
        var package = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var program = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(package, "lib"));
        File.WriteAllText(Path.Combine(package, "lib", "readme.txt"), "new");
        var start = Path.Combine(program, "start.sh");
        File.WriteAllText(start, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        // The script marks its own folder with a started file and must be executable; this test
        // relies on sh, chmod and true being present.
        Process.Start("chmod", $"+x {start}")!.WaitForExit();
        // The ticket names a process that has already exited.
        using var finished = Process.Start("true")!;
        finished.WaitForExit();
        var ticket = Path.Combine(package, "ticket.json");
        File.WriteAllBytes(ticket, JsonSerializer.SerializeToUtf8Bytes(new { process = finished.Id, folder = program, program = start }));

        Assert.Equal(0, Updater.Program.Main(["--apply-update", ticket]));

        Assert.Equal("new", File.ReadAllText(Path.Combine(program, "lib", "readme.txt")));
        // ticket.json is part of the package folder but must not be copied into the program
        // folder.
        Assert.False(File.Exists(Path.Combine(program, "ticket.json")));
        // The start script runs on its own, so the test polls up to 50 times at 100 ms, five
        // seconds in all, for its marker.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(program, "started")); i++) await Task.Delay(100);
        Assert.True(File.Exists(Path.Combine(program, "started")));
    }
}
