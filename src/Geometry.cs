/*
 * Provides a cell-based lookup for nearby values, a per-renderer material copy, and a batcher that
 * merges box-shaped columns into shared meshes. PierBatch.Build groups column transforms by
 * 250-unit squares of local X and Z. It feeds up to 128 columns at a time into a PierGeometry and
 * turns that geometry's vertex, normal and triangle lists into one mesh on a new child of root.
 * Both components destroy what they created at runtime in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    /// <summary>
    /// Buckets each value by the cube of side cellSize that contains its point.
    /// </summary>
    internal sealed class NearbyIndex<T>
    {
        private readonly double cellSize;
        private readonly Dictionary<Tuple<int, int, int>, List<T>> cells = new Dictionary<Tuple<int, int, int>, List<T>>();

        internal NearbyIndex(double cellSize = 1) { this.cellSize = cellSize; }

        /// <summary>
        /// Floor keeps negative coordinates in the correct cell: with cellSize 1, -0.5 maps to cell
        /// -1, where a plain cast would give 0.
        /// </summary>
        private int Cell(double value) { return (int)Math.Floor(value / cellSize); }

        internal void Add(Vector3 point, T value)
        {
            var key = Tuple.Create(Cell(point.x), Cell(point.y), Cell(point.z));
            List<T> bucket;
            if (!cells.TryGetValue(key, out bucket))
                cells.Add(key, bucket = new List<T>());
            bucket.Add(value);
        }

        /// <summary>
        /// Yields every value in every cell that overlaps the cube of half-width radius around
        /// point, with no distance test, so some results may lie outside the radius. Example:
        /// cellSize 1, x 2.3 and radius 0.5 scan x cells 1 and 2.
        /// </summary>
        internal IEnumerable<T> Near(Vector3 point, double radius)
        {
            for (int x = Cell(point.x - radius); x <= Cell(point.x + radius); x++)
                for (int y = Cell(point.y - radius); y <= Cell(point.y + radius); y++)
                    for (int z = Cell(point.z - radius); z <= Cell(point.z + radius); z++)
                    {
                        List<T> bucket;
                        if (!cells.TryGetValue(Tuple.Create(x, y, z), out bucket)) continue;
                        foreach (T value in bucket)
                            yield return value;
                    }
        }
    }

    /// <summary>Owns a per-renderer copy of a shared material.</summary>
    public sealed class OwnedMaterial : MonoBehaviour
    {
        internal Material Value;

        /// <summary>
        /// The first call copies the current shared material and installs the copy on the renderer;
        /// later calls return the stored copy instead of copying again.
        /// </summary>
        internal static Material For(Renderer renderer)
        {
            OwnedMaterial owner = renderer.GetComponent<OwnedMaterial>()
                ?? renderer.gameObject.AddComponent<OwnedMaterial>();
            if (owner.Value == null)
            {
                owner.Value = new Material(renderer.sharedMaterial);
                renderer.sharedMaterial = owner.Value;
            }
            return owner.Value;
        }

        /// <summary>
        /// Runtime-created materials are not freed with their renderer, so the copy is destroyed
        /// together with this component.
        /// </summary>
        public void OnDestroy() { if (Value != null) Destroy(Value); }
    }


    /// <summary>Collects the deliberately simple six-face cuboid used by every support column.</summary>
    internal sealed class PierGeometry
    {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Vector3> Normals = new List<Vector3>();
        internal readonly List<int> Triangles = new List<int>();
        /// <summary>
        /// Each face lists its corners so that the cross product of its first two edges points
        /// outward; the first face gives (0,-1,0).
        /// </summary>
        private static readonly Vector3[] corners = { new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, -.5f, .5f), new Vector3(-.5f, -.5f, .5f), new Vector3(-.5f, .5f, -.5f), new Vector3(.5f, .5f, -.5f), new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f) };
        private static readonly int[][] faces = { new[] { 0,1,2,3 }, new[] { 4,7,6,5 }, new[] { 0,4,5,1 }, new[] { 3,2,6,7 }, new[] { 0,3,7,4 }, new[] { 1,5,6,2 } };

        /// <summary>
        /// Each face gets four vertices of its own so it can carry a flat normal, which makes 24
        /// vertices per box.
        /// </summary>
        internal void Add(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            foreach (int[] face in faces)
            {
                int start = Vertices.Count;
                Vector3 normal = rotation * Vector3.Cross(corners[face[1]] - corners[face[0]], corners[face[2]] - corners[face[0]]).normalized;
                foreach (int index in face)
                {
                    Vertices.Add(position + rotation * Vector3.Scale(corners[index], scale));
                    Normals.Add(normal);
                }
                Triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
        }
    }

    /// <summary>Batches support columns into shared meshes grouped by area.</summary>
    public sealed class PierBatch : MonoBehaviour
    {
        private readonly List<Mesh> meshes = new List<Mesh>();

        internal static void Build(GameObject root, Material material, List<Transform> columns)
        {
            PierBatch owner = root.AddComponent<PierBatch>();
            var clusters = new Dictionary<Tuple<int, int>, List<Transform>>();
            foreach (Transform column in columns)
            {
                Vector3 local = column.localPosition;
                var key = Tuple.Create((int)Math.Floor(local.x / 250), (int)Math.Floor(local.z / 250));
                List<Transform> cluster;
                if (!clusters.TryGetValue(key, out cluster)) clusters.Add(key, cluster = new List<Transform>());
                cluster.Add(column);
            }
            foreach (List<Transform> cluster in clusters.Values)
            {
                // 300 columns give chunks starting at 0, 128 and 256, so a mesh holds at most 128
                // × 24 = 3072 vertices.
                for (int first = 0; first < cluster.Count; first += 128)
                {
                    PierGeometry geometry = new PierGeometry();
                    // Vertices are stored relative to the chunk's first column and the child sits
                    // at that column, which keeps vertex coordinates near zero.
                    Vector3 origin = cluster[first].localPosition;
                    for (int index = first; index < Math.Min(first + 128, cluster.Count); index++)
                    {
                        Transform column = cluster[index];
                        // Only local values are read, so the box matches a column only when that
                        // column's parent space is root's.
                        geometry.Add(column.localPosition - origin, column.localRotation, column.localScale);
                    }
                    Mesh mesh = new Mesh { name = "KH batched concrete columns" };
                    mesh.SetVertices(geometry.Vertices);
                    mesh.SetNormals(geometry.Normals);
                    mesh.SetTriangles(geometry.Triangles, 0);
                    mesh.RecalculateBounds();
                    owner.meshes.Add(mesh);
                    GameObject child = new GameObject("KH_PierBatch") { layer = root.layer };
                    child.transform.SetParent(root.transform, false);
                    child.transform.localPosition = origin;
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    child.AddComponent<MeshRenderer>().sharedMaterial = material;
                }
            }
        }

        public void OnDestroy() { foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh); meshes.Clear(); }
    }
}
