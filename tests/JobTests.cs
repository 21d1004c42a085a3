/*
 * xUnit tests that check what the loaded plug-in left in ModCore: the Europe reskin's option, its
 * warning and its looks switch, its colour cells, a second registration as a new civilization, and
 * the copied and relinked prefabs with their text sheet. The tests read shared static state. The
 * one test that registers again puts Data's settings back afterwards, so the other tests still see
 * the reskin setup.
 */
using DiceKingdoms.CivTemplate;
using DiceKingdoms.Game;
using DiceModders.ModCore;
using DiceModders.ModCore.Tools;
using UnityEngine;
using Xunit;
using Civs = DiceModders.ModCore.ModCore.Civilizations;

namespace CivTemplate.Tests;

public class JobTests
{
    /// <summary>
    /// xUnit makes a new JobTests for each test, so Host.Plugin is read before every test body; the
    /// value is thrown away, and only the read counts.
    /// </summary>
    public JobTests() => _ = Host.Plugin;

    /// <summary>
    /// Reskins is looked up by key 0, which is EUROPE's value in the game's Civilization enum.
    /// </summary>
    private static CivilizationSkins Europe => Civs.Reskins[0];

    [Fact]
    public void Load_restyles_Europe_offers_its_tree_and_switches_its_looks_at_once()
    {
        var skins = Europe;
        var option = Civs.Options.Single(o => o.Key == "europereskin.tree");
        Assert.Equal((0, "Timbered Europe: tech tree"), (option.Civ, option.Name));
        // As a reskin, the template must not also appear among the added civilizations.
        Assert.DoesNotContain(Civs.Added, c => c.Key == "europereskin");
        Assert.Contains("WARN unitStats are left out in a reskin", Host.Log);

        // Binding the same section and key returns the entry already made, so this drives the
        // existing switch rather than a new setting; SettingChanged fires only when the value
        // differs.
        var looks = Host.Plugin.Config.Bind("Reskin", "Enabled", true, "");
        looks.Value = false;
        // No other call runs between the assignment and the check, so the skins must follow the
        // switch at once.
        Assert.False(skins.Enabled);
        looks.Value = true;
        Assert.True(skins.Enabled);
    }

    [Fact]
    public void Colour_cells_reach_the_skins()
    {
        ColorUtility.TryParseHtmlString("#7a9a4a", out var ground);
        Assert.Equal(new[] { (3, 4, ground) }, Europe.Ground.Take(1));
        Assert.Equal(2, Europe.Ground.Count);
        Assert.Equal((2, 2), (Europe.Nature.Single().X, Europe.Nature.Single().Y));
        Assert.Equal((1, 7), (Europe.Hills.Single().X, Europe.Hills.Single().Y));
    }

    [Fact]
    public void A_new_civilization_is_added_with_its_name_stats_build_orders_and_texts()
    {
        var (reskin, key) = (Data.Reskin, Data.Key);
        Data.Reskin = false;
        Data.Key = "newciv";
        // Register runs again, this time as a new civilization; finally restores Data's static
        // Reskin and Key even if it throws, because the other tests rely on the reskin setup.
        try { CivBuilder.Register(); }
        finally { (Data.Reskin, Data.Key) = (reskin, key); }

        var civ = Civs.Added.Single(c => c.Key == "newciv");
        Assert.Equal("Timbered Europe", civ.Name);
        // 5 is one past MAYA, the last of the game's five Civilization values, which run from 0 to
        // 4.
        Assert.Equal(5, civ.Id);
        Assert.Equal(30, civ.Stats[Unit.Type.KNIGHT].AttackPeriod);
        Assert.Equal(new Chance(1, 8), civ.Stats[Unit.Type.KNIGHT].Parry);
        Assert.Equal(new[] { "Rush", "Farming" }, civ.BuildOrders.Select(o => o.Name));
        Assert.Equal("Timbered Europe", civ.Texts!.Get("civilization.name", "en"));
        Assert.Same(civ.Skins, CivBuilder.Skins);
        Assert.Contains("Barracks", civ.Skins.Buildings.Keys);
    }

    [Fact]
    public void Game_data_gives_copies_with_our_meshes_relinked_ragdolls_and_pictures()
    {
        var barracks = Europe.Buildings["Barracks"];
        // The game maps Barracks and Training Ground to one visual, and the two still share one
        // copy.
        Assert.Same(barracks, Europe.Buildings["Training Ground"]);
        var original = Resources.FindObjectsOfTypeAll<BuildingVisual>().First(v => v.name == "Barracks Europe");
        Assert.NotSame(original, barracks);
        // The engine stub marks prefab assets by an invalid scene, so the copy must read as an
        // asset, unlike a fresh Instantiate result, which stands in the loaded scene.
        Assert.False(barracks.gameObject.scene.IsValid());
        // ToDictionary throws if two parts share a name.
        var parts = barracks.GetComponentsInChildren<Transform>(true).ToDictionary(t => t.name);
        Mesh MeshOf(string part) => parts[part].GetComponent<MeshFilter>().sharedMesh;
        Assert.True(Models.IsOurs(MeshOf("Body")));
        Assert.Equal(3, MeshOf("Body").subMeshCount);
        Assert.Same(Models.Empty, MeshOf("Body Viking"));
        Assert.StartsWith("custom-barracks-door", MeshOf("Door").name);
        Assert.Equal("flag-mesh_LOD0", MeshOf("flag-big").name);
        // The game places flag-big at (0, 3, 0) and Spawn at the origin; the copy moves them to
        // (0, 2.5, -1) and (0, 0, -2).
        Assert.Equal(new Vector3(0, 2.5f, -1), parts["flag-big"].localPosition);
        Assert.Equal(new Vector3(0, 0, -2), parts["Spawn"].localPosition);
        Assert.Equal(30, parts["civ-float"].GetComponent<Motion>().Spin);
        // The original keeps its icons; only the copy's icons are renamed.
        Assert.Equal("icon-barracks-europe-1", original.icons[0].name);
        Assert.Equal("icon-barracks-timbered-1", barracks.icons[0].name);
        Assert.Equal("mill-europe-mesh_LOD0", Europe.Buildings["Mill"].GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh.name);

        var knight = Europe.Units[(int)Unit.Type.KNIGHT];
        Assert.True(Models.IsOurs(knight.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh));
        var ragdoll = knight.GetComponent<ReplaceWithRagdoll>().ragdollPrefab;
        // The ragdoll is a copy too, and it carries the (Clone) suffix that the stub's Instantiate
        // adds.
        Assert.Equal("knight-ragdoll-europe(Clone)", ragdoll.name);
        Assert.True(Models.IsOurs(ragdoll.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh));
        Assert.True(Models.IsOurs(Europe.ShipVisual.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh));

        var sheet = TextSprites.Sheets["Timbered Europe Text"];
        // Each new picture name maps to the game picture it is made like.
        Assert.Equal("icon-knight-europe-2", sheet["icon-knight-timbered-2"].Like);
        // 64 is the size of the icon textures in the game stub.
        Assert.Equal(64, sheet["icon-barracks-timbered-1"].Picture.width);
    }
}
