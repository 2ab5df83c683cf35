/*
 * Distance helpers used to order terrain work. They give the squared distance from a point to the
 * nearest road section or to a region box, and build a padded region box for a bounds volume
 * placed on a sphere. Compare groups distances into coarse bands before applying the other
 * criteria.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal static class TerrainPriority
    {
        /// <summary>
        /// Returns the squared distance to the nearest section's edge, or positive infinity when
        /// there are no sections. Example: A (0,0,0), B (10,0,0), point (5,3,0) and WidthAt 1 give
        /// fraction 0.5, lateral 2 and result 4.
        /// </summary>
        internal static double RoadDistance(IEnumerable<EarthSegment> sections, Vector3d point)
        {
            double best = double.PositiveInfinity;
            foreach (EarthSegment section in sections)
            {
                Vector3d d = section.B - section.A;
                double fraction = Math.Max(0d, Math.Min(1d,
                    Vector3d.Dot(point - section.A, d) / Math.Max(0.01, d.sqrMagnitude)));
                double lateral = Math.Max(0d, (point - section.A - d * fraction).magnitude -
                    section.WidthAt(fraction));
                best = Math.Min(best, lateral * lateral);
            }
            return best;
        }

        /// <summary>
        /// Squared distance to the box, zero when the point lies inside it.
        /// </summary>
        internal static double Distance(EarthworkRegion region, Vector3d surface)
        {
            double dx = Math.Max(0.0, Math.Max(region.Min.x - surface.x,
                surface.x - region.Max.x));
            double dy = Math.Max(0.0, Math.Max(region.Min.y - surface.y,
                surface.y - region.Max.y));
            double dz = Math.Max(0.0, Math.Max(region.Min.z - surface.z,
                surface.z - region.Max.z));
            return dx * dx + dy * dy + dz * dz;
        }

        internal static EarthworkRegion Bounds(Bounds bounds, Vector3d origin, RoadFrame basis, double radius)
        {
            var result = new EarthworkRegion {
                Min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue),
                Max = new Vector3d(double.MinValue, double.MinValue, double.MinValue)
            };
            // Samples 27 points, one for every combination of -1, 0 and 1 per axis over the
            // extents: corners, edge and face midpoints and the centre. i 0 is (-1,-1,-1), 13 is
            // the centre and 26 is (1,1,1).
            for (int i = 0; i < 27; i++)
            {
                Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    i % 3 - 1, i / 3 % 3 - 1, i / 9 - 1));
                // Each point is pushed onto the sphere of the given radius before it grows the
                // box.
                Vector3d global = (origin + basis.Rotate(local)).normalized * radius;
                result.Min = new Vector3d(Math.Min(result.Min.x, global.x),
                    Math.Min(result.Min.y, global.y), Math.Min(result.Min.z, global.z));
                result.Max = new Vector3d(Math.Max(result.Max.x, global.x),
                    Math.Max(result.Max.y, global.y), Math.Max(result.Max.z, global.z));
            }
            // Adds a 2-unit margin on every side.
            result.Min -= Vector3d.one * 2.0;
            result.Max += Vector3d.one * 2.0;
            return result;
        }

        /// <summary>
        /// a and b are treated as squared distances, and their square roots are cut into 256-unit
        /// bands. A nearer band always sorts first; within a band non-detail work comes before
        /// detail, then the raw value decides. Example: 100² and 300² fall in bands 0 and 1. 100²
        /// with detail and 200² without share band 0, so the 200² one comes first.
        /// </summary>
        internal static int Compare(bool detailA, double a, bool detailB, double b)
        {
            long bucketA = (long)(Math.Sqrt(Math.Max(0, a)) / 256.0);
            long bucketB = (long)(Math.Sqrt(Math.Max(0, b)) / 256.0);
            int result = bucketA.CompareTo(bucketB);
            if (result != 0)
            {
                return result;
            }
            result = detailA.CompareTo(detailB);
            return result == 0 ? a.CompareTo(b) : result;
        }
    }
}
