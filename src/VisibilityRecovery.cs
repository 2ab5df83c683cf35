/*
 * Provides stateless helpers for restoring a road model's visibility. The caller supplies every
 * read and write of game state as a delegate, so the helpers only decide and order the steps.
 * Ready and the distance checks decide whether recovery should run. EnsureModel guarantees that a
 * model exists and is marked spawned. Repair then brings the group, instance and object flags to
 * the wanted value in that order.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KerbinHighways {
    internal static class VisibilityRecovery {
        internal struct State {
            internal bool Group;
            internal bool Instance;
            internal bool Object;
        }
        internal static bool Ready(bool flight,bool restoring,bool map,bool loaded,bool packed,
            bool sphereAlive,bool sphereActive,bool target,bool editing) {
            return flight && !restoring && !map && loaded && !packed && sphereAlive && sphereActive && target
                && !editing;
        }
        /// <summary>
        /// NaN fails the comparisons, so a NaN distance or range is rejected along with negative,
        /// infinite or non-positive values.
        /// </summary>
        internal static bool Usable(double distanceSquared,double range) {
            return distanceSquared >= 0 && !double.IsInfinity(distanceSquared)
                && range > 0 && !double.IsInfinity(range);
        }
        internal static bool InRange(double distanceSquared,double range) {
            // Comparing squared values avoids a square root; a range of 50 accepts any
            // distanceSquared below 2500.
            return Usable(distanceSquared,range) && distanceSquared < range*range;
        }
        internal static bool AnchorNeedsMove(double distanceSquared) {
            // 1000000 is 1000 squared, so this is true only beyond 1000 units.
            return Usable(distanceSquared,1000) && distanceSquared > 1000000;
        }
        internal static Vector3d AnchorRadial(Vector3d road,double radius) {
            return road.normalized * radius;
        }
        internal static double AnchorAltitude(Vector3d road,double radius) {
            // For a magnitude of 600010 and a radius of 600000, the result is 9.
            return road.magnitude - radius - 1;
        }
        internal static bool EnsureModel(Func<bool> exists,Func<bool> spawned,Action<bool> setSpawned,
            Action resetScale,Action build) {
            // An existing model only needs its spawned flag set. The method returns true only when
            // it changed something.
            if (exists()) {
                if (spawned()) return false;
                setSpawned(true);
                return true;
            }
            // A spawned flag with no model is stale, so the scale is reset and the flag cleared
            // before rebuilding.
            if (spawned()) {
                resetScale();
                setSpawned(false);
            }
            build();
            if (!exists()) throw new InvalidOperationException(
                "KK activation completed without a road model.");
            return true;
        }
        internal static bool Repair(bool wanted,Func<State> read,Action<bool> group,Action activate,
            Action deactivate,Action<bool> root) {
            bool changed = false;
            State state = read();
            // State is re-read after each change because one action can alter the flags checked
            // after it.
            if (state.Group != wanted) { group(wanted); changed = true; state = read(); }
            if (state.Instance != wanted) {
                if (wanted) activate(); else deactivate();
                changed = true; state = read();
            }
            if (state.Object != wanted) { root(wanted); changed = true; }
            return changed;
        }
    }
}
