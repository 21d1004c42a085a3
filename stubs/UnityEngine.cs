// Stand-in for the Unity engine: a plain object model with no renderer. Engine objects keep their
// fields, names, hierarchy and components; Instantiate copies; FindObjectsOfTypeAll finds the live
// objects of a type; prefab assets are the objects whose scene is not valid.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)(long)Pointer;

        /// <summary>A copy of the object, or of a game object's whole hierarchy; references inside it point into
        /// the copy, references outside stay. A copied game object stands at the root of the loaded scene.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var o in go != null ? go.Hierarchy() : new Object[] { original })
            {
                // MemberwiseClone copies every field, and the loop below then replaces each field
                // through Copy. Unity's Instantiate carries over only serialized fields, so a
                // private field without SerializeField starts at its default in a real clone, but
                // it keeps its value here.
                var c = (Object)o.MemberwiseClone();
                c.Register();
                map[o] = c;
            }
            foreach (var (o, c) in map)
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType!)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, Copy(f.GetValue(o), map));
            var copy = (T)map[original];
            if (go != null)
            {
                var root = (GameObject)map[go];
                root.transform.SetParent(null, false);
                root.ownScene = Scene.Loaded;
                root.name += "(Clone)";
            }
            else copy.name += "(Clone)";
            return copy;
        }

        /// <summary>As the engine serializes: objects are mapped, arrays, lists and [Serializable] classes copied.</summary>
        private static object Copy(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType()!, a.Length);
                    for (var i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(v.GetType())!;
                    foreach (var e in l) nl.Add(Copy(e, map));
                    return nl;
            }
            var type = v.GetType();
            if (type.IsValueType || !type.IsSerializable || type == typeof(string)) return v;
            var n = RuntimeHelpers.GetUninitializedObject(type);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(n, Copy(f.GetValue(v), map));
            return n;
        }
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() where T : Component => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        private List<Component> components = new();
        internal Scene ownScene = Scene.Loaded;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }

        public Scene scene
        {
            get
            {
                var t = transform;
                while (t.parent != null) t = t.parent;
                return t.gameObject.ownScene;
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { go = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        /// <summary>This object's and its children's, depth first; the stand-in has no inactive objects.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => Hierarchy().OfType<T>().ToArray();

        internal IEnumerable<Object> Hierarchy()
        {
            yield return this;
            foreach (var c in components) yield return c;
            foreach (var child in transform.children)
                foreach (var o in child.gameObject.Hierarchy()) yield return o;
        }
    }

    public sealed class Transform : Component
    {
        private Transform parentT;
        internal List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>The local placement is kept as it is, whatever worldPositionStays says.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class SkinnedMeshRenderer : Component
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public sealed class Material : Object
    {
        public Material(string name) => this.name = name;
    }

    public sealed class Mesh : Object
    {
        private List<int[]> submeshes = new() { Array.Empty<int>() };

        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public IndexFormat indexFormat { get; set; }
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();

        /// <summary>Every submesh's triangles; setting them leaves one submesh.</summary>
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set => submeshes = new() { value };
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); submeshes.RemoveRange(value, submeshes.Count - value); }
        }

        public void SetTriangles(int[] triangles, int submesh) => submeshes[submesh] = triangles;

        /// <summary>The stand-in keeps no bounds.</summary>
        public void RecalculateBounds() { }

        /// <summary>
        /// Only BlendIndices is answered, and it is true when the mesh has bone weights; every
        /// other attribute gives false here, while Unity reports each attribute that the mesh
        /// holds.
        /// </summary>
        public bool HasVertexAttribute(VertexAttribute a) => a == VertexAttribute.BlendIndices && boneWeights.Length > 0;
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Rect rect { get; private set; }
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The pivot argument is dropped and the sprite keeps no pivot, whereas Unity stores it as
        /// Sprite.pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Il2CppObjectBase.Live.Values.OfType<T>().ToArray();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>Degrees about z, then x, then y, as the engine turns.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double h = Math.PI / 360;
            double cx = Math.Cos(x * h), sx = Math.Sin(x * h), cy = Math.Cos(y * h), sy = Math.Sin(y * h), cz = Math.Cos(z * h), sz = Math.Sin(z * h);
            return new((float)(cy * sx * cz + sy * cx * sz), (float)(sy * cx * cz - cy * sx * sz),
                       (float)(cy * cx * sz - sy * sx * cz), (float)(cy * cx * cz + sy * sx * sz));
        }
    }

    /// <summary>Sixteen floats, column by column.</summary>
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public float this[int index]
        {
            get => Unsafe.Add(ref m00, index);
            set => Unsafe.Add(ref m00, index) = value;
        }
    }

    /// <summary>Four weights, then four bone indices: 32 bytes.</summary>
    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class ColorUtility
    {
        /// <summary>"#rgb", "#rgba", "#rrggbb" or "#rrggbbaa".</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Only the # forms are accepted; Unity also parses colour names such as red, which
            // give false here.
            if (html is not { Length: > 1 } || html[0] != '#') return false;
            var h = html[1..];
            if (h.Length is 3 or 4) h = string.Concat(h.Select(c => new string(c, 2)));
            if (h.Length == 6) h += "ff";
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            color = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }

        /// <summary>
        /// Components are not clamped here: an r of 1.2 gives 306, written as 132 in three digits,
        /// whereas Unity clamps to the 0 to 1 range first and gives FF.
        /// </summary>
        public static string ToHtmlStringRGB(Color c)
            => $"{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}";
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Scene Loaded = new() { loaded = true };
        private bool loaded;
        public bool IsValid() => loaded;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { BlendIndices }
}
