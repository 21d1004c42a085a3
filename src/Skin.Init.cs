using Il2CppInterop.Runtime;
using UnityEngine;

namespace DiceKingdoms.CivTemplate;

internal static partial class Skin
{
    private static bool? ready;

    /// <summary>
    /// Resolves the engine's calls and classes once; later calls return the first answer. True when
    /// both setters and both classes were found. The bindpose count may be missing.
    /// </summary>
    private static bool Init()
    {
        if (ready is bool done) return done;
        setBW = IL2CPP.ResolveICall<SetBoneWeightsArr>("UnityEngine.Mesh::SetBoneWeightsImpl");
        setBP = IL2CPP.ResolveICall<SetBindposes>("UnityEngine.Mesh::set_bindposes");
        getBPC = IL2CPP.ResolveICall<GetBindposeCount>("UnityEngine.Mesh::GetBindposeCount");
        weightClass = Il2CppClassPointerStore<BoneWeight>.NativeClassPtr;
        matrixClass = Il2CppClassPointerStore<Matrix4x4>.NativeClassPtr;
        ready = setBW != null && setBP != null && weightClass != 0 && matrixClass != 0;
        return ready.Value;
    }
}
