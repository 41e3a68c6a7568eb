/*
 * Tests the delayed rescue of pickups stuck inside a counter box. Each test loads a House scene
 * whose Interior/Cube.005 carries one box collider, adds items around it, then advances simulated
 * time past the delayed pass before checking where each rigidbody ended up.
 */
using UnityEngine;
using Xunit;
using static LegacyClimbAndWalls.Tests.PluginRun;

namespace LegacyClimbAndWalls.Tests;

public class RescueJobTests
{
    /// <summary>
    /// The box is centred at y 0.45 with height 0.9, so it spans y 0 to 0.9. The enabled flag is
    /// spliced in as a JSON literal.
    /// </summary>
    private static string Counter(bool enabled) => $$"""
        {"name": "House", "children": [{"name": "Interior", "children": [
          {"name": "Cube.005", "position": [0, 0.45, 0], "colliders": [{"type": "Box", "size": [2, 0.9, 1], "enabled": {{(enabled ? "true" : "false")}}}]}]}]}
        """;

    /// <summary>
    /// Every item sits at x 0.5, z 0.2, inside the counter's footprint, and carries nonzero linear
    /// and angular velocity so that a rescue can be seen to zero them. The y value, the component
    /// list and the kinematic flag pick the case.
    /// </summary>
    private static string Item(string name, string y, string components = "\"Pickup\"", string kinematic = "false") => $$"""
        {"name": "{{name}}", "position": [0.5, {{y}}, 0.2], "colliders": [{"type": "Box", "size": [0.2, 0.2, 0.2]}],
         "rigidbody": {"isKinematic": {{kinematic}}, "velocity": [0, -1, 0], "angularVelocity": [1, 0, 0]}, "components": [{{components}}]}
        """;

    private static Vector3 Position(string path) => Get<Rigidbody>(path).position;

    [Fact]
    public void DelayedPass_LiftsPickupsStuckInsideTheCounter()
    {
        using var run = new PluginRun();
        Load("House", "[" + string.Join(",", Counter(true), Item("Mug", "0.3"), Item("Lamp", "0.8"),
            Item("Crate", "0.3", kinematic: "true"),
            Item("Stone", "0.3", components: ""), Item("PlayerHand", "0.3")) + "]");
        // 3.5 seconds is enough to reach the pass that SceneJobTests logs at +3.0s.
        Time.Advance(3.5f);

        var mug = Get<Rigidbody>("Mug");
        Assert.Equal("(0.50, 1.12, 0.20)", mug.position.ToString());
        Assert.Equal(("(0.00, 0.00, 0.00)", "(0.00, 0.00, 0.00)"), (mug.linearVelocity.ToString(), mug.angularVelocity.ToString()));
        // Of the five items, only Mug is expected to move: the higher Lamp, the kinematic Crate,
        // the Stone with no Pickup component and PlayerHand all stay put, which matches the count
        // of 1 in the log.
        Assert.Equal(0.8f, Position("Lamp").y, 3);
        Assert.Equal(0.3f, Position("Crate").y, 3);
        Assert.Equal(0.3f, Position("Stone").y, 3);
        Assert.Equal(0.3f, Position("PlayerHand").y, 3);
        Assert.Contains("[Legacy] Escena 'House': 1 objetos rescatados del mostrador.", run.Log);
    }

    [Fact]
    public void DisabledCounterCollider_RescuesNothing()
    {
        using var run = new PluginRun();
        Load("House", "[" + Counter(false) + "," + Item("Mug", "0.3") + "]");
        Time.Advance(3.5f);
        Assert.Equal(0.3f, Position("Mug").y, 3);
    }
}
