/*
 * Keeps save-owned Kerbal Konstructs road statics active near the active vessel and inactive
 * farther away. It repairs their state through reflection on KK's private fields and methods.
 * LateUpdate snapshots the save's road ids, sorted by distance from the vessel's ground point,
 * every 0.5 s or on Request. It then works through them across frames, at most 128 per frame and
 * stopping after 2 ms. Each road in its own single-child group is re-anchored, marked wanted by
 * distance against the vessel's pack range plus 1.5 times KK's local group range, and passed to
 * Reconcile. ModelReady lets RoadStartupSafety ask whether a road is showing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace KerbinHighways {
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class RoadVisibility : MonoBehaviour {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// These reflected members are null when KK lacks them. Reconcile then throws if the
        /// activation members are missing, and LateUpdate does nothing without Range.
        /// </summary>
        static readonly FieldInfo Active = typeof(KerbalKonstructs.Core.StaticInstance).GetField("isActive", Flags);
        static readonly FieldInfo Group = typeof(KerbalKonstructs.Core.StaticInstance).GetField("groupCenter", Flags);
        static readonly FieldInfo MeshRoot = typeof(KerbalKonstructs.Core.StaticInstance).GetField("_mesh", Flags);
        static readonly FieldInfo Spawned = typeof(KerbalKonstructs.Core.StaticInstance).GetField("isSpawned", Flags);
        static readonly FieldInfo OriginalScale = typeof(KerbalKonstructs.Core.StaticInstance).GetField("origScale", Flags);
        static readonly MethodInfo Activate = typeof(KerbalKonstructs.Core.StaticInstance).GetMethod("Activate", Flags);
        static readonly MethodInfo Deactivate = typeof(KerbalKonstructs.Core.StaticInstance).GetMethod("Deactivate", Flags);
        static readonly FieldInfo Range = typeof(KerbalKonstructs.KerbalKonstructs).GetField("localGroupRange", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Starts true so the first frame sweeps at once; Request forces the next sweep early.
        /// </summary>
        static bool requested = true;
        HighwaysSave observed;
        /// <summary>
        /// Starting at -1 makes the first LateUpdate always reset for the current save.
        /// </summary>
        int generation = -1;
        readonly List<string> ids = new List<string>();
        readonly Dictionary<string, double> distances = new Dictionary<string, double>();
        readonly Stopwatch budget = new Stopwatch();
        int cursor, repairs;
        float nextSweep, nextError;
        internal static void Request() => requested = true;
        /// <summary>
        /// Only roads alone in a mod-owned group are touched. Both the instance and the group must
        /// be in the savegame, the names must match, and the group's only child must be this
        /// instance, so shared groups are never toggled.
        /// </summary>
        internal static bool Owns(KerbalKonstructs.Core.StaticInstance instance, KerbalKonstructs.Core.GroupCenter group) =>
            instance != null && group != null && instance.isInSavegame && group.isInSavegame &&
            KKAdapter.IsOwnedGroup(group.Group) && instance.Group == group.Group &&
            group.childInstances.Count == 1 && group.childInstances[0] == instance;
        internal static bool Reconcile(KerbalKonstructs.Core.StaticInstance instance, KerbalKonstructs.Core.GroupCenter group, bool wanted) {
            if (!Owns(instance, group) || instance.gameObject == null || group.gameObject == null) return false;
            // An inactive group is reactivated only when the road is wanted and the group's parent
            // is active; otherwise nothing changes and false is returned.
            if (!group.gameObject.activeInHierarchy) {
                bool parentActive = group.gameObject.transform.parent != null && group.gameObject.transform.parent.gameObject.activeInHierarchy;
                if (!wanted || !parentActive) return false;
                group.gameObject.SetActive(true);
            }
            if (Active == null || Activate == null || Deactivate == null) throw new NotSupportedException("KK activation lifecycle is unavailable.");
            bool changed = false;
            // Hands EnsureModel delegates to test for a mesh, read and write the spawned flag, and
            // restore a non-zero original scale. The last delegate forces activation by clearing
            // isActive and then calling Activate.
            if (wanted && Spawned != null && MeshRoot != null) changed |= VisibilityRecovery.EnsureModel(
                () => MeshRoot.GetValue(instance) as GameObject != null,
                () => (bool)Spawned.GetValue(instance),
                value => Spawned.SetValue(instance, value),
                () => { if (OriginalScale?.GetValue(instance) is Vector3 scale && scale != Vector3.zero) instance.gameObject.transform.localScale = scale; },
                () => { Active.SetValue(instance, false); Activate.Invoke(instance, null); });
            // The group, instance and object flags are repaired only when at least one of them
            // differs from wanted.
            if (group.isActive != wanted || (bool)Active.GetValue(instance) != wanted || instance.gameObject.activeSelf != wanted)
                changed |= RepairMismatch(instance, group, wanted);
            if (wanted) {
                var root = MeshRoot?.GetValue(instance) as GameObject;
                // If the model is still missing, activation is forced the same way. A model that
                // still fails to spawn throws, and LateUpdate logs it for that road.
                if (root == null) {
                    Active.SetValue(instance, false);
                    Activate.Invoke(instance, null);
                    root = MeshRoot?.GetValue(instance) as GameObject;
                    changed = true;
                    if (root == null) throw new InvalidOperationException("KK road root is active but its model did not spawn: " + instance.UUID);
                }
                // One RoadPresentation per instance object is added on first need and reused, so
                // its cached renderer lists survive between passes.
                var presentation = instance.gameObject.GetComponent<RoadPresentation>() ?? instance.gameObject.AddComponent<RoadPresentation>();
                changed |= presentation.Recover(instance, root);
            }
            return changed;
        }
        internal static bool ModelReady(KerbalKonstructs.Core.StaticInstance instance) {
            // Stays false until Reconcile has added a presentation and its essential renderers are
            // showing.
            if (instance == null || instance.gameObject == null || !instance.gameObject.activeInHierarchy) return false;
            var root = MeshRoot?.GetValue(instance) as GameObject;
            if (root == null || !root.activeInHierarchy) return false;
            var presentation = instance.gameObject.GetComponent<RoadPresentation>();
            return presentation != null && presentation.Ready;
        }
        static bool RepairMismatch(KerbalKonstructs.Core.StaticInstance instance, KerbalKonstructs.Core.GroupCenter group, bool wanted) =>
            VisibilityRecovery.Repair(
                wanted,
                () => new VisibilityRecovery.State { Group = group.isActive, Instance = (bool)Active.GetValue(instance), Object = instance.gameObject.activeSelf },
                group.SetInstancesEnabled,
                () => Activate.Invoke(instance, null),
                () => Deactivate.Invoke(instance, null),
                value => instance.gameObject.SetActive(value));
        public void LateUpdate() {
            var save = HighwaysSave.Current;
            var active = FlightGlobals.ActiveVessel;
            var body = FlightGlobals.currentMainBody;
            // Works only on Kerbin, and only while the active vessel orbits the current main body.
            if (save == null || active == null || body == null || body != active.mainBody || body.bodyName != "Kerbin" || Range == null) return;
            var pqs = body.pqsController;
            bool editorOpen = KerbalKonstructs.UI.StaticsEditorGUI.instance != null && KerbalKonstructs.UI.StaticsEditorGUI.instance.IsOpen();
            if (!VisibilityRecovery.Ready(HighLogic.LoadedSceneIsFlight, save.IsRestoring, MapView.MapIsEnabled, active.loaded, active.packed, pqs != null && pqs.isAlive, pqs != null && pqs.isActive, pqs != null && pqs.target != null, editorOpen)) return;
            // A different save or a reload drops the current pass and forces a fresh sweep.
            if (observed != save || generation != save.LoadGeneration) {
                observed = save; generation = save.LoadGeneration;
                ids.Clear(); cursor = 0; repairs = 0; requested = true;
            }
            // A new snapshot is taken only after the previous pass has finished, and not before
            // nextSweep unless one was requested.
            if (cursor >= ids.Count) {
                if (!requested && Time.unscaledTime < nextSweep) return;
                ids.Clear(); ids.AddRange(save.Roads.Keys);
                cursor = 0; repairs = 0;
                var relative = body.GetRelSurfacePosition(active.GetWorldPos3D());
                // Scaling the vessel's direction to the body radius makes road distance ignore
                // altitude.
                var radial = relative.normalized * body.Radius;
                distances.Clear();
                foreach (var id in ids) distances[id] = TerrainPriority.RoadDistance(save.Roads[id].Applied, radial);
                // Nearest roads come first, so they are repaired in the earliest frames of a pass.
                ids.Sort((a, b) => distances[a].CompareTo(distances[b]));
                requested = false; nextSweep = Time.unscaledTime + .5f;
            }
            var center = active.GetWorldPos3D();
            // For example, a pack distance of 2500 and a group range of 1000 give a range of 4000.
            double range = active.vesselRanges.flying.pack + Convert.ToDouble(Range.GetValue(null)) * 1.5;
            if (!VisibilityRecovery.Usable(center.sqrMagnitude, range)) return;
            budget.Restart();
            int examined = 0;
            // The post-increment caps a frame at 128 roads, counting skipped ones.
            while (cursor < ids.Count && examined++ < 128) {
                var id = ids[cursor++];
                // Ids removed from the save since the snapshot are skipped.
                if (!save.Roads.ContainsKey(id)) continue;
                try {
                    var instance = KerbalKonstructs.API.getStaticInstanceByUUID(id);
                    if (instance == null || instance.gameObject == null || instance.CelestialBody != body) continue;
                    var group = Group?.GetValue(instance) as KerbalKonstructs.Core.GroupCenter;
                    if (!Owns(instance, group) || group.gameObject == null) continue;
                    // A re-anchored group counts as a repair even when Reconcile changes nothing.
                    if (KKAdapter.ReanchorPrivateGroup(instance, group)) repairs++;
                    var relative = (Vector3d)group.gameObject.transform.position - center;
                    double distanceSquared = relative.sqrMagnitude;
                    // Usable filters out distances that cannot be trusted; InRange then decides
                    // whether the road should be active.
                    if (!VisibilityRecovery.Usable(distanceSquared, range)) continue;
                    bool wanted = VisibilityRecovery.InRange(distanceSquared, range);
                    if (Reconcile(instance, group, wanted)) repairs++;
                } catch (Exception e) {
                    // Warnings are limited to one every 30 s across all roads. The failing road is
                    // skipped and retried in the next pass.
                    if (Time.unscaledTime >= nextError) {
                        nextError = Time.unscaledTime + 30f;
                        Debug.LogWarning("[KerbinHighways] Visibility recovery for " + id + ": " + e.GetBaseException().Message);
                    }
                }
                // The 2 ms budget is checked after each road, so at least one road is handled per
                // frame however slow it is.
                if (budget.Elapsed.TotalMilliseconds >= 2) break;
            }
            // Logs once per completed pass: later frames return early until the next sweep, which
            // resets repairs.
            if (cursor == ids.Count && repairs > 0) Debug.Log("[KerbinHighways] Reconciled " + repairs + " road activation states after placement or terrain transition; " + ids.Count + " save-owned pieces checked.");
        }
    }
}
