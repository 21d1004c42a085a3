/*
 * Holds the civilization settings read once from the civ.json built into the assembly, plus
 * logging helpers used by the rest of the mod. Read parses that text into static fields, three
 * coloured-cell lists and a table of unit stat changes; ApplyUnitStats later pushes that table
 * onto a registered civilization. Log must be set before Read runs, because Read writes warnings
 * through it without a null check, while W and Once do nothing when no log is set.
 */
using BepInEx.Logging;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using DiceModders.ModCore;
using UnityEngine;

namespace DiceKingdoms.CivTemplate;

internal static class Data
{
    internal static ManualLogSource Log;
    /// <summary>
    /// Folder of the plugin DLL; MeshDir builds the models path from it, so it must be set before
    /// MeshDir is read.
    /// </summary>
    internal static string Dir;

    /// <summary>
    /// Lets civ.json carry comments and trailing commas without failing to parse.
    /// </summary>
    internal static readonly JsonDocumentOptions JsonOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>The complete civ.json used for this build, inside the DLL.</summary>
    internal static string Json;

    /// <summary>
    /// Key and Token are both required; Read throws when either is absent or blank.
    /// </summary>
    internal static string Key;
    internal static string Token;
    /// <summary>
    /// Defaults kept when civ.json has no looksLike entry; LookId then stays 0.
    /// </summary>
    internal static string LookEnum = "EUROPE";
    internal static string LookWord = "Europe";
    /// <summary>The Civilization's number in the game.</summary>
    internal static int LookId;
    internal static bool HasTree;
    internal static bool Reskin;

    // Coloured cells read out of civ.json, as "x,y": "#rrggbb".
    internal static readonly List<(int x, int y, Color c)> GroundCells = new();
    internal static readonly List<(int x, int y, Color c)> NatureCells = new();
    internal static readonly List<(int x, int y, Color c)> HillCells = new();

    internal static string MeshDir => Path.Combine(Dir, "models");

    /// <summary>
    /// Stat changes keyed by upper-cased unit name; a repeated name keeps the last entry read.
    /// </summary>
    private static readonly Dictionary<string, UnitStatChange> UnitStats = new();

    internal static bool HasUnitStats => UnitStats.Count > 0;

    /// <summary>
    /// Returns the text of an embedded resource by its manifest name, or null when the assembly has
    /// no such resource.
    /// </summary>
    internal static string Resource(string name)
    {
        using var s = typeof(Data).Assembly.GetManifestResourceStream(name);
        if (s == null) return null;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Fills the static fields in one pass; a parse error or a missing required entry throws out of
    /// Read, and Plugin.Load catches it and stops loading.
    /// </summary>
    internal static void Read()
    {
        Json = Resource("civ.json") ?? throw new FileNotFoundException("civ.json is not built into the DLL (build with scripts\\build.ps1)");
        using var doc = JsonDocument.Parse(Json, JsonOptions);
        var root = doc.RootElement;
        Key = root.GetProperty("key").GetString();
        Token = root.GetProperty("token").GetString();
        if (string.IsNullOrWhiteSpace(Key) || string.IsNullOrWhiteSpace(Token)) throw new InvalidDataException("\"key\" and \"token\" are needed");
        if (root.TryGetProperty("looksLike", out var ll))
        {
            LookEnum = ll.GetString().ToUpperInvariant();
            // An unknown name makes Enum.Parse throw, so looksLike has to name a member of
            // Civilization.
            LookId = (int)System.Enum.Parse<DiceKingdoms.Interface.Civilization>(LookEnum);
            // Underscores become spaces in title case, e.g. "MIDDLE_EAST" gives "Middle East".
            LookWord = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(LookEnum.ToLowerInvariant().Replace('_', ' '));
        }
        // Only a mode of "reskin", in any letter case, turns Reskin on; a missing or other mode
        // leaves it false.
        Reskin = root.TryGetProperty("mode", out var mode) && string.Equals(mode.GetString(), "reskin", System.StringComparison.OrdinalIgnoreCase);
        // HasTree needs techTree to be a non-empty array; an empty array or another value type
        // counts as no tree.
        HasTree = root.TryGetProperty("techTree", out var tt) && tt.ValueKind == JsonValueKind.Array && tt.GetArrayLength() > 0;

        // Each section is an object mapping "x,y" to a colour, e.g. "3,4": "#ff0000" adds (3, 4,
        // red) to that section's list.
        foreach (var (section, cells) in new[] { ("ground", GroundCells), ("nature", NatureCells), ("hills", HillCells) })
        {
            if (root.TryGetProperty(section, out var g) && g.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in g.EnumerateObject())
                {
                    var i = p.Name.Split(',');
                    // Keys without exactly two comma parts, or with a colour that does not parse,
                    // are skipped with a warning; two parts that are not integers make int.Parse
                    // throw and end Read.
                    if (i.Length == 2 && ColorUtility.TryParseHtmlString(p.Value.GetString(), out var c)) cells.Add((int.Parse(i[0]), int.Parse(i[1]), c));
                    else Log.LogWarning("civ.json " + section + ": \"" + p.Name + "\" is not \"x,y\": \"#rrggbb\"");
                }
            }
        }

        if (root.TryGetProperty("unitStats", out var us) && us.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in us.EnumerateObject())
            {
                // A unit entry whose value is not an object is skipped without a warning.
                if (p.Value.ValueKind != JsonValueKind.Object) continue;
                var c = new UnitStatChange();
                foreach (var s in p.Value.EnumerateObject())
                {
                    switch (s.Name)
                    {
                        // GetInt32 throws for a string or a fractional number, which ends Read.
                        case "attackPeriod": c.AttackPeriod = s.Value.GetInt32(); break;
                        case "attackDelay": c.AttackDelay = s.Value.GetInt32(); break;
                        case "aggroDistance": c.AggroDistance = s.Value.GetInt32(); break;
                        case "range": c.Range = s.Value.GetInt32(); break;
                        case "parry": c.Parry = Chance(s.Value.GetString()); break;
                        case "blockArrow": c.BlockArrow = Chance(s.Value.GetString()); break;
                        case "missChance": c.MissChance = Chance(s.Value.GetString()); break;
                        default: Log.LogWarning("civ.json unitStats." + p.Name + ": unknown value \"" + s.Name + "\""); break;
                    }
                }
                // Upper-casing here means unit names in civ.json match regardless of their case.
                UnitStats[p.Name.ToUpperInvariant()] = c;
            }
        }
    }

    /// <summary>"1/8" or "15". Without the slash the second number is 1.</summary>
    private static Chance Chance(string text)
    {
        // E.g. "1/8" gives Chance(1, 8) and "15" gives Chance(15, 1); anything after a second
        // slash is ignored.
        var p = text.Split('/');
        return new Chance(int.Parse(p[0], CultureInfo.InvariantCulture), p.Length > 1 ? int.Parse(p[1], CultureInfo.InvariantCulture) : 1);
    }

    /// <summary>Puts the "unitStats" figures of civ.json onto this civilization's own defaults.</summary>
    internal static void ApplyUnitStats(DiceModders.ModCore.ModCivilization civ)
    {
        // Each key is tried against the game's unit type names; an unmatched key only logs a
        // warning and the others still apply.
        foreach (var p in UnitStats)
        {
            if (System.Enum.TryParse<DiceKingdoms.Game.Unit.Type>(p.Key, out var u)) ModCore.Units.SetCivilizationDefaults(civ, u, p.Value);
            else Log.LogWarning("civ.json unitStats: unknown unit \"" + p.Key + "\"");
        }
    }

    /// <summary>
    /// Info log that does nothing while Log is null.
    /// </summary>
    internal static void W(string s) => Log?.LogInfo(s);

    internal static void Once(string key, string s)
    {
        // HashSet.Add returns false for a key already seen, so each key warns at most once for the
        // life of the process.
        if (OnceKeys.Add(key)) Log?.LogWarning(s);
    }
    private static readonly HashSet<string> OnceKeys = new();

    /// <summary>
    /// Two decimals in the invariant culture, e.g. 3.14159f gives "3.14" whatever the system
    /// locale.
    /// </summary>
    internal static string F(float f) => f.ToString("F2", CultureInfo.InvariantCulture);
}
