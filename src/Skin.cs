/*
 * Builds native arrays of bone weights and bindpose matrices by hand and passes them to the engine
 * through function pointers that Init provides, logging a note when a mesh does not show the
 * expected result.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace DiceKingdoms.CivTemplate;

/// <summary>
/// Puts bone weights and bindposes onto a mesh through the engine's own native
/// calls, so a skinned model deforms with its bones.
/// </summary>
internal static partial class Skin
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetBoneWeightsArr(nint self, nint array);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetBindposes(nint self, nint array);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetBindposeCount(nint self);

    private static SetBoneWeightsArr setBW;
    private static SetBindposes setBP;
    private static GetBindposeCount getBPC;
    private static nint weightClass;
    private static nint matrixClass;

    /// <summary>
    /// Expects four bone indices and four weights per vertex in bi and bw, and sixteen floats per
    /// bindpose in bp; nv and nb are the vertex and bindpose counts.
    /// </summary>
    public static unsafe void Set(Mesh mesh, int[] bi, float[] bw, float[] bp, int nv, int nb)
    {
        // Without the native calls the mesh keeps no weights, and the warning is logged only once.
        if (!Init())
        {
            Data.Once("skin:init", "SKIN FAIL: engine calls not found, skinned models stay rigid");
            return;
        }
        // A weight of zero gets bone index zero.
        nint warr = IL2CPP.il2cpp_array_new(weightClass, (ulong)nv);
        // Element data starts after four pointer-sized header words of the native array.
        byte* w = (byte*)(warr + 4 * IntPtr.Size);
        for (int v = 0; v < nv; v++)
        {
            // Each 32-byte element holds four float weights followed by four int bone indices.
            float* p = (float*)(w + v * 32);
            int* q = (int*)(w + v * 32 + 16);
            for (int k = 0; k < 4; k++)
            {
                p[k] = bw[v * 4 + k];
                q[k] = bw[v * 4 + k] > 0 ? bi[v * 4 + k] : 0;
            }
        }
        setBW(mesh.Pointer, warr);
        // A mesh still lacking BlendIndices after the call did not take the weights; only a note
        // is logged.
        if (!mesh.HasVertexAttribute(VertexAttribute.BlendIndices))
        {
            Data.W("SKIN WARN: weights did not apply on " + mesh.name);
        }

        nint barr = IL2CPP.il2cpp_array_new(matrixClass, (ulong)nb);
        float* m = (float*)(barr + 4 * IntPtr.Size);
        // Bindposes are copied as raw floats, sixteen per matrix, in the order they sit in bp.
        for (int i = 0; i < nb * 16; i++)
        {
            m[i] = bp[i];
        }
        setBP(mesh.Pointer, barr);
        // getBPC may be null, in which case the count check is skipped.
        if (getBPC != null && getBPC(mesh.Pointer) != nb)
        {
            Data.W("SKIN WARN: bindpose count " + getBPC(mesh.Pointer) + " expected " + nb + " on " + mesh.name);
        }
    }
}
