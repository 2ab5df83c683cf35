/*
 * Plain data holder for an image: its width, height and Color32 pixels.
 */
namespace KerbinHighways {
  sealed class SignBitmap { internal int Width,Height; internal UnityEngine.Color32[] Pixels; }
}
