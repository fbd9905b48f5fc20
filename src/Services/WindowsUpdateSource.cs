/*
 * Searches the online Windows Update catalogue for drivers not yet installed, links each one to
 * the PC's devices by hardware or compatible ID, and later downloads and silently installs a
 * chosen one. SearchAsync and InstallAsync both run their blocking COM calls on a thread-pool task
 * and share the single session that Session() creates lazily and keeps in _session. Each search
 * result carries the live COM update object in WuUpdate, so InstallAsync works on that same object
 * without searching again.
 */
using System.Text.RegularExpressions;
using PiloteHub.Models;

namespace PiloteHub.Services;

/// <summary>
/// Interroge le catalogue Windows Update (API COM native "Microsoft.Update.Session")
/// pour y trouver des pilotes correspondant aux IDs matériel du PC. Aucun .cab tiers,
/// aucun service HTTP : c'est le fournisseur officiel de Microsoft. Utilisé purement en
/// managé (Type.GetTypeFromProgID + late binding).
/// </summary>
public sealed partial class WindowsUpdateSource
{
    /// <summary>
    /// Stays null until the first Session() call, then is reused by every search and install.
    /// </summary>
    private dynamic? _session;
    /// <summary>
    /// Passed as ServerSelection so the searcher queries the public Windows Update service rather
    /// than any other configured server.
    /// </summary>
    private const int SsWindowsUpdate = 2;

    /// <summary>
    /// Throws InvalidOperationException when the Windows Update agent ProgID is not registered; if
    /// setting ClientApplicationID fails, the session is still returned.
    /// </summary>
    private dynamic Session()
    {
        if (_session != null)
        {
            return _session;
        }

        var t = ProgIdType("Microsoft.Update.Session") ?? throw new InvalidOperationException("Agent Windows Update introuvable sur ce système.");
        _session = Activator.CreateInstance(t)!;
        try { _session.ClientApplicationID = "PiloteHub"; } catch { }
        return _session;
    }

    /// <summary>
    /// La classe COM du ProgID ; hors Windows, la classe de même nom de la bibliothèque stand-in
    /// WindowsHost quand elle est là.
    /// </summary>
    private static Type? ProgIdType(string progId) =>
        Type.GetTypeFromProgID(progId) ?? Type.GetType(progId + ", WindowsHost");

    /// <summary>
    /// Devices whose State is Ok yield update candidates only when includeUpdates is true; other
    /// devices always yield candidates. Cancellation is checked only before the task starts and
    /// after the online Search returns.
    /// </summary>
    public async Task<List<DriverCandidate>> SearchAsync(IReadOnlyList<DeviceInfo> devices, bool includeUpdates, IProgress<string>? progress, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            progress?.Report("Interrogation du catalogue Windows Update (peut prendre quelques minutes)…");

            Log.Info("Recherche de pilotes sur Windows Update…");
            var sess = Session();
            dynamic searcher = sess.CreateUpdateSearcher();
            searcher.ServerSelection = SsWindowsUpdate;
            searcher.Online = true;
            // Pilotes non installés = "mise à jour" de pilote. Les pilotes déjà installés n'apparaissent pas ici.
            dynamic result = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
            ct.ThrowIfCancellationRequested();

            // Index des IDs matériel (rang 0..n) et compatibles (rang 100+) des appareils du PC,
            // pour rattacher chaque pilote Windows Update aux appareils qu'il cible.
            var map = new Dictionary<string, List<(DeviceInfo d, int rank)>>(StringComparer.OrdinalIgnoreCase);
            // Lower rank means a more specific match, e.g. HardwareIds [A, B] and CompatibleIds
            // [C] give A→0, B→1, C→100.
            foreach (var d in devices)
            {
                for (var i = 0; i < d.HardwareIds.Length; i++) Add(map, d.HardwareIds[i], d, i);
                for (var i = 0; i < d.CompatibleIds.Length; i++) Add(map, d.CompatibleIds[i], d, 100 + i);
            }

            var candidates = new List<DriverCandidate>();
            var count = (int)result.Updates.Count;
            Log.Info($"Windows Update propose {count} pilote(s).");

            for (var i = 0; i < count; i++)
            {
                dynamic upd = result.Updates.Item(i);
                var title = Str(() => upd.Title);
                // The lookup is already case-insensitive; uppercasing normalises the ID stored in
                // MatchedId and in any virtual device.
                var hwid = Str(() => upd.DriverHardwareID).ToUpperInvariant();
                var provider = Str(() => upd.DriverProvider);
                var model = Str(() => upd.DriverModel); // = FriendlyName du pilote, ex. "NVIDIA RTX 2080 SUPER"
                var wuId = Str(() => upd.Identity.UpdateID);
                DateTime? date = null;
                // If the date cannot be read it stays null, which turns off the
                // older-than-installed filter below.
                try { date = ((DateTime)upd.DriverVerDate).Date; } catch { }

                // A title ending in "31.0.15.3623" or "(1.2.3)" gives that version; a title
                // without 2 to 4 trailing numeric parts gives "".
                var m = TrailingVersion().Match(title);
                var version = m.Success ? m.Groups[1].Value : "";

                // Aucun appareil du PC ne porte cet ID : on crée un appareil virtuel pour ne pas
                // perdre le pilote proposé par Windows Update.
                var list = map.TryGetValue(hwid, out var l) ? l : new List<(DeviceInfo d, int rank)>();
                if (list.Count == 0)
                {
                    list = new List<(DeviceInfo, int)>
                    {
                        (new DeviceInfo { DeviceId = "WU:" + hwid, Name = model, HardwareIds = new[] { hwid }, Category = "Autre" }, 0)
                    };
                }

                // A device can be listed several times under one ID; grouping by DeviceId keeps
                // one entry per device with its lowest rank.
                foreach (var (dev, rank) in list
                             .GroupBy(x => x.d.DeviceId)
                             .Select(g => g.OrderBy(x => x.rank).First()))
                {
                    var isUpdate = dev.State == DeviceState.Ok;
                    if (!isUpdate || includeUpdates)
                    {
                        // An update dated strictly earlier than the installed driver is skipped;
                        // equal dates are kept.
                        if (isUpdate && date.HasValue && dev.DriverDate.HasValue && date.Value < dev.DriverDate.Value) continue;
                        candidates.Add(new DriverCandidate
                        {
                            Device = dev,
                            Source = DriverSource.WindowsUpdate,
                            Title = title,
                            Version = version,
                            Date = date,
                            Provider = provider,
                            MatchedId = hwid,
                            MatchRank = rank,
                            IsUpdate = isUpdate,
                            WuUpdate = upd,
                            WuUpdateId = wuId
                        });
                    }
                }
            }
            return candidates;
        }, ct);
    }

    /// <summary>
    /// Appends without checking for duplicates; the grouping in SearchAsync collapses them.
    /// </summary>
    private static void Add(Dictionary<string, List<(DeviceInfo d, int rank)>> map, string id, DeviceInfo d, int rank)
    {
        if (!map.TryGetValue(id, out var l)) map[id] = l = new();
        l.Add((d, rank));
    }

    /// <summary>
    /// A failing COM property read and a null value both become "".
    /// </summary>
    private static string Str(Func<object?> f)
    {
        try { return f()?.ToString() ?? ""; } catch { return ""; }
    }

    [GeneratedRegex("(\\d+(?:\\.\\d+){1,3})\\)?\\s*$")]
    private static partial Regex TrailingVersion();

    /// <summary>
    /// COM errors become a failed result with their HRESULT; other exceptions, such as cancellation
    /// or a missing WuUpdate, propagate to the caller.
    /// </summary>
    public Task<(bool ok, bool reboot, string message)> InstallAsync(DriverCandidate c, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                var sess = Session();
                dynamic upd = c.WuUpdate ?? throw new InvalidOperationException("Mise à jour Windows Update invalide.");

                // Accepter le contrat de licence du fournisseur (OEM) pour ne pas bloquer l'installation en mode silencieux.
                try { if (!upd.EulaAccepted) upd.AcceptEula(); } catch { }

                // Télécharger si nécessaire, via une collection dédiée (UpdateDownloader)
                dynamic toDl = Activator.CreateInstance(ProgIdType("Microsoft.Update.UpdateColl")!)!;
                // The same one-item collection feeds both the downloader and the installer.
                toDl.Add(upd);
                if (!(bool)upd.IsDownloaded)
                {
                    dynamic dl = sess.CreateUpdateDownloader();
                    dl.Updates = toDl;
                    var dlRes = dl.Download();
                    int dlCode = dlRes.ResultCode;
                    // 2 and 3 are the succeeded and succeeded-with-errors result codes; any other
                    // code stops here without installing and reports no reboot.
                    if (dlCode is not 2 and not 3)
                    {
                        return (false, false, $"Téléchargement échoué (code {dlCode}, HRESULT 0x{((int)dlRes.HResult):X8})");
                    }
                }

                // The last cancellation point; once Install starts it runs to completion.
                ct.ThrowIfCancellationRequested();

                dynamic installer = sess.CreateUpdateInstaller();
                try { installer.ForceQuiet = true; } catch { } // pas d'UI modale pouvant bloquer l'UI principale
                installer.Updates = toDl;
                dynamic ires = installer.Install();
                var rc = (int)ires.ResultCode;
                var reboot = false;
                // If the reboot flag cannot be read, no reboot is reported.
                try { reboot = (bool)ires.RebootRequired; } catch { }
                return rc switch
                {
                    2 /* orcSucceeded           */ => (true, reboot, "Installé"),
                    3 /* orcSucceededWithErrors */ => (true, reboot, "Installé avec avertissements"),
                    5 /* orcAborted             */ => (false, reboot, "Installation annulée"),
                    _                    => (false, reboot, $"Échec de l'installation (HRESULT 0x{((int)ires.HResult):X8})")
                };
            }
            catch (System.Runtime.InteropServices.COMException cx)
            {
                // A COM failure anywhere in download or install ends up here, always with reboot
                // false.
                return (false, false, $"Erreur Windows Update 0x{cx.HResult:X8} : {cx.Message}");
            }
        }, ct);
    }
}
