/*
 * Computes the affine pose that maps points from one object's local frame into another's by
 * walking both parent chains to a shared ancestor. Between<T> composes local poses upward from the
 * source with Forward. It then steps down toward the destination, undoing each local pose with
 * Inverse, which solves the basis as a 3x3 matrix. The Transform overload supplies each
 * transform's local position and its local rotation with axes scaled by local scale, so
 * non-uniform scale is carried through.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal static class TerrainPatchFrame
    {
        internal struct Pose
        {
            internal Vector3d Origin;
            internal RoadFrame Basis;
            internal static Pose Identity { get { return new Pose { Basis = new RoadFrame(Vector3d.forward, Vector3d.up) }; } }
            /// <summary>
            /// Maps a point from the frame this pose describes into the frame the pose is expressed
            /// in.
            /// </summary>
            internal Vector3d Point(Vector3d point) { return Origin + Basis.Rotate(point); }
        }

        /// <summary>
        /// The result maps points in source's local space into body's local space; both transforms
        /// must be non-null.
        /// </summary>
        internal static Pose Between(Transform source, Transform body)
        {
            if (source == null || body == null)
            {
                throw new InvalidOperationException("Terrain patch or body transform is unavailable.");
            }
            return Between(source, body, tr => tr.parent, tr =>
            {
                RoadFrame rotation = RoadFrame.From(tr.localRotation);
                Vector3 scale = tr.localScale;
                return new Pose {
                    Origin = tr.localPosition,
                    Basis = new RoadFrame {
                        X = rotation.X * scale.x,
                        Y = rotation.Y * scale.y,
                        Z = rotation.Z * scale.z
                    }
                };
            });
        }

        internal static Pose Between<T>(T source, T destination, Func<T, T> parent, Func<T, Pose> local)
            where T : class
        {
            if (source == null || destination == null) throw new ArgumentNullException();
            Dictionary<T, Pose> sourceChain = new Dictionary<T, Pose>();
            Pose sourceAccumulated = Pose.Identity;
            for (T current = source; current != null; current = parent(current))
            {
                // Each entry maps source-local points into that ancestor's own frame: the source
                // itself gets the starting pose, its parent gets the source's local pose, and so
                // on up the chain.
                sourceChain.Add(current, sourceAccumulated);
                sourceAccumulated = Forward(sourceAccumulated, local(current));
            }
            List<T> path = new List<T>();
            T commonAncestor = destination;
            // Climbs from the destination until it reaches an ancestor already in the source
            // chain, recording each node passed.
            while (commonAncestor != null && !sourceChain.ContainsKey(commonAncestor))
            {
                path.Add(commonAncestor);
                commonAncestor = parent(commonAncestor);
            }
            // With no shared ancestor, the pose into the space above the source's topmost ancestor
            // is used instead.
            Pose pose = commonAncestor == null ? sourceAccumulated : sourceChain[commonAncestor];
            // Nodes are undone from the one nearest the common ancestor down to the destination,
            // each step moving from a parent's frame into the child's.
            for (int i = path.Count - 1; i >= 0; i--)
            {
                pose = Inverse(pose, local(path[i]));
            }
            return pose;
        }

        /// <summary>
        /// Composition: a point is mapped by inner first, then by outer; basis vectors are rotated
        /// by outer without translation.
        /// </summary>
        static Pose Forward(Pose inner, Pose outer)
        {
            return new Pose {
                Origin = outer.Point(inner.Origin),
                Basis = new RoadFrame {
                    X = outer.Basis.Rotate(inner.Basis.X),
                    Y = outer.Basis.Rotate(inner.Basis.Y),
                    Z = outer.Basis.Rotate(inner.Basis.Z)
                }
            };
        }

        static Pose Inverse(Pose mapped, Pose outer)
        {
            RoadFrame b = outer.Basis;
            Vector3d cofactorX = Vector3d.Cross(b.Y, b.Z);
            Vector3d cofactorY = Vector3d.Cross(b.Z, b.X);
            Vector3d cofactorZ = Vector3d.Cross(b.X, b.Y);
            // The cofactors divided by the determinant are the rows of the inverse of the matrix
            // whose columns are X, Y and Z.
            double determinant = Vector3d.Dot(b.X, cofactorX);
            // A zero scale on any axis makes the determinant zero, so the pose cannot be undone
            // and the call throws.
            if (Math.Abs(determinant) < 1e-20)
            {
                throw new InvalidOperationException("Terrain patch has a singular transform.");
            }
            Func<Vector3d, Vector3d> inverse = p =>
                new Vector3d(Vector3d.Dot(p, cofactorX), Vector3d.Dot(p, cofactorY),
                    Vector3d.Dot(p, cofactorZ)) / determinant;
            return new Pose {
                Origin = inverse(mapped.Origin - outer.Origin),
                Basis = new RoadFrame {
                    X = inverse(mapped.Basis.X),
                    Y = inverse(mapped.Basis.Y),
                    Z = inverse(mapped.Basis.Z)
                }
            };
        }
    }
}
