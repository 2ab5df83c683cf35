/*
 * Refines one terrain quad's mesh around nearby roads and lowers it to the earthwork surface.
 * Vertices are mapped from the quad's local frame into planet-centred doubles, and roads near
 * their bounds are fetched from the EarthworkField. Triangles near a road are then subdivided
 * recursively, down to an edge length set by the road's grade and banking. A shared midpoint table
 * lets Conform split untouched neighbours so that edges meet without cracks. Each vertex is
 * lowered to the field's height and mapped back to the local frame, with normals and tangents
 * rebuilt where terrain moved. Each instance runs once; Build and Initial each create a fresh one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class CuttingRefinement
    {
        /// <summary>
        /// Origin plus X, Y and Z map local vertices into the planet frame, and Radius is the
        /// reference surface radius. UV is indexed 0 to 3, so it needs four channels. An empty
        /// Normals, Tangents, Colours or UV channel gets a default; a non-empty one must match
        /// Vertices in length.
        /// </summary>
        internal sealed class Input { internal Vector3[] Vertices; internal Vector3[] Normals; internal Vector4[] Tangents; internal Color[] Colours; internal Vector2[][] UV; internal int[] Triangles; internal Vector3d Origin, X, Y, Z; internal double Radius; }
        /// <summary>
        /// Lowered counts vertices that dropped more than 1 mm. With no concrete road nearby,
        /// NaturalTriangles is the same array as Triangles and ConcreteTriangles is empty.
        /// </summary>
        internal sealed class Output { internal Vector3[] Vertices, Normals; internal Vector4[] Tangents; internal Color[] Colours; internal Vector2[][] UV; internal int[] Triangles; internal int[] NaturalTriangles, ConcreteTriangles; internal int Lowered; }
        /// <summary>
        /// Lengths are in metres. EdgeLength pads the road reach test and caps the per-vertex edge
        /// lengths passed to the field. The other two values bound the refined edge length.
        /// </summary>
        internal const double EdgeLength = 4, FlatEarthworkEdgeLength = 8, PavementEdgeLength = 0.5;
        internal static Output Build(Input input, EarthworkField field, System.Threading.CancellationToken cancel = default(System.Threading.CancellationToken), Action<string> progress = null) { return new CuttingRefinement(input, field, cancel, PavementEdgeLength, progress).Run(); }
        internal sealed class Prepared { internal Output Mesh; internal bool Final; }
        /// <summary>
        /// Runs with the coarse 8 m limit. Final is false when some triangle stopped coarser than
        /// its roads allow, which means a later Build is needed for detail.
        /// </summary>
        internal static Prepared Initial(Input input, EarthworkField field, System.Threading.CancellationToken cancel = default(System.Threading.CancellationToken), Action<string> progress = null)
        {
            var builder = new CuttingRefinement(input, field, cancel, FlatEarthworkEdgeLength, progress);
            var result = builder.Run();
            return new Prepared { Mesh = result, Final = result == null || !builder.needsDetail };
        }

        private readonly List<Vertex> vertices = new List<Vertex>();
        private readonly List<Triangle> leaves = new List<Triangle>();
        private readonly List<int> indices = new List<int>();
        /// <summary>
        /// Keyed by Edge, so both directions of an edge share one midpoint. It is shared across all
        /// root triangles, so neighbours reuse the same vertex, and Conform relies on it.
        /// </summary>
        private readonly Dictionary<ulong, int> midpoints = new Dictionary<ulong, int>(TerrainEdgeComparer.Instance);
        private readonly List<EarthSegment> nearby = new List<EarthSegment>();
        /// <summary>
        /// Holds one precomputed Candidate per nearby road. RootCandidates only keeps field results
        /// found here.
        /// </summary>
        private readonly Dictionary<EarthSegment, Candidate> candidateIndex = new Dictionary<EarthSegment, Candidate>();
        private bool needsDetail;
        /// <summary>
        /// Point is the actual position, Direction its unit vector, Surface that direction at the
        /// reference radius, and Height the distance from the planet centre.
        /// </summary>
        private struct Vertex { internal Vector3d Point, Direction; internal Vector3d Surface; internal double Height; internal Vector3 Normal; internal Vector4 Tangent; internal Color Colour; internal Vector2 U0, U1, U2, U3; }
        private struct Triangle { internal int A, B, C; internal Triangle(int a, int b, int c) { A = a; B = b; C = c; } }
        private sealed class Candidate
        {
            /// <summary>
            /// Minimum is the lower end height minus width times the larger bank sine, the lowest
            /// the banked road can reach. Grade is rise over run; for ends at 100 and 104 on a 200
            /// m segment it is 0.02. Cross is the steeper bank tangent scaled by sqrt(1 + grade²).
            /// </summary>
            internal EarthSegment Road; internal Vector3d Axis; internal double LengthSquared, Width, Minimum, Grade, Cross;
            internal Candidate(EarthSegment road)
            {
                Road = road; Axis = road.B - road.A; LengthSquared = Axis.sqrMagnitude; Width = Math.Max(road.Width, road.EndWidth);
                Minimum = Math.Min(road.HeightA, road.HeightB) - Width * Math.Max(Math.Abs(Math.Sin(road.BankA)), Math.Abs(Math.Sin(road.BankB)));
                Grade = Math.Abs(road.HeightB - road.HeightA) / Math.Max(0.01, Axis.magnitude);
                Cross = Math.Max(Math.Abs(Math.Tan(road.BankA)), Math.Abs(Math.Tan(road.BankB))) * Math.Sqrt(1 + Grade * Grade);
            }
        }
        private readonly Input input;
        private readonly EarthworkField field;
        private readonly System.Threading.CancellationToken cancel;
        private int visited;
        private readonly double minimumEdge;
        private readonly Action<string> progress;
        private CuttingRefinement(Input input, EarthworkField field, System.Threading.CancellationToken cancel, double minimumEdge = PavementEdgeLength, Action<string> progress = null) { this.input = input; this.field = field; this.cancel = cancel; this.minimumEdge = minimumEdge; this.progress = progress; }
        /// <summary>
        /// Puts the smaller index in the high 32 bits and the larger in the low bits, so Edge(5,3)
        /// and Edge(3,5) both give (3&lt;&lt;32)|5.
        /// </summary>
        private static ulong Edge(int a, int b) { return ((ulong)(uint)Math.Min(a, b) << 32) | (uint)Math.Max(a, b); }
        private static Vector3d Min(Vector3d a, Vector3d b) { return new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        private static Vector3d Max(Vector3d a, Vector3d b) { return new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        /// <summary>
        /// A missing UV channel yields zero coordinates.
        /// </summary>
        private static Vector2 UV(Vector2[] source, int i) { return source.Length == 0 ? default(Vector2) : source[i]; }
        /// <summary>
        /// Queries the field with a cube around the centroid of the surface projections. Its
        /// half-size is the farthest corner distance, widened by both margins.
        /// </summary>
        private Candidate[] RootCandidates(int a, int b, int c)
        {
            Vector3d A = vertices[a].Surface, B = vertices[b].Surface, C = vertices[c].Surface;
            Vector3d centre = (A + B + C) / 3;
            double radius = Math.Max((A - centre).magnitude, Math.Max((B - centre).magnitude, (C - centre).magnitude));
            Vector3d box = Vector3d.one * radius;
            var result = new List<Candidate>();
            foreach (var road in field.Query(new EarthworkRegion { Min = centre - box, Max = centre + box }, EarthworkField.EffectMargin + EarthworkField.RefinementMargin))
            {
                Candidate candidate;
                if (candidateIndex.TryGetValue(road, out candidate)) result.Add(candidate);
            }
            return result.ToArray();
        }
        /// <summary>
        /// Keeps only candidates whose road could affect this triangle. Depth is the highest vertex
        /// height above the road's lowest point, and roads with no depth are skipped. Reach grows
        /// with the cut depth, capped at MaximumCut, plus fixed padding, and is tested against the
        /// closest point on the segment. Returns a shared empty array when nothing survives.
        /// </summary>
        private Candidate[] Candidates(int a, int b, int c, Candidate[] candidates)
        {
            Vector3d A = vertices[a].Surface, B = vertices[b].Surface, C = vertices[c].Surface;
            Vector3d centre = (A + B + C) / 3;
            double radius = Math.Max((A - centre).magnitude, Math.Max((B - centre).magnitude, (C - centre).magnitude));
            double height = Math.Max(vertices[a].Height, Math.Max(vertices[b].Height, vertices[c].Height));
            List<Candidate> result = null;
            foreach (var candidate in candidates)
            {
                EarthSegment road = candidate.Road;
                double depth = height - candidate.Minimum;
                if (depth <= 0) continue;
                Vector3d axis = candidate.Axis;
                // Clamping t to 0..1 gives the nearest point on the segment rather than the
                // infinite line. The 0.01 floor keeps a zero-length segment from dividing by zero.
                double t = Math.Max(0.0, Math.Min(1.0, Vector3d.Dot(centre - road.A, axis) / Math.Max(0.01, candidate.LengthSquared)));
                double reach = candidate.Width + 2 * Math.Min(EarthProfile.MaximumCut, depth) + 2 * EdgeLength + 2;
                if ((centre - road.A - axis * t).sqrMagnitude > (reach + radius) * (reach + radius)) continue;
                if (result == null) result = new List<Candidate>();
                result.Add(candidate);
            }
            return result == null ? Array.Empty<Candidate>() : result.ToArray();
        }
        /// <summary>
        /// Creates each edge's midpoint once and caches it. The position is the chord midpoint, so
        /// Height is taken from it rather than the reference radius, while normal, tangent, colour
        /// and UVs are averaged. It throws once 2,000,000 vertices exist.
        /// </summary>
        private int Mid(int a, int b)
        {
            ulong key = Edge(a, b);
            int result;
            if (midpoints.TryGetValue(key, out result)) return result;
            Vertex A = vertices[a], B = vertices[b];
            int index = vertices.Count;
            if (index >= 2000000) throw new InvalidOperationException("Local cutting exceeded the terrain mesh vertex budget.");
            Vector3d p = (A.Point + B.Point) * 0.5;
            Vector3d d = p.normalized;
            vertices.Add(new Vertex { Point = p, Direction = d, Surface = d * input.Radius, Height = p.magnitude,
                Normal = (A.Normal + B.Normal) * 0.5f, Tangent = (A.Tangent + B.Tangent) * 0.5f,
                Colour = (A.Colour + B.Colour) * 0.5f, U0 = (A.U0 + B.U0) * 0.5f, U1 = (A.U1 + B.U1) * 0.5f, U2 = (A.U2 + B.U2) * 0.5f, U3 = (A.U3 + B.U3) * 0.5f });
            midpoints.Add(key, index); return index;
        }
        /// <summary>
        /// Each child only re-tests the candidates that survived its parent's filter, so the road
        /// list shrinks with depth. It stops at 0.5 m edges or depth 22.
        /// </summary>
        private void Split(int a, int b, int c, int depth, Candidate[] candidates)
        {
            // Checking cancellation every 256 visits keeps the token check out of the hot path.
            if (++visited % 256 == 0) cancel.ThrowIfCancellationRequested();
            double longest = Math.Max((vertices[a].Point - vertices[b].Point).sqrMagnitude, Math.Max((vertices[b].Point - vertices[c].Point).sqrMagnitude, (vertices[c].Point - vertices[a].Point).sqrMagnitude));
            if (longest <= 0.25 /* 0.5 m */ || depth >= 22) { leaves.Add(new Triangle(a, b, c)); return; }
            candidates = Candidates(a, b, c, candidates);
            if (candidates.Length == 0) { leaves.Add(new Triangle(a, b, c)); return; }
            Vector3d p = ((vertices[a].Direction + vertices[b].Direction + vertices[c].Direction).normalized) * input.Radius;
            double margin = Math.Sqrt(longest);
            double localMinimum = FlatEarthworkEdgeLength;
            foreach (var candidate in candidates)
            {
                EarthSegment road = candidate.Road;
                Vector3d axis = candidate.Axis;
                double t = Math.Max(0d, Math.Min(1d, Vector3d.Dot(p - road.A, axis) / Math.Max(0.01, candidate.LengthSquared)));
                // This is the near-road test. The guard widens with the triangle's own edge
                // length, so large triangles still register roads under them.
                double guard = candidate.Width + 1 + margin;
                if ((p - road.A - axis * t).sqrMagnitude < guard * guard)
                {
                    double grade = candidate.Grade;
                    double cross = candidate.Cross;
                    // Steeper roads need finer edges, within 0.5 to 8 m. For example, grade 0.02
                    // and cross 0.03 give 0.1 / 0.05 = 2 m, while a flat, unbanked road clamps to
                    // 8 m.
                    double allowed = Math.Max(PavementEdgeLength, Math.Min(FlatEarthworkEdgeLength, 0.1 / Math.Max(0.000001, grade + cross)));
                    localMinimum = Math.Min(localMinimum, allowed);
                }
            }
            // In Build the minimum edge is 0.5, which never exceeds localMinimum, so needsDetail
            // stays false. In Initial an 8 m floor can stop a triangle that roads wanted finer,
            // and that sets needsDetail.
            if (longest <= Math.Max(minimumEdge, localMinimum) * Math.Max(minimumEdge, localMinimum)) { if (longest > localMinimum * localMinimum) needsDetail = true; leaves.Add(new Triangle(a, b, c)); return; }
            // The four children are the three corners plus the centre triangle, all keeping the
            // parent's winding.
            int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
            Split(a, ab, ca, depth + 1, candidates); Split(ab, b, bc, depth + 1, candidates); Split(ca, bc, c, depth + 1, candidates); Split(ab, bc, ca, depth + 1, candidates);
        }
        /// <summary>
        /// Splits a leaf along any edge that a neighbour subdivided, recursing until no edge has a
        /// midpoint. Each half keeps the original winding.
        /// </summary>
        private void Conform(int a, int b, int c) // existing midpoints prevent adjacent root triangles from cracking
        {
            if (++visited % 256 == 0) cancel.ThrowIfCancellationRequested();
            int m;
            if (midpoints.TryGetValue(Edge(a, b), out m)) { Conform(a, m, c); Conform(m, b, c); return; }
            if (midpoints.TryGetValue(Edge(b, c), out m)) { Conform(b, m, a); Conform(m, c, a); return; }
            if (midpoints.TryGetValue(Edge(c, a), out m)) { Conform(c, m, b); Conform(m, a, b); return; }
            indices.Add(a); indices.Add(b); indices.Add(c);
        }
        private Output Run()
        {
            cancel.ThrowIfCancellationRequested();
            if (progress != null) progress("copying vertices");
            // Exact float-to-double copy; identical float source vertices still map to identical doubles.
            Vector3d low = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue), high = -low;
            for (int i = 0; i < input.Vertices.Length; i++)
            {
                var source = input.Vertices[i];
                // Local to planet: Origin + X·x + Y·y + Z·z. Low and high collect the bounds of
                // the surface projections for the road query.
                Vector3d p = input.Origin + input.X * source.x + input.Y * source.y + input.Z * source.z;
                Vector3d d = p.normalized, surface = d * input.Radius;
                low = Min(low, surface); high = Max(high, surface);
                // A missing normal defaults to the radial direction expressed in the local frame.
                vertices.Add(new Vertex { Point = p, Direction = d, Surface = surface, Height = p.magnitude, Normal = input.Normals.Length == 0 ? (Vector3)new Vector3d(Vector3d.Dot(d, input.X), Vector3d.Dot(d, input.Y), Vector3d.Dot(d, input.Z)).normalized : input.Normals[i], Tangent = input.Tangents.Length == 0 ? new Vector4(1, 0, 0, 1) : input.Tangents[i], Colour = input.Colours.Length == 0 ? Color.white : input.Colours[i], U0 = UV(input.UV[0], i), U1 = UV(input.UV[1], i), U2 = UV(input.UV[2], i), U3 = UV(input.UV[3], i) });
            }
            if (progress != null) progress("finding roads");
            // The field query is followed by an exact per-axis overlap test. It expands each
            // road's endpoints by its wider width plus both margins.
            foreach (var road in field.Query(new EarthworkRegion { Min = low, Max = high }, EarthworkField.EffectMargin + EarthworkField.RefinementMargin))
                if (Math.Min(road.A.x, road.B.x) - (Math.Max(road.Width, road.EndWidth) + EarthworkField.EffectMargin + EarthworkField.RefinementMargin) <= high.x
                    && Math.Max(road.A.x, road.B.x) + (Math.Max(road.Width, road.EndWidth) + EarthworkField.EffectMargin + EarthworkField.RefinementMargin) >= low.x
                    && Math.Min(road.A.y, road.B.y) - (Math.Max(road.Width, road.EndWidth) + EarthworkField.EffectMargin + EarthworkField.RefinementMargin) <= high.y
                    && Math.Max(road.A.y, road.B.y) + (Math.Max(road.Width, road.EndWidth) + EarthworkField.EffectMargin + EarthworkField.RefinementMargin) >= low.y
                    && Math.Min(road.A.z, road.B.z) - (Math.Max(road.Width, road.EndWidth) + EarthworkField.EffectMargin + EarthworkField.RefinementMargin) <= high.z
                    && Math.Max(road.A.z, road.B.z) + (Math.Max(road.Width, road.EndWidth) + EarthworkField.EffectMargin + EarthworkField.RefinementMargin) >= low.z) nearby.Add(road);
            // No road nearby means nothing to cut, so the result is null.
            if (nearby.Count == 0) return null;
            foreach (var road in nearby) candidateIndex.Add(road, new Candidate(road));
            if (progress != null) progress("subdividing (" + nearby.Count + " road sections)");
            for (int i = 0; i < input.Triangles.Length; i += 3) { cancel.ThrowIfCancellationRequested(); int a = input.Triangles[i], b = input.Triangles[i + 1], c = input.Triangles[i + 2]; Split(a, b, c, 0, RootCandidates(a, b, c)); }
            if (progress != null) progress("joining triangle edges (" + vertices.Count + " vertices)");
            // Runs only after every root is split, because a midpoint created by a later root can
            // still split an earlier leaf.
            foreach (var t in leaves) Conform(t.A, t.B, t.C);
            int n = vertices.Count;
            var output = new Output { Vertices = new Vector3[n], Normals = new Vector3[n], Tangents = new Vector4[n], Colours = new Color[n], UV = new[] { new Vector2[n], new Vector2[n], new Vector2[n], new Vector2[n] }, Triangles = indices.ToArray() };
            var moved = new bool[n];
            var overlapped = new bool[n];
            var sourceLength = new double[n];
            if (progress != null) progress("measuring triangle clearance (" + (indices.Count / 3) + " triangles)");
            // Each vertex records the longest edge of any triangle using it, capped at EdgeLength.
            // This is passed to field.Height as the sampling scale.
            for (int i = 0; i < indices.Count; i += 3)
            { int a = indices[i], b = indices[i + 1], c = indices[i + 2]; double longest = Math.Max((vertices[a].Point - vertices[b].Point).magnitude, Math.Max((vertices[b].Point - vertices[c].Point).magnitude, (vertices[c].Point - vertices[a].Point).magnitude)); longest = Math.Min(CuttingRefinement.EdgeLength, longest); sourceLength[a] = Math.Max(sourceLength[a], longest); sourceLength[b] = Math.Max(sourceLength[b], longest); sourceLength[c] = Math.Max(sourceLength[c], longest); }
            // Cross products give the reciprocal basis. Dividing by the determinant maps the
            // world offset back into the possibly non-orthogonal frame.
            Vector3d ex = Vector3d.Cross(input.Y, input.Z), ey = Vector3d.Cross(input.Z, input.X), ez = Vector3d.Cross(input.X, input.Y);
            // For an orthonormal frame the determinant is 1, and the mapping below reduces to
            // plain dot products.
            double determinant = Vector3d.Dot(input.X, ex);
            if (progress != null) progress("lowering terrain (" + n + " vertices)");
            for (int i = 0; i < n; i++)
            {
                if ((i & 255) == 0) cancel.ThrowIfCancellationRequested();
                var v = vertices[i];
                double height = v.Height;
                Vector3d up = v.Point / height;
                // The field can only lower terrain, never raise it. It also fills overlapped for
                // this vertex.
                double surface = Math.Min(height, field.Height(up * input.Radius, height, out overlapped[i], sourceLength[i]));
                moved[i] = height - surface > 0.001;
                if (moved[i]) output.Lowered++;
                Vector3d d = up * surface - input.Origin;
                output.Vertices[i] = new Vector3((float)(Vector3d.Dot(d, ex) / determinant), (float)(Vector3d.Dot(d, ey) / determinant), (float)(Vector3d.Dot(d, ez) / determinant));
                output.Normals[i] = v.Normal; output.Tangents[i] = v.Tangent; output.Colours[i] = v.Colour;
                output.UV[0][i] = v.U0; output.UV[1][i] = v.U1; output.UV[2][i] = v.U2; output.UV[3][i] = v.U3;
            }
            // A mesh with no lowered vertex is discarded as null.
            if (output.Lowered == 0) return null;
            if (progress != null) progress("building normals (" + (indices.Count / 3) + " triangles)");
            var accumulated = new Vector3d[n];
            var changed = new bool[n];
            bool concrete = false;
            foreach (var road in nearby) if (road.Concrete) { concrete = true; break; }
            var natural = concrete ? new List<int>() : null;
            var solid = concrete ? new List<int>() : null;
            for (int i = 0; i < indices.Count; i += 3)
            {
                if ((i & 1023) == 0) cancel.ThrowIfCancellationRequested();
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                // The unnormalised cross product weights each face by its area in the accumulated
                // vertex normal.
                Vector3d face = Vector3d.Cross((Vector3d)output.Vertices[b] - output.Vertices[a], (Vector3d)output.Vertices[c] - output.Vertices[a]);
                accumulated[a] += face; accumulated[b] += face; accumulated[c] += face;
                // Only vertices sharing a triangle with a moved vertex get rebuilt normals; the
                // rest keep their source normals.
                if (moved[a] || moved[b] || moved[c]) changed[a] = changed[b] = changed[c] = true;
                bool reachable = false;
                if (overlapped[a] || overlapped[b] || overlapped[c])
                {
                    // Conservative reachability for the independent solid classification; its
                    // normal remains one continuous mesh surface.
                    Vector3d center = (vertices[a].Point + vertices[b].Point + vertices[c].Point) / 3;
                    // The triangle's centroid is re-sampled at the largest source length of its
                    // corners. Reachable then decides whether the triangle goes to the concrete
                    // list.
                    field.Height(center.normalized * input.Radius, center.magnitude, out reachable, Math.Max(sourceLength[a], Math.Max(sourceLength[b], sourceLength[c])));
                }
                if (concrete)
                {
                    var destination = reachable ? solid : natural;
                    destination.Add(a); destination.Add(b); destination.Add(c);
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (changed[i]) output.Normals[i] = (Vector3)accumulated[i].normalized;
                Vector3d normal = output.Normals[i];
                // The tangent follows the local surface as well, not the undeformed source frame.
                Vector3d tangent = new Vector3d(output.Tangents[i].x, output.Tangents[i].y, output.Tangents[i].z);
                // Removes the normal component from the tangent and renormalises it, keeping w as
                // the handedness sign.
                tangent = (tangent - normal * Vector3d.Dot(normal, tangent)).normalized;
                output.Tangents[i] = new Vector4((float)tangent.x, (float)tangent.y, (float)tangent.z, output.Tangents[i].w);
            }
            output.NaturalTriangles = concrete ? natural.ToArray() : output.Triangles;
            output.ConcreteTriangles = concrete ? solid.ToArray() : Array.Empty<int>();
            return output;
        }
    }
}
