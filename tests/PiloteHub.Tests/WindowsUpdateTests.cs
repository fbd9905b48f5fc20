/*
 * Windows Update through the engine and the stand-in agent of stubs/WindowsHost: search beside the
 * local repository, install of an update key, the automatic mode with both passes, and cancel.
 */
using System.Text.Json;
using Xunit;

namespace PiloteHub.Tests;

/// <summary>
/// Each test starts its own engine process, disposes it through using, sends "init" with id 0 first
/// and gives later requests increasing ids.
/// </summary>
public class WindowsUpdateTests
{
    /// <summary>
    /// Reads the "candidates" array of a find result into a list so several lookups can run over
    /// the same result.
    /// </summary>
    private static List<JsonElement> Candidates(JsonElement found) => found.GetProperty("candidates").EnumerateArray().ToList();

    /// <summary>
    /// Single throws unless exactly one candidate has a deviceId starting with the prefix and the
    /// given source, so a duplicate or a missing offer fails the test.
    /// </summary>
    private static JsonElement For(List<JsonElement> candidates, string deviceIdStart, string source) =>
        candidates.Single(c => c.GetProperty("deviceId").GetString()!.StartsWith(deviceIdStart) && c.GetProperty("source").GetString() == source);

    [Fact]
    public void FindOffersWindowsUpdateBesideLocalAndPreselectsTheBest()
    {
        using var p = EngineProcess.WithRepository(useWindowsUpdate: true);
        p.Ask(0, "init");
        var found = Candidates(p.Ask(1, "find"));
        // Caméra : l'offre Windows Update (ID matériel) l'emporte sur le paquet local (ID compatible).
        Assert.True(For(found, @"USB\VID_0BDA", "WindowsUpdate").GetProperty("selected").GetBoolean());
        Assert.False(For(found, @"USB\VID_0BDA", "Local").GetProperty("selected").GetBoolean());
        Assert.True(For(found, @"USB\VID_06CB", "WindowsUpdate").GetProperty("selected").GetBoolean());
        // L'offre masquée (Ethernet) et l'offre installée (audio) sont écartées.
        Assert.Equal(4, found.Count);

        // The second find passes includeUpdates; its ids must then include one more PCI device,
        // matched by prefix, and one id carrying the "WU:" prefix, matched exactly.
        var withUpdates = Candidates(p.Ask(2, "find", """{"includeUpdates":true}""")).Select(c => c.GetProperty("deviceId").GetString()).ToList();
        Assert.Contains(withUpdates, id => id!.StartsWith(@"PCI\VEN_8086&DEV_9A49"));
        Assert.Contains(@"WU:PCI\VEN_10DE&DEV_1C82", withUpdates);
    }

    [Fact]
    public void InstallOfAWindowsUpdateKeyFixesTheDevice()
    {
        using var p = new EngineProcess();
        p.Ask(0, "init");
        // A plain engine, built without WithRepository, still offers a Windows Update candidate
        // for this reader; its numeric key is what install takes.
        var key = For(Candidates(p.Ask(1, "find")), @"USB\VID_06CB", "WindowsUpdate").GetProperty("key").GetInt32();
        // The $$ raw string keeps single braces as literal JSON and interpolates only {{key}}.
        var done = p.Ask(2, "install", $$"""{"keys":[{{key}}]}""");
        Assert.True(done.GetProperty("report").GetProperty("rebootRequired").GetBoolean());
        // Beyond the result, the status message sent for this key must start with the check mark.
        Assert.Contains(p.Messages, m => m.GetProperty("type").GetString() == "status" && m.GetProperty("key").GetInt32() == key
                                         && m.GetProperty("text").GetString()!.StartsWith("✔"));
        // The result carries a fresh scan, so the reader's state and version are checked there
        // after the install.
        var reader = EngineProcess.Device(done.GetProperty("scan").GetProperty("devices"), @"USB\VID_06CB");
        Assert.Equal(("Ok", "6.0.28.1110"), (reader.GetProperty("state").GetString(), reader.GetProperty("version").GetString()));
    }

    [Fact]
    public void AutoRunsTheLocalThenTheWindowsUpdatePass()
    {
        using var p = EngineProcess.WithRepository(useWindowsUpdate: true);
        p.Ask(0, "init");
        var auto = p.Ask(1, "auto");
        var report = auto.GetProperty("report");
        // Three installs succeed across both passes, and the closing scan must count no missing
        // device.
        Assert.Equal(3, report.GetProperty("succeeded").GetInt32());
        Assert.EndsWith("redémarrage requis", report.GetProperty("text").GetString());
        Assert.Equal(0, auto.GetProperty("scan").GetProperty("stats").GetProperty("missing").GetInt32());
    }

    [Fact]
    public void CancelEndsTheRunningCommandAndTheNextOneRuns()
    {
        using var p = new EngineProcess();
        p.Ask(0, "init");
        p.Send("""{"id":1,"cmd":"find"}""");
        // Reads messages until find reports its "Interrogation" progress step, so the cancel
        // arrives while find is still running.
        while (!(p.Next() is var m && m.GetProperty("type").GetString() == "progress"
                 && m.GetProperty("text").GetString()!.StartsWith("Interrogation"))) { }
        p.Send("""{"id":2,"cmd":"cancel"}""");
        Assert.True(p.Result(1).GetProperty("canceled").GetBoolean());
        // A further call with id 3 must succeed, which shows the engine accepts commands after a
        // cancel.
        Assert.True(p.Call(3, "repo.info").GetProperty("ok").GetBoolean());
    }
}
