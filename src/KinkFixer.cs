/*
 * Bends a road model so it leaves a placed instance along the sphere of its celestial body,
 * starting at the instance's own pitch and roll and easing both to level by the road's length.
 * KinkProfile builds a frame from the instance's body-relative position and axes, and maps a
 * distance along the road to a point and a banked basis. KinkFixer derives that profile from a
 * StaticInstance and uses it to make an adjusted RoadDefinition copy with new connectors and earth
 * guides. It also attaches KinkFixerMesh, which deforms copies of the model's meshes with the same
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KerbalKonstructs;
using KerbalKonstructs.Core;

namespace KerbinHighways
{
    // Follows the body's surface from the instance's position and eases the
    // incoming pitch and roll to level over the road's length. Points are
    // expressed in the instance's local frame.
    internal sealed class KinkProfile
    {
        /// <summary>
        /// Deform assumes model vertices are laid out on a sphere of SourceRadius. The two limits
        /// are in degrees.
        /// </summary>
        internal const double SourceRadius = 600000d, MaxPitch = 20d, MaxRoll = 25d;
        /// <summary>
        /// Up, Forward and Right form the level frame at the origin, with Forward being the input
        /// forward flattened onto the tangent plane. InputX, InputY and InputZ are the instance's
        /// own axes in body space, and Local projects onto them.
        /// </summary>
        internal readonly Vector3d Origin, Up, Forward, Right, InputX, InputY, InputZ;
        internal readonly double Length, Radius, Pitch, Roll;

        internal KinkProfile(Vector3d origin, Vector3d inputForward, Vector3d inputUp, double length)
        {
            if (length <= 0) throw new ArgumentException("Kink fixer needs a positive length.");
            // The origin is measured from the body's centre, so its length is the radius the road
            // follows.
            Origin = origin; Radius = origin.magnitude; Length = length; Up = origin.normalized;
            InputZ = inputForward.normalized;
            // InputX comes from up × forward, and InputY is then rebuilt from the other two, so
            // the basis is orthonormal even if inputUp is not exactly perpendicular.
            InputX = Vector3d.Cross(inputUp, InputZ).normalized;
            InputY = Vector3d.Cross(InputZ, InputX).normalized;
            Forward = (InputZ - Up * Vector3d.Dot(InputZ, Up)).normalized;
            // A forward almost along Up leaves no usable horizontal direction; this rejects that
            // case.
            if (Forward.sqrMagnitude < .5)
                throw new InvalidOperationException("The incoming road is too steep for a kink fixer.");
            Right = Vector3d.Cross(Up, Forward).normalized;
            // Pitch is the climb of InputZ above the tangent plane. A forward tilted 10° up gives
            // atan2(sin10°, cos10°) = 10°.
            Pitch = Math.Atan2(Vector3d.Dot(InputZ, Up), Vector3d.Dot(InputZ, Forward));
            Vector3d levelSide = Vector3d.Cross(InputZ, Right).normalized;
            // Roll is the angle of the instance's side axis away from Right, measured toward the
            // side direction that stays level with the forward.
            Roll = Math.Atan2(Vector3d.Dot(InputX, levelSide), Vector3d.Dot(InputX, Right));
            // The small tolerance lets exactly 20° or 25° pass despite rounding.
            if (Math.Abs(Pitch) * 180 / Math.PI > MaxPitch + .0001 || Math.Abs(Roll) * 180 / Math.PI > MaxRoll + .0001)
                throw new InvalidOperationException("Kink fixer supports incoming pitch up to 20 degrees and roll up to 25 degrees. Use a gentler approach.");
        }
        internal Vector3 Local(Vector3d bodyVector)
        { return new Vector3((float)Vector3d.Dot(bodyVector, InputX), (float)Vector3d.Dot(bodyVector, InputY), (float)Vector3d.Dot(bodyVector, InputZ)); }
        /// <summary>
        /// The smoothstep 1 − 3x² + 2x³ gives full Roll at the start, zero at Length and a flat
        /// rate at both ends. At x = 0.5 it gives half the Roll.
        /// </summary>
        internal double Bank(double distance)
        {
            double x = Math.Max(0, Math.Min(1, distance / Length));
            return Roll * (1 - 3 * x * x + 2 * x * x * x);
        }
        internal void Frame(double distance, out Vector3d point, out Vector3d forward, out Vector3d right, out Vector3d up)
        {
            distance = Math.Max(0, Math.Min(Length, distance));
            double x = distance / Length;
            // Arc angle swept over the sphere; radial and tangent are Up and Forward turned by
            // that angle.
            double angle = distance / Radius;
            Vector3d radial = Up * Math.Cos(angle) + Forward * Math.Sin(angle);
            Vector3d tangent = Forward * Math.Cos(angle) - Up * Math.Sin(angle);
            // Its derivative in x is 1 − 3x² + 2x³, the same curve as slope, so the climb starts
            // at tan(Pitch) and levels off. Total rise is tan(Pitch)·Length/2: about 8.8 for 10°
            // over 100.
            double rise = Math.Tan(Pitch) * Length * (x - x * x * x + .5 * x * x * x * x);
            double slope = Math.Tan(Pitch) * (1 - 3 * x * x + 2 * x * x * x);
            point = radial * (Radius + rise);
            // Derivative of point with respect to distance: the tangent scaled by the raised
            // radius, plus the vertical climb rate.
            forward = (tangent * ((Radius + rise) / Radius) + radial * slope).normalized;
            // Perpendicular to forward and Right; for a level forward this works out to Up.
            Vector3d inward = Vector3d.Cross(forward, Right).normalized;
            double bank = Bank(distance);
            // Right and inward are turned about forward by the current bank.
            right = Right * Math.Cos(bank) + inward * Math.Sin(bank);
            up = inward * Math.Cos(bank) - Right * Math.Sin(bank);
        }
        /// <summary>
        /// across moves along the banked right and above along the banked up, both taken at that
        /// distance.
        /// </summary>
        internal Vector3 Point(double distance, double across = 0, double above = 0)
        {
            Vector3d point, forward, right, localUp; Frame(distance, out point, out forward, out right, out localUp);
            return Local(point - Origin + right * across + localUp * above);
        }
        internal Vector3 Deform(Vector3 vertex)
        {
            // Undoes the model's own curvature: z = R·sin(d/R), so d = R·asin(z/R). z is clamped
            // to ±R to keep asin defined.
            double distance = SourceRadius * Math.Asin(Math.Max(-1, Math.Min(1, vertex.z / SourceRadius)));
            // This value is zero or negative, so subtracting it raises the vertex. At z = 1000 it
            // is about −0.833.
            double curvatureDrop = SourceRadius * (Math.Cos(distance / SourceRadius) - 1);
            return Point(distance, vertex.x, vertex.y - curvatureDrop);
        }
        internal Connector End(string family, double halfWidth)
        {
            Vector3d point, forward, right, up; Frame(Length, out point, out forward, out right, out up);
            // Position and axes at the far end, expressed in the instance's local frame.
            return new Connector { Name = "End", Profile = family, HalfWidth = halfWidth,
                Position = Local(point - Origin), Direction = Local(forward).normalized, Up = Local(up).normalized };
        }
    }

    internal static class KinkFixer
    {
        internal static KinkProfile Profile(StaticInstance instance, RoadDefinition definition)
        {
            Transform transform = instance.gameObject.transform;
            CelestialBody body = instance.CelestialBody;
            // Both the position and the axes are taken into the body's frame, so the profile works
            // in body space.
            return new KinkProfile(body.GetRelSurfacePosition(transform.position),
                body.transform.InverseTransformDirection(transform.forward),
                body.transform.InverseTransformDirection(transform.up), definition.Length);
        }

        internal static RoadDefinition Effective(StaticInstance instance, RoadDefinition definition)
        {
            return Effective(Profile(instance, definition), definition);
        }

        internal static RoadDefinition Effective(KinkProfile profile, RoadDefinition definition)
        {
            // The input definition is left untouched; only the copy gets the new connectors and
            // guides.
            RoadDefinition copy = definition.Copy();
            // The start connector sits at the local origin facing −Z; the end comes from the
            // profile.
            copy.Connectors = new List<Connector> {
                new Connector { Name="Start", Profile=definition.Family, HalfWidth=definition.HalfWidth,
                    Position=Vector3.zero, Direction=Vector3.back, Up=Vector3.up },
                profile.End(definition.Family, definition.HalfWidth) };
            copy.EarthGuides = new List<EarthGuide>();
            // Guides of at most 2 length each. A length of 9 gives 5 segments of 1.8.
            int segments = (int)Math.Ceiling(definition.Length / 2);
            for (int i = 0; i < segments; i++)
            {
                double a = definition.Length * i / segments, b = definition.Length * (i + 1) / segments;
                // Only interior joins are rounded: the first guide's start and the last guide's
                // end are not. Each guide is 2 wider than the road's half width.
                copy.EarthGuides.Add(new EarthGuide {
                    A=profile.Point(a), B=profile.Point(b), WidthA=definition.HalfWidth + 2, WidthB=definition.HalfWidth + 2,
                    BankA=profile.Bank(a), BankB=profile.Bank(b), RoundStart=i > 0, RoundEnd=i < segments - 1 });
            }
            return copy;
        }

        internal static void Apply(StaticInstance instance, RoadDefinition definition)
        {
            // The existing component is reused, so its mesh copies survive repeated applies.
            KinkFixerMesh mesh = instance.gameObject.GetComponent<KinkFixerMesh>()
                ?? instance.gameObject.AddComponent<KinkFixerMesh>();
            mesh.Apply(Profile(instance, definition), definition.Id);
        }
    }

    // Works on copies of the model's meshes; the originals are put back when
    // the definition changes or the component is destroyed.
    public sealed class KinkFixerMesh : MonoBehaviour
    {
        sealed class Part { internal MeshFilter Filter; internal MeshCollider Collider; internal Mesh Original, Owned; }
        readonly List<Part> parts = new List<Part>();
        string definitionId;

        /// <summary>
        /// Each call deforms again from the untouched Original vertices, so repeated applies do not
        /// compound. A different definition id first restores the originals and rebuilds the
        /// copies.
        /// </summary>
        internal void Apply(KinkProfile profile, string id)
        {
            if (definitionId != id) { Release(); definitionId = id; }
            if (parts.Count == 0)
            {
                foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
                {
                    // Filters without a mesh, and those whose name starts with KH_Collision, are
                    // left as they are.
                    if (filter.sharedMesh == null || filter.name.StartsWith("KH_Collision")) continue;
                    Part part = new Part { Filter = filter, Collider = filter.GetComponent<MeshCollider>(), Original = filter.sharedMesh };
                    // Deformation happens on a private copy, so the shared original mesh is never
                    // written.
                    part.Owned = Instantiate(part.Original); part.Owned.name = part.Original.name + "_KinkFixer";
                    parts.Add(part);
                }
            }
            foreach (Part part in parts)
            {
                // A filter destroyed since the copies were made is skipped.
                if (part.Filter == null) continue;
                part.Owned.vertices = part.Original.vertices.Select(v => profile.Deform(v)).ToArray();
                part.Owned.RecalculateNormals();
                part.Owned.RecalculateTangents();
                part.Owned.RecalculateBounds();
                part.Filter.sharedMesh = part.Owned;
                if (part.Collider != null)
                {
                    // Clearing the mesh first makes the collider rebuild from the new vertices
                    // instead of keeping the old shape.
                    part.Collider.sharedMesh = null;
                    part.Collider.sharedMesh = part.Owned;
                    // Non-convex, so the collider follows the bent triangles rather than their
                    // hull.
                    part.Collider.convex = false;
                }
            }
        }
        void Release()
        {
            foreach (Part part in parts)
            {
                // Originals are put back only where our copy is still assigned, leaving any mesh
                // set by other code alone.
                if (part.Filter != null && part.Filter.sharedMesh == part.Owned) part.Filter.sharedMesh = part.Original;
                if (part.Collider != null && part.Collider.sharedMesh == part.Owned) part.Collider.sharedMesh = part.Original;
                if (part.Owned != null) Destroy(part.Owned);
            }
            // With the id cleared, the next Apply gathers fresh copies.
            parts.Clear(); definitionId = null;
        }
        public void OnDestroy() { Release(); }
    }
}
