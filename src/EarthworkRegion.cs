/*
 * Computes axis-aligned boxes around road segments and meshes, and works out which roads an edit
 * changes. Plan compares the previous and next road sets key by key. It reuses arrays whose
 * segments are equal field by field and copies the rest. For each changed or removed road it
 * records boxes around both the new and the old geometry, and Touches tests a box against those
 * records.
 */
using System;
using System.Linq;
using KerbalKonstructs.Core;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal struct EarthworkRegion
    {
        internal Vector3d Min;
        internal Vector3d Max;
        /// <summary>
        /// Closed intervals on all three axes, so boxes that only share a face count as
        /// intersecting: x ranges [0,1] and [1,2] overlap.
        /// </summary>
        internal bool Intersects(EarthworkRegion other)
        {
            return Min.x <= other.Max.x && Max.x >= other.Min.x &&
                   Min.y <= other.Max.y && Max.y >= other.Min.y &&
                   Min.z <= other.Max.z && Max.z >= other.Min.z;
        }
        internal static EarthworkRegion Points(IEnumerable<Vector3d> points, double margin = 0)
        {
            // The seeds are inverted so the first point sets both corners; with no points the box
            // stays inverted and meets no ordinary box.
            var min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (var point in points)
            {
                min = new Vector3d(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
                max = new Vector3d(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
            }
            var margins = new Vector3d(margin, margin, margin);
            return new EarthworkRegion { Min = min - margins, Max = max + margins };
        }
        internal static EarthworkRegion Road(EarthSegment[] road)
        {
            // Needs a non-empty array, since Max throws on an empty one; the margin is the widest
            // Width or EndWidth plus EarthProfile.MaximumInfluence plus 4.
            return Points(road.SelectMany(s => new[] { s.A, s.B }), road.Max(s => Math.Max(s.Width, s.EndWidth)) + EarthProfile.MaximumInfluence + 4);
        }
        internal static EarthworkRegion Mesh(CuttingRefinement.Input input)
        {
            // Maps each local vertex through the Origin, X, Y, Z frame, then scales it onto the
            // sphere of input.Radius before boxing it with margin 4.
            return Points(input.Vertices.Select(v => (input.Origin + input.X * v.x + input.Y * v.y + input.Z * v.z).normalized * input.Radius), 4);
        }
    }
    internal sealed class EarthworkUpdate
    {
        internal readonly Dictionary<string, EarthSegment[]> Sources = new Dictionary<string, EarthSegment[]>();
        internal readonly List<string> Changed = new List<string>();
        internal readonly List<string> Removed = new List<string>();
        internal readonly List<EarthworkRegion> Regions = new List<EarthworkRegion>();
        internal int Reused;
        internal bool Force;
        internal bool Empty { get { return Changed.Count == 0 && Removed.Count == 0; } }
        internal bool Touches(EarthworkRegion region) { return Regions.Any(region.Intersects); }
        /// <summary>
        /// Exact equality on every compared field with no tolerance, so any float drift marks a
        /// road as changed.
        /// </summary>
        internal static bool Same(EarthSegment a, EarthSegment b)
        {
            return a.A.x == b.A.x && a.A.y == b.A.y && a.A.z == b.A.z && a.B.x == b.B.x && a.B.y == b.B.y && a.B.z == b.B.z &&
                   a.HeightA == b.HeightA && a.HeightB == b.HeightB && a.Width == b.Width && a.EndWidth == b.EndWidth &&
                   a.RoundStart == b.RoundStart && a.RoundEnd == b.RoundEnd && a.CutOnly == b.CutOnly && a.BankA == b.BankA && a.BankB == b.BankB && a.Concrete == b.Concrete;
        }
        internal static bool Same(EarthSegment[] a, EarthSegment[] b) { return a.Length == b.Length && !a.Where((segment, i) => !Same(segment, b[i])).Any(); }
        internal static EarthSegment Copy(EarthSegment s)
        {
            return new EarthSegment { A = s.A, B = s.B, HeightA = s.HeightA, HeightB = s.HeightB, Width = s.Width, WidthB = s.EndWidth, RoundStart = s.RoundStart, RoundEnd = s.RoundEnd, CutOnly = s.CutOnly, BankA = s.BankA, BankB = s.BankB, Concrete = s.Concrete };
        }
        internal static EarthworkUpdate Plan(IDictionary<string, EarthSegment[]> previous, IDictionary<string, EarthSegment[]> next, bool force = false)
        {
            var update = new EarthworkUpdate { Force = force };
            // Ordinal key order makes Changed and Regions come out in the same order for the same
            // input.
            foreach (var road in next.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // An empty road is skipped, so a key that had segments before ends up in Removed
                // below.
                if (road.Value.Length == 0) continue;
                EarthSegment[] old;
                if (!force && previous.TryGetValue(road.Key, out old) && Same(old, road.Value))
                {
                    update.Sources.Add(road.Key, old);
                    update.Reused++;
                    continue;
                }
                // Changed roads get fresh segment objects rather than the caller's ones.
                var current = road.Value.Select(Copy).ToArray();
                update.Sources.Add(road.Key, current);
                update.Changed.Add(road.Key);
                update.Regions.Add(EarthworkRegion.Road(current));
                // The old footprint is boxed too, so the ground the road moved away from is also
                // redone.
                if (previous.TryGetValue(road.Key, out old))
                    update.Regions.Add(EarthworkRegion.Road(old));
            }
            // Any previous key not placed in Sources is either gone or now empty.
            foreach (var road in previous)
                if (!update.Sources.ContainsKey(road.Key))
                {
                    update.Removed.Add(road.Key);
                    update.Regions.Add(EarthworkRegion.Road(road.Value));
                }
            return update;
        }
    }
}
