/*
 * Skeletons of the services that later issues write for real (the simulated PC and the scan,
 * system tools, the local repository, the ID lists). They compile and return "nothing" so that
 * init and settings.save run.
 */
using PiloteHub.Models;

namespace PiloteHub.Services;

public static class InfParser
{
    public static int CurrentBuild => Environment.OSVersion.Version.Build;
    public static string CurrentArch => "amd64";
}

public sealed class LocalDriverRepository
{
    public int DriverCount { get; private set; }
    public int IdCount { get; private set; }
    public DateTime? IndexDate { get; private set; }
    public void LoadIndex() { }
    public Task RebuildAsync(IEnumerable<string> folders, IProgress<string>? progress, CancellationToken ct) =>
        throw new NotImplementedException("Dépôt local pas encore disponible.");
    public IEnumerable<DriverCandidate> FindCandidates(DeviceInfo device, bool includeUpdates) => Array.Empty<DriverCandidate>();
    public static Task ImportArchiveAsync(string file, IProgress<string>? progress, CancellationToken ct) =>
        throw new NotImplementedException("Import pas encore disponible.");
    public static string? Find7Zip() => null;
}

public sealed class IdDatabase
{
    public bool IsLoaded => false;
    public int VendorCount => 0;
    public int DeviceCount => 0;
    public void Load() { }
    public string? Identify(DeviceInfo device) => null;
    public Task DownloadAsync(IProgress<string>? progress, CancellationToken ct) =>
        throw new NotImplementedException("Téléchargement pas encore disponible.");
}

public static class HardwareScanner
{
    public static List<DeviceInfo> Scan() => throw new NotImplementedException("Analyse pas encore disponible.");
    public static SystemSummary GetSystemSummary() => throw new NotImplementedException("Analyse pas encore disponible.");
}

public static class SystemTools
{
    public enum InfResult { Installed, InstalledReboot, StagedOnly, Failed }
    public static bool IsAdministrator() => Environment.IsPrivilegedProcess;
    public static Task<(bool ok, string message)> CreateRestorePointAsync(string description) => NotYet();
    public static Task<(InfResult result, string message)> InstallInfAsync(string infPath, string hardwareId, bool install, CancellationToken ct) =>
        Task.FromResult((InfResult.Failed, "Outil pas encore disponible."));
    public static Task<(bool ok, bool reboot, string message)> InstallFolderAsync(string folder, CancellationToken ct) =>
        Task.FromResult((false, false, "Outil pas encore disponible."));
    public static Task<(bool ok, string message)> ExportDriversAsync(string dest, CancellationToken ct) => NotYet();
    public static Task<(bool ok, string message)> WingetInstallAsync(string id, CancellationToken ct) => NotYet();
    public static void Reboot(int delay) => throw new NotImplementedException("Outil pas encore disponible.");
    private static Task<(bool, string)> NotYet() => Task.FromResult((false, "Outil pas encore disponible."));
}
