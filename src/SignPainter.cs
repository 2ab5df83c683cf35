/*
 * Draws road sign images into a 1024x1280 Color32 buffer and installs them on a piece's SignFace
 * renderers. Compose loads an optional flag texture, then Rasterize either hands the work to
 * SignCanvas or draws the legacy design itself: background and border, then a flag or arrows, then
 * text fields from SignLayout. Glyph atlases are loaded once per family from GameDatabase and
 * cached in a static dictionary. Text and flag problems come back as messages in overflow instead
 * of exceptions. Lighting decides whether a sign is lit and passes that to SceneryLighting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    internal static class SignPainter
    {
        internal const int Width = 1024;
        internal const int Height = 1280;
        static readonly Dictionary<string, GlyphAtlas> Fonts = new Dictionary<string, GlyphAtlas>();
        /// <summary>
        /// Off-white ink used on the dark backgrounds.
        /// </summary>
        static Color32 White = new Color32(244, 243, 229, 255);

        /// <summary>
        /// Definition, lighting and toll settings are blanked before serializing, so changing only
        /// those gives the same key and RoadModule.Repaint keeps the existing texture.
        /// </summary>
        internal static string AppearanceKey(RoadState state)
        {
            var copy = state.Copy("");
            copy.Definition = "";
            copy.Lighting = "";
            copy.TollEnabled = false;
            copy.TollCost = 0;
            return copy.Save().ToString();
        }

        /// <summary>
        /// Reads pixels directly when possible. If Unity throws because the texture is not
        /// CPU-readable, it blits to a temporary render texture and reads that back, restoring the
        /// active render texture in finally.
        /// </summary>
        internal static Color32[] Readable(Texture2D source) { try { return source.GetPixels32(); } catch (UnityException) { var old = RenderTexture.active; var target = RenderTexture.GetTemporary(source.width, source.height); try { Graphics.Blit(source, target); RenderTexture.active = target; var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false); copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0); copy.Apply(); var pixels = copy.GetPixels32(); UnityEngine.Object.Destroy(copy); return pixels; } finally { RenderTexture.active = old; RenderTexture.ReleaseTemporary(target); } } }
        static GlyphAtlas Font(string family)
        {
            if (Fonts.TryGetValue(family, out var atlas)) return atlas;
            // Glyph metrics come from GLYPH config nodes with a matching family. Missing values
            // default to 0, except inkRight, which defaults to the advance.
            var texture = GameDatabase.Instance.GetTexture("KerbinHighways/Assets/" + family + "Atlas", false); if (texture == null) throw new InvalidOperationException("Missing " + family + " font atlas");
            atlas = new GlyphAtlas { Width = texture.width, Height = texture.height, Pixels = Readable(texture) };
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("GLYPH")) if (node.GetValue("family") == family) atlas.Glyphs[(char)(ushort)(int)Numbers.D(node.GetValue("code"), 0)] = new Glyph { X = (int)Numbers.D(node.GetValue("x"), 0), Y = (int)Numbers.D(node.GetValue("y"), 0), Width = (int)Numbers.D(node.GetValue("width"), 0), Height = (int)Numbers.D(node.GetValue("height"), 0), Advance = (float)Numbers.D(node.GetValue("advance"), 0), InkLeft = (int)Numbers.D(node.GetValue("inkLeft"), 0), InkTop = (int)Numbers.D(node.GetValue("inkTop"), 0), InkRight = (int)Numbers.D(node.GetValue("inkRight"), Numbers.D(node.GetValue("advance"), 0)), InkBottom = (int)Numbers.D(node.GetValue("inkBottom"), 0) };
            Fonts[family] = atlas; return atlas;
        }
        /// <summary>
        /// y counts down from the top, while Unity pixel arrays start at the bottom row, so rows
        /// are flipped: (0,0) lands at index 1279*1024. Out-of-range points are dropped.
        /// </summary>
        static void Pixel(Color32[] pixels, int x, int y, Color32 color) { if (x >= 0 && x < Width && y >= 0 && y < Height) pixels[(Height - 1 - y) * Width + x] = color; }
        /// <summary>
        /// The ink alpha weights the mix, and the result is always opaque.
        /// </summary>
        static Color32 Blend(Color32 background, Color32 ink) { float alpha = ink.a / 255f; return new Color32((byte)(background.r * (1 - alpha) + ink.r * alpha), (byte)(background.g * (1 - alpha) + ink.g * alpha), (byte)(background.b * (1 - alpha) + ink.b * alpha), 255); }
        static void RectFill(Color32[] p, int x, int y, int w, int h, Color32 c) { for (int row = Math.Max(0, y); row < Math.Min(Height, y + h); row++) for (int column = Math.Max(0, x); column < Math.Min(Width, x + w); column++) Pixel(p, column, row, c); }
        /// <summary>
        /// dx and dy measure how far a point lies past the nearest corner circle's centre, and
        /// points beyond the radius are skipped. With inset 8 and radius 38, (8,8) gives 38²+38²
        /// &gt; 38², so the corner is cut.
        /// </summary>
        static void RoundRect(Color32[] p, int inset, int radius, Color32 c) { for (int y = inset; y < Height - inset; y++) for (int x = inset; x < Width - inset; x++) { int dx = Math.Max(inset + radius - x, Math.Max(0, x - (Width - inset - radius - 1))), dy = Math.Max(inset + radius - y, Math.Max(0, y - (Height - inset - radius - 1))); if (dx * dx + dy * dy <= radius * radius) Pixel(p, x, y, c); } }
        /// <summary>
        /// Scanline fill: edges whose ends straddle the row add an x crossing, and sorted crossings
        /// are filled in pairs (even-odd rule).
        /// </summary>
        static void Polygon(Color32[] p, Vector2[] v, Color32 c) { int minY = (int)v.Min(q => q.y), maxY = (int)v.Max(q => q.y); for (int y = Math.Max(0, minY); y <= Math.Min(Height - 1, maxY); y++) { var cuts = new List<float>(); for (int i = 0, j = v.Length - 1; i < v.Length; j = i++) if ((v[i].y > y) != (v[j].y > y)) cuts.Add(v[i].x + (y - v[i].y) * (v[j].x - v[i].x) / (v[j].y - v[i].y)); cuts.Sort(); for (int i = 0; i + 1 < cuts.Count; i += 2) RectFill(p, (int)cuts[i], y, (int)(cuts[i + 1] - cuts[i]) + 1, 1, c); } }
        /// <summary>
        /// Seven-point outline. With width 90, the shaft is 75.6 wide, the head is 153 wide and the
        /// head starts 126 back from the tip.
        /// </summary>
        static void Arrow(Color32[] p, Vector2 start, Vector2 tip, float width, Color32 color) { Vector2 d = (tip - start).normalized, n = new Vector2(-d.y, d.x), head = tip - d * width * 1.4f; Polygon(p, new[] { start - n * width * .42f, head - n * width * .42f, head - n * width * .85f, tip, head + n * width * .85f, head + n * width * .42f, start + n * width * .42f }, color); }
        /// <summary>
        /// A flag is only loaded in flag mode; a missing one stays null and Rasterize reports it.
        /// Mipmaps are generated and the texture stays readable.
        /// </summary>
        internal static Texture2D Compose(RoadState s, out string overflow)
        {
            SignBitmap flag = null;
            if (s.FlagMode) { var f = GameDatabase.Instance.GetTexture(s.Flag, false); if (f != null) flag = new SignBitmap { Width = f.width, Height = f.height, Pixels = Readable(f) }; }
            var pixels = Rasterize(s, Font, flag, out overflow);
            var texture = new Texture2D(Width, SignDesign.Height(s), TextureFormat.RGBA32, true) { name = "KHSign_" + s.Uuid };
            texture.SetPixels32(pixels); texture.Apply(true, false); TextureDetail.ConfigureSign(texture); return texture;
        }
        internal static Color32[] Rasterize(RoadState s, Func<string, GlyphAtlas> fonts, SignBitmap flag, out string overflow)
        {
            // Non-legacy layouts and Wide boards go to SignCanvas; the rest of this method draws
            // the legacy design.
            if (!SignDesign.Legacy.Contains(s.Layout) || s.SignBoard == "Wide") return SignCanvas.Render(s, fonts, flag, out overflow);
            // Dark ink on White, off-white ink on Green and blue. An ink round rectangle at inset
            // 8 under a background one at inset 24 leaves a 16-pixel border.
            var p=new Color32[Width*Height]; var bg=s.Background=="White"?new Color32(238,237,224,255):s.Background=="Green"?new Color32(0,83,59,255):new Color32(0,83,173,255); var ink=s.Background == "White" ? new Color32(20, 22, 22, 255) : White; for(int i=0;i<p.Length;i++)p[i]=bg; RoundRect(p,8,38,ink); RoundRect(p,24,24,bg);
            // The flag keeps its aspect ratio inside 944x1200, is centred and sampled
            // nearest-neighbour. For a 512x256 flag, the scale is min(1.84375, 4.6875), giving
            // 944x472 at left 40, bottom 404.
            overflow = ""; if (s.FlagMode) { if (flag != null) { var scale = Math.Min(944f / flag.Width, 1200f / flag.Height); int w = (int)(flag.Width * scale), h = (int)(flag.Height * scale), left = (Width - w) / 2, bottom = (Height - h) / 2; for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) p[(Height - 1 - bottom - y) * Width + left + x] = Blend(p[(Height - 1 - bottom - y) * Width + left + x], flag.Pixels[(flag.Height - 1 - (int)(y / scale)) * flag.Width + (int)(x / scale)]); } else overflow = "Flag image is missing. Choose an installed flag texture."; }
            else if (s.Layout == "Fork") { RectFill(p,474,825,76,355,ink); Arrow(p,new Vector2(512,850),new Vector2(240,500),90,ink); Arrow(p,new Vector2(512,850),new Vector2(784,500),90,ink); }
            else { bool right=s.Layout=="Right exit"; int mainX=right?190:850; Arrow(p,new Vector2(mainX,1180),new Vector2(mainX,360),90,ink); if(s.Layout!="Straight")Arrow(p,new Vector2(mainX,1080),new Vector2(right?610:410,790),90,ink); }
            // Error messages from every field are joined into overflow; an empty result means all
            // text fit.
            if (!s.FlagMode) { var errors = new List<string>(); foreach (var field in SignLayout.Fields(s, errors)) Text(p, field, fonts(field.Font), ink, errors); overflow = string.Join("\n", errors); }
            return p;
        }
        /// <summary>
        /// A first pass only measures, so a field with a missing glyph or a too-wide text is
        /// reported and skipped without partial drawing. Width is the larger of the summed advances
        /// and the rightmost ink edge.
        /// </summary>
        static void Text(Color32[] p, SignTextField field, GlyphAtlas atlas, Color32 color, List<string> errors)
        {
            float x = 0, measuredInk = 0, scale = field.Scale;
            foreach (char c in field.Text)
            {
                if (!atlas.Glyphs.TryGetValue(c, out var glyph)) { errors.Add(field.Label + ": this font does not contain '" + c + "'. Replace that character."); return; }
                measuredInk = Math.Max(measuredInk, x + glyph.InkRight * scale);
                x += glyph.Advance * scale;
            }
            if (Math.Max(x, measuredInk) > field.Width) { errors.Add(field.Label + " exceeds its fixed-size area. Shorten this text."); return; }
            x = field.X;
            foreach (char c in field.Text)
            {
                var glyph = atlas.Glyphs[c];
                // Nearest-neighbour scaling; the atlas alpha is used as coverage for the field
                // colour.
                for (int py = 0; py < glyph.Height * scale; py++) for (int px = 0; px < glyph.Width * scale; px++)
                {
                    int ax = glyph.X + (int)(px / scale), ay = glyph.Y + (int)(py / scale);
                    if (ax >= atlas.Width || ay >= atlas.Height) continue;
                    byte alpha = atlas.Pixels[(atlas.Height - 1 - ay) * atlas.Width + ax].a; if (alpha == 0) continue;
                    int cx = (int)x + px, cy = field.Y + py; if (cx < 0 || cx >= Width || cy < 0 || cy >= Height) continue;
                    Color32 background = p[(Height - 1 - cy) * Width + cx]; Pixel(p, cx, cy, Blend(background, new Color32(color.r, color.g, color.b, alpha)));
                }
                x += glyph.Advance * scale;
            }
        }

        internal static void Install(GameObject root, Texture2D texture)
        {
            var lighting = root.GetComponent<SceneryLighting>(); if (lighting != null) lighting.Invalidate();
            // Each SignFace renderer gets its own material from OwnedMaterial, the emissive
            // diffuse shader when found, and the sign as both main and emissive texture.
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true)) if (renderer.name == "SignFace") { var material = OwnedMaterial.For(renderer); var shader = Shader.Find("KSP/Emissive/Diffuse") ?? Shader.Find("KSP/Diffuse"); if (shader != null) material.shader = shader; material.color = Color.white; material.mainTexture = texture; if (material.HasProperty("_Emissive")) material.SetTexture("_Emissive", texture); }
        }
        internal static void Lighting(GameObject root, RoadState state)
        {
            bool on = state.Lighting == "On";
            // "On" is lit and other values unlit, except "Auto": lit when the dot of local up and
            // the star direction is below .05, i.e. the star is less than about 2.9 degrees above
            // the horizon. It stays unlit if no star or body is found.
            if (state.Lighting == "Auto") { var star = FlightGlobals.Bodies.FirstOrDefault(b => b.isStar); var body = FlightGlobals.currentMainBody; if (star != null && body != null) on = Vector3d.Dot((root.transform.position - body.position).normalized, (star.position - body.position).normalized) < .05; }
            var applier = root.GetComponent<SceneryLighting>() ?? root.AddComponent<SceneryLighting>(); applier.Apply(on);
        }
    }
}
