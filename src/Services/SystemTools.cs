/*
 * Runs Windows' own tools (pnputil, PowerShell, winget, shutdown) as child processes, arguments
 * given as a list and output read. A tool that cannot start or fails gives ok false with a French
 * message, never an exception; cancellation ends the process and propagates.
 */
using System.Diagnostics;

namespace PiloteHub.Services;

/// <summary>Outils système : pnputil, point de restauration, winget, redémarrage.</summary>
public static class SystemTools
{
    /// <summary>Issue d'un pnputil /add-driver, d'après son code de sortie.</summary>
    public enum InfResult { Installed, InstalledReboot, StagedOnly, Failed }

    private const int ExitReboot = 3010;   // ERROR_SUCCESS_REBOOT_REQUIRED
    /// <summary>
    /// InstallInfAsync reports this code as StagedOnly, while InstallFolderAsync counts it as
    /// success without reboot.
    /// </summary>
    private const int ExitNoDevice = 259;  // ERROR_NO_MORE_ITEMS : ajouté au magasin, aucun périphérique ne l'a pris

    public static bool IsAdministrator() => Environment.IsPrivilegedProcess;

    public static async Task<(bool ok, string message)> CreateRestorePointAsync(string description)
    {
        // Single quotes are doubled to keep the description inside the PowerShell single-quoted
        // string: "l'essai" becomes 'l''essai'. The call cannot be cancelled.
        var (code, output) = await RunAsync("powershell", CancellationToken.None, "-NoProfile", "-Command",
            $"Checkpoint-Computer -Description '{description.Replace("'", "''")}' -RestorePointType MODIFY_SETTINGS");
        return code == 0 ? (true, $"Point de restauration « {description} » créé.")
                         : (false, Failure("Point de restauration", code, output));
    }

    /// <summary>
    /// With install false, only /add-driver is passed, so the package goes to the driver store
    /// without being applied to any device.
    /// </summary>
    public static async Task<(InfResult result, string message)> InstallInfAsync(string infPath, string hardwareId, bool install, CancellationToken ct)
    {
        var args = new List<string> { "/add-driver", infPath };
        if (install) args.Add("/install");
        var (code, output) = await RunAsync("pnputil", ct, args.ToArray());
        return code switch
        {
            0 => (InfResult.Installed, "Installé"),
            ExitReboot => (InfResult.InstalledReboot, "Installé (redémarrage requis)"),
            ExitNoDevice => (InfResult.StagedOnly, $"Ajouté au magasin de pilotes, non appliqué à {hardwareId}"),
            _ => (InfResult.Failed, Failure("pnputil", code, output)),
        };
    }

    public static async Task<(bool ok, bool reboot, string message)> InstallFolderAsync(string folder, CancellationToken ct)
    {
        // No shell runs, so "*.inf" reaches pnputil literally as one argument, together with
        // /subdirs.
        var (code, output) = await RunAsync("pnputil", ct, "/add-driver", Path.Combine(folder, "*.inf"), "/subdirs", "/install");
        return code switch
        {
            0 or ExitNoDevice => (true, false, $"Pilotes de {folder} installés."),
            ExitReboot => (true, true, $"Pilotes de {folder} installés (redémarrage requis)."),
            _ => (false, false, Failure("pnputil", code, output)),
        };
    }

    public static async Task<(bool ok, string message)> ExportDriversAsync(string dest, CancellationToken ct)
    {
        // A folder that cannot be created is reported as a failed result rather than thrown.
        try { Directory.CreateDirectory(dest); }
        catch (Exception ex) { return (false, $"Impossible de créer {dest} : {ex.Message}"); }
        var (code, output) = await RunAsync("pnputil", ct, "/export-driver", "*", dest);
        return code == 0 ? (true, $"Pilotes exportés dans {dest}.") : (false, Failure("Export des pilotes", code, output));
    }

    public static async Task<(bool ok, string message)> WingetInstallAsync(string id, CancellationToken ct)
    {
        // --exact, --silent and the two accept flags let winget run without prompting.
        var (code, output) = await RunAsync("winget", ct, "install", "--id", id, "--exact", "--silent",
            "--accept-package-agreements", "--accept-source-agreements");
        return code == 0 ? (true, $"{id} installé.") : (false, Failure($"winget ({id})", code, output));
    }

    /// <summary>Demande à Windows de redémarrer après delay secondes.</summary>
    public static void Reboot(int delay)
    {
        // Blocks the caller until shutdown returns. A failure is only logged, never thrown.
        var (code, output) = RunAsync("shutdown", CancellationToken.None, "/r", "/t", delay.ToString()).GetAwaiter().GetResult();
        if (code != 0) Log.Error(Failure("Redémarrage", code, output));
    }

    /// <summary>
    /// A null code means the tool never started, so only the message is kept. Otherwise code 5 with
    /// empty output gives "pnputil : échec (code 5)." after Trim.
    /// </summary>
    private static string Failure(string what, int? code, string output) =>
        code is null ? $"{what} : {output}" : $"{what} : échec (code {code}). {output}".Trim();

    /// <summary>Code de sortie et sortie de l'outil ; code null quand il n'a pas pu démarrer.</summary>
    internal static async Task<(int? code, string output)> RunAsync(string file, CancellationToken ct, params string[] args)
    {
        // Redirecting the streams requires UseShellExecute false.
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
        };
        // ArgumentList passes each element as its own argument, so paths with spaces stay whole.
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process p;
        // A start failure, such as a tool not found, becomes a null code instead of an exception.
        try { p = Process.Start(psi)!; }
        catch (Exception ex) { return (null, $"impossible de lancer {file} ({ex.Message})."); }
        using (p)
        {
            // Both streams are read from the start, before waiting for exit. Otherwise a full
            // output buffer could stall the child while WaitForExitAsync waits.
            var output = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var error = p.StandardError.ReadToEndAsync(CancellationToken.None);
            // On cancellation the whole process tree is killed and the cancellation is rethrown to
            // the caller.
            try { await p.WaitForExitAsync(ct); }
            catch (OperationCanceledException)
            {
                try { p.Kill(true); } catch { } // déjà terminé
                throw;
            }
            // Standard output and error are trimmed and joined by one space: "" and "Accès refusé"
            // give "Accès refusé".
            return (p.ExitCode, ((await output).Trim() + " " + (await error).Trim()).Trim());
        }
    }
}
