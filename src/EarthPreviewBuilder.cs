/*
 * Builds translucent preview meshes of the cut and fill slopes around road segments, plus cyan
 * formation-edge ribbons and yellow toe ribbons. Each segment passed to Add or AddSteps is sampled
 * along strips running outward from both formation edges and from any square ends. At each point
 * the EarthworkField gives the finished height, and AddFace sorts each triangle into the fill or
 * cut list by the sign of its height change. Finish turns the accumulated lists into three
 * GameObjects under the body, with every vertex stored relative to Origin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using N = KerbinHighways.NativeCuttings;

namespace KerbinHighways
{
    internal sealed class EarthPreviewBuilder
    {
        private readonly CelestialBody body;
        private readonly double radius;
        private readonly Func<Vector3d, double> naturalHeight;
        /// <summary>
        /// Stores terrain heights by exact direction vector, so strip sampling, bisection and limit
        /// checks that revisit a direction query terrain once; it is never cleared, so it grows
        /// with every distinct direction sampled.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Vector3d, double> naturalCache = new System.Collections.Generic.Dictionary<Vector3d, double>();
        /// <summary>
        /// One side of a sampling strip, made of a start position and an outward vector; every
        /// caller builds Outward with unit length, so Direction(d) moves d metres from Position and
        /// projects the result onto the unit sphere.
        /// </summary>
        private struct Boundary
        {
            internal Vector3d Position;
            internal Vector3d Outward;

            internal Boundary(Vector3d position, Vector3d outward)
            {
                Position = position;
                Outward = outward;
            }

            internal Vector3d Direction(double distance)
            { return (Position + Outward * distance).normalized; }
        }
        private readonly EarthworkField field;
        /// <summary>
        /// FillFaces and CutFaces count each face AddFace keeps, by class; EndFaces counts the kept
        /// faces that came from square segment ends.
        /// </summary>
        internal int FillFaces, CutFaces, EndFaces;
        /// <summary>
        /// These views expose the live lists, so their contents keep changing as more segments are
        /// added.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<double> SurfaceDeltas { get { return vertexDeltas; } }
        internal System.Collections.Generic.IReadOnlyList<UnityEngine.Vector3> SurfaceVertices { get { return vertices; } }
        internal System.Collections.Generic.IReadOnlyList<int> FillTriangles { get { return fill; } }
        internal System.Collections.Generic.IReadOnlyList<int> CutTriangles { get { return cut; } }
        internal Vector3d Origin { get { return origin; } }
        /// <summary>
        /// Body-relative point at the first segment's start, at its formation height; every stored
        /// vertex has this subtracted, and Create places each GameObject here to add it back.
        /// </summary>
        private readonly Vector3d origin;
        /// <summary>
        /// Added to every slope vertex height, lifting the preview this far (0.2 by default) above
        /// the surface it traces.
        /// </summary>
        private readonly double surfaceOffset;
        private readonly bool includeFormation;
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> edges = new List<Vector3>();
        private readonly List<Vector3> toes = new List<Vector3>();
        /// <summary>
        /// fill and cut hold indices into vertices, and vertexDeltas runs parallel to vertices,
        /// with each entry being the finished height minus the natural height.
        /// </summary>
        private readonly List<int> fill = new List<int>();
        private readonly List<int> cut = new List<int>();
        private readonly List<int> edgeTriangles = new List<int>();
        private readonly List<int> toeTriangles = new List<int>();
        private readonly System.Collections.Generic.List<double> vertexDeltas = new System.Collections.Generic.List<double>();

        /// <summary>
        /// Only this constructor sets body, which Create needs for parenting.
        /// </summary>
        internal EarthPreviewBuilder(CelestialBody body, EarthSegment first, EarthworkField field, double surfaceOffset = 0.2, bool includeFormation = false)
            : this(body.Radius, first, direction => SampleNatural(body, direction), field, surfaceOffset, includeFormation) { this.body = body; }

        internal EarthPreviewBuilder(double radius, EarthSegment first, Func<Vector3d, double> naturalHeight, EarthworkField field, double surfaceOffset = 0.2, bool includeFormation = false)
        {
            this.radius = radius;
            this.naturalHeight = naturalHeight;
            this.field = field;
            this.surfaceOffset = surfaceOffset;
            this.includeFormation = includeFormation;
            this.origin = first.A.normalized * first.HeightA;
        }

        private static double SampleNatural(CelestialBody body, Vector3d direction) { return N.Natural(body, direction); }
        /// <summary>
        /// NaN or infinite terrain heights abort the build with an exception and are never cached.
        /// </summary>
        private double Natural(Vector3d direction) { double value; if (naturalCache.TryGetValue(direction, out value)) return value; value = naturalHeight(direction); if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("Terrain returned an invalid height."); naturalCache[direction] = value; return value; }

        /// <summary>
        /// delta is positive where the field raises the ground (fill) and negative where it lowers
        /// it (cut).
        /// </summary>
        private Vector3 Point(Boundary boundary, double distance, out double delta)
        {
            Vector3d direction = boundary.Direction(distance);
            double natural = Natural(direction);
            double finalHeight = field.Height(direction * radius, natural, 0);
            delta = finalHeight - natural;
            return (Vector3)(direction * (finalHeight + surfaceOffset) - origin);
        }

        /// <summary>
        /// Appends a ribbon 0.2 wide, 0.1 either side of a→b across the direction perpendicular to
        /// both the line and up, with both windings so it shows from either side; lines shorter
        /// than about 1e-5 are skipped.
        /// </summary>
        private static void Line(List<Vector3> positions, List<int> indices, Vector3 a, Vector3 b, Vector3 up)
        {
            if ((b - a).sqrMagnitude < 1e-10f) return;
            Vector3 lateral = Vector3.Cross((b - a).normalized, up).normalized * 0.1f;
            int baseIndex = positions.Count;
            positions.Add(a - lateral); positions.Add(a + lateral); positions.Add(b - lateral); positions.Add(b + lateral);
            indices.AddRange(new[] { baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 1, baseIndex + 3, baseIndex + 2, baseIndex, baseIndex + 2, baseIndex + 1, baseIndex + 1, baseIndex + 2, baseIndex + 3 });
        }

        /// <summary>
        /// Runs AddSteps to completion in one call.
        /// </summary>
        internal void Add(EarthSegment s) { foreach (int ignored in AddSteps(s)) { } }

        /// <summary>
        /// Yields 1 after each formation cell or strip so a caller can spread the work over frames;
        /// the height-limit check comes first and throws before any geometry is stored.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<int> AddSteps(EarthSegment s)
        {
            // Width and EndWidth act as half-widths: the cosine of the bank gives the horizontal
            // half-width, and offsets use -1 to 1 of it.
            double widthA = s.Width * Math.Cos(s.BankA), widthB = s.EndWidth * Math.Cos(s.BankB);
            // Horizontal sideways unit vectors at each end, perpendicular to both the local up and
            // the segment chord.
            Vector3d lateralA = Vector3d.Cross(s.A.normalized, s.B - s.A).normalized;
            Vector3d lateralB = Vector3d.Cross(s.B.normalized, s.B - s.A).normalized;
            // Checks the left edge, centre and right edge at both ends against EarthProfile's 500
            // m cut and 100 m fill limits.
            foreach (int across in new[] { -1, 0, 1 })
            {
                double naturalA = Natural((s.A + lateralA * widthA * across).normalized);
                double naturalB = Natural((s.B + lateralB * widthB * across).normalized);
                if (!EarthProfile.WithinLimits(naturalA, s.HeightA) || !EarthProfile.WithinLimits(naturalB, s.HeightB))
                    throw new InvalidOperationException("Cutting exceeds 500 m or fill exceeds 100 m. Adjust the road height or use a bridge.");
            }
            if (includeFormation)
            {
                // Cells about 2 m wide across the full 2×Width span, for example Width 7 gives
                // ceil(7) = 7 cells over 14 m, and never fewer than 2.
                int subdivisions = Math.Max(2, (int)Math.Ceiling(2d * Math.Max(s.Width, s.EndWidth) / 2));
                for (int across = 0; across < subdivisions; across++)
                {
                    // Nominal 2 m rectangular planning/profile cells over the nominal formation width.
                    double fromF = -1 + 2.0 * across / subdivisions;
                    double toF = -1 + 2.0 * (across + 1) / subdivisions;
                    int baseIndex = vertices.Count;
                    // Corner order is A-from, B-from, A-to, B-to, so the two faces below share the
                    // diagonal B-from to A-to.
                    foreach (Vector3d outer in new[] { s.A + lateralA * (widthA * fromF), s.B + lateralB * (widthB * fromF), s.A + lateralA * (widthA * toF), s.B + lateralB * (widthB * toF) })
                    {
                        Vector3d direction = outer.normalized;
                        double natural = Natural(direction);
                        double finalHeight = field.Height(direction * radius, natural, 0);
                        vertices.Add((Vector3)(direction * (finalHeight + surfaceOffset) - origin));
                        vertexDeltas.Add(finalHeight - natural);
                    }
                    AddFace(baseIndex, baseIndex + 1, baseIndex + 2, false); AddFace(baseIndex + 1, baseIndex + 3, baseIndex + 2, false);
                    yield return 1;
                }
            }
            foreach (int across in new[] { -1, 1 })
            {
                AddStrip(new Boundary(s.A + lateralA * widthA * across, lateralA * across), new Boundary(s.B + lateralB * widthB * across, lateralB * across), false);
                yield return 1;
            }
            // Rounded ends get no end earthworks.
            if (!s.RoundStart) { foreach (int step in AddEnd(s, false)) yield return step; }
            if (!s.RoundEnd) { foreach (int step in AddEnd(s, true)) yield return step; }
        }

        /// <summary>
        /// Covers earthworks beyond a square end with strips facing straight along the segment,
        /// then two corner fans that sweep from the sideways direction to the outward one, closing
        /// the gap between the side slopes and the end slopes.
        /// </summary>
        private System.Collections.Generic.IEnumerable<int> AddEnd(EarthSegment s, bool end)
        {
            Vector3d radial = (end ? s.B : s.A);
            double width = (end ? s.EndWidth : s.Width) * Math.Cos(end ? s.BankB : s.BankA);
            Vector3d along = s.B - s.A, vertical = radial.normalized;
            // Removes the vertical part of the chord so along lies flat in the local horizontal
            // plane.
            along -= vertical * Vector3d.Dot(along, vertical); along = along.normalized;
            Vector3d lateral = Vector3d.Cross(vertical, along).normalized;
            Vector3d outward = along * (end ? 1 : -1);
            // Strips about 5 m wide across the end, for example half-width 7 gives ceil(2.8) = 3
            // strips, with at least 2.
            int across = Math.Max(2, (int)Math.Ceiling(2 * width / 5));
            for (int i = 0; i < across; i++)
            {
                AddStrip(new Boundary(radial + lateral * (-width + 2 * width * i / across), outward), new Boundary(radial + lateral * (-width + 2 * width * (i + 1) / across), outward), true);
                yield return 1;
            }
            foreach (int side in new[] { -1, 1 })
            {
                Vector3d corner = radial + lateral * width * side;
                for (int i = 0; i < 8; i++)
                {
                    // Eight steps of π/16 cover exactly a quarter turn from lateral to outward.
                    double first = i * Math.PI / 16, second = (i + 1) * Math.PI / 16;
                    AddStrip(new Boundary(corner, lateral * (side * Math.Cos(first)) + outward * Math.Sin(first)), new Boundary(corner, lateral * (side * Math.Cos(second)) + outward * Math.Sin(second)), true);
                    yield return 1;
                }
            }
        }

        /// <summary>
        /// Samples both boundaries every 2 m out to 1002 m (rows 0 to 501), the same reach as
        /// EarthProfile.MaximumInfluence; a row counts as active when either side changes height by
        /// more than 0.02.
        /// </summary>
        private void AddStrip(Boundary left, Boundary right, bool end)
        {
            int rows = 501;
            Vector3[] sampled = new Vector3[(rows + 1) * 2]; double[] deltas = new double[sampled.Length]; bool[] active = new bool[rows + 1];
            int first = rows + 1, last = -1;
            for (int a = 0; a <= rows; a++)
            {
                sampled[a * 2] = Point(left, a * 2.0, out deltas[a * 2]);
                sampled[a * 2 + 1] = Point(right, a * 2.0, out deltas[a * 2 + 1]);
                active[a] = Math.Max(Math.Abs(deltas[a * 2]), Math.Abs(deltas[a * 2 + 1])) > 0.02;
                if (active[a]) { first = Math.Min(first, a); last = a; }
            }
            // The formation-edge ribbon at distance 0 is drawn even when the strip has no
            // earthworks.
            Line(edges, edgeTriangles, sampled[0], sampled[1], left.Position.normalized);
            if (last < 0) return;
            for (int a = 1; a <= rows; a++)
            {
                // Each change between active and inactive rows marks a toe, including any inactive
                // gap inside the range.
                if (active[a] == active[a - 1]) continue;
                // Bisect the active/inactive transition.
                double low = (a - 1) * 2.0, high = a * 2.0; double dummy;
                // Eight halvings narrow the 2 m interval to 2/256 ≈ 0.008 m, and the toe ribbon
                // goes at the final midpoint.
                for (int i = 0; i < 8; i++)
                {
                    double mid = (low + high) * 0.5; double leftDelta, rightDelta;
                    Point(left, mid, out leftDelta); Point(right, mid, out rightDelta);
                    if (Math.Max(Math.Abs(leftDelta), Math.Abs(rightDelta)) > 0.02 == active[a - 1]) low = mid; else high = mid;
                }
                Line(toes, toeTriangles, Point(left, (low + high) * 0.5, out dummy), Point(right, (low + high) * 0.5, out dummy), left.Position.normalized);
            }
            // Pads the range by one row so the quads running from the last active row to the first
            // inactive one are built and the slope meets the ground; active rows 0–40 give
            // vertices for rows 0–41.
            first = Math.Max(0, first - 1); last = Math.Min(rows, last + 1);
            int firstVertex = vertices.Count;
            // Copies left/right pairs row by row, including inactive rows inside the range;
            // AddFace drops their faces when all three deltas are 0.02 or less.
            for (int i = first * 2; i <= last * 2 + 1; i++) { vertices.Add(sampled[i]); vertexDeltas.Add(deltas[i]); }
            for (int a = first; a < last; a++)
            {
                int baseIndex = firstVertex + (a - first) * 2;
                AddFace(baseIndex, baseIndex + 1, baseIndex + 2, end); AddFace(baseIndex + 1, baseIndex + 3, baseIndex + 2, end);
            }
        }

        /// <summary>
        /// Skips faces whose corners all move 0.02 or less, or whose area is near zero. The sum of
        /// the deltas picks fill (≥0) or cut, and a sum within 1e-8 of zero defers to the
        /// largest-magnitude delta, with ties going to a then b; deltas 0.5, −0.3, −0.2 sum to 0,
        /// so 0.5 makes it fill. Both windings are stored.
        /// </summary>
        private void AddFace(int a, int b, int c, bool end)
        {
            double da = vertexDeltas[a], db = vertexDeltas[b], dc = vertexDeltas[c];
            if (Math.Max(Math.Abs(da), Math.Max(Math.Abs(db), Math.Abs(dc))) <= 0.02 || Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).sqrMagnitude < 1e-12f) return;
            double residual = da + db + dc;
            if (Math.Abs(residual) < 1e-8) residual = Math.Abs(da) >= Math.Abs(db) && Math.Abs(da) >= Math.Abs(dc) ? da : Math.Abs(db) >= Math.Abs(dc) ? db : dc;
            List<int> target = residual >= 0 ? fill : cut;
            if (residual >= 0) FillFaces++; else CutFaces++;
            if (end) EndFaces++;
            target.AddRange(new[] { a, b, c, a, c, b });
        }

        /// <summary>
        /// Tries the KSP shaders first, then built-in Unity ones, and throws if neither is found.
        /// </summary>
        private Material Material(Color color, bool transparent)
        {
            Shader shader = transparent
                                ? Shader.Find("KSP/Alpha/Translucent") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse")
                                : Shader.Find("KSP/Unlit") ?? Shader.Find("Unlit/Color");
            if (shader == null) throw new InvalidOperationException("Terrain preview shader is unavailable.");
            return new Material(shader) { color = color, mainTexture = Texture2D.whiteTexture };
        }

        /// <summary>
        /// Builds one GameObject under the body at origin, with one submesh per triangle list
        /// matched to materials by index.
        /// </summary>
        private GameObject Create(string name, List<Vector3> points, List<int>[] triangles, Material[] materials)
        {
            var go = new GameObject(name); go.transform.SetParent(body.transform, false); go.transform.localPosition = (Vector3)origin;
            // Default 16-bit indices can address only 65535 vertices, so larger meshes switch to
            // 32-bit.
            var mesh = new Mesh { name = name }; if (points.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(points); mesh.subMeshCount = triangles.Length;
            for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
            var normals = new Vector3[points.Count];
            // Each triangle is stored twice with opposite windings, so each face normal is turned
            // away from the body centre (origin plus the local point) before summing, or the pair
            // would cancel; normalising the sums gives area-weighted smooth normals.
            foreach (var list in triangles) for (int i = 0; i < list.Count; i += 3)
                {
                    Vector3 n = Vector3.Cross(points[list[i + 1]] - points[list[i]], points[list[i + 2]] - points[list[i]]);
                    if (Vector3.Dot(n, (Vector3)(origin + (Vector3d)points[list[i]])) < 0) n = -n;
                    normals[list[i]] += n; normals[list[i + 1]] += n; normals[list[i + 2]] += n;
                }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            mesh.normals = normals; mesh.RecalculateBounds(); go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterials = materials; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Creates the slope, edge and toe objects; if a later Create or Material call throws,
        /// those already built are destroyed and the exception is rethrown.
        /// </summary>
        internal List<GameObject> Finish()
        {
            var created = new List<GameObject>();
            try
            {
                created.Add(Create("KHEarthworkSlopes", vertices, new[] { fill, cut }, new[] { Material(new Color(.15f, .9f, .3f, .32f), true), Material(new Color(1, .4f, .1f, .32f), true) }));
                created.Add(Create("KHFormationEdges", edges, new[] { edgeTriangles }, new[] { Material(Color.cyan, false) }));
                created.Add(Create("KHEarthworkToes", toes, new[] { toeTriangles }, new[] { Material(new Color(1, .85f, .2f, 1), false) }));
                return created;
            }
            catch { foreach (var go in created) Dispose(go); throw; }
        }

        /// <summary>
        /// Destroys the mesh and every material along with the object, and does nothing for null.
        /// </summary>
        internal static void Dispose(GameObject go)
        {
            if (go == null) return;
            var filter = go.GetComponent<MeshFilter>(); if (filter != null && filter.sharedMesh != null) UnityEngine.Object.Destroy(filter.sharedMesh);
            var renderer = go.GetComponent<Renderer>(); if (renderer != null) foreach (var material in renderer.sharedMaterials) if (material != null) UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(go);
        }
    }
}
