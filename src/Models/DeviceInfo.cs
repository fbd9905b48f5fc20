/*
 * One device of the inventory, as HardwareScanner reads it and DriverEngine annotates it. The
 * derived texts are what the interface shows; PrimaryHardwareId is never null.
 */
namespace PiloteHub.Models;

/// <summary>Périphérique de l'inventaire matériel.</summary>
public sealed class DeviceInfo
{
    /// <summary>
    /// Key of the device: Scan keeps only non-empty values, matches the signed driver on it, and
    /// DisplayName and PrimaryHardwareId fall back to it.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string? VendorName { get; set; }
    public string? IdentifiedName { get; set; }
    public DeviceState State { get; set; }
    public int ErrorCode { get; set; }
    public string DriverVersion { get; set; } = "";
    public DateTime? DriverDate { get; set; }
    public string DriverProvider { get; set; } = "";
    public string InfName { get; set; } = "";
    /// <summary>
    /// Starts as an empty array rather than null, so FirstOrDefault in PrimaryHardwareId works on a
    /// fresh instance.
    /// </summary>
    public string[] HardwareIds { get; set; } = Array.Empty<string>();
    public string[] CompatibleIds { get; set; } = Array.Empty<string>();
    public bool IsSoftware { get; set; }
    public string AvailableUpdate { get; set; } = "";

    /// <summary>
    /// Blank or whitespace counts as missing. For example, Name "  " with IdentifiedName null gives
    /// DeviceId.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name : !string.IsNullOrWhiteSpace(IdentifiedName) ? IdentifiedName : DeviceId;

    /// <summary>
    /// Problem and any other value fall to the last arm, so code 10 reads "En erreur (code 10)".
    /// </summary>
    public string StateText => State switch
    {
        DeviceState.Ok => "Fonctionne correctement",
        DeviceState.MissingDriver => "Pilote manquant",
        DeviceState.Disabled => "Désactivé",
        _ => $"En erreur (code {ErrorCode})",
    };

    /// <summary>
    /// With no hardware IDs and compatible IDs {"USB\Class_03"}, the result is "USB\Class_03".
    /// </summary>
    public string PrimaryHardwareId =>
        HardwareIds.FirstOrDefault() ?? CompatibleIds.FirstOrDefault() ?? DeviceId;
}
