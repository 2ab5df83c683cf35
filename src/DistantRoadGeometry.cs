/*
 * Builds low-detail grey road ribbons for Kerbin roads and shows them in scaled space during
 * flight, so roads stay visible beyond the range of their full models. DistantRoadGeometry turns a
 * road definition into guide segments, then merges runs of those segments into double-sided quads,
 * grouped into chunks with local vertices and a bounding radius. DistantRoads keys that geometry
 * by placement, builds it on a worker task one road at a time, and uploads at most one mesh per
 * frame under a 32 MiB budget. Each frame it also updates a capped, time-limited round-robin slice
 * of roads, positioning each one in the body's frame and switching each chunk on or off by
 * coverage, on-screen size and horizon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal static class DistantRoadGeometry
    {
        struct Edge
        {
            internal Vector3d Left;
            internal Vector3d Right;
            internal Vector3d Centre;
        }

        /// <summary>
        /// Returns the cross-road edge at one end of a guide, with end=false for A and true for B.
        /// The tangent always runs from A to B, so both ends share one direction. Bank is an angle
        /// in radians that turns the sideways vector toward the normal, and width is applied on
        /// each side as a half width. Example: bank 0 and width 3 place Left and Right 6 units
        /// apart, level across the road.
        /// </summary>
        private static Edge EdgeAt(EarthGuide g, bool end)
        {
            Vector3d centre = end ? g.B : g.A;
            double width = end ? g.WidthB : g.WidthA;
            double bank = end ? g.BankB : g.BankA;
            var tangent = ((Vector3d)g.B - g.A).normalized;
            // The up hint is the centre lifted 600000 along world up, normalised, so the cross
            // product with the tangent gives a sideways vector across the road rather than along
            // it.
            var side = Vector3d.Cross((centre + Vector3d.up * 600000d).normalized, tangent).normalized;
            var normal = Vector3d.Cross(tangent, side).normalized;
            // Rotates side within the side/normal plane. At bank 0 side is unchanged; at a
            // positive bank the Right edge rises along the normal and the Left edge drops.
            side = side * Math.Cos(bank) + normal * Math.Sin(bank);
            return new Edge { Left = centre - side * width, Right = centre + side * width, Centre = centre };
        }

        /// <summary>
        /// Returns the squared distance from p to the segment a-b, not to the infinite line,
        /// because t is clamped to [0,1]. The 1E-9 floor keeps a zero-length segment from dividing
        /// by zero, so it measures to a. Example: a=(0,0,0), b=(10,0,0), p=(5,1,0) gives t=0.5 and
        /// a result of 1.
        /// </summary>
        private static double Error(Vector3d p, Vector3d a, Vector3d b)
        {
            var delta = b - a;
            double t = Math.Max(0d,
                Math.Min(1d, Vector3d.Dot(p - a, delta) / Math.Max(1E-9, delta.sqrMagnitude)));
            return (p - a - delta * t).sqrMagnitude;
        }

        /// <summary>
        /// Produces the guide segments that Build meshes. Stored earth guides are used when they
        /// exist, and the road centreline is sampled only when none survive the filter.
        /// </summary>
        internal static List<EarthGuide> Sources(RoadDefinition d)
        {
            var result =
                new List<EarthGuide>();
            // The widest half width of the road and its connectors, at least 0.5. It caps the
            // cut-only guides below.
            double width = Math.Max(0.5, d.HalfWidth);
            foreach (var c in d.Connectors) width = Math.Max(width, c.HalfWidth);
            foreach (var source in d.EarthGuides)
            {
                // Skips guides shorter than about 0.001 (squared length 1E-6) and guides with a
                // zero or negative width at either end.
                if ((source.B - source.A).sqrMagnitude <= 1E-6 ||
                    source.WidthA <= 0d || source.WidthB <= 0d)
                    continue;
                // Cut-only guides are narrowed by 2, floored at 0.5 and capped at the road width.
                // Example: WidthA 5 with road width 3 gives 3, and WidthA 2 gives 0.5.
                double wa = source.CutOnly
                    ? Math.Min(width, Math.Max(0.5, source.WidthA - 2d))
                    : source.WidthA;
                double wb = source.CutOnly
                    ? Math.Min(width, Math.Max(0.5, source.WidthB - 2d))
                    : source.WidthB;
                result.Add(new EarthGuide
                {
                    A = source.A, B = source.B,
                    WidthA = wa, WidthB = wb,
                    BankA = source.BankA, BankB = source.BankB
                });
            }

            // An empty result is returned as is when the road has no length, so a zero-length road
            // with no usable guides yields no geometry.
            if (result.Count > 0 || d.Length <= 0d) return result;
            double halfWidth = Math.Max(0.5, d.HalfWidth);
            // The step is 100 for straight roads (Radius 0 or less). For curves it is a tenth of
            // the radius, kept between 2 and 100. Example: Length 250 with Radius 50 gives a step
            // of 5 and 50 segments. Length 250 with Radius 0 gives ceil(2.5) = 3 segments.
            int segments = Math.Max(1, (int)Math.Ceiling(d.Length /
                Math.Min(100d, d.Radius > 0d ? Math.Max(2d, d.Radius * 0.1d) : 100d)));
            for (int i = 0; i < segments; i++)
                result.Add(new EarthGuide
                {
                    A = Earthworks.Centre(d, d.Length * i / segments),
                    B = Earthworks.Centre(d, d.Length * (i + 1) / segments),
                    WidthA = halfWidth,
                    WidthB = halfWidth
                });
            return result;
        }

        /// <summary>
        /// Turns guides into chunks of ribbon mesh. Each run of joined guides becomes one quad of
        /// four vertices. A chunk is closed by finish when it would pass 2000 units of path,
        /// already holds 4096 vertices, or the next run starts more than 2000 units from the chunk
        /// origin. Vertices stay relative to the chunk origin, so floats do not have to hold large
        /// absolute coordinates. Build runs on a worker task and touches only its arguments and
        /// locals.
        /// </summary>
        internal static DistantRoadData[] Build(List<EarthGuide> guides)
        {
            var result =
                new List<DistantRoadData>();
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Vector3d origin = Vector3d.zero;
            double distance = 0d, width = 0d, radius = 0d;

            // Closes the current chunk. It recentres the vertices on the middle of their bounding
            // box, so Radius is the bounding sphere about the stored Origin. It then emits the
            // chunk and resets the accumulators for the next one. It does nothing when no vertices
            // are pending, so the final call after the loop is harmless.
            Action finish = delegate
            {
                if (vertices.Count == 0) return;
                var min = (Vector3d)vertices[0];
                var max = min;
                foreach (var v in vertices)
                {
                    min = new Vector3d(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vector3d(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                var pivot = (min + max) * 0.5;
                var local = new Vector3[vertices.Count];
                radius = 0d;
                for (int i = 0; i < local.Length; i++)
                {
                    var v = (Vector3d)vertices[i] - pivot;
                    local[i] = v;
                    radius = Math.Max(radius, v.magnitude);
                }
                result.Add(new DistantRoadData
                {
                    Origin = (Vector3)(origin + pivot), Vertices = local, Triangles = triangles.ToArray(),
                    Radius = radius, HalfWidth = width
                });
                vertices.Clear();
                triangles.Clear();
                distance = width = radius = 0d;
            };

            // start moves past each merged run (start = end + 1), so every guide ends up in
            // exactly one quad.
            for (int start = 0; start < guides.Count;)
            {
                var first = EdgeAt(guides[start], false);
                int end = start;
                var last = EdgeAt(guides[end], true);
                while (end + 1 < guides.Count)
                {
                    var next = guides[end + 1];
                    var current = guides[end];
                    // A guide joins the run only when it continues the previous one: ends within
                    // 0.01, half widths within 0.01, banks within 1E-4.
                    if ((next.A - current.B).sqrMagnitude > 1E-4 ||
                        Math.Abs(next.WidthA - current.WidthB) > 0.01d ||
                        Math.Abs(next.BankA - current.BankB) > 1E-4d) break;
                    var candidateEdge = EdgeAt(next, true);
                    // Limits a single quad to 500 units of straight-line span from the run's first
                    // centre.
                    if ((candidateEdge.Centre - first.Centre).sqrMagnitude > 500d * 500d) break;
                    bool fits = true;
                    // Every end edge already in the run, the current end included, must lie within
                    // 1 unit (squared error 1) of the straight edges from the first edge to the
                    // candidate end. Otherwise a curve would be flattened into a visibly wrong
                    // chord.
                    for (int i = start; i <= end && fits; i++)
                    {
                        var e = EdgeAt(guides[i], true);
                        fits = Error(e.Left, first.Left, candidateEdge.Left) <= 1d &&
                               Error(e.Right, first.Right, candidateEdge.Right) <= 1d;
                    }
                    if (!fits) break;
                    end++;
                    last = candidateEdge;
                }

                double pathLength = (last.Centre - first.Centre).magnitude;
                if (distance + pathLength > 2000d || vertices.Count >= 4096 ||
                    (vertices.Count > 0 && (first.Centre - origin).sqrMagnitude > 4000000d)) finish();
                if (vertices.Count == 0) origin = first.Centre;
                int offset = vertices.Count;
                foreach (var p in new[] { first.Left, first.Right, last.Left, last.Right })
                {
                    var v = p - origin;
                    vertices.Add(v);
                    radius = Math.Max(radius, v.magnitude);
                }
                // Four triangles over vertices first-left, first-right, last-left and last-right
                // (0..3). The last two repeat the first two with reversed winding, so the ribbon
                // is drawn from both sides with no backface setting.
                triangles.AddRange(new[] { offset, offset + 2, offset + 1, offset + 1, offset + 2, offset + 3, offset + 1, offset + 2, offset, offset + 3, offset + 2, offset + 1 });
                // The chunk's HalfWidth is the widest end of any run in it. The visibility test
                // uses it for on-screen size.
                width = Math.Max(width, Math.Max(guides[start].WidthA, guides[end].WidthB));
                distance += pathLength;
                start = end + 1;
            }
            finish();
            return result.ToArray();
        }
    }

    /// <summary>
    /// Unity creates this component on every flight scene load, because it is registered with
    /// once=false.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class DistantRoads : MonoBehaviour
    {
        /// <summary>
        /// Geometry shared by every piece with the same placement key. Pending holds the worker
        /// build until Upload collects it. Meshes then fill one per frame, in Data order, until
        /// Ready. Failed entries stay cached, so they are never rebuilt, and pieces that need them
        /// are not shown.
        /// </summary>
        sealed class Cache
        {
            internal System.Threading.Tasks.Task<DistantRoadData[]> Pending;
            internal DistantRoadData[] Data;
            internal readonly List<Mesh> Meshes = new List<Mesh>();
            internal bool Failed;
            internal long Bytes;
            internal bool Ready { get { return Data != null && Meshes.Count == Data.Length; } }
        }
        /// <summary>
        /// Per-road display state. Position, Rotation and Scale hold the instance transform last
        /// applied, so Tick can tell when the placement moved.
        /// </summary>
        sealed class Piece
        {
            internal string Id, Definition;
            internal GameObject Root;
            internal Cache Geometry;
            internal Vector3d Origin;
            internal RoadFrame Frame;
            internal Vector3 Position, Scale;
            internal Quaternion Rotation;
            internal bool Positioned;
            internal readonly List<MeshRenderer> Renderers = new List<MeshRenderer>();
        }
        /// <summary>
        /// Snapshot of a camera taken once per frame, so coverage tests do not query camera objects
        /// for every chunk.
        /// </summary>
        struct LocalCamera { internal Vector3 Position, Forward; internal float Near, Far; internal int Mask; }
        private readonly List<LocalCamera> localCameras =
            new List<LocalCamera> (4);
        private readonly Dictionary<string, Cache> cache =
            new Dictionary<string, Cache>();
        private readonly Dictionary<string, Piece> pieces =
            new Dictionary<string, Piece>();
        private GameObject root;
        private Material material;
        private CelestialBody body;
        private HighwaysSave observed;
        private readonly List<string> ids = new List<string>();
        private int cursor;
        private float nextScan;
        private readonly List<string> removed =
            new List<string>();
        private readonly System.Diagnostics.Stopwatch budget = new System.Diagnostics.Stopwatch();
        private long bytes;
        /// <summary>
        /// Upper limit on the estimated mesh bytes held across all cache entries.
        /// </summary>
        private const long MaxBytes = 32L * 1024L * 1024L;
        private int generation = -1;
        private bool enabledSetting = true;

        /// <summary>
        /// Root is resynced before each camera culls, and not only in LateUpdate, so the
        /// scaled-space position tracks the body for every camera.
        /// </summary>
        public void OnEnable() { Camera.onPreCull += BeforeCamera; }
        public void OnDisable()
        {
            Camera.onPreCull -= BeforeCamera;
            if (root != null) root.SetActive(false);
        }
        /// <summary>
        /// Places root at the body's scaled-space position and rotation, and shrinks it by the
        /// scaled-space factor. Children can then be laid out in body-relative metres.
        /// </summary>
        private void SyncFrame()
        {
            root.transform.SetPositionAndRotation(
                ScaledSpace.LocalToScaledSpace(body.position), body.transform.rotation);
            root.transform.localScale = Vector3.one * ScaledSpace.InverseScaleFactor;
        }
        private void BeforeCamera(Camera camera)
        {
            // Resyncs only for cameras that draw root's layer, and only while root is showing and
            // map view is off.
            if (root != null && root.activeSelf && body != null &&
                ScaledSpace.Instance != null && !MapView.MapIsEnabled &&
                (camera.cullingMask & (1 << root.layer)) != 0)
                SyncFrame();
        }

        public void Start()
        {
            var nodes = GameDatabase.Instance?.GetConfigNodes("KH_DISTANT_ROADS");
            if (nodes == null || nodes.Length == 0) return;
            // The last KH_DISTANT_ROADS node wins. Only the value "false", in any case, turns the
            // preview off. A missing value leaves it on.
            enabledSetting = !string.Equals(
                nodes[nodes.Length - 1].GetValue("enabled"), "false",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tears down everything built for the current save and body. Destroying root also removes
        /// every piece's GameObject beneath it. The dictionaries are then emptied, so nothing keeps
        /// destroyed objects.
        /// </summary>
        private void Clear()
        {
            if (root != null) { root.SetActive(false); Destroy(root); }
            root = null;
            foreach (var entry in cache.Values)
                foreach (var mesh in entry.Meshes) if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
            material = null;
            cache.Clear(); pieces.Clear(); ids.Clear(); removed.Clear();
            cursor = 0; bytes = 0; nextScan = 0f;
        }

        /// <summary>
        /// Creates the material and root once. Returning false while the scaled body or ScaledSpace
        /// is missing makes LateUpdate try again next frame. A missing shader throws, and
        /// LateUpdate's handler logs it.
        /// </summary>
        private bool Initialise(CelestialBody target)
        {
            if (root != null) return true;
            if (target.scaledBody == null || ScaledSpace.Instance == null) return false;
            var shader = Shader.Find("KSP/Unlit") ?? Shader.Find("Unlit/Color");
            if (shader == null || !shader.isSupported)
                throw new NotSupportedException("The distant road colour shader is unavailable.");
            material = new Material(shader)
            {
                name = "KH distant grey road",
                color = new Color(0.5f, 0.49f, 0.46f, 1f),
                mainTexture = Texture2D.whiteTexture
            };
            // Root takes the scaled body's layer so scaled-space cameras render it. It starts
            // inactive until LateUpdate switches it on.
            root = new GameObject("KH_DistantRoads_VisualOnly") { layer = target.scaledBody.layer };
            root.SetActive(false);
            return true;
        }

        /// <summary>
        /// Returns cached geometry for this placement, or starts a build for it. It returns null,
        /// so the caller retries on a later tick, while any other build is pending or once the byte
        /// budget is reached. At most one worker build therefore runs at a time. Sources runs here
        /// on the main thread, and only Build goes to the worker.
        /// </summary>
        private Cache Geometry(KerbalKonstructs.Core.StaticInstance instance, RoadDefinition definition)
        {
            var key = DistantRoadPolicy.Key(definition.Id, definition.Shape,
                                            instance.UUID, instance.RelativePosition,
                                            instance.Orientation);
            Cache entry;
            if (cache.TryGetValue(key, out entry)) return entry;
            foreach (var active in cache.Values) if (active.Pending != null) return null;
            if (bytes >= MaxBytes) return null;
            var guides = DistantRoadGeometry.Sources(definition);
            entry = new Cache { Pending = System.Threading.Tasks.Task.Run(delegate { return DistantRoadGeometry.Build(guides); }) };
            cache.Add(key, entry);
            return entry;
        }

        /// <summary>
        /// Drops a geometry entry that no piece shows any more, with its meshes and its share of
        /// the byte budget, so moved or deleted placement-keyed roads do not fill the budget.
        /// </summary>
        private void Release(Cache entry)
        {
            if (entry == null) return;
            // Keeps the entry while any piece still points at it.
            foreach (var piece in pieces.Values) if (piece.Geometry == entry) return;
            string key = null;
            foreach (var pair in cache) if (pair.Value == entry) key = pair.Key;
            if (key != null) cache.Remove(key);
            foreach (var mesh in entry.Meshes) if (mesh != null) Destroy(mesh);
            bytes -= entry.Bytes;
        }

        /// <summary>
        /// Advances the cache by at most one step per frame. It stops at the first unfinished
        /// build, collects a finished one, or uploads one chunk mesh. A faulted build is marked
        /// Failed and its error is rethrown to LateUpdate's handler.
        /// </summary>
        private void Upload()
        {
            foreach (var entry in cache.Values)
            {
                if (entry.Failed) continue;
                if (entry.Pending != null)
                {
                    if (!entry.Pending.IsCompleted) return;
                    var pending = entry.Pending; entry.Pending = null;
                    if (pending.IsFaulted) { entry.Failed = true; throw pending.Exception.GetBaseException(); }
                    entry.Data = pending.Result;
                    long added = 0;
                    // Counts each chunk's byte estimate twice. If the total would pass MaxBytes,
                    // the entry is dropped to Failed instead of partly uploaded.
                    foreach (var data in entry.Data) added += data.Bytes * 2L;
                    if (bytes + added > MaxBytes) { entry.Data = null; entry.Failed = true; return; }
                    bytes += added; entry.Bytes = added;
                }
                if (entry.Data == null || entry.Ready) continue;
                var chunk = entry.Data[entry.Meshes.Count];
                var mesh = new Mesh { name = "KH distant road ribbon" };
                try
                {
                    mesh.vertices = chunk.Vertices; mesh.triangles = chunk.Triangles;
                    // UploadMeshData(true) sends the mesh to the GPU and frees its CPU-side copy,
                    // since these meshes are never edited afterwards.
                    mesh.RecalculateBounds(); mesh.UploadMeshData(true);
                    entry.Meshes.Add(mesh);
                }
                catch { Destroy(mesh); entry.Failed = true; throw; }
                return;
            }
        }

        /// <summary>
        /// Runs at most once a second of unscaled time. It removes pieces whose ids left the save,
        /// releases their geometry, and refreshes the id list that LateUpdate walks. cursor wraps
        /// to 0 if the list shrank under it.
        /// </summary>
        private void Scan(HighwaysSave save)
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 1f;
            removed.Clear();
            foreach (var entry in pieces) if (!save.Roads.ContainsKey(entry.Key)) removed.Add(entry.Key);
            foreach (var key in removed)
            {
                if (pieces[key].Root != null) Destroy(pieces[key].Root);
                var geometry = pieces[key].Geometry;
                pieces.Remove(key);
                Release(geometry);
            }
            ids.Clear(); ids.AddRange(save.Roads.Keys);
            if (cursor >= ids.Count) cursor = 0;
        }

        /// <summary>
        /// Gathers the active flight cameras and the primary camera for the Covered test.
        /// </summary>
        private void CaptureCameras(Camera primary)
        {
            localCameras.Clear();
            var fetch = FlightCamera.fetch;
            if (fetch != null && fetch.cameras != null)
                foreach (var local in fetch.cameras) CaptureCamera(local);
            CaptureCamera(primary);
        }
        private void CaptureCamera(Camera camera)
        {
            if (camera == null || !camera.isActiveAndEnabled) return;
            localCameras.Add(new LocalCamera
            { Position = camera.transform.position, Forward = camera.transform.forward,
              Near = camera.nearClipPlane, Far = camera.farClipPlane, Mask = camera.cullingMask });
        }
        /// <summary>
        /// True when some captured camera that draws mask judges the point and radius covered, per
        /// DistantRoadPolicy. The test is given the point's depth along the camera's forward axis
        /// and its clip planes. previewVisible passes whether the renderer is on now.
        /// </summary>
        private bool Covered(Vector3 point, double radius, int mask, bool previewVisible)
        {
            foreach (var camera in localCameras)
            {
                if ((camera.Mask & mask) == 0) continue;
                if (DistantRoadPolicy.Covered(Vector3.Dot(point - camera.Position, camera.Forward), radius,
                        camera.Near, camera.Far, previewVisible)) return true;
            }
            return false;
        }

        /// <summary>
        /// Updates one road. A road that is gone, on another body or not eligible has its piece
        /// hidden but kept. Otherwise its geometry and piece are made or replaced as needed, placed
        /// in the body frame when moved, and each chunk renderer is switched by the visibility
        /// test.
        /// </summary>
        private void Tick(string id, Camera camera, Vector3d focus)
        {
            var instance = KerbalKonstructs.API.getStaticInstanceByUUID(id);
            Piece piece;
            pieces.TryGetValue(id, out piece);
            if (instance == null || instance.gameObject == null || instance.CelestialBody != body)
            {
                if (piece?.Root != null) piece.Root.SetActive(false);
                return;
            }
            var definition = Catalogue.Find(instance);
            if (!DistantRoadPolicy.Eligible(definition))
            {
                if (piece?.Root != null) piece.Root.SetActive(false);
                return;
            }

            var transform = instance.gameObject.transform;
            // dirty marks that the instance transform differs from the one last applied, or that
            // the piece was never placed.
            bool dirty = piece == null || !piece.Positioned || piece.Position != transform.position ||
                         piece.Rotation != transform.rotation || piece.Scale != transform.lossyScale;
            // A new piece is needed when there is none, when the definition changed, or when a
            // KinkFixer road moved, since its geometry depends on its placement. If the geometry
            // is not available yet, the old piece is left as it is.
            if (piece == null || piece.Definition != definition.Id ||
                (definition.Shape == "KinkFixer" && dirty))
            {
                var geometry = Geometry(instance, definition);
                if (geometry == null || geometry.Failed) return;
                if (piece?.Root != null) Destroy(piece.Root);
                var previous = piece?.Geometry;
                piece = new Piece { Id = id, Definition = definition.Id, Geometry = geometry };
                pieces[id] = piece;
                Release(previous);
                dirty = true;
            }
            if (!piece.Geometry.Ready) return;
            // Builds one child per chunk, in Data order, so renderer i, mesh i and chunk i line
            // up. Renderers start off, and the visibility loop turns them on.
            if (piece.Root == null)
            {
                piece.Root = new GameObject("KH_DistantRoad_" + id);
                piece.Root.SetActive(false);
                piece.Root.layer = root.layer;
                piece.Root.transform.SetParent(root.transform, false);
                for (int i = 0; i < piece.Geometry.Data.Length; i++)
                {
                    var child = new GameObject("Grey pavement") { layer = root.layer };
                    child.transform.SetParent(piece.Root.transform, false);
                    child.transform.localPosition = piece.Geometry.Data[i].Origin;
                    child.AddComponent<MeshFilter>().sharedMesh = piece.Geometry.Meshes[i];
                    var renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.enabled = false;
                    piece.Renderers.Add(renderer);
                }
                dirty = true;
            }
            if (dirty)
            {
                // Maps the instance into the body frame. Root is rotated from the frame's Z and Y
                // axes and scaled by each axis length, so placement scale carries through to the
                // chunks.
                Earthworks.BodyFrame(transform, body.transform, out piece.Origin, out piece.Frame);
                piece.Root.transform.localPosition = piece.Origin;
                piece.Root.transform.localRotation =
                    Quaternion.LookRotation(piece.Frame.Z, piece.Frame.Y);
                piece.Root.transform.localScale = new Vector3(
                    (float)piece.Frame.X.magnitude, (float)piece.Frame.Y.magnitude, (float)piece.Frame.Z.magnitude);
                piece.Position = transform.position;
                piece.Rotation = transform.rotation;
                piece.Scale = transform.lossyScale;
                piece.Positioned = true;
            }

            bool modelReady = RoadVisibility.ModelReady(instance);
            bool visible = false;
            var presentation = instance.gameObject.GetComponent<RoadPresentation>();
            // Uses the presentation's mask when it sets one, otherwise the bit for the instance's
            // own layer.
            int renderMask = presentation != null && presentation.RenderMask != 0
                ? presentation.RenderMask : 1 << instance.gameObject.layer;
            // The largest axis scale converts chunk radius and half width into body-frame units.
            double placementScale = Math.Max(piece.Frame.X.magnitude,
                Math.Max(piece.Frame.Y.magnitude, piece.Frame.Z.magnitude));
            for (int i = 0; i < piece.Renderers.Count; i++)
            {
                var geometry = piece.Geometry.Data[i];
                var chunkLocation = piece.Origin + piece.Frame.Rotate(geometry.Origin);
                double chunkDistance = (chunkLocation - focus).magnitude;
                double mappedRadius = geometry.Radius * placementScale;
                // A chunk shows when the full model is not ready or no captured camera covers it,
                // and it would span enough pixels at its nearest distance (distance less radius,
                // floored at 0), and it lies above the horizon from the focus. Root is active only
                // while some chunk shows.
                bool show = (!modelReady || !Covered(transform.TransformPoint(geometry.Origin),
                            mappedRadius, renderMask, piece.Renderers[i].enabled)) &&
                    DistantRoadPolicy.Pixels(geometry.HalfWidth * placementScale,
                        Math.Max(0d, chunkDistance - mappedRadius), camera.fieldOfView,
                        camera.pixelHeight, 0.1) &&
                    DistantRoadPolicy.AboveHorizon(chunkLocation, mappedRadius, focus,
                        body.Radius);
                piece.Renderers[i].enabled = show;
                visible |= show;
            }
            piece.Root.SetActive(visible);
        }
        /// <summary>
        /// Resets everything when the save, its load generation or the main body changes. It runs
        /// only in flight, outside map view, on Kerbin, with a camera and a save that is not
        /// restoring.
        /// </summary>
        public void LateUpdate()
        {
            var save = HighwaysSave.Current;
            CelestialBody target = FlightGlobals.currentMainBody;
            if (observed != save ||
                (save != null && generation != save.LoadGeneration) ||
                body != target)
            {
                Clear();
                observed = save;
                generation = save?.LoadGeneration ?? -1;
                body = target;
            }
            var camera = FlightCamera.fetch == null ? Camera.main : FlightCamera.fetch.mainCamera;
            bool active = enabledSetting && HighLogic.LoadedSceneIsFlight && !MapView.MapIsEnabled &&
                          save != null && !save.IsRestoring && body != null && body.bodyName == "Kerbin" && camera != null;
            if (!active) { if (root != null) root.SetActive(false); return; }
            try
            {
                if (!Initialise(body)) return;
                CaptureCameras(camera);
                SyncFrame();
                root.SetActive(true);
                Scan(save); Upload();
                if (ids.Count == 0) return;
                var focus = body.GetRelSurfacePosition(camera.transform.position);
                budget.Restart();
                // Ticks at most 64 roads per frame and stops early after 1.5 ms. cursor carries
                // over between frames. Example: 200 roads with fast ticks are all visited in four
                // frames.
                int count = Math.Min(ids.Count, 64);
                for (int processed = 0; processed < count; processed++)
                {
                    if (cursor >= ids.Count) cursor = 0;
                    Tick(ids[cursor++], camera, focus);
                    if (budget.Elapsed.TotalMilliseconds >= 1.5) break;
                }
            }
            catch (Exception error)
            {
                // Any failure in the frame is logged at most once every 30 seconds, so a repeating
                // error does not flood the log.
                if (Time.unscaledTime >= nextError)
                {
                    nextError = Time.unscaledTime + 30f;
                    Debug.LogWarning("[KerbinHighways] Distant road preview: " + error.GetBaseException().Message);
                }
            }
        }
        private float nextError;
        public void OnDestroy() { Clear(); }
    }
}
