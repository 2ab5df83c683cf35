/*
 * Plain data holder: image size, Color32 pixels and a lookup from character to Glyph.
 */
using System.Collections.Generic;

namespace KerbinHighways {
  sealed class GlyphAtlas { internal int Width,Height; internal UnityEngine.Color32[] Pixels; internal readonly Dictionary<char,Glyph> Glyphs=new Dictionary<char,Glyph>(); }
}
