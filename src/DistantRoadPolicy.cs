/*
 * Pure decision helpers for distant road proxies: which definitions qualify, how proxies are
 * keyed, and when a proxy replaces full geometry. They also test whether a road fits the clip
 * range, spans enough pixels and lies above the horizon. DistantRoadData carries proxy geometry
 * and its byte size.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbinHighways
{
    internal static class DistantRoadPolicy
    {
        internal static bool Eligible(RoadDefinition d) { return d != null && !d.IsRail && (d.Family == "D3M" || d.Family == "D3" || d.Family == "D2" || d.Family == "S2" || d.Family == "Slip" || d.Family == "Transition"); }
        internal static string Key(string definition, string shape, string uuid, Vector3 position, Vector3 orientation)
        {
            // KinkFixer pieces get a per-instance key from uuid, position and orientation. Every
            // other shape shares one key per definition.
            return shape == "KinkFixer" ? uuid + ":" + Numbers.S(position) + ":" + Numbers.S(orientation) : definition;
        }
        internal static bool Proxy(bool fullReady, double distance, double radius, double farClip)
        {
            return !fullReady || distance + Math.Max(0, radius) > Math.Max(0, farClip) * 0.98;
        }
        internal static bool Covered(double depth, double radius, double nearClip, double farClip, bool previewVisible)
        {
            return farClip > nearClip && depth + Math.Max(0, radius) >= nearClip && depth + Math.Max(0, radius) <= farClip * (previewVisible ? 0.96 : 0.99);
        }
        internal static bool Pixels(double halfWidth, double distance, double fov, int height, double minimum)
        {
            // Projected half-width in pixels is halfWidth·height / (distance·tan(fov/2)). For
            // example, 5 m at 10 km with 60° on 1080 lines gives about 0.94.
            return halfWidth > 0 && distance >= 0 && fov > 0 && fov < 180 && height > 0 && halfWidth * height / (Math.Max(1, distance) * Math.Tan(fov * Math.PI / 360)) >= minimum;
        }
        internal static bool AboveHorizon(Vector3d point, double boundsRadius, Vector3d camera, double planetRadius)
        {
            double cameraHeight = camera.magnitude;
            double height = point.magnitude;
            if (cameraHeight <= planetRadius || height <= 1 || cameraHeight <= 1) return true;
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(point, camera) / (height * cameraHeight))));
            // The horizon limit adds the camera's horizon angle to the point's own. A camera at or
            // inside the planet radius always passes.
            double horizon = Math.Acos(Math.Min(1, planetRadius / cameraHeight)) + Math.Acos(Math.Min(1, planetRadius / Math.Max(planetRadius, height)));
            return angle <= horizon + Math.Asin(Math.Min(1, Math.Max(0, boundsRadius) / height));
        }
    }

    internal sealed class DistantRoadData
    {
        internal Vector3 Origin;
        internal Vector3[] Vertices;
        internal int[] Triangles;
        internal double Radius;
        internal double HalfWidth;
        /// <summary>
        /// Counts 12 bytes per Vector3 vertex and 4 per triangle index.
        /// </summary>
        internal long Bytes { get { return (long)Vertices.Length * 12 + (long)Triangles.Length * 4; } }
    }
}
