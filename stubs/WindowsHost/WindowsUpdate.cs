/*
 * Stand-in de l'agent Windows Update (COM « Microsoft.Update.Session », « Microsoft.Update.UpdateColl ») :
 * seuls les objets et membres qu'appelle WindowsUpdateSource. La recherche applique ses critères
 * (IsInstalled, Type, IsHidden) aux offres du PC simulé (WINDOWS_HOST, section WindowsUpdate) après
 * le délai de recherche en ligne qu'il donne ; l'installation applique le pilote aux périphériques
 * qui portent son ID matériel et marque l'offre installée.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WindowsHost;

namespace Microsoft.Update;

public sealed class Session
{
    public string ClientApplicationID { get; set; } = "";
    public UpdateSearcher CreateUpdateSearcher() => new();
    public UpdateDownloader CreateUpdateDownloader() => new();
    public UpdateInstaller CreateUpdateInstaller() => new();
}

public sealed class UpdateColl
{
    private readonly List<Update> _items = new();
    public int Count => _items.Count;
    public Update Item(int index) => _items[index];
    public int Add(Update update) { _items.Add(update); return _items.Count - 1; }
    internal IEnumerable<Update> All => _items;
}

public sealed class UpdateSearcher
{
    /// <summary>
    /// ServerSelection and Online are stored but never read: every search runs against the
    /// simulated offers, whereas the real agent uses them to pick the update service and whether to
    /// go online.
    /// </summary>
    public int ServerSelection { get; set; }
    public bool Online { get; set; }

    /// <summary>Critères « Nom=valeur » joints par « and », par exemple « IsInstalled=0 and Type='Driver' ».</summary>
    public SearchResult Search(string criteria)
    {
        var pc = SimulatedPc.Load();
        Thread.Sleep((int?)pc["WindowsUpdate"]?["SearchDelayMs"] ?? 0);
        var clauses = Regex.Matches(criteria, @"(\w+)\s*=\s*'?([^'\s]*)'?").Select(m => (Name: m.Groups[1].Value, Wanted: m.Groups[2].Value)).ToList();
        var result = new SearchResult();
        foreach (var offer in Update.Offers(pc))
            if (clauses.All(c => Matches(offer[c.Name], c.Wanted)))
                result.Updates.Add(new Update(offer));
        return result;
    }

    private static bool Matches(JsonNode? value, string wanted) => SimulatedPc.Value(value) switch
    {
        bool b => b == (wanted == "1"),
        var v => string.Equals(v?.ToString(), wanted, StringComparison.OrdinalIgnoreCase),
    };
}

public sealed class SearchResult
{
    public UpdateColl Updates { get; } = new();
}

public sealed class UpdateIdentity
{
    public string UpdateID { get; init; } = "";
}

public sealed class Update
{
    private readonly JsonObject _offer;
    internal Update(JsonObject offer) => _offer = offer;

    private string Text(string name) => _offer[name]?.ToString() ?? "";
    public string Title => Text("Title");
    public string DriverHardwareID => Text("DriverHardwareID");
    public string DriverProvider => Text("DriverProvider");
    public string DriverModel => Text("DriverModel");
    public DateTime DriverVerDate => DateTime.Parse(Text("DriverVerDate"), System.Globalization.CultureInfo.InvariantCulture);
    public UpdateIdentity Identity => new() { UpdateID = Text("UpdateID") };
    /// <summary>
    /// EulaAccepted starts true for every offer, whereas the real agent reports false for updates
    /// whose licence is not yet accepted.
    /// </summary>
    public bool EulaAccepted { get; private set; } = true;
    public void AcceptEula() => EulaAccepted = true;
    public bool IsDownloaded => (bool?)_offer["IsDownloaded"] ?? false;

    /// <summary>Les offres Windows Update du PC simulé.</summary>
    internal static IEnumerable<JsonObject> Offers(JsonObject pc) =>
        (pc["WindowsUpdate"]?["Updates"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    /// <summary>L'offre de cette mise à jour dans l'état du PC donné.</summary>
    internal JsonObject OfferIn(JsonObject pc) => Offers(pc).First(o => o["UpdateID"]?.ToString() == Identity.UpdateID);

    internal void MarkDownloaded(JsonObject pc)
    {
        OfferIn(pc)["IsDownloaded"] = true;
        _offer["IsDownloaded"] = true;
    }
}

public sealed class OperationResult
{
    public int ResultCode { get; init; } = 2; // orcSucceeded
    public int HResult { get; init; }
    public bool RebootRequired { get; init; }
}

public sealed class UpdateDownloader
{
    public UpdateColl Updates { get; set; } = new();
    /// <summary>
    /// Download always reports ResultCode 2 with HResult 0, and so does Install; the real
    /// operations can return failure codes.
    /// </summary>
    public OperationResult Download()
    {
        var pc = SimulatedPc.Load();
        foreach (var u in Updates.All) u.MarkDownloaded(pc);
        SimulatedPc.Save(pc);
        return new OperationResult();
    }
}

public sealed class UpdateInstaller
{
    /// <summary>
    /// ForceQuiet is kept but has no effect on Install.
    /// </summary>
    public bool ForceQuiet { get; set; }
    public UpdateColl Updates { get; set; } = new();

    public OperationResult Install()
    {
        var reboot = false;
        var pc = SimulatedPc.Load();
        foreach (var u in Updates.All)
        {
            var offer = u.OfferIn(pc);
            var signed = SimulatedPc.Instances(pc, "Win32_PnPSignedDriver");
            foreach (var device in SimulatedPc.Instances(pc, "Win32_PnPEntity").OfType<JsonObject>()
                         .Where(d => (SimulatedPc.Value(d["HardwareID"]) as string[] ?? Array.Empty<string>())
                             .Contains(u.DriverHardwareID, StringComparer.OrdinalIgnoreCase)))
            {
                var id = device["DeviceID"]!.ToString();
                var driver = signed.OfType<JsonObject>().FirstOrDefault(s => s["DeviceID"]?.ToString() == id);
                if (driver is null) signed.Add(driver = new JsonObject { ["DeviceID"] = id });
                driver["DriverVersion"] = offer["DriverVersion"]?.DeepClone();
                driver["DriverDate"] = u.DriverVerDate.ToString("yyyyMMdd") + "000000.******+000";
                driver["DriverProviderName"] = u.DriverProvider;
                if ((int?)device["ConfigManagerErrorCode"] != 22) device["ConfigManagerErrorCode"] = 0;
            }
            offer["IsInstalled"] = true;
            reboot |= (bool?)offer["RebootRequired"] ?? false;
        }
        SimulatedPc.Save(pc);
        return new OperationResult { RebootRequired = reboot };
    }
}
