/*
 * Skeletons of the services that later issues write for real (the local repository, the ID
 * lists). They compile and return "nothing" so that
 * init and settings.save run.
 */
using PiloteHub.Models;

namespace PiloteHub.Services;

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
