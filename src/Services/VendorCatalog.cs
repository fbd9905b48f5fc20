/*
 * Loads a manufacturer catalogue embedded as a JSON resource and indexes its PCI and USB vendor
 * ids in two case-insensitive tables. Each device's primary hardware id is matched first for a
 * VEN_ or VID_ number, then for an ACPI prefix. Annotate resets the counters stored on the shared
 * entries, writes each device's vendor name, counts hardware devices per entry and flags the entry
 * whose OEM strings appear in the PC manufacturer.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PiloteHub.Models;

namespace PiloteHub.Services;

/// <summary>Une entree du catalogue vendors.json.</summary>
public sealed class VendorEntry
{
    [JsonPropertyName("name")]       public string Name { get; set; } = "";
    [JsonPropertyName("pci")]        public string[] Pci { get; set; } = Array.Empty<string>();
    [JsonPropertyName("usb")]        public string[] Usb { get; set; } = Array.Empty<string>();
    [JsonPropertyName("acpi")]       public string[] Acpi { get; set; } = Array.Empty<string>();
    [JsonPropertyName("oem")]        public string[] Oem { get; set; } = Array.Empty<string>();
    [JsonPropertyName("categories")] public string Categories { get; set; } = "";
    [JsonPropertyName("tool")]       public string? Tool { get; set; }
    [JsonPropertyName("url")]        public string? Url { get; set; }
    [JsonPropertyName("winget")]     public string[] Winget { get; set; } = Array.Empty<string>();

    // Remplis a l'analyse (pas dans le JSON).
    [JsonIgnore] public int DeviceCount { get; set; }
    /// <summary>
    /// Set only by Annotate, on the single entry FindPcMaker returns.
    /// </summary>
    [JsonIgnore] public bool IsPcMaker { get; set; }
    [JsonIgnore] public string WingetText => string.Join(", ", Winget);
    /// <summary>
    /// With Pci ["1234"] and Usb ["5678"] this yields "PCI:1234 USB:5678".
    /// </summary>
    [JsonIgnore] public string IdsText => string.Join(" ",
        Pci.Select(p => "PCI:" + p).Concat(Usb.Select(u => "USB:" + u)).Concat(Acpi.Select(a => "ACPI:" + a)));
}

/// <summary>Catalogue constructeurs embarque : identifie la marque d'un equipement via ses VID,
/// nomme les PC complets (OEM) et partitionne les pilotes par fabricant.</summary>
public sealed partial class VendorCatalog
{
    public List<VendorEntry> Vendors { get; }

    /// <summary>
    /// Takes the first VEN_ or VID_ followed by four hex digits, for example "1234" from
    /// "USB\VID_1234&amp;PID_0001".
    /// </summary>
    [GeneratedRegex(@"(?:VEN|VID)_([0-9A-F]{4})", RegexOptions.IgnoreCase)]
    private static partial Regex VendorRegex();
    /// <summary>
    /// Needs the id to start with ACPI\, skips an optional VEN_, and captures three or four letters
    /// greedily, so "ACPI\ABCD0001" gives "ABCD".
    /// </summary>
    [GeneratedRegex(@"^ACPI\\(?:VEN_)?([A-Z]{3,4})", RegexOptions.IgnoreCase)]
    private static partial Regex AcpiRegex();

    /// <summary>
    /// PCI and USB ids live in separate tables, so a four-digit id is first looked up in the table
    /// its VEN or VID prefix selects.
    /// </summary>
    private readonly Dictionary<string, VendorEntry> _pci = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, VendorEntry> _usb = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Charge le catalogue embarque (vendors.json, ressource de la dll).</summary>
    public VendorCatalog()
    {
        using var stream = typeof(VendorCatalog).Assembly.GetManifestResourceStream("PiloteHub.vendors.json")
            ?? throw new InvalidOperationException("Catalogue constructeurs manquant.");
        // A JSON literal null leaves an empty catalogue rather than a null list.
        Vendors = JsonSerializer.Deserialize<List<VendorEntry>>(stream) ?? [];
        foreach (var v in Vendors)
        {
            // TryAdd keeps the first entry in file order when an id repeats, and later duplicates
            // are ignored.
            foreach (var id in v.Pci) _pci.TryAdd(id, v);
            foreach (var id in v.Usb) _usb.TryAdd(id, v);
        }
    }

    /// <summary>Vendeur identifie a partir des ids materiels d'un device (null si inconnu).</summary>
    public VendorEntry? FindForDevice(DeviceInfo d)
    {
        var primary = d.PrimaryHardwareId;
        var m = VendorRegex().Match(primary);
        if (m.Success)
        {
            var id = m.Groups[1].Value;
            // The VID prefix selects the USB table, and VEN selects the PCI table.
            bool usbForm = m.Value.StartsWith("VID", StringComparison.OrdinalIgnoreCase);
            if (usbForm ? _usb.TryGetValue(id, out var found) : _pci.TryGetValue(id, out found)) return found;
            // Device USB interne a un SoC : on retombe sur le registre USB.
            if (!usbForm && _usb.TryGetValue(id, out found)) return found;
            return null;
        }
        var mA = AcpiRegex().Match(primary);
        if (mA.Success)
        {
            var prefix = mA.Groups[1].Value;
            // A catalogue code may be shorter than the captured prefix. The first entry in file
            // order whose code begins the prefix wins.
            return Vendors.FirstOrDefault(v => v.Acpi.Any(a => prefix.StartsWith(a, StringComparison.OrdinalIgnoreCase)));
        }
        return null;
    }

    /// <summary>Marque d'un modele complet reconnu dans le fabricant WMI, null si inconnu.</summary>
    public VendorEntry? FindPcMaker(string manufacturer)
    {
        if (string.IsNullOrWhiteSpace(manufacturer)) return null;
        // Substring match, so the first entry with any OEM string inside the manufacturer text
        // wins.
        return Vendors.FirstOrDefault(v => v.Oem.Any(o => manufacturer.Contains(o, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Renseigne VendorName et les compteurs par constructeur (dont l'IsPcMaker).</summary>
    public void Annotate(IEnumerable<DeviceInfo> devices, string? pcManufacturer)
    {
        // Counts accumulate on the shared entry objects, so without this reset a second call would
        // add to the first call's totals.
        foreach (var v in Vendors) { v.DeviceCount = 0; v.IsPcMaker = false; }
        foreach (var d in devices)
        {
            var v = FindForDevice(d);
            d.VendorName = v?.Name;
            // Software devices still get a vendor name but are left out of the count.
            if (v is not null && !d.IsSoftware) v.DeviceCount++;
        }
        // A null manufacturer becomes empty, which makes FindPcMaker return null.
        var maker = FindPcMaker(pcManufacturer ?? "");
        if (maker is not null) maker.IsPcMaker = true;
    }
}
