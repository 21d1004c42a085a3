/*
 * Replaces the meshes of game objects with the mod's models by group, a name taken from each mesh
 * or, failing that, from its object. Building and Other choose a mapping from group to model file
 * and pass it to Root, which walks every MeshFilter and SkinnedMeshRenderer under the object,
 * swaps, hides or leaves each one, moves anchors and the big flag, and logs. Root also stores the
 * first renderer's mesh pointer in Seen, so Unchanged lets later calls skip an object until its
 * mesh changes again.
 */
using System.Collections.Generic;
using DiceKingdoms.Game;
using ModCore = DiceModders.ModCore;
using UnityEngine;

namespace DiceKingdoms.CivTemplate;

/// <summary>
/// Replaces the meshes of this civilization's buildings and of other objects
/// with the models in models\, by the group each mesh's name belongs to.
/// </summary>
internal static class Swapper
{
    /// <summary>
    /// E.g. "Middle East" gives "middle-east"; group names are compared in this form.
    /// </summary>
    internal static string Kebab(string s) => s.ToLowerInvariant().Replace(' ', '-');

    /// <summary>
    /// Civilization words whose building groups Building hides when they are not the kept group.
    /// </summary>
    private static readonly string[] Civs = { "Europe", "Middle East", "Viking", "Ancient", "Maya" };

    /// <summary>
    /// Cuts marks such as " <...>" and " (1)" off an object's name.
    /// </summary>
    internal static string BaseName(string n)
    { foreach (var m in new[] { " <", " (", "(" }) { int i = n.IndexOf(m, System.StringComparison.Ordinal); if (i >= 0) n = n.Substring(0, i); } return n.Trim(); }

    /// <summary>
    /// Keyed by instance id: the first renderer of each handled object and the native pointer of
    /// the mesh it held after handling, read by Unchanged.
    /// </summary>
    private static readonly Dictionary<int, (MeshFilter, SkinnedMeshRenderer, System.IntPtr)> Seen = new();
    /// <summary>
    /// Described holds labels already described once; Logged holds instance ids whose swap was
    /// already logged.
    /// </summary>
    private static readonly HashSet<string> Described = new();
    private static readonly HashSet<int> Logged = new();

    /// <summary>Which group something belongs to, from the mesh's name or the object's</summary>
    private static string GroupOf(string n)
    {
        if (n == null) return null;
        // E.g. "tower-europe-mesh_LOD0" gives "tower-europe"; a marker at position 0 is not taken.
        int i = n.IndexOf("-mesh_LOD", System.StringComparison.Ordinal);
        if (i > 0) return n.Substring(0, i);
        if (n.EndsWith("-mesh", System.StringComparison.Ordinal)) return n.Substring(0, n.Length - 5);

        // Other names are normalised, e.g. "Tower_Europe.mesh.Roof" becomes
        // "Tower-Europe-mesh-Roof" and yields "tower-europe-roof"; a part after -mesh- that begins
        // with LOD yields null.
        var k = n.Replace('_', '-').Replace('.', '-');
        int j = k.LastIndexOf("-mesh-", System.StringComparison.Ordinal);
        if (j > 0 && !k.Substring(j + 6).StartsWith("LOD", System.StringComparison.OrdinalIgnoreCase)) return k.Substring(0, j).ToLowerInvariant() + "-" + k.Substring(j + 6).ToLowerInvariant();

        return null;
    }

    /// <summary>
    /// True when the object was handled before and its first renderer still holds
    /// the mesh it held then.
    /// </summary>
    private static bool Unchanged(GameObject go)
    {
        if (!Seen.TryGetValue(go.GetInstanceID(), out var before)) return false;
        // When the recorded filter is gone the skinned renderer is read; with no current mesh the
        // object is unchanged only if no mesh was recorded either.
        var cur = before.Item1 != null ? before.Item1.sharedMesh : before.Item2 != null ? before.Item2.sharedMesh : null;
        return cur != null ? cur.Pointer == before.Item3 : before.Item3 == System.IntPtr.Zero;
    }

    private static string Piece(string group, string mainGroup, string mainModel)
    {
        // E.g. group "tower-europe-roof" with main group "tower-europe" and model "tower" gives
        // "tower-roof" when that model exists, otherwise null.
        if (mainModel == null || !group.StartsWith(mainGroup + "-", System.StringComparison.Ordinal)) return null;
        var file = mainModel + "-" + group.Substring(mainGroup.Length + 1);
        if (!Models.Exists(file)) return null;
        return file;
    }

    /// <summary>The model file a game group's own meshes are replaced by, named after it</summary>
    internal static string FileFor(string g)
    {
        if (g == null) return null;
        // With LookWord "Europe", "tower-europe" gives "tower" and "tower-europe-roof" gives
        // "tower-roof"; the civilization word may not start the group, and the result must be an
        // existing model.
        var civ = "-" + Kebab(Data.LookWord);
        string rest;
        if (g.EndsWith(civ, System.StringComparison.Ordinal)) rest = g.Substring(0, g.Length - civ.Length);
        else { int i = g.IndexOf(civ + "-", System.StringComparison.Ordinal); if (i <= 0) return null; rest = g.Substring(0, i) + g.Substring(i + civ.Length); }
        return Models.Exists(rest) ? rest : null;
    }

    /// <summary>
    /// Swaps the meshes of a building of the civilization this one looks like. The
    /// group kept is the building's own one for that civilization when it has one,
    /// otherwise the Europe one; groups of the other civilizations are emptied.
    /// </summary>
    public static void Building(BuildingVisual bv, string why)
    {
        if (bv == null) return;
        var go = bv.gameObject;
        // Only objects named "<kind> <LookWord>" go on, e.g. "Sorcerer Tower Europe" gives kind
        // "sorcerer-tower" and own group "sorcerer-tower-europe".
        var label = BaseName(go.name);
        var word = Data.LookWord;
        if (!label.EndsWith(" " + word, System.StringComparison.Ordinal)) return;
        var kind = Kebab(label.Substring(0, label.Length - word.Length - 1));
        var own = kind + "-" + Kebab(word);
        var mainName = kind;
        // Skips the object while its first renderer still holds the mesh it had after the last
        // swap.
        if (Unchanged(go)) return;

        var civPrefixes = new List<string>();
        foreach (var c in Civs) civPrefixes.Add(kind + "-" + Kebab(c));
        var mfs = go.GetComponentsInChildren<MeshFilter>(true);
        var smrs = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);

        // hasOwn becomes true when any renderer's group equals own or lies under it; skinned
        // renderers are checked only if no filter matched.
        bool hasOwn = false;
        foreach (var mf in mfs)
        {
            var grp = GroupOf(mf.sharedMesh != null ? mf.sharedMesh.name : null) ?? GroupOf(mf.gameObject.name);
            if (grp != null && (grp == own || grp.StartsWith(own + "-", System.StringComparison.Ordinal))) { hasOwn = true; break; }
        }
        if (!hasOwn)
        {
            foreach (var sk in smrs)
            {
                var grp = GroupOf(sk.sharedMesh != null ? sk.sharedMesh.name : null) ?? GroupOf(sk.gameObject.name);
                if (grp != null && (grp == own || grp.StartsWith(own + "-", System.StringComparison.Ordinal))) { hasOwn = true; break; }
            }
        }

        // Without its own group the building keeps the Europe group instead.
        var keep = hasOwn ? own : kind + "-europe";
        var main = Models.Exists(mainName) ? Models.Get(mainName) : null;
        Root(go, label, mfs, smrs, g =>
        {
            if (g == null) return null;
            // The kept group gets the main model named after kind, or is left as it is when no
            // such file exists.
            if (g == keep) return Models.Exists(mainName) ? mainName : null;
            if (g.StartsWith(keep + "-", System.StringComparison.Ordinal))
            {
                var piece = Piece(g, keep, mainName);
                // A sub-group with no matching piece is hidden when a main model exists, and left
                // alone when there is none.
                if (piece == null)
                {
                    if (!Models.Exists(mainName)) return null;
                    piece = "";
                }
                return piece;
            }
            // Other groups may still have a replacement of their own through FileFor before the
            // hiding rules below apply.
            if (g != own)
            {
                var file = FileFor(g);
                if (file != null) return file;
            }
            // Sorcerer towers also hide any other sorcerer- group, but not sorcerer-tower ones.
            if (kind == "sorcerer-tower" && g.StartsWith("sorcerer-", System.StringComparison.Ordinal) && !g.StartsWith("sorcerer-tower", System.StringComparison.Ordinal)) return "";
            // Remaining groups of a listed civilization for this kind are hidden; anything else is
            // left.
            foreach (var prefix in civPrefixes)
                if (g == prefix || g.StartsWith(prefix + "-", System.StringComparison.Ordinal)) return "";
            return null;
        }, main, why, "kept group " + keep);
    }

    /// <summary>
    /// Swaps any other object through FileFor alone with no main model, so anchors and the flag are
    /// never moved here.
    /// </summary>
    public static void Other(GameObject go, string why) { if (go == null || Unchanged(go)) return; var mfs = go.GetComponentsInChildren<MeshFilter>(true); var smrs = go.GetComponentsInChildren<SkinnedMeshRenderer>(true); Root(go, BaseName(go.name), mfs, smrs, FileFor, null, why); }

    /// <summary>
    /// Gives a swapped static mesh a child named civ-float carrying the model's floating part; an
    /// existing child is reused, so a repeated swap adds no second one.
    /// </summary>
    private static void Float(MeshFilter mf, Model mdl)
    {
        try
        {
            Transform child = null;
            for (int i = 0; i < mf.transform.childCount; i++)
            {
                var c = mf.transform.GetChild(i);
                if (c.gameObject.name.StartsWith("civ-float", System.StringComparison.Ordinal)) { child = c; break; }
            }
            if (child == null)
            {
                var go = new GameObject("civ-float") { layer = mf.gameObject.layer };
                child = go.transform;
                child.SetParent(mf.transform, false);
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
            }
            child.localPosition = mdl.FloatPivot;
            child.GetComponent<MeshFilter>().sharedMesh = mdl.FloatMesh;

            var mr = mf.GetComponent<MeshRenderer>();
            var mats = mr != null ? mr.sharedMaterials : null;
            if (mats != null && mats.Length > 0)
            {
                // Uses the last material whose name starts with Colored-Paper, else the first
                // material.
                Material mat = mats[0];
                foreach (var m in mats) if (m != null && m.name.StartsWith("Colored-Paper", System.StringComparison.Ordinal)) mat = m;
                child.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
            ModCore.Tools.Motion.Add(child.gameObject, mdl.FloatSpin, mdl.FloatBob, mdl.FloatPeriod);
        }
        catch (System.Exception e) { Data.Once("float:" + mdl.Name, "floating part of " + mdl.Name + " FAIL: " + e.Message); }
    }

    /// <summary>
    /// modelFor maps a group to a model file name, to "" to hide the mesh behind an empty one, or
    /// to null to leave it; main supplies flag and anchor positions and may be null.
    /// </summary>
    private static void Root(GameObject go, string label, MeshFilter[] filters, SkinnedMeshRenderer[] skinned, System.Func<string, string> modelFor, Model main, string why, string note = null)
    {
        int swapped = 0, emptied = 0, left = 0, moved = 0;
        var seen = new SortedSet<string>();
        var untouched = new SortedSet<string>();
        MeshFilter first = null;
        SkinnedMeshRenderer firstSkin = null;
        foreach (var mf in filters)
        {
            var cm = mf.sharedMesh;
            // Meshes already placed by this mod count as left and are not swapped again.
            if (Models.IsOurs(cm)) { left++; if (first == null) first = mf; continue; }
            var g = GroupOf(cm != null ? cm.name : null) ?? GroupOf(mf.gameObject.name);
            var file = modelFor(g);
            // An untouched flag-big object moves to the main model's flag position and yaw when
            // the model has a flag.
            if (file == null) { if (g != null) untouched.Add(g); if (mf.gameObject.name == "flag-big" && main != null && main.HasFlag) { mf.transform.localPosition = main.FlagPos; mf.transform.localRotation = Quaternion.Euler(0, main.FlagYaw, 0); moved++; } continue; }
            if (file == "") { mf.sharedMesh = Models.Empty; emptied++; continue; }
            var model = Models.Get(file);
            if (model != null)
            {
                // Wall groups pass null instead of the transform relative to the root.
                mf.sharedMesh = Models.Placed(model, Models.ForStatic(model, mf.GetComponent<MeshRenderer>()), g, g.StartsWith("wall-", System.StringComparison.Ordinal) ? null : Models.Relative(mf.transform, go.transform));
                if (model.FloatMesh != null) Float(mf, model);

                if (first == null) first = mf;
                swapped++;
                seen.Add(g + "=" + file);
            }
        }
        foreach (var sk in skinned)
        {
            var cm = sk.sharedMesh;
            if (Models.IsOurs(cm)) { left++; if (first == null && firstSkin == null) firstSkin = sk; continue; }
            var g = GroupOf(cm != null ? cm.name : null) ?? GroupOf(sk.gameObject.name);
            var file = modelFor(g);
            if (file == null) { if (g != null) untouched.Add(g); continue; }
            if (file == "") { sk.sharedMesh = Models.Empty; emptied++; continue; }
            var model = Models.Get(file);
            if (model != null)
            {
                sk.sharedMesh = Models.ForSkinned(model, sk);
                if (first == null && firstSkin == null) firstSkin = sk;

                swapped++;
                seen.Add(g + "=" + file + " (skinned)");
            }

        }
        // Anchors move only when the object carries at least one of this mod's meshes; each child
        // named like an anchor takes its position, and its yaw unless that is 0.
        if (main != null && (swapped > 0 || left > 0))
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                foreach (var a in main.Anchors)
                {
                    if (t.gameObject.name == a.Item1)
                    {
                        t.localPosition = a.Item2;
                        if (a.Item3 != 0) t.localRotation = Quaternion.Euler(0, a.Item3, 0);
                        moved++;
                    }
                }
        }

        // With nothing swapped or left, the first renderer of either kind is still recorded so
        // Unchanged can skip the object next time.
        if (first == null && firstSkin == null)
        {
            if (filters.Length > 0) first = filters[0];
            else if (skinned.Length > 0) firstSkin = skinned[0];
        }
        var rootMesh = first != null ? first.sharedMesh : firstSkin != null ? firstSkin.sharedMesh : null;
        // A missing mesh is recorded as a zero pointer.
        Seen[go.GetInstanceID()] = (first, firstSkin, rootMesh != null ? rootMesh.Pointer : System.IntPtr.Zero);
        // Objects with nothing swapped, emptied or already ours are recorded but not logged.
        if (swapped == 0 && emptied == 0 && left == 0) return;
        // An object whose scene is not valid is treated as a prefab asset.
        bool prefab = !go.scene.IsValid();
        if (Described.Add(label + (prefab ? " [prefab]" : "")))
            Data.W("root " + label + (prefab ? " [prefab asset]" : "") + (note != null ? ", " + note : "")
                + ": " + string.Join(", ", seen) + (untouched.Count > 0 ? " | untouched groups: " + string.Join(", ", untouched) : ""));
        // Each instance logs its swap once, except scene objects handled by a scan, which log
        // again while Logged holds fewer than 5000 ids.
        if (swapped + emptied > 0 && (Logged.Add(go.GetInstanceID()) || (why == "scan" && !prefab && Logged.Count < 5000)))
            Data.W("swap[" + why + "] " + go.name + (prefab ? " [prefab]" : "") + ": " + swapped + " swapped, " + emptied + " emptied, " + left + " already ours, " + moved + " moved");
    }
}
