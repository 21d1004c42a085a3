using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceModders.ModCore;
using DiceModders.ModCore.Tools;
using UnityEngine;

namespace DiceKingdoms.CivTemplate;

internal static class CivBuilder
{
    // Null when we only reskin an existing civ: the look-alike then keeps its own id.
    internal static ModCivilization? Civ;
    // What you go through to skin the buildings, units and ships: a new civilization of its own, or whoever you reskin.
    internal static CivilizationSkins? Skins;
    // What every lookup of the build worked with: the new civilization, or the one you reskin.
    internal static int Id;
    // The sheet the text processor fills with your pictures.
    internal static string? SheetName;


    public static void Register()
    {
        // The words you say in the game about your civilization.
        TextSet text = ModCore.Texts.Load("civ.json", "texts");
        // Falls back to the token when civ.json has no name; only the English text names the
        // civilization here.
        var name = text.Has("civilization.name") ? text.Get("civilization.name", "en") : Data.Token;

        // One of the two registries, depending on what you write in civ.json.
        if (Data.Reskin)
        {
            Id = Data.LookId;
            Skins = ModCore.Civilizations.Reskin(Id);

            // Every player in the game has to have the mod for this one: the tree is an ordinary player option.
            if (Data.HasTree)
                ModCore.Civilizations.ReplaceTree(Id, Tree, $"{Data.Key}.tree", $"{name}: tech tree",
                    $"Uses the {name} tech tree layout for {Data.LookWord}. Only when every player has the mod.");
            // Stats are read but never applied on this path.
            if (Data.HasUnitStats)
                Data.W("WARN unitStats are left out in a reskin (they would change the game for one player only)");
        }
        else
        {
            // Tree goes in as a method group, so the tree is built only if the registry calls it,
            // and null means no tree of its own.
            Civ = ModCore.Civilizations.Add(Data.Key, name, Data.HasTree ? Tree : null, Data.LookId);
            Id = Civ.Id;
            Skins = Civ.Skins;

            // Stats and build orders are ordinary mod data: tweak every unit, building or tech this civ has,
            // and the AI brains too.
            Data.ApplyUnitStats(Civ);
            var orders = Data.Resource("build_orders.txt");
            if (orders is not null)
            {
                var count = ModCore.Civilizations.AddBuildOrders(Civ.Id, orders);
                Data.W($"{count} AI build orders read");
            }
        }
        // Set here because RenderPictures reads it when the last picture set comes in.
        SheetName = $"{name} Text";
        // Words: only a civilization of its own brings its texts; a reskin keeps the look-alike's.
        if (!Data.Reskin)
            ModCore.Civilizations.SetTexts(Id, text);

        // Ground, nature and hill colours.
        foreach (var (x, y, color) in Data.GroundCells) Skins!.GroundColour(x, y, color);
        foreach (var (x, y, color) in Data.NatureCells) Skins!.NatureColour(x, y, color);
        foreach (var (x, y, color) in Data.HillCells) Skins!.HillColour(x, y, color);

        // Caches: the text sheet and the models' disk cache, before any game is loaded.
        TextureCache.Prefetch(SheetName);
        DiskCache.Prefetch(DiskCache.FilesOf(Models.CacheFolder));

        // The models are built once the game's data is loaded.
        ModCore.Civilizations.WhenGameDataLoaded(Build);
        Data.W(Data.Reskin
            ? $"'{name}' restyles {Data.LookEnum} (reskin, key {Data.Key})"
            : $"'{name}' registered as civilization {Civ!.Id} (key {Data.Key}, looks like {Data.LookEnum})");
    }

    // ---- tech tree: built once; a failure is logged once ----

    private static TechTree? _tree;
    private static bool _treeTried;

    private static TechTree? Tree()
    {
        // Set before the try, so a failed build is never retried and every later call returns
        // null.
        if (_treeTried) return _tree;
        _treeTried = true;
        try { _tree = CivTree.BuildCopy(); }
        catch (Exception e) { Data.Once("tree", $"tech tree FAIL {e}"); }
        return _tree;
    }

    // ---- models: once the game exists; the prefabs live in the loaded scene from here on ----

    private static void Build()
    {
        var started = DateTime.Now;

        // The look-alike's skins: where the prefabs to copy come from.
        var registries = Resources.FindObjectsOfTypeAll<SkinRegistry>();
        // Without a registry nothing is copied, so the look-alike's models stay in use.
        if (registries.Length == 0) { Data.W("no skin registry"); return; }
        var skins = new PlayerSkins((Civilization)Data.LookId, registries[0]);

        string suffix = "-" + Swapper.Kebab(Data.LookWord); // "-carthage", "-sparta"

        // 1. Ragdolls first, so that ReplaceWithRagdoll components can be re-linked to the copies.
        var ragdollCopies = new Dictionary<IntPtr, Ragdoll>();
        foreach (var r in Resources.FindObjectsOfTypeAll<Ragdoll>())
        {
            // Only prefab assets are copied; objects living in a loaded scene are skipped.
            if (r.gameObject.scene.IsValid()) continue;
            if (!r.gameObject.name.EndsWith(suffix, StringComparison.Ordinal)) continue;
            var copy = Prefabs.Copy(r);
            Swapper.Other(copy.gameObject, "civ");
            // Keyed by the native pointer, the same key Relink looks up through ragdollPrefab.
            ragdollCopies[r.Pointer] = copy;
        }

        // 2. Buildings: only the look-alike's ones. One copy per prefab even when a visual is shared
        //    by several building types.
        int buildings = 0;
        int units = 0;
        var copies = new Dictionary<IntPtr, BuildingVisual>();
        var pictures = new List<Picture>();
        var buildingTypes = Resources.FindObjectsOfTypeAll<BuildingTypes>();
        // This returns before units, ship and pictures, so none of them are copied either.
        if (buildingTypes.Length == 0) { Data.W("no BuildingTypes asset"); return; }
        foreach (var item in buildingTypes[0].Types)
        {
            if (item is null) continue;
            BuildingVisual original;
            try { original = skins.GetBuildingVisualPrefab(item); } catch { continue; }
            if (original == null) continue;

            var baseName = Swapper.BaseName(original.gameObject.name);
            // Only visuals whose base name ends in a space and the look word are copied; shared
            // ones keep the look-alike's.
            if (!baseName.EndsWith(" " + Data.LookWord, StringComparison.Ordinal)) continue;

            try
            {
                // A prefab shared by several building types is copied once, and every one of those
                // types gets that same copy.
                if (!copies.TryGetValue(original.Pointer, out var copy))
                {
                    copy = Prefabs.Copy(original);
                    Swapper.Building(copy, "civ");
                    Relink(copy.gameObject, ragdollCopies);
                    copies[original.Pointer] = copy;
                    // A picture set is queued once per copied prefab, and only when a model file
                    // exists for it.
                    if (HasModel(original)) pictures.Add(new(original.icons, copy.gameObject, icons => copy.icons = icons, false));
                }
                // Runs on reused copies too, so every building type name is mapped.
                Skins!.Building(item.name, copy);
                buildings++;
            }
            catch (Exception e) { Data.W($"building {item.name} FAIL (keeps the look-alike's): {e.Message}"); }
        }

        // 3. Units: every type the look-alike has a visual for.
        foreach (Unit.Type type in Enum.GetValues(typeof(Unit.Type)))
        {
            UnitVisual original;
            try { original = skins.GetUnitVisualPrefab(type); } catch { continue; }
            if (original == null) continue;
            try
            {
                var copy = Prefabs.Copy(original);
                Swapper.Other(copy.gameObject, "civ");
                Relink(copy.gameObject, ragdollCopies);
                // Unit pictures need a model named after the kebab form of the type.
                if (Models.Exists(Swapper.Kebab(type.ToString()))) pictures.Add(new(original.icons, copy.gameObject, icons => copy.icons = icons, true));
                Skins!.Unit((int)type, copy);
                units++;
            }
            catch (Exception e) { Data.W($"unit {type} FAIL (keeps the look-alike's): {e.Message}"); }
        }

        // 4. Ship.
        try
        {
            var original = skins.GetShipVisualPrefab();
            if (original != null)
            {
                var copy = Prefabs.Copy(original);
                Swapper.Other(copy.gameObject, "civ");
                Skins!.Ship(copy);
            }
        }
        catch (Exception e) { Data.W($"ship FAIL {e.Message}"); }

        // 5. Card pictures: the copies rendered in player colours.
        RenderPictures(pictures);
        Data.W($"{buildings} buildings, {units} units, ship, {ragdollCopies.Count} ragdolls copied; {(int)(DateTime.Now - started).TotalMilliseconds} ms");
    }

    // Whether a model file exists for the building behind this visual.
    private static bool HasModel(BuildingVisual original)
    {
        var baseName = Swapper.BaseName(original.gameObject.name);
        // Guards the slice below: the name must be longer than the look word plus its separator.
        if (baseName.Length <= Data.LookWord.Length) return false;
        // Base name "Temple Carthage" with look word "Carthage" (8 letters) drops the last 9
        // characters, leaving "Temple", which becomes "temple".
        var model = Swapper.Kebab(baseName[..^(Data.LookWord.Length + 1)]);
        return Models.Exists(model) || Models.Exists(model + "-middle");
    }

    // Renders each copy in player colours and puts the sprites in place; once every set is in,
    // the sprites are added to the text sheet.
    private static void RenderPictures(List<Picture> list)
    {
        // Only copies whose original has a first picture.
        list = list.FindAll(p => p.Original is { Length: > 0 } && p.Original[0] != null);
        // One callback per set counts this down. With an empty list no callback ever fires, so
        // nothing goes to the sheet and nothing is logged.
        int left = list.Count;
        var texts = new List<TextSprites.Entry>();
        var names = new List<string>();
        foreach (var p in list)
        {
            // Rendered at the original picture's size.
            var size = p.Original![0].rect;
            // The key prefix keeps cache names apart between civilizations.
            var cacheName = $"{Data.Key} {p.Copy.name}";
            names.Add(cacheName);
            IconRenderer.PlayerColours(cacheName, p.Copy, p.Unit ? IconView.Unit : IconView.Building, Mathf.RoundToInt(size.width), Mathf.RoundToInt(size.height), delegate (Sprite[] sprites)
            {
                // Slots without a rendered sprite keep the original.
                var count = Math.Min(sprites.Length, p.Original!.Length);
                // Same length as the original array, so slot positions are kept.
                var replaced = new Il2CppReferenceArray<Sprite>(p.Original.Length);
                for (var i = 0; i < p.Original!.Length; i++)
                {
                    var orig = p.Original[i];
                    if (i >= count || orig == null) { replaced[i] = orig!; continue; }
                    var set = sprites[i];
                    set.name = SpriteName(orig.name);
                    replaced[i] = set;
                    // ReadableCopy is passed as a factory and runs only if AddLike calls it.
                    texts.Add(new(set.name, orig.name, () => Sprites.ReadableCopy(set)));
                }
                p.Set!(replaced);
                if (--left != 0) return;
                // All sets are in place: their sprites go into the text sheet.
                var key = new StringBuilder();
                // Built from names in queueing order, not completion order, so the hash does not
                // depend on which render finishes first.
                foreach (var name in names) key.Append(IconRenderer.CacheKey(name)).Append(';');
                var added = TextSprites.AddLike(SheetName, texts, StableHash(key.ToString()));
                Data.W($"{list.Count} picture sets taken in the game, {added} text pictures");
            });
        }
    }

    // Stable across sessions: FNV-1a over the cache names.
    private static string StableHash(string s)
    {
        // 32-bit FNV-1a offset basis and prime. The product wraps in unchecked uint arithmetic. It
        // hashes UTF-16 chars, not bytes.
        uint hash = 2166136261;
        foreach (var c in s) { hash ^= c; hash *= 16777619; }
        return hash.ToString("X8");
    }

    // Points the ReplaceWithRagdoll components at the ragdoll copies.
    private static void Relink(GameObject go, Dictionary<IntPtr, Ragdoll> ragdolls)
    {
        // true includes inactive children.
        foreach (var rwr in go.GetComponentsInChildren<ReplaceWithRagdoll>(true))
            if (rwr.ragdollPrefab != null && ragdolls.TryGetValue(rwr.ragdollPrefab.Pointer, out var copy))
                rwr.ragdollPrefab = copy;
    }

    /// <summary>
    /// Set writes the rendered array onto the copy. Unit picks the unit or building view.
    /// </summary>
    private sealed record Picture(Il2CppReferenceArray<Sprite> Original, GameObject Copy, Action<Il2CppReferenceArray<Sprite>> Set, bool Unit);

    // The copied sprite's name: the look-alike's word replaced by the token, or the token appended.
    internal static string? SpriteName(string? original)
    {
        if (original == null) return null;
        var look = "-" + Swapper.Kebab(Data.LookWord) + "-";
        var cut = original.LastIndexOf(look, StringComparison.Ordinal);
        // With look word "Carthage", "icon-temple-carthage-2" has its last "-carthage-" replaced
        // by the token with dashes on both sides. A name without it gets a dash and the token
        // appended.
        return cut < 0 ? original + "-" + Data.Token : original[..cut] + "-" + Data.Token + "-" + original[(cut + look.Length)..];
    }
}
