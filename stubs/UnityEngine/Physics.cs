// Stand-in for the Unity engine: written from KerbinHighways' calls; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Physics.SyncTransforms and Collider.Raycast or RaycastAll are stubbed here.
    /// SyncTransforms has an empty body, unlike Unity, which applies pending Transform changes to
    /// the physics scene. The raycasts read transforms directly, so nothing needs syncing.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Flags]
    public enum MeshColliderCookingOptions { None = 0, InflateConvexMesh = 1, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; internal set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Collider collider { get { return m_Collider; } }
        /// <summary>
        /// This stub always gives the collider's own transform, unlike Unity, which gives the
        /// attached Rigidbody's transform when the collider has one.
        /// </summary>
        public Transform transform { get { return m_Collider != null ? m_Collider.transform : null; } }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get; set; }
        internal bool Live { get { return m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy; } }
        internal virtual Bounds LocalBounds { get { return new Bounds(); } }
        public Bounds bounds { get { return Live ? Physics.WorldBounds(transform, LocalBounds) : new Bounds(); } }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            if (!Live) return false;
            var t = transform;
            var o = t.InverseTransformPoint(ray.origin); var d = t.InverseTransformVector(ray.direction);
            if (!Physics.Slab(LocalBounds, o, d, maxDistance)) return false;
            if (!LocalHit(o, d, maxDistance, ref hitInfo)) return false;
            hitInfo.m_Collider = this;
            hitInfo.point = ray.origin + ray.direction * hitInfo.distance;
            var s = t.lossyScale;
            var n = hitInfo.normal; n = new Vector3(s.x != 0 ? n.x / s.x : 0, s.y != 0 ? n.y / s.y : 0, s.z != 0 ? n.z / s.z : 0);
            hitInfo.normal = (t.rotation * n).normalized;
            return true;
        }

        // Local-space hit for a ray o + k d (k in world units along the normalised world ray); normal is local.
        internal virtual bool LocalHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit) { return false; }
        internal override void CopyFrom(Component source, Func<object, object> remap) { var s = (Collider)source; m_Enabled = s.m_Enabled; isTrigger = s.isTrigger; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds { get { return new Bounds(center, size); } }

        internal override bool LocalHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            var b = LocalBounds; var lo = b.min; var hi = b.max;
            if (b.Contains(o)) return false;
            float tmin = 0f, tmax = max; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i]; float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false;
            var n = Vector3.zero; n[axis] = sign;
            hit.distance = tmin; hit.normal = n; hit.triangleIndex = -1;
            return true;
        }

        internal override void CopyFrom(Component source, Func<object, object> remap) { base.CopyFrom(source, remap); var s = (BoxCollider)source; center = s.center; size = s.size; }
    }

    /// <summary>
    /// The convex and cookingOptions settings are stored but never read. A convex MeshCollider is
    /// still hit on its raw triangles, unlike Unity, which tests the convex hull of a convex mesh
    /// collider.
    /// </summary>
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        internal override Bounds LocalBounds { get { return sharedMesh != null ? sharedMesh.bounds : new Bounds(); } }

        internal override bool LocalHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            var mesh = sharedMesh; if (mesh == null) return false;
            var v = mesh.RawVertices; bool found = false; float best = max;
            for (int s = 0, tri = 0; s < mesh.subMeshCount; s++)
            {
                var t = mesh.RawTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3, tri++)
                {
                    Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                    Vector3 e1 = b - a, e2 = c - a, n = Vector3.Cross(e1, e2);
                    float facing = Vector3.Dot(d, n);
                    if (facing >= 0f && !Physics.queriesHitBackfaces) continue;
                    var p = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, p);
                    if (Math.Abs(det) < 1E-20f) continue;
                    float inv = 1f / det; var q = o - a;
                    float u = Vector3.Dot(q, p) * inv; if (u < 0f || u > 1f) continue;
                    var r = Vector3.Cross(q, e1); float w = Vector3.Dot(d, r) * inv; if (w < 0f || u + w > 1f) continue;
                    float k = Vector3.Dot(e2, r) * inv;
                    if (k < 0f || k > best) continue;
                    best = k; found = true;
                    hit.distance = k; hit.normal = facing < 0f ? n.normalized : -n.normalized; hit.triangleIndex = tri;
                    hit.barycentricCoordinate = new Vector3(1f - u - w, u, w);
                }
            }
            return found;
        }

        internal override void CopyFrom(Component source, Func<object, object> remap) { base.CopyFrom(source, remap); var s = (MeshCollider)source; sharedMesh = s.sharedMesh; convex = s.convex; cookingOptions = s.cookingOptions; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static void SyncTransforms() { }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }

        internal static bool Slab(Bounds b, Vector3 o, Vector3 d, float max)
        {
            var c = b.center; float e = 1E-4f + 1E-5f * Math.Max(Math.Abs(c.x), Math.Max(Math.Abs(c.y), Math.Abs(c.z)));
            var lo = b.min - new Vector3(e, e, e); var hi = b.max + new Vector3(e, e, e); float tmin = 0f, tmax = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i]; if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2); if (tmin > tmax) return false;
            }
            return true;
        }

        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q, bool all)
        {
            var hits = new List<RaycastHit>();
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Engine.Colliders())
            {
                if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (!c.Raycast(ray, out var hit, maxDistance)) continue;
                if (all || hits.Count == 0) hits.Add(hit);
                else if (hit.distance < hits[0].distance) hits[0] = hit;
            }
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Cast(ray, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = h.Count > 0 ? h[0] : new RaycastHit();
            return h.Count > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }
    }
}
