/*
 * Replaces the native colliders of road statics with generated collision meshes, so wheels cross
 * the joins between neighbouring road pieces and roll from open road ends onto the ground without
 * catching an edge. Ensure registers each road component in a static table keyed by instance UUID
 * and raises a shared pending flag. The first registered component whose LateUpdate sees that flag
 * runs one Refresh for every road. Refresh pairs compatible road ends, captures each road's
 * pavement triangles, and rebuilds a road's collision only when its signature (its pose plus the
 * state of its ends and mates) changes. Terrain edits near open ends clear signatures and hold the
 * refresh back two frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KerbalKonstructs.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbinHighways
{
    internal sealed class RoadCollision : MonoBehaviour
    {
        /// <summary>
        /// Static so that one Refresh sees every road; OnDestroy removes an entry only if it still
        /// points at the component being destroyed.
        /// </summary>
        private static readonly Dictionary<string, RoadCollision> owners = new Dictionary<string, RoadCollision>();
        private readonly List<Part> parts = new List<Part>();
        private readonly List<GameObject> generated = new List<GameObject>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Shared by all components, and cleared by the first LateUpdate that acts on it, so a
        /// burst of requests yields a single Refresh.
        /// </summary>
        private static bool pending;
        private static int terrainReadyFrame;
        private StaticInstance instance;
        private RoadDefinition definition;
        /// <summary>
        /// Built in Refresh; setting it to null forces a rebuild at the next refresh, because any
        /// built value will differ.
        /// </summary>
        private string signature;
        /// <summary>
        /// Starts true so the first refresh both captures and rebuilds this road.
        /// </summary>
        private bool dirty = true;
        private GameObject nativeMesh;
        /// <summary>
        /// Bumped by each Capture and written into neighbours' signatures, so recapturing this road
        /// also rebuilds the joins that neighbours own.
        /// </summary>
        private int revision;
        private bool released;
        /// <summary>
        /// Set in Refresh; TerrainChanged checks only roads with this flag.
        /// </summary>
        private bool hasOpenEnds;
        internal static string Status = "";

        internal static void RequestRefresh() { pending = true; }

        internal static void TerrainChanged(EarthworkRegion region)
        {
            TerrainChanged(new[] { region });
        }

        /// <summary>
        /// Each connector of a road with open ends, whether mated or not, gets a small region
        /// around its surface position. One overlap with an edited region clears that road's
        /// signature so its ground ramps are refitted. The next refresh then waits at least two
        /// frames.
        /// </summary>
        internal static void TerrainChanged(IList<EarthworkRegion> regions)
        {
            bool affected = false;
            foreach (RoadCollision owner in owners.Values.Where(o => o != null && o.hasOpenEnds && o.instance != null && o.instance.CelestialBody != null)) {
                foreach (Connector connector in owner.definition.Connectors) {
                    CelestialBody body = owner.instance.CelestialBody;
                    // Normalising the body-relative position and scaling by the radius drops
                    // altitude, so the test compares points on the body's sphere.
                    Vector3d world = body.GetRelSurfacePosition((Vector3d)owner.transform.TransformPoint(connector.Position)).normalized * body.Radius;
                    EarthworkRegion region = EarthworkRegion.Points(new[] { world }, 4);
                    bool touched = false;
                    for (int i = 0; i < regions.Count; i++) if (regions[i].Intersects(region)) { touched = true; break; }
                    if (touched) { owner.signature = null; affected = true; break; }
                }
            }
            if (affected) { pending = true; terrainReadyFrame = Time.frameCount + 2; }
        }

        /// <summary>
        /// Rail, Abutment shapes and definitions with no road-profile connector get no component.
        /// An existing component is reused. It is marked dirty when the `_mesh` object has changed
        /// or the definition id differs, and on every call for KinkFixer shapes.
        /// </summary>
        internal static void Ensure(StaticInstance instance, RoadDefinition definition)
        {
            if (definition == null || definition.IsRail || definition.Shape == "Abutment" || !definition.Connectors.Any(c => RoadProfile(c.Profile))) return;
            RoadCollision owner = instance.gameObject.GetComponent<RoadCollision>() ?? instance.gameObject.AddComponent<RoadCollision>();
            GameObject mesh = KKAdapter.Member(instance, "_mesh") as GameObject;
            if (owner.nativeMesh != mesh || owner.definition == null || owner.definition.Id != definition.Id || definition.Shape == "KinkFixer") owner.dirty = true;
            owner.nativeMesh = mesh;
            owner.instance = instance;
            owner.definition = definition;
            // Registering again under the same UUID replaces the earlier owner.
            owners[instance.UUID] = owner;
            pending = true;
        }

        /// <summary>
        /// Waits while there is no current save, while it is restoring, or until terrainReadyFrame.
        /// Pending is cleared before Refresh runs, so a failed refresh is reported in Status and is
        /// not retried until a new request arrives.
        /// </summary>
        private void LateUpdate()
        {
            if (!pending || HighwaysSave.Current == null || HighwaysSave.Current.IsRestoring || Time.frameCount < terrainReadyFrame) return;
            pending = false;
            try { Refresh(); }
            catch (Exception error) { Status = "Collision smoothing: " + error.GetBaseException().Message; Debug.LogError("[KerbinHighways] " + Status); }
        }

        /// <summary>
        /// One road-profile connector of a live road, in world space. Mate is set only for a mutual
        /// unique match. Crowded marks another road's end within 0.5 units. Run is the inset used
        /// for clipping and sampling. Verges records whether both side sections sample at Run.
        /// </summary>
        private sealed class End
        {
            internal RoadCollision Owner;
            internal Connector Connector;
            internal Vector3 Point;
            internal Vector3 Forward;
            internal Vector3 Up;
            internal End Mate;
            internal bool Crowded;
            internal float Run;
            internal bool Verges;
            internal float Width { get { return (float)Connector.HalfWidth + (Owner.definition.Shape == "Bridge" ? 0 : 2); } }
        }

        /// <summary>
        /// Matching needs different owners, the same profile, half-widths within 0.02, points
        /// within 0.2 units and offset along a.Up by at most 0.1. Forwards must oppose, and ups
        /// align, within 5 degrees (dot below -0.9962 and above 0.9962). For example, ends 0.15
        /// apart and facing exactly opposite match; 0.25 apart they do not.
        /// </summary>
        private static bool Compatible(End a, End b)
        {
            if (a.Owner == b.Owner || a.Connector.Profile != b.Connector.Profile || Math.Abs(a.Connector.HalfWidth - b.Connector.HalfWidth) > 0.02) return false;
            Vector3 delta = b.Point - a.Point;
            return delta.sqrMagnitude <= 0.2f * 0.2f && Math.Abs(Vector3.Dot(delta, a.Up)) <= 0.1 && Vector3.Dot(a.Forward, b.Forward) < -(float)Math.Cos(5 * Math.PI / 180) && Vector3.Dot(a.Up, b.Up) > (float)Math.Cos(5 * Math.PI / 180);
        }

        private static bool RoadProfile(string profile) { return profile == "D3M" || profile == "D3" || profile == "D2" || profile == "S2" || profile == "Slip"; }

        private static void Refresh()
        {
            // Pushes this frame's transform changes into physics, so the ground raycasts in
            // AddGroundStrip see current positions.
            Physics.SyncTransforms();
            RoadCollision[] live = owners.Values.Where(o => o != null && o.instance != null && o.instance.gameObject != null && o.instance.gameObject.activeInHierarchy && o.nativeMesh != null && o.nativeMesh.activeInHierarchy).ToArray();
            var ends = new List<End>(); var owned = new Dictionary<RoadCollision, List<End>>(); var index = new NearbyIndex<End>(1);
            foreach (RoadCollision road in live) {
                // The definition is looked up again on each refresh; a road with no definition
                // contributes no ends.
                RoadDefinition definition = Catalogue.Find(road.instance);
                if (definition == null) continue;
                road.definition = definition;
                List<End> list = new List<End>(); owned.Add(road, list);
                foreach (Connector connector in definition.Connectors.Where(c => RoadProfile(c.Profile))) {
                    End end = new End { Owner = road, Connector = connector, Point = road.transform.TransformPoint(connector.Position) };
                    end.Forward = road.transform.TransformDirection(connector.Direction).normalized; end.Up = road.transform.TransformDirection(connector.Up).normalized;
                    ends.Add(end); list.Add(end); index.Add(end.Point, end);
                }
            }
            Dictionary<End, List<End>> near = new Dictionary<End, List<End>>();
            // Every end of another road within 0.5 units sets Crowded, including the eventual
            // mate, since a match lies within 0.2. For that reason the crowded count only includes
            // unmated ends.
            foreach (End e in ends) { List<End> list = new List<End>(); near.Add(e, list); foreach (End candidate in index.Near(e.Point, 0.5)) { if (Compatible(e, candidate)) list.Add(candidate); if (candidate.Owner != e.Owner && (candidate.Point - e.Point).sqrMagnitude < 0.25f) e.Crowded = true; } }
            int joins = 0, crowded = 0;
            // An end is paired only if it has exactly one candidate and that candidate has exactly
            // one. For example, three ends meeting at one spot each see two candidates, so none is
            // mated and all are counted as crowded.
            foreach (End e in ends) { List<End> candidates = near[e]; if (candidates.Count == 1 && near[candidates[0]].Count == 1) e.Mate = candidates[0]; if (e.Mate != null) joins++; else if (e.Crowded) crowded++; }
            foreach (RoadCollision road in live) if (road.parts.Count == 0 || road.dirty) road.Capture();
            // Run starts at SuggestedRun and halves until the centre section samples, plus both
            // verge sides when the road has verge parts. For example, a run of 12 that keeps
            // failing goes 6, 3, 1.5, 0.75, 0.375, 0.1875 and stops at 0.09375.
            foreach (End e in ends) {
                e.Run = SuggestedRun(e.Owner.definition, e.Connector);
                RoadSection unused;
                bool requireVerges = e.Owner.parts.Any(p => p.Verge != null);
                while (e.Run > 0.125f && (!e.Owner.Sample(e.Connector, e.Run, out unused, 0) || requireVerges && (!e.Owner.Sample(e.Connector, e.Run, out unused, -1) || !e.Owner.Sample(e.Connector, e.Run, out unused, 1)))) e.Run *= 0.5f;
                // If the centre still cannot be sampled, the pairing is broken on both sides and
                // both ends are marked crowded, so neither a join nor a ground ramp is built
                // there.
                if (e.Mate != null && !e.Owner.Sample(e.Connector, e.Run, out unused, 0)) { e.Mate.Crowded = e.Crowded = true; e.Mate.Mate = null; e.Mate = null; }
                e.Verges = e.Owner.Sample(e.Connector, e.Run, out unused, -1) && e.Owner.Sample(e.Connector, e.Run, out unused, 1);
            }
            // Counted again after the unpairing above; each join is counted once from each side,
            // hence the halving in Status.
            joins = ends.Count(e => e.Mate != null); crowded = ends.Count(e => e.Mate == null && e.Crowded);
            foreach (RoadCollision road in live) {
                End[] local = owned.TryGetValue(road, out List<End> l) ? l.ToArray() : new End[0];
                road.hasOpenEnds = !road.definition.Elevated && local.Any(e => e.Mate == null && !e.Crowded);
                // The mate's UUID, revision, group and pose are included, so moving or recapturing
                // a neighbour also changes this road's signature and rebuilds it.
                string value = road.instance.Group + Numbers.S(road.instance.RelativePosition) + Numbers.S(road.instance.Orientation) + string.Join(";", local.Select(e => e.Connector.Name + ":" + (e.Mate == null ? e.Crowded.ToString() : e.Mate.Owner.instance.UUID + e.Mate.Owner.revision.ToString() + e.Mate.Owner.instance.Group + Numbers.S(e.Mate.Owner.instance.RelativePosition) + Numbers.S(e.Mate.Owner.instance.Orientation))));
                // If Rebuild throws, the signature and dirty flag stay as they were, so the next
                // refresh retries this road. The exception also ends this pass for the roads after
                // it.
                if (road.dirty || value != road.signature) { road.Rebuild(local); road.signature = value; road.dirty = false; }
            }
            Status = (joins / 2).ToString() + " smooth road joins" + (crowded > 0 ? "; " + crowded.ToString() + " nearby ends need alignment" : "");
        }

        /// <summary>
        /// Collider enabled states are carried over from the previous capture, so a native collider
        /// that an earlier Rebuild disabled keeps its remembered state rather than its current one.
        /// Children named KH_Collision are skipped. A mesh is kept only if it has a collider or a
        /// Verge material, and also has an Asphalt or Verge material or a Deck or RampDeck name.
        /// The collider's mesh is preferred over the render mesh.
        /// </summary>
        private void Capture()
        {
            revision++; Dictionary<MeshCollider, bool> enabled = new Dictionary<MeshCollider, bool>();
            foreach (Part part in parts) if (part.Collider != null) { if (part.Created) Destroy(part.Collider); else enabled[part.Collider] = part.Enabled; }
            parts.Clear();
            foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true)) {
                if (filter.sharedMesh == null || filter.name.StartsWith("KH_Collision")) continue;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                Material verge = renderer == null ? null : renderer.sharedMaterials.FirstOrDefault(m => m != null && m.name.StartsWith("Verge", StringComparison.Ordinal));
                MeshCollider live = filter.GetComponent<MeshCollider>();
                Material asphalt = renderer == null ? null : renderer.sharedMaterials.FirstOrDefault(m => m != null && m.name.StartsWith("Asphalt", StringComparison.Ordinal));
                bool pavement = asphalt != null || verge != null;
                bool required = filter.name.StartsWith("Deck") || filter.name.StartsWith("RampDeck");
                if (live == null && verge == null || !pavement && !required) continue;
                bool colliderEnabled = live != null && (enabled.TryGetValue(live, out bool wasEnabled) ? wasEnabled : live.enabled);
                bool generatedCollider = false;
                Mesh mesh = live != null ? live.sharedMesh : filter.sharedMesh; if (mesh == null) continue;
                parts.Add(new Part { Collider = live, Original = mesh, Enabled = colliderEnabled, Created = generatedCollider, Points = mesh.vertices.Select(v => ToRoot(filter.transform, v)).ToArray(), Indices = mesh.triangles, Verge = verge, SurfaceMaterial = verge ?? asphalt, Pavement = pavement });
            }
        }

        /// <summary>
        /// Applies scale, then rotation, then translation at each level up to this component's
        /// transform. It throws if a null parent is reached first.
        /// </summary>
        private Vector3 ToRoot(Transform child, Vector3 point)
        {
            while (child != transform) {
                if (child == null) throw new InvalidOperationException("Road mesh is outside its owner.");
                point = child.localPosition + child.localRotation * Vector3.Scale(child.localScale, point); child = child.parent;
            }
            return point;
        }

        /// <summary>
        /// Kind 0 reads non-verge pavement and any other kind reads verge pavement; the kind is
        /// also passed on to CollisionSurface.
        /// </summary>
        internal bool Section(Connector connector, float inset, out Vector3 left, out Vector3 right, int kind = 0)
        {
            return CollisionSurface.Section(parts.Where(p => p.Pavement && (kind == 0 ? p.Verge == null : p.Verge != null)).Select(p => Tuple.Create(p.Points, p.Indices)), connector, inset, out left, out right, kind, kind == 0);
        }

        private bool Sample(Connector connector, double inset, out RoadSection section, int kind = 0)
        {
            return CollisionSurface.PreciseSection(parts.Where(p => p.Pavement && (kind == 0 ? p.Verge == null : p.Verge != null)).Select(p => Tuple.Create(p.Points, p.Indices)), connector, inset, out section, kind, kind == 0);
        }

        /// <summary>
        /// Takes the definition length (30 when not positive), shortened to the distance to the
        /// nearest other road-profile connector, then uses 0.4 of it clamped to [0.05, 12]. For
        /// example, a length of 20 with a connector 10 away gives 4; a length of 100 with no other
        /// connector gives 12.
        /// </summary>
        internal static float SuggestedRun(RoadDefinition definition, Connector connector)
        {
            double length = definition.Length > 0 ? definition.Length : 30;
            foreach (Connector other in definition.Connectors) if (other != connector && RoadProfile(other.Profile)) length = Math.Min(length, ((Vector3d)other.Position - connector.Position).magnitude);
            return (float)Math.Max(0.05, Math.Min(12, length * 0.4));
        }

        /// <summary>
        /// Ordinal order means exactly one of two distinct UUIDs builds a shared join.
        /// </summary>
        internal static bool OwnsJoin(string a, string b) { return string.CompareOrdinal(a, b) < 0; }

        /// <summary>
        /// Indices switch to 32 bits above 65535 vertices. Each mesh is tracked so that Rebuild and
        /// ClearGenerated can destroy it.
        /// </summary>
        private Mesh MakeMesh(string name, CollisionSurface surface, bool normals = false)
        {
            var mesh = new Mesh { name = name, indexFormat = surface.Vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 }; meshes.Add(mesh);
            mesh.SetVertices(surface.Vertices); mesh.SetTriangles(surface.Triangles, 0); if (normals) mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        private static void Cook(MeshCollider collider, Mesh mesh) { collider.convex = false; collider.cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase; collider.sharedMesh = mesh; }

        /// <summary>
        /// Children start inactive, are listed in generated, and are activated only when a Rebuild
        /// completes.
        /// </summary>
        private GameObject Child(string name)
        {
            GameObject child = new GameObject(name); child.SetActive(false); child.layer = gameObject.layer; child.transform.SetParent(transform, false); generated.Add(child); return child;
        }

        private void ClearGenerated()
        {
            // Colliders are disabled first because Destroy takes effect at the end of the frame.
            foreach (GameObject child in generated) if (child != null) { foreach (Collider collider in child.GetComponents<Collider>()) collider.enabled = false; Destroy(child); }
            foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
            generated.Clear(); meshes.Clear();
        }

        /// <summary>
        /// Mated ends clip the road's triangles back by Run from the connector, leaving the gap for
        /// the shared join. Verge triangles are clipped only where both ends have verges. New
        /// children are built next to the old ones, and the old ones are destroyed only after every
        /// step succeeds. On failure, the catch destroys just the new objects and rethrows, keeping
        /// the previous collision.
        /// </summary>
        private void Rebuild(End[] ends)
        {
            CollisionSurface surface = new CollisionSurface(new Vector3d());
            var cuts = new List<Tuple<Vector3, Vector3, float, bool>>();
            foreach (End e in ends.Where(e => e.Mate != null)) cuts.Add(Tuple.Create(e.Connector.Position, e.Connector.Direction.normalized, e.Run, e.Verges && e.Mate.Verges));
            foreach (Part part in parts) for (int i = 0; i < part.Indices.Length; i += 3) {
                List<Vector3> polygon = new List<Vector3> { part.Points[part.Indices[i]], part.Points[part.Indices[i + 1]], part.Points[part.Indices[i + 2]] };
                foreach (Tuple<Vector3, Vector3, float, bool> cut in cuts.Where(c => part.Verge == null || c.Item4)) polygon = CollisionSurface.Clip(polygon, cut.Item1, cut.Item2, cut.Item3);
                surface.Polygon(polygon);
            }
            foreach (End end in ends) if (end.Mate == null && !end.Crowded && !definition.Elevated) AddGroundRamp(surface, end);
            if (surface.Triangles.Count == 0) throw new InvalidOperationException("No drivable collision surface for " + definition.Id);
            int oldChildren = generated.Count, oldMeshes = meshes.Count;
            try {
                // Adds KKMouseUtility through reflection and sets its staticInstance field, so the
                // generated collider carries this road's instance.
                GameObject main = Child("KH_Collision_DrivingSurface"); Cook(main.AddComponent<MeshCollider>(), MakeMesh("KH collision: " + definition.Id, surface)); Type mouseType = typeof(StaticInstance).Assembly.GetType("KerbalKonstructs.Core.KKMouseUtility", true); Component mouse = main.AddComponent(mouseType); mouseType.GetField("staticInstance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(mouse, instance);
                foreach (End e in ends) if (e.Mate != null && OwnsJoin(instance.UUID, e.Mate.Owner.instance.UUID)) AddSharedJoin(e, e.Mate);
                AddSkirts();
                // Deactivated before Destroy because destruction is deferred to the end of the
                // frame.
                for (int i = 0; i < oldChildren; i++) if (generated[i] != null) { generated[i].SetActive(false); Destroy(generated[i]); }
                for (int i = 0; i < oldMeshes; i++) if (meshes[i] != null) Destroy(meshes[i]);
                generated.RemoveRange(0, oldChildren); meshes.RemoveRange(0, oldMeshes);
                foreach (Part part in parts) if (part.Collider != null) part.Collider.enabled = false;
                foreach (GameObject child in generated) child.SetActive(true);
            } catch { for (int i = oldChildren; i < generated.Count; i++) if (generated[i] != null) Destroy(generated[i]); for (int i = oldMeshes; i < meshes.Count; i++) if (meshes[i] != null) Destroy(meshes[i]); if (generated.Count >= oldChildren) generated.RemoveRange(oldChildren, generated.Count - oldChildren); if (meshes.Count >= oldMeshes) meshes.RemoveRange(oldMeshes, meshes.Count - oldMeshes); throw; }
        }

        /// <summary>
        /// The join is built in this road's space, centred on a's connector, with b's section
        /// mapped across from b's space. This road's side -1 is paired with the other road's +1
        /// because the two ends face opposite ways. Side sections that fail are skipped, but a
        /// failing centre throws.
        /// </summary>
        private void AddSharedJoin(End a, End b)
        {
            CollisionFrame.Mapping map = CollisionFrame.Between(b.Owner.transform, transform);
            Vector3 centre = a.Connector.Position;
            CollisionSurface join = new CollisionSurface(centre);
            foreach (int side in new[] { 0, -1, 1 }) {
                if (side != 0 && (!a.Verges || !b.Verges)) continue;
                RoadSection ours, theirs;
                if (!Sample(a.Connector, a.Run, out ours, side) || !b.Owner.Sample(b.Connector, b.Run, out theirs, -side)) { if (side == 0) throw new InvalidOperationException("Cannot sample a road-end collision section."); continue; }
                CollisionFrame.Mapping identity = new CollisionFrame.Mapping { X = Vector3d.right, Y = Vector3d.up, Z = Vector3d.forward };
                join.SmoothJoin(ours.Mapped(identity, false), theirs.Mapped(map, true));
            }
            if (!join.FacesUp((Vector3d)a.Connector.Up)) throw new InvalidOperationException("Road join would create a folded or invalid driving surface; previous collision retained.");
            // Split is the midpoint between the two connectors relative to the centre. Direction
            // subtracts b's mapped direction; with opposing ends (0,0,1) and (0,0,-1) it gives
            // (0,0,1).
            GameObject shared = Child("KH_Collision_ContinuousJoin"); shared.transform.localPosition = centre; Cook(shared.AddComponent<MeshCollider>(), MakeMesh("KH continuous road join", join)); RoadJoinSelection selection = shared.AddComponent<RoadJoinSelection>(); selection.A = instance; selection.B = b.Owner.instance; selection.Split = (Vector3)((((Vector3d)a.Connector.Position) + map.Point((Vector3d)b.Connector.Position)) * 0.5 - centre); selection.Direction = (Vector3)((((Vector3d)a.Connector.Direction) - map.Vector((Vector3d)b.Connector.Direction)).normalized);
        }

        /// <summary>
        /// A ramp is built from the centre strip plus both verge strips.
        /// </summary>
        private void AddGroundRamp(CollisionSurface surface, End end) { AddGroundStrip(surface, end, 0); AddGroundStrip(surface, end, -1); AddGroundStrip(surface, end, 1); }

        /// <summary>
        /// Probes the ground 3 units beyond each section corner along the end's forward. Any
        /// failure returns quietly, leaving that strip without a ramp. The ramp's direction along
        /// the ground comes from two probes 0.1 either side of the midpoint.
        /// </summary>
        private void AddGroundStrip(CollisionSurface surface, End end, int kind)
        {
            CelestialBody body = instance.CelestialBody; if (body == null || body.pqsController == null) return;
            Vector3 ra, rb; if (!Section(end.Connector, 0f, out ra, out rb, kind)) return;
            Vector3 outa = transform.TransformPoint(ra) + end.Forward * 3, outb = transform.TransformPoint(rb) + end.Forward * 3, ga, gb;
            if (!Ground(outa, out ga) || !Ground(outb, out gb)) return;
            // Heights of the outer points above the ground along Up. For example, 0.05 allows a
            // ramp, while 0.2 or -0.05 does not.
            double ha = Vector3.Dot(outa - ga, end.Up), hb = Vector3.Dot(outb - gb, end.Up);
            if (!GroundRampAllowed(ha, hb)) return;
            Vector3 centre = (ga + gb) * 0.5f, one, two; if (!Ground(centre + end.Forward * 0.1f, out one) || !Ground(centre - end.Forward * 0.1f, out two)) return; Vector3 along = transform.InverseTransformDirection((one - two).normalized);
            surface.Transition((Vector3d)ra, (Vector3d)rb, (Vector3d)transform.InverseTransformPoint(ga), (Vector3d)transform.InverseTransformPoint(gb), end.Connector.Direction.normalized, along, 24, 1);

            // The ray starts 0.5 above the point and is 2 long, so it finds ground from 0.5 above
            // to 1.5 below. Only PQ terrain or EmbankmentMesh hits count, and the nearest one is
            // kept.
            bool Ground(Vector3 world, out Vector3 point)
            {
                point = Vector3.zero; float nearest = 2f;
                Ray ray = new Ray(world + end.Up * 0.5f, -end.Up);
                bool found = false; foreach (RaycastHit hit in Physics.RaycastAll(ray, 2f, ~0, QueryTriggerInteraction.Ignore)) if (hit.distance < nearest && hit.collider != null && (hit.collider.GetComponentInParent<PQ>() != null || hit.collider.GetComponent<EmbankmentMesh>() != null)) { nearest = hit.distance; point = hit.point; found = true; }
                return found;
            }
        }

        internal static bool GroundRampAllowed(double a, double b) { return a >= -0.01 && b >= -0.01 && a <= 0.10 && b <= 0.10 && !double.IsNaN(a) && !double.IsNaN(b); }

        /// <summary>
        /// Skirt children get a renderer and the part's material but no collider. Their UVs repeat
        /// every 10 units.
        /// </summary>
        private void AddSkirts()
        {
            foreach (Part part in parts.Where(p => p.Pavement && p.SurfaceMaterial != null)) {
                CollisionSurface skirt = CollisionSurface.EdgeSkirt(part.Points, part.Indices);
                if (skirt.Triangles.Count == 0) continue;
                GameObject side = Child("KH_Collision_EdgeSkirt");
                Mesh mesh = MakeMesh(part.Verge == null ? "KH asphalt edge extrusion" : "KH verge skirt", skirt, true);
                mesh.uv = skirt.Vertices.Select(v => new Vector2((v.x + v.z) * 0.1f, v.y * 0.1f)).ToArray();
                side.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = side.AddComponent<MeshRenderer>(); renderer.sharedMaterial = part.SurfaceMaterial;
            }
        }

        /// <summary>
        /// Runs once. It restores the native colliders' remembered enabled states and requests a
        /// refresh, so that neighbours rebuild without this road as a mate.
        /// </summary>
        public void OnDestroy()
        {
            if (released) return; released = true;
            if (instance != null && owners.TryGetValue(instance.UUID, out RoadCollision owner) && owner == this) owners.Remove(instance.UUID);
            ClearGenerated(); foreach (Part part in parts) { if (part.Collider != null) { part.Collider.enabled = part.Enabled; if (part.Created) Destroy(part.Collider); } }
            RequestRefresh();
        }

        /// <summary>
        /// Triangle data is held in the root's local space. Enabled is the collider's state before
        /// any generated collision disabled it.
        /// </summary>
        private sealed class Part { internal MeshCollider Collider; internal Mesh Original; internal bool Enabled; internal bool Created; internal Vector3[] Points; internal int[] Indices; internal Material Verge; internal Material SurfaceMaterial; internal bool Pavement; }
    }
}
