using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    /// <summary>
    /// A cut across a road surface from its left edge to its right edge, as seen looking out of the
    /// connector it was taken at. Along holds the direction the surface runs out of the piece at
    /// each point, so a join can leave the section tangent to the road.
    /// </summary>
    internal sealed class RoadSection
    {
        internal readonly Vector3d[] Points;
        internal readonly Vector3d[] Along;

        internal RoadSection(Vector3d[] points, Vector3d[] along) { Points = points; Along = along; }

        /// <summary>
        /// A mirrored section is read from the facing end: its left and right swap and it runs the
        /// other way, so it lines up with a section of the road it faces.
        /// </summary>
        internal RoadSection Mapped(CollisionFrame.Mapping map, bool mirrored)
        {
            int n = Points.Length;
            Vector3d[] points = new Vector3d[n], along = new Vector3d[n];
            for (int i = 0; i < n; i++) {
                int source = mirrored ? n - 1 - i : i;
                points[i] = map.Point(Points[source]);
                along[i] = map.Vector(Along[source]) * (mirrored ? -1.0 : 1.0);
            }
            return new RoadSection(points, along);
        }
    }

    /// <summary>
    /// Collects collision triangles relative to an origin, so meshes far from their road's pivot
    /// keep float precision. Triangles are wound so that their normals face up the road.
    /// </summary>
    internal sealed class CollisionSurface
    {
        /// <summary>Depth in metres that an open mesh edge is extruded downwards.</summary>
        private const float SkirtDepth = 1f;
        private readonly Vector3d origin;
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<int> Triangles = new List<int>();

        internal CollisionSurface(Vector3d origin) { this.origin = origin; }

        /// <summary>
        /// One plane cut through the road meshes. Coordinates are lateral S along Right (left is
        /// negative) and height H along the plane's Up; the profile is the upper envelope of the cut
        /// from its leftmost to its rightmost point.
        /// </summary>
        private sealed class Slice
        {
            internal Vector3d Centre, Right, Up;
            internal readonly List<double> S = new List<double>(), H = new List<double>();
            internal Vector3d Point(int i) { return Centre + Right * S[i] + Up * H[i]; }
            /// <summary>The profile point at lateral s, clamped to the profile's ends.</summary>
            internal Vector3d At(double s)
            {
                if (s <= S[0]) return Point(0);
                for (int i = 1; i < S.Count; i++)
                    if (s <= S[i]) return Centre + Right * s + Up * (H[i - 1] + (H[i] - H[i - 1]) * (s - S[i - 1]) / Math.Max(1e-9, S[i] - S[i - 1]));
                return Point(S.Count - 1);
            }
        }

        /// <summary>
        /// Intersects the triangles with the plane across the connector at inset behind it. Only
        /// faces turned up along the connector's up count: within 60 degrees of it for a level
        /// surface, at all otherwise. Kind 0 takes every cut within reach of the connector's width;
        /// -1 and 1 take only the cuts left or right of its centre line. Fails below 5 cm of width.
        /// </summary>
        private static bool Cut(List<Tuple<Vector3[], int[]>> parts, Connector connector, double inset, int kind, bool level, out Slice slice)
        {
            slice = null;
            Vector3d forward = ((Vector3d)connector.Direction).normalized, up = ((Vector3d)connector.Up).normalized;
            Vector3d right = Vector3d.Cross(up, forward).normalized;
            if (right.sqrMagnitude < 0.5) return false;
            // Mesh ends lie exactly on the connector plane, so an inset of zero samples a millimetre
            // inside, where the end faces still cross it.
            Slice result = new Slice { Centre = (Vector3d)connector.Position - forward * Math.Max(inset, 0.001), Right = right, Up = Vector3d.Cross(forward, right) };
            double reach = connector.HalfWidth + 4, facing = level ? 0.5 : 0.0;
            var cuts = new List<double[]>();
            foreach (Tuple<Vector3[], int[]> part in parts)
                for (int i = 0; i + 2 < part.Item2.Length; i += 3) {
                    Vector3d[] p = { part.Item1[part.Item2[i]], part.Item1[part.Item2[i + 1]], part.Item1[part.Item2[i + 2]] };
                    Vector3d normal = Vector3d.Cross(p[1] - p[0], p[2] - p[0]);
                    if (normal.sqrMagnitude < 1e-18 || Vector3d.Dot(normal.normalized, up) <= facing) continue;
                    double[] d = p.Select(v => Vector3d.Dot(v - result.Centre, forward)).ToArray();
                    var hits = new List<Vector3d>();
                    // Each edge that changes side adds a point, so a triangle across the plane gives
                    // exactly two.
                    for (int a = 0; a < 3; a++) {
                        int b = (a + 1) % 3;
                        if ((d[a] <= 0) != (d[b] <= 0)) hits.Add(p[a] + (p[b] - p[a]) * (d[a] / (d[a] - d[b])));
                    }
                    if (hits.Count != 2) continue;
                    double s0 = Vector3d.Dot(hits[0] - result.Centre, right), s1 = Vector3d.Dot(hits[1] - result.Centre, right);
                    double h0 = Vector3d.Dot(hits[0] - result.Centre, result.Up), h1 = Vector3d.Dot(hits[1] - result.Centre, result.Up);
                    if (Math.Max(s0, s1) < -reach || Math.Min(s0, s1) > reach || kind != 0 && Math.Sign(s0 + s1) != Math.Sign(kind)) continue;
                    cuts.Add(s0 <= s1 ? new[] { s0, h0, s1, h1 } : new[] { s1, h1, s0, h0 });
                }
            // The upper envelope is read at every cut end, so a deck's underside or a lower layer
            // never lowers the profile.
            foreach (double s in cuts.SelectMany(c => new[] { c[0], c[2] }).OrderBy(s => s)) {
                if (result.S.Count > 0 && s - result.S[result.S.Count - 1] < 1e-4) continue;
                double height = double.NegativeInfinity;
                foreach (double[] c in cuts)
                    if (s >= c[0] - 1e-4 && s <= c[2] + 1e-4)
                        height = Math.Max(height, c[2] - c[0] < 1e-9 ? Math.Max(c[1], c[3]) : c[1] + (c[3] - c[1]) * Math.Max(0, Math.Min(1, (s - c[0]) / (c[2] - c[0]))));
                result.S.Add(s); result.H.Add(height);
            }
            if (result.S.Count < 2 || result.S[result.S.Count - 1] - result.S[0] < 0.05) return false;
            slice = result;
            return true;
        }

        /// <summary>
        /// The left and right edge of the drivable section at inset from the connector, in the
        /// parts' space.
        /// </summary>
        internal static bool Section(IEnumerable<Tuple<Vector3[], int[]>> parts, Connector connector, float inset, out Vector3 left, out Vector3 right, int kind, bool level)
        {
            left = right = Vector3.zero;
            Slice slice;
            if (!Cut(parts.ToList(), connector, inset, kind, level, out slice)) return false;
            left = (Vector3)slice.Point(0); right = (Vector3)slice.Point(slice.S.Count - 1);
            return true;
        }

        /// <summary>
        /// The whole profile at inset in double precision, with the direction the surface runs
        /// out of the piece at each point, taken from a second cut 5 cm further in (or nearer the
        /// connector when the piece ends there). Without either cut the connector's direction is
        /// used.
        /// </summary>
        internal static bool PreciseSection(IEnumerable<Tuple<Vector3[], int[]>> parts, Connector connector, double inset, out RoadSection section, int kind, bool level)
        {
            const double step = 0.05;
            section = null;
            List<Tuple<Vector3[], int[]>> list = parts.ToList();
            Slice here, other;
            if (!Cut(list, connector, inset, kind, level, out here)) return false;
            double sign = 1;
            if (!Cut(list, connector, inset + step, kind, level, out other)) {
                sign = -1;
                if (inset < step || !Cut(list, connector, inset - step, kind, level, out other)) other = null;
            }
            Vector3d[] points = new Vector3d[here.S.Count], along = new Vector3d[here.S.Count];
            for (int i = 0; i < points.Length; i++) {
                points[i] = here.Point(i);
                along[i] = other == null ? ((Vector3d)connector.Direction).normalized : ((points[i] - other.At(here.S[i])) * sign).normalized;
            }
            section = new RoadSection(points, along);
            return true;
        }

        /// <summary>
        /// Keeps the part of a convex polygon at least distance behind point along direction,
        /// keeping its winding.
        /// </summary>
        internal static List<Vector3> Clip(List<Vector3> polygon, Vector3 point, Vector3 direction, float distance)
        {
            var result = new List<Vector3>();
            for (int i = 0; i < polygon.Count; i++) {
                Vector3d a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                double da = Vector3d.Dot(a - (Vector3d)point, direction) + distance, db = Vector3d.Dot(b - (Vector3d)point, direction) + distance;
                if (da <= 0) result.Add((Vector3)a);
                if (da < 0 && db > 0 || da > 0 && db < 0) result.Add((Vector3)(a + (b - a) * (da / (da - db))));
            }
            return result;
        }

        /// <summary>Adds a convex polygon as a fan; fewer than three points add nothing.</summary>
        internal void Polygon(List<Vector3> polygon)
        {
            if (polygon.Count < 3) return;
            int first = Vertices.Count;
            foreach (Vector3 point in polygon) Vertices.Add((Vector3)((Vector3d)point - origin));
            for (int k = 1; k + 1 < polygon.Count; k++) Triangles.AddRange(new[] { first, first + k, first + k + 1 });
        }

        /// <summary>
        /// Cubic Hermite point from a leaving along startDirection to b arriving along endDirection,
        /// both scaled by the chord, so the curve meets each end tangent without overshooting.
        /// </summary>
        private static Vector3d Hermite(Vector3d a, Vector3d startDirection, Vector3d b, Vector3d endDirection, double t)
        {
            double chord = (b - a).magnitude, t2 = t * t, t3 = t2 * t;
            return a * (2 * t3 - 3 * t2 + 1) + startDirection.normalized * (chord * (t3 - 2 * t2 + t)) + b * (3 * t2 - 2 * t3) + endDirection.normalized * (chord * (t3 - t2));
        }

        /// <summary>
        /// Triangulates rows of vertices added from first: each row runs left to right and the rows
        /// follow the road forward, so every triangle faces up.
        /// </summary>
        private void Grid(int first, int rows, int columns)
        {
            for (int i = 0; i + 1 < rows; i++)
                for (int j = 0; j + 1 < columns; j++) {
                    int a = first + i * columns + j, b = a + columns;
                    Triangles.AddRange(new[] { a, b, a + 1, b, b + 1, a + 1 });
                }
        }

        /// <summary>
        /// A ramp from the road edge a..b at the open end down to the ground points, leaving along
        /// the road's direction and landing along the ground's slope. Steps divide it along the
        /// road, lanes across it.
        /// </summary>
        internal void Transition(Vector3d a, Vector3d b, Vector3d groundA, Vector3d groundB, Vector3 direction, Vector3 along, int steps, int lanes)
        {
            int first = Vertices.Count;
            for (int i = 0; i <= steps; i++) {
                double t = (double)i / steps;
                Vector3d left = Hermite(a, direction, groundA, along, t), right = Hermite(b, direction, groundB, along, t);
                for (int j = 0; j <= lanes; j++) Vertices.Add((Vector3)(left + (right - left) * ((double)j / lanes) - origin));
            }
            Grid(first, steps + 1, lanes + 1);
        }

        /// <summary>Fractions of the way across a section, by length along its profile.</summary>
        private static List<double> Fractions(RoadSection section)
        {
            var lengths = new List<double> { 0 };
            for (int i = 1; i < section.Points.Length; i++) lengths.Add(lengths[i - 1] + (section.Points[i] - section.Points[i - 1]).magnitude);
            double total = Math.Max(1e-9, lengths[lengths.Count - 1]);
            return lengths.Select(l => l / total).ToList();
        }

        private static void At(RoadSection section, List<double> fractions, double fraction, out Vector3d point, out Vector3d along)
        {
            int i = 1;
            while (i < fractions.Count - 1 && fractions[i] < fraction) i++;
            double t = Math.Max(0, Math.Min(1, (fraction - fractions[i - 1]) / Math.Max(1e-9, fractions[i] - fractions[i - 1])));
            point = section.Points[i - 1] + (section.Points[i] - section.Points[i - 1]) * t;
            along = (section.Along[i - 1].normalized + (section.Along[i].normalized - section.Along[i - 1].normalized) * t).normalized;
        }

        /// <summary>
        /// Bridges our section to the facing one with a surface tangent to both roads. Both are read
        /// at the union of their fractions across, so a crown or camber on either side is kept, and
        /// the bridge is divided about every half metre along.
        /// </summary>
        internal void SmoothJoin(RoadSection ours, RoadSection theirs)
        {
            List<double> oursAcross = Fractions(ours), theirsAcross = Fractions(theirs), across = new List<double>();
            foreach (double fraction in oursAcross.Concat(theirsAcross).OrderBy(f => f))
                if (across.Count == 0 || fraction - across[across.Count - 1] > 1e-4) across.Add(fraction);
            double length = Math.Max((theirs.Points[0] - ours.Points[0]).magnitude, (theirs.Points[theirs.Points.Length - 1] - ours.Points[ours.Points.Length - 1]).magnitude);
            int steps = Math.Max(4, Math.Min(48, (int)Math.Ceiling(length / 0.5))), first = Vertices.Count;
            for (int i = 0; i <= steps; i++)
                foreach (double fraction in across) {
                    Vector3d a, ta, b, tb;
                    At(ours, oursAcross, fraction, out a, out ta);
                    At(theirs, theirsAcross, fraction, out b, out tb);
                    Vertices.Add((Vector3)(Hermite(a, ta, b, tb, (double)i / steps) - origin));
                }
            Grid(first, steps + 1, across.Count);
        }

        /// <summary>
        /// Walls hanging down from every edge that only one triangle uses, facing outwards.
        /// Vertices are welded by position to the millimetre first, since imported meshes split
        /// them at UV and normal seams.
        /// </summary>
        internal static CollisionSurface EdgeSkirt(Vector3[] points, int[] triangles)
        {
            CollisionSurface skirt = new CollisionSurface(Vector3d.zero);
            Func<int, Tuple<long, long, long>> weld = i => Tuple.Create((long)Math.Round(points[i].x * 1000.0), (long)Math.Round(points[i].y * 1000.0), (long)Math.Round(points[i].z * 1000.0));
            var uses = new Dictionary<Tuple<Tuple<long, long, long>, Tuple<long, long, long>>, int>();
            var edges = new List<Tuple<int, int, Tuple<Tuple<long, long, long>, Tuple<long, long, long>>>>();
            for (int i = 0; i + 2 < triangles.Length; i += 3)
                for (int k = 0; k < 3; k++) {
                    int a = triangles[i + k], b = triangles[i + (k + 1) % 3];
                    Tuple<long, long, long> ka = weld(a), kb = weld(b);
                    if (ka.Equals(kb)) continue;
                    // Each edge is counted under one key whichever way round it is used.
                    var key = Comparer<Tuple<long, long, long>>.Default.Compare(ka, kb) < 0 ? Tuple.Create(ka, kb) : Tuple.Create(kb, ka);
                    uses[key] = uses.TryGetValue(key, out int count) ? count + 1 : 1;
                    edges.Add(Tuple.Create(a, b, key));
                }
            foreach (var edge in edges.Where(e => uses[e.Item3] == 1)) {
                int first = skirt.Vertices.Count;
                Vector3 a = points[edge.Item1], b = points[edge.Item2], down = Vector3.down * SkirtDepth;
                skirt.Vertices.AddRange(new[] { a, b, a + down, b + down });
                skirt.Triangles.AddRange(new[] { first, first + 2, first + 1, first + 1, first + 2, first + 3 });
            }
            return skirt;
        }

        /// <summary>
        /// True when the surface has triangles and none of them is folded over or turned away from
        /// up; triangles of no area are ignored.
        /// </summary>
        internal bool FacesUp(Vector3d up)
        {
            bool any = false;
            for (int i = 0; i + 2 < Triangles.Count; i += 3) {
                Vector3d a = Vertices[Triangles[i]], b = Vertices[Triangles[i + 1]], c = Vertices[Triangles[i + 2]];
                Vector3d normal = Vector3d.Cross(b - a, c - a);
                if (normal.sqrMagnitude < 1e-18) continue;
                if (Vector3d.Dot(normal, up) <= 0) return false;
                any = true;
            }
            return any;
        }
    }
}
