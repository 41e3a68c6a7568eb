/*
 * Rebuilds detailed colliders in a loaded scene and moves stuck pickups out of the house counter.
 * RestoreScene walks every MeshFilter under unprotected roots. Filters named FactoryGenerator or
 * FactoryBeltWheels send their parent to TryRestoreCompoundBoxes, which swaps COLLIDER child boxes
 * for a fixed box table. Other meshes recognised by LegacyMeshStore.Resolve get a MeshCollider
 * from TryRestoreMeshCollider, which disables the primitives it replaces. _processedObjects is
 * shared by both paths and survives between scans until ResetForNewScene, and the static buffers
 * are reused, so these methods must not run concurrently. Objects in a protected hierarchy
 * (player, camera, rig, armature, ragdoll) are never altered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LegacyClimbAndWalls;

/// <summary>
/// Restaura colliders "legacy" para escalar: sustituye los primitivos simplificados por un
/// <see cref="MeshCollider"/> legacy o por cajas compuestas legacy, y rescata objetos atrapados
/// dentro del mostrador de la casa.
///
/// • Nunca se ejecuta en player/cámara.
/// </summary>
internal static class LegacyColliderRestorer
{
    /// <summary>
    /// Unit quaternion with only Z and W set to the same value, i.e. a half-angle of 45°, giving
    /// the 90° turn about local Z used by the rotated entries of the box tables.
    /// </summary>
    private static readonly Quaternion RotZ90 = new Quaternion(0f, 0f, 0.70710678f, 0.70710678f);

    /// <summary>
    /// Box layout applied in the local space of the FactoryGenerator parent. For entries with
    /// IsRotated false, Position becomes BoxCollider.center and Scale becomes BoxCollider.size, and
    /// Rotation is ignored. The single rotated entry needs its own child transform.
    /// </summary>
    private static readonly BoxSpec[] GeneratorBoxes =
    {
        new BoxSpec(new Vector3(-2.13f,  -2.18f, 7.82f), Quaternion.identity, new Vector3(1.016f,  1.015f, 3.85f),  false),
        new BoxSpec(new Vector3(-2.13f,   2.22f, 7.82f), Quaternion.identity, new Vector3(1.016f,  1.015f, 3.85f),  false),
        new BoxSpec(new Vector3(-0.31f,  -3.69f, 2.49f), Quaternion.identity, new Vector3(5.72f,   3.295f, 3.207f), false),
        new BoxSpec(new Vector3(-0.2f,   -2.57f, 3.7f),  Quaternion.identity, new Vector3(4.755f,  4.433f, 4.55f),  false),
        new BoxSpec(new Vector3(-0.184f,  0f,    4.02f), Quaternion.identity, new Vector3(6.609f,  8.188f, 8.405f), false),
        new BoxSpec(new Vector3(-0.06f,   3.23f, 4.7f),  Quaternion.identity, new Vector3(4.966f,  2.931f, 2.549f), false),
        new BoxSpec(new Vector3(-0.06f,   3.66f, 2.49f), Quaternion.identity, new Vector3(5.973f,  3.44f,  3.349f), false),
        new BoxSpec(new Vector3(0f,       0f,   -0.46f), Quaternion.identity, new Vector3(8.148f, 10.076f, 0.98f),  false),
        new BoxSpec(new Vector3(0.27f,   -2.18f, 7.94f), Quaternion.identity, new Vector3(1.016f,  1.015f, 3.85f),  false),
        new BoxSpec(new Vector3(0.27f,    2.23f, 7.94f), Quaternion.identity, new Vector3(1.016f,  1.015f, 3.85f),  false),
        // rotated 90° on Z — NOT axis-aligned
        new BoxSpec(new Vector3(2.14f,   -0.09f, 2.49f), RotZ90,             new Vector3(6.779f,  4.136f, 3.462f), true)
    };

    /// <summary>
    /// Box layout for the FactoryBeltWheels parent, read the same way as GeneratorBoxes; four of
    /// its six entries are rotated and each becomes a separate child object.
    /// </summary>
    private static readonly BoxSpec[] BeltWheelsBoxes =
    {
        new BoxSpec(new Vector3(0f,     4.003f, -0.729f), Quaternion.identity, new Vector3(15.949f, 12.132f, 1.513f), false),
        new BoxSpec(new Vector3(0.485f, 2.94f,   3.946f), Quaternion.identity, new Vector3(13.108f,  4.322f, 8.619f), false),
        // rotated parts on Z
        new BoxSpec(new Vector3(1.97f,  7.28f,   8.86f),  RotZ90, new Vector3(1.295f, 1.371f, 2.273f), true),
        new BoxSpec(new Vector3(3.836f, 6.522f,  3.946f), RotZ90, new Vector3(4.911f, 6.435f, 8.619f), true),
        new BoxSpec(new Vector3(4.31f,  7.28f,   8.86f),  RotZ90, new Vector3(1.295f, 1.371f, 2.273f), true),
        new BoxSpec(new Vector3(4.89f,  5.02f,   2.56f),  RotZ90, new Vector3(7.116f, 6.719f, 3.085f), true)
    };

    /// <summary>
    /// Scratch lists reused on every call to avoid allocations. RestoreScene clears them in a
    /// finally block so no references to scene objects linger after a scan.
    /// </summary>
    private static readonly List<GameObject> _rootsBuffer = new List<GameObject>(32);
    private static readonly List<MeshFilter> _filtersBuffer = new List<MeshFilter>(512);
    /// <summary>
    /// Shared by HasAnyActivePrimitive and TryRestoreMeshCollider; each clears and refills it, so a
    /// call to one overwrites what the other collected.
    /// </summary>
    private static readonly List<Collider> _ownCollidersBuffer = new List<Collider>(8);
    /// <summary>
    /// Instance IDs of GameObjects already decided, whether restored, skipped or rejected. Objects
    /// in this set are ignored on later scans until ResetForNewScene clears it.
    /// </summary>
    private static readonly HashSet<int> _processedObjects = new HashSet<int>();

    private const string HolderObjectName = "LegacyCollider";

    /// <summary>
    /// Must be called before scanning a different scene so IDs and cached meshes from the previous
    /// one are not reused.
    /// </summary>
    public static void ResetForNewScene()
    {
        _processedObjects.Clear();
        LegacyMeshStore.ClearSceneCache();
    }

    public static int RestoreScene(Scene scene)
    {
        // An invalid or still-loading scene yields 0 without touching any buffers.
        if (!scene.IsValid() || !scene.isLoaded) { return 0; }

        int restored = 0;

        try
        {
            _rootsBuffer.Clear();
            scene.GetRootGameObjects(_rootsBuffer);

            for (int r = 0; r < _rootsBuffer.Count; r++)
            {
                GameObject root = _rootsBuffer[r];
                if (root == null) { continue; }
                // A protected root name skips its whole subtree; deeper protected names are caught
                // later by IsProtectedHierarchy.
                if (IsProtectedName(root.name)) { continue; }

                _filtersBuffer.Clear();
                // includeInactive is true, so meshes on disabled objects also get their colliders
                // replaced and are ready when enabled.
                root.GetComponentsInChildren(true, _filtersBuffer);

                for (int f = 0; f < _filtersBuffer.Count; f++)
                {
                    MeshFilter filter = _filtersBuffer[f];
                    if (filter == null) { continue; }

                    string filterName = filter.name;

                    // The compound boxes go on the parent of the named mesh. Several filters with
                    // this name under the same parent restore only once, because
                    // TryRestoreCompoundBoxes marks the parent as processed on its first call.
                    if (filterName == "FactoryGenerator" && filter.transform.parent != null)
                    {
                        if (TryRestoreCompoundBoxes(filter.transform.parent.gameObject, GeneratorBoxes, false))
                        {
                            restored++;
                        }
                        continue;
                    }

                    if (filterName == "FactoryBeltWheels" && filter.transform.parent != null)
                    {
                        if (TryRestoreCompoundBoxes(filter.transform.parent.gameObject, BeltWheelsBoxes, true))
                        {
                            restored++;
                        }
                        continue;
                    }

                    Mesh sharedMesh = filter.sharedMesh;
                    if (sharedMesh == null) { continue; }

                    // Only meshes with a known legacy variant are touched; every other mesh is
                    // skipped.
                    LegacyMeshStore.Variant variant = LegacyMeshStore.Resolve(sharedMesh);
                    if (variant == null) { continue; }

                    GameObject target = ResolveColliderTarget(filter.gameObject);
                    // requirePrimitiveCollider is true here, so a mesh whose target has no
                    // enabled, non-trigger primitive collider is left alone and not marked as
                    // processed.
                    if (TryRestoreMeshCollider(target, sharedMesh, variant, requirePrimitiveCollider: true))
                    {
                        restored++;
                    }
                }
            }
        }
        finally
        {
            _rootsBuffer.Clear();
            _filtersBuffer.Clear();
            _ownCollidersBuffer.Clear();
        }

        return restored;
    }

    /// <summary>
    /// Chooses which object receives the MeshCollider. A mesh named "...LOD_0" may sit under a
    /// parent that holds the collider. Up to two ancestors are checked, and only while each step
    /// has effectively zero local offset (squared length ≤ 0.0001, i.e. under 1 cm), no local
    /// rotation (0.1° at most) and unit scale, so the mesh vertices line up with the parent's
    /// space. Example: "Rock_LOD_0" at local (0,0,0), scale 1, under "Rock" with an enabled
    /// BoxCollider returns "Rock". Otherwise the mesh's own object is returned.
    /// </summary>
    private static GameObject ResolveColliderTarget(GameObject meshGo)
    {
        if (!meshGo.name.EndsWith("LOD_0", StringComparison.Ordinal)) { return meshGo; }

        Transform current = meshGo.transform;
        for (int depth = 0; depth < 2; depth++)
        {
            Transform parent = current.parent;
            if (parent == null) { break; }

            if (current.localPosition.sqrMagnitude > 0.0001f) { break; }
            if ((current.localScale - Vector3.one).sqrMagnitude > 0.0001f) { break; }
            if (Quaternion.Angle(current.localRotation, Quaternion.identity) > 0.1f) { break; }

            current = parent;
            if (HasAnyActivePrimitive(current.gameObject)) { return current.gameObject; }
        }

        return meshGo;
    }

    /// <summary>
    /// True when go itself, not its children, has an enabled non-trigger box, capsule or sphere
    /// collider.
    /// </summary>
    private static bool HasAnyActivePrimitive(GameObject go)
    {
        _ownCollidersBuffer.Clear();
        go.GetComponents(_ownCollidersBuffer);

        for (int i = 0; i < _ownCollidersBuffer.Count; i++)
        {
            Collider col = _ownCollidersBuffer[i];
            if (col == null) { continue; }
            if (!col.enabled || col.isTrigger) { continue; }
            if (IsReplaceablePrimitive(col)) { return true; }
        }

        return false;
    }

    /// <summary>
    /// Devuelve true si la caja está claramente fusionada (tamaño > 1.35x del visual + 0.5m).
    /// </summary>
    private static bool IsMergedOversizedBox(BoxCollider box, Vector3 visualSize)
    {
        // Axes where the visual mesh is 5 cm or thinner are skipped. Example: visual x = 2 gives a
        // limit of 2 × 1.35 + 0.5 = 3.2, so a box 3.5 wide counts as merged.
        Vector3 size = box.size;

        if (visualSize.x > 0.05f && size.x > visualSize.x * 1.35f + 0.5f) { return true; }
        if (visualSize.y > 0.05f && size.y > visualSize.y * 1.35f + 0.5f) { return true; }
        if (visualSize.z > 0.05f && size.z > visualSize.z * 1.35f + 0.5f) { return true; }

        return false;
    }

    /// <summary>
    /// Adds a MeshCollider built from the variant's mesh and disables the primitives on go. It
    /// returns true only when a collider was added. Every refusal except a missing required
    /// primitive also marks go as processed.
    /// </summary>
    private static bool TryRestoreMeshCollider(
        GameObject go,
        Mesh visualMesh,
        LegacyMeshStore.Variant variant,
        bool requirePrimitiveCollider)
    {
        int id = go.GetInstanceID();
        if (_processedObjects.Contains(id)) { return false; }

        if (IsProtectedHierarchy(go.transform))
        {
            _processedObjects.Add(id);
            return false;
        }

        _ownCollidersBuffer.Clear();
        go.GetComponents(_ownCollidersBuffer);

        Collider primitive = null;
        int primitiveCount = 0;
        Vector3 visualSize = visualMesh.bounds.size;

        for (int i = 0; i < _ownCollidersBuffer.Count; i++)
        {
            Collider col = _ownCollidersBuffer[i];
            if (col == null) { continue; }
            if (!col.enabled || col.isTrigger) { continue; }

            // An enabled, solid MeshCollider means go already has detailed collision.
            if (col is MeshCollider) { _processedObjects.Add(id); return false; }
            if (!IsReplaceablePrimitive(col)) { continue; }

            // Si la caja está claramente sobredimensionada respecto al visual,
            // NO la usamos como referencia primaria.
            // El objeto se marcará como procesado y se ignorará silenciosamente.
            if (col is BoxCollider capturedBox && IsMergedOversizedBox(capturedBox, visualSize))
            {
                _processedObjects.Add(id);
                return false;
            }

            // The first primitive supplies the Rigidbody lookup and the physics material.
            // primitiveCount includes every replaceable primitive and is only reported in the log.
            if (primitive == null) { primitive = col; }
            primitiveCount++;
        }

        if (requirePrimitiveCollider && (primitiveCount == 0 || primitive == null))
        {
            return false;
        }

        // With no primitive (belt children), the Rigidbody is searched from go upward.
        Rigidbody rb = primitive != null
            ? primitive.attachedRigidbody
            : go.GetComponentInParent<Rigidbody>();

        // Unity does not support a non-convex MeshCollider on a non-kinematic Rigidbody, so such
        // objects keep their primitives.
        if (rb != null && !rb.isKinematic && !variant.Convex)
        {
            _processedObjects.Add(id);
            return false;
        }

        Mesh mesh = LegacyMeshStore.GetOrCreateMesh(variant);
        if (mesh == null)
        {
            _processedObjects.Add(id);
            return false;
        }

        // Marked before adding components, so an exception below still prevents a second attempt
        // on the next scan.
        _processedObjects.Add(id);

        MeshFilter filter = go.GetComponent<MeshFilter>();
        Mesh oldFilterMesh = filter != null ? filter.sharedMesh : null;

        try
        {
            // Unity fills a newly added MeshCollider from a MeshFilter on the same object.
            // Emptying the filter first keeps the visual mesh from being used, and the finally
            // block puts it back even if setup throws.
            if (filter != null) { filter.sharedMesh = null; }

            MeshCollider meshCollider = go.AddComponent<MeshCollider>();
            meshCollider.convex = variant.Convex;
            meshCollider.sharedMesh = mesh;
            if (primitive != null) { meshCollider.sharedMaterial = primitive.sharedMaterial; }
        }
        finally
        {
            if (filter != null) { filter.sharedMesh = oldFilterMesh; }
        }

        // Reuses the list captured before the MeshCollider was added, so the new collider is not
        // in it. Every enabled solid primitive is disabled, not only the one that supplied the
        // material.
        for (int i = 0; i < _ownCollidersBuffer.Count; i++)
        {
            Collider col = _ownCollidersBuffer[i];
            if (col == null) { continue; }

            if (col.enabled && !col.isTrigger && IsReplaceablePrimitive(col))
            {
                col.enabled = false;
            }
        }

        if (LegacyClimbAndWallsPlugin.VerboseLogging.Value)
        {
            LegacyClimbAndWallsPlugin.ModLogger?.LogInfo(
                "[Legacy] " + go.name + " -> " + variant.Name +
                " (verts=" + mesh.vertexCount +
                ", convex=" + variant.Convex +
                ", reemplazados=" + primitiveCount + ")");
        }

        return true;
    }

    /// <summary>
    /// One legacy box. Position and Scale act as center and size for an unrotated box, or as the
    /// local transform of a unit box when IsRotated is set.
    /// </summary>
    private readonly struct BoxSpec
    {
        public readonly Vector3 Position;
        public readonly Quaternion Rotation;
        public readonly Vector3 Scale;
        public readonly bool IsRotated;

        public BoxSpec(Vector3 pos, Quaternion rot, Vector3 scale, bool isRotated = false)
        {
            Position = pos;
            Rotation = rot;
            Scale = scale;
            IsRotated = isRotated;
        }
    }

    /// <summary>
    /// Replaces the simplified boxes on the direct children named COLLIDER with the legacy layout.
    /// The ID is added first, so a root is tried only once, even when it is protected or has no
    /// usable COLLIDER children.
    /// </summary>
    private static bool TryRestoreCompoundBoxes(GameObject rootGo, BoxSpec[] legacyBoxes, bool restoreBeltChildren)
    {
        int id = rootGo.GetInstanceID();
        if (!_processedObjects.Add(id)) { return false; }
        if (IsProtectedHierarchy(rootGo.transform)) { return false; }

        Transform rootTransform = rootGo.transform;
        int childCount = rootTransform.childCount;

        int disabled = 0;
        int capturedLayer = rootGo.layer;
        string capturedTag = rootGo.tag;
        // When no COLLIDER box is found the method returns before building anything. The layer and
        // tag are therefore always taken from the first disabled child, and the material stays
        // null only if that child has none.
        PhysicsMaterial capturedMat = null;

        for (int i = 0; i < childCount; i++)
        {
            Transform child = rootTransform.GetChild(i);
            if (!string.Equals(child.name, "COLLIDER", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            BoxCollider col = child.GetComponent<BoxCollider>();
            if (col == null || !col.enabled || col.isTrigger)
            {
                continue;
            }

            if (disabled == 0)
            {
                capturedLayer = child.gameObject.layer;
                capturedTag   = child.gameObject.tag;
                capturedMat   = col.sharedMaterial;
            }

            col.enabled = false;
            disabled++;
        }

        if (disabled == 0) { return false; }

        // New objects would otherwise get the default layer and tag, so the captured ones are
        // copied to keep the same collision filtering.
        GameObject holder = new GameObject(HolderObjectName) { layer = capturedLayer, tag = capturedTag };
        Transform holderTransform = holder.transform;
        // An identity local transform puts the BoxSpec values in the root's own space.
        holderTransform.SetParent(rootTransform, false);
        holderTransform.localPosition = Vector3.zero;
        holderTransform.localRotation = Quaternion.identity;
        holderTransform.localScale    = Vector3.one;

        for (int i = 0; i < legacyBoxes.Length; i++)
        {
            BoxSpec spec = legacyBoxes[i];

            // A BoxCollider's center and size follow its transform's axes, so an unrotated box can
            // sit directly on the holder. A rotated one needs its own child transform.
            if (!spec.IsRotated)
            {
                BoxCollider col = holder.AddComponent<BoxCollider>();
                col.center = spec.Position;
                col.size   = spec.Scale;
                col.sharedMaterial = capturedMat;
                continue;
            }

            GameObject child = new GameObject("LegacyBox") { layer = capturedLayer, tag = capturedTag };
            Transform childTransform = child.transform;
            childTransform.SetParent(holderTransform, false);
            childTransform.localPosition = spec.Position;
            childTransform.localRotation = spec.Rotation;
            // The size goes in the child's scale while the collider stays a unit cube. Example:
            // Scale (1.295, 1.371, 2.273) yields a box with exactly those dimensions, turned 90°
            // about Z.
            childTransform.localScale    = spec.Scale;

            BoxCollider childCol = child.AddComponent<BoxCollider>();
            childCol.center   = Vector3.zero;
            childCol.size     = Vector3.one;
            childCol.sharedMaterial = capturedMat;
        }

        if (restoreBeltChildren)
        {
            RestoreBeltWheelsChildren(rootTransform, capturedMat);
        }

        if (LegacyClimbAndWallsPlugin.VerboseLogging.Value)
        {
            LegacyClimbAndWallsPlugin.ModLogger?.LogInfo(
                "[Legacy] Compuesto '" + rootGo.name + "': " + disabled + " cajas simplificadas -> " +
                legacyBoxes.Length + " cajas legacy.");
        }

        return true;
    }

    /// <summary>
    /// Adjusts named direct children of the belt root only; deeper descendants are not searched.
    /// </summary>
    private static void RestoreBeltWheelsChildren(Transform beltRoot, PhysicsMaterial fallbackMat)
    {
        int childCount = beltRoot.childCount;
        for (int i = 0; i < childCount; i++)
        {
            Transform child = beltRoot.GetChild(i);
            string name = child.name;

            // An existing grate box is re-centred and resized to 10 × 2 × 0.2. Its material and
            // other settings are kept.
            if (name == "Factory_Grate")
            {
                BoxCollider col = child.GetComponent<BoxCollider>();
                if (col != null)
                {
                    col.center = Vector3.zero;
                    col.size   = new Vector3(10f, 2f, 0.2f);
                }
                continue;
            }

            // The second grate gets a box only when it has no collider of any kind, using the
            // material captured from the COLLIDER boxes.
            if (name == "Factory_Grate (1)")
            {
                Collider existing = child.GetComponent<Collider>();
                if (existing == null)
                {
                    BoxCollider col = child.gameObject.AddComponent<BoxCollider>();
                    col.center = Vector3.zero;
                    col.size   = new Vector3(10f, 2f, 0.2f);
                    col.sharedMaterial = fallbackMat;
                }
                continue;
            }

            if (name == "FactorySpinner" || name == "BigWheel" || name == "megamachine (3)")
            {
                MeshFilter mf = child.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    LegacyMeshStore.Variant variant = LegacyMeshStore.Resolve(mf.sharedMesh);
                    if (variant != null)
                    {
                        // requirePrimitiveCollider is false, so these parts get a MeshCollider
                        // even with no primitive to replace. Each is still skipped if already
                        // processed or if it already has a MeshCollider.
                        TryRestoreMeshCollider(child.gameObject, mf.sharedMesh, variant, false);
                    }
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    // House-counter rescue: recoloca objetos atrapados dentro del mostrador
    // -------------------------------------------------------------------------

    /// <summary>
    /// Comprueba si hay objetos interactuables atrapados DENTRO del mostrador (Cube.005).
    /// Solo recoloca piezas cuya posición quedó por debajo del techo del mostrador;
    /// las demás se dejan estar en paz.
    ///
    /// Usa OverlapBox + attachedRigidbody para cubrir Rigidbodies hijos y nunca
    /// tocar al jugador/cámara.
    /// </summary>
    public static int RescueItemsInsideHouseCounter()
    {
        GameObject counterGo = GameObject.Find("House/Interior/Cube.005");
        if (counterGo == null) { return 0; }

        // The counter is found by its full hierarchy path. A missing object or a disabled
        // BoxCollider means no rescue.
        BoxCollider col = counterGo.GetComponent<BoxCollider>();
        if (col == null || !col.enabled) { return 0; }

        // col.bounds is the world-space axis-aligned box, so the query below uses identity
        // rotation.
        Bounds b = col.bounds;

        // El hueco utilizable empieza 5 cm sobre la base y baja 12 cm desde el techo.
        // Solo los Rigidbodies cuya posición quede por debajo de ese techo se recolocan.
        float counterMinY = b.min.y + 0.05f;
        float usableMaxY = b.max.y - 0.12f;
        // Example: bounds from y 0.0 to 0.9 give a band from 0.05 to 0.78. A counter no taller
        // than 0.17 leaves no band and returns 0.
        if (usableMaxY <= counterMinY) { return 0; }

        Vector3 center = new Vector3(
            b.center.x,
            (counterMinY + usableMaxY) * 0.5f,
            b.center.z);

        // The horizontal half-extents are shrunk by 8 cm but kept at least 10 cm. In the example
        // above, the vertical half is (0.78 − 0.05) / 2 = 0.365 around a centre of 0.415.
        Vector3 half = new Vector3(
            Mathf.Max(0.10f, b.extents.x - 0.08f),
            (usableMaxY - counterMinY) * 0.5f,
            Mathf.Max(0.10f, b.extents.z - 0.08f));

        Collider[] hits = Physics.OverlapBox(
            center,
            half,
            Quaternion.identity,
            Physics.AllLayers,
            QueryTriggerInteraction.Ignore);

        if (hits == null || hits.Length == 0) { return 0; }

        // A Rigidbody with several colliders can appear in hits more than once; this set moves it
        // only once and provides the return count.
        HashSet<int> rescued = new HashSet<int>();
        // Items are lifted 22 cm above the counter's top face; with the example bounds that is y =
        // 1.12.
        float counterTopY = b.max.y + 0.22f;

        for (int i = 0; i < hits.Length; i++)
        {
            Collider hit = hits[i];
            if (hit == null) { continue; }
            if (hit.isTrigger) { continue; }

            // Solo movemos objetos con Rigidbody reales (nunca el suelo/mesh estático).
            Rigidbody body = hit.attachedRigidbody;
            if (body == null) { continue; }
            if (body.isKinematic) { continue; }

            int rbId = body.GetInstanceID();
            if (rescued.Contains(rbId)) { continue; }

            // Protege al jugador / cámara; solo mueve objetos con componente Pickup.
            Transform t = body.transform;
            if (IsProtectedHierarchy(t)) { continue; }
            // The Pickup component is looked up by type name on the Rigidbody's object, not on the
            // hit collider's.
            if (t.GetComponent("Pickup") == null) { continue; }

            Vector3 p = body.position;
            // The test uses the body's pivot, so an item whose pivot sits above the band is left
            // where it is even if part of it overlaps.
            if (p.y >= usableMaxY) { continue; }

            p.y = counterTopY;
            body.position = p;
            // Both positions are written so the Rigidbody and its Transform agree at once. X and Z
            // are kept, so the item lands above where it was stuck.
            t.position = p;

            // Clearing velocities stops the item from carrying earlier motion into the counter
            // again.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;

            rescued.Add(rbId);
        }

        return rescued.Count;
    }

    /// <summary>
    /// Only these three types count as simplified colliders to be replaced; terrain, wheel and mesh
    /// colliders never do.
    /// </summary>
    private static bool IsReplaceablePrimitive(Collider col)
    {
        return col is BoxCollider || col is CapsuleCollider || col is SphereCollider;
    }

    /// <summary>
    /// Walks from transform up to the scene root; a match at any level protects the whole chain.
    /// </summary>
    private static bool IsProtectedHierarchy(Transform transform)
    {
        Transform current = transform;
        while (current != null)
        {
            if (IsProtectedName(current.name)) { return true; }
            current = current.parent;
        }

        return false;
    }

    private static bool IsProtectedName(string name)
    {
        // This is a case-insensitive substring test, so any name containing one of these words
        // (for example "MainCamera" or "PlayerSpawn") is protected.
        return name.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("camera", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("rigcreator", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("armature", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("ragdoll", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
