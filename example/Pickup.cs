// Blank stand-in for the game's Pickup component, which marks an item the player can carry.
namespace LegacyClimbAndWalls.Example;

public class Pickup : UnityEngine.MonoBehaviour
{
}
