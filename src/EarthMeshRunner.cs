/*
 * Applies road earthworks to a celestial body in stages, driven by a Unity coroutine. Begin
 * cancels any running build and can start a background hard reset of the caches. It then asks
 * EarthworkUpdate.Plan which roads changed and starts Pump over either ResetOnly or Build. Build
 * waits for the reset, computes fill geometry on a worker task, and builds embankment objects
 * under a staging root a few per frame. It then moves each road's new root under the applied root
 * and spot-checks colliders and cutting clearance. Steps share state through the staging, applied,
 * committed and roadRoots fields and through the static fill cache and reset task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KerbalKonstructs.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace KerbinHighways
{
    /// <summary>
    /// Its coroutines run on this component, so StopAllCoroutines in Cancel ends whichever Pump is
    /// active.
    /// </summary>
    public sealed class EarthMeshRunner : MonoBehaviour
    {
        /// <summary>
        /// Road sources of the last finished build, keyed by id, used as the baseline for
        /// EarthworkUpdate.Plan. Build replaces it only at commit, so a cancelled or failed build
        /// keeps the old baseline.
        /// </summary>
        Dictionary<string, EarthSegment[]> committed = new();
        /// <summary>
        /// One child object per committed road under applied. At commit, entries for changed or
        /// removed ids are disposed and the fresh roots are added.
        /// </summary>
        readonly Dictionary<string, GameObject> roadRoots = new();
        /// <summary>
        /// applied is the committed root attached to the body. staging is the root of a build in
        /// progress, or null when none is pending, and Cancel disposes it.
        /// </summary>
        GameObject applied, staging;
        /// <summary>
        /// Token source passed to the worker tasks of the current build; Cancel signals and
        /// disposes it.
        /// </summary>
        CancellationTokenSource geometryCancel;
        internal string Status = "";
        /// <summary>
        /// Emptied by Begin and set when a step throws or the runtime checks fail.
        /// </summary>
        internal string Error = "";
        /// <summary>
        /// Static so completed disk reads outlive this component. A hard reset retires it, and
        /// AwaitCacheReset installs a fresh one once that reset finishes.
        /// </summary>
        static FillGeometryCache fillCache;
        /// <summary>
        /// Static, so resets started from any instance form a chain: each new reset task first
        /// waits for the one stored here.
        /// </summary>
        static Task<int> cacheResetWork;
        internal bool IsBuilding;
        internal bool HighlightFill;

        /// <summary>
        /// Folder under the game root's GameData/KerbinHighways/PluginData; for example,
        /// "FillCache" for fill entries and "TerrainCache" for cutting entries.
        /// </summary>
        static string CacheDirectory(string name) => System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
            "KerbinHighways", "PluginData", name);

        public void Awake()
        {
            // Keep completed disk reads across earthwork runs and save switches.
            fillCache ??= new(CacheDirectory("FillCache"));
        }
        /// <summary>
        /// True only while a committed root exists and is active; Build activates applied at
        /// commit.
        /// </summary>
        internal bool HasCommittedSurfaces => applied != null && applied.activeSelf;
        /// <summary>
        /// The flag is also read at commit, so embankments built later pick it up, while existing
        /// ones are updated here.
        /// </summary>
        internal void SetHighlight(bool enabled)
        {
            HighlightFill = enabled;
            if (applied != null)
                foreach (var owner in applied.GetComponentsInChildren<EmbankmentMesh>()) owner.Highlight(enabled);
        }

        /// <summary>
        /// Stops the running build but leaves applied, committed and roadRoots as they were, so the
        /// last committed earthworks stay in place.
        /// </summary>
        internal void Cancel()
        {
            // The source is signalled before it is disposed and then set to null, so a second
            // Cancel does nothing here.
            if (geometryCancel != null) { geometryCancel.Cancel(); geometryCancel.Dispose(); geometryCancel = null; }
            StopAllCoroutines();
            // Disposing the staging root here removes the unfinished hierarchy even when the
            // stopped coroutine never reaches Build's finally block.
            Dispose(staging); staging = null;
            IsBuilding = false;
        }

        /// <summary>
        /// Full teardown: with committed emptied, the next Plan sees every road as new, and with
        /// applied gone the next Build runs as an initial build.
        /// </summary>
        internal void Clear()
        {
            Cancel();
            Dispose(applied); applied = null;
            committed.Clear(); roadRoots.Clear();
        }

        public void OnDestroy() => Clear();

        /// <summary>
        /// Deactivating first takes the hierarchy out of rendering and physics at once, because
        /// Object.Destroy completes later. GetComponentsInChildren with true includes inactive
        /// children, so every embankment under the root is released. A null root is ignored.
        /// </summary>
        internal static void Dispose(GameObject root)
        {
            if (root == null) return;
            root.SetActive(false);
            foreach (var owner in root.GetComponentsInChildren<EmbankmentMesh>(true)) owner.Release();
            Object.Destroy(root);
        }

        /// <summary>
        /// force is passed on to Plan, and hardReset implies force. A hard reset also removes every
        /// generated object and both disk cache folders before rebuilding.
        /// </summary>
        internal void Begin(CelestialBody body, Dictionary<string, EarthSegment[]> roads, bool force = false,
            bool hardReset = false)
        {
            // Cancelling first ensures no two builds share the staging root or the token source.
            Cancel();
            Error = "";
            if (hardReset)
            {
                // Clear already calls Cancel again, which is harmless because geometryCancel and
                // staging are null by now.
                Clear();
                NativeCuttings.Clear();
                StaticGroundMaterial.ClearSamplingCache();
                // The retired cache is not replaced here; AwaitCacheReset creates the new one once
                // this reset has finished.
                fillCache?.Retire();
                var cuts = CuttingMeshService.RetireSharedCache();
                // The previous reset task is captured so the new task runs only after it ends. Its
                // fault is swallowed because this newer reset clears the same folders again.
                var previous = cacheResetWork;
                var fillDirectory = CacheDirectory("FillCache");
                var cutDirectory = CacheDirectory("TerrainCache");
                // The task returns the sum of both Clear results, which is logged as cache entries
                // removed. For example, 3 from the fill folder and 5 from the cutting folder give
                // 8.
                cacheResetWork = Task.Run(() =>
                {
                    if (previous != null)
                    {
                        try { previous.GetAwaiter().GetResult(); } catch (Exception) { }
                    }
                    // The retired cutting cache is flushed before the cutting folder is cleared.
                    cuts?.Flush();
                    return TerrainCacheFiles.Clear(fillDirectory, ".khf") + TerrainCacheFiles.Clear(cutDirectory, ".khc");
                });
                // Reading Exception marks a fault as observed. Whoever awaits the task later still
                // gets the fault rethrown from GetResult.
                cacheResetWork.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
            // Compares the committed baseline with the requested roads to get changed, removed and
            // reused pieces.
            var update = EarthworkUpdate.Plan(committed, roads, force || hardReset);
            // Without a hard reset, an empty plan returns at once: no coroutine starts and
            // IsBuilding stays false. A hard reset always continues, so its background clearing is
            // awaited and logged.
            if (update.Empty && !hardReset)
            {
                Status = $"Earthworks unchanged; reused {update.Reused} road pieces.";
                return;
            }

            IsBuilding = true;
            Status = $"Updating {update.Changed.Count} road pieces; reusing {update.Reused} unchanged pieces…";
            // With no sources only the reset is awaited, because Build reads
            // Sources.Values.First() and all[0] and needs at least one section.
            StartCoroutine(Pump((update.Sources.Count == 0 ? ResetOnly() : Build(body, update)).GetEnumerator()));
        }

        /// <summary>
        /// Yields int.MinValue, which Pump treats as waiting, once per frame until the reset task
        /// completes. It ends immediately when no reset is pending.
        /// </summary>
        IEnumerable<int> AwaitCacheReset()
        {
            var reset = cacheResetWork;
            if (reset == null) yield break;
            Status = "Removing all generated terrain and clearing fill/cutting caches…";
            while (!reset.IsCompleted) yield return int.MinValue;
            // A newer hard reset may have replaced the task while this one was awaited; only the
            // run that awaited the current task swaps in a fresh fill cache and clears the field,
            // so a later reset is not treated as finished. This happens before the result is
            // read, so a failed clear fails this run but still ends the reset, and later builds
            // neither rethrow its fault nor use the retired fill cache.
            bool current = ReferenceEquals(cacheResetWork, reset);
            if (current)
            {
                fillCache = new(CacheDirectory("FillCache"));
                cacheResetWork = null;
            }
            // GetResult rethrows a fault from the clearing task. Advance catches it and fails this
            // run, after the field has already been reset above.
            int removed = reset.GetAwaiter().GetResult();
            if (current)
            {
                Debug.Log($"[KerbinHighways] Hard terrain reset: removed generated meshes/controller; " +
                          $"cleared {removed} disk cache entries; rebuilding from fresh sources.");
            }
        }

        /// <summary>
        /// Used when the plan has no source roads, so there is nothing to build after the reset.
        /// </summary>
        IEnumerable<int> ResetOnly()
        {
            foreach (var step in AwaitCacheReset()) yield return step;
            Status = "Cleared all generated terrain; no terrain-capable pieces to rebuild.";
        }

        /// <summary>
        /// Keeps an exception from a build step from escaping the coroutine. It records Error and
        /// Status, logs the full exception, and returns false so Pump stops.
        /// </summary>
        bool Advance(IEnumerator<int> work, out bool more)
        {
            try { more = work.MoveNext(); return true; }
            catch (Exception error)
            {
                more = false;
                // GetBaseException gives the innermost exception, so a wrapped worker failure
                // reports its own message.
                Error = error.GetBaseException().Message;
                Status = "Earthworks failed: " + Error;
                Debug.LogError("[KerbinHighways] " + error);
                return false;
            }
        }
        /// <summary>
        /// An int.MinValue step means waiting on a worker or callback, so Pump yields a frame at
        /// once. Any other value lets steps continue in the same frame until 8 ms pass; for
        /// example, meshes costing about 1 ms each run roughly eight per frame.
        /// </summary>
        IEnumerator Pump(IEnumerator<int> work)
        {
            // Disposing the enumerator when the loop stops early runs the finally block of Build,
            // which disposes an unfinished staging root.
            using (work)
            {
                var budget = Stopwatch.StartNew();
                while (Advance(work, out var more) && more)
                {
                    // Phases waiting on workers or callbacks yield at once; other steps run until the 8ms frame cap.
                    bool yieldNow = work.Current == int.MinValue;
                    if (yieldNow || budget.ElapsedMilliseconds >= 8)
                    {
                        yield return null;
                        budget.Restart();
                    }
                }
            }
            // Reached when the steps end or fail. When the coroutine is stopped instead, Cancel
            // clears the flag itself.
            IsBuilding = false;
        }
        /// <summary>
        /// Sections are built and validated nearest the focus first. Ownership of the staging root
        /// passes to applied only at the commit step; before that, the finally block disposes it.
        /// </summary>
        IEnumerable<int> Build(CelestialBody body, EarthworkUpdate update)
        {
            foreach (var step in AwaitCacheReset()) yield return step;
            // The focus is the active vessel's surface direction at body radius when it orbits
            // this body, otherwise the first point of some source road.
            var active = FlightGlobals.ActiveVessel;
            var surface = active != null && active.mainBody == body
                ? body.GetRelSurfacePosition(active.GetWorldPos3D()).normalized * body.Radius
                : update.Sources.Values.First()[0].A;
            // Changed ids are ordered by distance from the focus. identifiers, snapshot and roads
            // share this order, and prepared.Roads is indexed the same way.
            var identifiers = update.Changed.OrderBy(id =>
                TerrainPriority.Distance(EarthworkRegion.Road(update.Sources[id]), surface)).ToArray();
            var snapshot = identifiers.Select(id => update.Sources[id]).ToArray();
            var roads = snapshot.ToList();
            // Every section of every source road, changed or not, so geometry and the cutting
            // field account for neighbours that are reused.
            var all = update.Sources.Values.SelectMany(r => r).ToArray();
            var freshRoots = new Dictionary<string, GameObject>();
            var updatedOwners = new List<EmbankmentMesh>();
            var root = new GameObject("KHAppliedEarthworkMeshes");
            root.transform.SetParent(body.transform, false);
            root.SetActive(false);
            // Recorded in staging so Cancel can dispose it and so the finally block can tell that
            // ownership has not yet passed to applied.
            staging = root;
            // Generated render data is stored relative to this transform. Preserve the existing anchor for freshly
            // restored meshes too, otherwise an unchanged road would appear twice after the sibling roots swap.
            root.transform.localPosition = applied != null ? applied.transform.localPosition :
                (Vector3)(all[0].A.normalized * all[0].HeightA);
            // Workers produce vertices relative to this anchor. Each mesh is placed at geometry.Origin
            // - rootAnchor, so moving a road root under applied keeps its world position only if
            // both roots share the same local position.
            var rootAnchor = (Vector3d)root.transform.localPosition;
            // Counts embankments created and is yielded as progress. Since it is never
            // int.MinValue, those yields only count against Pump's frame budget.
            int meshCount = 0;
            try
            {
                geometryCancel = new CancellationTokenSource();
                var token = geometryCancel.Token;
                // With no committed root yet, the staging root is shown during the build, so
                // embankments appear one by one as each is activated. Otherwise it stays hidden
                // until commit.
                var initialBuild = applied == null;
                if (initialBuild) root.SetActive(true);
                EarthworkField initialField = null;
                if (initialBuild)
                {
                    Status = "Preparing cutting field before fills…";
                    // The cutting field is built from all sections on a worker. Its result is
                    // passed to the fill workers below so they do not build it again.
                    var fieldWork = Task.Run(() => new EarthworkField(all), token);
                    fieldWork.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    while (!fieldWork.IsCompleted) yield return int.MinValue;
                    initialField = fieldWork.GetAwaiter().GetResult();
                    // Publishes the field with an empty tile list before any fill exists.
                    NativeCuttings.Update(body, new List<CuttingTile>(), initialField, update);
                    Debug.Log("[KerbinHighways] Initial cutting field published before fill restoration.");
                    yield return int.MinValue;
                    // KSP initializes only the requested terrain patch. The ordinary cutting mesh above is now local
                    // and ready; publish the supporting field and wait for terrain collision near that exact cut before
                    // allowing completed fill workers to attach their embankments.
                    var focusVessel = FlightGlobals.ActiveVessel;
                    if (focusVessel != null && focusVessel.mainBody == body)
                    {
                        var point = body.GetRelSurfacePosition(focusVessel.GetWorldPos3D());
                        var world = body.transform.TransformPoint(point);
                        // Waits up to 30 seconds of real time for loaded terrain near the vessel.
                        var deadline = Time.realtimeSinceStartup + 30;
                        Status = "Preparing nearby cutting collision before fills…";
                        // A road can be completely clear of every cut. Do not wait for ground that cannot receive
                        // a mesh; the actual field-conditional native cut below determines whether collision is needed.
                        while (TerrainMaterialSampler.Find(body, world) == null &&
                               Time.realtimeSinceStartup < deadline) yield return int.MinValue;
                        var natural = NativeCuttings.Natural(body, point.normalized);
                        // Collision is awaited only where the field lowers the ground more than 5
                        // cm below natural. For example, a natural radius of R+3.00 and a field of
                        // R+2.90 differ by 0.10, so the run waits up to 10 more seconds.
                        if (natural - initialField.Height(point.normalized * body.Radius, natural) > 0.05)
                        {
                            // Probes the cut at the natural ground radius directly below the
                            // vessel.
                            world = body.transform.TransformPoint(point.normalized * natural);
                            deadline = Time.realtimeSinceStartup + 10;
                            while (!NativeCuttings.ReadyNear(body, world) &&
                                   Time.realtimeSinceStartup < deadline) yield return int.MinValue;
                            Debug.Log("[KerbinHighways] Nearby initial cutting collision ready=" +
                                      NativeCuttings.ReadyNear(body, world) + "; starting fill workers.");
                        }
                    }
                }
                Status = $"Loading cached terrain; generating only missing or changed pieces " +
                         $"({update.Changed.Count} requested, {update.Reused} already loaded)…";
                // Workers build fill geometry for the changed roads in snapshot order, with
                // vertices relative to rootAnchor. They receive the fill cache and the initial
                // field, which is null on later builds.
                var work = Task.Run(() => EarthworkJobs.Build(snapshot, all, rootAnchor, token, fillCache, update.Force, initialField), token);
                work.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                while (!work.IsCompleted) yield return int.MinValue;
                // Rethrows a worker fault, which ends the run through Advance.
                var prepared = work.GetAwaiter().GetResult();
                var field = prepared.Field;
                Debug.Log($"[KerbinHighways] Worker earthwork geometry: {prepared.Milliseconds} ms; " +
                          $"{snapshot.Sum(r => r.Length)} changed sections; {update.Reused} pieces reused, " +
                          $"geometry workers={TerrainWorkBudget.Workers}; fill cache hits={fillCache.Hits}, " +
                          $"disk hits={fillCache.DiskHits}, misses={fillCache.Misses}.");

                // Allocate submeshes/materials/colliders gradually.
                var restoreTimer = Stopwatch.StartNew();
                // Restarted before each phase, so the times below add up per phase over all
                // meshes.
                var phaseTimer = new Stopwatch();
                double captureMs = 0, materialMs = 0, meshMs = 0, colliderMs = 0;
                long colourMs = 0;
                int staleSamples = 0, terrainScans = 0;
                var items = new List<RestoreItem>();
                // Zero uv2 arrays are cached by vertex count, so fills with equal vertex counts
                // share one allocation.
                var emptyUV = new Dictionary<int, Vector2[]>();
                int roadIndex = 0;
                // Creates one root per changed road and one RestoreItem per prepared fill,
                // yielding after each road so long lists spread over frames.
                while (roadIndex < roads.Count)
                {
                    var roadRoot = new GameObject("KHEarthwork_" + identifiers[roadIndex]);
                    roadRoot.transform.SetParent(root.transform, false);
                    freshRoots.Add(identifiers[roadIndex], roadRoot);
                    var preparedRoad = prepared.Roads[roadIndex];
                    for (int fillIndex = 0; fillIndex < preparedRoad.Length; fillIndex++)
                        items.Add(new RestoreItem { Fill = preparedRoad[fillIndex], Root = roadRoot });
                    yield return meshCount;
                    roadIndex++;
                }

                var restoreFrame = new RoadFrame(Vector3d.forward, Vector3d.up);
                var priorities = new Dictionary<RestoreItem, double>();
                // Each fill's distance from the focus is computed once, so the sort comparison is
                // only a lookup.
                foreach (var item in items)
                    priorities.Add(item, TerrainPriority.Distance(
                        TerrainPriority.Bounds(item.Fill.Bounds, rootAnchor, restoreFrame, body.Radius), surface));
                items.Sort((a, b) => priorities[a].CompareTo(priorities[b]));

                // Fills are handled in batches of at most 32, ending sooner when the appearance
                // batch reports it is full.
                const int fillsPerRenderYield = 32;
                int itemIndex = 0;
                while (itemIndex < items.Count)
                {
                    // GetPixels32 refuses background work, but independent read-only objects can be gathered
                    // first.
                    var batch = new FillAppearanceBatch();
                    int last = itemIndex;
                    // First pass: main-thread capture for non-concrete fills, at the fill's origin
                    // plus the vertex that TopFaces[0] names.
                    while (last < items.Count && last - itemIndex < fillsPerRenderYield && !batch.Full)
                    {
                        var candidate = items[last++];
                        var geometry = candidate.Fill.Geometry;
                        if (!geometry.Concrete)
                        {
                            phaseTimer.Restart();
                            candidate.Appearance = batch.Capture(body, geometry.Origin + geometry.Vertices[geometry.TopFaces[0]]);
                            captureMs += phaseTimer.Elapsed.TotalMilliseconds;
                        }
                        yield return meshCount;
                    }
                    // Runs the batch's colour search on workers. It is skipped when every fill in
                    // the batch is concrete.
                    if (batch.Queries.Count > 0)
                    {
                        var appearanceWork = batch.Prepare(token);
                        appearanceWork.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        while (!appearanceWork.IsCompleted) yield return int.MinValue;
                        appearanceWork.GetAwaiter().GetResult();
                        colourMs += batch.SearchMilliseconds;
                    }
                    // Second pass: builds each fill of the batch, using the appearance captured
                    // above.
                    for (int index = itemIndex; index < last; index++)
                    {
                        Status = $"Restoring fill meshes {index + 1} / {items.Count}; geometry loaded from cache where available";
                        var entry = items[index];
                        var fill = entry.Fill;
                        var geometry = fill.Geometry;
                        var anchor = geometry.Origin;
                        // The staging root sits at rootAnchor, so this offset restores the world
                        // position. For example, Origin (1000,0,0) with anchor (990,0,0) gives
                        // local (10,0,0).
                        var localOrigin = anchor - rootAnchor;
                        var sampleSurface = anchor + geometry.Vertices[geometry.TopFaces[0]];

                        phaseTimer.Restart();
                        var mesh = new GameObject("KHEmbankment_" + meshCount++);
                        mesh.SetActive(false);
                        mesh.layer = 15;
                        mesh.transform.SetParent(entry.Root.transform, false);
                        mesh.transform.localPosition = (Vector3)localOrigin;
                        mesh.transform.localRotation = Quaternion.identity;
                        mesh.transform.localScale = Vector3.one;
                        var owner = mesh.AddComponent<EmbankmentMesh>();
                        updatedOwners.Add(owner);
                        meshMs += phaseTimer.Elapsed.TotalMilliseconds;

                        phaseTimer.Restart();
                        // Concrete uses the foundation material. A valid and current capture uses
                        // its texture. Anything else is resampled on the main thread and counted
                        // as stale, and that throws when no terrain is loaded, which fails the run
                        // and disposes the staging root.
                        if (geometry.Concrete) owner.Material = FoundationMaterial.Create();
                        else if (entry.Appearance.Valid && entry.Appearance.Current)
                            owner.Material = StaticGroundMaterial.Create(entry.Appearance.Texture, entry.Appearance.Ground);
                        else
                        {
                            staleSamples++;
                            var nearbyTerrain = TerrainMaterialSampler.Find(body, body.transform.TransformPoint(sampleSurface));
                            if (nearbyTerrain == null)
                                throw new InvalidOperationException("Local terrain is not loaded yet. Enter flight near the road, then retry earthworks.");
                            owner.Material = StaticGroundMaterial.Create(body, sampleSurface, nearbyTerrain);
                        }
                        entry.Appearance = null;
                        materialMs += phaseTimer.Elapsed.TotalMilliseconds;
                        phaseTimer.Restart();
                        owner.Mesh = new Mesh { name = mesh.name };
                        Vector2[] vertexFlags;
                        // uv2 is an all-zero array of the vertex count.
                        if (!emptyUV.TryGetValue(fill.Vertices.Length, out vertexFlags))
                            emptyUV.Add(fill.Vertices.Length, vertexFlags = new Vector2[fill.Vertices.Length]);
                        var unity = owner.Mesh;
                        unity.vertices = fill.Vertices;
                        unity.uv = fill.UV;
                        unity.uv2 = vertexFlags;
                        // Bounds calculation is turned off here because fill.Bounds is assigned a
                        // few lines below.
                        unity.SetTriangles(geometry.Triangles, 0, false);
                        unity.normals = fill.Normals;
                        unity.tangents = fill.Tangents;
                        unity.bounds = fill.Bounds;
                        // A separate copy of the top faces that the collider spot-check reads
                        // after commit.
                        owner.TopFaces = geometry.TopFaces.ToArray();
                        mesh.AddComponent<MeshFilter>().sharedMesh = unity;
                        var display = mesh.AddComponent<MeshRenderer>();
                        display.sharedMaterial = owner.Material;
                        display.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        display.receiveShadows = true;
                        meshMs += phaseTimer.Elapsed.TotalMilliseconds;
                        phaseTimer.Restart();
                        var collider = mesh.AddComponent<MeshCollider>();
                        collider.convex = false;
                        collider.sharedMesh = unity;
                        colliderMs += phaseTimer.Elapsed.TotalMilliseconds;
                        // Creating collider sharedMesh can attach the mesh to provisional internal collision even
                        // before SetActive. Enable the fully assembled object only after geometry, renderer, and
                        // collider are present, avoiding activation/collider/material transition hitches.
                        mesh.SetActive(true);
                        yield return meshCount;
                    }
                    terrainScans += batch.TerrainScans;
                    // Releases the batch once all of its fills are built; a new batch starts on
                    // the next pass.
                    batch.Release();
                    itemIndex = last;
                }

                var cuttingTiles = new List<CuttingTile>();
                phaseTimer.Restart();
                // Later builds publish the new field here; an initial build already published it
                // before the fills.
                if (!initialBuild) NativeCuttings.Update(body, cuttingTiles, field, update);
                var pqsMs = phaseTimer.Elapsed.TotalMilliseconds;
                // The first commit places applied at the staging root's position, so road roots
                // moved across keep their world positions.
                if (applied == null)
                {
                    applied = new GameObject("KHAppliedEarthworkCache");
                    applied.transform.SetParent(body.transform, false);
                    applied.transform.localPosition = root.transform.localPosition;
                }

                phaseTimer.Restart();
                // Old roots of removed and changed ids are disposed first, so roadRoots.Add below
                // never meets a key that is already present.
                foreach (var id in update.Removed.Concat(update.Changed))
                    if (roadRoots.TryGetValue(id, out var old)) { roadRoots.Remove(id); Dispose(old); }
                foreach (var pair in freshRoots)
                {
                    // false keeps each root's local position, which is correct only because
                    // applied and the staging root share one anchor.
                    pair.Value.transform.SetParent(applied.transform, false);
                    roadRoots.Add(pair.Key, pair.Value);
                }
                // The baseline changes only here, after every mesh exists.
                committed = update.Sources;
                // staging is cleared before Dispose so the finally block does not dispose again.
                // The staging root is empty by now, since its road roots moved.
                staging = null;
                Dispose(root);
                applied.SetActive(true);
                foreach (var region in update.Regions) RoadCollision.TerrainChanged(region);
                // Only new embankments need the flag; existing ones already got it from
                // SetHighlight.
                if (HighlightFill) foreach (var owner in updatedOwners) owner.Highlight(true);
                var commitMs = phaseTimer.Elapsed.TotalMilliseconds;
                Debug.Log($"[KerbinHighways] Fill restoration: {meshCount} meshes; " +
                          $"elapsed={restoreTimer.Elapsed.TotalSeconds:F3} s; main-thread capture={captureMs:F1} ms; " +
                          $"colour workers={colourMs} ms; materials={materialMs:F1} ms; " +
                          $"mesh upload={meshMs:F1} ms; collider assignment={colliderMs:F1} ms; " +
                          $"PQS publication={pqsMs:F1} ms; commit={commitMs:F1} ms; " +
                          $"terrain list captures={terrainScans}; refreshed colour samples={staleSamples}.");
                Status = $"Updated {meshCount} embankment meshes; reused {update.Reused} road pieces; refining nearby terrain only…";
                Debug.Log("[KerbinHighways] " + Status);
                yield return int.MinValue;
                // Let KSP's deferred immediate-terrain callbacks complete before sampling whether generated terrain
                // renders. Diagnostics are therefore attached to the same aggregation context that will render it.
                var aggregationFlushUntil = Time.realtimeSinceStartup + (initialBuild ? 5 : 0);
                while (Time.realtimeSinceStartup < aggregationFlushUntil) yield return int.MinValue;
                // The nearby cutting completes asynchronously; wait for it before checking the results.
                var cutFlushUntil = Time.realtimeSinceStartup + 60;
                while (NativeCuttings.Pending > 0 && Time.realtimeSinceStartup < cutFlushUntil) yield return int.MinValue;
                // Pushes the new transforms to physics so the collider raycasts below see the
                // placed meshes.
                Physics.SyncTransforms();
                int fillHits = 0, fillProbes = 0;
                // At most 16 owners are checked, spread evenly: with 100 owners the step is
                // ceil(100/16)=7, which picks the 15 indices 0, 7, …, 98.
                foreach (var owner in updatedOwners.Where((item, index) =>
                    index % Math.Max(1, (int)Math.Ceiling(updatedOwners.Count / 16d)) == 0).Take(16))
                {
                    var display = owner.GetComponent<MeshRenderer>();
                    var collider = owner.GetComponent<MeshCollider>();
                    var localVertices = owner.Mesh.vertices;
                    var triangles = owner.Mesh.triangles;
                    int ownerHits = 0, ownerProbes = 0;
                    // About 24 probes per owner: the step is Length/24, at least 1, so 100 entries
                    // give a step of 4 and 25 probes. Each TopFaces entry is read as an offset
                    // into the triangle list.
                    for (int face = 0; face < owner.TopFaces.Length; face += Math.Max(1, owner.TopFaces.Length / 24))
                    {
                        var first = owner.TopFaces[face];
                        var localSpot = (localVertices[triangles[first]] + localVertices[triangles[first + 1]] +
                                         localVertices[triangles[first + 2]]) / 3;
                        var worldSpot = owner.transform.TransformPoint(localSpot);
                        var outward = (worldSpot - body.transform.position).normalized;
                        ownerProbes++;
                        // The ray starts 2 m outside the triangle's centroid and runs 4 m inward,
                        // so it hits only a surface within 2 m of the centroid. It tests this
                        // collider alone.
                        if (collider.Raycast(new Ray(worldSpot + outward * 2, -outward), out _, 4))
                            ownerHits++;
                    }
                    fillHits += ownerHits; fillProbes += ownerProbes;
                    Debug.Log($"[KerbinHighways] Fill check {owner.name}: collider={ownerHits}/{ownerProbes}, " +
                              $"active={owner.gameObject.activeInHierarchy}, renderer={display.enabled}, " +
                              $"shader={owner.Material.shader.name}, supported={owner.Material.shader.isSupported}, " +
                              $"bounds={display.bounds}, vertices={localVertices.Length}, " +
                              $"visible={display.isVisible}, textures={string.Join(",", owner.Material.GetTexturePropertyNames())}, " +
                              $"vessel distance={(FlightGlobals.ActiveVessel == null ? -1f : Vector3.Distance(display.bounds.center, FlightGlobals.ActiveVessel.transform.position))}");
                    yield return 1;
                }
                Debug.Log("[KerbinHighways] Native cutting callbacks: " + NativeCuttings.ReadReport());
                int roadCutExpected = 0, roadCutHits = 0, roadCutClear = 0, reportedFailures = 0;
                double maximumCover = 0;
                // Validation focus: the vessel's surface direction at body radius, or the anchor
                // direction when there is no vessel.
                var focus = FlightGlobals.ActiveVessel == null ? rootAnchor.normalized * body.Radius :
                    body.GetRelSurfacePosition(FlightGlobals.ActiveVessel.transform.position).normalized * body.Radius;
                // Keeps sections of the changed roads whose midpoint lies within 2500 m of the
                // focus, and drops roads left with no sections.
                var nearbyRoads = roads.Select(r => r.Where(segment =>
                        (segment.A + segment.B) * 0.5 is var centre && (centre - focus).sqrMagnitude < 2500 * 2500)
                    .ToArray()).Where(r => r.Length > 0).ToArray();
                int validationSample = 0;
                // TerrainWorkBudget.Samples picks the segments to check from nearbyRoads, with 32
                // passed as its limit.
                foreach (var segment in TerrainWorkBudget.Samples(nearbyRoads, 32))
                {
                    validationSample++;
                    var centre = (segment.A + segment.B) * 0.5;
                    var normal = centre.normalized;
                    var along = (segment.B - segment.A).normalized;
                    var across = Vector3d.Cross(normal, along).normalized;
                    // Three probes per segment: the centreline and 80% of the half-width to each
                    // side, scaled by the width at the segment's middle.
                    foreach (var fraction in new[] { -0.8, 0, 0.8 })
                    {
                        var point = (centre + across * (segment.WidthAt(0.5) * fraction)).normalized;
                        double natural = NativeCuttings.Natural(body, point), actual = field.Height(point * body.Radius, natural);
                        // Points that the field lowers by 5 cm or less are not cuts and are
                        // skipped.
                        if (natural - actual <= 0.05) continue;
                        roadCutExpected++;
                        // Casts down from 150 m above natural ground. The length is at least 400
                        // m, or the cut depth plus 152 m, so the ray reaches past the formation.
                        var top = body.transform.TransformPoint(point * (natural + 150));
                        var ray = new Ray(top, -body.transform.TransformDirection(point));
                        if (TerrainMaterialSampler.Raycast(body, ray,
                            (float)Math.Max(400, natural - actual + 152), out var terrain, out var hit))
                        {
                            roadCutHits++;
                            // Clearance is measured in the world-space natural-to-cut envelope along the local normal.
                            double cover = natural + 150 - hit.distance - actual;
                            maximumCover = Math.Max(maximumCover, cover);
                            if (cover <= 0.15) roadCutClear++;
                            else if (reportedFailures++ < 24)
                                Debug.LogWarning("[KerbinHighways] Buried cutting probe: sample=" +
                                    validationSample.ToString() + ", across=" + fraction.ToString() +
                                    ", latitude=" + (Math.Asin(point.y) * 180 / Math.PI).ToString("R", Numbers.Culture) +
                                    ", longitude=" + (Math.Atan2(point.z, point.x) * 180 / Math.PI).ToString("R", Numbers.Culture) +
                                    ", required radius=" + actual.ToString("R", Numbers.Culture) +
                                    ", cover=" + cover.ToString("F3", Numbers.Culture) + " m, clearance-only=" +
                                    segment.CutOnly + ", terrain subdivision=" + terrain.subdivision);
                        }
                        yield return 1;
                    }
                }
                Debug.Log($"[KerbinHighways] Road cutting clearance: {roadCutClear} / {roadCutHits} clear; " +
                          $"{roadCutExpected} expected probes; largest terrain height above formation=" +
                          $"{maximumCover:F3} m");
                Status = $"Earthworks updated; local spot-check ({update.Changed.Count} changed, {update.Removed.Count} removed, " +
                         $"{update.Reused} reused): fill collider checks {fillHits} / {fillProbes}; " +
                         $"road cutting clearance {roadCutClear} / {roadCutHits} ({roadCutExpected} expected locally).";
                // The run fails when any fill probe missed its collider, or when all cuts finished
                // and some hit probe was buried. Buried probes while cuts are still pending do not
                // fail it.
                if ((fillProbes > 0 && fillHits != fillProbes) || (NativeCuttings.Pending == 0 && roadCutClear < roadCutHits))
                {
                    Error = "The generated surfaces did not pass the runtime checks. Details are in KSP.log.";
                    Status += " " + Error;
                    Debug.LogWarning("[KerbinHighways] " + Status);
                }
                else
                {
                    // Pending cuts or probes that missed terrain make the result partial, which is
                    // reported without setting Error.
                    if (NativeCuttings.Pending > 0 || roadCutHits < roadCutExpected)
                        Status += " Cutting validation is incomplete while terrain is refining or colliders are unavailable.";
                    Debug.Log("[KerbinHighways] " + Status + " Visual appearance still requires inspection.");
                }

                var changedRoads = new HashSet<string>(update.Changed);
                // Piers are rebuilt for active elevated roads that changed or that RoadEditor
                // reports as affected by this update.
                if (HighwaysSave.Current != null) foreach (var saved in HighwaysSave.Current.Roads.Values)
                {
                    var instance = KerbalKonstructs.API.getStaticInstanceByUUID(saved.Uuid);
                    if (instance?.gameObject != null && instance.gameObject.activeInHierarchy &&
                        Catalogue.ById.TryGetValue(saved.Definition, out var definition) && definition.Elevated &&
                        (changedRoads.Contains(saved.Uuid) || RoadEditor.PiersAffected(instance, definition, update)))
                        RoadEditor.BuildPiers(instance, definition);
                    yield return 1;
                }
            }
            finally
            {
                // An exception/cancellation before ownership transfer must not leave a half-generated hierarchy.
                if (staging == root) { staging = null; Dispose(root); }
            }
        }

        /// <summary>
        /// Pairs a prepared fill with its road root and the appearance captured for it, which is
        /// cleared once its material is made. It is used as a dictionary key with default reference
        /// equality.
        /// </summary>
        sealed class RestoreItem
        {
            internal PreparedFill Fill;
            internal GameObject Root;
            internal FillAppearanceBatch.Query Appearance;
        }
    }
}
