/*
 * Plain data record: a character's position, size, ink bounds and advance.
 */
namespace KerbinHighways {
  sealed class Glyph { internal int X,Y,Width,Height,InkLeft,InkTop,InkRight,InkBottom; internal float Advance; }
}
