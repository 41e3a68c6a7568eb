// Plain stand-in for the Unity engine's scene management: only the members the plug-in and the
// example call. The host (example/) loads a scene with LoadScene, handing in what builds its objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        internal string name;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        private readonly SceneData _data;

        internal Scene(SceneData data) { _data = data; }

        public string name => _data?.name;
        public bool isLoaded => _data != null && _data.loaded;

        public bool IsValid() => _data != null;

        public GameObject[] GetRootGameObjects() => _data.roots.ToArray();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(_data.roots);
        }
    }

    public static class SceneManager
    {
        internal static readonly SceneData dontDestroyOnLoad = new SceneData { name = "DontDestroyOnLoad" };
        private static readonly List<SceneData> _loaded = new List<SceneData>();
        /// <summary>Where new objects go: the scene loaded last.</summary>
        internal static SceneData active = dontDestroyOnLoad;

        internal static IEnumerable<SceneData> All => _loaded.Append(dontDestroyOnLoad);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Host side: a Single load unloads the other scenes, an Additive one keeps them. build
        /// creates the scene's objects before sceneLoaded is raised.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneMode mode, Action build)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in _loaded)
                {
                    old.loaded = false;
                    old.roots.Clear();
                }
                _loaded.Clear();
            }

            var data = new SceneData { name = sceneName };
            _loaded.Add(data);
            active = data;
            build();

            var scene = new Scene(data);
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }
    }
}
