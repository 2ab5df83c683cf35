/*
 * Holds a startup wait that keeps a landed vessel informed until the road under it has loaded.
 * After Begin, each Tick for the owning save finds the active vessel on Kerbin and picks the
 * applied road segment whose formation is closest below it. It then keeps Waiting true, with a
 * Status message, until the road model is ready. It also needs nearby cutting collision or
 * committed fill surfaces to be ready, depending on the ground. All state is static and bound to
 * one HighwaysSave owner. Switching vessel, leaving the landed state, another body, no matching
 * road or any exception ends the wait through Release.
 */
using UnityEngine;

namespace KerbinHighways {
    internal static class RoadStartupSafety {
        static HighwaysSave owner;
        static Vessel target;
        static string road;
        static double formation;
        static bool bridge;
        static bool armed;
        static float nextCheck;
        static float started;
        internal static bool Waiting { get; private set; }
        internal static string Status { get; private set; } = "";
        internal static bool CanObserve(bool landed, bool loaded) => landed && loaded;
        internal static bool Ready(bool cutting, bool localCutting, bool fills, bool roadReady) =>
            roadReady && (cutting ? localCutting : fills);
        internal static bool Near(EarthSegment s, Vector3d point) => TryFormation(s, point, out _);
        /// <summary>
        /// Projects the point onto a sphere at the mean radius of the segment ends, then clamps its
        /// position along A→B to t in [0,1]. Height is the interpolated end height plus a bank
        /// term, made from the clamped lateral offset times tan(bank), scaled by the grade. The
        /// point matches when it lies within WidthAt(t)+8 of the axis and its radius sits between
        /// 0.5 below and 100 above that height. For height H, radius H−0.4 passes, while H−0.6 and
        /// H+100 fail.
        /// </summary>
        internal static bool TryFormation(EarthSegment s, Vector3d point, out double height) {
            var radial = point.normalized * ((s.A.magnitude + s.B.magnitude) * .5);
            var axis = s.B - s.A;
            double t = System.Math.Max(0d, System.Math.Min(1d, Vector3d.Dot(radial - s.A, axis) /
                System.Math.Max(.01, axis.sqrMagnitude)));
            var lateral = Vector3d.Cross(((s.A + s.B).normalized), axis).normalized;
            // The .1 floor plays the same role for the grade when the segment is very short.
            double grade = (s.HeightB - s.HeightA) / System.Math.Max(.1, axis.magnitude);
            double lateralOffset = System.Math.Max(-s.WidthAt(t), System.Math.Min(s.WidthAt(t), Vector3d.Dot(radial - s.A - axis * t, lateral)));
            height = s.HeightA + (s.HeightB - s.HeightA) * t + lateralOffset * System.Math.Tan(s.BankAt(t)) * System.Math.Sqrt(1 + grade * grade);
            return (radial - s.A - axis * t).sqrMagnitude <= System.Math.Pow(s.WidthAt(t) + 8, 2) &&
                point.magnitude >= height - .5 && point.magnitude - height < 100;
        }
        internal static void Begin(HighwaysSave save) {
            Clear();
            owner = save; armed = true;
            Tick(save);
        }
        /// <summary>
        /// Given a save, clears only if that save is the owner; with no argument, clears
        /// unconditionally.
        /// </summary>
        internal static void Clear(HighwaysSave save = null) {
            if (save != null && owner != save) return;
            owner = null; target = null; road = null; armed = false; Waiting = false; Status = "";
        }
        internal static void Release() {
            if (Waiting) Debug.Log("[KerbinHighways] Startup terrain observation finished after " +
                (Time.realtimeSinceStartup - started).ToString("F2") + " s.");
            // The owner is kept but the wait is disarmed, so later Ticks return at once until
            // Begin runs again.
            armed = false; Waiting = false; Status = ""; target = null;
        }
        internal static void Tick(HighwaysSave save) {
            if (!armed || owner != save) return;
            if (!HighLogic.LoadedSceneIsFlight) {
                // Leaving flight while waiting wipes everything, owner included; if not yet
                // waiting, the wait stays armed for a flight scene.
                if (Waiting) Clear();
                return;
            }
            var v = FlightGlobals.ActiveVessel;
            // An unloaded vessel only postpones the check; the wait stays armed.
            if (v == null || !v.loaded) return;
            // The target is fixed when the wait starts, and a vessel switch ends the wait.
            if (target != null && target != v) { Release(); return; }
            if (!CanObserve(v.Landed, v.loaded) || v.mainBody == null || v.mainBody.bodyName != "Kerbin") { Release(); return; }
            try {
                var body = v.mainBody;
                var relative = body.GetRelSurfacePosition(v.GetWorldPos3D());
                if (target == null) {
                    double bestGap = double.PositiveInfinity;
                    foreach (var entry in save.Roads)
                        foreach (var s in entry.Value.Applied)
                            if (TryFormation(s, relative, out var height) && relative.magnitude - height < bestGap) {
                                bestGap = relative.magnitude - height; road = entry.Key;
                                formation = height; bridge = s.CutOnly;
                            }
                    if (road == null) { Release(); return; }
                    target = v; Waiting = true; started = Time.realtimeSinceStartup; nextCheck = 0f;
                }
                // Checks run at most every 0.1 s of unscaled time. They are skipped while the save
                // is restoring or while no native cuttings exist.
                if (Time.unscaledTime >= nextCheck && !save.IsRestoring && NativeCuttings.Count > 0) {
                    nextCheck = Time.unscaledTime + .1f;
                    if (NativeCuttings.CurrentField(body) != null) {
                        double natural = NativeCuttings.Natural(body, relative.normalized);
                        // The ground counts as a cutting when natural terrain rises more than 5 cm
                        // above the formation.
                        bool cutting = natural - formation > .05;
                        var roadInstance = KerbalKonstructs.API.getStaticInstanceByUUID(road);
                        bool roadReady = RoadVisibility.ModelReady(roadInstance);
                        // Probes within 24 around the natural surface point straight above the
                        // vessel's ground position.
                        bool localCutting = NativeCuttings.ReadyNear(body, body.transform.TransformPoint(relative.normalized * natural), 24f);
                        // A cut-only segment needs no fill surfaces.
                        bool localFills = bridge || Earthworks.HasCommittedSurfaces;
                        if (Ready(cutting, localCutting, localFills, roadReady)) { Release(); return; }
                        Status = cutting ? "Preparing nearby cutting collision loads…" : "Preparing road foundations load…";
                    }
                }
                // Gives a general message until the first real check sets a specific one.
                if (string.IsNullOrEmpty(Status)) Status = "Preparing nearby road terrain loads…";
            } catch (System.Exception e) {
                Debug.LogWarning("[KerbinHighways] Startup terrain status unavailable: " + e.GetBaseException().Message);
                Release();
            }
        }
    }
}
