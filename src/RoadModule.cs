/*
 * Links a placed Kerbal Konstructs static to its saved RoadState and rebuilds that piece's runtime
 * pieces, alongside helpers for click routing, terrain-matched ground materials and terrain cache
 * cleanup. StaticObjectUpdate resolves the catalogue definition and compares it and the piece's
 * position, rotation and group with the previous pass. On any change it marks the state dirty,
 * disconnects it and raises GeometryChanged, then rebuilds collision, sign, piers, lighting and
 * detail. Update retries that setup once per unscaled second until it succeeds, then keeps sign
 * lighting current. The ground material helper keeps a shader and per-texture average colours in
 * static state, emptied by ClearSamplingCache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using KerbalKonstructs.Core;

namespace KerbinHighways
{
    public sealed class RoadModule : StaticModule
    {
        /// <summary>
        /// Static, so one subscriber list serves every road; handlers receive the UUID of the road
        /// whose geometry changed.
        /// </summary>
        internal static event Action<string> GeometryChanged;
        internal static void NotifyGeometryChanged(string uuid)
        {
            GeometryChanged?.Invoke(uuid);
        }
        /// <summary>
        /// Last composed sign and the appearance key it was built from; Repaint reuses the texture
        /// while the key is unchanged.
        /// </summary>
        Texture2D signTexture;
        string signAppearance;
        /// <summary>
        /// Unscaled time before which Update does nothing.
        /// </summary>
        float nextUpdate;
        /// <summary>
        /// Snapshot from the previous successful StaticObjectUpdate, compared only once initialized
        /// is true.
        /// </summary>
        Vector3 lastPosition;
        Quaternion lastRotation;
        string lastGroup;
        bool initialized;

        public void Awake()
        {
            foreach (var collider in GetComponentsInChildren<MeshCollider>(true)) collider.convex = false;
        }

        public void Start() { StaticObjectUpdate(); }

        /// <summary>
        /// Re-baselines the snapshot to the current placement, so the next StaticObjectUpdate sees
        /// no move and neither marks the road dirty nor disconnects it. Before the first successful
        /// update it does nothing.
        /// </summary>
        internal void AnchorChanged()
        {
            if (!initialized || staticInstance == null) return;
            lastPosition = staticInstance.RelativePosition;
            lastRotation = Quaternion.Euler(staticInstance.Orientation);
            lastGroup = staticInstance.Group;
        }

        public override void StaticObjectUpdate()
        {
            Catalogue.Load();
            if (staticInstance == null) return;
            var definition = Catalogue.Find(staticInstance);
            if (definition == null) return;
            // A rail piece outside an owned group is handled only when the save already has a
            // record for its UUID. Otherwise the method returns with initialized still false, so
            // Update retries every second.
            if (definition.IsRail && !KKAdapter.IsOwnedGroup(staticInstance.Group))
            {
                if (HighwaysSave.Current == null
                    || !HighwaysSave.Current.Roads.ContainsKey(staticInstance.UUID)) return;
            }
            RoadState state = HighwaysSave.State(staticInstance);
            if (state == null) return;
            if (string.IsNullOrEmpty(staticInstance.VariantName)) staticInstance.VariantName = definition.Variant;
            KKAdapter.EnsureSaveLocalGroup(staticInstance);
            RoadVisibility.Request();
            var rotation = Quaternion.Euler(staticInstance.Orientation);
            // Before the first successful pass, only a definition change counts. Afterwards, any
            // moved position, turned rotation or new group also counts, e.g. a road dragged a few
            // metres gets Dirty set, loses its connections and is announced.
            if (state.Definition != definition.Id || (initialized && (lastPosition != staticInstance.RelativePosition
                || lastRotation != rotation || lastGroup != staticInstance.Group)))
            {
                state.Dirty = true;
                HighwaysSave.Disconnect(state.Uuid);
                NotifyGeometryChanged(state.Uuid);
            }
            // Stored after the comparison so the next pass compares against this definition.
            state.Definition = definition.Id;
            if (definition.Shape == "KinkFixer") KinkFixer.Apply(staticInstance, definition);
            RoadCollision.Ensure(staticInstance, definition);
            lastPosition = staticInstance.RelativePosition; lastRotation = rotation; lastGroup = staticInstance.Group; initialized = true;
            if (definition.HasEditableSign)
            {
                // Set before Repaint because Rasterize reads SignBoard to choose the drawing path.
                state.SignBoard = definition.SignBoard ?? "Portrait";
                Repaint(state);
            }
            if (definition.Elevated) RoadEditor.BuildPiers(staticInstance, definition);
            var lighting = GetComponent<SceneryLighting>(); if (lighting != null) lighting.Invalidate();
            SceneryDetail.Ensure(staticInstance, definition);
        }

        /// <summary>
        /// Reuses the cached texture when the appearance key matches. Otherwise it composes and
        /// installs a new texture and destroys the old one only after the install succeeds. If
        /// Install throws, the new texture is destroyed, the exception is rethrown and the previous
        /// cache is left as it was.
        /// </summary>
        internal void Repaint(RoadState state)
        {
            var key = SignPainter.AppearanceKey(state);
            if (signTexture != null && key == signAppearance)
            {
                SignPainter.Install(gameObject, signTexture);
                return;
            }
            Texture2D texture = SignPainter.Compose(state, out _);
            try { SignPainter.Install(gameObject, texture); }
            catch { UnityEngine.Object.Destroy(texture); throw; }
            var old = signTexture; signTexture = texture; signAppearance = key;
            if (old != null) UnityEngine.Object.Destroy(old);
        }

        /// <summary>
        /// Throttled by unscaled time, so it still runs about once a second while game time is
        /// paused or warped.
        /// </summary>
        public void Update()
        {
            if (Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + 1f;
            if (!initialized) { StaticObjectUpdate(); return; }
            if (staticInstance != null && HighwaysSave.Current != null && HighwaysSave.Current.Roads.TryGetValue(staticInstance.UUID, out var state) && Catalogue.ById.ContainsKey(state.Definition))
            {
                var definition = Catalogue.ById[state.Definition];
                // Only sign pieces and the Furniture family get lighting applied.
                if (definition.HasEditableSign || definition.Family == "Furniture") SignPainter.Lighting(gameObject, state);
            }
        }

        /// <summary>
        /// Releases the sign texture, asks for a collision refresh and removes piers.
        /// </summary>
        public void OnDestroy()
        {
            if (signTexture != null) UnityEngine.Object.Destroy(signTexture);
            RoadCollision.RequestRefresh();
            RoadEditor.RemovePiers(staticInstance);
            // The save is told to remove the road only when Kerbal Konstructs no longer returns an
            // instance for this UUID. The group centre is read by member name, and the cast yields
            // null if the value is not a GroupCenter.
            if (staticInstance != null && !string.IsNullOrEmpty(staticInstance.UUID) && KerbalKonstructs.API.getStaticInstanceByUUID(staticInstance.UUID) == null) {
                HighwaysSave.Current?.QueueRemoval(staticInstance.UUID, KKAdapter.Member(staticInstance, "groupCenter") as KerbalKonstructs.Core.GroupCenter);
            }
        }
    }

    /// <summary>
    /// A click opens a service or toll window only while the HUD is showing, construction is closed
    /// and the pointer is not over a window.
    /// </summary>
    internal static class StaticClickRouting
    {
        /// <summary>
        /// Shared flag; while true, both OpensService and OpensToll return false.
        /// </summary>
        internal static bool ConstructionOpen;
        internal static bool OpensService(string action, bool hudShowing,
            bool pointerOverWindow)
        {
            return hudShowing && !ConstructionOpen && !pointerOverWindow
                && (action == "fuel" || action == "charge" || action == "weigh");
        }
        internal static bool OpensToll(string action, bool hudShowing,
            bool pointerOverWindow)
        {
            return hudShowing && !ConstructionOpen && !pointerOverWindow
                && action == "toll";
        }
    }

    internal static class StaticGroundMaterial
    {
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        static Shader groundShader;
        static readonly Dictionary<Texture, Color> averages = new Dictionary<Texture, Color>();
        internal static void ClearSamplingCache()
        {
            averages.Clear(); TerrainMaterialSampler.Clear(); TerrainColourSample.Clear();
        }

        internal static Material Create(CelestialBody body, Vector3d anchor, PQ quad)
        {
            float ignored;
            // The anchor is turned into a world point through the body's transform before the
            // terrain colour is sampled there.
            Color ground = TerrainColourSample.Read(quad, body.transform.TransformPoint(anchor), out ignored);
            return Create(TextureFor(quad), ground);
        }
        /// <summary>
        /// Takes the first non-null texture among _midTex, _lowTex and _highTex, checked in that
        /// order, and throws if none is found.
        /// </summary>
        internal static Texture TextureFor(PQ quad)
        {
            var source = quad.meshRenderer.sharedMaterial;
            Texture texture = null;
            foreach (var property in new[] { "_midTex", "_lowTex", "_highTex" })
                if (source.HasProperty(property) && (texture = source.GetTexture(property)) != null) break;
            if (texture == null) throw new InvalidOperationException("The local terrain has no ground texture to reuse.");
            return texture;
        }

        // Builds a material on KK's own multi-texture ground shader.
        internal static Material Create(Texture texture, Color ground)
        {
            // Fetched once by reflection from the Kerbal Konstructs assembly and cached. GetType
            // with true throws if the graphics type is absent.
            if (groundShader == null) groundShader = (Shader)typeof(KerbalKonstructs.GrassColor2).Assembly.GetType("KerbalKonstructs.KKGraphics", true).GetMethod("GetShader", Flags).Invoke(null, new object[] { "KK/Ground_Multi_NoUV" });
            var shader = groundShader;
            if (shader == null || !shader.isSupported || shader.name != "KK/Ground_Multi_NoUV") throw new InvalidOperationException("KK's static ground shader is unavailable.");
            Color average = Average(texture);
            var groundColour = TerrainColourSample.Tint(ground, average);
            // Queue 1990 sits just below Unity's Geometry queue (2000), so this draws before
            // ordinary opaque geometry.
            var material = new Material(shader) { name = "KH static ground: " + texture.name, renderQueue = 1990 };
            material.SetTexture("_NearGrassTexture", texture);
            material.SetTexture("_FarGrassTexture", texture);
            material.SetFloat("_NearGrassTiling", .03f);
            material.SetFloat("_FarGrassTiling", .01f);
            material.SetFloat("_FarGrassBlendDistance", 100f);
            material.SetColor("_GrassColor", groundColour);
            // The blend mask, tarmac and extra layer inputs get fixed textures and clear colours
            // so none of them is left unset.
            material.SetTexture("_BlendMaskTexture", Texture2D.blackTexture);
            material.SetTexture("_FarGrassNormalTexture", Texture2D.grayTexture);
            material.SetTexture("_TarmacTexture", Texture2D.whiteTexture);
            material.SetColor("_TarmacColor", Color.clear);
            material.SetColor("_ThirdTextureColor", Color.clear);
            material.SetColor("_FourthTextureColor", Color.clear);
            material.SetFloat("_Opacity", 1);
            material.SetColor("_RimColor", Color.clear);
            material.SetColor("_TemperatureColor", Color.clear);
            return material;
        }

        /// <summary>
        /// Cached per texture. Blitting into a 32x32 render texture shrinks the source and works
        /// even when the source is not CPU-readable; the 1024 read-back pixels are then averaged.
        /// The finally block restores the active render texture and frees the temporaries even on
        /// failure.
        /// </summary>
        static Color Average(Texture texture)
        {
            if (averages.TryGetValue(texture, out Color cached)) return cached;
            var previous = RenderTexture.active;
            var temporary = RenderTexture.GetTemporary(32, 32);
            Texture2D readable = null;
            try
            {
                Graphics.Blit(texture, temporary);
                RenderTexture.active = temporary;
                readable = new Texture2D(32, 32, TextureFormat.RGB24, false);
                readable.ReadPixels(new Rect(0, 0, 32, 32), 0, 0);
                readable.Apply();
                Color total = Color.clear; foreach (var pixel in readable.GetPixels()) total += pixel;
                Color average = total / (readable.width * readable.height);
                averages[texture] = average;
                return average;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
                if (readable != null) UnityEngine.Object.Destroy(readable);
            }
        }
    }

    internal static class TerrainCacheFiles
    {
        /// <summary>
        /// Only the .khc and .khf extensions are accepted. A missing directory returns 0. Only
        /// top-level files whose base name is exactly 64 hex digits are deleted, so "notes.khc" is
        /// kept. The count of deleted files is returned.
        /// </summary>
        internal static int Clear(string directory, string extension)
        {
            if (extension != ".khc" && extension != ".khf") throw new ArgumentException("Unknown terrain cache extension.");
            if (string.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory)) return 0;
            int removed = 0;
            foreach (var file in System.IO.Directory.EnumerateFiles(directory, "*" + extension, System.IO.SearchOption.TopDirectoryOnly))
                if (System.Text.RegularExpressions.Regex.IsMatch(System.IO.Path.GetFileNameWithoutExtension(file),
                    "\\A[0-9a-fA-F]{64}\\z")) { System.IO.File.Delete(file); removed++; }
            return removed;
        }
    }
}
