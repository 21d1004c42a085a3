/*
 * Holds the data of one model: a mesh with several triangle index sets, optional per-vertex bone
 * indices and weights, a flag position and yaw, a second mesh with pivot, spin, bob and period
 * values, bind poses, anchors and named mesh variants.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DiceKingdoms.CivTemplate;

/// <summary>A model for the civ's buildings and units.</summary>
internal sealed class Model
{
    public string? Name;
    public Mesh? Mesh;
    public int[]? BaseTris;
    public int[]? CropTris;
    public int[]? SailTris;
    public int[]? AllTris;

    public string[]? Bones;
    public int[]? VertBones;
    public float[]? VertWeights;
    public bool HasFlag;
    public Vector3 FlagPos;
    public float FlagYaw;
    public Vector3[]? V;
    public Vector3[]? N;
    public Mesh? FloatMesh;
    public Vector3 FloatPivot;
    public float FloatSpin;
    public float FloatBob;
    public float FloatPeriod;

    /// <summary>
    /// True exactly when Bones is set; VertBones and VertWeights are not checked here.
    /// </summary>
    public bool Skinned => Bones != null;

    public Dictionary<string, float[]> BindPoses = new();
    public List<(string, Vector3, float)> Anchors = new();
    public readonly Dictionary<string, Mesh> Variants = new();
}
