/*
 * Drives the driver workflow. Initialize loads the repository index and the ID tables that later
 * scans and searches use. ScanAsync replaces the device list, identifies and annotates each
 * device, and reads the system summary only once. FindAllAsync gathers candidates from the local
 * store and Windows Update, then preselects one per device with SelectBest. InstallAsync runs one
 * install per InstallKey, local sources first, and tallies an InstallReport. RunAutomaticAsync
 * chains scan, local pass, rescan, Windows Update pass and rescan, then logs the devices still
 * missing a driver.
 */
using PiloteHub.Models;

namespace PiloteHub.Services;

/// <summary>
/// Moteur central : inventaire → recherche dans le dépôt local et Windows Update → installation.
/// Toutes les opérations produisent un rapport lisible pour l'utilisateur.
/// </summary>
public sealed class DriverEngine
{
    public AppSettings Settings { get; }
    /// <summary>
    /// Set by the first scan and reused after that, because ScanAsync queries the summary only
    /// while this is null.
    /// </summary>
    public SystemSummary? System { get; private set; }
    /// <summary>
    /// Each scan replaces the whole list; TargetDevices and the final missing-driver report read
    /// from it.
    /// </summary>
    public List<DeviceInfo> Devices { get; private set; } = new();

    public LocalDriverRepository Repository { get; } = new();
    public WindowsUpdateSource WindowsUpdate { get; } = new();
    public VendorCatalog Vendors { get; } = new();
    public IdDatabase Ids { get; } = new();

    public DriverEngine(AppSettings settings) => Settings = settings;

    public void Initialize()
    {
        AppPaths.Ensure();
        Repository.LoadIndex();
        Ids.Load();
    }

    // ---------------------------------------------------------------- Scan

    /// <summary>Inventaire du matériel + informations système.</summary>
    public async Task ScanAsync(IProgress<string> progress, CancellationToken ct)
    {
        progress?.Report("Analyse du matériel…");
        // The hardware scan and the summary run together on a worker thread. The token only stops
        // the task from starting; it does not interrupt a scan already running.
        var (inventory, summary) = await Task.Run(() => (HardwareScanner.Scan(), System ?? HardwareScanner.GetSystemSummary()), ct);
        System = summary;

        foreach (var d in inventory)
        {
            // The identified name fills Name only when the scanner left it blank, so a name from
            // the scanner always wins.
            d.IdentifiedName = Ids.Identify(d);
            if (string.IsNullOrWhiteSpace(d.Name) && d.IdentifiedName != null)
                d.Name = d.IdentifiedName;
        }
        Vendors.Annotate(inventory, summary.Manufacturer);
        Devices = inventory;

        // Software entries are left out of the logged counts.
        var hardware = inventory.Where(d => !d.IsSoftware).ToList();
        Log.Info($"Analyse terminée : {hardware.Count} périphériques matériels, {hardware.Count(d => d.State == DeviceState.MissingDriver)} sans pilote, " +
                 $"{hardware.Count(d => d.State == DeviceState.Problem)} en erreur.");
    }

    /// <summary>Périphériques pouvant faire l'objet d'une recherche (identifiés, hors logiciels et désactivés).</summary>
    public List<DeviceInfo> TargetDevices() =>
        Devices.Where(d => !d.IsSoftware
                           && d.State != DeviceState.Disabled
                           && (d.HardwareIds.Length > 0 || d.CompatibleIds.Length > 0)).ToList();

    // ------------------------------------------------------------ Recherche

    /// <summary>Pilotes trouvés dans le dépôt local pour les périphériques ciblés.</summary>
    public List<DriverCandidate> FindLocal(bool includeUpdates)
    {
        var found = new List<DriverCandidate>();
        // An empty store returns at once without looping over the devices.
        if (Repository.DriverCount == 0) return found;
        foreach (var device in TargetDevices())
            found.AddRange(Repository.FindCandidates(device, includeUpdates));
        Log.Info($"Dépôt local : {found.Count} pilote(s) applicable(s).");
        return found;
    }

    public async Task<List<DriverCandidate>> FindWindowsUpdateAsync(bool includeUpdates, IProgress<string>? progress, CancellationToken ct)
    {
        // Cancellation passes up to the caller. Any other failure becomes a warning and an empty
        // list, so the local results still count.
        try
        {
            return await WindowsUpdate.SearchAsync(TargetDevices(), includeUpdates, progress, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Warn("Windows Update indisponible (" + ex.Message + "). Vérifiez la connexion Internet et le service « Windows Update ».");
            return new List<DriverCandidate>();
        }
    }

    /// <summary>
    /// Recherche complète telle que paramétrée. Pré-coche un candidat par périphérique.
    /// </summary>
    public async Task<List<DriverCandidate>> FindAllAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var all = new List<DriverCandidate>();

        if (Settings.UseLocalRepository)
        {
            progress?.Report("Recherche dans le dépôt local…");
            all.AddRange(FindLocal(Settings.IncludeUpdates));
        }
        if (Settings.UseWindowsUpdate)
        {
            all.AddRange(await FindWindowsUpdateAsync(Settings.IncludeUpdates, progress, ct));
        }

        // Pré-sélection : le meilleur candidat de chaque périphérique.
        foreach (var best in SelectBest(all))
            best.Selected = true;

        // Info-bulle « mise à jour disponible » sur chaque périphérique ayant un candidat.
        foreach (var grp in all.GroupBy(c => c.Device))
        {
            var best = grp.FirstOrDefault(c => c.Selected) ?? grp.First();
            // Trim removes the trailing space when DateText is empty, so "Local : 1.2 " becomes
            // "Local : 1.2".
            grp.Key.AvailableUpdate = $"{best.SourceText} : {best.Version} {best.DateText}".Trim();
        }
        return all;
    }

    /// <summary>Meilleur candidat par périphérique (correspondance exacte ▸ plus récent ▸ version la plus haute).</summary>
    public static List<DriverCandidate> SelectBest(IEnumerable<DriverCandidate> all) =>
        all.GroupBy(c => c.Device.DeviceId)
           .Select(g => g.OrderBy(c => c.MatchRank)
                         .ThenByDescending(c => c.Date ?? DateTime.MinValue)
                         .ThenByDescending(c => c.Version, VersionUtil.Comparer)
                         // À priorité égale, l'installateur du constructeur l'emporte sur Windows Update.
                         .ThenBy(c => c.Source != DriverSource.Local ? 1 : 0)
                         .First())
           .ToList();

    // ----------------------------------------------------------- Installation

    /// <summary>Installe la sélection. Crée d'abord un point de restauration.</summary>
    public async Task<InstallReport> InstallAsync(IReadOnlyList<DriverCandidate> selection, bool restorePoint,
                                                  IProgress<string>? progress, CancellationToken ct)
    {
        var report = new InstallReport();
        // An empty selection returns a zeroed report and creates no restore point.
        if (selection.Count == 0) return report;

        if (restorePoint)
        {
            progress?.Report("Création d'un point de restauration…");
            var (ok, msg) = await SystemTools.CreateRestorePointAsync("PiloteHub - avant installation de pilotes");
            // A failed restore point is only logged as a warning; the installation still goes
            // ahead.
            if (ok) Log.Info(msg); else Log.Warn(msg);
        }

        // Un seul pilote par périphérique, les installateurs constructeur d'abord (plus fiables).
        var groups = selection
            .GroupBy(c => c.InstallKey)
            .OrderBy(g => g.First().Source == DriverSource.Local ? 0 : 1)
            .ToList();

        int i = 0;
        foreach (var group in groups)
        {
            // Cancellation is checked only between groups; an install already started is only
            // interrupted if the called install method honours ct.
            ct.ThrowIfCancellationRequested();
            i++;
            var c = group.First();
            // With 5 groups, the second one is labelled "[2/5] " followed by the device's display
            // name.
            string label = $"[{i}/{groups.Count}] {c.Device.DisplayName}";
            progress?.Report(label + " — installation de " + c.Title + "…");
            foreach (var g in group) g.Status = "Installation…";

            bool ok;
            bool reboot = false;
            bool staged = false;
            string message;
            try
            {
                if (c.Source == DriverSource.Local)
                {
                    // Local candidates must carry InfPath and MatchedId.
                    var (r, m) = await SystemTools.InstallInfAsync(c.InfPath!, c.MatchedId!, true, ct);
                    ok = r == SystemTools.InfResult.Installed || r == SystemTools.InfResult.InstalledReboot;
                    reboot = r == SystemTools.InfResult.InstalledReboot;
                    // StagedOnly means the package reached the store without being applied to the
                    // device. It is counted as NotApplied rather than as a failure.
                    staged = r == SystemTools.InfResult.StagedOnly;
                    message = m;
                }
                else
                {
                    (ok, reboot, message) = await WindowsUpdate.InstallAsync(c, ct);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any non-cancellation exception counts as a failure carrying its message; reboot
                // and staged stay false.
                ok = false;
                message = ex.Message;
            }

            // Each group adds to exactly one of the three counters.
            if (ok) report.Succeeded++;
            else if (staged) report.NotApplied++;
            else report.Failed++;
            report.RebootRequired |= reboot;

            foreach (var g in group)
                g.Status = (ok ? "✔ " : staged ? "• " : "✖ ") + message;

            string line = $"{label} | {c.SourceText} | {c.Title} {c.Version} → {message}";
            if (ok || staged) Log.Info(line); else Log.Error(line);
        }

        Log.Info("Installation terminée : " + report);
        return report;
    }

    /// <summary>
    /// Mode automatique : enchaîne local → Windows Update → contrôle final, point de restauration inclus.
    /// </summary>
    public async Task<InstallReport> RunAutomaticAsync(IProgress<string> progress, CancellationToken ct)
    {
        var total = new InstallReport();
        await ScanAsync(progress, ct);

        // When restore points are disabled this starts true, so !restorePointDone passes false to
        // every InstallAsync call.
        bool restorePointDone = !Settings.CreateRestorePoint;

        // The local pass is skipped entirely when the repository index holds no drivers.
        if (Settings.UseLocalRepository && Repository.DriverCount > 0)
        {
            Log.Info("=== Passe 1 : dépôt local ===");
            var chosen = SelectBest(FindLocal(Settings.IncludeUpdates));
            if (chosen.Count > 0)
            {
                Merge(total, await InstallAsync(chosen, !restorePointDone, progress, ct));
                // This is set after the local pass so the Windows Update pass does not create a
                // second restore point. That pass creates one only if the local pass installed
                // nothing.
                restorePointDone = true;
                // The rescan refreshes device states, so the Windows Update search and the final
                // report see what the local pass changed.
                await ScanAsync(progress, ct);
            }
            else Log.Info("Aucun pilote du dépôt local n'est nécessaire.");
        }

        if (Settings.UseWindowsUpdate)
        {
            Log.Info("=== Passe 2 : Windows Update ===");
            // Windows Update candidates are ranked on their own, without being compared with local
            // ones.
            var chosen = SelectBest(await FindWindowsUpdateAsync(Settings.IncludeUpdates, progress, ct));
            if (chosen.Count > 0)
            {
                Merge(total, await InstallAsync(chosen, !restorePointDone, progress, ct));
                await ScanAsync(progress, ct);
            }
            else Log.Info("Windows Update ne propose aucun pilote supplémentaire.");
        }

        // Rapport des matériels toujours sans pilote, avec piste du site constructeur.
        var remaining = TargetDevices().Where(d => d.State == DeviceState.MissingDriver).ToList();
        if (remaining.Count > 0)
        {
            Log.Warn($"{remaining.Count} périphérique(s) toujours sans pilote :");
            foreach (var d in remaining)
            {
                var entry = Vendors.FindForDevice(d);
                Log.Warn($"   - {d.DisplayName} [{d.PrimaryHardwareId}]"
                         + (entry != null ? " → voir " + entry.Name + " : " + (entry.Tool ?? entry.Url) : ""));
            }
        }
        Log.Info("Bilan automatique : " + total);
        return total;
    }

    private static void Merge(InstallReport into, InstallReport r)
    {
        into.Succeeded += r.Succeeded;
        into.Failed += r.Failed;
        into.NotApplied += r.NotApplied;
        // The OR keeps a reboot request from any pass in the total.
        into.RebootRequired |= r.RebootRequired;
    }
}
