/*
 * Writes the plug-in's config file, sends console output into a buffer and loads the plug-ins
 * through GameHost, keeping the returned manager object. Dispose undoes all three. The assembly
 * attribute turns off parallel test runs, because the config path, Console.Out and the loaded
 * scenes are shared by the whole process.
 */
using System;
using System.IO;
using LegacyClimbAndWalls.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegacyClimbAndWalls.Tests;

/// <summary>The plug-in loaded as the example loads it, with an optional config file, its log collected.</summary>
public sealed class PluginRun : IDisposable
{
    private const string ConfigPath = "BepInEx/config/com.custom.legacyclimbwalls.cfg";
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    public PluginRun(string config = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // A null config still writes the file, empty, so the plug-in reads a file written for this
        // run.
        File.WriteAllText(ConfigPath, config ?? "");
        // Redirection must come before LoadPlugins so that the load line logged at startup ends up
        // in Log.
        Console.SetOut(_log);
        Manager = GameHost.LoadPlugins();
    }

    public GameObject Manager { get; }
    public string Log => _log.ToString();

    public static Scene Load(string name, string json, LoadSceneMode mode = LoadSceneMode.Single) =>
        GameHost.LoadScene(name, json, mode);

    public static Scene LoadSample(string file) =>
        Load(Path.GetFileNameWithoutExtension(file), File.ReadAllText(Path.Combine("scenes", file)));

    public static T Get<T>(string path) => GameObject.Find(path).GetComponent<T>();

    public void Dispose()
    {
        Object.Destroy(Manager);
        Console.SetOut(_console);
        File.Delete(ConfigPath);
    }
}
