/*
 * Stand-in : accès au PC Windows simulé. Lit et réécrit le fichier JSON nommé par la variable
 * WINDOWS_HOST (une copie de stubs/machine.json), à chaque appel, comme WMI et l'agent Windows
 * Update le feraient sur la vraie machine.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WindowsHost;

internal static class SimulatedPc
{
    public static string FilePath => Environment.GetEnvironmentVariable("WINDOWS_HOST") is { Length: > 0 } f
        ? f : throw new InvalidOperationException("WINDOWS_HOST ne désigne aucun PC simulé (copie de stubs/machine.json).");

    public static JsonObject Load() => JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject();

    public static void Save(JsonObject pc) =>
        File.WriteAllText(FilePath, pc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Instances d'une classe WMI (tableau vide si la classe est absente).</summary>
    public static JsonArray Instances(JsonObject pc, string wmiClass) =>
        pc["Wmi"]?[wmiClass] as JsonArray ?? new JsonArray();

    /// <summary>Valeur JSON en valeur .NET : texte, nombre entier, booléen, tableau de textes.</summary>
    public static object? Value(JsonNode? node) => node switch
    {
        null => null,
        JsonArray a => a.Select(x => x?.ToString() ?? "").ToArray(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Number => v.GetValue<long>(),
        JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False => v.GetValue<bool>(),
        _ => node.ToString(),
    };
}
