// Stand-in for Il2CppInterop, the bridge between managed plug-ins and the game's IL2CPP runtime.
// Native objects are plain managed objects here, each with a pointer of its own; native arrays are
// unmanaged memory laid out as IL2CPP lays them out, and the engine's internal calls are managed methods.
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Every object of the game; Pointer is unique per object.</summary>
    public abstract class Il2CppObjectBase
    {
        private static long next = 0x1000;
        internal static readonly Dictionary<IntPtr, Il2CppObjectBase> Live = new();

        public IntPtr Pointer { get; private set; }

        protected Il2CppObjectBase() => Register();

        /// <summary>Gives the object a new pointer and makes it findable; used again for copies.</summary>
        internal void Register()
        {
            Pointer = (IntPtr)(next += 8);
            Live[Pointer] = this;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> where T : class
    {
        private T[] items;

        public Il2CppReferenceArray(long size) => items = new T[size];
        public Il2CppReferenceArray(T[] items) => this.items = items;

        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = IL2CPP.ClassOf(typeof(T));
    }

    public static class IL2CPP
    {
        private static readonly List<Type> Classes = new() { null };

        internal static IntPtr ClassOf(Type t)
        {
            Classes.Add(t);
            return (IntPtr)(Classes.Count - 1);
        }

        private static int ElementSize(IntPtr klass)
        {
            var t = Classes[(int)klass];
            return t.IsValueType ? Marshal.SizeOf(t) : IntPtr.Size;
        }

        /// <summary>A zeroed array: a header four pointers wide (class, monitor, bounds, length), then the elements.</summary>
        public static IntPtr il2cpp_array_new(IntPtr klass, ulong length)
        {
            var bytes = 4 * IntPtr.Size + ElementSize(klass) * (int)length;
            var a = Marshal.AllocHGlobal(bytes);
            for (var i = 0; i < bytes; i++) Marshal.WriteByte(a, i, 0);
            Marshal.WriteIntPtr(a, 0, klass);
            Marshal.WriteIntPtr(a, 3 * IntPtr.Size, (IntPtr)(long)length);
            return a;
        }

        /// <summary>The engine's internal call of that name as a delegate of type T; null for a call the engine lacks.</summary>
        public static T ResolveICall<T>(string signature) where T : Delegate
        {
            var name = signature switch
            {
                "UnityEngine.Mesh::SetBoneWeightsImpl" => nameof(SetBoneWeights),
                "UnityEngine.Mesh::set_bindposes" => nameof(SetBindposes),
                "UnityEngine.Mesh::GetBindposeCount" => nameof(GetBindposeCount),
                _ => null
            };
            if (name == null) return null;
            return (T)Delegate.CreateDelegate(typeof(T), typeof(IL2CPP).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!);
        }

        private static unsafe TE[] Read<TE>(IntPtr array) where TE : unmanaged
        {
            var n = (long)Marshal.ReadIntPtr(array, 3 * IntPtr.Size);
            return new ReadOnlySpan<TE>((byte*)array + 4 * IntPtr.Size, (int)n).ToArray();
        }

        private static Mesh MeshAt(IntPtr self) => (Mesh)Il2CppObjectBase.Live[self];

        private static void SetBoneWeights(IntPtr self, IntPtr array) => MeshAt(self).boneWeights = Read<BoneWeight>(array);

        private static void SetBindposes(IntPtr self, IntPtr array) => MeshAt(self).bindposes = Read<Matrix4x4>(array);

        private static int GetBindposeCount(IntPtr self) => MeshAt(self).bindposes.Length;
    }
}
