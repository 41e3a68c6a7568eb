// Plain stand-in for the Unity engine's meshes, colliders, rigidbodies and physics queries: only the
// members the plug-in and the example call. Bounds follow positions and scales; rotations are not applied.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();

        internal abstract Bounds LocalBounds { get; }

        /// <summary>World-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Vector3 scale = transform.lossyScale;
                // The box is computed even for a disabled collider, whereas Unity returns an empty
                // box in that case.
                return new Bounds(transform.position + Vector3.Scale(scale, local.center), Vector3.Scale(scale, local.size));
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    /// <summary>The engine's default sphere: radius 0.5 at the object's origin.</summary>
    public class SphereCollider : Collider
    {
        /// <summary>
        /// The radius is fixed here, unlike Unity's SphereCollider, whose radius and center can be
        /// set.
        /// </summary>
        internal override Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
    }

    /// <summary>The engine's default capsule: radius 0.5, height 2 along Y.</summary>
    public class CapsuleCollider : Collider
    {
        internal override Bounds LocalBounds => new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh == null ? default : sharedMesh.bounds;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        /// <summary>Nothing is cooked here: the stand-in's colliders use the mesh as it is.</summary>
        public static void BakeMesh(int meshID, bool convex) { }

        /// <summary>Enabled colliders of the loaded scenes whose world bounds overlap the box.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The orientation is ignored and colliders are tested by their axis-aligned world
            // boxes, whereas Unity rotates the query box and tests the actual shapes.
            var box = new Bounds(center, halfExtents * 2f);
            var colliders = new List<Collider>();
            foreach (SceneData scene in SceneManager.All)
            {
                foreach (GameObject root in scene.roots) { root.Collect(colliders); }
            }
            return colliders.FindAll(c => c.enabled
                                          && (layerMask & (1 << c.gameObject.layer)) != 0
                                          && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                                          && c.bounds.Intersects(box)).ToArray();
        }
    }
}
