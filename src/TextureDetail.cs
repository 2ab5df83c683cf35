/*
 * Sets how the mod's own scenery textures are sampled, starting when the main menu scene loads.
 * ConfigureSceneryTextures loads the last KH_TEXTURE_DETAIL config node into TextureDetail's
 * shared static settings and then walks the game's texture database. Each texture accepted by
 * OwnsSceneTexture first gets a mip chain if it has none. It then gets trilinear filtering, with
 * either the sign bias and a fixed anisotropy of 8 or the general bias and the configured
 * anisotropy. Settings must run before Configure or ConfigureSign, because both read the static
 * properties.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace KerbinHighways
{
    internal static class TextureDetail
    {
        internal static float MipBias { get; private set; } = 0.75f;
        internal static int Anisotropy { get; private set; } = 4;
        internal static float SignMipBias { get; private set; } = -1f;

        /// <summary>
        /// Each call overwrites all three values. A missing node or key, unparsable text, NaN or
        /// infinity resets that value to its default rather than keeping the previous one. Parsed
        /// values are clamped, so a mipBias of 3 becomes 2 and a signMipBias of 0.5 becomes 0.
        /// </summary>
        internal static void Settings(ConfigNode node)
        {
            float authored;
            MipBias = node != null && float.TryParse(node.GetValue("mipBias"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out authored) &&
                !float.IsNaN(authored) && !float.IsInfinity(authored)
                    ? Mathf.Clamp(authored, 0f, 2f) : 0.75f;
            int anisotropy;
            // Anisotropy is clamped to 0–4, so 16 becomes 4 and -2 becomes 0.
            Anisotropy = node != null && int.TryParse(node.GetValue("anisotropy"), out anisotropy) ? Mathf.Clamp(anisotropy, 0, 4) : 4;
            SignMipBias = node != null && float.TryParse(node.GetValue("signMipBias"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out authored) &&
                !float.IsNaN(authored) && !float.IsInfinity(authored)
                ? Mathf.Clamp(authored, -2f, 0f) : -1f;
        }

        internal static bool OwnsSceneTexture(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            // Backslashes are normalized so the prefix tests below match either separator style.
            url = url.Replace('\\', '/');
            string name;
            if (url.StartsWith("KerbinHighways/Assets/", StringComparison.OrdinalIgnoreCase))
                name = url.Substring("KerbinHighways/Assets/".Length);
            else if (url.StartsWith("KerbinServices/Assets/", StringComparison.OrdinalIgnoreCase))
                name = url.Substring("KerbinServices/Assets/".Length);
            else return false;
            // The extension is stripped first. The texture must then sit directly in one of the
            // two Assets folders and must not be an atlas, an icon or "white". For example,
            // "KerbinHighways/Assets/RoadAtlas" and "KerbinServices/Assets/Decals/Stop" both
            // return false.
            int dot = name.LastIndexOf('.');
            if (dot >= 0) name = name.Substring(0, dot);
            return name.IndexOf('/') < 0 &&
                !name.EndsWith("Atlas", StringComparison.OrdinalIgnoreCase) &&
                !name.EndsWith("Icon", StringComparison.OrdinalIgnoreCase) &&
                !name.Equals("white", StringComparison.OrdinalIgnoreCase);
        }

        internal static void Configure(Texture2D texture)
        {
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = Anisotropy;
            texture.mipMapBias = MipBias;
        }

        internal static void ConfigureSign(Texture2D texture)
        {
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 8;
            texture.mipMapBias = SignMipBias;
        }

        /// <summary>
        /// Only textures accepted by OwnsSceneTexture qualify, and "Sign" may appear anywhere in
        /// the path, in any case.
        /// </summary>
        internal static bool IsSignTexture(string url)
        {
            return OwnsSceneTexture(url) &&
                url.IndexOf("Sign", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true only when a chain was built; textures that already have mips, or whose
        /// larger side is 4 pixels or less, are left alone. Pixels are captured before Resize,
        /// which reallocates the texture as RGBA32 with mips. Apply(true, false) then generates the
        /// lower levels, and former DXT1/DXT5 textures are compressed again. A failed Resize
        /// throws, and the caller logs that per texture.
        /// </summary>
        internal static bool EnsureMipmaps(Texture2D texture)
        {
            if (texture.mipmapCount > 1 ||
                Math.Max(texture.width, texture.height) <= 4) return false;
            Color32[] pixels = SignPainter.Readable(texture);
            int width = texture.width;
            int height = texture.height;
            bool compressed = texture.format == TextureFormat.DXT1 ||
                texture.format == TextureFormat.DXT5;
            if (!texture.Resize(width, height, TextureFormat.RGBA32, true))
            {
                throw new InvalidOperationException("Could not allocate texture mip chain.");
            }
            texture.SetPixels32(pixels);
            texture.Apply(true, false);
            if (compressed) { texture.Compress(true); texture.Apply(false, false); }
            return true;
        }
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public sealed class ConfigureSceneryTextures : MonoBehaviour
    {
        public void Start()
        {
            GameDatabase database = GameDatabase.Instance;
            if (database == null) return;
            ConfigNode[] nodes = database.GetConfigNodes("KH_TEXTURE_DETAIL");
            // When several nodes exist the last one wins; with none, null makes Settings restore
            // every default.
            TextureDetail.Settings(nodes.Length == 0 ? null : nodes[nodes.Length - 1]);
            int converted = 0;
            int mipmapsAdded = 0;
            foreach (GameDatabase.TextureInfo info in database.databaseTexture)
            {
                if (info.texture == null || !TextureDetail.OwnsSceneTexture(info.name))
                    continue;
                // Errors are caught per texture, so a failing texture is logged, skipped and left
                // out of the converted count.
                try
                {
                    if (TextureDetail.EnsureMipmaps(info.texture)) ++mipmapsAdded;
                    if (TextureDetail.IsSignTexture(info.name))
                        TextureDetail.ConfigureSign(info.texture);
                    else
                        TextureDetail.Configure(info.texture);
                    ++converted;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[KerbinHighways] Texture detail: " + info.name +
                        ": " + e.Message);
                }
            }
            Debug.Log("[KerbinHighways] Camera-projected texture detail: " + converted +
                " scenery textures; " + mipmapsAdded +
                " missing mip chains repaired; mip bias=" +
                TextureDetail.MipBias.ToString(CultureInfo.InvariantCulture) +
                ", anisotropy=" + TextureDetail.Anisotropy +
                ". Geometry visibility unchanged.");
        }
    }
}
