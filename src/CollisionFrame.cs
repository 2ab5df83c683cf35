using System;
using UnityEngine;

namespace KerbinHighways
{
    /// <summary>
    /// Affine maps between two road transforms, so a snapped neighbour's sections can be read in
    /// this road's own local space.
    /// </summary>
    internal static class CollisionFrame
    {
        internal struct Mapping
        {
            internal Vector3d Origin, X, Y, Z;
            internal Vector3d Point(Vector3d point) { return Origin + Vector(point); }
            /// <summary>Directions ignore the origin but keep any scale in the axes.</summary>
            internal Vector3d Vector(Vector3d vector) { return X * vector.x + Y * vector.y + Z * vector.z; }
        }

        /// <summary>
        /// Maps points in from's local space into to's local space, through their common ancestor
        /// and including non-uniform scale, as TerrainPatchFrame does for terrain patches.
        /// </summary>
        internal static Mapping Between(Transform from, Transform to)
        {
            if (from == null || to == null) throw new InvalidOperationException("A joined road's transform is unavailable.");
            TerrainPatchFrame.Pose pose = TerrainPatchFrame.Between(from, to);
            return new Mapping { Origin = pose.Origin, X = pose.Basis.X, Y = pose.Basis.Y, Z = pose.Basis.Z };
        }
    }
}
