/*
 * Checks which objects of a loaded scene end up with an added MeshCollider carrying a
 * Legacy_-prefixed mesh, which primitive colliders are then disabled, and what the run logs. Each
 * test opens a PluginRun in a using declaration, loads a scene from a sample file or from inline
 * JSON in the format Build reads, and reads components back by hierarchy path through the
 * statically imported helpers. The second test pairs objects that differ in a single respect, such
 * as size, depth, rotation or a Rigidbody, to show which of them are restored.
 */
using UnityEngine;
using Xunit;
using static LegacyClimbAndWalls.Tests.PluginRun;

namespace LegacyClimbAndWalls.Tests;

public class MeshJobTests
{
    /// <summary>
    /// The result is null both when there is no MeshCollider and when one has no mesh, so
    /// Assert.Null covers either case.
    /// </summary>
    private static string MeshOf(string path) => Get<MeshCollider>(path)?.sharedMesh?.name;

    [Fact]
    public void MatchingMesh_GetsLegacyMeshCollider_PrimitivesDisabled()
    {
        using var run = new PluginRun();
        LoadSample("Factory.json");

        var wheel = Get<MeshCollider>("Wheel");
        // Compares name, vertex count and convex flag in one tuple, so a failure shows all three
        // values.
        Assert.Equal(("Legacy_BigWheel", 8, false), (wheel.sharedMesh.name, wheel.sharedMesh.vertexCount, wheel.convex));
        // The pak's second BigWheel entry is the one with these bounds.
        Assert.Equal("(4.00, 4.00, 1.00)", wheel.sharedMesh.bounds.size.ToString());
        var box = Get<BoxCollider>("Wheel");
        Assert.False(box.enabled);
        // Build gives every collider its own material, so reference equality here shows the added
        // MeshCollider took the box's material object.
        Assert.Same(box.sharedMaterial, wheel.sharedMaterial);
        // Only the box is disabled; the sphere on the same object stays enabled.
        Assert.True(Get<SphereCollider>("Wheel").enabled);

        // Belt parts need no primitive; a built mesh is shared.
        Assert.Equal("Legacy_FactorySpinner", MeshOf("Belt/FactorySpinner"));
        // The FactorySpinner mesh is restored as convex, unlike BigWheel.
        Assert.True(Get<MeshCollider>("Belt/FactorySpinner").convex);
        Assert.Equal("Legacy_BigWheel", MeshOf("Belt/BigWheel"));
    }

    [Fact]
    public void MeshRules_WhatIsRestoredAndWhatIsLeftAlone()
    {
        using var run = new PluginRun();
        Load("Rules", """
            [
              {"name": "Near", "mesh": {"name": "BigWheel", "size": [4.08, 4, 1]}, "colliders": [{"type": "Capsule"}]},
              {"name": "Off", "mesh": {"name": "BigWheel", "size": [4.12, 4, 1]}, "colliders": [{"type": "Box"}]},
              {"name": "Rock", "colliders": [{"type": "Box"}], "children": [
                {"name": "Rock_LOD_0", "mesh": {"name": "BigWheel", "size": [2, 2, 0.5]}}]},
              {"name": "Tilted", "colliders": [{"type": "Box"}], "children": [
                {"name": "Tilted_LOD_0", "rotation": [0, 0.7071068, 0, 0.7071068], "mesh": {"name": "BigWheel", "size": [2, 2, 0.5]}}]},
              {"name": "Props", "children": [{"name": "Armature", "children": [
                {"name": "Arm", "mesh": {"name": "BigWheel", "size": [2, 2, 0.5]}, "colliders": [{"type": "Box"}]}]}]},
              {"name": "Merged", "mesh": {"name": "BigWheel", "size": [2, 2, 0.5]}, "colliders": [{"type": "Box", "size": [2, 2, 5]}]},
              {"name": "Cart", "mesh": {"name": "BigWheel", "size": [2, 2, 0.5]}, "colliders": [{"type": "Box"}], "rigidbody": {}},
              {"name": "Spinner", "mesh": {"name": "FactorySpinner", "center": [0, 0.5, 0]}, "colliders": [{"type": "Box"}], "rigidbody": {}},
              {"name": "Done", "mesh": {"name": "BigWheel", "size": [2, 2, 0.5]}, "colliders": [{"type": "Mesh"}, {"type": "Box"}]},
              {"name": "Bare", "mesh": {"name": "BigWheel", "size": [2, 2, 0.5]}}
            ]
            """);

        // Near's 4.08 wide bounds still count as a match, while Off's 4.12 does not.
        Assert.Equal("Legacy_BigWheel", MeshOf("Near"));
        Assert.False(Get<CapsuleCollider>("Near").enabled);
        Assert.Null(MeshOf("Off"));
        // A mesh found on an LOD child is restored on the parent that holds the collider, and the
        // child gets none.
        Assert.Equal("Legacy_BigWheel", MeshOf("Rock"));
        Assert.Null(Get<MeshCollider>("Rock/Rock_LOD_0"));
        // The same child turned a quarter turn about Y is not matched, and its box stays enabled.
        Assert.Null(MeshOf("Tilted"));
        Assert.True(Get<BoxCollider>("Tilted").enabled);
        Assert.Null(MeshOf("Props/Armature/Arm"));
        Assert.Null(MeshOf("Merged"));
        // A Rigidbody stops a BigWheel from being restored, yet the Rigidbody on Spinner does not
        // stop FactorySpinner.
        Assert.Null(MeshOf("Cart"));
        Assert.Equal("Legacy_FactorySpinner", MeshOf("Spinner"));
        Assert.True(Get<BoxCollider>("Done").enabled);
        // Done already has an empty MeshCollider, so no mesh is set and its box is left enabled.
        Assert.Null(MeshOf("Done"));
        Assert.Null(Get<MeshCollider>("Bare"));
        // The count of 3 matches Near, Rock and Spinner, the only objects restored above.
        Assert.Contains("Escena 'Rules': 3 colisiones legacy restauradas.", run.Log);
    }
}
