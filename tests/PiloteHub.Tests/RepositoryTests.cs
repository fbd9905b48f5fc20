/*
 * The local repository jobs through the engine, with the INF packages of InfPackages/ made for the
 * simulated PC: the LAN controller by hardware ID, the camera only by a compatible ID, a newer
 * Wi-Fi driver, and sections for arm64 and for a later build that must not apply.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;
using static PiloteHub.Tests.EngineProcess;

namespace PiloteHub.Tests;

public class RepositoryTests
{
    [Fact]
    public void AddRemoveReindexAndMissingFolder()
    {
        // The INF files of every package are flattened into one new folder, so repo.add indexes a
        // single folder.
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in Directory.GetFiles(EngineProcess.InfPackages, "*.inf", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
        using var p = new EngineProcess();
        var info = p.Ask(1, "repo.add", $$"""{"folders":[{{Json(folder)}}]}""");
        // Les sections arm64 et « build 26100 » ne comptent pas : 3 paquets, 4 IDs.
        Assert.Equal((3, 4), (info.GetProperty("drivers").GetInt32(), info.GetProperty("ids").GetInt32()));
        // The added folder is entry 1 of the folders list and is marked user.
        Assert.Equal("user", info.GetProperty("folders")[1].GetProperty("kind").GetString());
        // Removing the only user folder brings the index back to 0 drivers.
        Assert.Equal(0, p.Ask(2, "repo.remove", $$"""{"folder":{{Json(folder)}}}""").GetProperty("drivers").GetInt32());

        p.Ask(3, "repo.add", $$"""{"folders":[{{Json(folder)}}]}""");
        // The folder is deleted on disk while still registered, so reindex keeps it listed as
        // missing and finds no drivers in it.
        Directory.Delete(folder, true);
        info = p.Ask(4, "repo.reindex");
        Assert.Equal(0, info.GetProperty("drivers").GetInt32());
        Assert.Equal("missing", info.GetProperty("folders")[1].GetProperty("kind").GetString());
    }

    [Fact]
    public void InitIndexesTheConfiguredFoldersOnFirstUse()
    {
        // WithRepository writes settings.json naming InfPackages before the engine starts; the
        // index is empty until init builds it on first use.
        using var p = EngineProcess.WithRepository();
        Assert.Equal(3, p.Ask(1, "init").GetProperty("repo").GetProperty("drivers").GetInt32());
    }

    [Fact]
    public void ImportExtractsZipAnd7zArchives()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        ZipFile.CreateFromDirectory(Path.Combine(EngineProcess.InfPackages, "lan"), Path.Combine(dir, "lan.zip"));
        // The 7z archive is made by the external 7z tool, which must be on PATH; its output is
        // read to the end before waiting, so a full pipe cannot stall it.
        var sevenZip = Process.Start(new ProcessStartInfo("7z", ["a", "-bd", Path.Combine(dir, "camera.7z"), Path.Combine(EngineProcess.InfPackages, "camera")])
            { RedirectStandardOutput = true })!;
        sevenZip.StandardOutput.ReadToEnd();
        Assert.True(sevenZip.WaitForExit(60000) && sevenZip.ExitCode == 0);

        using var p = new EngineProcess();
        var info = p.Ask(1, "repo.import", $$"""{"files":[{{Json(Path.Combine(dir, "lan.zip"))}},{{Json(Path.Combine(dir, "camera.7z"))}}]}""");
        // lan.zip and camera.7z each hold one package, hence 2 drivers.
        Assert.Equal(2, info.GetProperty("drivers").GetInt32());
        // A file that does not exist fails the whole command (ok false), not just its entry.
        Assert.False(p.Call(2, "repo.import", $$"""{"files":[{{Json(Path.Combine(dir, "absent.zip"))}}]}""").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void FindOffersOneCandidatePerDeviceAtItsBestRank()
    {
        using var p = EngineProcess.WithRepository();
        p.Ask(0, "init");
        var found = p.Ask(1, "find");
        var candidates = found.GetProperty("candidates").EnumerateArray().ToList();
        // Only the LAN controller and the camera are offered; the newer Wi-Fi driver shows up only
        // when includeUpdates is asked for, as the install test below checks.
        Assert.Equal(2, candidates.Count);
        Assert.All(candidates, c => Assert.True(c.GetProperty("selected").GetBoolean()));
        var lan = candidates.Single(c => c.GetProperty("deviceId").GetString()!.StartsWith(@"PCI\VEN_10EC"));
        // The LAN match is on the full hardware ID down to SUBSYS, the best rank.
        Assert.Equal((@"PCI\VEN_10EC&DEV_8168&SUBSYS_22DB17AA", "ID matériel exact"),
            (lan.GetProperty("matchedId").GetString(), lan.GetProperty("match").GetString()));
        var camera = candidates.Single(c => c.GetProperty("deviceId").GetString()!.StartsWith(@"USB\VID_0BDA"));
        Assert.Equal("ID compatible", camera.GetProperty("match").GetString());
        // The device list also shows what the repository has, as text starting with "Local : " and
        // the version.
        Assert.StartsWith("Local : 10.68.510.2024", Device(found.GetProperty("devices"), @"PCI\VEN_10EC").GetProperty("available").GetString());
    }

    [Fact]
    public void InstallFixesTheDevicesThenOnlyNewerPackagesAreOffered()
    {
        using var p = EngineProcess.WithRepository();
        p.Ask(0, "init");
        var keys = p.Ask(1, "find").GetProperty("candidates").EnumerateArray().Select(c => c.GetProperty("key").GetInt32());
        // The candidate keys from find are joined by commas into a JSON array.
        var done = p.Ask(2, "install", $$"""{"keys":[{{string.Join(",", keys)}}]}""");
        Assert.Equal(2, done.GetProperty("report").GetProperty("succeeded").GetInt32());
        // A status message for key 2 is sent while the install runs; the messages before the
        // result are kept in Messages.
        Assert.Contains(p.Messages, m => m.GetProperty("type").GetString() == "status" && m.GetProperty("key").GetInt32() == 2);
        var lan = Device(done.GetProperty("scan").GetProperty("devices"), @"PCI\VEN_10EC");
        Assert.Equal(("Ok", "10.68.510.2024"), (lan.GetProperty("state").GetString(), lan.GetProperty("version").GetString()));
        Assert.Equal("Ok", Device(done.GetProperty("scan").GetProperty("devices"), @"USB\VID_0BDA").GetProperty("state").GetString());

        // Même date et version supérieure : seul le Wi-Fi est proposé ; les pilotes à peine installés ne le sont plus.
        var updates = p.Ask(3, "find", """{"includeUpdates":true}""").GetProperty("candidates").EnumerateArray().ToList();
        // Assert.Single also proves that the LAN and camera drivers just installed are not offered
        // again.
        Assert.Equal("22.210.0.3", Assert.Single(updates).GetProperty("version").GetString());
    }

    [Fact]
    public void AutoInstallsTheLocalPassAndNamesTheVendorOfWhatIsLeft()
    {
        using var p = EngineProcess.WithRepository();
        p.Ask(0, "init");
        var auto = p.Ask(1, "auto");
        Assert.Equal(2, auto.GetProperty("report").GetProperty("succeeded").GetInt32());
        // The fresh PC has 3 devices without a driver (ScanTests); after the 2 installs of the
        // local pass, 1 is left.
        Assert.Equal(1, auto.GetProperty("scan").GetProperty("stats").GetProperty("missing").GetInt32());
        // For the device still missing, a log line points to its vendor's site.
        Assert.Contains(p.Messages, m => m.GetProperty("type").GetString() == "log"
                                         && m.GetProperty("text").GetString()!.Contains("voir Synaptics"));
    }
}
