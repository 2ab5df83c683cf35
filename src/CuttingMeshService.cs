/*
 * Replaces the terrain meshes of loaded quads on one body with refined versions computed against
 * an earthwork field. Each tracked quad has a State record. On the main thread the code snapshots
 * the quad's mesh arrays and pose, then a background task refines them through a shared geometry
 * cache. The finished result waits in a completed list until it is uploaded as the quad's render
 * and collider meshes. LateUpdate drives the whole cycle every frame: it collects finished tasks,
 * uploads within a time budget, rebuilds a distance-sorted ready list when the scheduling gate
 * allows, and starts new tasks. The quad's edge state is recorded at capture, and a later mismatch
 * discards the work and starts again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace KerbinHighways;

public sealed class CuttingMeshService : MonoBehaviour
{
    /// <summary>
    /// The worker thread writes the stage text and QueueReport reads it on the main thread. The
    /// field is volatile so the reader sees the latest stage.
    /// </summary>
    private sealed class JobProgress
    {
        internal volatile string Stage = "queued on worker";
    }

    /// <summary>
    /// Per-quad record. Original is the mesh the quad had when tracked and Owned is the uploaded
    /// replacement. Collision is a separate collider mesh that exists only when concrete faces were
    /// produced. Captured, ReadyGeometry and NeedsDetail mark how far the quad has progressed:
    /// snapshot taken, an upload succeeded, and a non-final result awaiting a detail pass.
    /// </summary>
    private sealed class State
    {
        internal PQ Quad;
        internal Mesh Original;
        internal Mesh Owned;
        internal Mesh Collision;
        internal Mesh ConcreteMesh;
        internal GameObject ConcreteVisual;
        internal Material ConcreteMaterial;
        internal CancellationTokenSource Cancel = new CancellationTokenSource();
        /// <summary>
        /// The quad's edgeState at capture time. It is compared with the live value to detect
        /// neighbour changes that make a built mesh stale.
        /// </summary>
        internal int EdgeState;
        /// <summary>
        /// Earliest frame at which a job may start for this state. It is set one or two frames
        /// ahead after tracking or invalidation.
        /// </summary>
        internal int ReadyFrame;
        internal bool Captured;
        internal bool HasRegion;
        internal bool Force;
        internal bool ReadyGeometry;
        internal bool NeedsDetail;
        /// <summary>
        /// Distance to the focus, computed by Distance. Footprint is the squared diagonal of the
        /// region and breaks ties in Compare.
        /// </summary>
        internal float Priority;
        internal double Footprint;
        internal EarthworkRegion Region;
        /// <summary>
        /// The snapshot is kept after a non-final result so the detail pass can reuse it, together
        /// with its cache key, without capturing again.
        /// </summary>
        internal CuttingRefinement.Input Input;
        internal Task<CuttingUpload> Work;
        internal CuttingUpload Completed;
        internal string InputKey;
        internal float PendingSince;
        internal float SubmittedAt;
        internal JobProgress Progress;
        internal int EdgeRestarts;
        internal readonly CuttingRetry Retry = new CuttingRetry();
        /// <summary>
        /// Footprint region estimated from the original bounds. It is used for prioritising until
        /// the refinement supplies Region.
        /// </summary>
        internal bool HasFootprint;
        internal EarthworkRegion FootprintRegion;
        /// <summary>
        /// Pose recorded at capture. ReconcileLoadedQuads compares it with the live pose to decide
        /// whether the quad moved and must be re-tracked.
        /// </summary>
        internal bool HasNativePose;
        internal TerrainPatchFrame.Pose NativePose;
        internal Bounds NativeBounds;
    }

    private readonly Dictionary<PQ, State> states = new Dictionary<PQ, State>();
    /// <summary>
    /// ready holds candidates sorted by Compare. jobs holds states with a running task. completed
    /// holds states whose results await upload.
    /// </summary>
    private readonly List<State> ready = new List<State>();
    private readonly List<State> jobs = new List<State>();
    private readonly List<State> completed = new List<State>();
    /// <summary>
    /// Regions whose geometry changed during this frame's uploads. They are passed to RoadCollision
    /// in one batch.
    /// </summary>
    private readonly List<EarthworkRegion> terrainChanges = new List<EarthworkRegion>();
    /// <summary>
    /// Sum of Bytes over the results in completed. Together with the list count it gates new
    /// preparation through CanPrepare.
    /// </summary>
    private long completedBytes;
    private readonly Stopwatch uploadTimer = new Stopwatch();
    private readonly Stopwatch captureTimer = new Stopwatch();
    /// <summary>
    /// Moving estimate of one upload's cost in milliseconds, used by CanUpload to decide whether
    /// another upload fits this frame's budget.
    /// </summary>
    private double uploadEstimate = 0.25;
    private float lastProgress;
    private float nextDiagnostic;
    private readonly RefreshGate scheduling = new RefreshGate();
    internal EarthworkField Field;
    internal CelestialBody Body;
    /// <summary>
    /// Returns the first non-empty retry error met while iterating states, or an empty string.
    /// Dictionary order decides which error is chosen.
    /// </summary>
    internal string Error
    {
        get { foreach (var s in states.Values) if (!string.IsNullOrEmpty(s.Retry.Error)) return s.Retry.Error; return ""; }
    }
    internal long Lowered;
    internal long Uploaded;
    private bool busy;
    private float busySince;
    private long workerMilliseconds;
    /// <summary>
    /// One cache is shared by all instances. Awake creates it only when none exists, and
    /// RetireSharedCache clears it so the next Awake builds a fresh one.
    /// </summary>
    private static CuttingGeometryCache sharedCache;
    private CuttingGeometryCache cache;
    internal static CuttingGeometryCache RetireSharedCache() { CuttingGeometryCache old = sharedCache; old?.Retire(); sharedCache = null; return old; }
    public void Awake() { if (sharedCache == null) sharedCache = new CuttingGeometryCache(System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways", "PluginData", "TerrainCache")); cache = sharedCache; }
    internal string CacheReport => cache == null ? "" : "; cache hits=" + cache.Hits + ", disk hits=" + cache.DiskHits + ", misses=" + cache.Misses + ", forced=" + cache.Forced + ", cache failures=" + cache.Invalid;
    internal static bool NeedsGeometry(bool active, bool visible, bool collider) { return active && (visible || collider); }
    /// <summary>
    /// True while the quad still shows the mesh captured at tracking and is either rendered or
    /// colliding. Once the quad swaps its mesh, the state stays ineligible until
    /// ReconcileLoadedQuads re-tracks it.
    /// </summary>
    private static bool Eligible(State s)
    {
        return s.Quad != null && s.Original != null && s.Quad.mesh == s.Original &&
            NeedsGeometry(s.Quad.gameObject.activeInHierarchy,
                s.Quad.isVisible && s.Quad.meshRenderer != null && s.Quad.meshRenderer.enabled,
                s.Quad.meshCollider != null && s.Quad.meshCollider.enabled &&
                    s.Quad.meshCollider.gameObject.activeInHierarchy);
    }
    /// <summary>
    /// Counts eligible states that are not settled: never captured, running, waiting for upload, or
    /// still needing the detail pass.
    /// </summary>
    internal int Pending
    {
        get
        {
            int n = 0;
            foreach (var s in states.Values)
                if (Eligible(s) && (!s.Captured || s.Work != null || s.Completed != null || s.NeedsDetail))
                    n++;
            return n;
        }
    }

    /// <summary>
    /// Invalidates states whose built or in-flight geometry depends on the changed area and returns
    /// how many were invalidated. A state with no region and no work has nothing built yet, so only
    /// its retry backoff is cleared. A state with a running first pass has no region yet, so it is
    /// always invalidated.
    /// </summary>
    internal int UpdateField(EarthworkField field, EarthworkUpdate update)
    {
        Field = field;
        int invalidated = 0;
        scheduling.Request();
        foreach (var s in states.Values)
        {
            if (!s.HasRegion && s.Work == null && s.Completed == null) { s.Retry.Reset(); continue; }
            if (s.HasRegion && !update.Touches(s.Region)) continue;
            s.Cancel.Cancel();
            if (s.Work != null)
                s.Work.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            // The old source is already cancelled. Later jobs take their token from s.Cancel, so a
            // fresh source is needed or they would start cancelled.
            s.Cancel.Dispose();
            s.Cancel = new CancellationTokenSource();
            s.Work = null;
            jobs.Remove(s);
            Invalidate(s);
            s.Retry.Reset();
            // The flag is combined with OR, so a forced update stays forced until a later capture
            // consumes it.
            s.Force |= update.Force;
            s.ReadyFrame = Time.frameCount + 1;
            invalidated++;
        }
        return invalidated;
    }

    /// <summary>
    /// Replaces any existing state for the quad; Drop first restores its meshes. The current mesh
    /// and its bounds become the baseline. ReadyFrame two frames ahead delays the first capture.
    /// </summary>
    internal void Track(PQ quad)
    {
        Drop(quad);
        states.Add(quad, new State
        {
            Quad = quad,
            Original = quad.mesh,
            NativeBounds = quad.mesh == null ? new Bounds() : quad.mesh.bounds,
            ReadyFrame = Time.frameCount + 2,
            PendingSince = Time.realtimeSinceStartup
        });
        scheduling.Request();
    }

    internal void Drop(PQ quad)
    {
        if (!states.TryGetValue(quad, out State s)) return;
        states.Remove(quad);
        ready.Remove(s);
        jobs.Remove(s);
        ForgetCompleted(s);
        Release(s);
        scheduling.Request();
    }

    /// <summary>
    /// Reverts the quad's filter and collider only where they still point at meshes this state
    /// owns, so a mesh the quad switched to itself is left in place. It then destroys everything
    /// the state created and disposes its token source.
    /// </summary>
    private static void Release(State s)
    {
        s.Cancel.Cancel();
        if (s.Work != null) s.Work.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        if (s.Quad != null)
        {
            if (s.Quad.meshFilter != null && s.Quad.meshFilter.sharedMesh == s.Owned)
                s.Quad.meshFilter.sharedMesh = s.Original;
            if (s.Quad.meshCollider != null &&
                s.Quad.meshCollider.sharedMesh == (s.Collision ?? s.Owned))
                s.Quad.meshCollider.sharedMesh = s.Original;
        }
        ReleaseConcrete(s);
        if (s.ConcreteMaterial != null) UnityEngine.Object.Destroy(s.ConcreteMaterial);
        if (s.Owned != null) UnityEngine.Object.Destroy(s.Owned);
        s.Cancel.Dispose();
    }
    /// <summary>
    /// Destroys the concrete child object, its mesh and the separate collision mesh, and nulls
    /// those fields. Owned and the material are left alone.
    /// </summary>
    private static void ReleaseConcrete(State s)
    {
        if (s.ConcreteVisual != null)
        {
            // Destroy takes effect at the end of the frame, so the object is deactivated first to
            // hide it immediately.
            s.ConcreteVisual.SetActive(false);
            UnityEngine.Object.Destroy(s.ConcreteVisual);
            s.ConcreteVisual = null;
        }
        if (s.ConcreteMesh != null)
        {
            UnityEngine.Object.Destroy(s.ConcreteMesh);
            s.ConcreteMesh = null;
        }
        if (s.Collision != null)
        {
            UnityEngine.Object.Destroy(s.Collision);
            s.Collision = null;
        }
    }

    /// <summary>
    /// Runs on the main thread. The mesh array getters return copies, so the worker gets stable
    /// data. The body radius, the quad's origin and its basis let the worker place vertices in the
    /// body frame. The pose and bounds are stored for later move detection.
    /// </summary>
    private CuttingRefinement.Input Capture(State s)
    {
        PQ quad = s.Quad;
        TerrainPatchFrame.Pose pose = TerrainPatchFrame.Between(quad.quadTransform, Body.transform);
        RoadFrame frame = pose.Basis;
        s.NativePose = pose;
        s.HasNativePose = true;
        s.NativeBounds = quad.mesh.bounds;
        Mesh mesh = quad.mesh;
        return new CuttingRefinement.Input
        {
            Vertices = mesh.vertices,
            Normals = mesh.normals,
            Tangents = mesh.tangents,
            Colours = mesh.colors,
            UV = new[] { mesh.uv, mesh.uv2, mesh.uv3, mesh.uv4 },
            Triangles = mesh.triangles,
            Radius = Body.Radius,
            Origin = pose.Origin,
            X = frame.X,
            Y = frame.Y,
            Z = frame.Z
        };
    }

    private void Upload(State s, CuttingUpload result)
    {
        CuttingRefinement.Output output = result.Prepared.Mesh;
        // A null output means no refined mesh. Any previous replacement is removed and the
        // original restored. The region is still reported as changed because the terrain reverted.
        if (output == null)
        {
            if (s.Owned != null)
            {
                if (s.Quad.meshFilter.sharedMesh == s.Owned)
                    s.Quad.meshFilter.sharedMesh = s.Original;
                if (s.Quad.meshCollider != null && s.Quad.meshCollider.sharedMesh ==
                    (s.Collision ?? s.Owned)) s.Quad.meshCollider.sharedMesh = s.Original;
                ReleaseConcrete(s);
                UnityEngine.Object.Destroy(s.Owned);
                s.Owned = null;
                if (s.HasRegion) terrainChanges.Add(s.Region);
            }
            return;
        }
        // Meshes with more than 65535 vertices need 32-bit indices. For example, 70000 vertices
        // select UInt32 and 60000 select UInt16.
        Mesh mesh = new Mesh { name = "KHRefinedCutting", indexFormat =
            output.Vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 :
            UnityEngine.Rendering.IndexFormat.UInt16 };
        Mesh previous = s.Owned;
        Mesh previousCollision = s.Collision;
        Mesh createdCollision = null;
        Mesh createdConcrete = null;
        GameObject createdConcreteVisual = null;
        try
        {
            mesh.vertices = output.Vertices;
            mesh.normals = output.Normals;
            mesh.tangents = output.Tangents;
            mesh.colors = output.Colours;
            mesh.uv = output.UV[0]; mesh.uv2 = output.UV[1]; mesh.uv3 = output.UV[2]; mesh.uv4 = output.UV[3];
            // With concrete faces, the render mesh keeps only the natural triangles. A separate
            // collider mesh gets all triangles, and a child object draws the concrete triangles
            // with the foundation material.
            if (output.ConcreteTriangles.Length > 0)
            {
                mesh.SetTriangles(output.NaturalTriangles, 0, false);
                createdCollision = new Mesh { name = "KHConcreteCuttingCollider", indexFormat = mesh.indexFormat };
                createdCollision.vertices = output.Vertices;
                createdCollision.SetTriangles(output.Triangles, 0, false);
                createdCollision.bounds = result.Bounds;
                createdConcrete = new Mesh { name = "KHConcreteCuttingFaces", indexFormat = mesh.indexFormat };
                createdConcrete.vertices = output.Vertices; createdConcrete.normals = output.Normals;
                createdConcrete.SetTriangles(output.ConcreteTriangles, 0, false);
                createdConcrete.bounds = result.Bounds;
                if (s.ConcreteMaterial == null) s.ConcreteMaterial = FoundationMaterial.Create();
                createdConcreteVisual = new GameObject("KHConcreteCuttingFaces");
                createdConcreteVisual.layer = s.Quad.gameObject.layer;
                // worldPositionStays is false, so the child's identity local transform makes its
                // vertices line up with the quad's local space.
                createdConcreteVisual.transform.SetParent(s.Quad.quadTransform, false);
                createdConcreteVisual.AddComponent<MeshFilter>().sharedMesh = createdConcrete;
                createdConcreteVisual.AddComponent<MeshRenderer>().sharedMaterial = s.ConcreteMaterial;
                createdConcreteVisual.SetActive(ConcreteVisible(s.Quad.gameObject.activeInHierarchy,
                    s.Quad.isVisible, s.Quad.meshRenderer != null && s.Quad.meshRenderer.enabled, true));
            }
            else mesh.SetTriangles(output.Triangles, 0, false);
            mesh.bounds = result.Bounds;
            // New meshes are assigned before the old concrete objects and the previous owned mesh
            // are destroyed. A failure before this point leaves the previous geometry in use.
            s.Quad.meshFilter.sharedMesh = mesh;
            if (s.Quad.meshCollider != null)
                s.Quad.meshCollider.sharedMesh = createdCollision ?? mesh;
            ReleaseConcrete(s);
            s.Collision = createdCollision;
            s.ConcreteMesh = createdConcrete; s.ConcreteVisual = createdConcreteVisual;
            s.Owned = mesh;
            if (previous != null) UnityEngine.Object.Destroy(previous);
            Lowered += output.Lowered;
            Uploaded++;
            if (s.HasRegion) terrainChanges.Add(s.Region);
        }
        catch
        {
            // Reverts only references that still point at objects created here, falling back to
            // the previous meshes or the original. It destroys the new objects and rethrows so the
            // caller records the failure.
            if (s.Quad.meshFilter.sharedMesh == mesh)
                s.Quad.meshFilter.sharedMesh = previous != null ? previous : s.Original;
            if (s.Quad.meshCollider != null && s.Quad.meshCollider.sharedMesh ==
                (createdCollision ?? mesh))
                s.Quad.meshCollider.sharedMesh = previousCollision ?? previous ?? s.Original;
            if (createdConcreteVisual != null)
            {
                createdConcreteVisual.SetActive(false);
                UnityEngine.Object.Destroy(createdConcreteVisual);
            }
            if (createdConcrete != null) UnityEngine.Object.Destroy(createdConcrete);
            if (createdCollision != null) UnityEngine.Object.Destroy(createdCollision);
            UnityEngine.Object.Destroy(mesh);
            throw;
        }
    }

    /// <summary>
    /// ownsRenderMesh is false when the quad's filter no longer shows the owned mesh. The concrete
    /// faces are then hidden along with it.
    /// </summary>
    internal static bool ConcreteVisible(bool active, bool visible, bool renderer, bool ownsRenderMesh) =>
        active && visible && renderer && ownsRenderMesh;
    internal static bool RestoreRender(bool captured, bool working, int builtEdge, int currentEdge) =>
        captured && !working && builtEdge == currentEdge;
    /// <summary>
    /// True when an upload exists and was built for the quad's current edge state.
    /// </summary>
    internal static bool CurrentGeometry(bool captured, bool ready, int builtEdge, int currentEdge) =>
        captured && ready && builtEdge == currentEdge;

    /// <summary>
    /// Scans the body's loaded quads that need geometry and re-tracks each one that is untracked,
    /// has a new mesh or bounds, or has moved from its captured pose. Unreadable meshes are skipped
    /// because Capture reads their arrays. It returns the number re-tracked.
    /// </summary>
    internal int ReconcileLoadedQuads()
    {
        int changed = 0;
        foreach (PQ quad in TerrainMaterialSampler.LoadedQuads(Body))
        {
            if (quad == null || quad.mesh == null || !quad.mesh.isReadable) continue;
            bool needed = NeedsGeometry(quad.gameObject.activeInHierarchy,
                quad.isVisible && quad.meshRenderer != null && quad.meshRenderer.enabled,
                quad.meshCollider != null && quad.meshCollider.enabled && quad.meshCollider.gameObject.activeInHierarchy);
            if (!needed)
                continue;
            if (!states.TryGetValue(quad, out State s) || s.Original != quad.mesh ||
                s.NativeBounds != quad.mesh.bounds)
            {
                Track(quad); changed++; continue;
            }
            if (s.HasNativePose && CuttingRecoveryPolicy.Moved(s.NativePose,
                TerrainPatchFrame.Between(quad.quadTransform, Body.transform)))
            {
                Track(quad); changed++;
            }
        }
        return changed;
    }

    internal bool ReadyNear(Vector3 point, float radius)
    {
        // The point is taken into the body frame and projected onto the sphere of the body radius,
        // matching the frame that Distance measures in.
        Vector3d local = ((Vector3d)Body.transform.InverseTransformPoint(point)).normalized * Body.Radius;
        bool matched = false;
        foreach (var s in states.Values)
        {
            // Distance is compared against radius squared. For example, a radius of 200 accepts
            // states whose Distance is at most 40000.
            if (!Eligible(s) || s.Quad.meshCollider == null ||
                Distance(s, local) > radius * radius) continue;
            matched = true;
            // Any colliding state nearby that lacks current geometry, or whose collider does not
            // yet show the owned mesh, makes the area not ready. With no state nearby the result
            // is false.
            if (!CurrentGeometry(s.Captured, s.ReadyGeometry, s.EdgeState, (int)s.Quad.edgeState)) return false;
            if (s.Owned != null && s.Quad.meshCollider.sharedMesh != (s.Collision ?? s.Owned)) return false;
        }
        return matched;
    }

    private void LateUpdate()
    {
        if (Field == null || Body == null) return;
        foreach (var s in states.Values)
        {
            // The quad may reset its filter to the original mesh. When the built geometry is still
            // current, the owned mesh is put back each frame.
            if (s.Owned != null && s.Quad != null && s.Quad.mesh == s.Original &&
                CurrentGeometry(s.Captured, s.ReadyGeometry, s.EdgeState, (int)s.Quad.edgeState) &&
                s.Quad.meshFilter != null && s.Quad.meshFilter.sharedMesh == s.Original)
                s.Quad.meshFilter.sharedMesh = s.Owned;
            if (s.ConcreteVisual != null && s.Quad != null)
                s.ConcreteVisual.SetActive(ConcreteVisible(s.Quad.gameObject.activeInHierarchy,
                    s.Quad.isVisible, s.Quad.meshRenderer != null && s.Quad.meshRenderer.enabled,
                    s.Quad.meshFilter != null && s.Quad.meshFilter.sharedMesh == s.Owned));
            if (s.Owned != null && s.Quad != null && s.Quad.mesh == s.Original &&
                s.Quad.meshCollider != null && s.Quad.meshCollider.enabled &&
                CurrentGeometry(s.Captured, s.ReadyGeometry, s.EdgeState, (int)s.Quad.edgeState))
            {
                Mesh expected = s.Collision ?? s.Owned;
                if (s.Quad.meshCollider.sharedMesh != expected) s.Quad.meshCollider.sharedMesh = expected;
            }
        }
        var active = FlightGlobals.ActiveVessel;
        // The focus is the active vessel projected onto the body's sphere. It is zero when there
        // is no active vessel.
        Vector3d focus = active == null ? Vector3d.zero :
            Body.GetRelSurfacePosition(active.GetWorldPos3D()).normalized * Body.Radius;
        // Iterates backwards because finished entries are removed in place.
        for (int i = jobs.Count - 1; i >= 0; i--)
        {
            State s = jobs[i];
            if (!s.Work.IsCompleted) continue;
            Task<CuttingUpload> work = s.Work;
            s.Work = null;
            jobs.RemoveAt(i);
            scheduling.Request();
            try
            {
                CuttingUpload result = work.GetAwaiter().GetResult();
                // The neighbour edges changed while the job ran, so the result was built for the
                // wrong seams. It is discarded and the quad recaptured.
                if (s.Quad == null || s.EdgeState != (int)s.Quad.edgeState)
                {
                    s.EdgeRestarts++;
                    Invalidate(s);
                    continue;
                }
                // For a first pass the region comes from the worker's key computation. From here
                // on it drives Distance and the touch test in UpdateField.
                s.Region = result.Region; s.HasRegion = true; s.InputKey = result.Key;
                s.Completed = result;
                completed.Add(s); completedBytes += result.Bytes;
            }
            catch (OperationCanceledException) { Invalidate(s); }
            catch (Exception ex) { Failed(s, ex, "Local cutting refinement"); }
        }
        // Priorities are recomputed each frame because the focus moves.
        foreach (State s in completed) s.Priority = Distance(s, focus);
        completed.Sort((a, b) => Compare(a, b));
        // Priority is a squared distance, so 65536 means within 256 units. Nearby first-time
        // results make UploadBudget allow more time.
        bool visibleWork = completed.Any(s => !s.ReadyGeometry && s.Priority < 65536f && Eligible(s));
        double uploadBudget = CuttingThroughput.UploadBudget(Time.unscaledDeltaTime * 1000f, visibleWork);
        int uploaded = 0;
        uploadTimer.Restart();
        terrainChanges.Clear();
        // i only advances for skipped entries. Upload, failure and invalidation all remove the
        // entry from completed, which shifts the next one into place.
        for (int i = 0; i < completed.Count; )
        {
            State s = completed[i];
            if (!Eligible(s)) { i++; continue; }
            if (s.EdgeState != (int)s.Quad.edgeState)
            {
                s.EdgeRestarts++; Invalidate(s); scheduling.Request(); continue;
            }
            CuttingUpload result = s.Completed;
            // Results without a mesh only revert geometry, so they bypass the budget check.
            if (result.Prepared.Mesh != null &&
                !CuttingThroughput.CanUpload(uploaded, uploadTimer.Elapsed.TotalMilliseconds,
                    uploadBudget, uploadEstimate)) break;
            // The result is removed before uploading, so a failing result is not retried as-is.
            // Failed decides whether a fresh capture follows.
            ForgetCompleted(s);
            try
            {
                double begin = uploadTimer.Elapsed.TotalMilliseconds;
                Upload(s, result);
                s.Retry.Reset(); s.ReadyGeometry = true;
                s.NeedsDetail = !result.Prepared.Final;
                if (result.Prepared.Final)
                {
                    s.Input = null; s.InputKey = null;
                    s.PendingSince = Time.realtimeSinceStartup;
                }
                if (result.Prepared.Mesh != null)
                {
                    uploaded++;
                    double elapsed = uploadTimer.Elapsed.TotalMilliseconds - begin;
                    // Moving average with a 0.05 ms floor. For example, an estimate of 0.25 and an
                    // upload taking 1.0 ms give 0.1875 + 0.25 = 0.4375.
                    uploadEstimate = uploadEstimate * 0.75 + Math.Max(0.05, elapsed) * 0.25;
                }
                lastProgress = Time.realtimeSinceStartup;
                scheduling.Request();
            }
            catch (Exception ex) { Failed(s, ex, "Cutting upload"); }
        }
        if (terrainChanges.Count > 0)
            RoadCollision.TerrainChanged(terrainChanges);

        if (scheduling.Due(Time.unscaledTime))
        {
            ready.Clear();
            foreach (var s in states.Values)
            {
                if (!Eligible(s)) continue;
                // An idle captured state whose edges changed holds stale geometry, so it is
                // invalidated before the work test.
                if (s.Captured && s.Work == null && s.Completed == null &&
                    s.EdgeState != (int)s.Quad.edgeState)
                {
                    s.EdgeRestarts++; Invalidate(s);
                }
                if (CuttingThroughput.NeedsWork(s.Captured, s.NeedsDetail, s.Work != null, s.Completed != null) &&
                    s.Retry.Ready(Time.unscaledTime))
                {
                    s.Priority = Distance(s, focus); ready.Add(s);
                }
            }
            ready.Sort((a, b) => Compare(a, b));
        }
        TrimCompleted();
        int detailJobs = jobs.Count(s => s.NeedsDetail);
        captureTimer.Restart();
        int captured = 0;
        // Jobs start while workers are free and the completed backlog has room. After the first
        // capture in a frame, capturing stops once 1.5 ms have been spent.
        for (int i = 0; i < ready.Count && jobs.Count < TerrainWorkBudget.CuttingWorkers &&
                CuttingThroughput.CanPrepare(completed.Count, completedBytes); )
        {
            if (captured > 0 && captureTimer.Elapsed.TotalMilliseconds >= 1.5) break;
            State s = ready[i];
            if (!Eligible(s) || !CuttingThroughput.NeedsWork(s.Captured, s.NeedsDetail, s.Work != null, s.Completed != null))
            { ready.RemoveAt(i); continue; }
            if (Time.frameCount < s.ReadyFrame) { i++; continue; }
            bool detail = s.NeedsDetail;
            // A detail pass reuses the earlier snapshot, so that snapshot is only valid for the
            // edge state it was taken at.
            if (detail && s.EdgeState != (int)s.Quad.edgeState)
            {
                s.EdgeRestarts++; Invalidate(s); ready.RemoveAt(i); scheduling.Request(); continue;
            }
            if (!TerrainWorkBudget.CanStartCutting(detail, jobs.Count, detailJobs, TerrainWorkBudget.CuttingWorkers)) { i++; continue; }
            ready.RemoveAt(i); captured++;
            try
            {
                // Values are copied into locals so the worker never reads State fields that the
                // main thread keeps changing.
                CuttingRefinement.Input input = detail ? s.Input : Capture(s);
                CancellationToken token = s.Cancel.Token;
                EarthworkField field = Field;
                bool force = s.Force;
                EarthworkRegion region = s.Region;
                string key = detail ? s.InputKey : null;
                s.Input = input;
                s.EdgeState = (int)s.Quad.edgeState;
                s.Captured = true; s.SubmittedAt = Time.realtimeSinceStartup;
                JobProgress progress = new JobProgress();
                s.Progress = progress;
                s.Work = Task.Run(() =>
                {
                    Stopwatch worker = Stopwatch.StartNew();
                    progress.Stage = "hashing input";
                    // For a first pass the key is computed on the worker, and the out parameter
                    // also assigns the captured region local. A detail pass reuses the stored key
                    // and region.
                    string cacheKey = key ?? CuttingGeometryCache.Key(input, field, out region);
                    Action<string> phase = value => progress.Stage = value;
                    // The detail pass builds the full mesh and marks it final. The first pass may
                    // return a non-final mesh, which sets NeedsDetail after upload.
                    CuttingRefinement.Prepared prepared = detail ?
                        new CuttingRefinement.Prepared { Mesh = cache.Build(input, field,
                            token, force, cacheKey, phase), Final = true } :
                        cache.Prepare(input, field, token, force, cacheKey, phase);
                    progress.Stage = "preparing upload bounds";
                    CuttingUpload upload = CuttingUpload.Prepare(prepared, region, cacheKey, token);
                    // Several workers add to the total concurrently, so the add is atomic.
                    Interlocked.Add(ref workerMilliseconds, worker.ElapsedMilliseconds);
                    return upload;
                }, token);
                jobs.Add(s);
                if (detail) detailJobs++;
            }
            catch (Exception ex) { Failed(s, ex, "Cutting snapshot"); }
        }
        int pending = Pending;
        // Records when a visible backlog starts and logs the time taken to drain it together with
        // cumulative worker time and cache counters.
        if (pending > 0 && !busy)
        {
            busy = true;
            lastProgress = busySince = Time.realtimeSinceStartup;
        }
        else if (pending == 0 && busy)
        {
            busy = false;
            Debug.Log("[KerbinHighways] Visible cutting queue drained: " +
                (Time.realtimeSinceStartup - busySince).ToString("F2") + " s; cumulative worker time=" +
                workerMilliseconds + " ms; workers=" + TerrainWorkBudget.CuttingWorkers + CacheReport);
        }
        // Warns when nothing has been uploaded for 15 seconds, at most once every 30 seconds.
        if (pending > 0 && Time.realtimeSinceStartup - lastProgress >= 15f &&
            Time.realtimeSinceStartup >= nextDiagnostic)
        {
            nextDiagnostic = Time.realtimeSinceStartup + 30f;
            Debug.LogWarning("[KerbinHighways] Cutting progress slow: " + QueueReport(focus));
        }
    }

    /// <summary>
    /// Removes a waiting result from the completed list, subtracts its bytes from the backlog size
    /// and clears the reference.
    /// </summary>
    private void ForgetCompleted(State s)
    {
        if (s.Completed == null) return;
        completedBytes -= s.Completed.Bytes;
        completed.Remove(s);
        s.Completed = null;
    }
    /// <summary>
    /// When the backlog is full, invalidates ineligible results starting from the end of the sorted
    /// list, the lowest priority, until preparation may continue. Eligible results are kept.
    /// </summary>
    private void TrimCompleted()
    {
        if (CuttingThroughput.CanPrepare(completed.Count, completedBytes)) return;
        for (int i = completed.Count - 1; i >= 0 &&
            !CuttingThroughput.CanPrepare(completed.Count, completedBytes); i--)
        {
            State s = completed[i];
            if (!Eligible(s)) Invalidate(s);
        }
    }

    /// <summary>
    /// Counts states still needing work, split by whether geometry was already uploaded. It
    /// describes at most four of them in dictionary order; the distance is the square root of
    /// Distance.
    /// </summary>
    internal string QueueReport(Vector3d focus)
    {
        int initial = 0, detail = 0;
        var current = new List<string>();
        foreach (var s in states.Values)
        {
            if (!Eligible(s) || (s.Captured && s.Work == null && s.Completed == null && !s.NeedsDetail)) continue;
            if (s.ReadyGeometry) detail++; else initial++;
            if (current.Count < 4)
            {
                string state = s.Work != null ?
                    s.Work.Status + " / " + s.Progress?.Stage + " / job " +
                        (Time.realtimeSinceStartup - s.SubmittedAt).ToString("F1") + "s" :
                    s.Completed != null ? "waiting upload" : !s.Retry.Ready(Time.unscaledTime) ? "retry " + s.Retry.Error : "queued";
                current.Add(s.Quad.name + " " + (s.ReadyGeometry ? "detail" : "initial") + " " + state +
                    ", age=" + (Time.realtimeSinceStartup - s.PendingSince).ToString("F1") +
                    "s, distance=" + Math.Sqrt(Distance(s, focus)).ToString("F0") +
                    "m, edge=" + s.EdgeState + "/" + (int)s.Quad.edgeState + ", edge restarts=" + s.EdgeRestarts);
            }
        }
        return "initial=" + initial + ", detail=" + detail + ", running=" + jobs.Count + ", completed=" +
            completed.Count + ", completed MiB=" + (completedBytes / 1048576.0).ToString("F1") +
            ", driver active=" + isActiveAndEnabled + "; " + string.Join(" | ", current);
    }

    private static void Failed(State s, Exception ex, string stage)
    {
        // A state with no upload yet is recaptured next time. A state with an upload keeps
        // Captured, so a pending detail pass is retried from its stored input.
        if (!s.ReadyGeometry) s.Captured = false;
        if (s.Retry.Failed(Time.unscaledTime, ex.GetBaseException().Message))
            Debug.LogError("[KerbinHighways] " + stage + "; retrying after a delay: " + ex);
    }

    /// <summary>
    /// Returns the state to the uncaptured stage. The owned mesh stays on the quad until a new
    /// upload replaces it, but LateUpdate stops reasserting it because ReadyGeometry is false.
    /// </summary>
    private void Invalidate(State s)
    {
        ForgetCompleted(s);
        s.Captured = false; s.ReadyGeometry = false; s.NeedsDetail = false;
        s.Input = null; s.InputKey = null; s.HasFootprint = false;
        s.ReadyFrame = Time.frameCount + 1;
    }

    /// <summary>
    /// CompareCuttings orders by the detail flag and priority first. Ties go to the smaller
    /// footprint.
    /// </summary>
    private static int Compare(State a, State b)
    {
        int order = TerrainWorkBudget.CompareCuttings(a.NeedsDetail, a.Priority, b.NeedsDetail, b.Priority);
        return order != 0 ? order : a.Footprint.CompareTo(b.Footprint);
    }

    /// <summary>
    /// Uses the refinement region once known. Before that it uses a footprint built from the
    /// original bounds at the quad's current pose, cached until Invalidate clears it. It also
    /// updates Footprint as a side effect.
    /// </summary>
    private float Distance(State s, Vector3d focus)
    {
        EarthworkRegion region = s.Region;
        if (!s.HasRegion)
        {
            if (!s.HasFootprint)
            {
                TerrainPatchFrame.Pose pose = TerrainPatchFrame.Between(s.Quad.quadTransform, Body.transform);
                s.FootprintRegion = TerrainPriority.Bounds(s.Original.bounds, pose.Origin, pose.Basis, Body.Radius);
                s.HasFootprint = true;
            }
            region = s.FootprintRegion;
        }
        s.Footprint = (region.Max - region.Min).sqrMagnitude;
        return (float)TerrainPriority.Distance(region, focus);
    }

    /// <summary>
    /// Restores every quad's meshes and destroys the created objects before clearing all lists and
    /// the byte counter.
    /// </summary>
    public void OnDestroy()
    {
        foreach (var s in states.Values) Release(s);
        states.Clear(); ready.Clear(); jobs.Clear(); completed.Clear(); completedBytes = 0;
    }

}
