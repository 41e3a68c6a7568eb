/*
 * A BepInEx plugin listens for scene loads and, for each gameplay scene, calls
 * LegacyColliderRestorer right away and again three seconds later. LegacyMeshStore reads an index
 * of meshes from a resource embedded in the assembly and groups the entries by name. Resolve maps
 * a visual mesh to the first entry with the same name whose bounds center and extents match within
 * 0.05 units. It caches that answer per mesh instance ID until ClearSceneCache empties the cache.
 * GetOrCreateMesh reopens the resource and seeks to the entry's offset. It inflates the entry's
 * raw DEFLATE block into a Unity Mesh, bakes it for physics and keeps it on the entry for reuse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace LegacyClimbAndWalls
{
    /// <summary>
    /// Restaura las colisiones legacy de cada mapa.
    ///
    /// En vez de leer archivos en tiempo de ejecución, lleva las mallas legacy
    /// embebidas como recurso dentro de la DLL (LegacyMeshes.pak). Cada objeto visual
    /// se asocia a su malla legacy por nombre, y además se comprueba que los "bounds"
    /// de la malla coincidan con los del objeto visual.
    /// </summary>
    [BepInPlugin(
        LegacyClimbAndWallsPlugin.PluginGuid,
        LegacyClimbAndWallsPlugin.PluginName,
        LegacyClimbAndWallsPlugin.PluginVersion)]
    public sealed class LegacyClimbAndWallsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Passed to the BepInPlugin attribute; the name and version also appear in the startup log
        /// line.
        /// </summary>
        public const string PluginGuid = "com.custom.legacyclimbwalls";
        public const string PluginName = "Legacy Colliders";
        public const string PluginVersion = "2.2.0";

        /// <summary>
        /// Static so the static store and restorer classes can log. It is only set in Awake, so
        /// callers use ?. in case it is still null.
        /// </summary>
        internal static ManualLogSource ModLogger { get; private set; }
        internal static ConfigEntry<bool> EnabledConfig { get; private set; }
        internal static ConfigEntry<bool> VerboseLogging { get; private set; }

        /// <summary>
        /// Config entries are bound before the sceneLoaded subscription, so OnSceneLoaded always
        /// reads a bound EnabledConfig. EnsureLoaded parses the index now, and the log shows 0 if
        /// the resource is missing or its header is rejected.
        /// </summary>
        private void Awake()
        {
            ModLogger = Logger;
            EnabledConfig = Config.Bind("General", "Enabled", true,
                "Restaura automaticamente las colisiones originales (legacy) al cargar cada mapa.");
            VerboseLogging = Config.Bind("General", "VerboseLogging", false,
                "Registra en el log cada objeto restaurado individualmente.");

            SceneManager.sceneLoaded += OnSceneLoaded;
            ModLogger.LogInfo($"{PluginName} v{PluginVersion} cargado ({LegacyMeshStore.EnsureLoaded()} mallas legacy listas).");
        }

        /// <summary>
        /// Unsubscribing keeps a destroyed plugin from being called for later scenes, and stopping
        /// coroutines cancels any pending delayed pass.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            StopAllCoroutines();
        }

        /// <summary>
        /// When the plugin is disabled this returns before anything else, so even the reset on a
        /// Single load is skipped.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!EnabledConfig.Value) return;

            // A Single load replaces every open scene, so delayed passes queued for old scenes are
            // stopped and the restorer's state is reset. Additive loads keep both.
            if (mode == LoadSceneMode.Single)
            {
                StopAllCoroutines();
                LegacyColliderRestorer.ResetForNewScene();
            }

            // The reset above still runs for menu and bootstrap scenes; only the restore passes
            // are skipped.
            if (IsNonGameplayScene(scene.name)) return;

            try
            {
                // The delayed pass is only scheduled if this first pass does not throw.
                int restored = LegacyColliderRestorer.RestoreScene(scene);
                if (restored > 0)
                    ModLogger?.LogInfo($"[Legacy] Escena '{scene.name}': {restored} colisiones legacy restauradas.");

                // Pasada diferida para objetos instanciados tarde.
                StartCoroutine(DelayedPass(scene, 3f));
            }
            catch (Exception ex)
            {
                ModLogger?.LogError($"[Legacy] Error al procesar la escena '{scene.name}': {ex}");
            }
        }

        /// <summary>
        /// WaitForSeconds uses scaled time. After the wait, the config and the scene's validity are
        /// checked again, because either may have changed during the delay.
        /// </summary>
        private IEnumerator DelayedPass(Scene scene, float delaySeconds)
        {
            yield return new WaitForSeconds(delaySeconds);
            if (!EnabledConfig.Value || !scene.IsValid() || !scene.isLoaded) yield break;
            try
            {
                int restored = LegacyColliderRestorer.RestoreScene(scene);
                if (restored > 0)
                    ModLogger?.LogInfo($"[Legacy] Escena '{scene.name}' (pasada +{delaySeconds:0.0}s): +{restored} colisiones restauradas.");

                // Rescue only runs in this delayed pass, and it is skipped if the RestoreScene
                // call above throws.
                int rescued = LegacyColliderRestorer.RescueItemsInsideHouseCounter();
                if (rescued > 0)
                    ModLogger?.LogInfo($"[Legacy] Escena '{scene.name}': {rescued} objetos rescatados del mostrador.");
            }
            catch (Exception ex)
            {
                ModLogger?.LogError($"[Legacy] Error en pasada diferida de '{scene.name}': {ex}");
            }
        }

        /// <summary>
        /// The name check is a case-insensitive substring match, so any scene whose name contains
        /// "menu" anywhere is skipped; a null or empty name is skipped too.
        /// </summary>
        private static bool IsNonGameplayScene(string sceneName)
        {
            return string.IsNullOrEmpty(sceneName)
                   || string.Equals(sceneName, "Bootstrap", StringComparison.OrdinalIgnoreCase)
                   || sceneName.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    // ========================================================================
    // Paquete de mallas legacy embebido (LegacyMeshes.pak)
    //
    // Formato del recurso embebido (little-endian):
    //   byte[4]  magia "LMPK" + ushort version (1) + ushort mallaCount
    //   por malla: ushort nameLen, byte[] nameUTF8, byte convex, float center(3),
    //              float extents(3), uint offsetEnPak, uint comprimidoLen
    // Cada contenido (comprimidoLen bytes) es un DEFLATE crudo donde:
    //   int vertexCount, int indexCount, byte flags(!= 0: indices ushort)
    //   float[vertexCount*3] vértices; indices
    //
    // Una malla solo se reasigna si su centro y extensiones coinciden con los de la
    // malla legacy correspondiente dentro de una tolerancia estrecha.
    // ========================================================================
    internal static class LegacyMeshStore
    {
        /// <summary>
        /// Must equal the embedded resource's manifest name exactly; it is used both for the index
        /// read and for each lazy mesh load.
        /// </summary>
        private const string PakResourceName = "LegacyMeshes.pak";

        /// <summary>
        /// One index entry. Offset and CompressedLength locate its compressed block from the start
        /// of the resource. SharedMesh and LoadFailed start empty and are filled by
        /// GetOrCreateMesh.
        /// </summary>
        internal sealed class Variant
        {
            public string Name = string.Empty;
            public bool Convex;
            public Vector3 Center;
            public Vector3 Extents;
            public int Offset;
            public int CompressedLength;

            public Mesh SharedMesh;
            public bool LoadFailed;
        }

        /// <summary>
        /// A null value means the index has not been read yet. One name can map to several entries,
        /// which Resolve tells apart by bounds.
        /// </summary>
        private static Dictionary<string, List<Variant>> _byName;
        private static int _variantCount;

        /// <summary>
        /// The dictionary is assigned before the resource is opened. A missing resource, bad magic
        /// or unsupported version therefore leaves an empty, non-null map, and later calls return 0
        /// without trying again.
        /// </summary>
        public static int EnsureLoaded()
        {
            if (_byName != null) return _variantCount;

            _byName = new Dictionary<string, List<Variant>>(64, StringComparer.Ordinal);
            _variantCount = 0;

            using (Stream stream = typeof(LegacyMeshStore).Assembly
                       .GetManifestResourceStream(PakResourceName))
            {
                if (stream == null)
                {
                    LegacyClimbAndWallsPlugin.ModLogger?.LogWarning(
                        "[Legacy] No se encontro el paquete 'LegacyMeshes.pak' dentro de la DLL.");
                    return 0;
                }

                // BinaryReader reads little-endian, which matches the pak layout described above.
                using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8))
                {
                    byte[] magic = reader.ReadBytes(4);
                    if (magic.Length != 4 || magic[0] != (byte)'L' || magic[1] != (byte)'M'
                        || magic[2] != (byte)'P' || magic[3] != (byte)'K')
                    {
                        LegacyClimbAndWallsPlugin.ModLogger?.LogError(
                            "[Legacy] Encabezado invalido en LegacyMeshes.pak.");
                        return 0;
                    }

                    // The count is read before the version check, so the fixed header is always
                    // eight bytes whatever the version.
                    ushort version = reader.ReadUInt16();
                    ushort meshCount = reader.ReadUInt16();
                    if (version != 1)
                    {
                        LegacyClimbAndWallsPlugin.ModLogger?.LogError(
                            $"[Legacy] Version de paquete no soportada: {version}");
                        return 0;
                    }

                    for (int i = 0; i < meshCount; i++)
                    {
                        ushort nameLen = reader.ReadUInt16();
                        string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(nameLen));
                        bool convex = reader.ReadByte() != 0;
                        Vector3 center = new Vector3(
                            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        Vector3 extents = new Vector3(
                            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        // These offsets count from the start of the resource stream, because
                        // GetOrCreateMesh seeks with SeekOrigin.Begin.
                        int offset = (int)reader.ReadUInt32();
                        int compressedLength = (int)reader.ReadUInt32();

                        var variant = new Variant
                        {
                            Name = name,
                            Convex = convex,
                            Center = center,
                            Extents = extents,
                            Offset = offset,
                            CompressedLength = compressedLength
                        };

                        // Entries that share a name are kept in file order, and Resolve takes the
                        // first one whose bounds match.
                        List<Variant> bucket;
                        if (!_byName.TryGetValue(name, out bucket))
                        {
                            bucket = new List<Variant>(2);
                            _byName[name] = bucket;
                        }
                        bucket.Add(variant);
                        _variantCount++;
                    }
                }
            }

            return _variantCount;
        }

        /// <summary>
        /// Only the per-mesh decisions are dropped. Decoded and baked meshes stay on their variants
        /// and are reused in later scenes.
        /// </summary>
        public static void ClearSceneCache()
        {
            _meshDecisions.Clear();
        }

        // ------------------------------------------------------------------
        // Resolución objeto visual -> malla legacy: por nombre y, después,
        // exigiendo que las dimensiones (bounds) coincidan.
        // ------------------------------------------------------------------
        private static readonly Dictionary<int, Variant> _meshDecisions =
            new Dictionary<int, Variant>(256);

        /// <summary>
        /// Null results are cached as well, so a mesh with no match is not checked again until
        /// ClearSceneCache. For example, a visual center of (1.00, 2.00, 0.50) matches an entry at
        /// (1.03, 2.00, 0.50), but an entry at (1.06, 2.00, 0.50) does not.
        /// </summary>
        public static Variant Resolve(Mesh visualMesh)
        {
            int key = visualMesh.GetInstanceID();
            Variant cached;
            if (_meshDecisions.TryGetValue(key, out cached)) return cached;

            EnsureLoaded();
            Variant result = null;

            List<Variant> bucket;
            // Names are compared with ordinal, case-sensitive equality against Mesh.name.
            if (_byName != null && _byName.TryGetValue(visualMesh.name, out bucket))
            {
                Bounds visualBounds = visualMesh.bounds;
                for (int i = 0; i < bucket.Count; i++)
                {
                    Variant candidate = bucket[i];
                    if (BoundsNear(candidate.Center, visualBounds.center)
                        && BoundsNear(candidate.Extents, visualBounds.extents))
                    {
                        result = candidate;
                        break;
                    }
                }
            }

            _meshDecisions[key] = result;
            return result;
        }

        // true cuando las dimensiones de los bounds coinciden dentro de la tolerancia.
        private const float BoundsTolerance = 0.05f;

        /// <summary>
        /// Each axis is compared on its own with an inclusive limit, in the mesh's local units,
        /// since Mesh.bounds is in local space.
        /// </summary>
        private static bool BoundsNear(Vector3 a, Vector3 b)
        {
            return Mathf.Abs(a.x - b.x) <= BoundsTolerance
                   && Mathf.Abs(a.y - b.y) <= BoundsTolerance
                   && Mathf.Abs(a.z - b.z) <= BoundsTolerance;
        }

        // ------------------------------------------------------------------
        // Carga perezosa: descomprime una sola vez y reutiliza el Mesh resultante.
        // ------------------------------------------------------------------
        public static Mesh GetOrCreateMesh(Variant variant)
        {
            // A variant that failed once returns null from here on without another attempt.
            if (variant.SharedMesh != null || variant.LoadFailed) return variant.SharedMesh;

            try
            {
                using (Stream stream = typeof(LegacyMeshStore).Assembly
                           .GetManifestResourceStream(PakResourceName))
                {
                    if (stream == null) { variant.LoadFailed = true; return null; }

                    stream.Seek(variant.Offset, SeekOrigin.Begin);
                    byte[] compressed = new byte[variant.CompressedLength];
                    ReadExact(stream, compressed, 0, compressed.Length);

                    using (var compressedStream = new MemoryStream(compressed, writable: false))
                    using (var deflate = new System.IO.Compression.DeflateStream(
                               compressedStream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        // The decoded mesh is named with a "Legacy_" prefix plus the entry name.
                        Mesh mesh = ReadDecompressedMesh(deflate, "Legacy_" + variant.Name);
                        // Precomputa la malla de colisión una sola vez.
                        Physics.BakeMesh(mesh.GetInstanceID(), variant.Convex);
                        variant.SharedMesh = mesh;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a truncated block or invalid DEFLATE data, marks the
                // variant as failed and is logged here instead of being rethrown.
                variant.LoadFailed = true;
                LegacyClimbAndWallsPlugin.ModLogger?.LogError(
                    $"[Legacy] Error al cargar la malla '{variant.Name}': {ex.Message}");
            }

            return variant.SharedMesh;
        }

        /// <summary>
        /// The inflated block starts with a 9-byte header: two Int32 counts, read with BitConverter
        /// in the platform's byte order, then a flag byte that selects 16-bit indices.
        /// </summary>
        private static Mesh ReadDecompressedMesh(Stream stream, string meshName)
        {
            byte[] header = new byte[9];
            ReadExact(stream, header, 0, 9);
            int vertexCount = BitConverter.ToInt32(header, 0);
            int indexCount = BitConverter.ToInt32(header, 4);
            bool use16BitIndices = header[8] != 0;

            // For example, 100 vertices need 100 × 3 × 4 = 1200 bytes. Then 300 16-bit indices
            // need 600 bytes, or 1200 bytes as 32-bit indices.
            int vertexBytes = vertexCount * 3 * sizeof(float);
            byte[] vertexBuffer = new byte[vertexBytes];
            ReadExact(stream, vertexBuffer, 0, vertexBytes);
            float[] floats = new float[vertexCount * 3];
            Buffer.BlockCopy(vertexBuffer, 0, floats, 0, vertexBytes);

            var vertices = new Vector3[vertexCount];
            {
                int fi = 0;
                for (int v = 0; v < vertexCount; v++, fi += 3)
                    vertices[v] = new Vector3(floats[fi], floats[fi + 1], floats[fi + 2]);
            }

            int[] triangles = new int[indexCount];
            if (use16BitIndices)
            {
                int indexBytes = indexCount * sizeof(ushort);
                byte[] indexBuffer = new byte[indexBytes];
                ReadExact(stream, indexBuffer, 0, indexBytes);
                ushort[] ushortIndices = new ushort[indexCount];
                Buffer.BlockCopy(indexBuffer, 0, ushortIndices, 0, indexBytes);
                for (int i = 0; i < indexCount; i++) triangles[i] = ushortIndices[i];
            }
            else
            {
                int indexBytes = indexCount * sizeof(int);
                byte[] indexBuffer = new byte[indexBytes];
                ReadExact(stream, indexBuffer, 0, indexBytes);
                Buffer.BlockCopy(indexBuffer, 0, triangles, 0, indexBytes);
            }

            var mesh = new Mesh();
            mesh.name = meshName;
            // The index format is set before triangles are assigned, because a 16-bit format
            // cannot hold index values above 65535.
            if (vertexCount > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            // Bounds come from the decoded vertices, not from the center and extents stored in the
            // index.
            mesh.RecalculateBounds();     // dimensiones a partir de los vértices de la malla
            // The flag keeps the shared mesh from being unloaded as unused, since variants hold it
            // for reuse across scenes.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        /// <summary>
        /// Stream.Read, and DeflateStream in particular, may return fewer bytes than asked, so this
        /// loops. A read of zero before the count is filled throws EndOfStreamException, which
        /// GetOrCreateMesh catches.
        /// </summary>
        private static void ReadExact(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = count;
            int position = offset;
            while (total > 0)
            {
                int read = stream.Read(buffer, position, total);
                if (read <= 0) throw new EndOfStreamException("Fin inesperado leyendo LegacyMeshes.pak.");
                position += read;
                total -= read;
            }
        }
    }
}
