/*
 * Drives the engine as its interface does: the program started, JSON lines in, replies read.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace PiloteHub.Tests;

public class StartTests
{
    private static Process Start(string data)
    {
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PiloteHub.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.Environment["PILOTEHUB_DATA"] = data;
        // Les outils Windows simulés de stubs/bin passent avant ceux du système (jamais le vrai shutdown).
        var stubsBin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
        psi.Environment["PATH"] = stubsBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(psi)!;
    }

    private static JsonElement Result(Process p, int id)
    {
        while (p.StandardOutput.ReadLine() is { } line)
        {
            var e = JsonDocument.Parse(line).RootElement;
            if (e.GetProperty("type").GetString() == "result" && e.GetProperty("id").GetInt32() == id) return e;
        }
        throw new InvalidOperationException("pas de réponse");
    }

    [Fact]
    public void HelloGarbageUnknownSettingsAndExit()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var p = Start(data);
        Assert.Contains("\"hello\"", p.StandardOutput.ReadLine());
        p.StandardInput.WriteLine("garbage {");
        p.StandardInput.WriteLine("{\"id\":2,\"cmd\":\"nope\"}");
        var r = Result(p, 2);
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Contains("nope", r.GetProperty("error").GetString());
        p.StandardInput.WriteLine("{\"id\":1,\"cmd\":\"settings.save\",\"args\":{\"includeUpdates\":true}}");
        Assert.True(Result(p, 1).GetProperty("data").GetProperty("includeUpdates").GetBoolean());
        p.StandardInput.WriteLine("{\"cmd\":\"exit\"}");
        Assert.True(p.WaitForExit(20000));
        Assert.Equal(0, p.ExitCode);

        var q = Start(data);
        q.StandardInput.WriteLine("{\"id\":3,\"cmd\":\"init\"}");
        Assert.True(Result(q, 3).GetProperty("data").GetProperty("settings").GetProperty("includeUpdates").GetBoolean());
        q.StandardInput.Close();
        Assert.True(q.WaitForExit(20000));
    }
}
