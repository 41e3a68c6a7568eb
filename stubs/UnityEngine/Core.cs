// Plain stand-in for the Unity engine's objects, hierarchy, components and coroutines: only the
// members the plug-in and the example call. The host (example/) advances game time with Time.Advance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destruction happens at once here, whereas Unity destroys objects at the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.ownScene.roots.Remove(go);
                go.Release();
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Release();
            }
        }

        /// <summary>Moves a root object into the scene that no Single load unloads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? ((Component)target).gameObject;
            go.ownScene.roots.Remove(go);
            go.ownScene = SceneManager.dontDestroyOnLoad;
            go.ownScene.roots.Add(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>Scene of a root object; a child belongs to its root's scene.</summary>
        internal SceneData ownScene;

        /// <summary>
        /// Any int is kept here, unlike Unity, which accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        /// <summary>A new object is a root of the active scene.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            ownScene = SceneManager.active;
            ownScene.roots.Add(this);
        }

        /// <summary>Finds a path such as "House/Interior/Cube.005" from the roots of the loaded scenes.</summary>
        public static GameObject Find(string name)
        {
            // A name without '/' matches only root objects here, whereas Unity searches all active
            // objects for it at any depth.
            string[] parts = name.Split('/');
            foreach (SceneData scene in SceneManager.All)
            {
                foreach (GameObject root in scene.roots)
                {
                    Transform t = root.name == parts[0] ? root.transform : null;
                    for (int i = 1; t != null && i < parts.Length; i++)
                    {
                        t = t.children.Find(c => c.name == parts[i]);
                    }
                    if (t != null) { return t.gameObject; }
                }
            }
            return null;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(string type) => components.Find(c => c.GetType().Name == type);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(components.OfType<T>());
        }

        /// <summary>The object and every descendant; nothing here is ever inactive.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(results);
        }

        internal void Collect<T>(List<T> results)
        {
            results.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) { child.gameObject.Collect(results); }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) { return found; }
            }
            return default;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Attaches a new component and runs its Awake, as the engine does.</summary>
        public Component AddComponent(Type componentType)
        {
            // Only Awake is sent here; Unity also sends OnEnable and, later, Start.
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            component.Send("Awake");
            return component;
        }

        internal void Release()
        {
            foreach (Component component in components) { component.Release(); }
            foreach (Transform child in transform.children) { child.gameObject.Release(); }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(string type) => gameObject.GetComponent(type);

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);

        /// <summary>A destroyed behaviour stops its coroutines and gets OnDestroy.</summary>
        internal void Release()
        {
            if (this is MonoBehaviour behaviour)
            {
                behaviour.StopAllCoroutines();
                Send("OnDestroy");
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform root => parent == null ? this : parent.root;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        /// <summary>World position through the parents' positions and scales; rotations are kept, not applied.</summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 offset = value - parent.position;
                Vector3 scale = parent.lossyScale;
                localPosition = new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
            }
        }

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            SceneData scene = root.gameObject.ownScene;
            if (this.parent == null) { scene.roots.Remove(gameObject); }
            else { this.parent.children.Remove(this); }

            this.parent = parent;
            if (parent == null)
            {
                gameObject.ownScene = scene;
                scene.roots.Add(gameObject);
            }
            else { parent.children.Add(this); }

            // Only the position is kept; Unity's SetParent with worldPositionStays also keeps
            // world rotation and scale.
            if (worldPositionStays) { position = world; }
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine up to its first yield, then resumes it as game time passes.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines() => Coroutine.running.RemoveAll(c => c.owner == this);
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator _routine;
        internal float wakeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _routine = routine;
        }

        internal void Step()
        {
            running.Remove(this);
            // A yielded Coroutine is treated as a single 1/60 s frame here, whereas Unity waits
            // until that coroutine finishes.
            if (!_routine.MoveNext()) { return; }
            // Any other yield waits one frame.
            wakeAt = Time.time + (_routine.Current is WaitForSeconds wait ? wait.seconds : 1f / 60f);
            running.Add(this);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>Host side: lets game time pass, resuming each coroutine when its wait is over.</summary>
        public static void Advance(float seconds)
        {
            float end = time + seconds;
            while (true)
            {
                Coroutine next = null;
                foreach (Coroutine c in Coroutine.running)
                {
                    if (c.wakeAt <= end && (next == null || c.wakeAt < next.wakeAt)) { next = c; }
                }
                if (next == null) { break; }
                time = Math.Max(time, next.wakeAt);
                next.Step();
            }
            time = end;
        }
    }
}
