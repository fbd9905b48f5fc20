/*
 * The system tool jobs, through the engine and the stand-ins of stubs/bin acting on the
 * simulated PC: restore point, restore, backup, winget and reboot.
 */
using Xunit;
using static PiloteHub.Tests.EngineProcess;

namespace PiloteHub.Tests;

public class SystemToolsTests
{
    [Fact]
    public void RestorePointIsRecorded()
    {
        using var p = new EngineProcess();
        // Ask only checks the command succeeded; ok inside data is the job's own outcome.
        Assert.True(p.Ask(1, "restorepoint").GetProperty("ok").GetBoolean());
        // HostState rereads the machine.json that the stubs wrote, so the restore point must be
        // recorded there.
        Assert.Single(p.HostState()["RestorePoints"]!.AsArray());
    }

    [Fact]
    public void RestoreInstallsAFolderAfterARestorePoint()
    {
        using var p = new EngineProcess();
        var r = p.Ask(1, "restore", $$"""{"folder":{{Json(EngineProcess.InfPackages)}}}""");
        Assert.True(r.GetProperty("ok").GetBoolean());
        var lan = Device(r.GetProperty("scan").GetProperty("devices"), @"PCI\VEN_10EC&DEV_8168");
        Assert.Equal(("Ok", "10.68.510.2024"), (lan.GetProperty("state").GetString(), lan.GetProperty("version").GetString()));
        // restore creates exactly one restore point before it installs.
        Assert.Single(p.HostState()["RestorePoints"]!.AsArray());

        var empty = Directory.CreateTempSubdirectory().FullName;
        // An empty folder fails the job (data.ok false) but not the command, so Ask does not
        // throw.
        Assert.False(p.Ask(2, "restore", $$"""{"folder":{{Json(empty)}}}""").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void BackupExportsTheDriverStore()
    {
        using var p = new EngineProcess();
        var r = p.Ask(1, "backup", $$"""{"folder":{{Json(p.Data)}}}""");
        Assert.True(r.GetProperty("ok").GetBoolean());
        var folder = r.GetProperty("folder").GetString()!;
        // The backup goes into a new subfolder named Pilotes-… inside the folder given.
        Assert.StartsWith("Pilotes-", Path.GetFileName(folder));
        // The export holds the 2 INF files of the simulated driver store copied for this engine.
        Assert.Equal(2, Directory.GetFiles(folder, "*.inf", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void WingetInstallsListedPackagesOnly()
    {
        using var p = new EngineProcess();
        Assert.True(p.Ask(1, "winget", """{"id":"Lenovo.SystemUpdate"}""").GetProperty("ok").GetBoolean());
        var unknown = p.Ask(2, "winget", """{"id":"Nope.Tool"}""");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Contains("Nope.Tool", unknown.GetProperty("message").GetString());
        // Without an id the command itself fails, while an unknown id only fails the job.
        Assert.False(p.Call(3, "winget").GetProperty("ok").GetBoolean());
        // Only Lenovo.SystemUpdate was installed, so the list holds one entry.
        Assert.Single(p.HostState()["Winget"]!["Installed"]!.AsArray());
    }

    [Fact]
    public void RebootIsRequestedNotPerformed()
    {
        using var p = new EngineProcess();
        Assert.True(p.Ask(1, "reboot", """{"delay":30}""").GetBoolean());
        Assert.Equal(30, (int)p.HostState()["Shutdown"]![0]!["Delay"]!);
    }
}
