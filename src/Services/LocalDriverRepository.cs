/*
 * The local driver repository: an index of the INF packages found below the repository folders,
 * saved as JSON in the data folder. FindCandidates matches a device's hardware IDs (rank = their
 * position) and compatible IDs (rank 100 + position) with the applicable IDs of the index, one
 * candidate per INF at its best rank. ImportArchiveAsync extracts downloaded archives into the
 * internal repository (.zip built in, other archives through 7-Zip).
 */
using System.IO.Compression;
using System.Text.Json;
using PiloteHub.Models;

namespace PiloteHub.Services;

/// <summary>Dépôt local de pilotes : index des INF des dossiers configurés.</summary>
public sealed class LocalDriverRepository
{
    private sealed record IndexFile(DateTime Date, List<InfPackage> Packages);

    private List<InfPackage> _packages = new();
    /// <summary>ID (sans casse) → paquets et modèles qui le prennent en charge.</summary>
    private Dictionary<string, List<(InfPackage package, InfModel model)>> _byId = new(StringComparer.OrdinalIgnoreCase);

    public int DriverCount => _packages.Count;
    public int IdCount => _byId.Count;
    public DateTime? IndexDate { get; private set; }

    private static string IndexPath => Path.Combine(AppPaths.DataDir, "index.json");

    /// <summary>Index enregistré ; rien d'indexé quand il n'y en a pas ou qu'il est illisible.</summary>
    public void LoadIndex()
    {
        if (!File.Exists(IndexPath)) return;
        try
        {
            var index = JsonSerializer.Deserialize<IndexFile>(File.ReadAllText(IndexPath))!;
            Use(index.Packages, index.Date);
        }
        catch (Exception ex)
        {
            Log.Warn($"Index du dépôt local illisible, il sera reconstruit ({ex.Message}).");
        }
    }

    public async Task RebuildAsync(IEnumerable<string> folders, IProgress<string>? progress, CancellationToken ct)
    {
        var packages = await Task.Run(() =>
        {
            var list = new List<InfPackage>();
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive,
            };
            foreach (var folder in folders.Where(Directory.Exists))
            {
                progress?.Report($"Indexation de {folder}…");
                foreach (var inf in Directory.EnumerateFiles(folder, "*.inf", options))
                {
                    ct.ThrowIfCancellationRequested();
                    try { list.Add(InfParser.Parse(inf)); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                    {
                        Log.Warn($"INF illisible ignoré : {inf} ({ex.Message})");
                    }
                }
            }
            return list;
        }, ct);

        Use(packages, DateTime.Now);
        Directory.CreateDirectory(AppPaths.DataDir);
        await File.WriteAllTextAsync(IndexPath, JsonSerializer.Serialize(new IndexFile(IndexDate!.Value, _packages)), CancellationToken.None);
        Log.Info($"Dépôt local indexé : {DriverCount} pilote(s), {IdCount} ID(s).");
    }

    private void Use(List<InfPackage> packages, DateTime date)
    {
        var byId = new Dictionary<string, List<(InfPackage, InfModel)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in packages)
        foreach (var m in p.Models)
        foreach (var id in m.Ids)
        {
            if (!byId.TryGetValue(id, out var l)) byId[id] = l = new();
            l.Add((p, m));
        }
        (_packages, _byId, IndexDate) = (packages, byId, date);
    }

    /// <summary>
    /// Un candidat par INF, à son meilleur rang. Un périphérique qui fonctionne n'en reçoit qu'avec
    /// includeUpdates, et seulement pour un paquet plus récent que son pilote installé.
    /// </summary>
    public List<DriverCandidate> FindCandidates(DeviceInfo device, bool includeUpdates)
    {
        var isUpdate = device.State == DeviceState.Ok;
        if (isUpdate && !includeUpdates) return new();

        var best = new Dictionary<InfPackage, (InfModel model, string id, int rank)>(ReferenceEqualityComparer.Instance);
        void Match(string[] ids, int offset)
        {
            for (var i = 0; i < ids.Length; i++)
                foreach (var (package, model) in _byId.GetValueOrDefault(ids[i]) ?? new())
                    if (!best.TryGetValue(package, out var b) || offset + i < b.rank)
                        best[package] = (model, ids[i], offset + i);
        }
        Match(device.HardwareIds, 0);
        Match(device.CompatibleIds, 100);

        return best.Where(kv => !isUpdate || IsNewer(kv.Key, device))
            .Select(kv => new DriverCandidate
            {
                Device = device,
                Source = DriverSource.Local,
                Title = kv.Value.model.Description,
                Version = kv.Key.Version,
                Date = kv.Key.Date,
                Provider = kv.Key.Provider,
                MatchedId = kv.Value.id,
                MatchRank = kv.Value.rank,
                IsUpdate = isUpdate,
                InfPath = kv.Key.Inf,
            }).ToList();
    }

    /// <summary>Date postérieure, ou même date et version supérieure.</summary>
    private static bool IsNewer(InfPackage p, DeviceInfo d)
    {
        var (date, installed) = (p.Date ?? DateTime.MinValue, d.DriverDate ?? DateTime.MinValue);
        return date > installed || (date == installed && VersionUtil.Comparer.Compare(p.Version, d.DriverVersion) > 0);
    }

    /// <summary>Extrait une archive dans un nouveau dossier du dépôt interne, nommé d'après le fichier.</summary>
    public static async Task ImportArchiveAsync(string file, IProgress<string>? progress, CancellationToken ct)
    {
        if (!File.Exists(file)) throw new FileNotFoundException($"Archive introuvable : {file}");
        var name = Path.GetFileNameWithoutExtension(file);
        var dest = Path.Combine(AppPaths.RepositoryDir, name);
        for (var n = 2; Directory.Exists(dest); n++) dest = Path.Combine(AppPaths.RepositoryDir, $"{name} ({n})");
        progress?.Report($"Import de {Path.GetFileName(file)}…");

        if (Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            await Task.Run(() => ZipFile.ExtractToDirectory(file, dest), ct);
        else
        {
            var sevenZip = Find7Zip() ?? throw new InvalidOperationException(
                $"7-Zip est nécessaire pour importer {Path.GetFileName(file)} : installez-le puis recommencez.");
            var (code, output) = await SystemTools.RunAsync(sevenZip, ct, "x", "-y", "-o" + dest, file);
            if (code != 0) throw new InvalidOperationException($"Extraction de {Path.GetFileName(file)} impossible : {output}");
        }
        Log.Info($"{Path.GetFileName(file)} importé dans {dest}.");
    }

    /// <summary>7z.exe de Program Files ou Program Files (x86)\7-Zip, sinon du PATH ; null s'il n'y en a pas.</summary>
    public static string? Find7Zip() =>
        new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Select(p => Path.Combine(p, "7-Zip", "7z.exe"))
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Path.Combine(p, "7z.exe")))
            .FirstOrDefault(File.Exists);
}
