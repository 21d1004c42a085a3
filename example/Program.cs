// The start: plays the host's part for the plug-in, BepInEx's (create it, give it Log and Config, call
// Load) and the game's (its data, a match, a player flipping the looks switch), then prints what came back.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using DiceKingdoms.Game;
using DiceModders.ModCore;
using DiceModders.ModCore.Tools;
using UnityEngine;
using Civs = DiceModders.ModCore.ModCore.Civilizations;

// Exactly one type in the CivTemplate assembly may carry BepInPlugin; Single throws when there is
// none or more than one.
var type = Assembly.Load("CivTemplate").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
// Creating the plug-in runs the BasePlugin constructor, which reads that attribute to make Log and
// Config, so both exist before Load is called.
var plugin = (BasePlugin)Activator.CreateInstance(type)!;
plugin.Load();
// Order matters: GameData.Load ends by calling Civilizations.GameDataLoaded, so whatever the
// plug-in set up in Load is already in place when that call comes; a second GameData.Load does
// nothing.
GameData.Load();

foreach (var option in Civs.Options)
{
    // Every option is switched on, as a player would in the match setup, before anything is
    // printed.
    option.On = true;
    Console.WriteLine($"\nmatch: option {option.Key} \"{option.Name}\" turned on ({option.Description})");
}
foreach (var civ in Civs.Added)
{
    Console.WriteLine($"\ncivilization {civ.Id} {civ.Key} \"{civ.Name}\", looks like {(DiceKingdoms.Interface.Civilization)civ.LooksLike}");
    foreach (var (unit, s) in civ.Stats)
        Console.WriteLine($"  {unit}: attack period {s.AttackPeriod}, attack delay {s.AttackDelay}, aggro {s.AggroDistance}, range {s.Range}, parry {s.Parry}, block arrow {s.BlockArrow}, miss {s.MissChance}");
    foreach (var (name, steps) in civ.BuildOrders) Console.WriteLine($"  AI build order {name}: {string.Join(", ", steps)}");
    // Texts may be null, and then no text lines are printed.
    foreach (var (key, texts) in civ.Texts?.Entries ?? new()) Console.WriteLine($"  text {key}: {string.Join(", ", texts.Select(t => $"{t.Key} \"{t.Value}\""))}");
}
// Restyled game civilizations and added ones go into one list, so the skin listing and the looks
// switch below treat both alike.
var allSkins = Civs.Reskins.Values.Concat(Civs.Added.Select(c => c.Skins)).ToList();
foreach (var skins in allSkins)
{
    Console.WriteLine($"\nskins of civilization {skins.Id}:");
    foreach (var (name, visual) in skins.Buildings) Describe("building " + name, visual.gameObject);
    foreach (var (unit, visual) in skins.Units) Describe("unit " + (Unit.Type)unit, visual.gameObject);
    if (skins.ShipVisual != null) Describe("ship", skins.ShipVisual.gameObject);
    foreach (var (what, cells) in new[] { ("ground", skins.Ground), ("nature", skins.Nature), ("hills", skins.Hills) })
        Console.WriteLine($"  {what}: {string.Join(", ", cells.Select(c => $"{c.X},{c.Y} #{ColorUtility.ToHtmlStringRGB(c.Colour)}"))}");
    var tree = Civs.TreeFor(skins.Id);
    Console.WriteLine($"  match tree {tree.name}: {string.Join(", ", tree.techs.Select(t => $"{t.name} ({t.column},{t.row})"))}");
}
foreach (var (sheet, pictures) in TextSprites.Sheets)
    Console.WriteLine($"\ntext sheet {sheet}: {string.Join(", ", pictures.Select(p => $"{p.Key} like {p.Value.Like} ({p.Value.Picture.width}x{p.Value.Picture.height})"))}");

// Bind hands back the entry already made for Reskin/Enabled, if there is one. From its default of
// true, setting false and then true makes both assignments real changes, and the entry raises
// SettingChanged only on a change.
var looks = plugin.Config.Bind("Reskin", "Enabled", true, "");
foreach (var on in new[] { false, true })
{
    looks.Value = on;
    Console.WriteLine($"\nlooks switch {(on ? "on" : "off")}: " + string.Join(", ", allSkins.Select(s => $"civilization {s.Id} looks {(s.Enabled ? "on" : "off")}")));
}

// Prints a visual's whole hierarchy, depth first with inactive parts included: each Transform's
// local position with its mesh and Motion if it has them, then the skinned renderers and the
// ragdoll links.
static void Describe(string what, GameObject go)
{
    Console.WriteLine($"  {what}: {go.name}");
    foreach (var t in go.GetComponentsInChildren<Transform>(true))
    {
        var mesh = t.GetComponent<MeshFilter>()?.sharedMesh;
        var motion = t.GetComponent<Motion>();
        Console.WriteLine($"    {t.name} at {t.localPosition}" + (mesh != null ? $": {mesh.name}, {mesh.vertices.Length} verts, {mesh.subMeshCount} submeshes" : "")
            + (motion != null ? $", turning {motion.Spin}/s, bobbing {motion.Bob} every {motion.Period}s" : ""));
    }
    foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
    {
        var m = sk.sharedMesh;
        // Only each vertex's first bone index is read, and it is looked up in the renderer's own
        // bone order; with the bones listed as Spine, Head, Hips, index 0 names Spine, not the
        // root Hips.
        var bones = m.boneWeights.Select(w => sk.bones[w.boneIndex0].name).Distinct();
        Console.WriteLine($"    {sk.name} skinned: {m.name}, bones {string.Join(" ", sk.bones.Select(b => b.name))}, weighted to {string.Join(" ", bones)}, {m.bindposes.Length} bind poses");
    }
    // A valid scene prints as in the scene and an invalid one as a prefab; HideFlags.None prints
    // as the game's object, and any other flags as a copy.
    foreach (var link in go.GetComponentsInChildren<ReplaceWithRagdoll>(true))
        Console.WriteLine($"    ragdoll: {link.ragdollPrefab.name} ({(link.ragdollPrefab.gameObject.scene.IsValid() ? "in the scene" : "prefab")}, {(link.ragdollPrefab.gameObject.hideFlags == HideFlags.None ? "the game's" : "a copy")})");
}
