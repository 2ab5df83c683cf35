/*
 * Models one lane's payment barrier on one side of a toll plaza, together with the permit that
 * keeps it open. A barrier either adopts a child transform named KH_TollBarrier_side_lane from the
 * plaza model or builds a cube. It moves its pivot in the plaza's local space between a closed
 * pose and a sunk open pose. Refresh picks the pose from whether payment is required and whether
 * the lane's TollPermit is paid. It also tracks the paying vessel, so the permit lapses once that
 * vessel leaves the lane's window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class TollBarrier
    {
        internal readonly int Side, Lane;
        internal readonly float Low, High, Z;
        readonly GameObject pivot;
        readonly Transform root;
        readonly Collider[] colliders;
        readonly bool authored;
        readonly Material material;
        readonly Bounds closedBounds;
        internal bool Open { get; private set; } = true;
        internal readonly TollPermit Permit = new TollPermit();
        internal static bool ShouldOpen(bool required, TollPermit permit) { return !required || permit.Paid; }
        /// <summary>
        /// Gives lane extents along the mirrored x axis. Lanes are 7 wide and centred at 5.5 +
        /// 7·lane, except that the innermost starts at 0.22 and the outermost ends at half. With 3
        /// lanes and half = 20, lane 0 spans 0.22–9, lane 1 spans 9–16 and lane 2 spans 16–20.
        /// </summary>
        internal static Vector2 Span(int lane, int lanes, float half)
        {
            float low = lane == 0 ? 0.22f : 5.5f + 7f * lane - 3.5f;
            float high = lane == lanes - 1 ? half : 5.5f + 7f * lane + 3.5f;
            return new Vector2(low, high);
        }
        /// <summary>
        /// The approach zone is the 35 units in front of the barrier line: z 39–74 for side -1 and
        /// z 66–101 for side 1. Height must be -0.5 to 8, and x is multiplied by side so both sides
        /// compare against positive lane extents.
        /// </summary>
        internal static bool InApproach(Vector3 p, int side, float low, float high)
        {
            float front = side < 0 ? 74f : 66f;
            return TollPassage.ValidPoint(p) && p.x * side >= low && p.x * side <= high &&
                p.y >= -0.5f && p.y <= 8f && (side < 0 ? p.z >= front - 35f && p.z <= front : p.z <= front + 35f && p.z >= front);
        }
        internal TollBarrier(Transform parent, int side, int lane, int lanes, float half)
        {
            Side = side; Lane = lane; root = parent;
            Vector2 s = Span(lane, lanes, half);
            Low = s.x; High = s.y; Z = side < 0 ? 74f : 66f;
            float width = High - Low;
            // An authored model brings its own geometry and colliders; the barrier only moves it
            // and creates no material.
            Transform existing = parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t =>
                t.name == "KH_TollBarrier_" + side + "_" + lane);
            if (existing != null)
            {
                authored = true;
                pivot = existing.gameObject;
                colliders = pivot.GetComponentsInChildren<Collider>(true);
                closedBounds = new Bounds(new Vector3(side * (Low + High) * 0.5f, 0.65f, Z),
                    new Vector3(width + 1f, 2f, 0.9f));
                SetOpen(true);
                return;
            }
            pivot = new GameObject("KH_TollBarrier_" + side + "_" + lane);
            pivot.transform.SetParent(parent, false);
            pivot.transform.localPosition = new Vector3(side * Low, 0.05f, Z);
            GameObject gate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            gate.name = "Payment barrier";
            gate.layer = 15;
            gate.transform.SetParent(pivot.transform, false);
            // Offsetting the cube by half its width makes it reach from the pivot at Low out to
            // High on this side.
            gate.transform.localPosition = new Vector3(side * width * 0.5f, 0.6f, 0f);
            gate.transform.localScale = new Vector3(width, 1.2f, 0.22f);
            material = new Material(Shader.Find("KSP/Diffuse") ?? Shader.Find("Standard"));
            material.color = new Color(0.95f, 0.72f, 0.08f, 1f);
            gate.GetComponent<Renderer>().sharedMaterial = material;
            colliders = new Collider[] { gate.GetComponent<BoxCollider>() };
            closedBounds = new Bounds(new Vector3(side * (Low + High) * 0.5f, 0.65f, Z),
                new Vector3(width + 1f, 2f, 0.9f));
            SetOpen(true);
        }
        internal bool AtApproach(Vector3 p)
        {
            return InApproach(p, Side, Low, High);
        }
        /// <summary>
        /// Takes all eight corners of each solid collider's world bounds into plaza space and tests
        /// the resulting box against closedBounds, so the test holds however the plaza is rotated.
        /// Vessels more than 400 from the plaza root are skipped.
        /// </summary>
        bool Occupied()
        {
            Transform reference = root;
            foreach (Vessel v in FlightGlobals.VesselsLoaded ?? new List<Vessel>())
            {
                if (v == null || v.gameObject == null || Vector3.Distance(v.transform.position, reference.position) > 400f) continue;
                foreach (Collider collider in v.GetComponentsInChildren<Collider>())
                {
                    if (!collider.enabled || collider.isTrigger) continue;
                    Bounds world = collider.bounds;
                    Vector3 min = world.min, max = world.max;
                    Bounds local = new Bounds(reference.InverseTransformPoint(min), Vector3.zero);
                    for (int corner = 0; corner < 8; ++corner)
                    {
                        local.Encapsulate(reference.InverseTransformPoint(new Vector3(
                            (corner & 1) == 0 ? min.x : max.x,
                            (corner & 2) == 0 ? min.y : max.y,
                            (corner & 4) == 0 ? min.z : max.z)));
                    }
                    if (local.Intersects(closedBounds)) return true;
                }
            }
            return false;
        }
        internal void Refresh(bool free)
        {
            // The paid vessel is looked for as the active vessel and then among loaded vessels. If
            // it is gone, the permit is cleared; otherwise its plaza-space z goes to Observe,
            // which may lapse the permit.
            if (Permit.Paid)
            {
                Vessel vessel = FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.id == Permit.Vessel ? FlightGlobals.ActiveVessel :
                    FlightGlobals.VesselsLoaded?.FirstOrDefault(v => v != null && v.id == Permit.Vessel);
                if (vessel == null || vessel.gameObject == null) Permit.Reset();
                else Permit.Observe(root.InverseTransformPoint(vessel.transform.position).z, Side);
            }
            bool want = ShouldOpen(!free, Permit);
            // Closing is deferred while anything occupies the barrier's footprint; opening is
            // never deferred.
            if (!want && Open && Occupied()) return;
            SetOpen(want);
        }
        void SetOpen(bool value)
        {
            Open = value;
            foreach (Collider collider in colliders) { collider.isTrigger = false; collider.enabled = !value; }
            // Set in the plaza's space, which a model's barrier may sit below.
            pivot.transform.rotation = root.rotation;
            // Open sinks the pivot 1.25 below the plaza and disables the colliders; closed places
            // it at 0.05 with solid colliders.
            pivot.transform.position = root.TransformPoint(new Vector3(Side * Low, value ? -1.25f : 0.05f, Z));
        }
        internal void Dispose()
        {
            // Authored models are only opened, while generated pivots and their material are
            // destroyed.
            if (pivot != null) { if (authored) SetOpen(true); else UnityEngine.Object.Destroy(pivot); }
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }

    internal sealed class TollPermit
    {
        internal bool Paid { get; private set; }
        internal Guid Vessel { get; private set; }
        /// <summary>
        /// An already-paid permit charges nothing more and reports Paid, but returns true only for
        /// the vessel that holds it. A Free or Paid result binds the permit to this vessel;
        /// Insufficient or Unavailable leaves it unpaid.
        /// </summary>
        internal bool Purchase(Guid vessel, bool career, bool required, double fee, double funds, Action<double> debit, out TollPayment result)
        {
            if (Paid) { result = TollPayment.Paid; return Vessel == vessel; }
            result = TollPassage.Charge(career, required, fee, funds, debit);
            if (result != TollPayment.Paid && result != TollPayment.Free) return false;
            Paid = true; Vessel = vessel; return true;
        }
        internal void Reset() { Paid = false; Vessel = Guid.Empty; }
        internal void Restore(Guid vessel) { Paid = true; Vessel = vessel; }
        /// <summary>
        /// Clears the permit once z leaves the lane's window, which is 8–96 for side -1 and 44–132
        /// for side 1. For example, a side -1 vessel at z 100 loses its ticket.
        /// </summary>
        internal void Observe(float z, int side)
        {
            if (Paid && ((side < 0 && (z > 96f || z < 8f)) || (side > 0 && (z < 44f || z > 132f)))) Reset();
        }
    }
}
