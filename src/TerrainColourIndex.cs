/*
 * Finds the point on a triangle mesh that lies nearest to a query point and returns the vertex
 * colour blended at that point. A bounding-volume tree means a lookup does not have to test every
 * triangle. The constructor drops near-zero-area triangles and gives each remaining one a padded
 * box. Build then splits the face array at its median along the widest axis, and Partition
 * reorders the faces in place so each node owns a contiguous range. Read runs Search, which visits
 * the nearer child first and prunes any node whose box is farther than the best hit so far. When
 * no triangle was indexed, Read falls back to the nearest vertex.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace KerbinHighways
{
    sealed class TerrainColourIndex
    {
        readonly Vector3[] vertices;
        readonly int[] triangles;
        readonly Color[] colours;
        /// <summary>
        /// Faces in tree order; once construction finishes, each Node's Start and Count name a
        /// contiguous slice of this array.
        /// </summary>
        readonly Face[] faces;
        readonly Node root;
        readonly CancellationToken cancel;
        /// <summary>
        /// One shared comparer per axis: 0 for x, 1 for y and 2 for z, as read by At.
        /// </summary>
        static readonly AxisComparer[] axes = { new AxisComparer(0), new AxisComparer(1), new AxisComparer(2) };

        struct Face
        {
            /// <summary>
            /// Index of the face's first corner in triangles, so always a multiple of 3; it is also
            /// the tie-breaker between faces.
            /// </summary>
            internal int Offset;
            internal Vector3 Min;
            internal Vector3 Max;
            /// <summary>
            /// Midpoint of the unpadded box, used only to order faces when a node is split.
            /// </summary>
            internal Vector3 Centre;
        }

        sealed class Node
        {
            internal Vector3 Min, Max;
            internal int Start, Count;
            /// <summary>
            /// A leaf has both children null; Build gives every inner node both children.
            /// </summary>
            internal Node Left, Right;
        }

        sealed class AxisComparer : IComparer<Face>
        {
            readonly int axis;

            internal AxisComparer(int axis)
            {
                this.axis = axis;
            }

            public int Compare(Face a, Face b)
            {
                int comparison = At(a.Centre, axis).CompareTo(At(b.Centre, axis));
                // Equal centres fall back to Offset, which is unique per face, so the order is
                // total and the split does not depend on the order faces start in.
                return comparison == 0 ? a.Offset.CompareTo(b.Offset) : comparison;
            }
        }

        static float At(Vector3 v, int axis)
        {
            return axis == 0 ? v.x : (axis == 1 ? v.y : v.z);
        }

        static Vector3 Min(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }

        static Vector3 Max(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }

        internal TerrainColourIndex(Vector3[] vertices, int[] triangles, Color[] colours,
            CancellationToken cancel = default(CancellationToken))
        {
            // Each triangle needs three indices and each vertex needs a colour, because Search
            // blends colours by vertex index.
            if (vertices.Length != colours.Length || triangles.Length % 3 != 0)
            {
                throw new ArgumentException("Invalid terrain colour snapshot.");
            }

            this.vertices = vertices;
            this.triangles = triangles;
            this.colours = colours;
            this.cancel = cancel;
            var list = new List<Face>(triangles.Length / 3);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // i advances by 3, so this checks cancellation once every 256 triangles (i = 0,
                // 768, 1536, ...).
                if ((i & 255) == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                }

                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                // Near-degenerate triangles are left out of the index, matching what
                // TerrainColourSample.Interpolate skips.
                if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-12)
                {
                    continue;
                }
                Vector3 lower = Min(a, Min(b, c)), upper = Max(a, Max(b, c));
                // Padding grows with coordinate size: a face reaching x = 1000 gets 1000 * 1e-5 +
                // 0.001 = 0.011 on every axis. The box stays a little larger than the face, so its
                // lower bound errs low rather than high under float rounding.
                Vector3 padding = Max(new Vector3(Math.Abs(lower.x), Math.Abs(lower.y), Math.Abs(lower.z)),
                    new Vector3(Math.Abs(upper.x), Math.Abs(upper.y), Math.Abs(upper.z))) * 1e-5f +
                    new Vector3(0.001f, 0.001f, 0.001f);
                list.Add(new Face
                {
                    Offset = i,
                    Min = lower - padding,
                    Max = upper + padding,
                    Centre = lower * 0.5f + upper * 0.5f
                });
            }

            faces = list.ToArray();
            // With no usable faces root stays null, and Read takes the vertex fallback.
            if (faces.Length > 0)
            {
                root = Build(0, faces.Length);
            }
        }

        /// <summary>
        /// Returns a node covering faces[start..start+count), a range that must be non-empty.
        /// </summary>
        Node Build(int start, int count)
        {
            cancel.ThrowIfCancellationRequested();
            Vector3 min = faces[start].Min, max = faces[start].Max;
            for (int i = start + 1; i < start + count; i++)
            {
                min = Min(min, faces[i].Min);
                max = Max(max, faces[i].Max);
            }

            var node = new Node { Min = min, Max = max, Start = start, Count = count };
            // Ranges of 12 or fewer faces become leaves whose faces are tested one by one.
            if (count <= 12)
            {
                return node;
            }
            Vector3 extent = max - min;
            // Ties favour x, then y, so extent (4, 4, 2) splits on x.
            int axis = extent.x >= extent.y && extent.x >= extent.z ? 0 :
                extent.y >= extent.z ? 1 : 2;
            // For count 25 the left child gets 12 faces and the right child gets 13.
            int middle = count / 2;
            // Partition must finish before the recursive calls, because each child's box is
            // computed from the faces left in its half.
            Partition(start, count, start + middle, axes[axis]);
            node.Left = Build(start, middle);
            node.Right = Build(start + middle, count - middle);
            return node;
        }

        /// <summary>
        /// Rearranges faces[start..start+count) so the face at index middle is the one that ranks
        /// there in sorted order. No larger face ends up before it and no smaller one after it; the
        /// two halves themselves stay unsorted.
        /// </summary>
        void Partition(int start, int count, int middle, AxisComparer comparer)
        {
            int left = start;
            int right = start + count - 1;
            int rounds = 0;
            while (left < right)
            {
                cancel.ThrowIfCancellationRequested();
                // After 33 partition passes the remaining range is fully sorted instead, which
                // bounds the work when pivots keep splitting badly.
                if (rounds++ > 32)
                {
                    Array.Sort(faces, left, right - left + 1, comparer);
                    return;
                }
                // The scans stop at the pivot at the latest, because the comparer treats no two
                // faces as equal except a face with itself.
                Face pivot = faces[left + (right - left) / 2];
                int lo = left;
                int hi = right;
                while (lo <= hi)
                {
                    while (comparer.Compare(faces[lo], pivot) < 0)
                    {
                        lo++;
                    }
                    while (comparer.Compare(faces[hi], pivot) > 0)
                    {
                        hi--;
                    }
                    if (lo <= hi)
                    {
                        Face swapped = faces[lo];
                        faces[lo++] = faces[hi];
                        faces[hi--] = swapped;
                    }
                }
                // Only the side that still contains middle is kept; when middle lies strictly
                // between hi and lo it is already in its final slot.
                if (middle <= hi)
                {
                    right = hi;
                }
                else if (middle >= lo)
                {
                    left = lo;
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Squared distance from point to the node's box, zero inside it; with Min.x 0, Max.x 10
        /// and point.x 13, dx is 3.
        /// </summary>
        static float LowerBound(Node node, Vector3 point)
        {
            float dx = Math.Max(node.Min.x - point.x, Math.Max(0f, point.x - node.Max.x));
            float dy = Math.Max(node.Min.y - point.y, Math.Max(0f, point.y - node.Max.y));
            float dz = Math.Max(node.Min.z - point.z, Math.Max(0f, point.z - node.Max.z));
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// best and bestFace hold the squared distance and Offset of the nearest face found so far,
        /// and result holds its blended colour; all three are updated in place across the
        /// recursion.
        /// </summary>
        void Search(Node node, Vector3 point, ref float best, ref int bestFace, ref Color result)
        {
            // Pruning uses a strict comparison, so boxes at exactly the best distance are still
            // visited and can win the lowest-offset tie.
            if (node == null || LowerBound(node, point) > best)
            {
                return;
            }
            if (node.Left != null)
            {
                Node first = node.Left, second = node.Right;
                // Visiting the nearer child first tends to shrink best early, so the second child
                // is more often pruned.
                if (LowerBound(first, point) > LowerBound(second, point))
                {
                    first = node.Right;
                    second = node.Left;
                }
                Search(first, point, ref best, ref bestFace, ref result);
                Search(second, point, ref best, ref bestFace, ref result);
                return;
            }
            for (int leaf = node.Start; leaf < node.Start + node.Count; leaf++)
            {
                int offset = faces[leaf].Offset;
                int ia = triangles[offset], ib = triangles[offset + 1], ic = triangles[offset + 2];
                Vector3 a = vertices[ia], b = vertices[ib], c = vertices[ic];
                Vector3 weights = TerrainColourSample.ClosestWeights(point, a, b, c);
                // Equal squared distances resolve to the lowest offset, so the result does not
                // depend on traversal order.
                float distance = (a * weights.x + b * weights.y + c * weights.z - point).sqrMagnitude;
                if (distance > best || (distance == best && offset >= bestFace))
                {
                    continue;
                }
                best = distance;
                bestFace = offset;
                // The colour is blended with the same weights that produced the nearest point.
                result = colours[ia] * weights.x + colours[ib] * weights.y + colours[ic] * weights.z;
            }
        }

        /// <summary>
        /// Returns the colour at the nearest point on the mesh and, through distance, how far away
        /// that point is; point must be in the same space as the vertices.
        /// </summary>
        internal Color Read(Vector3 point, out float distance)
        {
            cancel.ThrowIfCancellationRequested();
            float best = float.PositiveInfinity;
            int bestFace = int.MaxValue;
            Color result = Color.clear;
            Search(root, point, ref best, ref bestFace, ref result);
            // best is still infinite only when no face was indexed, and then the nearest vertex's
            // colour is used. With no vertices either, the colour stays Color.clear (alpha forced
            // to 1 below) and distance is infinity.
            if (float.IsPositiveInfinity(best))
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    float d = (vertices[i] - point).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        result = colours[i];
                    }
                }
            }
            // best is a squared distance, so distance is its square root.
            distance = (float)Math.Sqrt(best);
            // Alpha is forced to 1 whatever the blended or stored colours hold.
            result.a = 1f;
            return result;
        }
    }
}
