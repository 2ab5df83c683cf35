/*
 * Lowers the vertex and triangle counts of generated road meshes by name. Deck meshes pass through
 * unchanged. The main cable and hangers are checked against a ring-of-quads tube layout, and
 * everything else against a four-sided swept box with end caps. Each matcher first proves the
 * exact index layout and returns null on any mismatch, so Reduce falls back to the source mesh.
 * Stations picks which cross-section rings to keep, and Select builds the new Data from a list of
 * source vertex indices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    // Reduces generated meshes by dropping rings that lie close to the straight
    // path between their neighbours. Deck meshes are kept exactly; the main
    // cable is one closed tube and the hangers are separate two-ring tubes.
    internal static class MeshDetail
    {
        /// <summary>
        /// Parallel per-vertex arrays indexed together; Triangles holds indices into them.
        /// </summary>
        internal sealed class Data
        {
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector2[] UV;
            internal Vector4[] Tangents;
            internal Color[] Colours;
            internal int[] Triangles;
        }

        internal static Data Reduce(string name, Data source)
        {
            // A null from any reducer means the layout did not match or nothing could be saved, so
            // the source is returned unchanged.
            if (ExactDeck(name)) return source;
            if (name == "MainSuspensionCable") return Tube(source, 8, false) ?? source;
            if (name == "SuspensionHangers") return Tube(source, 6, true) ?? source;
            return Swept(source) ?? source;
        }

        internal static bool ExactDeck(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOf("Deck", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Two points count as the same when they are closer than 0.001 units.
        /// </summary>
        static bool Same(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-6f; }

        /// <summary>
        /// Expected layout: a 4-vertex start cap, then 16 vertices per segment (four side quads of
        /// 4 unshared corners), then a 4-vertex end cap. For example, 3 segments give 56 vertices
        /// and 14 quads, hence 84 indices.
        /// </summary>
        static Data Swept(Data s)
        {
            int count = s.Vertices.Length;
            if (count < 40 || (count - 8) % 16 != 0 || s.Triangles.Length != count / 4 * 6) return null;
            int segments = (count - 8) / 16;
            int[] pattern = new int[6];
            // The first quad's local winding becomes the pattern every quad must repeat, offset by
            // 4 per quad.
            for (int i = 0; i < 6; i++) pattern[i] = s.Triangles[i];
            if (!QuadPattern(pattern)) return null;
            for (int face = 0; face < count / 4; face++)
                for (int i = 0; i < 6; i++) if (s.Triangles[face * 6 + i] != face * 4 + pattern[i]) return null;

            Vector3[][] rings = new Vector3[segments + 1][];
            for (int ring = 0; ring < segments; ring++)
            {
                Vector3[] left = new Vector3[4], right = new Vector3[4];
                for (int v = 0; v < 4; v++)
                {
                    // Corners 0 and 3 of each side quad are the ring points at the segment's start
                    // and end. Corners 1 and 2 must match the next side's points, which is checked
                    // below.
                    left[v] = s.Vertices[4 + ring * 16 + v * 4];
                    right[v] = s.Vertices[4 + ring * 16 + v * 4 + 3];
                }
                for (int v = 0; v < 4; v++)
                {
                    if (!Same(s.Vertices[4 + ring * 16 + v * 4 + 1], left[(v + 1) % 4]) ||
                        !Same(s.Vertices[4 + ring * 16 + v * 4 + 2], right[(v + 1) % 4])) return null;
                }
                // Neighbouring segments must meet: this segment's start ring has to equal the
                // previous one's end ring.
                if (ring > 0) for (int v = 0; v < 4; v++) if (!Same(rings[ring][v], left[v])) return null;
                rings[ring] = left; rings[ring + 1] = right;
            }
            // The start cap lists its ring corners in the reverse order.
            int[] bottom = { 0, 3, 2, 1 };
            for (int v = 0; v < 4; v++) if (!Same(s.Vertices[v], rings[0][bottom[v]]) || !Same(s.Vertices[count - 4 + v], rings[segments][v])) return null;
            List<int> keep = Stations(rings, 0.08f);
            // Nothing could be dropped, so the source mesh is kept.
            if (keep.Count >= rings.Length) return null;
            List<int> vertices = new List<int>(), triangles = new List<int>();
            AddQuad(vertices, triangles, pattern, 0, 1, 2, 3);
            for (int k = 1; k < keep.Count; k++)
                for (int side = 0; side < 4; side++)
                {
                    // Spans every skipped segment with one quad: the start corners come from
                    // segment keep[k−1] and the end corners from segment keep[k]−1. With keep {0,
                    // 3}, a starts at 4 and b at 36.
                    int a = 4 + keep[k - 1] * 16 + side * 4, b = 4 + (keep[k] - 1) * 16 + side * 4;
                    AddQuad(vertices, triangles, pattern, a, a + 1, b + 2, b + 3);
                }
            AddQuad(vertices, triangles, pattern, count - 4, count - 3, count - 2, count - 1);
            return Select(s, vertices, triangles);
        }

        /// <summary>
        /// The six indices must use exactly the corners 0–3, and no triangle may repeat a corner.
        /// </summary>
        static bool QuadPattern(int[] p)
        {
            var used = new HashSet<int>(p);
            if (used.Count != 4) return false;
            foreach (int v in used) if (v < 0 || v > 3) return false;
            return p[0] != p[1] && p[1] != p[2] && p[0] != p[2] && p[3] != p[4] && p[4] != p[5] && p[3] != p[5];
        }

        /// <summary>
        /// Appends four source vertex indices as new, unshared vertices and adds the pattern's
        /// triangles offset to them.
        /// </summary>
        static void AddQuad(List<int> vertices, List<int> triangles, int[] pattern, int a, int b, int c, int d)
        {
            int at = vertices.Count;
            vertices.AddRange(new[] { a, b, c, d });
            foreach (int p in pattern) triangles.Add(at + p);
        }

        static Data Tube(Data s, int sides, bool separate)
        {
            if (s.Vertices.Length % sides != 0) return null;
            // Hangers are separate two-ring tubes: 120 vertices with 6 sides give 10 tubes. The
            // cable is one tube of all its rings.
            int tubes = separate ? s.Vertices.Length / (sides * 2) : 1;
            int rings = separate ? 2 : s.Vertices.Length / sides;
            if (rings < 2 || tubes < 1 || s.Triangles.Length != tubes * (rings - 1) * sides * 6) return null;
            // Corner offsets of one quad, two in this ring and two in the next. mapped records
            // which corner each of the first triangle indices uses.
            int[] pattern = { 0, 1, sides, sides + 1 };
            int[] mapped = new int[6];
            for (int i = 0; i < 6; i++) { mapped[i] = Array.IndexOf(pattern, s.Triangles[i]); if (mapped[i] < 0) return null; }
            for (int tube = 0; tube < tubes; tube++)
                for (int ring = 0; ring < rings - 1; ring++)
                    for (int side = 0; side < sides; side++)
                    {
                        int row = (tube * rings + ring) * sides;
                        int[] expected = { row + side, row + (side + 1) % sides, row + sides + side, row + sides + (side + 1) % sides };
                        // Every quad must follow the same winding, with the last side wrapping to
                        // side 0.
                        for (int i = 0; i < 6; i++) if (s.Triangles[((tube * (rings - 1) + ring) * sides + side) * 6 + i] != expected[mapped[i]]) return null;
                    }

            // Hangers keep every second side (6 become 3), and their two rings are always kept by
            // Stations. The cable keeps all 8 sides and only loses rings.
            int step = separate ? 2 : 1, reducedSides = sides / step;
            List<int> vertices = new List<int>(), triangles = new List<int>();
            for (int tube = 0; tube < tubes; tube++)
            {
                Vector3[][] path = new Vector3[rings][];
                for (int ring = 0; ring < rings; ring++)
                {
                    path[ring] = new Vector3[sides];
                    Array.Copy(s.Vertices, (tube * rings + ring) * sides, path[ring], 0, sides);
                }
                List<int> keep = Stations(path, 0.08f);
                int start = vertices.Count;
                // Unlike Swept, vertices are shared within each reduced tube: one row of
                // reducedSides per kept ring.
                foreach (int ring in keep) for (int side = 0; side < sides; side += step) vertices.Add((tube * rings + ring) * sides + side);
                for (int k = 0; k < keep.Count - 1; k++)
                    for (int side = 0; side < reducedSides; side++)
                    {
                        int row = start + k * reducedSides;
                        int[] quad = { row + side, row + (side + 1) % reducedSides, row + reducedSides + side, row + reducedSides + (side + 1) % reducedSides };
                        foreach (int p in mapped) triangles.Add(quad[p]);
                    }
            }
            // Returns null unless the result really has fewer triangles.
            return triangles.Count < s.Triangles.Length ? Select(s, vertices, triangles) : null;
        }

        /// <summary>
        /// Keeps both end rings. Then, for each span, the interior ring whose corner lies farthest
        /// from the straight line between the span's matching end corners is kept if it exceeds the
        /// tolerance, and both halves are searched again. Evenly spaced straight rings reduce to
        /// just the two ends.
        /// </summary>
        static List<int> Stations(Vector3[][] rings, float tolerance)
        {
            bool[] keep = new bool[rings.Length]; keep[0] = keep[keep.Length - 1] = true;
            var stack = new Stack<Tuple<int, int>>();
            stack.Push(Tuple.Create(0, rings.Length - 1));
            while (stack.Count > 0)
            {
                var span = stack.Pop(); int worst = -1; float worstSquared = tolerance * tolerance;
                for (int ring = span.Item1 + 1; ring < span.Item2; ring++)
                    for (int v = 0; v < rings[ring].Length; v++)
                    {
                        Vector3 a = rings[span.Item1][v], delta = rings[span.Item2][v] - a;
                        // t is clamped, so distance is measured to the segment rather than the
                        // infinite line. A zero-length span measures from its start point.
                        float t = delta.sqrMagnitude == 0 ? 0 : Math.Max(0, Math.Min(1, Vector3.Dot(rings[ring][v] - a, delta) / delta.sqrMagnitude));
                        float deviation = (rings[ring][v] - (a + delta * t)).sqrMagnitude;
                        if (deviation > worstSquared) { worstSquared = deviation; worst = ring; }
                    }
                if (worst >= 0)
                {
                    keep[worst] = true;
                    stack.Push(Tuple.Create(span.Item1, worst));
                    stack.Push(Tuple.Create(worst, span.Item2));
                }
            }
            var selected = new List<int>();
            for (int i = 0; i < keep.Length; i++) if (keep[i]) selected.Add(i);
            return selected;
        }

        static Data Select(Data source, List<int> selected, List<int> triangles)
        {
            return new Data
            {
                Vertices = Select(source.Vertices, selected), Normals = Select(source.Normals, selected),
                UV = Select(source.UV, selected), Colours = Select(source.Colours, selected),
                Tangents = Select(source.Tangents, selected), Triangles = triangles.ToArray()
            };
        }

        static T[] Select<T>(T[] values, List<int> selected)
        {
            // Missing attributes, such as a mesh without colours, stay empty rather than being
            // indexed.
            if (values == null || values.Length == 0) return new T[0];
            T[] result = new T[selected.Count];
            for (int i = 0; i < result.Length; i++) result[i] = values[selected[i]];
            return result;
        }
    }
}
