/*
 * Works out what height road earthworks should give the terrain at a point, given that point's
 * natural ground height, and uses a median-split box tree over the segments to skip distant ones.
 * The constructor copies the segments, caches each one's axis, length, width and height envelope,
 * and then builds the tree. Height walks the tree with an Evaluation record that collects three
 * candidates: the best fill target, the lowest cut and the lowest padded mesh floor. The lowest of
 * these wins. PreparedFill turns embankment geometry into float mesh arrays near an anchor, and
 * EarthworkJobs builds one field plus those arrays for many roads in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace KerbinHighways;

internal sealed class EarthworkField
{
    internal const double MaximumCellPadding = 4.0;   // meters, on top of 1000 m
    internal const double EffectMargin = EarthProfile.MaximumInfluence;   // meters
    internal const double RefinementMargin = 4.0;     // meters
    internal const double CellSize = 1024.0;          // meters

    internal readonly EarthSegment[] Segments;
    /// <summary>
    /// Per-segment cached values, indexed in step with Segments.
    /// </summary>
    private readonly Derived[] derived;
    /// <summary>
    /// Segment indices that Build reorders in place. Each leaf's range Start..Start+Count indexes
    /// into this array.
    /// </summary>
    private readonly int[] order;
    private readonly Node root;
    /// <summary>
    /// The default padding is 1000 + 4 + 2 = 1006 m. Sorting the ids returns segments in their
    /// original order, whatever order the tree visited them in.
    /// </summary>
    internal EarthSegment[] Query(EarthworkRegion region, double padding = 1000.0 + MaximumCellPadding + 2)
    {
        var ids = new List<int>();
        Query(root, region, padding, ids);
        ids.Sort();
        var result = new EarthSegment[ids.Count];
        for (var k = 0; k < result.Length; k++) result[k] = Segments[ids[k]];
        return result;
    }
    private void Query(Node node, EarthworkRegion region, double padding, List<int> ids)
    {
        if (node == null) return;
        var reach = node.Width + padding;
        // Skips the whole subtree when its endpoint box, grown by its widest segment plus the
        // padding, misses the region on any axis.
        if (node.Min.x-reach > region.Max.x || node.Max.x+reach < region.Min.x || node.Min.y-reach > region.Max.y ||
            node.Max.y+reach < region.Min.y || node.Min.z-reach > region.Max.z || node.Max.z+reach < region.Min.z) return;
        if (node.Count > 0)
        {
            for (var k = node.Start; k < node.Start+node.Count; k++)
            {
                var id = order[k]; var s = Segments[id];
                reach = derived[id].Width + padding;
                // Applies the same overlap test to each segment, using the box of its two
                // endpoints grown by its own width plus the padding.
                if (Math.Min(s.A.x, s.B.x)-reach <= region.Max.x && Math.Max(s.A.x, s.B.x)+reach >= region.Min.x &&
                    Math.Min(s.A.y, s.B.y)-reach <= region.Max.y && Math.Max(s.A.y, s.B.y)+reach >= region.Min.y &&
                    Math.Min(s.A.z, s.B.z)-reach <= region.Max.z && Math.Max(s.A.z, s.B.z)+reach >= region.Min.z)
                    ids.Add(id);
            }
            return;
        }
        Query(node.Left, region, padding, ids);
        Query(node.Right, region, padding, ids);
    }
    private struct Derived
    {
        internal Vector3d Axis;
        internal Vector3d Across;
        internal double LengthSquared;
        internal double Length;
        internal double MinHeight;
        internal double MaxHeight;
        internal double MaxSlope;
        internal double Width;
    }
    internal EarthworkField(IEnumerable<EarthSegment> segments)
    {
        var copies = new List<EarthSegment>();
        foreach (var seg in segments) copies.Add(EarthworkUpdate.Copy(seg));
        Segments = copies.ToArray();
        derived = new Derived[Segments.Length];
        order = new int[Segments.Length];
        for (var i = 0; i < Segments.Length; i++)
        {
            var segment = Segments[i];
            var axis = segment.B - segment.A; var length = axis.magnitude;
            // Grade along the piece. The length is floored at 0.1 m so that a zero-length piece
            // still gives a finite slope.
            var slope = Math.Abs(segment.HeightB-segment.HeightA) / Math.Max(.1, length);
            // Takes the steeper end's cross slope and scales it by sqrt(1+slope²); a 0.1 rad bank
            // on flat ground gives about 0.1. The height envelope below widens the end heights by
            // width*bank so that tree pruning covers the tilted edges.
            var bank = Math.Max(Math.Abs(Math.Tan(segment.BankA)), Math.Abs(Math.Tan(segment.BankB))) * Math.Sqrt(1 + slope * slope);
            var width = Math.Max(segment.Width, segment.EndWidth);
            // Across is square to the axis and to the midpoint's direction from the body centre,
            // so it points sideways across the piece.
            derived[i] = new Derived { Axis = axis, Length = length, LengthSquared = axis.sqrMagnitude, Across = Vector3d.Cross((segment.A+segment.B).normalized, axis).normalized, Width = width,
                MinHeight = Math.Min(segment.HeightA, segment.HeightB) - width*bank,
                MaxHeight = Math.Max(segment.HeightA, segment.HeightB) + width*bank, MaxSlope = slope + bank };
            order[i] = i;
        }
        // An empty field leaves root null, so Query finds nothing and Height returns the natural
        // height.
        if (order.Length > 0) root = Build(0, order.Length);
    }
    private static Vector3d Min(Vector3d a, Vector3d b) => new Vector3d(Math.Min(a.x,b.x), Math.Min(a.y,b.y), Math.Min(a.z,b.z));
    private static Vector3d Max(Vector3d a, Vector3d b) => new Vector3d(Math.Max(a.x,b.x), Math.Max(a.y,b.y), Math.Max(a.z,b.z));
    private static double Axis(Vector3d v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    /// <summary>
    /// Leaves hold at most 12 segments. A larger range is sorted along the longest side of its box
    /// by midpoint (A+B, not halved, which gives the same order) and split at the median, which
    /// keeps the tree balanced. Internal nodes set Count to 0, and Query and Visit use that to tell
    /// them from leaves.
    /// </summary>
    private Node Build(int start, int count)
    {
        var node = new Node { Min = new Vector3d(double.MaxValue,double.MaxValue,double.MaxValue), Max = new Vector3d(double.MinValue,double.MinValue,double.MinValue),
            MinHeight = double.PositiveInfinity, MaxHeight = double.NegativeInfinity, Start = start, Count = count };
        for (var k = start; k < start+count; k++)
        {
            var id = order[k]; var s = Segments[id]; var d = derived[id];
            node.Min = Min(node.Min,Min(s.A,s.B)); node.Max = Max(node.Max,Max(s.A,s.B));
            node.MinHeight = Math.Min(node.MinHeight,d.MinHeight); node.MaxHeight = Math.Max(node.MaxHeight,d.MaxHeight);
            node.MaxSlope = Math.Max(node.MaxSlope,d.MaxSlope); node.Width = Math.Max(node.Width,d.Width);
        }
        if (count <= 12) return node;
        var size = node.Max-node.Min; var axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        Array.Sort(order,start,count,Comparer<int>.Create((a,b) => Axis(Segments[a].A+Segments[a].B,axis).CompareTo(Axis(Segments[b].A+Segments[b].B,axis))));
        var half = count/2; node.Left = Build(start,half); node.Right = Build(start+half,count-half); node.Count = 0;
        return node;
    }
    private sealed class Node
    {
        internal Vector3d Min, Max;
        internal double MinHeight, MaxHeight, MaxSlope, Width;
        internal int Start, Count;
        internal Node Left, Right;
    }
    /// <summary>
    /// Running state for one Height query: the best fill candidate with its tie-break keys, the
    /// lowest cut-only height and the lowest padded mesh floor. Each candidate keeps the segment id
    /// and concrete flag that produced it.
    /// </summary>
    private struct Evaluation
    {
        internal Vector3d Point;
        internal double Natural, Padding;
        internal double BestEdge, BestRelative, BestFormation, Target, CutLimit, MeshFloor;
        internal bool TargetConcrete, CutConcrete, MeshConcrete;
        internal int TargetOwner, CutOwner, MeshOwner;
    }
    private void Visit(Node node, ref Evaluation e)
    {
        if (node == null) return;
        // lower allows for padding to pull levels down by up to padding times MaxSlope, matching
        // the adjustment in Evaluate. A subtree is skipped when its whole envelope lies beyond the
        // fill or cut limits.
        var lower = node.MinHeight-e.Padding*node.MaxSlope; var upper = node.MaxHeight;
        if (lower > e.Natural+EarthProfile.MaximumFill+.01 || upper < e.Natural-EarthProfile.MaximumCut-.01) return;
        var allowed = Math.Max(Math.Min(EarthProfile.MaximumCut,Math.Max(0,e.Natural-lower)),Math.Min(EarthProfile.MaximumFill,Math.Max(0,upper-e.Natural)));
        // allowed is the largest cut or fill that any segment here could demand. reach mirrors
        // Evaluate's rule that influence ends 2*|level-natural|+2 m past the padded edge, with
        // half a metre to spare.
        var reach = node.Width+2*allowed+e.Padding+2.5; if (DistanceSquared(e.Point,node) > reach*reach) return;
        if (node.Count > 0) { for (var k = node.Start; k < node.Start+node.Count; k++) Evaluate(order[k], ref e); return; }
        Visit(node.Left, ref e); Visit(node.Right, ref e);
    }
    /// <summary>
    /// Squared distance from the point to the box, which is zero when the point is inside.
    /// </summary>
    private static double DistanceSquared(Vector3d p, Node node)
    {
        var dx = Math.Max(0,Math.Max(node.Min.x-p.x,p.x-node.Max.x));
        var dy = Math.Max(0,Math.Max(node.Min.y-p.y,p.y-node.Max.y));
        var dz = Math.Max(0,Math.Max(node.Min.z-p.z,p.z-node.Max.z));
        return dx*dx+dy*dy+dz*dz;
    }
    private void Evaluate(int id, ref Evaluation e)
    {
        var s = Segments[id]; var d = derived[id];
        var reach = Math.Max(s.EndWidth, s.Width)+EarthProfile.MaximumInfluence+e.Padding;
        // A cheap per-axis rejection before any vector work, using the wider end plus the full
        // influence range and the padding.
        if (Math.Abs(e.Point.x-s.A.x) > Math.Abs(s.B.x-s.A.x)+reach || Math.Abs(e.Point.y-s.A.y) > Math.Abs(s.B.y-s.A.y)+reach ||
            Math.Abs(e.Point.z-s.A.z) > Math.Abs(s.B.z-s.A.z)+reach) return;
        var axis = d.Axis;
        // Pieces shorter than about 0.1 m are ignored.
        var lengthSquared = d.LengthSquared; if (lengthSquared < .01) return;
        // longitudinal stays unclamped so the section distance can tell when a point lies before A
        // or past B, while t is clamped to find the nearest axis point. halfEdge is the horizontal
        // half width of the banked surface: width 4 at a 0.5 rad bank gives about 3.51.
        var longitudinal = Vector3d.Dot(e.Point-s.A,axis)/lengthSquared;
        var t = Math.Max(0,Math.Min(1,longitudinal)); var bank = s.BankAt(t); var width = s.WidthAt(t);
        var halfEdge = bank == 0 ? width : width*Math.Cos(bank);
        var radial = (e.Point-(s.A+axis*t)).magnitude;
        var distance = EarthProfile.SectionDistance(longitudinal, radial, d.Length, halfEdge, s.RoundStart, s.RoundEnd);
        var lengthSlope = (s.HeightB-s.HeightA)/d.Length;
        var ownerEpsilon = Math.Max(.25,width*Math.Abs(Math.Sin(bank)*lengthSlope)+.02)/d.Length;
        // For a square end, points within ownerEpsilon past the end use the radial distance, so
        // they still count as on the piece. With length 5, width 4 and no bank, ownerEpsilon is
        // max(.25, .02)/5 = 0.05, which is about 0.25 m.
        if ((!s.RoundStart && longitudinal < 0 && longitudinal >= -ownerEpsilon) || (!s.RoundEnd && longitudinal > 1 && longitudinal <= 1+ownerEpsilon)) distance = radial;
        var edgeDistance = Math.Max(0,distance-e.Padding);
        var lengthSlopeForMesh = e.Padding > 0 || bank != 0 ? (s.HeightB-s.HeightA)/d.Length : 0.0;
        var crossSlopeForMesh = 0.0;
        var level = s.HeightA + (s.HeightB-s.HeightA)*t;
        // On a banked piece the level follows the cross slope out to the surface edge and stays
        // flat beyond it, because side is clamped to ±halfEdge.
        if (bank != 0)
        {
            crossSlopeForMesh = Math.Tan(bank)*Math.Sqrt(1+lengthSlopeForMesh*lengthSlopeForMesh);
            var side = Vector3d.Dot(e.Point-(s.A+axis*t),d.Across);
            level += Math.Max(-halfEdge,Math.Min(halfEdge,side))*crossSlopeForMesh;
        }
        // formation keeps the unpadded level for the tie-break below.
        var formation = level;
        if (!EarthProfile.WithinLimits(e.Natural,level)) return;
        if (e.Padding > 0)
        {
            // Padding lowers the level by the combined slopes times the padding distance, but
            // never below the deepest allowed cut. Slopes of 0.05 and 0.1 with 2 m of padding
            // lower it by 0.3 m.
            level = Math.Max(e.Natural-EarthProfile.MaximumCut,level-(Math.Abs(lengthSlopeForMesh)+Math.Abs(crossSlopeForMesh))*e.Padding);
        }
        // Drops the point when it lies farther past the edge than twice the height difference plus
        // 2 m.
        if (Math.Max(0,edgeDistance-halfEdge) > Math.Abs(level-e.Natural)*2+2) return;
        // With padding, records the lowest level under the padded surface that sits below natural.
        // Equal levels go to the lower id, so the result does not depend on visit order.
        if (e.Padding > 0 && distance <= halfEdge+e.Padding && level < e.Natural && (level < e.MeshFloor || level == e.MeshFloor && id < e.MeshOwner)) { e.MeshFloor = level; e.MeshConcrete = s.Concrete; e.MeshOwner = id; }
        // Cut-only pieces can only lower the ground: they feed CutLimit and never compete as a
        // fill target.
        if (s.CutOnly) { var cut = EarthProfile.Height(e.Natural,level,edgeDistance,halfEdge); if (cut < e.Natural && (cut < e.CutLimit || cut == e.CutLimit && id < e.CutOwner)) { e.CutLimit = cut; e.CutConcrete = s.Concrete; e.CutOwner = id; } return; }
        var edge = Math.Max(0,distance-halfEdge); var relative = distance/Math.Max(.01,halfEdge);
        // Ranks candidates by distance past the edge, then by distance relative to the half width,
        // then by higher formation, then by lower id. For example, two pieces that both cover the
        // point (edge 0) at relative 0.3 and 0.8 are settled in favour of the first.
        if (edge < e.BestEdge || edge == e.BestEdge && (relative < e.BestRelative || relative == e.BestRelative && (formation > e.BestFormation || formation == e.BestFormation && id < e.TargetOwner)))
        { e.BestEdge = edge; e.BestRelative = relative; e.BestFormation = formation; e.Target = EarthProfile.Height(e.Natural,level,edgeDistance,halfEdge); e.TargetConcrete = s.Concrete; e.TargetOwner = id; }
    }
    internal double Height(Vector3d point, double natural, double meshPadding = 0)
    {
        bool ignored;
        return Height(point,natural,out ignored,meshPadding);
    }
    /// <summary>
    /// Starts from the natural height, so a point that no segment reaches comes back unchanged.
    /// After the walk, the lowest of the fill target, cut limit and mesh floor wins and carries its
    /// concrete flag. The flag is cleared unless the result is at least 1 mm below natural.
    /// </summary>
    internal double Height(Vector3d point, double natural, out bool concrete, double meshPadding = 0)
    {
        var e = new Evaluation { Point=point, Natural=natural, Padding=meshPadding,
            BestEdge=double.MaxValue, BestRelative=double.MaxValue, BestFormation=double.MinValue, Target=natural, CutLimit=double.MaxValue, MeshFloor=double.MaxValue,
            TargetOwner=int.MaxValue, CutOwner=int.MaxValue, MeshOwner=int.MaxValue };
        Visit(root, ref e);
        concrete = e.TargetConcrete;
        if (e.CutLimit < e.Target) { e.Target = e.CutLimit; concrete = e.CutConcrete; }
        if (e.MeshFloor < e.Target) { e.Target = e.MeshFloor; concrete = e.MeshConcrete; }
        if (e.Target >= natural-.001) concrete = false;
        return e.Target;
    }
}

/// <summary>
/// Mesh-ready arrays for one embankment section, placed relative to an anchor.
/// </summary>
internal sealed class PreparedFill
{
    internal EmbankmentGeometry Geometry;
    internal Vector3[] Vertices, Normals;
    internal Vector4[] Tangents;
    internal Vector2[] UV;
    internal Bounds Bounds;
    /// <summary>
    /// Computes axis-aligned bounds over every vertex. An empty mesh gets default bounds.
    /// </summary>
    internal void SetBounds()
    {
        if (Vertices.Length == 0) { Bounds = default; return; }
        var min = Vertices[0]; var max = min;
        foreach (var v in Vertices)
        {
            min = new Vector3(Math.Min(min.x,v.x),Math.Min(min.y,v.y),Math.Min(min.z,v.z));
            max = new Vector3(Math.Max(max.x,v.x),Math.Max(max.y,v.y),Math.Max(max.z,v.z));
        }
        Bounds = new Bounds(); Bounds.SetMinMax(min,max);
    }
    /// <summary>
    /// Reads vertices in threes as triangles. Each triangle gets a flat normal from its edge cross
    /// product, a tangent along its first edge, and planar UVs at 0.03 per metre on x and z.
    /// Cancellation is checked when i is a multiple of 256, and since i steps by 3 that happens
    /// every 768 vertices.
    /// </summary>
    internal static PreparedFill Build(EmbankmentGeometry geometry, Vector3d anchor, CancellationToken cancel)
    {
        var prepared = new PreparedFill { Geometry = geometry, Vertices = new Vector3[geometry.Vertices.Count],
            Normals = new Vector3[geometry.Vertices.Count], Tangents = new Vector4[geometry.Vertices.Count],
            UV = new Vector2[geometry.Vertices.Count] };
        var origin = geometry.Origin-anchor;
        for (var i = 0; i < prepared.Vertices.Length; i += 3)
        {
            if ((i & 255) == 0) cancel.ThrowIfCancellationRequested();
            for (var k = 0; k < 3; k++)
            {
                var local = EmbankmentGeometry.LocalVertex(origin,geometry.Vertices[i+k]);
                prepared.Vertices[i+k] = local;
                prepared.UV[i+k] = new Vector2(local.x*.03f, local.z*.03f);
            }
            var a = (Vector3d)prepared.Vertices[i]; var b = (Vector3d)prepared.Vertices[i+1]; var c = (Vector3d)prepared.Vertices[i+2];
            var normal = (Vector3)Vector3d.Cross(b-a,c-a).normalized;
            var tangent = (b-a).normalized;
            for (var k = 0; k < 3; k++)
            { prepared.Normals[i+k] = normal; prepared.Tangents[i+k] = new Vector4((float)tangent.x,(float)tangent.y,(float)tangent.z,1); }
        }
        prepared.SetBounds();
        return prepared;
    }
    /// <summary>
    /// Only the part of the origin offset lost to float rounding depends on the anchor, so when
    /// that residual matches for both anchors the existing arrays are returned. Otherwise vertices
    /// and UVs are rebuilt from the new residual, while normals and tangents are shared because
    /// every vertex moves by the same offset.
    /// </summary>
    internal PreparedFill Rebase(Vector3d oldAnchor, Vector3d anchor, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var originFromOldAnchor = Geometry.Origin-oldAnchor;
        var originFromAnchor = Geometry.Origin-anchor;
        var anchorRoundingOffset = originFromAnchor-(Vector3d)(Vector3)originFromAnchor;
        var currentRoundingOffset = originFromOldAnchor-(Vector3d)(Vector3)originFromOldAnchor;
        if (anchorRoundingOffset == currentRoundingOffset) return this;
        var copy = new PreparedFill { Geometry = Geometry, Normals = Normals, Tangents = Tangents,
            Vertices = new Vector3[Vertices.Length], UV = new Vector2[UV.Length] };
        for (var i=0;i<copy.Vertices.Length;i++)
        {
            if ((i & 4095) == 0) cancel.ThrowIfCancellationRequested();
            var local = (Vector3)(anchorRoundingOffset+Geometry.Vertices[i]); copy.Vertices[i] = local;
            copy.UV[i] = new Vector2(local.x*.03f,local.z*.03f);
        }
        copy.SetBounds(); return copy;
    }
}

internal sealed class EarthworkJobs
{
    internal EarthworkField Field;
    internal PreparedFill[][] Roads;
    internal long Milliseconds;
    /// <summary>
    /// Flattens all roads into one segment list for the field.
    /// </summary>
    internal static EarthworkJobs Build(EarthSegment[][] roads, Vector3d anchor, CancellationToken cancel)
    {
        return Build(roads, roads.SelectMany(r => r), anchor, cancel);
    }
    /// <summary>
    /// The field is built, or the prepared one reused, before the parallel loop, and each iteration
    /// writes only its own slot of Roads. Without a cache, a road's sections are placed around its
    /// first segment's start direction at that segment's HeightA, so each road needs at least one
    /// segment. Milliseconds covers both the field and all roads.
    /// </summary>
    internal static EarthworkJobs Build(EarthSegment[][] roads, IEnumerable<EarthSegment> all, Vector3d anchor, CancellationToken cancel, FillGeometryCache cache = null, bool force = false, EarthworkField preparedField = null)
    {
        var timer = Stopwatch.StartNew();
        var result = new EarthworkJobs { Field = preparedField ?? new EarthworkField(all), Roads = new PreparedFill[roads.Length][] };
        Parallel.For(0, roads.Length, new ParallelOptions { MaxDegreeOfParallelism = TerrainWorkBudget.Workers, CancellationToken = cancel }, i =>
        {
            if (cache != null) { result.Roads[i] = cache.Build(roads[i], anchor, cancel, force); return; }
            var origin = roads[i][0].A.normalized * roads[i][0].HeightA;
            var fills = new List<PreparedFill>();
            foreach (var section in EmbankmentGeometry.Build(roads[i], origin)) { cancel.ThrowIfCancellationRequested(); fills.Add(PreparedFill.Build(section, anchor, cancel)); }
            result.Roads[i] = fills.ToArray();
        });
        result.Milliseconds = timer.ElapsedMilliseconds;
        return result;
    }
}
