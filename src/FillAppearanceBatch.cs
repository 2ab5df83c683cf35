/*
 * Collects terrain colour queries for embankment fills in two phases. On the main thread, Capture
 * finds the loaded quad under each anchor, copies that quad's vertices, triangles and vertex
 * colours once into a Snapshot, and records a Query holding the point in the quad's local space.
 * Prepare then hands copies of the snapshot and query lists to a background task, where
 * SampleCaptured fills each Query's Ground colour from its snapshot's arrays. Current reports
 * whether a captured quad and texture still match the live scene, and Release drops all copied
 * data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace KerbinHighways
{
    // Copies loaded terrain quad meshes on the main thread and samples their
    // vertex colours at the captured points in the background.
    internal sealed class FillAppearanceBatch
    {
        /// <summary>
        /// Batch limits read by Full: 32 queries, or 32 MiB of the byte estimate summed in Capture.
        /// </summary>
        internal const int MaximumQueries = 32;
        /// <summary>
        /// Snapshots with at least this many queries get a TerrainColourIndex before sampling;
        /// those with fewer are interpolated straight from the raw arrays.
        /// </summary>
        internal const int MinimumIndexedQueries = 16;
        internal const long MaximumSnapshotBytes = 32L * 1024L * 1024L;
        /// <summary>
        /// SearchMilliseconds is written by the background task in Prepare; TerrainScans counts how
        /// often the list of loaded quads had to be rebuilt.
        /// </summary>
        internal long SnapshotBytes, SearchMilliseconds;
        internal int TerrainScans;
        internal bool Full
        { get { return Queries.Count >= MaximumQueries || SnapshotBytes >= MaximumSnapshotBytes; } }

        internal sealed class Snapshot
        {
            internal PQ Quad;
            internal Mesh Mesh;
            internal int Edge;
            internal Transform Parent;
            internal Vector3 Position, Scale;
            internal Quaternion Rotation;
            internal Bounds Bounds;
            internal Vector3[] Vertices;
            internal int[] Triangles;
            internal Color[] Colours;
            internal TerrainColourIndex Index;
            /// <summary>
            /// True only while the live quad keeps the same mesh object, has a renderer with a
            /// material, is visible, and keeps the edge state, mesh bounds, parent and local
            /// transform recorded at capture; any change means the copied arrays may no longer
            /// describe it.
            /// </summary>
            internal bool Current
            {
                get
                {
                    return Quad != null && Quad.mesh == Mesh && Mesh != null
                        && Quad.meshRenderer != null
                        && Quad.meshRenderer.sharedMaterial != null
                        && Quad.isVisible && (int)Quad.edgeState == Edge
                        && Mesh.bounds == Bounds && Quad.transform.parent == Parent
                        && Quad.transform.localPosition == Position
                        && Quad.transform.localRotation == Rotation
                        && Quad.transform.localScale == Scale;
                }
            }
            /// <summary>
            /// Queries sampled from this snapshot; their count decides whether an index is built.
            /// </summary>
            internal readonly List<Query> Queries = new List<Query>();
        }

        internal sealed class Query
        {
            internal Texture Texture;
            internal Color Ground;
            internal Vector3 Point;
            internal bool Valid;
            internal Snapshot Source;
            /// <summary>
            /// Also requires the quad's ground texture to still be the one captured.
            /// </summary>
            internal bool Current
            { get { return Source.Current && StaticGroundMaterial.TextureFor(Source.Quad) == Texture; } }
        }

        /// <summary>
        /// Latest snapshot per quad, so several queries on one quad share a single copy of its
        /// mesh.
        /// </summary>
        private readonly Dictionary<PQ, Snapshot> snapshots = new Dictionary<PQ, Snapshot>();
        private readonly TerrainCandidateSnapshot<PQ> candidates =
            new TerrainCandidateSnapshot<PQ>();
        internal readonly List<Query> Queries = new List<Query>();
        /// <summary>
        /// Every snapshot created, including those replaced in snapshots after going stale, so
        /// their queries are still sampled.
        /// </summary>
        private readonly List<Snapshot> allSnapshots = new List<Snapshot>();

        internal Query Capture(CelestialBody body, Vector3d anchor)
        {
            // Reuses the loaded-quad list while the body and sampler revision are unchanged; the
            // lambda runs only when a rescan is needed.
            PQ[] loaded = candidates.Get(body, TerrainMaterialSampler.Revision, () => {
                TerrainScans++;
                return TerrainMaterialSampler.LoadedQuads(body).ToArray(); });
            // The anchor is body-local; it is moved to world space for the quad search, then into
            // the quad's local space for the query.
            Vector3 point = body.transform.TransformPoint(
                (Vector3)anchor);
            PQ patch = TerrainMaterialSampler.Find(body, point, loaded);
            if (patch == null)
                throw new InvalidOperationException("Local terrain is not loaded yet. Enter flight near the road, then retry earthworks.");
            Texture texture = StaticGroundMaterial.TextureFor(patch);
            Snapshot snapshot;
            // A new copy is taken when the quad has no snapshot yet or its mesh, state or
            // transform changed since the last one.
            if (!snapshots.TryGetValue(patch, out snapshot) || !snapshot.Current)
            {
                Mesh mesh = patch.mesh;
                Transform transform = patch.transform;
                snapshot = new Snapshot {
                    Quad = patch, Mesh = mesh, Edge = (int)patch.edgeState,
                    Parent = transform.parent, Position = transform.localPosition,
                    Rotation = transform.localRotation, Scale = transform.localScale,
                    Bounds = mesh.bounds,
                    Vertices = mesh.vertices, Triangles = mesh.triangles,
                    Colours = mesh.colors };
                // Colours must pair one-to-one with vertices and at least one triangle must exist,
                // or sampling has nothing to interpolate.
                if (snapshot.Colours.Length != snapshot.Vertices.Length ||
                    snapshot.Triangles.Length < 3)
                    throw new InvalidOperationException("Loaded terrain has no readable vertex colours. Move near the road and retry earthworks.");
                // Estimate of 12 bytes per vertex, 4 per index and 16 per colour; for example
                // 1,000 vertices and 3,000 indices add 12,000 + 12,000 + 16,000 = 40,000 bytes.
                SnapshotBytes += snapshot.Vertices.Length * 12L +
                    snapshot.Triangles.Length * 4L + snapshot.Colours.Length * 16L;
                snapshots[patch] = snapshot; allSnapshots.Add(snapshot);
            }
            Query query = new Query {
                Texture = texture, Point = patch.transform.InverseTransformPoint(point),
                Source = snapshot };
            snapshot.Queries.Add(query); Queries.Add(query);
            return query;
        }

        internal Task Prepare(CancellationToken cancel)
        {
            // The lists are copied so later Capture calls on the main thread don't change what the
            // task iterates.
            Snapshot[] work = allSnapshots.ToArray(); Query[] queries = Queries.ToArray();
            return Task.Run(() => { Stopwatch watch = Stopwatch.StartNew();
                SampleCaptured(work, queries, cancel);
                SearchMilliseconds = watch.ElapsedMilliseconds; }, cancel);
        }

        /// <summary>
        /// The index pass finishes before the query pass starts, since Parallel.ForEach returns
        /// only when all its items are done, so each query sees its snapshot's final Index. The
        /// sample score is discarded.
        /// </summary>
        internal static void SampleCaptured(Snapshot[] work, Query[] queries,
            CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            ParallelOptions options = new ParallelOptions {
                MaxDegreeOfParallelism = TerrainWorkBudget.Workers,
                CancellationToken = cancel };
            Parallel.ForEach(work, options, snapshot => {
                snapshot.Index = snapshot.Queries.Count >= MinimumIndexedQueries ?
                    new TerrainColourIndex(snapshot.Vertices, snapshot.Triangles,
                        snapshot.Colours, cancel) : null; });
            Parallel.ForEach(queries, options, query => { cancel.ThrowIfCancellationRequested();
                float score; Snapshot s = query.Source;
                query.Ground = s.Index == null ? TerrainColourSample.Interpolate(
                        s.Vertices, s.Triangles, s.Colours, query.Point, out score) :
                    s.Index.Read(query.Point, out score);
                // Valid stays false for any query whose sample did not complete.
                query.Valid = true; });
        }

        /// <summary>
        /// Drops the copied mesh arrays, indexes and the links between queries and snapshots, and
        /// empties every list and the candidate cache, so the batch starts again from empty.
        /// </summary>
        internal void Release()
        {
            foreach (Snapshot snapshot in allSnapshots)
            {
                snapshot.Vertices = null; snapshot.Triangles = null;
                snapshot.Colours = null; snapshot.Index = null;
                snapshot.Queries.Clear();
            }
            foreach (Query query in Queries)
            {
                query.Source = null; query.Texture = null;
            }
            allSnapshots.Clear(); snapshots.Clear(); Queries.Clear();
            candidates.Clear();
        }
    }
}
