/*
 * Reads the hardware inventory and the system summary through WMI (System.Management). Scan joins
 * Win32_PnPEntity with Win32_PnPSignedDriver on DeviceID; the state comes from the error code.
 * Query is shared with InfParser, which reads the build and the processor architecture there.
 */
using System.Globalization;
using System.Management;
using PiloteHub.Models;

namespace PiloteHub.Services;

/// <summary>Inventaire matériel et résumé système via WMI.</summary>
public static class HardwareScanner
{
    /// <summary>Instances d'une classe WMI, chacune lue par nom de propriété.</summary>
    internal static List<Func<string, object?>> Query(string wql)
    {
        // Each instance is wrapped in a closure over o, so callers read properties by name without
        // handling WMI types. The searcher and the collection are disposed when Query returns.
        using var searcher = new ManagementObjectSearcher(wql);
        using var results = searcher.Get();
        var list = new List<Func<string, object?>>();
        foreach (ManagementBaseObject o in results)
            list.Add(name => o[name]);
        return list;
    }

    /// <summary>
    /// The driver lookup is built first. Rows whose DeviceID is not a string are dropped, and
    /// duplicate DeviceIDs keep their first row. Keys ignore case, so the TryGetValue below finds
    /// the driver whatever casing each class reports.
    /// </summary>
    public static List<DeviceInfo> Scan()
    {
        // Pilote signé de chaque périphérique, par DeviceID.
        var drivers = Query("SELECT DeviceID, DriverVersion, DriverDate, DriverProviderName, InfName FROM Win32_PnPSignedDriver")
            .Where(o => o("DeviceID") is string)
            .GroupBy(o => (string)o("DeviceID")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var devices = new List<DeviceInfo>();
        foreach (var o in Query("SELECT DeviceID, Name, PNPClass, Manufacturer, ConfigManagerErrorCode, HardwareID, CompatibleID FROM Win32_PnPEntity"))
        {
            var id = Text(o("DeviceID"));
            // Entities without a DeviceID are skipped, so every returned DeviceInfo has a
            // non-empty DeviceId.
            if (id.Length == 0) continue;
            var cls = Text(o("PNPClass"));
            // A null error code counts as 0 and so as Ok. Convert.ToInt32 accepts whatever numeric
            // type WMI boxes.
            var code = o("ConfigManagerErrorCode") is { } c ? Convert.ToInt32(c) : 0;
            // State follows the code: 0 Ok, 28 MissingDriver, 22 Disabled, and any other code,
            // such as 10, is Problem. An empty class becomes category "Autre". IDs under SWD\ or
            // ROOT\, or the two software classes, mark the device as software.
            var d = new DeviceInfo
            {
                DeviceId = id,
                Name = Text(o("Name")),
                ClassName = cls,
                Category = cls.Length > 0 ? cls : "Autre",
                Manufacturer = Text(o("Manufacturer")),
                ErrorCode = code,
                State = code switch
                {
                    0 => DeviceState.Ok,
                    28 => DeviceState.MissingDriver,
                    22 => DeviceState.Disabled,
                    _ => DeviceState.Problem,
                },
                HardwareIds = o("HardwareID") as string[] ?? Array.Empty<string>(),
                CompatibleIds = o("CompatibleID") as string[] ?? Array.Empty<string>(),
                IsSoftware = id.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase)
                             || id.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)
                             || cls is "SoftwareDevice" or "SoftwareComponent",
            };
            // Without a signed-driver row the driver fields stay empty and DriverDate null.
            if (drivers.TryGetValue(id, out var drv))
            {
                d.DriverVersion = Text(drv("DriverVersion"));
                // Only the first eight characters are parsed: "20230415000000.000000+000" gives
                // 15/04/2023. A shorter or unparsable text gives null.
                d.DriverDate = CimDate(Text(drv("DriverDate")));
                d.DriverProvider = Text(drv("DriverProviderName"));
                d.InfName = Text(drv("InfName"));
            }
            devices.Add(d);
        }
        return devices;
    }

    /// <summary>
    /// Each single-instance class goes through First, so an empty class yields empty texts rather
    /// than an exception.
    /// </summary>
    public static SystemSummary GetSystemSummary()
    {
        var cs = First("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem");
        var os = First("SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem");
        var cpu = First("SELECT Name FROM Win32_Processor");
        var board = First("SELECT Manufacturer, Product FROM Win32_BaseBoard");
        var bios = First("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS");
        // The sequence is lazy and runs at string.Join. Unnamed controllers are dropped, and two
        // GPUs read "A, B".
        var gpus = Query("SELECT Name FROM Win32_VideoController").Select(o => Text(o("Name"))).Where(n => n.Length > 0);
        // Bytes to GiB: 17179869184 gives 16, shown "16 Go". With fr-FR, 8.5 shows as "8,5 Go". A
        // missing value gives 0 and an empty text.
        var ram = cs("TotalPhysicalMemory") is { } mem ? Convert.ToDouble(mem) / (1024d * 1024 * 1024) : 0;

        return new SystemSummary(
            Text(cs("Manufacturer")), Text(cs("Model")), Text(os("Caption")), Text(os("Version")),
            Text(os("OSArchitecture")), Text(cpu("Name")).Trim(),
            $"{Text(board("Manufacturer"))} {Text(board("Product"))}".Trim(),
            $"{Text(bios("Manufacturer"))} {Text(bios("SMBIOSBIOSVersion"))}".Trim(),
            string.Join(", ", gpus),
            ram > 0 ? ram.ToString("0.#", CultureInfo.GetCultureInfo("fr-FR")) + " Go" : "");
    }

    /// <summary>Première instance d'une classe ; une classe vide donne des propriétés nulles.</summary>
    private static Func<string, object?> First(string wql) => Query(wql).FirstOrDefault() ?? (_ => null);

    /// <summary>
    /// A null property becomes "", so callers can use Length and string concatenation without null
    /// checks.
    /// </summary>
    private static string Text(object? value) => value?.ToString() ?? "";

    /// <summary>Date CIM « yyyyMMddHHmmss.ffffff+UUU » : seule la date compte pour un pilote.</summary>
    private static DateTime? CimDate(string cim) =>
        cim.Length >= 8 && DateTime.TryParseExact(cim[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
}
