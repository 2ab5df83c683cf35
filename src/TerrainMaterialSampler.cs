/*
 * Finds the terrain quads of a celestial body that are loaded in the scene and picks among them.
 * LoadedQuads collects them and caches the list for one frame. Raycast returns the nearest
 * collider hit among the qualifying quads, and Find returns the visible, readable quad whose
 * render bounds lie closest to a point. Invalidate drops the cache and bumps a revision counter
 * that callers read through Revision to detect a change. The file also holds a hash comparer for
 * 64-bit keys and EmbankmentMesh, a component that owns a generated mesh and its materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace KerbinHighways
{
    sealed class TerrainEdgeComparer : IEqualityComparer<ulong>
    {
        internal static readonly TerrainEdgeComparer Instance = new TerrainEdgeComparer();

        public bool Equals(ulong a, ulong b)
        {
            return a == b;
        }

        /// <summary>
        /// Mixes the key with shift-xor and multiply steps so keys differing in a few bits land in
        /// different buckets, then folds both 32-bit halves into the hash.
        /// </summary>
        public int GetHashCode(ulong value)
        {
            value ^= value >> 33;
            value *= 0xff51afd7ed558ccdUL;
            value ^= value >> 33;
            value *= 0xc4ceb9fe1a85ec53UL;
            value ^= value >> 33;
            return unchecked((int)value ^ (int)(value >> 32));
        }
    }

    static class TerrainMaterialSampler
    {
        /// <summary>
        /// Read and incremented only through Interlocked, so the 64-bit read is atomic even on
        /// 32-bit runtimes.
        /// </summary>
        static long revision;
        static CelestialBody cachedBody;
        static int cachedFrame = -1;
        static PQ[] cachedQuads;

        internal static long Revision { get { return Interlocked.Read(ref revision); } }

        internal static void Invalidate()
        {
            cachedFrame = -1;
            cachedQuads = null;
            Interlocked.Increment(ref revision);
        }

        internal static void Clear()
        {
            cachedBody = null;
            Invalidate();
        }

        internal static IEnumerable<PQ> LoadedQuads(CelestialBody body)
        {
            // The cache holds for a single frame and a single body; a different body or a new
            // frame rebuilds it.
            if (cachedBody == body && cachedFrame == Time.frameCount && cachedQuads != null)
            {
                return cachedQuads;
            }
            PQS sphere = body.pqsController;
            // The true argument includes inactive children, so disabled quads are collected too
            // and each caller filters them later.
            IEnumerable<PQ> quads = sphere.GetComponentsInChildren<PQ>(true).AsEnumerable();
            GameObject localSpace = sphere.LocalSpacePQStorage;
            if (localSpace != null)
            {
                quads = quads.Concat(localSpace.GetComponentsInChildren<PQ>(true));
            }
            cachedBody = body;
            cachedFrame = Time.frameCount;
            // Quads belonging to other spheres are dropped, and Distinct removes quads found under
            // both roots.
            cachedQuads = quads.Where(q => q != null && q.sphereRoot == sphere).Distinct().ToArray();
            return cachedQuads;
        }

        internal static bool Raycast(CelestialBody body, Ray ray, float distance,
            out PQ quad, out RaycastHit hit)
        {
            quad = null;
            hit = new RaycastHit();
            float best = distance;
            foreach (PQ candidate in LoadedQuads(body))
            {
                RaycastHit current;
                // Passing best as the ray length means each later hit must be nearer than the one
                // kept, so the result is the closest hit within distance.
                if (candidate.sphereRoot != body.pqsController || candidate.meshCollider == null ||
                    !candidate.meshCollider.enabled || !candidate.gameObject.activeInHierarchy ||
                    !candidate.meshCollider.Raycast(ray, out current, best))
                {
                    continue;
                }
                best = current.distance;
                hit = current;
                quad = candidate;
            }
            return quad != null;
        }

        /// <summary>
        /// candidates, when given, replaces the cached list; a null return means no quad qualified.
        /// </summary>
        internal static PQ Find(CelestialBody body, Vector3 world, IEnumerable<PQ> candidates = null)
        {
            PQ best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (PQ quad in candidates ?? LoadedQuads(body))
            {
                if (quad == null || quad.sphereRoot != body.pqsController || !quad.isVisible ||
                    quad.mesh == null || !quad.mesh.isReadable || quad.meshRenderer == null ||
                    quad.meshRenderer.sharedMaterial == null)
                {
                    continue;
                }
                float d = quad.meshRenderer.bounds.SqrDistance(world);
                // Equal distances prefer the finer quad: a point inside two quads' bounds gives 0
                // for both, and the one with the higher subdivision wins.
                if (d < bestDistance || (d == bestDistance && (best == null || quad.subdivision > best.subdivision)))
                {
                    best = quad;
                    bestDistance = d;
                }
            }
            return best;
        }
    }

    public sealed class EmbankmentMesh : MonoBehaviour
    {
        /// <summary>
        /// Mesh, Material and diagnosticMaterial are owned by this component and destroyed by
        /// Release.
        /// </summary>
        internal Mesh Mesh;
        internal int[] TopFaces;
        internal Material Material;
        Material diagnosticMaterial;

        /// <summary>
        /// Swaps the renderer between the stored material and a flat green diagnostic material,
        /// which is created on first use and reused afterwards.
        /// </summary>
        internal void Highlight(bool enabled)
        {
            MeshRenderer r = GetComponent<MeshRenderer>();
            if (r == null) return;
            if (enabled && diagnosticMaterial == null)
            {
                // Tries a second shader name when the first is not found, and throws if neither
                // exists.
                var shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Legacy Shaders/Diffuse");
                if (shader == null)
                {
                    throw new InvalidOperationException("The fill diagnostic shader is unavailable.");
                }
                diagnosticMaterial = new Material(shader)
                {
                    color = new Color(0.35f, 0.85f, 0.10f, 1f)
                };
                diagnosticMaterial.mainTexture = Texture2D.whiteTexture;
            }
            r.sharedMaterial = enabled ? diagnosticMaterial : Material;
        }

        public void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Detaches the mesh from the collider and the filter before destroying it, then nulls each
        /// field, so a second call such as the one from OnDestroy does nothing more.
        /// </summary>
        internal void Release()
        {
            MeshCollider collider = GetComponent<MeshCollider>();
            if (collider != null) collider.sharedMesh = null;
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = null;
            if (Mesh != null)
            {
                Destroy(Mesh);
                Mesh = null;
            }
            if (Material != null)
            {
                Destroy(Material);
                Material = null;
            }
            if (diagnosticMaterial != null)
            {
                Destroy(diagnosticMaterial);
                diagnosticMaterial = null;
            }
        }
    }
}
