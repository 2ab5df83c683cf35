/*
 * Installs terrain cuttings into the Kerbal Konstructs map-decal system and reports on them.
 * Replace uses reflection to build a height-map wrapper and a decal instance for a body, and swaps
 * the instance's own decal for a RoadCuttingDecal that carries an EarthworkField. Only after that
 * does it exchange the static active list and refresh the affected terrain spheres. Update hands a
 * new field to an existing single-body record without a sphere reset, Clear removes every record,
 * and the status members read each record's CuttingMeshService.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbinHighways
{
    internal static class NativeCuttings
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, false by default, so raising it on one
        /// thread leaves height queries on other threads unaffected.
        /// </summary>
        [ThreadStatic] internal static bool Suppress;

        /// <summary>
        /// One installed cutting: the map and its database wrapper, the decal instance, and the
        /// modifier put in place of the instance's own decal; Remove destroys these in turn.
        /// </summary>
        private sealed class Owned
        {
            internal MapDecalInstance Instance;
            internal MapDecalsMap Wrapper;
            internal CuttingHeightMap Map;
            internal RoadCuttingDecal Modifier;
        }

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly ConstructorInfo Create = typeof(MapDecalInstance).GetConstructor(Flags, null, Type.EmptyTypes, null);
        private static readonly MethodInfo Register = typeof(DecalsDatabase).GetMethod("RegisterMap", Flags);
        private static readonly MethodInfo RemoveInstance = typeof(DecalsDatabase).GetMethod("DeleteMapDecalInstance", Flags);
        /// <summary>
        /// Replace and Clear only ever replace this list as a whole and never edit it in place, so
        /// a reader always iterates a complete set.
        /// </summary>
        private static List<Owned> active = new List<Owned>();

        internal static int Count { get { return active.Count; } }

        internal static EarthworkField CurrentField(CelestialBody body)
        {
            foreach (Owned item in active)
                if (item.Instance.CelestialBody == body) return item.Modifier.Field;
            return null;
        }

        /// <summary>
        /// Asks only the first record on this body that has a mesh service and returns its answer
        /// even when it is false; with no such record the result is false.
        /// </summary>
        internal static bool ReadyNear(CelestialBody body, Vector3 point, float radius = 24f)
        {
            foreach (Owned item in active)
                if (item.Instance.CelestialBody == body && item.Modifier.Meshes != null)
                    return item.Modifier.Meshes.ReadyNear(point, radius);
            return false;
        }

        internal static string Error
        {
            get
            {
                foreach (Owned item in active)
                    if (item.Modifier.Meshes != null && !string.IsNullOrEmpty(item.Modifier.Meshes.Error))
                        return item.Modifier.Meshes.Error;
                return "";
            }
        }

        internal static long ChangedVertices
        {
            get
            {
                long value = 0;
                foreach (Owned item in active) value += item.Modifier.Meshes == null ? 0 : item.Modifier.Meshes.Lowered;
                return value;
            }
        }

        internal static int Pending
        {
            get
            {
                int n = 0;
                foreach (Owned item in active) if (item.Modifier.Meshes != null) n += item.Modifier.Meshes.Pending;
                return n;
            }
        }

        /// <summary>
        /// Brings this body's modifiers back to work after a terrain transition. A modifier without
        /// a field is skipped, and an inactive one is reactivated only under an active parent. A
        /// missing mesh service is created from the modifier's field and body before loaded quads
        /// are requeued.
        /// </summary>
        internal static void ReconcileLoadedQuads(CelestialBody body)
        {
            foreach (Owned item in active)
            {
                RoadCuttingDecal modifier = item.Modifier;
                if (modifier == null || modifier.Body != body || modifier.Field == null) continue;

                if (!modifier.gameObject.activeInHierarchy)
                {
                    // Restore only this owner, and only beneath an active parent.
                    bool parentActive = modifier.transform.parent != null
                        && modifier.transform.parent.gameObject.activeInHierarchy;
                    if (!parentActive) continue;
                    modifier.gameObject.SetActive(true);
                }
                if (modifier.Meshes == null)
                {
                    CuttingMeshService service = modifier.gameObject.AddComponent<CuttingMeshService>();
                    service.Field = modifier.Field;
                    service.Body = body;
                    modifier.Meshes = service;
                }
                modifier.Meshes.enabled = true;
                int queued = modifier.Meshes.ReconcileLoadedQuads();
                if (queued > 0)
                    UnityEngine.Debug.Log("[KerbinHighways] Reconnected " + queued + " loaded terrain patches to the cutting worker queue after a terrain transition.");
            }
        }

        /// <summary>
        /// The previous value is restored in finally, so an exception or a nested call leaves the
        /// flag as it was; an outer call still sees true after an inner one returns.
        /// </summary>
        internal static double Natural(CelestialBody body, Vector3d direction)
        {
            bool old = Suppress;
            try { Suppress = true; return body.pqsController.GetSurfaceHeight(direction); }
            finally { Suppress = old; }
        }

        /// <summary>
        /// Inverts the rotation that takes centre's direction to world up, so world right and
        /// forward become perpendicular tangent axes at centre. Example: a centre on +Y gives the
        /// identity, so x is right and z is forward.
        /// </summary>
        internal static void Axes(Vector3d centre, out Vector3d x, out Vector3d z)
        {
            Quaternion cube = Quaternion.FromToRotation((Vector3)centre.normalized, Vector3.up);
            Quaternion tile = Quaternion.Inverse(cube);
            x = tile * Vector3.right;
            z = tile * Vector3.forward;
        }

        /// <summary>
        /// An iterator whose yields are progress markers only: a cell index every 32 columns and
        /// the row number after each row. The tile fills only as the caller advances the iterator.
        /// </summary>
        internal static IEnumerable<int> Sample(CuttingTile tile, EarthworkField field, Func<Vector3d, double> natural)
        {
            for (int y = 0; y < CuttingTile.Resolution; y++)
            {
                for (int x = 0; x < CuttingTile.Resolution; x++)
                {
                    Vector3d direction = tile.Direction(x, y);
                    double n = natural(direction);
                    // Taking the minimum means the field can lower terrain but never raise it:
                    // natural 600.4 and field 598.0 give target 598.0, a 2.4 cut.
                    double target = Math.Min(n, field.Height(direction * tile.BodyRadius, n));
                    int index = y * CuttingTile.Resolution + x;
                    tile.Heights[index] = (float)(target - tile.BodyRadius);
                    // A cell counts as cut only when it is lowered by more than 0.005; after that,
                    // HasCut stays true for the rest of the pass.
                    tile.Alpha[index] = n - target > 0.005 ? 1f : 0f;
                    tile.HasCut |= tile.Alpha[index] > 0f;
                    if (n - target > tile.MaxDepth) { tile.MaxDepth = n - target; tile.ProbeDirection = direction; tile.ProbeNatural = n; tile.ProbeTarget = target; }
                    if (x % 32 == 31) yield return index;
                }
                yield return y;
            }
        }

        /// <summary>
        /// Takes the incremental path only when the set holds exactly one record and it is on this
        /// body: the modifier gets the new field and its mesh service invalidates nearby patches.
        /// No records, several records, or one record on another body all go through Replace.
        /// </summary>
        internal static void Update(CelestialBody body, IEnumerable<CuttingTile> tiles, EarthworkField field, EarthworkUpdate update)
        {
            if (active.Count == 1 && active[0].Instance.CelestialBody == body)
            {
                RoadCuttingDecal modifier = active[0].Modifier;
                modifier.Field = field;
                int invalidated = modifier.Meshes == null ? 0 : modifier.Meshes.UpdateField(field, update);
                UnityEngine.Debug.Log("[KerbinHighways] Incremental cutting update: " + invalidated
                    + " nearby terrain patches invalidated; existing controller retained; no sphere reset.");
                return;
            }
            Replace(body, tiles, field);
        }

        internal static void Replace(CelestialBody body, IEnumerable<CuttingTile> tiles, EarthworkField field)
        {
            BurstCuttingCompatibility.Register();
            // Build the replacement set before touching the live set. A failure must not leave
            // the previous cutting set missing while a partly built set is still installed.
            List<Owned> replacement = new List<Owned>();
            try
            {
                // The probe is centred on the start of the field's first segment, so a field with
                // no segments throws here before anything is built, which leaves the live set
                // untouched.
                CuttingTile terrainProbe = new CuttingTile { Centre = field.Segments[0].A, BodyRadius = body.Radius, HasCut = true };
                CuttingTile[] ownershipProbes = new[] { terrainProbe };
                foreach (CuttingTile sampleTile in ownershipProbes)
                {
                    if (!sampleTile.HasCut) continue;
                    Owned owner = new Owned();
                    // The record is added before its parts are created, so a failure part-way
                    // through still lets the catch destroy whatever was already made.
                    replacement.Add(owner);
                    owner.Map = ScriptableObject.CreateInstance<CuttingHeightMap>();
                    owner.Map.Tile = sampleTile;
                    owner.Wrapper = ScriptableObject.CreateInstance<MapDecalsMap>();
                    // A fresh name for each wrapper keeps it from colliding with an earlier map in
                    // the database's name lookup, which Remove relies on.
                    owner.Wrapper.Name = "KH_CutMap_" + Guid.NewGuid().ToString("N");
                    owner.Wrapper.UseAsHeighMap = true;
                    typeof(MapDecalsMap).GetField("map", Flags).SetValue(owner.Wrapper, owner.Map);
                    typeof(MapDecalsMap).GetField("isHeightMap", Flags).SetValue(owner.Wrapper, true);
                    Register.Invoke(null, new object[] { owner.Wrapper });
                    owner.Instance = (MapDecalInstance)Create.Invoke(null);
                    MapDecalInstance instance = owner.Instance;

                    // The map decal created by KK is replaced by the cutting modifier.
                    PQSMod_MapDecal original = (PQSMod_MapDecal)KKAdapter.Member(instance, "mapDecal");
                    original.modEnabled = false;
                    RoadCuttingDecal modifier = original.gameObject.AddComponent<RoadCuttingDecal>();
                    owner.Modifier = modifier;
                    if (replacement.Count == 1) { modifier.Field = field; modifier.BodyRadius = body.Radius; modifier.Body = body; }
                    // The instance is pointed at the new modifier before the original is
                    // destroyed; Destroy itself takes effect at the end of the frame.
                    typeof(MapDecalInstance).GetField("mapDecal", Flags).SetValue(instance, modifier);
                    UnityEngine.Object.Destroy(original);

                    instance.Name = "KH_Cut_" + Guid.NewGuid().ToString("N");
                    instance.Group = "KerbinHighways";
                    instance.CelestialBody = body;
                    // Latitude and longitude treat Y as the polar axis: a centre on +Y gives
                    // latitude 90, and a centre on +Z gives longitude 90.
                    instance.Latitude = Math.Asin(sampleTile.Centre.normalized.y) * 180 / Math.PI;
                    instance.Longitude = Math.Atan2(sampleTile.Centre.z, sampleTile.Centre.x) * 180 / Math.PI;
                    instance.Radius = CuttingTile.Radius;
                    instance.HeightMapName = owner.Wrapper.Name;
                    instance.ColorMapName = "None";
                    instance.UseAbsolut = true;
                    instance.AbsolutOffset = 0f;
                    instance.HeightMapDeformity = 1;
                    instance.UseAlphaHeightSmoothing = true;
                    instance.SmoothHeight = 0.002f;
                    instance.CullBlack = false;
                    instance.RemoveScatter = true;
                    instance.Order = 100001;
                    instance.isInSavegame = false;
                    instance.Update(false);
                    // Verify that the decal sits where its map was sampled.
                    {
                        // Both positions are projected onto the body radius before they are
                        // compared, so only horizontal disagreement counts. More than 0.25 throws,
                        // and the catch then removes this partial set while the previous set stays
                        // active.
                        Vector3d targetLocal = sampleTile.Centre.normalized * body.Radius;
                        Vector3d offset = (Vector3d)modifier.position;
                        offset = offset.normalized * body.Radius - targetLocal;
                        double errorMetres = offset.magnitude;
                        if (errorMetres > 0.25)
                            throw new InvalidOperationException("KK cutting placement differs from its sampled map by " + errorMetres.ToString("F2") + " m.");
                    }
                }
            }
            catch { Remove(replacement); throw; }
            List<Owned> old = active;
            active = replacement;
            // The old set's body is read before removal, so a set on another body is refreshed too.
            CelestialBody previous = old.Count > 0 && (object)old[0].Instance != null ? old[0].Instance.CelestialBody : null;
            Remove(old);
            if (replacement.Count > 0 || old.Count > 0) Refresh(body);
            if (previous != null && previous != body && previous.pqsController != null) Refresh(previous);
        }


        /// <summary>
        /// In flight, when this is the current main body, the sphere is retargeted to the active
        /// vessel if there is one and restarted in place; otherwise it is rebuilt.
        /// </summary>
        private static void Refresh(CelestialBody body)
        {
            PQS sphere = body.pqsController;

            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.currentMainBody == body)
            {
                if (FlightGlobals.ActiveVessel != null)
                    sphere.SetTarget(FlightGlobals.ActiveVessel.transform);
                sphere.ResetSphere();
                sphere.ForceStart();
            }
            else sphere.RebuildSphere();

            UnityEngine.Debug.Log("[KerbinHighways] Cutting terrain refresh: started=" + sphere.isStarted
                + ", alive=" + sphere.isAlive + ", active=" + sphere.isActive + ", maps=" + active.Count);
        }

        /// <summary>
        /// Totals every record's counters and appends each mesh service's queue report, anchored at
        /// the active vessel projected to the body radius, or at zero without a vessel. Only the
        /// first record's cache report is added.
        /// </summary>
        internal static string ReadReport()
        {
            long native = 0, changed = 0, queries = 0, changedQueries = 0, uploads = 0;
            foreach (Owned o in active)
            {
                RoadCuttingDecal modifier = o.Modifier;
                native += modifier.VertexReads;
                changed += modifier.Meshes == null ? 0 : modifier.Meshes.Lowered;
                queries += modifier.QueryReads;
                changedQueries += modifier.ChangedQueries;
                if (modifier.Meshes != null) uploads += modifier.Meshes.Uploaded;
            }
            string queues = "";
            foreach (Owned o in active)
            {
                if (o.Modifier.Meshes != null)
                {
                    CelestialBody body = o.Modifier.Body;
                    Vessel vessel = FlightGlobals.ActiveVessel;
                    Vector3d anchor = vessel == null ? Vector3d.zero
                        : body.GetRelSurfacePosition(vessel.GetWorldPos3D()).normalized * body.Radius;
                    queues += "; " + o.Modifier.Meshes.QueueReport(anchor);
                }
            }
            return changed + " refined terrain vertices lowered in " + uploads + " uploaded meshes; " +
                native + " native vertices preserved; " + changedQueries + " / " +
                queries + " height queries lowered; pending meshes=" + Pending
                + (active.Count > 0 && active[0].Modifier.Meshes != null ? active[0].Modifier.Meshes.CacheReport : "") + queues;
        }

        /// <summary>
        /// Disables the decal, unregisters and destroys the instance's object, drops the wrapper
        /// from both database collections, then destroys the wrapper and the map. Each part is
        /// checked first, so a half-built record from a failed Replace can be passed in.
        /// </summary>
        private static void Remove(List<Owned> items)
        {
            foreach (Owned item in items)
            {
                if ((object)item.Instance != null)
                {
                    PQSMod decal = KKAdapter.Member(item.Instance, "mapDecal") as PQSMod;
                    if (decal != null) decal.modEnabled = false;
                    RemoveInstance.Invoke(null, new object[] { item.Instance });
                    GameObject go = KKAdapter.Member(item.Instance, "gameObject") as GameObject;
                    if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
                }
                if (item.Wrapper != null)
                {
                    IDictionary lookup = typeof(DecalsDatabase).GetField("heightMapList", Flags).GetValue(null) as IDictionary;
                    // The name is removed only while it still maps to this wrapper, so a different
                    // map registered under the same name is left alone.
                    if (lookup != null && (object)lookup[item.Wrapper.Name] == (object)item.Wrapper) lookup.Remove(item.Wrapper.Name);
                    var all = typeof(DecalsDatabase).GetField("allHeightMaps", Flags).GetValue(null) as IList;
                    if (all != null) all.Remove(item.Wrapper);
                    UnityEngine.Object.Destroy(item.Wrapper);
                }
                if (item.Map != null) UnityEngine.Object.Destroy(item.Map);
            }
        }

        /// <summary>
        /// Detaches the list and gathers the bodies before Remove destroys the instances; the set
        /// refreshes each body that has a terrain sphere once, however many records it had.
        /// </summary>
        internal static void Clear()
        {
            List<Owned> old = active;
            active = new List<Owned>();
            HashSet<CelestialBody> bodies = new HashSet<CelestialBody>();
            foreach (Owned item in old) if ((object)item.Instance != null && item.Instance.CelestialBody != null) bodies.Add(item.Instance.CelestialBody);
            Remove(old);
            foreach (CelestialBody body in bodies) if (body.pqsController != null) Refresh(body);
        }
    }

}
