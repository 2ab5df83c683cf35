/*
 * Keeps a road static's model and its essential renderers switched on. Essential renderers are
 * those whose material name starts with Asphalt, Paint or Verge. Recover rebuilds its cached lists
 * only when the model object or the instance's variant changes. The rebuild reads the variant's
 * deactivated transform names through KKAdapter, gathers the eligible renderers and their layer
 * mask, and caches the RoadModule components. Each call then reactivates the mesh and its modules
 * and checks up to 32 cached renderers in round-robin order. It reports whether anything had to be
 * switched back on. Ready tells callers whether the model and at least one essential renderer are
 * showing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways {
    public sealed class RoadPresentation : MonoBehaviour {
        GameObject model;
        string variant;
        Renderer[] roads = Array.Empty<Renderer>();
        RoadModule[] modules = Array.Empty<RoadModule>();
        readonly HashSet<string> excluded = new HashSet<string>(StringComparer.Ordinal);
        int cursor;
        internal int RenderMask { get; private set; }
        internal static bool Essential(string material) =>
            !string.IsNullOrEmpty(material) && (material.StartsWith("Asphalt", StringComparison.Ordinal) ||
                material.StartsWith("Paint", StringComparison.Ordinal) ||
                material.StartsWith("Verge", StringComparison.Ordinal));

        /// <summary>
        /// With no eligible renderers, as for rails or models with no matching material, an active
        /// model is enough.
        /// </summary>
        internal bool Ready => model != null && model.activeInHierarchy && (roads.Length == 0 ||
            Array.Exists(roads, road => road != null && road.enabled && road.gameObject.activeInHierarchy));

        /// <summary>
        /// Compares each node's name, from the renderer up through its parents, with the variant's
        /// excluded names. It stops after the model root, so objects above the model never count.
        /// Requires model to be set.
        /// </summary>
        bool Excluded(Transform tr) {
            for (var node = tr; node != null; node = node.parent) {
                if (excluded.Contains(node.name)) return true;
                if (node == model.transform) break;
            }
            return false;
        }

        internal bool Recover(KerbalKonstructs.Core.StaticInstance instance, GameObject mesh) {
            bool changed = false;
            if (model != mesh || variant != instance.VariantName) {
                model = mesh;
                variant = instance.VariantName;
                excluded.Clear();
                // The round-robin restarts at the first renderer of the new list, and the layer
                // mask is rebuilt from scratch.
                cursor = 0;
                RenderMask = 0;
                if (KKAdapter.Member(KKAdapter.Member(instance, "model"), "variants") is IDictionary variants &&
                    !string.IsNullOrEmpty(variant) && variants.Contains(variant)) {
                    if (KKAdapter.Member(variants[variant], "transforms2Deactivate") is IEnumerable removed) {
                        foreach (var path in removed) if (path is string value) excluded.Add(value);
                    }
                }
                var definition = Catalogue.Find(instance);
                var eligible = new List<Renderer>();
                if (definition != null && !definition.IsRail) {
                    foreach (var renderer in mesh.GetComponentsInChildren<Renderer>(true)) {
                        var material = renderer.sharedMaterial;
                        if (material == null || !Essential(material.name) || Excluded(renderer.transform)) continue;
                        eligible.Add(renderer);
                        // Sets one bit per layer in use; renderers on layers 0 and 15 give 1 |
                        // 32768 = 32769.
                        RenderMask |= 1 << renderer.gameObject.layer;
                    }
                }
                roads = eligible.ToArray();
                modules = mesh.GetComponentsInChildren<RoadModule>(true);
            }
            if (!mesh.activeSelf) {
                mesh.SetActive(true);
                changed = true;
            }
            foreach (var module in modules) {
                if (module != null && !module.enabled) {
                    module.enabled = true;
                    changed = true;
                }
            }
            // Checks at most 32 renderers per call, and the cursor carries over between calls.
            // With 80 renderers the first call checks 0–31, the next 32–63, and the third 64–79
            // and then 0–15. When the list is empty the loop never runs, so the modulo cannot
            // divide by zero.
            for (int examined = 0; examined < Math.Min(32, roads.Length); examined++) {
                var renderer = roads[cursor++ % roads.Length];
                // Branches the variant deactivates are left off.
                if (renderer == null || Excluded(renderer.transform)) continue;
                // Reactivates every inactive parent up to and including the mesh root, but nothing
                // above it.
                for (var transform = renderer.transform; transform != null; transform = transform.parent) {
                    if (!transform.gameObject.activeSelf) {
                        transform.gameObject.SetActive(true);
                        changed = true;
                    }
                    if (transform == mesh.transform) break;
                }
                if (!renderer.enabled) {
                    renderer.enabled = true;
                    changed = true;
                }
            }
            return changed;
        }
    }
}
