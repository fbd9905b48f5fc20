/*
 * The scan job on the simulated PC: inventory, system summary, PC maker, stats and vendors.
 */
using Xunit;

namespace PiloteHub.Tests;

public class ScanTests
{
    [Fact]
    public void ScanReadsTheSimulatedPc()
    {
        using var p = new EngineProcess();
        var init = p.Ask(1, "init");
        // The build and architecture come from the simulated PC, not from the machine running the
        // tests.
        Assert.Equal(22631, init.GetProperty("build").GetInt32());
        Assert.Equal("amd64", init.GetProperty("arch").GetString());

        var scan = p.Ask(2, "scan");
        Assert.Equal("LENOVO", scan.GetProperty("system").GetProperty("manufacturer").GetString());
        // The RAM is reported as a rounded text in gigabytes ("Go").
        Assert.Equal("16 Go", scan.GetProperty("system").GetProperty("ram").GetString());
        // The maker's name is given in mixed case, "Lenovo", while the raw manufacturer stays
        // "LENOVO".
        Assert.Equal("Lenovo", scan.GetProperty("pcMaker").GetProperty("name").GetString());
        var stats = scan.GetProperty("stats");
        // The order is devices, missing, problems, disabled: 8 in all, 3 without a driver, 1 with
        // an error and 1 disabled.
        Assert.Equal((8, 3, 1, 1), (stats.GetProperty("devices").GetInt32(), stats.GetProperty("missing").GetInt32(),
            stats.GetProperty("problems").GetInt32(), stats.GetProperty("disabled").GetInt32()));

        var devices = scan.GetProperty("devices").EnumerateArray().ToDictionary(d => d.GetProperty("id").GetString()!);
        var gpu = devices.Values.Single(d => d.GetProperty("name").GetString() == "Intel(R) Iris(R) Xe Graphics");
        Assert.Equal(("Intel", "31.0.101.4255", "2023-03-15"), (gpu.GetProperty("vendor").GetString(),
            gpu.GetProperty("version").GetString(), gpu.GetProperty("date").GetString()));
        // The touchpad is looked up by its full device ID; a device with an error code is in state
        // Problem.
        var touchpad = devices[@"ACPI\ELAN0504\5&3B7C1D2E&0"];
        Assert.Equal(("ELAN", "Problem"), (touchpad.GetProperty("vendor").GetString(), touchpad.GetProperty("state").GetString()));
        Assert.True(EngineProcess.Device(scan.GetProperty("devices"), @"SWD\").GetProperty("software").GetBoolean());
        // A device without a driver falls in the "Autre" category.
        Assert.Equal("Autre", devices.Values.First(d => d.GetProperty("state").GetString() == "MissingDriver").GetProperty("category").GetString());

        var vendors = scan.GetProperty("vendors").EnumerateArray().ToDictionary(v => v.GetProperty("name").GetString()!, v => v.GetProperty("count").GetInt32());
        // Each vendor count covers every device of that vendor in the scan.
        Assert.Equal((3, 3, 1), (vendors["Intel"], vendors["Realtek"], vendors["ELAN"]));
    }
}
