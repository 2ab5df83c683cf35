/*
 * Once per second of unscaled time during flight on Kerbin, asks NativeCuttings to reconcile the
 * loaded terrain quads. It only does so outside map view, when a save exists that is not
 * restoring, and when the body's PQS controller is alive, active and has a target. Exceptions are
 * caught and logged at most once every 30 seconds. CuttingRecoveryPolicy.Moved reports whether a
 * patch pose shifted beyond small tolerances.
 */
using System;
using UnityEngine;

namespace KerbinHighways
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class CuttingRecovery : MonoBehaviour
    {
        private float next;
        private float nextError;
        public void LateUpdate()
        {
            if (Time.unscaledTime < next)
                return;
            next = Time.unscaledTime + 1f;
            var save = HighwaysSave.Current;
            var body = FlightGlobals.currentMainBody;
            if (!HighLogic.LoadedSceneIsFlight || MapView.MapIsEnabled || save == null || save.IsRestoring || body == null || body.bodyName != "Kerbin")
                return;
            var pqs = body.pqsController;
            if (pqs == null || !pqs.isAlive || !pqs.isActive || pqs.target == null)
                return;
            try { NativeCuttings.ReconcileLoadedQuads(body); }
            catch (Exception e)
            {
                if (Time.unscaledTime < nextError)
                    return;
                nextError = Time.unscaledTime + 30f;
                Debug.LogWarning("[KerbinHighways] Cutting patch recovery: " + e.GetBaseException().Message);
            }
        }
    }

    internal static class CuttingRecoveryPolicy
    {
        /// <summary>
        /// The thresholds are squared: the origin must move more than 0.01 units, or any basis axis
        /// must change by more than 0.0001 units.
        /// </summary>
        internal static bool Moved(TerrainPatchFrame.Pose before, TerrainPatchFrame.Pose after)
        {
            return (before.Origin - after.Origin).sqrMagnitude > 0.0001 ||
                (before.Basis.X - after.Basis.X).sqrMagnitude > 0.00000001 ||
                (before.Basis.Y - after.Basis.Y).sqrMagnitude > 0.00000001 ||
                (before.Basis.Z - after.Basis.Z).sqrMagnitude > 0.00000001;
        }
    }
}
