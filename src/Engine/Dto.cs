/*
 * Turns engine models into anonymous objects whose lowercase property names become the JSON sent
 * by Program.Send. Enums are sent by member name through ToString, and nullable dates become
 * "yyyy-MM-dd" text or null. Each method maps one model independently and adds no state.
 */
using PiloteHub.Models;
using PiloteHub.Services;

namespace PiloteHub.Engine;

/// <summary>
/// Vues JSON des objets moteur (état et énumérations sous leur nom, dates "yyyy-MM-dd").
/// </summary>
internal static class Dto
{
    public static object Device(DeviceInfo d) => new
    {
        id = d.DeviceId,
        name = d.DisplayName,
        category = d.Category,
        className = d.ClassName,
        manufacturer = d.Manufacturer,
        vendor = d.VendorName,
        identified = d.IdentifiedName,
        state = d.State.ToString(),
        stateText = d.StateText,
        errorCode = d.ErrorCode,
        version = d.DriverVersion,
        date = d.DriverDate?.ToString("yyyy-MM-dd"),
        provider = d.DriverProvider,
        inf = d.InfName,
        hardwareIds = d.HardwareIds,
        compatibleIds = d.CompatibleIds,
        software = d.IsSoftware,
        available = d.AvailableUpdate,
    };

    /// <summary>
    /// The key comes from the caller, not from the candidate, and the device fields are flattened
    /// out of c.Device.
    /// </summary>
    public static object Candidate(int key, DriverCandidate c) => new
    {
        key,
        deviceId = c.Device.DeviceId,
        device = c.Device.DisplayName,
        category = c.Device.Category,
        source = c.Source.ToString(),
        sourceText = c.SourceText,
        reason = c.ReasonText,
        isUpdate = c.IsUpdate,
        title = c.Title,
        version = c.Version,
        date = c.Date?.ToString("yyyy-MM-dd"),
        provider = c.Provider,
        matchedId = c.MatchedId,
        match = c.MatchText,
        installed = c.InstalledText,
        selected = c.Selected,
        status = c.Status,
        inf = c.InfPath,
    };

    public static object Vendor(VendorEntry v) => new
    {
        name = v.Name,
        categories = v.Categories,
        tool = v.Tool,
        winget = v.Winget,
        url = v.Url,
        ids = v.IdsText,
        count = v.DeviceCount,
        pcMaker = v.IsPcMaker,
    };

    public static object Report(InstallReport r) => new
    {
        succeeded = r.Succeeded,
        failed = r.Failed,
        notApplied = r.NotApplied,
        rebootRequired = r.RebootRequired,
        text = r.ToString(),
    };
}
