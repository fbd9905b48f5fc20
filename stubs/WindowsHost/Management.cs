/*
 * Stand-in de System.Management (WMI) : seuls les types et membres qu'appelle HardwareScanner.
 * Une requête « SELECT … FROM Win32_X » renvoie les instances de Win32_X du PC simulé
 * (WINDOWS_HOST) ; une propriété absente de l'instance vaut null.
 */
using System.Collections;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;
    public ManagementObjectSearcher(string query) => _query = query;

    public ManagementObjectCollection Get()
    {
        var m = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
        if (!m.Success) throw new ArgumentException("Requête WMI non reconnue : " + _query);
        var pc = SimulatedPc.Load();
        return new ManagementObjectCollection(SimulatedPc.Instances(pc, m.Groups[1].Value)
            .OfType<JsonObject>().Select(o => new ManagementBaseObject(o)).ToList());
    }

    public void Dispose() { }
}

public sealed class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementBaseObject> _items;
    internal ManagementObjectCollection(List<ManagementBaseObject> items) => _items = items;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
    public void Dispose() { }
}

public class ManagementBaseObject
{
    private readonly JsonObject _props;
    internal ManagementBaseObject(JsonObject props) => _props = props;
    public object? this[string propertyName] => SimulatedPc.Value(_props[propertyName]);
}
