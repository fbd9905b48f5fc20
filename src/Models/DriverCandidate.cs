/*
 * A driver offered for one device, from the local repository or Windows Update. Status raises
 * PropertyChanged so that EngineServer forwards each change as a status line.
 */
using System.ComponentModel;

namespace PiloteHub.Models;

/// <summary>Pilote proposé pour un périphérique.</summary>
public sealed class DriverCandidate : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public DeviceInfo Device { get; set; } = null!;
    public DriverSource Source { get; set; }
    public string Title { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime? Date { get; set; }
    public string Provider { get; set; } = "";
    public string? MatchedId { get; set; }
    /// <summary>Position de l'ID dans la liste du périphérique : matériel 0..n, compatible 100+.</summary>
    public int MatchRank { get; set; }
    public bool IsUpdate { get; set; }
    /// <summary>Objet de mise à jour de l'agent Windows Update.</summary>
    public object? WuUpdate { get; set; }
    public string WuUpdateId { get; set; } = "";
    public string? InfPath { get; set; }
    public bool Selected { get; set; }

    private string _status = "";
    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }

    public string SourceText => Source == DriverSource.Local ? "Local" : "Windows Update";
    public string DateText => Date?.ToString("dd/MM/yyyy") ?? "";
    public string ReasonText => IsUpdate ? "Mise à jour disponible"
        : Device.State == DeviceState.MissingDriver ? "Pilote manquant" : "Périphérique en erreur";
    public string MatchText => MatchRank < 100 ? "ID matériel exact" : "ID compatible";
    public string InstalledText => string.IsNullOrEmpty(Device.DriverVersion) ? "Aucun"
        : $"{Device.DriverVersion} {Device.DriverDate?.ToString("dd/MM/yyyy")}".Trim();
    /// <summary>Le paquet à installer : un même paquet n'est installé qu'une fois.</summary>
    public string InstallKey => Source == DriverSource.Local ? InfPath ?? "" : WuUpdateId;
}
