/*
 * Forwards Kerbal Konstructs mouse events from one shared mesh to one of two static instances, A
 * or B. The choice depends on which side of a split plane the mouse ray hits. Pick raycasts the
 * object's own MeshCollider from the flight camera, or from the main camera when there is no
 * flight camera. Hover raises exit and enter events only when the picked instance changes, and
 * leaving the object or disabling it clears the hover. Clicks are dropped while GuiInputBlocker
 * reports the pointer as blocked.
 */
using UnityEngine;

namespace KerbinHighways {
    public sealed class RoadJoinSelection : MonoBehaviour {
        KerbalKonstructs.Core.StaticInstance hovered;
        MeshCollider surface;
        internal KerbalKonstructs.Core.StaticInstance A, B;
        internal Vector3 Split, Direction;
        /// <summary>
        /// A positive dot product puts the point on B's side, and a point exactly on the plane
        /// stays with A; with split at the origin and direction (1,0,0), the point (2,5,0) gives 2
        /// and picks B.
        /// </summary>
        internal static bool OtherSide(Vector3 point, Vector3 split, Vector3 direction) =>
            Vector3.Dot(point - split, direction) > 0f;

        KerbalKonstructs.Core.StaticInstance Pick() {
            if (surface == null) surface = GetComponent<MeshCollider>();
            var camera = FlightCamera.fetch == null ? Camera.main : FlightCamera.fetch.mainCamera;
            if (surface != null && camera != null && surface.Raycast(camera.ScreenPointToRay(Input.mousePosition),
                out var hit, 1000000f)) {
                // The hit point is moved into this object's local space, so Split and Direction
                // must be given in local coordinates.
                return OtherSide(transform.InverseTransformPoint(hit.point), Split, Direction) ? B : A;
            }
            // When the ray misses, or there is no collider or camera, the current hover is kept so
            // the choice does not flicker, and A is the fallback.
            return hovered ?? A;
        }

        void Hover() {
            var next = Pick();
            if (next == hovered) return;
            if (hovered != null) KerbalKonstructs.API.OnStaticMouseExit?.Invoke(hovered);
            hovered = next;
            if (hovered != null) KerbalKonstructs.API.OnStaticMouseEnter?.Invoke(hovered);
        }
        public void OnMouseDown() {
            if (GuiInputBlocker.PointerBlocked) return;
            var picked = Pick();
            if (picked != null) KerbalKonstructs.API.OnStaticClicked?.Invoke(picked);
        }
        public void OnMouseEnter() => Hover();
        public void OnMouseOver() => Hover();
        public void OnMouseExit() {
            if (hovered != null) KerbalKonstructs.API.OnStaticMouseExit?.Invoke(hovered);
            hovered = null;
        }
        public void OnDisable() => OnMouseExit();
    }
}
