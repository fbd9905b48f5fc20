/*
 * Reads one JSON request per line from stdin and dispatches it. "cancel" goes to the server's
 * Cancel, "exit" ends the loop, and any other command is started on the server without being
 * awaited, so reading goes on while work runs. Every outgoing message goes through Send as a
 * single line under a lock, so the hello, forwarded log lines and handler replies cannot
 * interleave. Blank, malformed or command-less lines are skipped silently. When input ends or exit
 * arrives, the server is cancelled before returning 0.
 */
using System.Text.Json;
using PiloteHub.Services;
namespace PiloteHub.Engine;

/// <summary>
/// Agent d'élévation administrateur : il parle à l'interface via des lignes JSON (NDJSON) sur stdin/stdout.
///
/// Protocole (une ligne = un objet JSON) :
///   requête   → { "id": 7, "cmd": "scan", "args": { ... } }
///   annulation→ { "id": 8, "cmd": "cancel" }
///   sortie    → { "cmd": "exit" }
///   démarrage → { "type": "hello", "version": "1.0.0" }
/// </summary>
internal static class Program
{
    /// <summary>
    /// Output names become camelCase, and case-insensitive matching lets incoming "id", "cmd" and
    /// "args" bind to Id, Cmd and Args.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    static readonly object OutLock = new();
    /// <summary>
    /// Stays Stream.Null until Main opens stdout, so an earlier Send writes nowhere instead of
    /// failing.
    /// </summary>
    static Stream _stdout = Stream.Null;

    public static void Send(object message)
    {
        // Serializing happens outside the lock, so only the write is serialized between threads.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        lock (OutLock)
        {
            try
            {
                _stdout.Write(bytes);
                // The newline terminates the message as one NDJSON line, and the flush makes it
                // visible to the reader at once.
                _stdout.WriteByte((byte)'\n');
                _stdout.Flush();
            }
            catch
            {
                // stdout fermé = shell disparu : plus personne ne nous lit
            }
        }
    }

    private static async Task<int> Main()
    {
        _stdout = Console.OpenStandardOutput();
        AppPaths.Ensure();
        // Registered before the hello is sent, so log lines from any later work reach the shell.
        Log.Message += line => Send(new { type = "log", text = line });

        var server = new EngineServer();
        Send(new { type = "hello", version = "1.0.0" });

        using var reader = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            Request? req;
            try
            {
                req = JsonSerializer.Deserialize<Request>(line, Json);
            }
            catch (JsonException)
            {
                continue;
            }
            if (req == null || string.IsNullOrEmpty(req.Cmd))
                continue;

            if (req.Cmd == "cancel")
            {
                server.Cancel();
                continue;
            }
            if (req.Cmd == "exit")
                break;

            // The returned task is discarded, so a later cancel line can reach the server while
            // this request is still running.
            server.HandleAsync(req); // exécution asynchrone, l'agent lit la suite
        }

        // Also reached when stdin closes, which stops any work still running.
        server.Cancel();
        return 0;
    }
}

/// <summary>Une requête du shell. Args est un bloc JSON libre, lu champ par champ.</summary>
internal sealed record Request(int Id, string Cmd, JsonElement Args)
{
    /// <summary>
    /// Each accessor returns null, or an empty list, when Args is not an object, the key is absent
    /// or the value has another JSON kind; for example {"n":"5"} gives Int("n") null.
    /// </summary>
    public string? Str(string name) =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;

    public bool? Bool(string name) =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(name, out var p)
        && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False)
            ? p.GetBoolean()
            : null;

    /// <summary>
    /// A number that is not an int, such as 2.5 or one beyond int range, makes GetInt32 throw
    /// instead of returning null.
    /// </summary>
    public int? Int(string name) =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetInt32()
            : null;

    /// <summary>
    /// Elements of other kinds are dropped, so ["a",1,"b"] yields ["a","b"].
    /// </summary>
    public List<string> Strings(string name) =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : new List<string>();

    public List<int> Ints(string name) =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
            : new List<int>();
}

/// <summary>Progression synchrone (le callback appelle directement le client de la requête).</summary>
internal sealed class DirectProgress(Action<string> report) : IProgress<string>
{
    /// <summary>
    /// Calls the callback on the reporting thread immediately, unlike Progress&lt;T&gt;, which
    /// posts to a captured context.
    /// </summary>
    public void Report(string value) => report(value);
}
