using System;
using System.Collections;
using System.Collections.Generic;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbinHighways
{
    /// <summary>
    /// The save-local road state of the loaded game: every road this save owns, keyed by KK UUID,
    /// with its links, sign, toll, earthworks and placement. Roads are restored into KK after each
    /// load and their placements captured again on each save.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT)]
    public sealed class HighwaysSave : ScenarioModule
    {
        /// <summary>
        /// Schema written by this code. Saves from before 6 have their earthwork heights moved to
        /// the current clearance on load; a save without a number counts as the oldest.
        /// </summary>
        const int Schema = 6;
        static int loads;
        readonly List<KeyValuePair<string, GroupCenter>> removals = new List<KeyValuePair<string, GroupCenter>>();
        int removalFrame;
        Coroutine restore;

        internal static HighwaysSave Current { get; set; }
        internal readonly Dictionary<string, RoadState> Roads = new Dictionary<string, RoadState>();
        /// <summary>
        /// Raised on every load, counted across save objects, so an observer can tell a reload of
        /// the same save from no change.
        /// </summary>
        internal int LoadGeneration { get; private set; }
        internal bool IsRestoring { get; private set; }
        internal string RestoreError { get; private set; } = "";
        internal bool AutoCentreCamera { get; set; } = true;

        /// <summary>
        /// Returns null for a null instance, without a loaded save, or for a piece with no
        /// catalogue definition. A new state takes its definition's sign kind and board.
        /// </summary>
        internal static RoadState State(StaticInstance instance)
        {
            if (instance == null || Current == null) return null;
            RoadDefinition definition = Catalogue.Find(instance);
            if (definition == null) return null;
            RoadState state;
            if (!Current.Roads.TryGetValue(instance.UUID, out state))
            {
                state = new RoadState { Uuid = instance.UUID, Definition = definition.Id };
                SignDesign.Initialize(state, definition);
                Current.Roads[instance.UUID] = state;
            }
            return state;
        }

        internal static void Disconnect(string uuid)
        {
            if (Current != null) RoadRegistry.Disconnect(Current.Roads, uuid);
        }

        /// <summary>
        /// Clears one end's link and the partner's link back to that end. Links read
        /// "uuid:connector", and a UUID holds no colon.
        /// </summary>
        internal static void DisconnectEnd(string uuid, string end)
        {
            RoadState state, partner;
            string target, back;
            if (Current == null || !Current.Roads.TryGetValue(uuid, out state) || !state.Connections.TryGetValue(end, out target)) return;
            state.Connections.Remove(end);
            int split = target.IndexOf(':');
            if (split < 0 || !Current.Roads.TryGetValue(target.Substring(0, split), out partner)) return;
            string theirs = target.Substring(split + 1);
            if (partner.Connections.TryGetValue(theirs, out back) && back == uuid + ":" + end) partner.Connections.Remove(theirs);
        }

        /// <summary>
        /// Runs after the current frame, once KK has let go of the static, so its private group is
        /// empty by then. The state may have been removed already.
        /// </summary>
        internal void QueueRemoval(string uuid, GroupCenter group)
        {
            removals.Add(new KeyValuePair<string, GroupCenter>(uuid, group));
            removalFrame = Time.frameCount;
        }

        public override void OnLoad(ConfigNode node)
        {
            Current = this;
            LoadGeneration = ++loads;
            Roads.Clear();
            int schema;
            int.TryParse(node.GetValue("Schema"), out schema);
            foreach (ConfigNode road in node.GetNodes("ROAD"))
            {
                RoadState state = RoadState.Load(road);
                foreach (EarthSegment segment in state.Applied) Earthworks.MigrateClearance(segment, schema);
                Roads[state.Uuid] = state;
            }
            // A missing value keeps the camera centring on; one that cannot be parsed turns it off.
            bool centre;
            AutoCentreCamera = !node.HasValue("AutoCentreCamera") || bool.TryParse(node.GetValue("AutoCentreCamera"), out centre) && centre;
            BeginRestore();
        }

        /// <summary>
        /// Placements are captured again first, so a piece moved since its last snap comes back
        /// where it is now. While a restore is running or has failed, KK does not hold this save's
        /// roads, so the loaded placements are written back unchanged.
        /// </summary>
        public override void OnSave(ConfigNode node)
        {
            if (!IsRestoring && string.IsNullOrEmpty(RestoreError))
                foreach (RoadState state in Roads.Values)
                {
                    StaticInstance instance = API.getStaticInstanceByUUID(state.Uuid);
                    // Only a piece in its own private group can be restored from a placement.
                    if (instance == null || !KKAdapter.IsOwnedGroup(instance.Group)) continue;
                    try { state.Placement = KKAdapter.CapturePlacement(instance); }
                    catch (Exception e) { Debug.LogWarning("[KerbinHighways] Kept the last saved placement of " + state.Uuid + ": " + e.GetBaseException().Message); }
                }
            foreach (RoadState state in Roads.Values) node.AddNode(state.Save());
            node.AddValue("AutoCentreCamera", AutoCentreCamera);
            node.AddValue("Schema", Schema);
        }

        /// <summary>
        /// Also the retry after a failed restore. The editor stays locked while IsRestoring is set,
        /// and shows RestoreError afterwards when the restore threw.
        /// </summary>
        internal void BeginRestore()
        {
            RestoreError = "";
            IsRestoring = true;
            if (restore != null) StopCoroutine(restore);
            restore = StartCoroutine(Restore());
        }

        IEnumerator Restore()
        {
            // KK loads its statics and the flight its active vessel during the first frames of the
            // scene; one more frame lets the statics' modules start before they are replaced.
            while (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready || KerbalKonstructs.KerbalKonstructs.instance == null || FlightGlobals.ActiveVessel == null)
                yield return null;
            yield return null;
            try { PlacementRestorer.Restore(Roads); }
            catch (Exception e)
            {
                RestoreError = e.GetBaseException().Message;
                Debug.LogError("[KerbinHighways] Road restore failed: " + RestoreError);
            }
            IsRestoring = false;
            restore = null;
            RoadStartupSafety.Begin(this);
            Earthworks.Rebuild();
        }

        public void Update()
        {
            RoadStartupSafety.Tick(this);
            if (removals.Count == 0 || removalFrame >= Time.frameCount) return;
            foreach (KeyValuePair<string, GroupCenter> removal in removals.ToArray())
            {
                RoadRegistry.Remove(Roads, removal.Key);
                KKAdapter.RemoveEmptyGroup(removal.Value);
            }
            removals.Clear();
        }

        public void OnDestroy()
        {
            RoadStartupSafety.Clear(this);
        }
    }
}
