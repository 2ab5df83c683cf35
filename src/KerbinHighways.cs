/*
 * Swaps distant roadside scenery for merged, possibly reduced meshes, switches sign and lamp
 * lighting, describes ground under service pieces, and prices and delivers station fuel and charge
 * on Kerbin. SceneryDetail.Ensure attaches a SceneryDetail to a static's mesh, and Capture groups
 * its cosmetic renderers by 250-unit cell and material. SceneryDetailDriver then visits up to 32
 * registered instances each LateUpdate, and each instance examines one group, with at most one
 * batch built per frame. Batches and reduced meshes draw from two static byte budgets held by the
 * driver. ServicePayments.Purchase takes funds first, delivers through a callback, then refunds
 * what did not arrive.
 */
#pragma warning disable 1591
using KerbalKonstructs;
using KerbalKonstructs.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
namespace KerbinHighways
{
    /// <summary>
    /// Sits on a static's mesh object and holds the groups built by Capture. While enabled it stays
    /// registered with SceneryDetailDriver, and each Tick it receives examines a single group.
    /// </summary>
    public sealed class SceneryDetail : MonoBehaviour
    {
        private readonly List<Group> groups = new List<Group>();
        /// <summary>
        /// Index of the next group Tick examines, advanced round-robin and reset whenever the
        /// groups are cleared.
        /// </summary>
        private int cursor;

        /// <summary>
        /// Skips rails, pieces with editable signs, the Furniture family and shapes starting with
        /// Toll. An existing component is reused, but Capture always runs, so calling this again
        /// regroups the mesh from scratch.
        /// </summary>
        internal static void Ensure(StaticInstance instance, RoadDefinition definition)
        {
            if (definition.IsRail || definition.HasEditableSign || definition.Family == "Furniture" || definition.Shape.StartsWith("Toll", StringComparison.Ordinal))
            {
                return;
            }
            // The mesh object is read through KKAdapter.Member under the name _mesh; anything that
            // is not a GameObject leaves the static untouched.
            GameObject mesh = KKAdapter.Member(instance, "_mesh") as GameObject;
            if (mesh == null)
            {
                return;
            }
            (mesh.GetComponent<SceneryDetail>() ?? mesh.AddComponent<SceneryDetail>()).Capture();
        }

        public void OnEnable()
        {
            // Register ignores an instance already in the list, so repeated enable cycles add it
            // only once.
            SceneryDetailDriver.Register(this);
        }

        /// <summary>
        /// Shows the original renderers for every group; batches are only hidden, not destroyed.
        /// </summary>
        internal void Restore()
        {
            foreach (Group group in this.groups)
            {
                group.Near();
            }
        }

        public void OnDisable()
        {
            // Originals are restored before unregistering, so they stay visible while the driver
            // no longer ticks this instance.
            this.Restore();
            SceneryDetailDriver.Unregister(this);
        }

        /// <summary>
        /// Near runs before Release so originals are switched back on before their batch
        /// disappears, and the cursor resets because the old group indices no longer exist.
        /// </summary>
        private void Clear()
        {
            foreach (Group group in this.groups)
            {
                group.Near();
                this.Release(group);
            }
            this.groups.Clear();
            this.cursor = 0;
        }

        /// <summary>
        /// Rebuilds groups from every MeshFilter below this object, inactive ones included. A part
        /// qualifies only if its renderer is enabled, its mesh is readable with one submesh and at
        /// most 20000 vertices, DetailPolicy.Cosmetic accepts its material, and it has no
        /// Animation.
        /// </summary>
        internal void Capture()
        {
            this.Clear();
            // Keys pair a grid cell of this object's local space with a material, so only nearby
            // parts sharing a material merge.
            Dictionary<Tuple<int, int, int, Material>, Group> cells = new Dictionary<Tuple<int, int, int, Material>, Group>();
            foreach (MeshFilter filter in this.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                Mesh source = filter.sharedMesh;
                if (renderer != null)
                {
                    // DeckPresentation.Ensure runs for every filter that has a renderer, including
                    // ones the checks below then skip.
                    DeckPresentation.Ensure(renderer, filter.name);
                }
                if (renderer == null || !renderer.enabled || source == null || !source.isReadable || source.subMeshCount != 1)
                {
                    continue;
                }
                Material material = renderer.sharedMaterial;
                if (material == null || !DetailPolicy.Cosmetic(material.name, filter.name) || source.vertexCount > 20000 || filter.GetComponent<Animation>() != null)
                {
                    continue;
                }
                Bounds bounds = source.bounds;
                Vector3 centre = this.transform.InverseTransformPoint(filter.transform.TransformPoint(bounds.center));
                // Floor keeps negative coordinates in their own cell: a centre of (260, -10, 499)
                // lands in cell (1, -1, 1), whereas truncating -10/250 would give 0.
                Tuple<int, int, int, Material> key = Tuple.Create((int)Math.Floor((double)(centre.x / 250f)), (int)Math.Floor((double)(centre.y / 250f)), (int)Math.Floor((double)(centre.z / 250f)), material);
                Group group;
                // When a part would push its group past 20000 vertices, a new group replaces the
                // dictionary entry, so later parts in that cell fill the new group and the full
                // one keeps its parts.
                if (!cells.TryGetValue(key, out group) || group.Vertices + source.vertexCount > 20000)
                {
                    group = new Group { Material = material };
                    cells[key] = group;
                    this.groups.Add(group);
                }
                // The three low bits of corner choose minus or plus for each extent, giving all
                // eight box corners; each corner is taken into this object's local space so
                // rotated or scaled children still end up enclosed.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    point = this.transform.InverseTransformPoint(filter.transform.TransformPoint(point));
                    // The first corner of a new group seeds the box, since encapsulating into the
                    // default zero box would pull in the local origin.
                    if (group.Parts.Count == 0 && corner == 0)
                    {
                        group.Bounds = new Bounds(point, Vector3.zero);
                    }
                    else
                    {
                        group.Bounds.Encapsulate(point);
                    }
                }
                group.Vertices += source.vertexCount;
                group.Parts.Add(new Part { Filter = filter, Renderer = renderer, Source = source });
            }
        }

        /// <summary>
        /// A group goes far only if its first part still shows the captured mesh and is active,
        /// forceNear is false, and DetailPolicy.Far accepts the squared distance given the group's
        /// current Far state. The shared built flag allows one build per driver frame; other groups
        /// needing a build wait for a later pass.
        /// </summary>
        internal void Tick(Vector3 camera, bool forceNear, ref bool built)
        {
            if (this.groups.Count == 0)
            {
                return;
            }
            Group group = this.groups[this.cursor++ % this.groups.Count];
            Part first = group.Parts[0];
            bool intact = first.Filter != null && first.Renderer != null && first.Filter.sharedMesh == first.Source && first.Renderer.gameObject.activeInHierarchy;
            Vector3 local = this.transform.InverseTransformPoint(camera);
            // The camera is taken into local space to find the closest point on the local box, and
            // that point is returned to world space so the distance is measured in world units.
            float distanceSquared = (camera - this.transform.TransformPoint(group.Bounds.ClosestPoint(local))).sqrMagnitude;
            bool far = intact && !forceNear && DetailPolicy.Far(group.Far, distanceSquared);
            if (!far)
            {
                group.Near();
                // A batch is kept for 15 seconds of unscaled time after the group was last far, so
                // a camera hovering near the threshold does not rebuild it repeatedly.
                if (group.Visual != null && Time.unscaledTime - group.LastFar > 15f)
                {
                    this.Release(group);
                }
            }
            else if (!group.Unavailable)
            {
                if (group.Visual == null)
                {
                    if (built)
                    {
                        return;
                    }
                    built = true;
                    try
                    {
                        this.Build(group);
                    }
                    catch (Exception error)
                    {
                        group.Near();
                        this.Release(group);
                        group.Unavailable = true;
                        Debug.LogWarning("[KerbinHighways] Distant scenery retains original detail: " + error.Message);
                    }
                }
                // Build can return without a visual when the budget is full, in which case the
                // group stays near and is tried again on a later pass.
                if (group.Visual != null)
                {
                    group.Visual.SetActive(true);
                    foreach (Part part in group.Parts)
                    {
                        part.Renderer.enabled = false;
                    }
                    group.Far = true;
                    group.LastFar = Time.unscaledTime;
                }
            }
        }

        /// <summary>
        /// Reserves an estimate of 96 bytes per vertex before combining, so a 5000-vertex group
        /// reserves 480000 bytes. Each part uses its cached reduced mesh when one exists. A group
        /// with no reduced part and fewer than two parts is marked Unavailable, because a batch
        /// would draw the same thing.
        /// </summary>
        private void Build(Group group)
        {
            long bytes = group.Vertices * 96L;
            if (!SceneryDetailDriver.Reserve(bytes))
            {
                return;
            }
            // Recorded immediately so that Release returns the reservation on every exit below,
            // the throw included.
            group.Bytes = bytes;
            List<CombineInstance> combine = new List<CombineInstance>();
            bool reduced = false;
            foreach (Part part in group.Parts)
            {
                if (part.Filter == null || part.Renderer == null || part.Filter.sharedMesh != part.Source)
                {
                    // A filter whose mesh changed after Capture means the grouping is stale; Tick
                    // catches this and gives up on the group.
                    throw new InvalidOperationException("Source variant changed during detail preparation.");
                }
                Mesh mesh = SceneryDetailDriver.MeshFor(part.Source, part.Filter.name);
                reduced |= mesh != part.Source;
                // Maps each part from its own space into this object's space, matching the visual,
                // which is parented below without an offset.
                combine.Add(new CombineInstance { mesh = mesh, subMeshIndex = 0, transform = this.transform.worldToLocalMatrix * part.Filter.transform.localToWorldMatrix });
            }
            if (!reduced && combine.Count < 2)
            {
                group.Unavailable = true;
                this.Release(group);
                return;
            }
            Mesh batch = new Mesh { name = "KH distant scenery batch" };
            group.Owned = batch;
            // Merging into one submesh with the matrices applied gives a single mesh drawn with
            // the group's shared material.
            batch.CombineMeshes(combine.ToArray(), true, true);
            batch.RecalculateBounds();
            GameObject visual = new GameObject("KH_DistantDetail");
            group.Visual = visual;
            visual.layer = this.gameObject.layer;
            visual.transform.SetParent(this.transform, false);
            // The visual starts inactive; Tick activates it and hides the originals.
            visual.SetActive(false);
            visual.AddComponent<MeshFilter>().sharedMesh = batch;
            MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = group.Material;
            // Shadow settings are copied from the first part only.
            renderer.shadowCastingMode = group.Parts[0].Renderer.shadowCastingMode;
            renderer.receiveShadows = group.Parts[0].Renderer.receiveShadows;
            visual.SetActive(false);
        }

        /// <summary>
        /// Destroys the batch object and its mesh and returns the reserved bytes; a group holding
        /// nothing releases zero, which leaves the budget unchanged.
        /// </summary>
        private void Release(Group group)
        {
            if (group.Visual != null)
            {
                Destroy(group.Visual);
            }
            if (group.Owned != null)
            {
                Destroy(group.Owned);
            }
            group.Visual = null;
            group.Owned = null;
            SceneryDetailDriver.Release(group.Bytes);
            group.Bytes = 0L;
        }

        public void OnDestroy()
        {
            SceneryDetailDriver.Unregister(this);
            // Clear re-enables any originals a far group had hidden before freeing every batch and
            // its budget.
            this.Clear();
        }

        internal sealed class Part
        {
            internal MeshFilter Filter;
            internal MeshRenderer Renderer;
            /// <summary>
            /// The mesh seen at capture time; comparing it with the filter's current sharedMesh
            /// detects a swapped variant.
            /// </summary>
            internal Mesh Source;
        }

        /// <summary>
        /// Far is set while originals are hidden behind the batch, LastFar is the unscaled time of
        /// the latest far pass, Vertices sums part vertex counts, and Bytes is the reservation held
        /// for the batch.
        /// </summary>
        internal sealed class Group
        {
            internal Material Material;
            internal GameObject Visual;
            internal Mesh Owned;
            internal Bounds Bounds;
            internal bool Far;
            internal bool Unavailable;
            internal int Vertices;
            internal long Bytes;
            internal float LastFar;
            internal readonly List<Part> Parts = new List<Part>();

            /// <summary>
            /// Originals are re-enabled only when Far is set, so calling this on a group that never
            /// went far leaves renderer states alone.
            /// </summary>
            internal void Near()
            {
                if (this.Visual != null)
                {
                    this.Visual.SetActive(false);
                }
                if (this.Far)
                {
                    foreach (Part part in this.Parts)
                    {
                        if (part.Renderer != null)
                        {
                            part.Renderer.enabled = true;
                        }
                    }
                }
                this.Far = false;
            }
        }
    }

    /// <summary>
    /// Created with each flight scene. Its statics are shared by every SceneryDetail: batchBytes
    /// for merged batches, capped at 134217728 bytes, and reducedBytes for reduced meshes, capped
    /// at 33554432 bytes.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class SceneryDetailDriver : MonoBehaviour
    {
        private static readonly List<SceneryDetail> instances = new List<SceneryDetail>();
        /// <summary>
        /// Maps each source mesh either to its reduced copy or to itself, so each source is
        /// examined at most once.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> meshes = new Dictionary<Mesh, Mesh>();
        private static long batchBytes;
        private static long reducedBytes;
        private int cursor;

        internal static bool Reserve(long bytes)
        {
            // A refused reservation leaves the total unchanged.
            if (batchBytes + bytes > 134217728L)
            {
                return false;
            }
            batchBytes += bytes;
            return true;
        }

        internal static void Release(long bytes)
        {
            // Clamped at zero so that releasing more than is held cannot push the total negative.
            batchBytes = Math.Max(0L, batchBytes - bytes);
        }

        internal static void Register(SceneryDetail detail)
        {
            if (!instances.Contains(detail))
            {
                instances.Add(detail);
            }
        }

        internal static void Unregister(SceneryDetail detail)
        {
            instances.Remove(detail);
        }

        /// <summary>
        /// Meshes under 40 vertices, meshes that MeshDetail.Reduce returns as the same Data object,
        /// and meshes whose reduced size would exceed the budget are all cached as themselves. The
        /// estimate is 64 bytes per vertex plus 4 per triangle index, so 1000 vertices and 3000
        /// indices count as 76000 bytes. Only meshes actually created are charged.
        /// </summary>
        internal static Mesh MeshFor(Mesh source, string name)
        {
            Mesh cached;
            if (meshes.TryGetValue(source, out cached))
            {
                return cached;
            }
            if (source.vertexCount < 40)
            {
                meshes.Add(source, source);
                return source;
            }
            // Reading these arrays needs a readable mesh, and Capture only admits readable ones.
            MeshDetail.Data data = new MeshDetail.Data { Vertices = source.vertices, Normals = source.normals, UV = source.uv, Tangents = source.tangents, Colours = source.colors, Triangles = source.triangles };
            MeshDetail.Data reduced = MeshDetail.Reduce(name, data);
            if (ReferenceEquals(data, reduced))
            {
                meshes.Add(source, source);
                return source;
            }
            long bytes = reduced.Vertices.Length * 64L + reduced.Triangles.Length * 4L;
            if (reducedBytes + bytes > 33554432L)
            {
                meshes.Add(source, source);
                return source;
            }
            Mesh result = new Mesh { name = "KH reduced " + source.name };
            result.vertices = reduced.Vertices;
            result.normals = reduced.Normals;
            result.uv = reduced.UV;
            result.tangents = reduced.Tangents;
            result.colors = reduced.Colours;
            result.triangles = reduced.Triangles;
            result.RecalculateBounds();
            meshes.Add(source, result);
            reducedBytes += bytes;
            return result;
        }

        /// <summary>
        /// A persistent cursor walks at most 32 instances per frame, so large scenes spread their
        /// work over several frames. Nothing runs in map view or without a camera, and the flight
        /// camera is preferred over Camera.main.
        /// </summary>
        public void LateUpdate()
        {
            if (MapView.MapIsEnabled || instances.Count == 0)
            {
                return;
            }
            Camera camera = FlightCamera.fetch == null ? Camera.main : FlightCamera.fetch.mainCamera;
            if (camera == null)
            {
                return;
            }
            // One flag for the whole frame is passed by reference, so at most one batch is built
            // across all instances.
            bool built = false;
            Vector3 position = camera.transform.position;
            int count = Math.Min(32, instances.Count);
            for (int step = 0; step < count && instances.Count > 0; step++)
            {
                if (this.cursor >= instances.Count)
                {
                    this.cursor = 0;
                }
                SceneryDetail detail = instances[this.cursor++];
                // Destroyed instances compare equal to null in Unity. Removing one shifts the
                // list, so the cursor steps back to visit the entry that moved into that index.
                if (detail == null)
                {
                    instances.RemoveAt(--this.cursor);
                }
                else if (detail.isActiveAndEnabled)
                {
                    // An open construction mode forces every examined group near.
                    detail.Tick(position, StaticClickRouting.ConstructionOpen, ref built);
                }
            }
        }

        /// <summary>
        /// Restores originals for live instances, then destroys only reduced copies and never a
        /// source mapped to itself. The cache and its byte count are emptied so the next flight
        /// scene starts over.
        /// </summary>
        public void OnDestroy()
        {
            foreach (SceneryDetail detail in instances)
            {
                if (detail != null)
                {
                    detail.Restore();
                }
            }
            foreach (KeyValuePair<Mesh, Mesh> pair in meshes)
            {
                if (pair.Value != null && pair.Value != pair.Key)
                {
                    Destroy(pair.Value);
                }
            }
            meshes.Clear();
            reducedBytes = 0L;
        }
    }

    /// <summary>
    /// Switches emissive sign faces, lamp lenses and all child lights on or off together. The
    /// children are gathered lazily on the first Apply after Invalidate.
    /// </summary>
    public sealed class SceneryLighting : MonoBehaviour
    {
        private readonly List<Face> faces = new List<Face>();
        private Light[] lights;
        /// <summary>
        /// Null means nothing has been applied yet, so the first Apply always writes, whatever lit
        /// is.
        /// </summary>
        private bool? applied;

        public void OnEnable()
        {
            this.Invalidate();
        }

        /// <summary>
        /// Forces the next Apply to rescan the children and rewrite every state.
        /// </summary>
        internal void Invalidate()
        {
            this.lights = null;
            this.applied = null;
            this.faces.Clear();
        }

        internal void Apply(bool lit)
        {
            if (this.lights == null)
            {
                foreach (MeshRenderer renderer in this.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Only renderers named SignFace or LampLens count, and only if their material
                    // from OwnedMaterial.For has _EmissiveColor. Sign faces glow a flat 0.35 grey
                    // and lenses a warm colour.
                    if (renderer.name == "SignFace" || renderer.name == "LampLens")
                    {
                        Material material = OwnedMaterial.For(renderer);
                        if (material.HasProperty("_EmissiveColor"))
                        {
                            this.faces.Add(new Face { Material = material, Colour = renderer.name == "SignFace" ? new Color(0.35f, 0.35f, 0.35f, 1f) : new Color(1f, 0.86f, 0.58f, 1f) });
                        }
                    }
                }
                this.lights = this.GetComponentsInChildren<Light>(true);
            }
            // A nullable comparison: it matches only after an earlier Apply with the same value.
            if (this.applied == lit)
            {
                return;
            }
            foreach (Face face in this.faces)
            {
                if (face.Material != null)
                {
                    // Black switches the glow off.
                    face.Material.SetColor("_EmissiveColor", lit ? face.Colour : Color.black);
                }
            }
            foreach (Light light in this.lights)
            {
                if (light != null)
                {
                    light.enabled = lit;
                }
            }
            this.applied = lit;
        }

        private struct Face
        {
            internal Material Material;
            internal Color Colour;
        }
    }

    internal static class ServiceEarthworks
    {
        /// <summary>
        /// A tile is a zero-length Services piece with exactly four ServiceGrid connectors.
        /// </summary>
        internal static bool IsTile(RoadDefinition definition)
        {
            if (definition.Family == "Services" && definition.Length == 0d)
            {
                return definition.Connectors.Count(c => c.Profile == "ServiceGrid") == 4;
            }
            return false;
        }

        /// <summary>
        /// With four grid connectors, one concrete strip runs along Z through the middle of the X
        /// span at the average connector height. Its widths are half the X span, so X of -10 and 10
        /// and Z of -5 and 5 give (0, h, -5) to (0, h, 5) with width 10. Spans under 0.1 yield
        /// nothing. Otherwise a Services piece with length gets one centre-line strip.
        /// </summary>
        internal static IEnumerable<EarthGuide> Guides(RoadDefinition definition)
        {
            if (definition.Family != "Services")
            {
                yield break;
            }
            Connector[] grid = definition.Connectors.Where(c => c.Profile == "ServiceGrid").ToArray();
            if (grid.Length == 4)
            {
                float minX = grid.Min(c => c.Position.x);
                float maxX = grid.Max(c => c.Position.x);
                float minZ = grid.Min(c => c.Position.z);
                float maxZ = grid.Max(c => c.Position.z);
                if (maxX - minX < 0.1f || maxZ - minZ < 0.1f)
                {
                    yield break;
                }
                float height = grid.Average(c => c.Position.y);
                float middle = (minX + maxX) * 0.5f;
                yield return new EarthGuide { A = new Vector3(middle, height, minZ), B = new Vector3(middle, height, maxZ), WidthA = (maxX - minX) * 0.5, WidthB = (maxX - minX) * 0.5, RoundStart = false, RoundEnd = false, Concrete = true };
            }
            else if (definition.Length > 0d)
            {
                // Two units wider than the widest non-grid connector, or the piece's own HalfWidth
                // when it has none.
                double width = definition.Connectors.Where(c => c.Profile != "ServiceGrid").Select(c => c.HalfWidth).DefaultIfEmpty(definition.HalfWidth).Max() + 2d;
                yield return new EarthGuide { A = Earthworks.Centre(definition, 0d), B = Earthworks.Centre(definition, definition.Length), WidthA = width, WidthB = width, RoundStart = false, RoundEnd = false, Concrete = true };
            }
        }
    }

    internal static class FoundationMaterial
    {
        /// <summary>
        /// Builds a new grey diffuse material on each call and throws if no usable shader exists.
        /// The white texture lets the colour alone set the tint, and queue 1990 draws it just
        /// before Unity's default Geometry queue of 2000.
        /// </summary>
        internal static Material Create()
        {
            Shader shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null || !shader.isSupported)
            {
                throw new InvalidOperationException("Concrete foundation shader is unavailable.");
            }

            Material result = new Material(shader)
            {
                name = "KH grey concrete foundations",
                color = new Color(0.5f, 0.49f, 0.46f)
            };
            result.mainTexture = Texture2D.whiteTexture;
            result.renderQueue = 1990;
            return result;
        }
    }

    /// <summary>
    /// Game settings page for service prices, offered in every game mode.
    /// </summary>
    public sealed class ServiceSettings : GameParameters.CustomParameterNode
    { 
        public override string Title { get { return "Fuel and charging prices"; } }
        public override GameParameters.GameMode GameMode { get { return GameParameters.GameMode.ANY; } }
        public override string Section { get { return "Kerbin Services"; } }
        public override string DisplaySection { get { return "Kerbin Services"; } }
        public override Int32 SectionOrder { get { return 1; } }
        public override bool HasPresets { get { return false; } }
        [GameParameters.CustomParameterUI("Charge Career Funds", toolTip = "Charge only for resources delivered. Sandbox and Science remain free.")]
        public bool ChargeCareerFunds = true;
        [GameParameters.CustomFloatParameterUI("Liquid Fuel price multiplier", minValue = 0f, maxValue = 5f, stepCount = 51)]
        public float LiquidFuelMultiplier = 1f;
        [GameParameters.CustomFloatParameterUI("Oxidizer price multiplier", minValue = 0f, maxValue = 5f, stepCount = 51)]
        public float OxidizerMultiplier = 1f;
        [GameParameters.CustomFloatParameterUI("Funds per Electric Charge unit", minValue = 0f, maxValue = 0.1f, stepCount = 101)]
        public float ElectricChargePrice = 0.01f;
    }

    internal static class ServicePayments
    {
        /// <summary>
        /// Lengths must match, and any NaN, infinite or negative amount, price or total throws.
        /// Amounts {100, 50} at prices {0.8, 0.18} give a quote of 89.
        /// </summary>
        internal static double Quote(double[] amounts, double[] prices)
        {
            if (amounts.Length != prices.Length) throw new ArgumentException("Resource prices do not match amounts.");
            double total = 0;
            for (int index = 0; index < amounts.Length; index++)
            {
                if (!Valid(amounts[index]) || !Valid(prices[index])) throw new InvalidOperationException("Invalid service amount or price.");
                total += amounts[index] * prices[index];
            }
            if (!Valid(total)) throw new InvalidOperationException("Invalid service total.");
            return total;
        }
        internal static bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0; }
        /// <summary>
        /// Takes the whole quote before delivering, then refunds in the finally block whatever was
        /// not charged, so a short or failing delivery costs only what arrived. With a quote of 89,
        /// delivering all 100 of the first resource and 20 of the second charges 83.6 and refunds
        /// 5.4. A free quote needs neither funds nor a valid balance.
        /// </summary>
        internal static double[] Purchase(double[] amounts, double[] prices, double balance, Action<double> funds, Func<int, double, double> deliver, out double charged)
        {
            charged = 0;
            double total = Quote(amounts, prices);
            if (total > 0 && (!Valid(balance) || balance < total || funds == null)) throw new InvalidOperationException("Insufficient Funds or payment unavailable. No resources added.");
            double[] delivered = new double[amounts.Length];
            if (total > 0) funds(-total);
            try
            {
                // Zero amounts are never requested, and their delivered entry stays 0.
                for (int index = 0; index < amounts.Length; index++) if (amounts[index] != 0)
                    {
                        double transferred = deliver(index, amounts[index]);
                        // An invalid or oversized transfer throws before being charged, so only
                        // resources delivered before it stay paid.
                        if (!Valid(transferred) || transferred > amounts[index]) throw new InvalidOperationException("Invalid resource transfer result.");
                        delivered[index] = transferred;
                        charged += transferred * prices[index];
                    }
                return delivered;
            }
            finally
            {
                if (total > charged) funds(total - charged);
            }
        }
    }

    internal sealed class ServiceLocation
    {
        internal string Id;
        internal string Action;
        internal Vector3 Position;
    }

    internal static class ServiceResources
    {
        internal const float ServiceRadius = 15f;
        internal static bool InRange(double distance) { return !double.IsNaN(distance) && !double.IsInfinity(distance) && distance >= 0 && distance <= ServiceRadius; }
        /// <summary>
        /// Picks the closest station with a non-empty Id and the matching action, restricted to
        /// preferredId when one is given. Equal distances go to the ordinally smaller Id, so the
        /// result does not depend on enumeration order. Returns null when nothing matches.
        /// </summary>
        internal static ServiceLocation Nearest(IEnumerable<ServiceLocation> stations, Vector3 origin, string action, string preferredId = null)
        {
            ServiceLocation best = null; float bestDistance = float.PositiveInfinity;
            foreach (ServiceLocation station in stations) if (station != null && !string.IsNullOrEmpty(station.Id) && station.Action == action && (string.IsNullOrEmpty(preferredId) || station.Id == preferredId))
                {
                    float distance = Vector3.Distance(origin, station.Position);
                    if (!float.IsNaN(distance) && !float.IsInfinity(distance) && (distance < bestDistance || (distance == bestDistance && (best == null || string.CompareOrdinal(station.Id, best.Id) < 0)))) { best = station; bestDistance = distance; }
                }
            return best;
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure sets reason. Distance is measured
        /// between the vessel and facility transforms, and on success reason names the vessel.
        /// </summary>
        internal static bool CanServe(Vessel vessel, Transform facility, out string reason)
        {
            if (vessel == null) { reason = "No active vessel."; return false; }
            if (!vessel.isActiveVessel) { reason = "Switch to the vessel you want to service."; return false; }
            if (vessel.mainBody == null || vessel.mainBody.bodyName != "Kerbin") { reason = "Kerbin service facilities only operate on Kerbin."; return false; }
            if (!vessel.loaded || vessel.packed || vessel.rootPart == null) { reason = "The vessel must be loaded and unpacked."; return false; }
            if (!vessel.Landed) { reason = "Land or park the vessel in the service area first."; return false; }
            if (facility == null || !facility.gameObject.activeInHierarchy) { reason = "The service building is not loaded."; return false; }
            float distance = Vector3.Distance(vessel.transform.position, facility.position);
            if (!InRange(distance)) { reason = "Move within " + Format(ServiceRadius) + " m of the service module (currently " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m)."; return false; }
            reason = "Ready to service " + vessel.GetDisplayName() + "."; return true;
        }
        /// <summary>
        /// Free room for the resource across the vessel's connected totals, never below zero; an
        /// unknown resource or missing vessel gives 0.
        /// </summary>
        internal static double Capacity(Vessel vessel, string resourceName)
        {
            if (vessel == null || vessel.rootPart == null || PartResourceLibrary.Instance == null) return 0;
            PartResourceDefinition definition = PartResourceLibrary.Instance.GetDefinition(resourceName);
            if (definition == null) return 0;
            double available, capacity;
            vessel.GetConnectedResourceTotals(definition.id, out available, out capacity, false);
            return Math.Max(0, capacity - available);
        }
        /// <summary>
        /// Fills up to whichever is smaller, the free room or the limit. RequestResource with a
        /// negative amount pushes the resource in, and the negated result is the amount actually
        /// added, clamped at zero.
        /// </summary>
        internal static double Add(Vessel vessel, string resourceName, double limit = double.PositiveInfinity)
        {
            double amount = Math.Min(Capacity(vessel, resourceName), limit);
            if (amount <= 0) return 0;
            PartResourceDefinition definition = PartResourceLibrary.Instance.GetDefinition(resourceName);
            double produced = vessel.RequestResource(vessel.rootPart, definition.id, -amount, true, false);
            return Math.Max(0, -produced);
        }
        /// <summary>
        /// Uses the invariant culture with at most two decimals, so 15 prints as 15 and 15.5 as
        /// 15.5.
        /// </summary>
        internal static string Format(double amount) { return amount.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
