/*
 * Skeletons of the services that later issues write for real (the ID lists). They compile and return "nothing" so that
 * init and settings.save run.
 */
using PiloteHub.Models;

namespace PiloteHub.Services;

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
