/*
 * The public PCI and USB ID lists (pci.ids, usb.ids) kept in the data folder: vendor lines, then
 * device lines indented by one tab; deeper lines and the class sections are skipped. Identify
 * names a device from VEN_xxxx&DEV_yyyy (PCI) or VID_xxxx&PID_yyyy (USB). DownloadAsync fetches
 * both lists over HTTP, from PILOTEHUB_IDS_URL when it is set, and replaces a file only once it
 * arrived whole.
 */
using System.Text.RegularExpressions;
using PiloteHub.Models;

namespace PiloteHub.Services;

/// <summary>Listes d'ID PCI/USB : noms commerciaux des périphériques.</summary>
public sealed partial class IdDatabase
{
    private static readonly HttpClient Http = new();

    /// <summary>Fichier local → adresse publique.</summary>
    private static readonly (string file, string url)[] Lists =
    {
        ("pci.ids", "https://pci-ids.ucw.cz/v2.2/pci.ids"),
        ("usb.ids", "http://www.linux-usb.org/usb.ids"),
    };

    /// <summary>« pci:8086 » → fabricant, « pci:8086:9a49 » → périphérique (idem usb).</summary>
    private Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);

    public bool IsLoaded => VendorCount > 0;
    public int VendorCount { get; private set; }
    public int DeviceCount { get; private set; }

    [GeneratedRegex(@"(?:VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4}))|(?:VID_([0-9A-F]{4})&PID_([0-9A-F]{4}))", RegexOptions.IgnoreCase)]
    private static partial Regex IdRegex();
    [GeneratedRegex(@"^(\t?)([0-9a-f]{4})\s+(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex LineRegex();

    /// <summary>Charge les listes présentes dans le dossier de données.</summary>
    public void Load()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int vendors = 0, devices = 0;
        foreach (var (file, _) in Lists)
        {
            var path = Path.Combine(AppPaths.DataDir, file);
            if (!File.Exists(path)) continue;
            var bus = file[..3];
            string? vendor = null;
            foreach (var line in File.ReadLines(path))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var m = LineRegex().Match(line);
                if (!m.Success)
                {
                    // Ligne de premier niveau qui n'est pas un fabricant (« C 02 … ») : la suite est ignorée jusqu'au prochain fabricant.
                    if (line[0] != '\t') vendor = null;
                    continue;
                }
                if (m.Groups[1].Length == 0)
                {
                    vendor = m.Groups[2].Value;
                    names[$"{bus}:{vendor}"] = m.Groups[3].Value.Trim();
                    vendors++;
                }
                else if (vendor != null)
                {
                    names[$"{bus}:{vendor}:{m.Groups[2].Value}"] = m.Groups[3].Value.Trim();
                    devices++;
                }
            }
        }
        (_names, VendorCount, DeviceCount) = (names, vendors, devices);
    }

    /// <summary>« Fabricant Périphérique » d'après les IDs matériels ; null si inconnu ou rien de chargé.</summary>
    public string? Identify(DeviceInfo device)
    {
        foreach (var id in device.HardwareIds)
        {
            var m = IdRegex().Match(id);
            if (!m.Success) continue;
            var (bus, ven, dev) = m.Groups[1].Success
                ? ("pci", m.Groups[1].Value, m.Groups[2].Value)
                : ("usb", m.Groups[3].Value, m.Groups[4].Value);
            if (_names.TryGetValue($"{bus}:{ven}", out var vendor) && _names.TryGetValue($"{bus}:{ven}:{dev}", out var name))
                return $"{vendor} {name}";
        }
        return null;
    }

    /// <summary>Télécharge les deux listes ; un fichier n'est remplacé qu'une fois tout reçu, puis tout est rechargé.</summary>
    public async Task DownloadAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var baseUrl = Environment.GetEnvironmentVariable("PILOTEHUB_IDS_URL") is { Length: > 0 } b ? b.TrimEnd('/') : null;
        var parts = new List<(string part, string path)>();
        try
        {
            foreach (var (file, url) in Lists)
            {
                progress?.Report($"Téléchargement de {file}…");
                var path = Path.Combine(AppPaths.DataDir, file);
                var part = path + ".part";
                parts.Add((part, path));
                using var response = await Http.GetAsync(baseUrl is null ? url : $"{baseUrl}/{file}", ct);
                response.EnsureSuccessStatusCode();
                await using var output = File.Create(part);
                await response.Content.CopyToAsync(output, ct);
            }
            foreach (var (part, path) in parts) File.Move(part, path, true);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"Téléchargement des listes d'ID impossible : {ex.Message}", ex);
        }
        finally
        {
            foreach (var (part, _) in parts) File.Delete(part);
        }
        Load();
        Log.Info($"Listes d'ID chargées : {VendorCount} fabricant(s), {DeviceCount} périphérique(s).");
    }
}
