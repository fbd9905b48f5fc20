/*
 * Starts the engine as its interface does, on a fresh copy of the simulated PC (stubs/machine.json
 * and its driver store, named by WINDOWS_HOST) with stubs/bin first on PATH, then sends JSON lines
 * and reads the replies, each wait bounded so that a broken job fails instead of hanging.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PiloteHub.Tests;

internal sealed class EngineProcess : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

    /// <summary>Paquets INF de test pour les périphériques du PC simulé.</summary>
    public static readonly string InfPackages = Path.Combine(AppContext.BaseDirectory, "InfPackages");

    public string Data { get; }
    public string Host { get; }
    public Process Process { get; }
    /// <summary>Tous les messages reçus jusqu'ici (log, progress, status, result).</summary>
    public List<JsonElement> Messages { get; } = new();
    private readonly BlockingCollection<JsonElement> _incoming = new();

    /// <summary>Nouveau dossier de données et nouvelle copie du PC simulé, sauf s'ils sont donnés.</summary>
    public EngineProcess(string? data = null, string? host = null, string? idsUrl = null)
    {
        Data = data ?? Directory.CreateTempSubdirectory("pilotehub-data").FullName;
        if (host is null)
        {
            var dir = Directory.CreateTempSubdirectory("pilotehub-host").FullName;
            File.Copy(Path.Combine(Stubs, "machine.json"), Path.Combine(dir, "machine.json"));
            foreach (var f in Directory.EnumerateFiles(Path.Combine(Stubs, "DriverStore"), "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(dir, Path.GetRelativePath(Stubs, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(f, to);
            }
            host = Path.Combine(dir, "machine.json");
        }
        Host = host;

        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PiloteHub.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.Environment["PILOTEHUB_DATA"] = Data;
        psi.Environment["WINDOWS_HOST"] = Host;
        // Les outils Windows simulés de stubs/bin passent avant ceux du système (jamais le vrai shutdown).
        psi.Environment["PATH"] = Path.Combine(Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["PILOTEHUB_IDS_URL"] = idsUrl ?? "http://127.0.0.1:9";
        Process = Process.Start(psi)!;
        Process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) _incoming.CompleteAdding();
            else _incoming.Add(JsonDocument.Parse(e.Data).RootElement.Clone());
        };
        Process.BeginOutputReadLine();
    }

    public void Send(string line) => Process.StandardInput.WriteLine(line);

    /// <summary>Message suivant, dans la limite de 120 s.</summary>
    public JsonElement Next()
    {
        if (!_incoming.TryTake(out var e, TimeSpan.FromSeconds(120)))
            throw new TimeoutException("pas de réponse du moteur");
        Messages.Add(e);
        return e;
    }

    /// <summary>Le résultat de la requête id (les messages intermédiaires restent dans Messages).</summary>
    public JsonElement Result(int id)
    {
        while (true)
        {
            var e = Next();
            if (e.GetProperty("type").GetString() == "result" && e.GetProperty("id").GetInt32() == id) return e;
        }
    }

    /// <summary>Envoie une commande et renvoie le champ data de son résultat, qui doit être ok.</summary>
    public JsonElement Ask(int id, string cmd, string args = "{}")
    {
        var r = Call(id, cmd, args);
        if (!r.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(r.ToString());
        return r.GetProperty("data");
    }

    public JsonElement Call(int id, string cmd, string args = "{}")
    {
        Send($$"""{"id":{{id}},"cmd":"{{cmd}}","args":{{args}}}""");
        return Result(id);
    }

    /// <summary>Moteur dont les réglages déclarent les dossiers donnés (Windows Update coupé par défaut).</summary>
    public static EngineProcess WithRepository(bool useWindowsUpdate = false, params string[] folders)
    {
        var data = Directory.CreateTempSubdirectory("pilotehub-data").FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"), JsonSerializer.Serialize(new
        {
            RepositoryFolders = folders.Length > 0 ? folders : new[] { InfPackages },
            UseWindowsUpdate = useWindowsUpdate,
        }));
        return new EngineProcess(data);
    }

    /// <summary>Texte JSON d'une chaîne, pour composer les arguments.</summary>
    public static string Json(string text) => JsonSerializer.Serialize(text);

    /// <summary>Le périphérique de la liste dont l'ID commence ainsi.</summary>
    public static JsonElement Device(JsonElement devices, string idStart) =>
        devices.EnumerateArray().Single(d => d.GetProperty("id").GetString()!.StartsWith(idStart));

    /// <summary>L'état actuel du PC simulé.</summary>
    public JsonNode HostState() => JsonNode.Parse(File.ReadAllText(Host))!;

    public void Dispose()
    {
        try { Process.StandardInput.Close(); } catch { }
        if (!Process.WaitForExit(20000)) Process.Kill(true);
    }
}
