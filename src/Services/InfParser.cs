/*
 * Reads an INF file: [Version] (Provider, Class, DriverVer), [Manufacturer] and its model
 * sections, keeping only the sections that apply to this Windows: architecture CurrentArch or
 * none, minimum build at most CurrentBuild. %tokens% come from [Strings]. CurrentBuild and
 * CurrentArch are read through WMI, so the simulated PC fixes them off Windows.
 */
using System.Globalization;

namespace PiloteHub.Services;

/// <summary>Un modèle d'un INF : sa description et les IDs qu'il prend en charge.</summary>
public sealed record InfModel(string Description, string[] Ids);

/// <summary>Un paquet INF et ses modèles applicables à ce Windows.</summary>
public sealed record InfPackage(string Inf, string Provider, string Class, string Version, DateTime? Date, List<InfModel> Models);

public static class InfParser
{
    private static readonly Lazy<int> Build = new(() =>
        int.Parse(HardwareScanner.Query("SELECT BuildNumber FROM Win32_OperatingSystem")[0]("BuildNumber")!.ToString()!));
    private static readonly Lazy<string> Arch = new(() =>
        Convert.ToInt32(HardwareScanner.Query("SELECT Architecture FROM Win32_Processor")[0]("Architecture")) switch
        {
            0 => "x86",
            12 => "arm64",
            _ => "amd64",
        });

    /// <summary>Build de Windows (WMI), pour les sections NTamd64.10.0...build des INF.</summary>
    public static int CurrentBuild => Build.Value;
    /// <summary>Architecture du processeur sous le nom des INF : x86, amd64, arm64.</summary>
    public static string CurrentArch => Arch.Value;

    /// <summary>Lit un INF ; InvalidDataException quand il n'a pas de section [Version].</summary>
    public static InfPackage Parse(string path)
    {
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        List<string>? current = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = StripComment(raw).Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var name = line[1..^1].Trim();
                if (!sections.TryGetValue(name, out current)) sections[name] = current = new();
            }
            else if (line.Length > 0) current?.Add(line);
        }
        if (!sections.TryGetValue("Version", out var versionLines))
            throw new InvalidDataException("section [Version] absente");

        var strings = Pairs(sections.GetValueOrDefault("Strings"))
            .ToDictionary(p => p.key, p => p.values.FirstOrDefault() ?? "", StringComparer.OrdinalIgnoreCase);
        string Sub(string s) => s.Split('%') is { Length: > 2 } parts
            ? string.Concat(parts.Select((part, i) => i % 2 == 0 || i == parts.Length - 1 ? part
                : part.Length == 0 ? "%" : strings.GetValueOrDefault(part, "%" + part + "%")))
            : s;

        var version = Pairs(versionLines).GroupBy(p => p.key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().values, StringComparer.OrdinalIgnoreCase);
        var driverVer = version.GetValueOrDefault("DriverVer") ?? Array.Empty<string>();
        DateTime? date = driverVer.Length > 0 && DateTime.TryParseExact(driverVer[0], "M/d/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

        var models = new List<InfModel>();
        foreach (var (key, values) in Pairs(sections.GetValueOrDefault("Manufacturer")))
        {
            // « %Fabricant% = Section, NTamd64, ... » ou seulement « Section ».
            var baseName = values.Length > 0 ? values[0] : key;
            var decorations = values.Length > 1 ? values[1..] : new[] { "" };
            foreach (var deco in decorations.Where(Applies))
            foreach (var (desc, ids) in Pairs(sections.GetValueOrDefault(deco.Length > 0 ? baseName + "." + deco : baseName)))
                if (ids.Length > 1)
                    models.Add(new InfModel(Sub(desc), ids[1..].Where(i => i.Length > 0).ToArray()));
        }

        return new InfPackage(path, Sub(version.GetValueOrDefault("Provider")?.FirstOrDefault() ?? ""),
            version.GetValueOrDefault("Class")?.FirstOrDefault() ?? "",
            driverVer.Length > 1 ? driverVer[1] : "", date, models);
    }

    /// <summary>
    /// Décoration « NT[arch][.major.minor.type.suite.build] » : vide ou sans architecture, elle vaut
    /// pour toutes ; sinon l'architecture doit être CurrentArch et le build minimal atteint.
    /// </summary>
    private static bool Applies(string decoration)
    {
        if (decoration.Length == 0) return true;
        var parts = decoration.Split('.');
        if (!parts[0].StartsWith("NT", StringComparison.OrdinalIgnoreCase)) return false;
        var arch = parts[0][2..];
        if (arch.Length > 0 && !arch.Equals(CurrentArch, StringComparison.OrdinalIgnoreCase)) return false;
        return parts.Length < 6 || !int.TryParse(parts[5], out var build) || build <= CurrentBuild;
    }

    /// <summary>Lignes « clé = v1, v2 » d'une section, guillemets ôtés ; une ligne sans « = » est une clé seule.</summary>
    private static IEnumerable<(string key, string[] values)> Pairs(List<string>? lines)
    {
        foreach (var line in lines ?? new List<string>())
        {
            var eq = line.IndexOf('=');
            var key = (eq < 0 ? line : line[..eq]).Trim().Trim('"');
            var values = eq < 0 ? Array.Empty<string>()
                : line[(eq + 1)..].Split(',').Select(v => v.Trim().Trim('"')).ToArray();
            yield return (key, values);
        }
    }

    /// <summary>Ôte le commentaire « ; … » qui n'est pas entre guillemets.</summary>
    private static string StripComment(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ';' && !quoted) return line[..i];
        }
        return line;
    }
}
