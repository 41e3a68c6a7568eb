/*
 * Tests how the plug-in restores legacy colliders when scenes load, both at once and in a pass run
 * about three seconds later. It covers which scene names are skipped, the Enabled and
 * VerboseLogging config keys, compound box tables and how passes stop on a Single load or when the
 * manager is destroyed. Success is read from the log and from the original COLLIDER box being
 * disabled.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LegacyClimbAndWalls.Tests.PluginRun;
using Object = UnityEngine.Object;

namespace LegacyClimbAndWalls.Tests;

public class SceneJobTests
{
    private const string Generator =
        """[{"name": "Machine", "children": [{"name": "FactoryGenerator", "mesh": {"name": "G"}}, {"name": "COLLIDER", "colliders": [{"type": "Box"}]}]}]""";

    /// <summary>
    /// Restoration shows up as the original COLLIDER box being switched off, so a false value means
    /// the machine was left alone.
    /// </summary>
    private static bool Restored => !Get<BoxCollider>("Machine/COLLIDER").enabled;

    [Fact]
    public void Start_LogsLoadLineWithMeshCount()
    {
        using var run = new PluginRun();
        Assert.Contains("Legacy Colliders v2.2.0 cargado (3 mallas legacy listas).", run.Log);
    }

    [Fact]
    public void SceneLoad_SkipsMenuAndBootstrap_RestoresGameplayAtOnce()
    {
        using var run = new PluginRun();
        // These names are expected to be skipped. BootstrapLevel, loaded next, is restored, so the
        // skip cannot be a simple prefix match on Bootstrap.
        foreach (string name in new[] { "MainMenu", "pause_menu", "Bootstrap" })
        {
            Load(name, Generator);
            Assert.False(Restored, name);
        }
        Load("BootstrapLevel", Generator);
        Assert.True(Restored);
        Assert.Contains("[Legacy] Escena 'BootstrapLevel': 1 colisiones legacy restauradas.", run.Log);
    }

    [Fact]
    public void SceneLoad_DoesNothingWhenDisabledInConfig()
    {
        // The comment line checks that the config parser tolerates '#' lines.
        using var run = new PluginRun("[General]\n# off\nEnabled = false\n");
        Load("Level", Generator);
        // Advancing time confirms that no delayed pass runs either.
        Time.Advance(3.5f);
        Assert.False(Restored);
        Assert.DoesNotContain("Escena", run.Log);
    }

    [Fact]
    public void CompoundBoxes_GeneratorAndBeltTables()
    {
        using var run = new PluginRun();
        LoadSample("Factory.json");

        Transform root = GameObject.Find("Generator").transform;
        // Two of Generator's children should keep a BoxCollider that is now disabled.
        Assert.Equal(2, Enumerable.Range(0, root.childCount).Count(i => root.GetChild(i).GetComponent<BoxCollider>() is { enabled: false }));
        GameObject generator = GameObject.Find("Generator/LegacyCollider");
        Assert.Equal(10, generator.GetComponents<BoxCollider>().Length);
        Assert.Equal((8, "Climbable"), (generator.layer, generator.tag));
        Transform rotated = GameObject.Find("Generator/LegacyCollider/LegacyBox").transform;
        Assert.Equal("(6.78, 4.14, 3.46)", rotated.localScale.ToString());
        Assert.Equal("Metal", rotated.GetComponent<BoxCollider>().sharedMaterial.name);

        GameObject belt = GameObject.Find("Belt/LegacyCollider");
        Assert.Equal(2, belt.GetComponents<BoxCollider>().Length);
        Assert.Equal(4, belt.transform.childCount);
        Assert.False(Get<BoxCollider>("Belt/COLLIDER").enabled);
        Assert.Equal("(10.00, 2.00, 0.20)", Get<BoxCollider>("Belt/Factory_Grate").size.ToString());
        // A second grate named with the " (1)" suffix should match the first grate's size but use
        // the Rubber material.
        BoxCollider added = Get<BoxCollider>("Belt/Factory_Grate (1)");
        Assert.Equal(("(10.00, 2.00, 0.20)", "Rubber"), (added.size.ToString(), added.sharedMaterial.name));
        Assert.Contains("Escena 'Factory': 3 colisiones legacy restauradas.", run.Log);
    }

    [Fact]
    public void DelayedPass_CatchesLateObject_AndAdditiveLoadKeepsIt()
    {
        using var run = new PluginRun();
        Load("Level", "[]");
        // The machine is added after the load, so only the delayed pass can find it. The additive
        // load of Extra must not cancel that pass, and the log still names Level.
        Example.GameHost.AddObjects(Generator);
        Load("Extra", "[]", LoadSceneMode.Additive);
        Time.Advance(3.5f);
        Assert.True(Restored);
        Assert.Contains("[Legacy] Escena 'Level' (pasada +3.0s): +1 colisiones restauradas.", run.Log);
    }

    [Fact]
    public void SingleLoad_StopsEarlierPasses_EvenForMenu()
    {
        using var run = new PluginRun();
        Load("Level", "[]");
        Example.GameHost.AddObjects(Generator);
        // A Single load cancels Level's pending pass even though MainMenu itself is skipped.
        Load("MainMenu", "[]");
        Time.Advance(3.5f);
        Assert.DoesNotContain("pasada", run.Log);
    }

    [Fact]
    public void VerboseLogging_LogsEachRestoredObjectAndCompound()
    {
        using var run = new PluginRun("[General]\nVerboseLogging = true\n");
        LoadSample("Factory.json");
        Assert.Contains("[Legacy] Compuesto 'Generator': 2 cajas simplificadas -> 11 cajas legacy.", run.Log);
        Assert.Contains("[Legacy] Compuesto 'Belt': 1 cajas simplificadas -> 6 cajas legacy.", run.Log);
        Assert.Contains("[Legacy] Wheel -> BigWheel (verts=8, convex=False, reemplazados=1)", run.Log);
    }

    [Fact]
    public void Unload_StopsListeningAndStopsPasses()
    {
        using var run = new PluginRun();
        Load("Level", "[]");
        Example.GameHost.AddObjects(Generator);
        // Destroying the manager must cancel the pending pass and stop scene-load handling, so
        // neither the late machine nor a fresh load is restored.
        Object.Destroy(run.Manager);
        Time.Advance(3.5f);
        Assert.False(Restored);
        Load("Level", Generator);
        Assert.False(Restored);
        Assert.DoesNotContain("Escena", run.Log);
    }
}
