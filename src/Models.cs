using System.Globalization;
using UnityEngine;
using MCT = DiceModders.ModCore.Tools;
using static DiceKingdoms.CivTemplate.Data;

namespace DiceKingdoms.CivTemplate;

/// <summary>Meshes loaded from the mod's own mesh folder.
/// Keys are the file name without the .dkmesh extension.</summary>
internal static class Models
{
    /// <summary>
    /// A failed load is stored as null too, and Get does not retry it.
    /// </summary>
    private static readonly Dictionary<string, Model> Cache = new();
    /// <summary>
    /// Existence is looked up once per name; a file added to the folder afterwards still reads as
    /// missing.
    /// </summary>
    private static readonly Dictionary<string, bool> Files = new();      // the file exists in the mesh folder
    /// <summary>
    /// Holds the native pointers of every mesh this class creates, so IsOurs can tell them from the
    /// game's own meshes.
    /// </summary>
    internal static readonly HashSet<nint> Ours = new();
    private static readonly Dictionary<string, float[]> Placements = new(); // model + group -> placement in force

    /// <summary>The disk cache folder of the current civ.</summary>
    internal static string CacheFolder => $"civ-{Token}";

    /// <summary>Writes to the log.</summary>
    private static void W(string s) => Data.W(s);

    /// <summary>Whether the mesh folder holds a .dkmesh under this name (extension left off).</summary>
    public static bool Exists(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (!Files.TryGetValue(name, out var has))
            Files[name] = has = File.Exists(System.IO.Path.Combine(MeshDir, name + ".dkmesh"));
        return has;
    }

    /// <summary>Whether the mesh is one of OURS (made by this class).</summary>
    public static bool IsOurs(Mesh m) => m != null && Ours.Contains(m.Pointer);

    public static Mesh? Empty
    {
        get
        {
            // Created once, on first use. The flag keeps Unity's unused-asset sweep from unloading
            // it while only this static field refers to it.
            if (_empty == null) { _empty = new Mesh { name = "custom-empty" }; _empty.hideFlags = HideFlags.DontUnloadUnusedAsset; Ours.Add(_empty.Pointer); }
            return _empty;
        }
    }
    private static Mesh? _empty;

    /// <summary>Keeps the mesh from being unloaded and records it as ours.</summary>
    private static Mesh Keep(Mesh m) { m.hideFlags = HideFlags.DontUnloadUnusedAsset; Ours.Add(m.Pointer); return m; }

    public static Model? Get(string name)
    {
        // A cached null means an earlier load failed, and it is returned as it is.
        if (Cache.TryGetValue(name, out var m)) return m;
        m = null;
        try { m = Load(name); } catch (Exception e) { W($"LOAD FAIL {name}: {e}"); }
        Cache[name] = m;
        return m;
    }

    private static string BinPath(string name) => MCT.DiskCache.PathFor(CacheFolder, name + ".bin");

    /// <summary>The parsed result. The meshes are built from it.</summary>
    private sealed class Raw
    {
        public Vector3[]? V, N;
        public Vector2[]? UV;
        public int[]? T, VB;
        public float[]? VW;
        public bool Weighted;
        public Vector3 FloatPivot, FlagPos;
        public float FloatSpin, FloatBob, FloatPeriod, FlagYaw;
        public string[]? Bones;
        public bool HasFlag;
        public int CropStart = -1, SailStart = -1, FloatStart = -1;
        public Dictionary<string, float[]> BindPoses = new();   // bone name -> the bind pose it had in the mesh's local space
        public List<(string Group, Vector3 Pos, float Yaw)> Anchors = new(); // "anchor <group> <x> <y> <z> <yaw>", in model space
    }

    private static Model? Load(string name)
    {
        var src = new FileInfo(System.IO.Path.Combine(MeshDir, name + ".dkmesh"));
        // The key changes only when the file's size or its last write time changes.
        var key = $"{src.Length}:{src.LastWriteTimeUtc.Ticks}";
        // The parsed result is cached on disk, keyed on the file's size and time; the text is parsed again
        // whenever the file changes or the cache file cannot be read.
        var raw = ReadBin(name, key);
        var parsed = raw == null;
        raw ??= Parse(src.FullName);
        // Only a fresh parse is written back; a cache hit is not rewritten.
        if (parsed) WriteBin(name, key, raw);
        return Build(name, raw, parsed);
    }

    // Cache format version. Bumped whenever a field is added to the parsed result, so a cache written by an
    // older copy of this code is rejected instead of half-read.

    private const int BinVersion = 2;

    private static void WriteVec3(BinaryWriter w, Vector3[] a)
    {
        w.Write(a.Length);
        foreach (var v in a) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    }

    private static Vector3[] ReadVec3(BinaryReader r)
    {
        var n = r.ReadInt32();
        var a = new Vector3[n];
        for (var i = 0; i < n; i++) a[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        return a;
    }

    private static void WriteInts(BinaryWriter w, int[]? a)
    {
        // -1 marks a null array, so it reads back as null and not as an empty one.
        w.Write(a != null ? a.Length : -1);
        if (a != null) foreach (var v in a) w.Write(v);
    }

    private static int[]? ReadInts(BinaryReader r)
    {
        var n = r.ReadInt32();
        if (n < 0) return null;
        var a = new int[n];
        for (var i = 0; i < n; i++) a[i] = r.ReadInt32();
        return a;
    }

    private static void WriteFloats(BinaryWriter w, float[]? a)
    {
        w.Write(a != null ? a.Length : -1);
        if (a != null) foreach (var v in a) w.Write(v);
    }

    private static float[]? ReadFloats(BinaryReader r)
    {
        var n = r.ReadInt32();
        if (n < 0) return null;
        var a = new float[n];
        for (var i = 0; i < n; i++) a[i] = r.ReadSingle();
        return a;
    }

    private static void WriteBin(string name, string key, Raw x)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(BinPath(name))!);
            // Everything is written into memory first and saved in one call, so a failure while
            // serializing leaves any earlier cache file as it was.
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                // The field order here must match ReadBin exactly, because the format has no field
                // tags.
                w.Write(BinVersion);
                w.Write(key);
                // V, N and UV are written without a null mark, since Parse always fills them.
                WriteVec3(w, x.V!); WriteVec3(w, x.N!);
                w.Write(x.UV!.Length); foreach (var v in x.UV) { w.Write(v.x); w.Write(v.y); }
                WriteInts(w, x.T); WriteInts(w, x.VB); WriteFloats(w, x.VW);
                w.Write(x.Weighted);
                w.Write(x.CropStart); w.Write(x.SailStart); w.Write(x.FloatStart);
                w.Write(x.FloatPivot.x); w.Write(x.FloatPivot.y); w.Write(x.FloatPivot.z);
                w.Write(x.FloatSpin); w.Write(x.FloatBob); w.Write(x.FloatPeriod);
                // -1 keeps a model with no bones line apart from one whose bones line is empty.
                w.Write(x.Bones?.Length ?? -1);
                if (x.Bones != null) foreach (var b in x.Bones) w.Write(b);
                w.Write(x.BindPoses.Count);
                foreach (var kv in x.BindPoses) { w.Write(kv.Key); WriteFloats(w, kv.Value); }
                w.Write(x.HasFlag);
                w.Write(x.FlagPos.x); w.Write(x.FlagPos.y); w.Write(x.FlagPos.z); w.Write(x.FlagYaw);
                w.Write(x.Anchors.Count);
                foreach (var a in x.Anchors) { w.Write(a.Group); w.Write(a.Pos.x); w.Write(a.Pos.y); w.Write(a.Pos.z); w.Write(a.Yaw); }
            }
            File.WriteAllBytes(BinPath(name), ms.ToArray());
        }
        catch (Exception e) { W($"mesh cache write {name}: {e.Message}"); }
    }

    private static Raw? ReadBin(string name, string key)
    {
        var path = BinPath(name);
        if (!File.Exists(path)) return null;
        // Any read failure, a truncated file included, returns null, and Load then parses the text
        // again.
        try
        {
            using var r = new BinaryReader(new MemoryStream(MCT.DiskCache.ReadAllBytes(path)));
            // Version and key are checked first; a mismatch is a plain miss, not an error.
            if (r.ReadInt32() != BinVersion || r.ReadString() != key) return null;
            var x = new Raw { V = ReadVec3(r), N = ReadVec3(r) };
            x.UV = new Vector2[r.ReadInt32()];
            for (var i = 0; i < x.UV.Length; i++) x.UV[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            x.T = ReadInts(r); x.VB = ReadInts(r); x.VW = ReadFloats(r);
            x.Weighted = r.ReadBoolean();
            x.CropStart = r.ReadInt32(); x.SailStart = r.ReadInt32(); x.FloatStart = r.ReadInt32();
            x.FloatPivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            x.FloatSpin = r.ReadSingle(); x.FloatBob = r.ReadSingle(); x.FloatPeriod = r.ReadSingle();
            var bc = r.ReadInt32();
            if (bc >= 0) { x.Bones = new string[bc]; for (var i = 0; i < bc; i++) x.Bones[i] = r.ReadString(); }
            var pc = r.ReadInt32();
            for (var i = 0; i < pc; i++) { var b = r.ReadString(); x.BindPoses[b] = ReadFloats(r)!; }
            x.HasFlag = r.ReadBoolean();
            x.FlagPos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); x.FlagYaw = r.ReadSingle();
            var ac = r.ReadInt32();
            for (var i = 0; i < ac; i++) x.Anchors.Add((r.ReadString(), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), r.ReadSingle()));
            return x;
        }
        catch (Exception e) { W($"mesh cache read {name} (rebuilding): {e.Message}"); return null; }
    }

    private static Raw Parse(string path)
    {
        var inv = CultureInfo.InvariantCulture;
        var V = new List<Vector3>(); var UV = new List<Vector2>(); var T = new List<int>();
        var VB = new List<int>(); var VW = new List<float>();
        var crop = -1; var sail = -1; var floatAt = -1; var weighted = false;
        var x = new Raw();
        foreach (var raw in File.ReadLines(path))
        {
            // Fields are split on single spaces and the first one is the keyword. Unknown keywords
            // are ignored.
            var f = raw.Split(' ');
            switch (f[0])
            {
                case "v":
                    V.Add(new Vector3(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv)));
                    UV.Add(new Vector2(float.Parse(f[4], inv), float.Parse(f[5], inv)));
                    // Optional influences after the uv: v x y z u v idx w [idx w [idx w [idx w]]]
                    var nInf = 0;
                    // Seven fields means one bone index with no weight, which is taken as weight
                    // 1.
                    if (f.Length == 7)                                   // rigid: the whole vertex is one bone
                    {
                        VB.Add(int.Parse(f[6])); VW.Add(1f); nInf = 1; weighted = true;
                    }
                    else
                    {
                        // At most four index and weight pairs are read; any extra pairs are
                        // ignored.
                        for (var k = 6; k + 1 < f.Length && nInf < 4; k += 2, nInf++)
                        { VB.Add(int.Parse(f[k])); VW.Add(float.Parse(f[k + 1], inv)); }
                        // A single weighted vertex marks the whole model as weighted.
                        if (nInf > 0) weighted = true;
                    }
                    // Every vertex gets exactly four slots, padded with bone 0 at weight 0, so VB
                    // and VW hold four entries per vertex. Build checks for that count.
                    for (; nInf < 4; nInf++) { VB.Add(0); VW.Add(0); }
                    break;
                case "t": T.Add(int.Parse(f[1])); T.Add(int.Parse(f[2])); T.Add(int.Parse(f[3])); break;
                case "part":
                    // A part marker records the triangle-index count so far. The part's triangles
                    // are the "t" lines that follow it, up to the next marker or the end of the
                    // file.
                    if (f.Length > 1 && f[1] == "crops") crop = T.Count;
                    else if (f.Length > 1 && f[1] == "sail") sail = T.Count;
                    else if (f.Length > 1 && f[1] == "float") floatAt = T.Count;
                    break;
                case "bones":                                            // bones <name> <name> ...
                    x.Bones = f[1..];
                    break;
                case "bindpose":                                         // bindpose <bone> 16 floats, column-major (Unity's Matrix4x4 layout)
                {
                    var m = new float[16];
                    for (var k = 0; k < 16; k++) m[k] = float.Parse(f[2 + k], inv);
                    x.BindPoses[f[1]] = m;
                    break;
                }
                case "float":
                    // A line that is too short is skipped, which leaves spin, bob and period at
                    // zero.
                    if (f.Length < 7) break;
                    x.FloatPivot = new Vector3(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv));
                    x.FloatSpin = float.Parse(f[4], inv);
                    x.FloatBob = float.Parse(f[5], inv);
                    x.FloatPeriod = float.Parse(f[6], inv);
                    break;
                case "flag":
                    x.HasFlag = true;
                    x.FlagPos = new Vector3(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv));
                    x.FlagYaw = float.Parse(f[4], inv);
                    break;
                case "anchor":            // anchor <group> <x> <y> <z> <yaw>: where the model stands, in its own space.
                {                          // The group name may be several words, so take the fields off the end.
                    if (f.Length < 6) break;
                    // The last four fields are the numbers, and everything between the keyword and
                    // them is the group. "anchor Great Hall 1 2 3 90" has 7 fields, so f[1] and
                    // f[2] are joined into "Great Hall".
                    x.Anchors.Add((string.Join(" ", f, 1, f.Length - 5),
                        new Vector3(float.Parse(f[^4], inv), float.Parse(f[^3], inv), float.Parse(f[^2], inv)),
                        float.Parse(f[^1], inv)));
                    break;
                }
                default: break;
            }
        }
        // Area-weighted sum of the face normals around each vertex.
        float[] nx = new float[V.Count], ny = new float[V.Count], nz = new float[V.Count];
        for (var i = 0; i < T.Count; i += 3)
        {
            var p = V[T[i]]; var q = V[T[i + 1]]; var r = V[T[i + 2]];
            float ex = q.x - p.x, ey = q.y - p.y, ez = q.z - p.z;
            float gx = r.x - p.x, gy = r.y - p.y, gz = r.z - p.z;
            // The cross product's length is twice the triangle's area, and that weights each face.
            // For (0,0,0), (1,0,0), (0,1,0) it is (0,0,1): length 1 for an area of 0.5.
            float cx = ey * gz - ez * gy, cy = ez * gx - ex * gz, cz = ex * gy - ey * gx;
            for (var j = 0; j < 3; j++) { var k = T[i + j]; nx[k] += cx; ny[k] += cy; nz[k] += cz; }
        }
        var N = new Vector3[V.Count];
        for (var i = 0; i < N.Length; i++)
        {
            float l = Mathf.Sqrt(nx[i] * nx[i] + ny[i] * ny[i] + nz[i] * nz[i]);
            // A vertex used by no triangle, or only by degenerate ones, gets straight up.
            N[i] = l > 0 ? new Vector3(nx[i] / l, ny[i] / l, nz[i] / l) : Vector3.up;
        }
        x.V = V.ToArray(); x.UV = UV.ToArray(); x.T = T.ToArray(); x.N = N;
        x.VB = VB.ToArray(); x.VW = VW.ToArray(); x.Weighted = weighted;
        x.CropStart = crop; x.SailStart = sail; x.FloatStart = floatAt;
        return x;
    }

    private static Model Build(string name, Raw x, bool parsed)
    {
        var m = new Model { Name = name, Bones = x.Bones, BindPoses = x.BindPoses,
            HasFlag = x.HasFlag, FlagPos = x.FlagPos, FlagYaw = x.FlagYaw, Anchors = x.Anchors };
        var tris = x.T;
        // The floating part runs from its marker to the end of the list, so it has to be the last
        // part in the file.
        if (x.FloatStart >= 0 && x.FloatStart < tris.Length)
        {
            // The floating group is a part; its triangles and their corners become a mesh of their own and are
            // taken out of the main one, so the template can draw them on the model's own spin and bob.
            var floatTris = tris[x.FloatStart..];
            tris = tris[..x.FloatStart];
            var remap = new Dictionary<int, int>();
            var fv = new List<Vector3>(); var fn = new List<Vector3>(); var fu = new List<Vector2>();
            var idx = new int[floatTris.Length];
            for (var i = 0; i < floatTris.Length; i++)
            {
                // Corners are renumbered in first-seen order. Float triangles 7 8 9 and 8 9 10
                // become 0 1 2 and 1 2 3.
                if (!remap.TryGetValue(floatTris[i], out var r2))
                {
                    r2 = fv.Count;
                    remap[floatTris[i]] = r2;
                    // Positions are made relative to the pivot so the part spins and bobs about
                    // it.
                    fv.Add(x.V![floatTris[i]] - x.FloatPivot);
                    fn.Add(x.N![floatTris[i]]);
                    fu.Add(x.UV![floatTris[i]]);
                }
                idx[i] = r2;
            }
            var fmesh = new Mesh { name = $"custom-{name}-float" };
            fmesh.vertices = fv.ToArray(); fmesh.uv = fu.ToArray(); fmesh.triangles = idx; fmesh.normals = fn.ToArray();
            fmesh.RecalculateBounds();
            m.FloatMesh = Keep(fmesh);
            m.FloatPivot = x.FloatPivot;
            m.FloatSpin = x.FloatSpin; m.FloatBob = x.FloatBob; m.FloatPeriod = x.FloatPeriod;
        }
        var mesh = new Mesh { name = $"custom-{name}" };
        // 32-bit indices let the main mesh hold more than 65535 vertices.
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // The main mesh keeps every vertex, the floating part's corners included, even though no
        // remaining triangle uses them.
        mesh.vertices = x.V!; mesh.uv = x.UV!; mesh.triangles = tris; mesh.normals = x.N!;
        m.Mesh = Keep(mesh);
        m.V = x.V!; m.N = x.N!; m.AllTris = tris;
        var crop = x.CropStart;
        var sail = x.SailStart;
        var body = tris.Length;
        // The body is everything before the first crop or sail marker. With 30 indices, crops at
        // 12 and sail at 21, the base is 0..12, the crops 12..21 and the sail 21..30.
        if (crop >= 0) body = Math.Min(body, crop);
        if (sail >= 0) body = Math.Min(body, sail);
        if (crop >= 0) m.CropTris = tris[crop..(sail > crop ? sail : tris.Length)];
        if (sail >= 0) m.SailTris = tris[sail..(crop > sail ? crop : tris.Length)];
        if (body < tris.Length) m.BaseTris = tris[..body];
        // Weights are used only when there are four per vertex. Otherwise the bones are dropped
        // and the model loads as static.
        if (m.Bones != null && x.Weighted && x.VB != null && x.VB.Length == x.V!.Length * 4)
        { m.VertBones = x.VB; m.VertWeights = x.VW; }
        else if (m.Bones != null) { W($"WARN {name}: 'bones' line but vertex weights do not match; loaded as a static model"); m.Bones = null; }
        // This count uses the full list, so the logged triangle count includes the floating part.
        W($"loaded {name}{(parsed ? " (parsed text, cached)" : " (cache)")}: {x.V!.Length} verts, {x.T!.Length / 3} tris"
          + (m.CropTris != null ? $", crops {m.CropTris.Length / 3}" : "")
          + (m.SailTris != null ? $", sail {m.SailTris.Length / 3}" : "")
          + (m.Skinned ? $", skinned ({m.Bones!.Length} bones, {m.BindPoses.Count} bind poses)" : "")
          + $", anchors {m.Anchors.Count}" + (m.HasFlag ? ", flag" : "")
          + (m.FloatMesh != null ? ", floating part" : ""));
        return m;
    }

    /// <summary>Returns a copy of <paramref name="basis"/> whose vertices are the model's, taken into the space
    /// of <paramref name="group"/> by the inverse of the placement recorded for it, and whose normals are
    /// turned by that placement. The first placement given for a model and group stays in force.
    /// <paramref name="basis"/> itself when <paramref name="rel"/> is null, the model has no vertices or the
    /// placement cannot be inverted.</summary>
    public static Mesh Placed(Model model, Mesh basis, string group, float[]? rel)
    {
        if (rel == null || model.V == null) return basis;
        var key = $"{model.Name}|{group}";
        // The first placement for a model and group is kept, and a later, different rel is
        // ignored.
        if (!Placements.TryGetValue(key, out var bind)) Placements[key] = bind = rel;
        var vkey = $"p:{basis.name}|{group}";
        // The variant key holds no placement, so once a variant is built it is returned for any
        // rel.
        if (model.Variants.TryGetValue(vkey, out var same)) return same;
        // Vertices go into the group's space through the inverse of the placement.
        var f = Inverse(bind);
        if (f == null) return basis;
        var v = new Vector3[model.V.Length];
        var n = new Vector3[model.N.Length];
        for (var i = 0; i < v.Length; i++)
        {
            var p = model.V[i];
            v[i] = new Vector3(f[0] * p.x + f[4] * p.y + f[8] * p.z + f[12],
                               f[1] * p.x + f[5] * p.y + f[9] * p.z + f[13],
                               f[2] * p.x + f[6] * p.y + f[10] * p.z + f[14]);
        }
        for (var i = 0; i < n.Length; i++)
        {
            var d = model.N[i];
            // Each component is the normal dotted with one column of the placement's 3x3 part.
            // Dividing by the length then removes the scale.
            var x = bind[0] * d.x + bind[1] * d.y + bind[2] * d.z;
            var y = bind[4] * d.x + bind[5] * d.y + bind[6] * d.z;
            var z = bind[8] * d.x + bind[9] * d.y + bind[10] * d.z;
            var l = Mathf.Sqrt(x * x + y * y + z * z);
            n[i] = l > 0 ? new Vector3(x / l, y / l, z / l) : Vector3.up;
        }
        var mesh = UnityEngine.Object.Instantiate(basis);
        mesh.name = basis.name + "#" + group;
        mesh.vertices = v; mesh.normals = n; mesh.RecalculateBounds();
        model.Variants[vkey] = Keep(mesh);
        W($"placed {model.Name} in the space of {group} (scale {Math.Sqrt(bind[0] * bind[0] + bind[1] * bind[1] + bind[2] * bind[2]).ToString("0.#####", CultureInfo.InvariantCulture)}, offset {bind[12].ToString("0.###", CultureInfo.InvariantCulture)} {bind[13].ToString("0.###", CultureInfo.InvariantCulture)} {bind[14].ToString("0.###", CultureInfo.InvariantCulture)})");
        return mesh;
    }

    private static float[] Identity()
        => new float[] { 1, 0, 0, 0,  0, 1, 0, 0,  0, 0, 1, 0,  0, 0, 0, 1 };

    /// <summary>Translation, rotation and a per-axis scale, column-major like Unity's Matrix4x4.</summary>
    private static float[] Trs(Vector3 p, Quaternion q, Vector3 s)
    {
        // The quaternion must be unit length for the 3x3 part to be a pure rotation times s.
        float x = q.x, y = q.y, z = q.z, w = q.w;
        float xx = x * x, yy = y * y, zz = z * z, xy = x * y, xz = x * z, yz = y * z, wx = w * x, wy = w * y, wz = w * z;
        return new float[]
        {
            (1f - 2f * (yy + zz)) * s.x, 2f * (xy + wz) * s.x,        2f * (xz - wy) * s.x,        0,
            2f * (xy - wz) * s.y,        (1f - 2f * (xx + zz)) * s.y, 2f * (yz + wx) * s.y,        0,
            2f * (xz + wy) * s.z,        2f * (yz - wx) * s.z,        (1f - 2f * (xx + yy)) * s.z, 0,
            p.x,                         p.y,                         p.z,                         1
        };
    }

    private static float[] Mul(float[] a, float[] b)
    {
        var r = new float[16];
        for (var col = 0; col < 4; col++)
        for (var row = 0; row < 4; row++)
        {
            var sum = 0f;
            // This is the column-major product a·b: applied to a point, b acts first and a second.
            for (var k = 0; k < 4; k++) sum += a[k * 4 + row] * b[col * 4 + k];
            r[col * 4 + row] = sum;
        }
        return r;
    }

    /// <summary>The inverse of an affine transform, column-major. Null when its 3x3 part is singular.</summary>
    private static float[]? Inverse(float[] m)
    {
        double a = m[0], d = m[4], g = m[8], b = m[1], e = m[5], h = m[9], c = m[2], f = m[6], i = m[10];
        double det = a * (e * i - h * f) - d * (b * i - h * c) + g * (b * f - e * c);
        // The threshold rejects only matrices that are singular or nearly so. For example, scale 2
        // with offset (1,0,0) inverts to scale 0.5 with offset (-0.5,0,0).
        if (Math.Abs(det) < 1e-30) return null;
        var ia = new double[] { (e * i - h * f) / det, (g * f - d * i) / det, (d * h - g * e) / det,
                                (h * c - b * i) / det, (a * i - g * c) / det, (g * b - a * h) / det,
                                (b * f - e * c) / det, (d * c - a * f) / det, (a * e - d * b) / det };
        var r = new float[16];
        for (var row = 0; row < 3; row++)
            for (var col = 0; col < 3; col++) r[col * 4 + row] = (float)ia[row * 3 + col];
        // The translation of the inverse is -inverse(M) t.
        for (var col = 0; col < 3; col++)
            r[12 + col] = -(float)(ia[col * 3 + 0] * m[12] + ia[col * 3 + 1] * m[13] + ia[col * 3 + 2] * m[14]);
        // The bottom row is set to 0 0 0 1. The input's bottom row is never read, so it is treated
        // as affine.
        r[15] = 1;
        return r;
    }

    /// <summary>The mesh for a static part's renderer. When the renderer has several materials and the body's
    /// material (Colored-Paper) is not the first slot, or the model has crops and the renderer a Windy-Crops
    /// slot apart from the body's, a copy of the mesh with one submesh per slot: the body on its slot, the
    /// crops on theirs, nothing on the rest. The copy is kept on the model per slot layout.</summary>
    public static Mesh ForStatic(Model model, MeshRenderer? r)
    {
        if (r == null) return model.Mesh;
        var mats = r.sharedMaterials;
        if (mats == null || mats.Length <= 1) return model.Mesh;
        var body = 0;
        var crop = -1;
        for (var i = 0; i < mats.Length; i++)
        {
            if (mats[i] == null) continue;
            // With no Colored-Paper slot the body stays on slot 0. When several slots match, the
            // last one wins, and the same goes for crops.
            if (mats[i].name.StartsWith("Colored-Paper", StringComparison.Ordinal)) body = i;
            if (mats[i].name.StartsWith("Windy-Crops", StringComparison.Ordinal)) crop = i;
        }
        // The model's own crops go on the crops slot when it has one apart from the body's.
        var custom = model.CropTris?.Length > 0 && crop >= 0 && crop != body;
        // When the body is on slot 0 and there is no crop split, the original single-submesh mesh
        // is used as it is.
        if (body == 0 && !custom) return model.Mesh;
        var key = $"s{body}/{(custom ? crop : -1)}/{mats.Length}";
        if (model.Variants.TryGetValue(key, out var same)) return same;
        var mesh = UnityEngine.Object.Instantiate(model.Mesh);
        mesh.name = model.Mesh.name + "#" + key;
        // Without a crop split the body slot gets every triangle, crops included.
        var tris = !custom ? model.AllTris : model.BaseTris ?? Array.Empty<int>();
        mesh.subMeshCount = mats.Length;
        // Slots other than the body's and the crops' get an empty submesh, so their materials draw
        // nothing.
        for (var i = 0; i < mats.Length; i++) mesh.SetTriangles(i == body ? tris : custom && i == crop ? model.CropTris! : Array.Empty<int>(), i);
        model.Variants[key] = Keep(mesh);
        W($"material slots {model.Name}: body -> {body} ({mats[body].name})" + (custom ? $", crops -> {crop} ({mats[crop].name})" : ""));
        return mesh;
    }

    /// <summary>The placement of <paramref name="t"/> in the space of <paramref name="root"/>, column-major: the local
    /// position, rotation and scale of <paramref name="t"/> and of each parent up to <paramref name="root"/>, which is
    /// left out. The identity when <paramref name="t"/> is <paramref name="root"/>.</summary>
    public static float[] Relative(Transform t, Transform root)
    {
        var m = Identity();
        // A parent acts after its child, so each one is multiplied on from the left.
        for (var x = t; x != null && x != root; x = x.parent) m = Mul(Trs(x.localPosition, x.localRotation, x.localScale), m);
        return m;
    }

    /// <summary>The mesh for a skinned part's renderer. A static model gives its mesh as it is. A skinned one gives a
    /// copy whose bone indices point at the renderer's bones of the same names, with the model's weights, and whose
    /// bind poses, one per renderer bone, are the model's for that name, else the renderer's original mesh's. A
    /// model bone the renderer lacks goes to bone 0. The copy is kept on the model per bone layout.</summary>
    public static Mesh ForSkinned(Model model, SkinnedMeshRenderer sk)
    {
        if (!model.Skinned) return model.Mesh;
        var bones = sk.bones;
        var names = new string[bones.Length];
        for (var i = 0; i < names.Length; i++) names[i] = bones[i] != null ? bones[i].name : "";
        var key = "k:" + string.Join("|", names);
        if (model.Variants.TryGetValue(key, out var same)) return same;
        var map = new int[model.Bones!.Length];
        for (var b = 0; b < map.Length; b++)
        {
            map[b] = Array.IndexOf(names, model.Bones[b]);
            if (map[b] >= 0) continue;
            map[b] = 0;
            Once($"skin:{model.Name}:{model.Bones[b]}", $"SKIN WARN: {model.Name} bone {model.Bones[b]} is not on {sk.name}; its vertices go to bone 0");
        }
        var bi = new int[model.VertBones!.Length];
        for (var i = 0; i < bi.Length; i++) bi[i] = map[model.VertBones[i]];
        var old = sk.sharedMesh != null ? sk.sharedMesh.bindposes : null;
        var bp = new float[names.Length * 16];
        for (var i = 0; i < names.Length; i++)
        {
            if (model.BindPoses.TryGetValue(names[i], out var p)) Array.Copy(p, 0, bp, i * 16, 16);
            else if (old != null && i < old.Length) for (var k = 0; k < 16; k++) bp[i * 16 + k] = old[i][k];
        }
        var mesh = UnityEngine.Object.Instantiate(model.Mesh!);
        mesh.name = model.Mesh!.name + "#" + key;
        Skin.Set(mesh, bi, model.VertWeights!, bp, model.V!.Length, names.Length);
        model.Variants[key] = Keep(mesh);
        W($"bones {model.Name} onto {sk.name}: {string.Join(", ", names)}");
        return mesh;
    }
}
