/*
 * Checks the Models helpers against hand-built Unity objects. Placed brings a model into a part's
 * local space, ForSkinned remaps bone weights and bind poses to a renderer's bone order, and Get
 * loads a model file and caches it. Each expected number is worked out from the transforms, bones
 * and weights the test builds, and the Host log is read to count warnings.
 */
using DiceKingdoms.CivTemplate;
using DiceModders.ModCore.Tools;
using UnityEngine;
using Xunit;

namespace CivTemplate.Tests;

public class MeshTests
{
    /// <summary>
    /// Each test reads Host.Plugin first and throws the value away; only the read itself matters.
    /// </summary>
    public MeshTests() => _ = Host.Plugin;

    /// <summary>
    /// Compares to four decimal places, since the matrix math leaves small float errors.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 4);
        Assert.Equal(expected.y, actual.y, 4);
        Assert.Equal(expected.z, actual.z, 4);
    }

    [Fact]
    public void A_model_placed_on_a_part_under_a_moved_turned_scaled_child_lands_in_that_part_s_space()
    {
        var root = new GameObject("root").transform;
        var child = new GameObject("child").transform;
        child.SetParent(root, false);
        child.localPosition = new Vector3(2, 0, 1);
        child.localRotation = Quaternion.Euler(0, 90, 0);
        child.localScale = new Vector3(2, 2, 2);
        var part = new GameObject("part").transform;
        part.SetParent(child, false);
        part.localPosition = new Vector3(0, 1, 0);
        Assert.Equal(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, Models.Relative(root, root));

        // In the root's space the part's (1,0,0) stands at (2,2,-1) and its (0,0,1) at (4,2,1); its x axis points along -z.
        var model = new Model { Name = "test-placed", V = new[] { new Vector3(2, 2, -1), new Vector3(4, 2, 1) }, N = new[] { new Vector3(0, 0, -1), new Vector3(0, 1, 0) } };
        var mesh = Models.Placed(model, new Mesh { name = "basis" }, "test-part", Models.Relative(part, root));

        // The vertices come back to the part's own (1,0,0) and (0,0,1).
        Near(new Vector3(1, 0, 0), mesh.vertices[0]);
        Near(new Vector3(0, 0, 1), mesh.vertices[1]);
        // The normal comes back as the unit (1,0,0), so the scale of 2 stretches the vertices but
        // not the normals.
        Near(new Vector3(1, 0, 0), mesh.normals[0]);
        Near(new Vector3(0, 1, 0), mesh.normals[1]);
    }

    [Fact]
    public void A_skinned_model_follows_the_renderer_s_bone_order_and_warns_once_for_a_bone_it_lacks()
    {
        // pose(f) puts f at index 12, which the bind-pose check reads back through the matrix
        // indexer to tell the poses apart.
        var pose = (float f) => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, f, 0, 0, 1 };
        var model = new Model
        {
            Name = "test-skinned", Bones = new[] { "A", "B", "C" },
            V = new Vector3[2], Mesh = new Mesh { name = "custom-test-skinned", vertices = new Vector3[2] },
            VertBones = new[] { 0, 2, 0, 0, 1, 0, 0, 0 }, VertWeights = new[] { 0.6f, 0.4f, 0, 0, 1, 0, 0, 0 },
            BindPoses = { ["A"] = pose(1), ["C"] = pose(3) }
        };
        Transform Bone(string name) => new GameObject(name).transform;
        // Renderer bone D has no model pose, so its slot keeps this mesh's first bind pose, marked
        // by m00 = 7.
        var original = new Mesh { name = "test-original", bindposes = new[] { new Matrix4x4 { m00 = 7 }, default, default } };
        var sk = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        sk.bones = new[] { Bone("D"), Bone("C"), Bone("A") };
        sk.sharedMesh = original;

        var mesh = Models.ForSkinned(model, sk);

        Assert.True(Models.IsOurs(mesh));
        var w = mesh.boneWeights;
        // Vertex 0 weights model bones A and C, which are indices 2 and 1 in the renderer order D,
        // C, A. Vertex 1 uses only B, which the renderer lacks, so it falls to index 0 with the
        // full weight.
        Assert.Equal((2, 1, 0.6f, 0.4f), (w[0].boneIndex0, w[0].boneIndex1, w[0].weight0, w[0].weight1));
        Assert.Equal((0, 1f), (w[1].boneIndex0, w[1].weight0));
        Assert.Equal(new[] { 7f, 3f, 1f }, mesh.bindposes.Select(m => m[0] == 7 ? 7 : m[12]));
        Assert.Equal(1, Host.Count("SKIN WARN: test-skinned bone B"));

        // A new bone order gives a new mesh, but the warning for B is not repeated.
        sk.bones = new[] { Bone("C"), Bone("A") };
        Assert.NotSame(mesh, Models.ForSkinned(model, sk));
        Assert.Equal(1, Host.Count("SKIN WARN: test-skinned bone B"));
        Assert.DoesNotContain("SKIN FAIL", Host.Log);
    }

    [Fact]
    public void A_model_file_is_parsed_with_its_bones_and_cached_on_disk()
    {
        var knight = Models.Get("knight")!;
        Assert.Equal(new[] { "Hips", "Spine", "Head" }, knight.Bones);
        // Bone indices come four per vertex.
        Assert.Equal(knight.V!.Length * 4, knight.VertBones!.Length);
        Assert.Equal(-1.5f, knight.BindPoses["Head"][13]);
        Assert.True(File.Exists(DiskCache.PathFor(Models.CacheFolder, "knight.bin")));
        Assert.Null(Models.Get("no-such-model"));
    }
}
