// Stand-in for the Unity engine: written from KerbinHighways' calls; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];
        readonly Vector2[][] m_UV = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;
        bool m_Readable = true;
        public IndexFormat indexFormat { get; set; }

        public Mesh() { }

        internal override Object Duplicate()
        {
            var m = new Mesh { name = name, indexFormat = indexFormat };
            m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone(); m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_Colors = (Color[])m_Colors.Clone();
            for (int i = 0; i < m_UV.Length; i++) m.m_UV[i] = (Vector2[])m_UV[i].Clone();
            m.m_SubMeshes = m_SubMeshes.ConvertAll(t => (int[])t.Clone());
            m.m_Bounds = m_Bounds; m.m_Readable = m_Readable;
            return m;
        }

        void Readable() { if (!m_Readable) throw new UnityException("Not allowed to access vertices on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)"); }
        public bool isReadable { get { return m_Readable; } }
        public int vertexCount { get { return m_Vertices.Length; } }
        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can't be negative"); return; }
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public Vector3[] vertices
        {
            get { Readable(); return (Vector3[])m_Vertices.Clone(); }
            set { SetPositions(value == null ? new Vector3[0] : (Vector3[])value.Clone()); }
        }

        void SetPositions(Vector3[] v)
        {
            int max = -1; foreach (var t in m_SubMeshes) foreach (int i in t) if (i > max) max = i;
            if (max >= v.Length)
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            if (v.Length != m_Vertices.Length)
            {
                if (m_Normals.Length != v.Length) m_Normals = new Vector3[0];
                if (m_Tangents.Length != v.Length) m_Tangents = new Vector4[0];
                if (m_Colors.Length != v.Length) m_Colors = new Color[0];
                for (int i = 0; i < m_UV.Length; i++) if (m_UV[i].Length != v.Length) m_UV[i] = new Vector2[0];
            }
            m_Vertices = v;
            RecalculateBounds();
        }

        bool Fits(int length, string channel)
        {
            if (length == 0 || length == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public Vector3[] normals { get { Readable(); return (Vector3[])m_Normals.Clone(); } set { value = value ?? new Vector3[0]; if (Fits(value.Length, "normals")) m_Normals = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { Readable(); return (Vector4[])m_Tangents.Clone(); } set { value = value ?? new Vector4[0]; if (Fits(value.Length, "tangents")) m_Tangents = (Vector4[])value.Clone(); } }
        public Color[] colors { get { Readable(); return (Color[])m_Colors.Clone(); } set { value = value ?? new Color[0]; if (Fits(value.Length, "colors")) m_Colors = (Color[])value.Clone(); } }

        Vector2[] GetUV(int channel) { Readable(); return (Vector2[])m_UV[channel].Clone(); }
        void SetUV(int channel, Vector2[] value) { value = value ?? new Vector2[0]; if (Fits(value.Length, "uv")) m_UV[channel] = (Vector2[])value.Clone(); }
        public Vector2[] uv { get { return GetUV(0); } set { SetUV(0, value); } }
        public Vector2[] uv2 { get { return GetUV(1); } set { SetUV(1, value); } }
        public Vector2[] uv3 { get { return GetUV(2); } set { SetUV(2, value); } }
        public Vector2[] uv4 { get { return GetUV(3); } set { SetUV(3, value); } }

        public int[] triangles
        {
            get { Readable(); var all = new List<int>(); foreach (var t in m_SubMeshes) all.AddRange(t); return all.ToArray(); }
            set { var t = value ?? new int[0]; if (!CheckIndices(t, 0)) return; m_SubMeshes = new List<int[]> { (int[])t.Clone() }; RecalculateBounds(); }
        }

        bool CheckIndices(int[] t, int baseVertex)
        {
            if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t)
                if (i + baseVertex < 0 || i + baseVertex >= m_Vertices.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + m_Vertices.Length); return false; }
            if (indexFormat == IndexFormat.UInt16 && m_Vertices.Length > 65536)
                foreach (int i in t) if (i + baseVertex > 65535) { Debug.LogError("Failed setting triangles. Index values above 65535 need the 32 bit index format."); return false; }
            return true;
        }

        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true, 0); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { SetTriangles(triangles, submesh, calculateBounds, 0); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            var t = triangles ?? new int[0];
            if (!CheckIndices(t, baseVertex)) return;
            var copy = new int[t.Length]; for (int i = 0; i < t.Length; i++) copy[i] = t[i] + baseVertex;
            m_SubMeshes[submesh] = copy;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh, true, 0); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetTriangles(triangles.ToArray(), submesh, calculateBounds, 0); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) { SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex); }
        public int[] GetTriangles(int submesh) { Readable(); return (int[])m_SubMeshes[submesh].Clone(); }
        public void GetTriangles(List<int> triangles, int submesh) { Readable(); triangles.Clear(); triangles.AddRange(m_SubMeshes[submesh]); }
        internal int[] RawTriangles(int submesh) { return m_SubMeshes[submesh]; }
        internal Vector3[] RawVertices { get { return m_Vertices; } }

        public void SetVertices(List<Vector3> inVertices) { SetPositions(inVertices.ToArray()); }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        public void SetNormals(Vector3[] inNormals) { normals = inNormals; }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUV(channel, uvs.ToArray()); }
        public void SetUVs(int channel, Vector2[] uvs) { SetUV(channel, uvs); }
        /// <summary>
        /// This overload keeps only x and y of each element. Unity instead stores three-component
        /// UVs for it.
        /// </summary>
        public void SetUVs(int channel, List<Vector3> uvs) { SetUV(channel, uvs.ConvertAll(v => (Vector2)v).ToArray()); }
        /// <summary>
        /// This overload keeps only x and y of each element. Unity instead stores four-component
        /// UVs for it.
        /// </summary>
        public void SetUVs(int channel, List<Vector4> uvs) { SetUV(channel, uvs.ConvertAll(v => (Vector2)v).ToArray()); }
        /// <summary>
        /// This stub uploads nothing to a GPU and only clears the readable flag when asked to.
        /// Unity sends the mesh data to the graphics API here.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_Readable = false; }

        public void Clear() { Clear(true); }

        /// <summary>
        /// keepVertexLayout is ignored and every channel is emptied either way. Unity keeps the
        /// vertex attribute layout when it is true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0];
            for (int i = 0; i < m_UV.Length; i++) m_UV[i] = new Vector2[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds(); m_Bounds.SetMinMax(min, max);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var t in m_SubMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var a = m_Vertices[t[i]]; var f = Vector3.Cross(m_Vertices[t[i + 1]] - a, m_Vertices[t[i + 2]] - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var uv = m_UV[0].Length == count ? m_UV[0] : new Vector2[count];
            var nrm = m_Normals.Length == count ? m_Normals : new Vector3[count];
            var tan = new Vector3[count]; var bit = new Vector3[count];
            foreach (var t in m_SubMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                    float r = d1.x * d2.y - d2.x * d1.y; if (Math.Abs(r) < 1E-12f) continue; r = 1f / r;
                    var s = (e1 * d2.y - e2 * d1.y) * r; var u = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += s; tan[b] += s; tan[c] += s; bit[a] += u; bit[b] += u; bit[c] += u;
                }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = nrm[i]; var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t == Vector3.zero) t = Vector3.Cross(n, Vector3.up).sqrMagnitude > 1E-6f ? Vector3.Cross(n, Vector3.up).normalized : Vector3.right;
                result[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f);
            }
            m_Tangents = result;
        }

        public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true, false); }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) { CombineMeshes(combine, mergeSubMeshes, true, false); }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) { CombineMeshes(combine, mergeSubMeshes, useMatrices, false); }

        /// <summary>
        /// hasLightmapData is ignored in this stub. Unity applies each instance's
        /// lightmapScaleOffset to the second UV channel when it is true.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var tg = new List<Vector4>(); var col = new List<Color>();
            var uvs = new List<Vector2>[m_UV.Length]; for (int i = 0; i < uvs.Length; i++) uvs[i] = new List<Vector2>();
            bool hasN = false, hasT = false, hasC = false; var hasUV = new bool[m_UV.Length];
            foreach (var ci in combine) if (ci.mesh != null)
            {
                hasN |= ci.mesh.m_Normals.Length > 0; hasT |= ci.mesh.m_Tangents.Length > 0; hasC |= ci.mesh.m_Colors.Length > 0;
                for (int i = 0; i < hasUV.Length; i++) hasUV[i] |= ci.mesh.m_UV[i].Length > 0;
            }
            var subs = new List<int[]>(); var merged = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh; if (m == null) continue;
                if (!m.m_Readable) { Debug.LogError("Combine Meshes: source mesh '" + m.name + "' is not readable."); continue; }
                var mat = useMatrices ? ci.transform : Matrix4x4.identity;
                var nm = mat.inverse.transpose; bool flip = useMatrices && mat.determinant < 0f;
                int start = v.Count, count = m.m_Vertices.Length;
                for (int i = 0; i < count; i++)
                {
                    v.Add(mat.MultiplyPoint3x4(m.m_Vertices[i]));
                    if (hasN) n.Add(m.m_Normals.Length == count ? nm.MultiplyVector(m.m_Normals[i]).normalized : Vector3.zero);
                    if (hasT)
                    {
                        var t = m.m_Tangents.Length == count ? m.m_Tangents[i] : new Vector4(1, 0, 0, 1);
                        var d = mat.MultiplyVector(t).normalized; tg.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (hasC) col.Add(m.m_Colors.Length == count ? m.m_Colors[i] : Color.white);
                    for (int u = 0; u < hasUV.Length; u++) if (hasUV[u]) uvs[u].Add(m.m_UV[u].Length == count ? m.m_UV[u][i] : Vector2.zero);
                }
                int sub = Mathf.Clamp(ci.subMeshIndex, 0, m.m_SubMeshes.Count - 1);
                var src = m.m_SubMeshes[sub]; var idx = new int[src.Length];
                for (int i = 0; i < src.Length; i += 3)
                {
                    idx[i] = src[i] + start;
                    if (i + 2 < src.Length) { idx[i + 1] = (flip ? src[i + 2] : src[i + 1]) + start; idx[i + 2] = (flip ? src[i + 1] : src[i + 2]) + start; }
                }
                if (mergeSubMeshes) merged.AddRange(idx); else subs.Add(idx);
            }
            if (v.Count > 65535 && indexFormat == IndexFormat.UInt16) indexFormat = IndexFormat.UInt32;
            m_Vertices = v.ToArray(); m_Normals = n.ToArray(); m_Tangents = tg.ToArray(); m_Colors = col.ToArray();
            for (int i = 0; i < m_UV.Length; i++) m_UV[i] = uvs[i].ToArray();
            m_SubMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count > 0 ? subs : new List<int[]> { new int[0] });
            RecalculateBounds();
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                // A Plane here is one 10 by 10 quad with four vertices and two triangles. Unity
                // builds a subdivided plane of 121 vertices and 200 triangles.
                float s = type == PrimitiveType.Plane ? 5f : 0.5f;
                if (type == PrimitiveType.Plane) v.AddRange(new[] { new Vector3(-s, 0, -s), new Vector3(-s, 0, s), new Vector3(s, 0, s), new Vector3(s, 0, -s) });
                else v.AddRange(new[] { new Vector3(-s, -s, 0), new Vector3(-s, s, 0), new Vector3(s, s, 0), new Vector3(s, -s, 0) });
                uv.AddRange(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
                t.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
            }
            else
            {
                // A unit cube (used for every solid primitive): 4 vertices per face, outward clockwise faces.
                Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                // Sphere, Capsule and Cylinder therefore get box-shaped vertices, normals and
                // bounds here. Unity generates rounded meshes for them.
                foreach (var nrm in axes)
                {
                    var a = Math.Abs(nrm.y) > 0.5f ? Vector3.forward : Vector3.up; var b = Vector3.Cross(nrm, a);
                    int s0 = v.Count; var c = nrm * 0.5f;
                    v.Add(c - a * 0.5f - b * 0.5f); v.Add(c + a * 0.5f - b * 0.5f); v.Add(c + a * 0.5f + b * 0.5f); v.Add(c - a * 0.5f + b * 0.5f);
                    uv.AddRange(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
                    t.AddRange(new[] { s0, s0 + 1, s0 + 2, s0, s0 + 2, s0 + 3 });
                }
            }
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateTangents();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Owned;
        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; m_Owned = false; } }

        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Owned) { var copy = (Mesh)m_Mesh.Duplicate(); copy.name = m_Mesh.name + " Instance"; m_Mesh = copy; m_Owned = true; }
                else if (m_Mesh == null) { m_Mesh = new Mesh(); m_Owned = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }

        internal override void CopyFrom(Component source, Func<object, object> remap) { m_Mesh = ((MeshFilter)source).m_Mesh; }
    }
}
