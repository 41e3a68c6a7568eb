// The host's part: loads the plug-in as BepInEx's chainloader does, builds each scene file's objects
// and loads the scene as the game does, lets game time pass, and prints what each scene holds.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LegacyClimbAndWalls.Example;

/// <summary>
/// Runs the plug-in against scenes described in JSON files, the way the game would host it. Main
/// first puts every [BepInPlugin] type on one object kept in the DontDestroyOnLoad scene, so those
/// components exist before any scene is loaded. Each file argument is then loaded as a scene named
/// after the file, with AddObjects and Build creating its objects as the load's callback. After
/// each load, three and a half seconds of game time pass so that waiting coroutines can run, and
/// then the scene's hierarchy is printed. The load mode is the only state carried from one argument
/// to the next: a --additive flag sets it for the following file only.
/// </summary>
public static class GameHost
{
    /// <summary>Usage: [--additive] scene.json ...; the flag loads the next file Additive, else Single.</summary>
    public static void Main(string[] args)
    {
        // The plug-ins come first, so whatever they set up in Awake is in place before the first
        // scene's objects are built and its load is reported.
        GameObject manager = LoadPlugins();
        LoadSceneMode mode = LoadSceneMode.Single;
        foreach (string arg in args)
        {
            // The flag itself loads nothing; it only changes the mode used for the next file.
            if (arg == "--additive") { mode = LoadSceneMode.Additive; continue; }
            Scene scene = LoadScene(Path.GetFileNameWithoutExtension(arg), File.ReadAllText(arg), mode);
            // Resetting here limits the flag to one file: "a.json --additive b.json c.json" loads
            // a Single, b Additive, then c Single again, which unloads a and b.
            mode = LoadSceneMode.Single;
            // Game time must pass before printing, because coroutines started during the load only
            // resume inside Time.Advance.
            Time.Advance(3.5f);
            // Only this scene's roots are printed, so the manager object in DontDestroyOnLoad
            // never appears in the output.
            Print(scene, Console.Out);
        }
        // Destroying the manager also releases the plug-in components on it, which stops their
        // coroutines and sends them OnDestroy.
        Object.Destroy(manager);
    }

    /// <summary>Adds each [BepInPlugin] type of the plug-in assembly to one manager object, as the chainloader does.</summary>
    public static GameObject LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        // A Single load clears the roots of every other loaded scene, so without this move the
        // plug-ins would be dropped by the first scene.
        Object.DontDestroyOnLoad(manager);
        // The assembly is looked for next to the running host; if the file is not there,
        // Assembly.LoadFrom throws.
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LegacyClimbAndWalls.dll"));
        // The false argument means inherited attributes are ignored, so only types that carry
        // [BepInPlugin] themselves are added.
        foreach (Type type in plugin.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
        {
            // Every plug-in type goes onto the same object, and AddComponent runs each one's Awake
            // immediately, in GetTypes order.
            manager.AddComponent(type);
        }
        return manager;
    }

    /// <summary>
    /// The builder runs after the new scene becomes active, so every GameObject that AddObjects
    /// creates becomes one of that scene's roots, and sceneLoaded is raised only after the objects
    /// exist.
    /// </summary>
    public static Scene LoadScene(string name, string json, LoadSceneMode mode) =>
        SceneManager.LoadScene(name, mode, () => AddObjects(json));

    /// <summary>Builds each entry of a JSON array, with its children, as a root of the active scene.</summary>
    public static void AddObjects(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // The root must be a JSON array, otherwise EnumerateArray throws; a null parent keeps each
        // entry a root.
        foreach (JsonElement entry in document.RootElement.EnumerateArray()) { Build(entry, null); }
    }

    private static void Build(JsonElement entry, Transform parent)
    {
        // "name" is required, because GetProperty throws when the key is missing; every other key
        // is optional.
        var go = new GameObject(entry.GetProperty("name").GetString());
        Transform t = go.transform;
        // With worldPositionStays false, the local values set below are taken as they are relative
        // to the parent, not converted from world space.
        t.SetParent(parent, false);
        t.localPosition = Vec(entry, "position", Vector3.zero);
        t.localScale = Vec(entry, "scale", Vector3.one);
        if (entry.TryGetProperty("rotation", out JsonElement r))
        {
            // The four numbers are taken in x, y, z, w order and are not normalized; for example
            // [0, 0.7071068, 0, 0.7071068] is a quarter turn about Y.
            t.localRotation = new Quaternion(r[0].GetSingle(), r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle());
        }
        if (entry.TryGetProperty("layer", out JsonElement layer)) { go.layer = layer.GetInt32(); }
        if (entry.TryGetProperty("tag", out JsonElement tag)) { go.tag = tag.GetString(); }
        if (entry.TryGetProperty("mesh", out JsonElement mesh)) { go.AddComponent<MeshFilter>().sharedMesh = MeshOf(mesh); }

        foreach (JsonElement c in Items(entry, "colliders"))
        {
            // A short name is widened to the engine type, so "Box" becomes
            // UnityEngine.BoxCollider; a name with no such type makes GetType return null.
            Type type = typeof(Collider).Assembly.GetType("UnityEngine." + c.GetProperty("type").GetString() + "Collider");
            var col = (Collider)go.AddComponent(type);
            col.enabled = Flag(c, "enabled", true);
            col.isTrigger = Flag(c, "isTrigger", false);
            // Each collider gets its own new PhysicsMaterial, so two colliders built here never
            // share a material object, even when the names are the same.
            if (c.TryGetProperty("material", out JsonElement material)) { col.sharedMaterial = new PhysicsMaterial(material.GetString()); }
            if (col is BoxCollider box)
            {
                box.center = Vec(c, "center", Vector3.zero);
                box.size = Vec(c, "size", Vector3.one);
            }
            if (col is MeshCollider meshCollider)
            {
                meshCollider.convex = Flag(c, "convex", false);
                if (c.TryGetProperty("mesh", out JsonElement m)) { meshCollider.sharedMesh = MeshOf(m); }
            }
        }

        // Any "rigidbody" value, even an empty {}, adds the body; the keys inside it only change
        // the defaults.
        if (entry.TryGetProperty("rigidbody", out JsonElement rb))
        {
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.isKinematic = Flag(rb, "isKinematic", false);
            // The JSON key "velocity" sets linearVelocity.
            body.linearVelocity = Vec(rb, "velocity", Vector3.zero);
            body.angularVelocity = Vec(rb, "angularVelocity", Vector3.zero);
        }

        // Game components by type name; their stand-ins, such as Pickup, live in this assembly.
        foreach (JsonElement c in Items(entry, "components"))
        {
            // Matching is on the simple type Name across this assembly; First throws if nothing
            // matches and takes the earliest type when two share a name.
            go.AddComponent(typeof(Pickup).Assembly.GetTypes().First(type => type.Name == c.GetString()));
        }

        // Children are built after their parent's own components, recursively, with t as their
        // parent.
        foreach (JsonElement child in Items(entry, "children")) { Build(child, t); }
    }

    /// <summary>A visual mesh known by its name and bounds (center and size).</summary>
    private static Mesh MeshOf(JsonElement m) => new Mesh
    {
        name = m.GetProperty("name").GetString(),
        bounds = new Bounds(Vec(m, "center", Vector3.zero), Vec(m, "size", Vector3.one))
    };

    /// <summary>
    /// A missing key gives an empty array, so callers can loop over it without checking first.
    /// </summary>
    private static JsonElement[] Items(JsonElement e, string key) =>
        e.TryGetProperty(key, out JsonElement v) ? v.EnumerateArray().ToArray() : Array.Empty<JsonElement>();

    /// <summary>
    /// A present value that is not true or false makes GetBoolean throw rather than fall back.
    /// </summary>
    private static bool Flag(JsonElement e, string key, bool fallback) =>
        e.TryGetProperty(key, out JsonElement v) ? v.GetBoolean() : fallback;

    /// <summary>
    /// Only the first three numbers are read, and any extra ones are ignored; fewer than three
    /// throws.
    /// </summary>
    private static Vector3 Vec(JsonElement e, string key, Vector3 fallback) =>
        e.TryGetProperty(key, out JsonElement v) ? new Vector3(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle()) : fallback;

    /// <summary>Every object of the scene by path, with its colliders and Rigidbody.</summary>
    public static void Print(Scene scene, TextWriter output)
    {
        output.WriteLine($"Scene '{scene.name}':");
        // Roots are printed in the order their scene lists them.
        foreach (GameObject root in scene.GetRootGameObjects()) { Print(root.transform, root.name, output); }
    }

    private static void Print(Transform t, string path, TextWriter output)
    {
        // The scale is printed only when the world scale differs from one; a parent of (2,1,1)
        // with a child of (0.5,1,1) gives (1,1,1), so the child line shows no scale.
        bool scaled = (t.lossyScale - Vector3.one).sqrMagnitude > 0f;
        output.WriteLine("  " + path + (scaled ? " scale=" + t.lossyScale : ""));
        foreach (Collider c in t.gameObject.GetComponents<Collider>())
        {
            // Only box and mesh colliders print shape details; sphere and capsule lines end at the
            // enabled flag and the material.
            string detail = c switch
            {
                BoxCollider b => $" center={b.center} size={b.size}",
                MeshCollider m => $" mesh={m.sharedMesh?.name} verts={m.sharedMesh?.vertexCount} convex={m.convex}",
                _ => ""
            };
            output.WriteLine($"    {c.GetType().Name} enabled={c.enabled}{detail} material={c.sharedMaterial?.name}");
        }
        Rigidbody body = t.GetComponent<Rigidbody>();
        // Only a Rigidbody on this object is shown, and it is shown with its world position.
        if (body != null) { output.WriteLine($"    Rigidbody position={body.position} velocity={body.linearVelocity}"); }
        // Depth-first, with paths joined by '/', the same form GameObject.Find accepts.
        for (int i = 0; i < t.childCount; i++) { Print(t.GetChild(i), path + "/" + t.GetChild(i).name, output); }
    }
}
