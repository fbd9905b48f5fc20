/*
 * The ID lists: ids.download from the stand-in server of stubs/ids, and the parsing and
 * identification rules on lists written into the data folder.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace PiloteHub.Tests;

public class IdListTests
{
    /// <summary>
    /// Single throws unless exactly one device id starts with idStart; a device the lists could not
    /// name gives null.
    /// </summary>
    private static string? Identified(JsonElement scan, string idStart) =>
        EngineProcess.Device(scan.GetProperty("devices"), idStart).GetProperty("identified").GetString();

    [Fact]
    public void DownloadNamesTheDevicesAndKeepsTheListsWhenTheServerIsGone()
    {
        // Port 0 lets the OS pick a free port, and -u unbuffers Python's output so the banner line
        // can be read right away instead of sitting in a buffer.
        var server = Process.Start(new ProcessStartInfo("python3",
            ["-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", Path.Combine(EngineProcess.Stubs, "ids")])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Declared outside the try so the second engine can reuse the same data folder once the
        // server is killed.
        string data;
        try
        {
            // « Serving HTTP on 127.0.0.1 port 41234 (http://127.0.0.1:41234/) ... »
            var port = server.StandardOutput.ReadLine()!.Split(' ')[5];
            using var p = new EngineProcess(idsUrl: $"http://127.0.0.1:{port}");
            data = p.Data;
            // A fresh data folder holds no ID lists, so init reports them as not loaded.
            Assert.False(p.Ask(1, "init").GetProperty("ids").GetProperty("loaded").GetBoolean());
            var r = p.Ask(2, "ids.download");
            Assert.Equal(6, r.GetProperty("ids").GetProperty("vendors").GetInt32());
            // The reply also carries a new scan, where the USB device is now named from the
            // downloaded lists.
            var fingerprint = EngineProcess.Device(r.GetProperty("scan").GetProperty("devices"), @"USB\VID_06CB");
            Assert.Equal("Synaptics, Inc. Prometheus Fingerprint Reader", fingerprint.GetProperty("name").GetString());
        }
        finally { server.Kill(); }

        // Same data folder, but with the default IDs URL on port 9 the download fails, while the
        // lists saved earlier still load with their 6 vendors.
        using var q = new EngineProcess(data);
        Assert.True(q.Ask(1, "init").GetProperty("ids").GetProperty("loaded").GetBoolean());
        Assert.False(q.Call(2, "ids.download").GetProperty("ok").GetBoolean());
        Assert.Equal(6, q.Ask(3, "init").GetProperty("ids").GetProperty("vendors").GetInt32());
    }

    [Fact]
    public void ParsingSkipsSubsystemsAndClassSections()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        // Lines with two tabs (subsystems) and class sections ("C" in pci.ids, "HUT" in usb.ids)
        // with their children must be skipped: 10ec, 8086 and 0bda make 3 vendors, and 8168, 9a49
        // and 58f4 make 3 devices.
        File.WriteAllText(Path.Combine(data, "pci.ids"),
            "# commentaire\n10ec  Realtek\n\t8168  RTL8168\n\t\t17aa 22db  Sous-système\n8086  Intel\n\t9a49  Iris Xe\nC 02  Network\n\t00  Ethernet\n");
        File.WriteAllText(Path.Combine(data, "usb.ids"), "0bda  Realtek USB\n\t58f4  Camera\nHUT 07  Keyboard\n\t0004  Keyboard a\n");
        using var p = new EngineProcess(data);
        var ids = p.Ask(1, "init").GetProperty("ids");
        Assert.Equal((3, 3), (ids.GetProperty("vendors").GetInt32(), ids.GetProperty("devices").GetInt32()));
        var scan = p.Ask(2, "scan");
        // The identified name joins the vendor and device names: "Realtek" and "RTL8168".
        Assert.Equal("Realtek RTL8168", Identified(scan, @"PCI\VEN_10EC"));
        Assert.Equal("Realtek USB Camera", Identified(scan, @"USB\VID_0BDA"));
        // Fabricant connu, périphérique absent de la liste ; et aucun ID PCI/USB.
        Assert.Null(Identified(scan, @"PCI\VEN_8086&DEV_A0F0"));
        Assert.Null(Identified(scan, @"ACPI\"));
    }
}
