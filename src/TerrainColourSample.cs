/*
 * Reads vertex colours from a loaded terrain quad at a world position. Read keeps each quad's
 * vertex, triangle and colour arrays for the current frame only. It converts the world point into
 * the quad's local space and passes it to Interpolate. Interpolate tests every triangle for the
 * nearest surface point and blends the corner colours with weights from ClosestWeights, which
 * TerrainColourIndex also uses. Tint divides a ground colour by a texture's average colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    static class TerrainColourSample
    {
        sealed class Snapshot
        {
            internal Mesh Mesh;
            internal int Edge;
            internal Vector3[] Vertices;
            internal int[] Triangles;
            internal Color[] Colours;
        }

        static int frame = -1;
        /// <summary>
        /// Snapshots keyed by quad; entries live only for the frame recorded in frame.
        /// </summary>
        static readonly Dictionary<PQ, Snapshot> snapshots = new Dictionary<PQ, Snapshot>();

        internal static void Clear()
        {
            snapshots.Clear();
            frame = -1;
        }

        internal static Color Read(PQ quad, Vector3 world, out float distance)
        {
            // The first call in a new frame drops every snapshot, so mesh arrays are never reused
            // across frames.
            if (frame != Time.frameCount)
            {
                Clear();
                frame = Time.frameCount;
            }
            Mesh mesh = quad.mesh;
            Snapshot snapshot;
            // A snapshot is also refreshed within the frame when the quad's mesh object or edge
            // state differs from the ones it was taken with.
            if (!snapshots.TryGetValue(quad, out snapshot) || snapshot.Mesh != mesh ||
                snapshot.Edge != (int)quad.edgeState)
            {
                snapshot = new Snapshot
                {
                    Mesh = mesh,
                    Edge = (int)quad.edgeState,
                    Vertices = mesh.vertices,
                    Triangles = mesh.triangles,
                    Colours = mesh.colors
                };
                snapshots[quad] = snapshot;
            }
            Vector3[] vertices = snapshot.Vertices;
            int[] triangles = snapshot.Triangles;
            Color[] colours = snapshot.Colours;
            // Colours must pair one-to-one with vertices and there must be at least one triangle;
            // otherwise the mesh offers no usable colour data.
            if (colours.Length != vertices.Length || triangles.Length < 3)
            {
                throw new InvalidOperationException(
                    "Loaded terrain has no readable vertex colours. Move near the road and retry earthworks.");
            }
            // Mesh arrays are in the quad's local space, so the query point is moved there first;
            // the returned distance is in that space too.
            Vector3 local = quad.transform.InverseTransformPoint(world);
            return Interpolate(vertices, triangles, colours, local, out distance);
        }

        /// <summary>
        /// Brute-force counterpart of TerrainColourIndex.Read, with the same skipping of degenerate
        /// triangles, the same blending and the same vertex fallback.
        /// </summary>
        internal static Color Interpolate(Vector3[] vertices, int[] triangles, Color[] colors,
            Vector3 point, out float distance)
        {
            float best = float.PositiveInfinity;
            Color result = Color.clear;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int ia = triangles[i], ib = triangles[i + 1], ic = triangles[i + 2];
                Vector3 a = vertices[ia], b = vertices[ib], c = vertices[ic];
                if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-12)
                {
                    continue;
                }
                Vector3 w = ClosestWeights(point, a, b, c);
                float d = (a * w.x + b * w.y + c * w.z - point).sqrMagnitude;
                // Only a strictly smaller distance replaces the best one, so the earliest triangle
                // wins a tie, matching the index's lowest-offset rule.
                if (!(d >= best))
                {
                    best = d;
                    result = colors[ia] * w.x + colors[ib] * w.y + colors[ic] * w.z;
                }
            }
            if (float.IsPositiveInfinity(best))
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    float d = (vertices[i] - point).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        result = colors[i];
                    }
                }
            }
            distance = (float)Math.Sqrt(best);
            result.a = 1f;
            return result;
        }

        /// <summary>
        /// Returns the barycentric weights, for a, b and c, of the point on triangle abc closest to
        /// p. It tests in turn the regions of vertex a, vertex b, edge ab, vertex c, edge ac and
        /// edge bc, and finally the interior. Example: a (0,0,0), b (1,0,0), c (0,1,0) and p
        /// (0.5,-1,0) give d1 0.5, d3 -0.5 and vc -1. That lands on edge ab with weights (0.5, 0.5,
        /// 0), the point (0.5, 0, 0).
        /// </summary>
        internal static Vector3 ClosestWeights(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return new Vector3(1f, 0f, 0f);
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return new Vector3(0f, 1f, 0f);
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                float v = d1 / (d1 - d3);
                return new Vector3(1f - v, v, 0f);
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return new Vector3(0f, 0f, 1f);
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                float w = d2 / (d2 - d6);
                return new Vector3(1f - w, 0f, w);
            }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                float w = (d4 - d3) / (d4 - d3 + (d5 - d6));
                return new Vector3(0f, 1f - w, w);
            }
            float denom = va + vb + vc;
            // A near-zero denominator means the triangle has collapsed, so the result falls back
            // to vertex a.
            if (Math.Abs(denom) < 1e-20)
            {
                return new Vector3(1f, 0f, 0f);
            }
            return new Vector3(va / denom, vb / denom, vc / denom);
        }

        /// <summary>
        /// A ground value of 0.4 against a texture average of 0.8 gives 0.5 for that channel;
        /// averages below 0.01 are raised to 0.01 so the division never divides by zero.
        /// </summary>
        internal static Color Tint(Color ground, Color textureAverage)
        {
            return new Color(
                ground.r / Math.Max(0.01f, textureAverage.r),
                ground.g / Math.Max(0.01f, textureAverage.g),
                ground.b / Math.Max(0.01f, textureAverage.b), 1f);
        }
    }
}
