using System.Text.Json;
using DiceKingdoms.Game;
using UnityEngine;

namespace DiceKingdoms.CivTemplate;

/// <summary>
/// The civilization's tech tree: a copy of the look-alike's, laid out as civ.json's "techTree" says.
/// </summary>
internal static class CivTree
{
    /// <summary>
    /// Each entry { "tech": "Masonry", "column": 2, "row": 1 } puts that tech at that place; techs not
    /// listed stay where they were. An unknown tech, or no tree for the look-alike, throws.
    /// </summary>
    internal static TechTree BuildCopy()
    {
        TechTree? original = null;
        foreach (var t in Resources.FindObjectsOfTypeAll<TechTree>())
            if ((int)t.civilization == Data.LookId) { original = t; break; }
        if (original == null) throw new InvalidDataException($"no tech tree for {Data.LookEnum}");
        var copy = UnityEngine.Object.Instantiate(original);
        copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
        using var doc = JsonDocument.Parse(Data.Json, Data.JsonOptions);
        foreach (var e in doc.RootElement.GetProperty("techTree").EnumerateArray())
        {
            var name = e.GetProperty("tech").GetString();
            var tech = Array.Find(copy.techs, t => t.name == name) ?? throw new InvalidDataException($"civ.json techTree: unknown tech \"{name}\"");
            tech.column = e.GetProperty("column").GetInt32();
            tech.row = e.GetProperty("row").GetInt32();
        }
        return copy;
    }
}
