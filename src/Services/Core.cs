/*
 * Paths, settings, log and version comparison shared by the engine. AppPaths reads the data
 * folder from PILOTEHUB_DATA; AppSettings is a JSON file there; Log writes to the Message event
 * and to a daily file.
 */
using System.Text.Json;

namespace PiloteHub.Services;

/// <summary>Emplacements de données du moteur.</summary>
public static class AppPaths
{
    public static string DataDir { get; } = Environment.GetEnvironmentVariable("PILOTEHUB_DATA") is { Length: > 0 } d
        ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PiloteHub");
    public static string RepositoryDir => Path.Combine(DataDir, "Repository");
    public static string PortableDriversDir => Path.Combine(AppContext.BaseDirectory, "Drivers");
    public static string LogDir => Path.Combine(DataDir, "Logs");

    public static void Ensure()
    {
        Directory.CreateDirectory(RepositoryDir);
        Directory.CreateDirectory(LogDir);
    }
}

/// <summary>Réglages persistés dans settings.json.</summary>
public sealed class AppSettings
{
    public bool UseWindowsUpdate { get; set; } = true;
    public bool UseLocalRepository { get; set; } = true;
    public bool CreateRestorePoint { get; set; } = true;
    public bool IncludeUpdates { get; set; }
    public bool AutoReboot { get; set; }
    public List<string> RepositoryFolders { get; set; } = new();

    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new AppSettings(); } // absent ou illisible : valeurs par défaut
    }

    public void Save()
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Dépôt interne, dossier portable s'il existe, puis les dossiers configurés existants.</summary>
    public List<string> EffectiveFolders()
    {
        var list = new List<string> { AppPaths.RepositoryDir };
        if (Directory.Exists(AppPaths.PortableDriversDir)) list.Add(AppPaths.PortableDriversDir);
        list.AddRange(RepositoryFolders.Where(Directory.Exists));
        return list;
    }
}

/// <summary>Journal : évènement Message et fichier quotidien.</summary>
public static class Log
{
    public static event Action<string>? Message;
    private static readonly object Lock = new();

    public static void Info(string text) => Write("INFO", text);
    public static void Warn(string text) => Write("AVERT", text);
    public static void Error(string text) => Write("ERREUR", text);

    private static void Write(string level, string text)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {text}";
        lock (Lock)
        {
            try { File.AppendAllText(Path.Combine(AppPaths.LogDir, $"PiloteHub-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine); }
            catch { } // journal indisponible : le message part quand même
        }
        Message?.Invoke(line);
    }
}

/// <summary>Comparaison de versions pointées, partie par partie.</summary>
public static class VersionUtil
{
    public static IComparer<string?> Comparer { get; } = Comparer<string?>.Create(Compare);

    private static int Compare(string? a, string? b)
    {
        var pa = (a ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
        var pb = (b ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            var c = long.TryParse(pa[i], out var x) && long.TryParse(pb[i], out var y)
                ? x.CompareTo(y) : string.Compare(pa[i], pb[i], StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
        }
        return pa.Length.CompareTo(pb.Length);
    }
}
