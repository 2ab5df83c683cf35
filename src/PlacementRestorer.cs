/*
 * Rebuilds the Kerbal Konstructs statics and groups of the saved roads so the scene matches the
 * saved placements. Current placements of managed instances are captured by UUID and handed with
 * the saved states to PlacementPlan.Build, which yields UUIDs to remove, states to restore and
 * states to repaint. All group checks run before anything is removed, so a rejected save leaves
 * the scene as it was. Removal, group and instance reloading, anchor rebasing, the cache update, a
 * visibility request and repainting then follow in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using KerbalKonstructs.Modules;
using KerbalKonstructs.Modules.Career;
using UnityEngine;

namespace KerbinHighways
{
    internal static class PlacementRestorer
    {
        internal static void Restore(IDictionary<string, RoadState> roads)
        {
            // ToDictionary throws if two managed instances report the same UUID.
            var current = KKAdapter.ManagedInstances().ToDictionary(
                instance => instance.UUID,
                instance => KKAdapter.CapturePlacement(instance));
            // This lookup is how PlacementPlan.Build resolves saved definition ids: known ids
            // return their definition, and ids with the two recognised prefixes fail with an
            // add-on install message instead of the generic one.
            var plan = PlacementPlan.Build(roads, current, id =>
            {
                RoadDefinition definition;
                if (Catalogue.ById.TryGetValue(id, out definition)) return definition;
                if (id.StartsWith("CXK_", StringComparison.Ordinal))
                    throw new InvalidOperationException("This save uses CXK railway pieces. Install Kerbin Railways and CX Konstruction before loading it.");
                if (id.StartsWith("Services", StringComparison.Ordinal))
                    throw new InvalidOperationException("This save uses Kerbin Services. Install the Kerbin Services add-on alongside Kerbin Highways, then retry restore.");
                throw new InvalidOperationException("The saved road definition is unavailable: " + id);
            });
            // Holds the UUIDs about to be removed, so the check below can tell whether a saved
            // group will be emptied by this restore.
            var removedNow = new HashSet<string>(plan.Remove, StringComparer.Ordinal);
            // A saved group that already exists is accepted only if it is in the savegame and
            // every child is scheduled for removal; otherwise restoring would share it with an
            // unrelated object.
            foreach (RoadState state in plan.Restore)
            {
                GroupCenter savedGroup = KKAdapter.FindGroup(state.Placement.GroupName);
                if (savedGroup != null
                    && (!savedGroup.isInSavegame || savedGroup.childInstances.Any(child => !removedNow.Contains(child.UUID))))
                    throw new InvalidOperationException("A saved road group contains another object: " + savedGroup.Group);
            }
            foreach (string removeUuid in plan.Remove)
            {
                StaticInstance existing = API.getStaticInstanceByUUID(removeUuid);
                if (existing != null)
                {
                    // The group is read before RemoveStatic so it can still be dropped once the
                    // road has left it.
                    var removedGroup = KKAdapter.Member(existing, "groupCenter") as GroupCenter;
                    API.RemoveStatic(removeUuid);
                    KKAdapter.RemoveEmptyGroup(removedGroup);
                    RoadModule.NotifyGeometryChanged(removeUuid);
                }
            }
            foreach (RoadState state in plan.Restore)
            {
                PlacementSnapshot snapshot = state.Placement;
                // An existing group is reused only when its captured config matches the snapshot;
                // otherwise it is removed and reloaded below.
                GroupCenter group = KKAdapter.FindGroup(snapshot.GroupName);
                if (group != null)
                {
                    ConfigNode currentGroup = KKAdapter.CaptureGroup(group);
                    if (!snapshot.SameGroup(currentGroup))
                    {
                        KKAdapter.RemoveEmptyGroup(group);
                        group = null;
                    }
                }
                if (group == null)
                    CareerGroups.LoadGroup(snapshot.Group.CreateCopy());
                // Looked up again because LoadGroup returns nothing; a missing group after loading
                // is treated as failure.
                group = KKAdapter.FindGroup(snapshot.GroupName);
                if (group == null)
                    throw new InvalidOperationException("KK could not restore the saved road group.");
                CareerObjects.LoadBuilding(snapshot.Instance.CreateCopy());
                if (API.getStaticInstanceByUUID(state.Uuid) == null)
                    throw new InvalidOperationException("KK could not restore road " + state.Uuid);
                group.isActive = false;
            }
            int rebased = 0;
            // Covers every saved road, not just restored ones; only successful rebases are counted
            // for the log line.
            foreach (RoadState state in roads.Values)
            {
                StaticInstance road = API.getStaticInstanceByUUID(state.Uuid);
                if (road != null && KKAdapter.ReanchorPrivateGroup(road, KKAdapter.Member(road, "groupCenter") as GroupCenter))
                    rebased++;
            }
            if (rebased > 0)
                Debug.Log("[KerbinHighways] Rebased " + rebased + " private road anchors without moving their roads; native activation now follows each placement.");
            // The cache refresh is skipped only when there were neither saved nor managed roads.
            if (roads.Count > 0 || current.Count > 0)
                KerbalKonstructs.KerbalKonstructs.instance.UpdateCache();
            RoadVisibility.Request();

            foreach (RoadState roadState in plan.RefreshAppearance)
            {
                StaticInstance road = API.getStaticInstanceByUUID(roadState.Uuid);
                if (road == null || road.gameObject == null) continue;
                // The true argument includes inactive children, so modules under the groups
                // deactivated above are repainted too.
                foreach (RoadModule module in road.gameObject.GetComponentsInChildren<RoadModule>(true))
                    module.Repaint(roadState);
            }
        }
    }
}
