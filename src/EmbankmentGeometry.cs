/*
 * Builds solid embankment meshes beneath road segments. Build drops cut-only segments and those
 * shorter than 0.1. It groups consecutive segments that join into runs and places a four-point
 * cross-section ring at every joint and open end. Each span between rings becomes four quads: top,
 * bottom and two slopes. Runs are cut into chunks of at most 50 spans, and each chunk is emitted
 * as its own geometry, with float vertices relative to its Origin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace KerbinHighways
{
    internal sealed class EmbankmentGeometry
    {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<int> Triangles = new List<int>();
        /// <summary>
        /// The index into Vertices where each span's top quad begins.
        /// </summary>
        internal readonly List<int> TopFaces = new List<int>();
        internal Vector3d Origin;
        internal int SectionCount;
        internal bool Concrete;
        internal const int ChunkVertexLimit = 12000;
        internal const int SectionsPerChunk = 50;
        internal const double BuriedDepth = 250;
        const double StitchTolerance = .02;
        internal static Vector3 LocalVertex(Vector3d origin, Vector3 relative)
        {
            // Adds the float rounding error of origin to relative and returns the sum as a float
            // vector.
            return (Vector3)(origin - (Vector3d)(Vector3)origin + (Vector3d)relative);
        }
        static bool Connected(EarthSegment a, EarthSegment b)
        {
            // A join needs matching Concrete, rounded ends on both sides, and endpoints, heights,
            // widths and banks within small tolerances.
            return a.Concrete == b.Concrete && a.RoundEnd && b.RoundStart &&
                (a.B - b.A).sqrMagnitude <= .02 * .02 && Math.Abs(a.HeightB - b.HeightA) <= .05 &&
                Math.Abs(a.EndWidth - b.Width) <= StitchTolerance && Math.Abs(a.BankB - b.BankA) < .0001;
        }
        sealed class Ring { internal Vector3d Centre; internal Vector3d[] Points; }
        static Ring Section(EarthSegment before, EarthSegment after)
        {
            // Segment endpoints are lifted to their heights along the radial direction; at a joint
            // both sides are averaged.
            Vector3d centre = before == null ? after.A.normalized * after.HeightA : before.B.normalized * before.HeightB;
            double width = before == null ? after.Width : before.EndWidth;
            if (before != null && after != null) { centre = (centre + after.A.normalized * after.HeightA) * .5; width = (width + after.Width) * .5; }
            Vector3d up = centre.normalized;
            Vector3d normalA = before == null ? Vector3d.zero : Vector3d.Cross(up, before.B - before.A).normalized;
            Vector3d normalB = after == null ? Vector3d.zero : Vector3d.Cross(up, after.B - after.A).normalized;
            // corner is the sideways direction, mitred at joints; a non-zero bank rotates it about
            // the road direction by bank radians.
            Vector3d corner = before == null ? normalB : after == null ? normalA : Miter(normalA, normalB);
            double bank = before == null ? after.BankA : after == null ? before.BankB : (before.BankB + after.BankA) * .5;
            var edge = after ?? before;
            Vector3d tangent = Vector3d.Cross((edge.B.normalized * edge.HeightB - edge.A.normalized * edge.HeightA).normalized, corner);
            Vector3d crown = tangent.normalized;
            Vector3d top = bank == 0 ? corner : corner * Math.Cos(bank) + crown * Math.Sin(bank);
            Vector3d bottom = centre - up * BuriedDepth;
            // Open ends push the bottom 437.5 out along the road, so the end face slopes outward.
            if (before == null) bottom -= (after.B - after.A).normalized * BuriedDepth * 1.75;
            if (after == null) bottom += (before.B - before.A).normalized * BuriedDepth * 1.75;
            // Points 0 and 1 are the top edges at plus and minus width; points 2 and 3 are the
            // bottom edges, widened by 437.5 and buried 250 below the centre.
            return new Ring { Centre = centre, Points = new[] { centre - top * width, centre + top * width,
                bottom + corner * (width + BuriedDepth * 1.75), bottom - corner * (width + BuriedDepth * 1.75) } };
        }
        internal static IEnumerable<EmbankmentGeometry> Build(EarthSegment[] input, Vector3d origin)
        {
            var source = new List<EarthSegment>();
            foreach (var segment in input)
                if (!segment.CutOnly && (segment.B - segment.A).sqrMagnitude >= .01)
                    source.Add(segment);
            bool firstChunk = true;
            for (int first = 0; first < source.Count; ) {
                int last = first;
                while (last + 1 < source.Count && Connected(source[last], source[last + 1])) last++;
                int count = last - first + 1;
                // A run whose last segment joins its first is a loop: ring 0 sits at that joint
                // and is reused as the final ring.
                bool closed = Connected(source[last], source[first]);
                var rings = new Ring[count + 1];
                rings[0] = Section(closed ? source[last] : null, source[first]);
                for (int i = 1; i < count; i++) rings[i] = Section(source[first + i - 1], source[first + i]);
                rings[count] = closed ? rings[0] : Section(source[last], null);
                for (int start = 0; start < count; start += SectionsPerChunk)
                {
                    int end = Math.Min(count, start + SectionsPerChunk);
                    // Only the first chunk of the whole call uses the caller's origin; later
                    // chunks use their first ring centre, which keeps float offsets small.
                    var geometry = new EmbankmentGeometry { Origin = firstChunk ? origin : rings[start].Centre, SectionCount = end - start, Concrete = source[first].Concrete };
                    firstChunk = false;
                    // Caps close each chunk end, except for a loop held whole in one chunk, which
                    // has no open end.
                    bool wholeClosure = closed && start == 0 && end == count;
                    if (!wholeClosure) geometry.Quad(rings[start], 0, rings[start], 1, rings[start], 2, rings[start], 3);
                    for (int i = start; i < end; i++)
                    {
                        var current = rings[i];
                        var next = rings[i + 1];
                        geometry.TopFaces.Add(geometry.Vertices.Count);
                        geometry.Quad(current, 0, next, 0, next, 1, current, 1);
                        geometry.Quad(current, 3, current, 2, next, 2, next, 3);
                        geometry.Quad(current, 0, current, 3, next, 3, next, 0);
                        geometry.Quad(current, 1, next, 1, next, 2, current, 2);
                    }
                    if (!wholeClosure) geometry.Quad(rings[end], 0, rings[end], 3, rings[end], 2, rings[end], 1);
                    yield return geometry;
                }
                first = last + 1;
            }
        }
        void Quad(Ring a, int ai, Ring b, int bi, Ring c, int ci, Ring d, int di)
        {
            int first = Vertices.Count;
            // Six unshared vertices form the triangles a-b-c and a-c-d, so each span adds 24
            // vertices.
            foreach (var point in new[] { a.Points[ai], b.Points[bi], c.Points[ci], a.Points[ai], c.Points[ci], d.Points[di] })
                Vertices.Add((Vector3)(point - Origin));
            for (int i = 0; i < 6; i++) Triangles.Add(first + i);
        }
        static Vector3d Miter(Vector3d a, Vector3d b)
        {
            Vector3d sum = (a + b).normalized;
            double projection = Vector3d.Dot(sum, a);
            // projection is the cosine of half the turn; for turns under 120 degrees the sum is
            // stretched by 1/cos, so 90 degrees gives 1.414, and sharper turns fall back to a.
            return projection > .5 ? sum / projection : a;
        }
    }
}
