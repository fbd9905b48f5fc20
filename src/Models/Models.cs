/*
 * Holds the target machine's system summary and the counters of a grouped driver install.
 * DriverEngine fills these counters for each install group and adds them up across the automatic
 * passes.
 */
namespace PiloteHub.Models;

/// <summary>Informations système de l'ordinateur cible.</summary>
public sealed record SystemSummary(string Manufacturer, string Model, string OsName, string OsVersion,
                                   string Architecture, string Cpu, string Motherboard, string Bios,
                                   string Gpu, string Ram);

/// <summary>Résultat d'une installation groupée.</summary>
public sealed class InstallReport
{
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int NotApplied { get; set; }
    public bool RebootRequired { get; set; }
    /// <summary>
    /// Counts print in the order succeeded, not applied, failed; the reboot notice is added only
    /// when at least one group or merged pass asked for a reboot.
    /// </summary>
    public override string ToString() => $"{Succeeded} installé(s), {NotApplied} non appliqué(s), {Failed} échec(s)"
                                         + (RebootRequired ? " — redémarrage requis" : "");
}
