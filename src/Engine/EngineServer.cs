/*
 * Runs incoming requests one at a time through a semaphore and sends exactly one result message
 * for each request through Program.Send, whether it succeeds, fails or is canceled. The engine is
 * initialized lazily on the first request, then DispatchAsync routes the command name to the
 * driver engine, the repository, the system tools or the settings. Progress messages carry the
 * request id, and status messages carry a candidate key. The commands share the candidate table,
 * the settings object and the current cancellation source. An "install" request can only use keys
 * handed out by the latest "find" in the same process.
 */
using System.Text.Json;
using PiloteHub.Models;
using PiloteHub.Services;

namespace PiloteHub.Engine;

/// <summary>Interprète les requêtes stdin et produit les réponses stdout.</summary>
internal sealed class EngineServer
{
    private readonly DriverEngine _engine;
    /// <summary>
    /// Non-null only while a command runs, from its assignment in HandleAsync until the finally
    /// block, so Cancel does nothing between commands.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only after Initialize returns without throwing, so a failed initialization is reported
    /// as an error and retried on the next request.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Field initializers run before the constructor body, so the engine is built from these loaded
    /// settings.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();

    /// <summary>Une seule commande à la fois : le moteur possède un état partagé, et deux commandes concurrentes le corromprait.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Le lecteur stdin annule pendant qu'HandleAsync assigne/libère : sans garde, on peut annuler un CTS libéré.
    private readonly object _ctsLock = new();

    /// <summary>Candidats des dernières recherches, gardés côté Engine pour l'installation (les objets ne transitent pas).</summary>
    private readonly Dictionary<int, DriverCandidate> _candidates = new();

    public EngineServer() => _engine = new DriverEngine(_settings);

    /// <summary>
    /// Reaches only the running command; requests still waiting on the gate create their own source
    /// after they acquire it and are not affected.
    /// </summary>
    public void Cancel()
    {
        lock (_ctsLock)
        {
            try { _cts?.Cancel(); }
            catch (ObjectDisposedException) { } // la commande vient de se terminer : rien à annuler
        }
    }

    /// <summary>Point d'entrée d'une requête. Toujours une réponse, succès ou échec.</summary>
    public async Task HandleAsync(Request req)
    {
        // The wait takes no token, so a queued request cannot be canceled before it starts.
        await _gate.WaitAsync();
        // A fresh source per request keeps an earlier cancellation from carrying over to the next
        // command.
        var cts = new CancellationTokenSource();
        lock (_ctsLock) _cts = cts;
        // Every progress text is tagged with the request id so the interface can match it to the
        // pending request.
        var progress = new DirectProgress(t => Program.Send(new { type = "progress", id = req.Id, text = t }));
        try
        {
            // Initialization sits inside the try so that its exceptions become an error result
            // rather than leaving HandleAsync without a reply.
            if (!_initialized)
            {
                // Entrée bloquante : on la sort du thread appelant avant de s'y installer.
                await Task.Run(_engine.Initialize);
                _initialized = true;
            }

            var data = await DispatchAsync(req, progress, cts.Token);
            Program.Send(new { type = "result", id = req.Id, ok = true, data });
        }
        catch (OperationCanceledException)
        {
            // The canceled flag lets the interface tell a user cancellation apart from a real
            // failure.
            Log.Warn("Opération annulée.");
            Program.Send(new { type = "result", id = req.Id, ok = false, canceled = true, error = "Opération annulée." });
        }
        catch (Exception ex)
        {
            Log.Error($"{req.Cmd} : {ex.Message}");
            Program.Send(new { type = "result", id = req.Id, ok = false, error = ex.Message });
        }
        finally
        {
            // Clearing the field under the lock before Dispose means Cancel either sees the source
            // while it is still alive or sees null. Releasing the gate last starts the next
            // command only after this cleanup.
            lock (_ctsLock) _cts = null;
            cts.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// The returned object becomes the data field of the result; an unknown command throws and so
    /// becomes an error result.
    /// </summary>
    private async Task<object?> DispatchAsync(Request r, IProgress<string> p, CancellationToken ct)
    {
        switch (r.Cmd)
        {
            case "init":
                // Première ouverture : le dossier interne est vide mais des pilotes existent déjà dans
                // la Driver Store ou dans un Driver Repository réseau déclarés dans les réglages. On les indexe
                // automatiquement pour pouvoir proposer un vrai remplacement dès le premier clic.
                if (_engine.Repository.DriverCount == 0 && _settings.EffectiveFolders().Any(HasInf))
                    await _engine.Repository.RebuildAsync(_settings.EffectiveFolders(), p, ct);
                Log.Info($"Moteur prêt — Windows build {InfParser.CurrentBuild}, architecture {InfParser.CurrentArch}.");
                return new
                {
                    admin = SystemTools.IsAdministrator(),
                    build = InfParser.CurrentBuild,
                    arch = InfParser.CurrentArch,
                    settings = _settings,
                    repo = RepoInfo(),
                    ids = IdsInfo(),
                };

            case "scan":
                await _engine.ScanAsync(p, ct);
                return ScanResult();

            case "find":
                ApplySettings(r);
                // Clears every device's update marker first, so no value from an earlier search
                // survives.
                foreach (var d in _engine.Devices) d.AvailableUpdate = "";
                if (_engine.Devices.Count == 0) await _engine.ScanAsync(p, ct);

                var found = await _engine.FindAllAsync(p, ct);
                // Earlier keys are dropped here, so install keys from a previous search no longer
                // resolve and are ignored.
                _candidates.Clear();
                var i = 0;
                // Selected candidates come first (true sorts after false, hence descending), then
                // non-updates before updates, then by device name. For example, a selected missing
                // driver, a selected update and an unselected one get keys 1, 2 and 3.
                foreach (var c in found.OrderByDescending(c => c.Selected).ThenBy(c => c.IsUpdate)
                                       .ThenBy(c => c.Device.DisplayName))
                {
                    // The key is a per-iteration local, so each handler reports its own key rather
                    // than the final counter value.
                    var key = ++i;
                    _candidates[key] = c;
                    c.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName != nameof(DriverCandidate.Status)) return;
                        Program.Send(new { type = "status", key, text = c.Status });
                    };
                }
                // The device count is distinct by DeviceId: five candidates spread over three
                // devices log 5 and 3.
                Log.Info($"{found.Count} pilote(s) trouvé(s) pour {found.Select(c => c.Device.DeviceId).Distinct().Count()} périphérique(s).");
                return new
                {
                    candidates = _candidates.Select(kv => Dto.Candidate(kv.Key, kv.Value)),
                    devices = _engine.Devices.Select(Dto.Device),
                };

            case "install":
            {
                ApplySettings(r);
                // Keys absent from the table are skipped; only when none remain does the command
                // fail.
                var keys = r.Ints("keys");
                var chosen = keys.Where(_candidates.ContainsKey)
                                 .Select(k => _candidates[k]).ToList();
                if (chosen.Count == 0) throw new InvalidOperationException("Aucun pilote sélectionné.");

                var report = await _engine.InstallAsync(chosen, _settings.CreateRestorePoint, p, ct);

                // Rescans after installing so that the returned scan shows the new device states.
                await _engine.ScanAsync(p, ct);
                return new { report = Dto.Report(report), scan = ScanResult() };
            }

            case "auto":
                ApplySettings(r);
                var auto = await _engine.RunAutomaticAsync(p, ct);
                return new { report = Dto.Report(auto), scan = ScanResult() };

            // Returns the whole settings object even when the request changed nothing.
            case "settings.save":
                ApplySettings(r);
                return _settings;

            case "repo.info":
                return RepoInfo();

            // Ajouter des dossiers indexe, retirer un dossier reconstruit l'index complet
            // (depuis l'emplacement interne et tous les dossiers restants).
            case "repo.add":
            {
                // Folders that do not exist and case-insensitive duplicates are skipped; the
                // settings are saved and the index is rebuilt even when nothing was added.
                foreach (var f in r.Strings("folders"))
                    if (Directory.Exists(f) && !_settings.RepositoryFolders.Contains(f,
                            StringComparer.OrdinalIgnoreCase))
                        _settings.RepositoryFolders.Add(f);
                _settings.Save();
                await _engine.Repository.RebuildAsync(_settings.EffectiveFolders(), p, ct);
                return RepoInfo();
            }

            case "repo.remove":
            {
                // Matching ignores case; if no folder is given, nothing matches, yet the index is
                // still rebuilt.
                _settings.RepositoryFolders.RemoveAll(f =>
                    f.Equals(r.Str("folder"), StringComparison.OrdinalIgnoreCase));
                _settings.Save();
                await _engine.Repository.RebuildAsync(_settings.EffectiveFolders(), p, ct);
                return RepoInfo();
            }

            // Reconstruit l'index sans procéder à une nouvelle analyse du matériel.
            case "repo.reindex":
                await _engine.Repository.RebuildAsync(_settings.EffectiveFolders(), p, ct);
                return RepoInfo();

            // Importe des pilotes téléchargés manuellement dans le dépôt local, puis reconstruit l'index.
            case "repo.import":
            {
                // Archives are imported in order; an exception from one stops the loop, so later
                // files and the rebuild are skipped.
                foreach (var f in r.Strings("files"))
                    await LocalDriverRepository.ImportArchiveAsync(f, p, ct);
                await _engine.Repository.RebuildAsync(_settings.EffectiveFolders(), p, ct);
                return RepoInfo();
            }

            // ---- Outils système & maintenance ----
            case "backup":
            {
                // The destination is a new subfolder named from the machine name and the current
                // local time to the minute, such as Pilotes-PC1-yyyyMMdd-1405.
                var folder = r.Str("folder") ?? throw new ArgumentException("Dossier manquant.");
                var dest = Path.Combine(folder, $"Pilotes-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}");
                p.Report("Export des pilotes installés…");
                var (ok, text) = await SystemTools.ExportDriversAsync(dest, ct);
                // A failed export does not throw: the request result stays ok while the nested ok
                // carries the export outcome.
                if (ok) Log.Info(text); else Log.Error(text);
                return new { ok, message = text, folder = dest };
            }

            case "restore":
            {
                var folder = r.Str("folder") ?? throw new ArgumentException("Dossier manquant.");
                // A failed restore point is only logged as a warning and the installation goes
                // ahead; this call gets no token, so cancellation cannot interrupt it.
                if (_settings.CreateRestorePoint)
                {
                    p.Report("Création d'un point de restauration…");
                    var (rpOk, rpText) = await SystemTools.CreateRestorePointAsync("TorneLin Pilotes - restauration de pilotes");
                    if (rpOk) Log.Info(rpText); else Log.Warn(rpText);
                }
                p.Report("Installation des pilotes du dossier…");
                var (ok, reboot, text) = await SystemTools.InstallFolderAsync(folder, ct);
                if (ok) Log.Info(text); else Log.Error(text);
                // Rescans even when the installation failed, so the interface shows the actual
                // state.
                await _engine.ScanAsync(p, ct);
                return new { ok, reboot, message = text, scan = ScanResult() };
            }

            case "restorepoint":
            {
                p.Report("Création du point de restauration…");
                var (ok, text) = await SystemTools.CreateRestorePointAsync("TorneLin Pilotes - point manuel");
                if (ok) Log.Info(text); else Log.Warn(text);
                return new { ok, message = text };
            }

            case "ids.download":
                await _engine.Ids.DownloadAsync(p, ct);
                await _engine.ScanAsync(p, ct);   // les noms commerciaux changent après téléchargement
                return new { ids = IdsInfo(), scan = ScanResult() };

            case "winget":
            {
                var id = r.Str("id") ?? throw new ArgumentException("Identifiant winget manquant.");
                p.Report($"Installation de {id} via winget…");
                var (ok, text) = await SystemTools.WingetInstallAsync(id, ct);
                if (ok) Log.Info(text); else Log.Error(text);
                return new { ok, message = text };
            }

            case "reboot":
                Log.Info("Redémarrage demandé.");
                // Uses a delay of 10 when the request gives none, and replies true as soon as the
                // reboot is requested.
                SystemTools.Reboot(r.Int("delay") ?? 10);
                return true;

            default:
                throw new InvalidOperationException($"Commande inconnue : {r.Cmd}");
        }
    }

    /// <summary>Applique les réglages modifiés depuis l'interface et les persiste.</summary>
    private void ApplySettings(Request r)
    {
        var changed = false;
        // Only settings present in the request as booleans are applied; absent ones keep their
        // value, and the file is saved only if at least one was applied.
        void Take(string name, Action<bool> apply) { if (r.Bool(name) is { } v) { apply(v); changed = true; } }

        Take("useWindowsUpdate", b => _settings.UseWindowsUpdate = b);
        Take("useLocalRepository", b => _settings.UseLocalRepository = b);
        Take("includeUpdates", b => _settings.IncludeUpdates = b);
        Take("createRestorePoint", b => _settings.CreateRestorePoint = b);
        Take("autoReboot", b => _settings.AutoReboot = b);

        if (changed) _settings.Save();
    }

    private object ScanResult()
    {
        // The counts cover hardware only, while the device list below still includes software
        // devices.
        var hw = _engine.Devices.Where(d => !d.IsSoftware).ToList();
        var sys = _engine.System;
        // The PC maker is null when there is no system information or no vendor matches its
        // manufacturer.
        var maker = sys is not null ? _engine.Vendors.FindPcMaker(sys.Manufacturer) : null;
        return new
        {
            system = sys,
            pcMaker = maker is not null ? Dto.Vendor(maker) : null,
            stats = new
            {
                devices = hw.Count,
                missing = hw.Count(d => d.State == DeviceState.MissingDriver),
                problems = hw.Count(d => d.State == DeviceState.Problem),
                disabled = hw.Count(d => d.State == DeviceState.Disabled),
            },
            devices = _engine.Devices.Select(Dto.Device),
            vendors = _engine.Vendors.Vendors.Select(Dto.Vendor),
        };
    }

    /// <summary>
    /// État du dépôt local, pour l'afficher : un dépôt injoignable doit être visible,
    /// pas se traduire par « aucun pilote trouvé » sans explication.
    /// </summary>
    private object RepoInfo()
    {
        // The internal folder is always listed first and the portable folder only when it exists.
        // Configured folders stay listed, marked missing if they no longer exist, so an
        // unreachable source stays visible.
        var folders = new List<object> { new { path = AppPaths.RepositoryDir, kind = "internal" } };
        if (Directory.Exists(AppPaths.PortableDriversDir))
            folders.Add(new { path = AppPaths.PortableDriversDir, kind = "portable" });
        folders.AddRange(_settings.RepositoryFolders.Select(f =>
            new { path = f, kind = Directory.Exists(f) ? "user" : "missing" }));

        return new
        {
            drivers = _engine.Repository.DriverCount,
            ids = _engine.Repository.IdCount,
            indexDate = _engine.Repository.IndexDate,
            folders,
            repositoryDir = AppPaths.RepositoryDir,
            logDir = AppPaths.LogDir,
            sevenZip = LocalDriverRepository.Find7Zip() is not null,
        };
    }

    private object IdsInfo() => new
    {
        loaded = _engine.Ids.IsLoaded,
        vendors = _engine.Ids.VendorCount,
        devices = _engine.Ids.DeviceCount,
    };

    /// <summary>
    /// The recursive search stops at the first .inf file found; any exception, such as a missing or
    /// unreadable folder, counts as no drivers.
    /// </summary>
    private static bool HasInf(string folder)
    {
        try { return Directory.EnumerateFiles(folder, "*.inf", SearchOption.AllDirectories).Any(); }
        catch { return false; }
    }
}
