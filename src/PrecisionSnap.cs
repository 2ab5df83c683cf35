/*
 * Places one road exactly against another by matching a connector on each, working in double
 * precision. RoadFrame holds three axis vectors as a rotation matrix: Rotate maps local
 * coordinates out and Inverse, a transpose, maps them back. PrecisionSnap.Apply moves the source
 * road into a temporary group cloned from the target's group, so both roads share one parent
 * frame, then solves rotation with Match and position with Position, measures the result through
 * the parent transforms and undoes everything if the gap exceeds Tolerance.
 */
using System;
using System.Linq;
using KerbalKonstructs.Core;
using KerbalKonstructs.Modules.Career;

namespace KerbinHighways
{
    internal struct RoadFrame
    {
        internal Vector3d X, Y, Z;

        /// <summary>
        /// Builds an orthonormal frame with Z along forward and Y as close to up as possible;
        /// forward and up must not be parallel, or X has no direction.
        /// </summary>
        internal RoadFrame(Vector3d forward, Vector3d up)
        {
            Z = forward.normalized; X = Vector3d.Cross(up, Z).normalized; Y = Vector3d.Cross(Z, X).normalized;
        }

        internal Vector3d Rotate(Vector3d p) { return X * p.x + Y * p.y + Z * p.z; }
        /// <summary>
        /// Equals the transpose of Rotate, which is its inverse only while the three axes stay
        /// orthonormal.
        /// </summary>
        internal Vector3d Inverse(Vector3d p) { return new Vector3d(Vector3d.Dot(X, p), Vector3d.Dot(Y, p), Vector3d.Dot(Z, p)); }

        /// <summary>
        /// The three vectors are the columns of the standard rotation matrix of a unit quaternion,
        /// i.e. where the local X, Y and Z axes end up.
        /// </summary>
        internal static RoadFrame From(UnityEngine.Quaternion q)
        {
            double x = q.x, y = q.y, z = q.z, w = q.w;
            return new RoadFrame {
                X = new Vector3d(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y)),
                Y = new Vector3d(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x)),
                Z = new Vector3d(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y))
            };
        }

        // Composes heading, pitch and bank in KK's load order.
        internal static UnityEngine.Quaternion SavedRotation(UnityEngine.Vector3 angles)
        {
            // Each angle is scaled to the half angle a sin/cos axis quaternion needs; the product
            // applies the Z factor first, then X, then Y.
            float x = angles.x * 0.00872664626f, y = angles.y * 0.00872664626f, z = angles.z * 0.00872664626f;
            return new UnityEngine.Quaternion(0f, (float)Math.Sin(y), 0f, (float)Math.Cos(y))
                * new UnityEngine.Quaternion((float)Math.Sin(x), 0f, 0f, (float)Math.Cos(x))
                * new UnityEngine.Quaternion(0f, 0f, (float)Math.Sin(z), (float)Math.Cos(z));
        }

        /// <summary>
        /// Returns P times the transpose of S: it takes the source connector's frame onto the
        /// target connector's frame with its direction reversed, so the two connectors face each
        /// other. For an identity target whose end points along +Z and a source connector along +Z,
        /// the result turns the source 180 degrees about up.
        /// </summary>
        internal static RoadFrame Match(RoadFrame target, Connector source, Connector end)
        {
            var s = new RoadFrame(source.Direction, source.Up);
            var p = new RoadFrame(-target.Rotate(end.Direction), target.Rotate(end.Up));
            return new RoadFrame {
                X = p.Rotate(s.Inverse(Vector3d.right)),
                Y = p.Rotate(s.Inverse(Vector3d.up)),
                Z = p.Rotate(s.Inverse(Vector3d.forward))
            };
        }
    }

    internal static class PrecisionSnap
    {
        internal static double Tolerance(RoadDefinition a, RoadDefinition b)
        {
            // Gaps are in metres: 10 mm if either road is at least 1000 long, otherwise 2 mm.
            return Math.Max(a.Length, b.Length) >= 1000.0 ? 0.010 : 0.002;
        }

        /// <summary>
        /// Solves p + rotation·source = targetPosition + target·end for p, so Error of the returned
        /// point is zero up to rounding.
        /// </summary>
        internal static Vector3d Position(Vector3d targetPosition, RoadFrame target, Connector end, RoadFrame rotation, Connector source)
        {
            // KK SceneObject maps a parent's local offset into world space using
            // the parent rotation before joining it with the child's local offset.
            return targetPosition + target.Rotate(end.Position) - rotation.Rotate(source.Position);
        }

        internal static double Error(Vector3d p, RoadFrame rotation, Connector source, Vector3d targetPosition, RoadFrame target, Connector end)
        {
            // The residual of the equation Position solves; zero means the two connector points
            // coincide.
            return (p + rotation.Rotate(source.Position) - targetPosition - target.Rotate(end.Position)).magnitude;
        }

        // Distance between two connector points, each given in its anchor's frame.
        internal static double AnchoredError(Vector3d sourceOrigin, RoadFrame sourceAnchor, Vector3d sourcePoint,
            Vector3d targetOrigin, RoadFrame targetAnchor, Vector3d targetPoint)
        {
            return (sourceOrigin + sourceAnchor.Rotate(sourcePoint)
                - targetOrigin - targetAnchor.Rotate(targetPoint)).magnitude;
        }

        internal static void Apply(StaticInstance source, RoadDefinition definition, Connector start,
            StaticInstance target, RoadDefinition other, Connector end)
        {
            // Both roads get a save-local group first, so the group members read below belong to
            // this save.
            KKAdapter.EnsureSaveLocalGroup(source);
            KKAdapter.EnsureSaveLocalGroup(target);
            if (source.CelestialBody != target.CelestialBody)
                throw new InvalidOperationException("Roads must be on the same celestial body.");

            var oldGroup = KKAdapter.Member(source, "groupCenter") as GroupCenter;
            var targetGroup = KKAdapter.Member(target, "groupCenter") as GroupCenter;
            if (oldGroup == null || targetGroup == null)
                throw new InvalidOperationException("A road's save-local group is missing.");
            var t = source.gameObject.transform;
            var targetTransform = target.gameObject.transform;
            // RoadFrame ignores scale, so any road or group not at scale 1 would put the connector
            // offsets in the wrong place.
            if (Math.Abs(source.ModelScale - 1f) > 0.000001 || Math.Abs(target.ModelScale - 1f) > 0.000001
                || Math.Abs(oldGroup.ModelScale - 1f) > 0.000001 || Math.Abs(targetGroup.ModelScale - 1f) > 0.000001)
                throw new InvalidOperationException("Precision snapping needs road scale 1.");

            UnityEngine.Vector3 oldLocalPosition = t.localPosition;
            UnityEngine.Quaternion oldLocalRotation = t.localRotation;
            // Every road's connections are deep-copied, not just the source's, so the catch block
            // can put each dictionary back as it was.
            var oldConnections = HighwaysSave.Current.Roads.ToDictionary(
                x => x.Key, x => new System.Collections.Generic.Dictionary<string, string>(x.Value.Connections));
            RoadState sourceRoadState = HighwaysSave.State(source);
            PlacementSnapshot oldPlacement = sourceRoadState.Placement;
            bool oldDirty = sourceRoadState.Dirty;
            var config = KKAdapter.CaptureGroup(targetGroup);
            // A fresh unique name keeps the cloned group from colliding with the target group it
            // copies.
            string temporaryGroup = "KH" + Guid.NewGuid().ToString("N");
            config.SetValue("Group", temporaryGroup, true);
            GroupCenter temporary = null;
            try
            {
                CareerGroups.LoadGroup(config);
                temporary = KKAdapter.FindGroup(temporaryGroup);
                if (temporary == null) throw new InvalidOperationException("Could not create the precision placement frame.");

                // Inside the clone, the source shares the target's parent frame, so both local
                // transforms can be matched directly.
                KKAdapter.MoveToGroup(source, temporary);
                RoadFrame targetFrame = RoadFrame.From(targetTransform.localRotation);
                RoadFrame rotation = RoadFrame.Match(targetFrame, start, end);
                t.localRotation = UnityEngine.Quaternion.LookRotation((UnityEngine.Vector3)rotation.Z, (UnityEngine.Vector3)rotation.Y);
                // KK LOAD's rotation setter writes localEulerAngles to this
                // object, not its non-normalized quaternion. An exact 180 can
                // therefore retain LookRotation's +180 Euler sign and drift once.
                t.localEulerAngles = t.localEulerAngles;
                // The frame is rebuilt from the rotation as actually stored after the Euler write,
                // so the position uses the rotation that will be saved.
                RoadFrame roadFrame = RoadFrame.From(t.localRotation);
                t.localPosition = (UnityEngine.Vector3)Position(targetTransform.localPosition, targetFrame, end, roadFrame, start);
                // An exact zero local position is replaced by a tiny x offset.
                if (t.localPosition == UnityEngine.Vector3.zero)
                    t.localPosition = new UnityEngine.Vector3(0.0001f, 0f, 0f);
                if (definition.Shape == "KinkFixer") KinkFixer.Profile(source, definition);
                source.Update();

                var sourceParent = t.parent;
                var targetParent = targetTransform.parent;
                // Measured in the parents' frames from the transforms as applied, so any rounding
                // from float storage or from Update counts against the tolerance.
                double error = AnchoredError(sourceParent.localPosition, RoadFrame.From(sourceParent.localRotation),
                    (Vector3d)t.localPosition + RoadFrame.From(t.localRotation).Rotate(start.Position),
                    targetParent.localPosition, RoadFrame.From(targetParent.localRotation),
                    (Vector3d)targetTransform.localPosition + RoadFrame.From(targetTransform.localRotation).Rotate(end.Position));
                // For example, a 0.003 m gap between two 500 m roads exceeds 0.002 and is reported
                // as 3.00 mm.
                if (error > Tolerance(definition, other))
                    throw new InvalidOperationException("KK placement exceeded the snap tolerance (" + (error * 1000.0).ToString("F2") + " mm); the move was undone.");
                HighwaysSave.State(source).Placement = KKAdapter.CapturePlacement(source);
            }
            catch
            {
                if (temporary != null) KKAdapter.MoveToGroup(source, oldGroup);
                t.localPosition = oldLocalPosition;
                t.localRotation = oldLocalRotation;
                source.Update();
                foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<string, string>> entry in oldConnections)
                {
                    // Cleared and refilled in place, so any code holding these dictionaries sees
                    // the restored contents.
                    System.Collections.Generic.Dictionary<string, string> destination = HighwaysSave.Current.Roads[entry.Key].Connections;
                    destination.Clear();
                    foreach (System.Collections.Generic.KeyValuePair<string, string> connection in entry.Value)
                        destination[connection.Key] = connection.Value;
                }
                sourceRoadState.Placement = oldPlacement;
                sourceRoadState.Dirty = oldDirty;
                // The clone is removed and the original exception rethrown, so callers see why the
                // snap failed.
                KKAdapter.RemoveEmptyGroup(temporary);
                throw;
            }
            // On success the source stays in the clone, and its previous group is dropped if that
            // move left it empty.
            KKAdapter.RemoveEmptyGroup(oldGroup);
        }
    }
}
