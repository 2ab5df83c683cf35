/*
 * Scheduling support for cutting meshes. CuttingUpload wraps a prepared mesh with its region and
 * key, local bounds and a memory estimate. CuttingRetry spaces out retries after failures and
 * throttles their logging. DeckPresentation pulls solid concrete or steel deck materials earlier
 * in the render queue. CuttingThroughput fixes per-frame upload budgets and queue limits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class CuttingUpload
    {
        internal CuttingRefinement.Prepared Prepared;
        internal EarthworkRegion Region;
        internal Bounds Bounds;
        internal string Key;
        internal long Bytes;
        internal static CuttingUpload Prepare(CuttingRefinement.Prepared prepared, EarthworkRegion region, string key, System.Threading.CancellationToken cancel)
        {
            var result = new CuttingUpload { Prepared = prepared, Region = region, Key = key };
            var mesh = prepared.Mesh;
            // With no mesh, Bounds stays default and Bytes stays 0.
            if (mesh == null) return result;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < mesh.Vertices.Length; i++)
            {
                if ((i & 1023) == 0) cancel.ThrowIfCancellationRequested();
                Vector3 v = mesh.Vertices[i];
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            result.Bounds = new Bounds((min + max) * 0.5f, max - min);
            // The estimate is 512 bytes of overhead, 88 bytes per vertex and 4 per index.
            // NaturalTriangles is only counted when it is a separate array from Triangles.
            result.Bytes = 512 + (long)mesh.Vertices.Length * 88 + 4 * ((long)mesh.Triangles.Length + mesh.ConcreteTriangles.Length + (mesh.Triangles == mesh.NaturalTriangles ? 0 : mesh.NaturalTriangles.Length));
            cancel.ThrowIfCancellationRequested();
            return result;
        }
    }

    internal sealed class CuttingRetry
    {
        internal float RetryAt { get; private set; }
        internal string Error { get; private set; } = "";
        private int failures;
        private float nextLog;
        internal bool Ready(float now) { return now >= RetryAt; }
        internal bool Failed(float now, string error)
        {
            // Logs when the error text changes or 30 seconds have passed since the last log.
            bool log = Error != error || now >= nextLog;
            Error = error;
            failures = Math.Min(failures + 1, 5);
            // Waits double on each failure, counted up to 5: 0.5, 1, 2, 4, then 8 seconds.
            RetryAt = now + (float)Math.Min(8, 0.5 * Math.Pow(2, failures - 1));
            if (log) nextLog = now + 30;
            return log;
        }
        internal void Reset()
        {
            Error = ""; RetryAt = 0; failures = 0; nextLog = 0;
        }
    }

    internal static class DeckPresentation
    {
        internal static bool Solid(string name, string material)
        {
            return MeshDetail.ExactDeck(name) && !string.IsNullOrEmpty(material) && (material.StartsWith("Concrete", StringComparison.Ordinal) || material.StartsWith("Steel", StringComparison.Ordinal));
        }
        internal static int Queue(int original) { return Math.Min(original, 1990); }
        internal static void Ensure(MeshRenderer renderer, string name)
        {
            var material = renderer.sharedMaterial;
            // Materials already at queue 2450 or later are left alone. An owned copy is only
            // touched when the queue actually changes.
            if (material == null || !Solid(name, material.name) || material.renderQueue >= 2450) return;
            int queue = Queue(material.renderQueue);
            if (queue != material.renderQueue) OwnedMaterial.For(renderer).renderQueue = queue;
        }
    }

    internal static class CuttingThroughput
    {
        internal const int MaxUploads = 16;
        internal const int MaxCompleted = 32;
        internal const long CompletedBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Returns milliseconds per frame. A 16.7 ms frame gives 2.0 when a nearby initial mesh is
        /// pending and about 1.34 otherwise; the caps are 6 and 4 and the floor is 1.
        /// </summary>
        internal static double UploadBudget(double frameMilliseconds, bool nearbyInitial) { return Math.Max(1, Math.Min(nearbyInitial ? 6 : 4, frameMilliseconds * (nearbyInitial ? 0.12 : 0.08))); }
        /// <summary>
        /// The first upload in a frame is always allowed. Later ones must fit the budget, using an
        /// estimate of at least 0.05.
        /// </summary>
        internal static bool CanUpload(int uploaded, double elapsed, double budget, double estimate) { return uploaded == 0 || (uploaded < MaxUploads && elapsed + Math.Max(0.05, estimate) <= budget); }
        internal static bool CanPrepare(int queued, long bytes) { return queued < MaxCompleted && bytes < CompletedBytes; }
        internal static bool NeedsWork(bool captured, bool detail, bool running, bool completed) { return !running && !completed && (!captured || detail); }
    }
}
