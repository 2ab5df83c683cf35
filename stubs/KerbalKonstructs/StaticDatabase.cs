// Replacement for Kerbal Konstructs: written from KerbinHighways' calls, not from KK's source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace KerbalKonstructs.Core
{
    public class ModelVariant
    {
        public string name;
        public string newMeshName;
        public List<string> transforms2Deactivate = new List<string>();
    }

    public class ModelModule
    {
        public string moduleNamespace;
        public string moduleClassname;
    }

    public class StaticModel
    {
        public string name;
        public string mesh;
        public string path;
        public bool hasVariants;
        public Dictionary<string, ModelVariant> variants = new Dictionary<string, ModelVariant>();
        public List<ModelModule> modules = new List<ModelModule>();
        public ConfigNode config;

        internal static StaticModel Parse(ConfigNode node, string path)
        {
            StaticModel model = new StaticModel { name = node.GetValue("name"), mesh = node.GetValue("mesh"), path = path, config = node };
            foreach (ConfigNode v in node.GetNodes("VARIANT"))
            {
                ModelVariant variant = new ModelVariant { name = v.GetValue("name"), newMeshName = v.GetValue("newMeshName") };
                foreach (string item in (v.GetValue("DeactivateTransforms") ?? "").Split(','))
                    if (item.Trim().Length > 0) variant.transforms2Deactivate.Add(item.Trim());
                if (variant.name != null) model.variants[variant.name] = variant;
            }
            model.hasVariants = model.variants.Count > 0;
            foreach (ConfigNode m in node.GetNodes("MODULE"))
                model.modules.Add(new ModelModule { moduleNamespace = m.GetValue("namespace"), moduleClassname = m.GetValue("name") });
            return model;
        }
    }

    public static class StaticDatabase
    {
        public static StaticInstance[] allStaticInstances = new StaticInstance[0];
        static readonly Dictionary<string, StaticInstance> byUuid = new Dictionary<string, StaticInstance>();
        static readonly Dictionary<string, GroupCenter> groups = new Dictionary<string, GroupCenter>();
        static readonly Dictionary<string, StaticModel> models = new Dictionary<string, StaticModel>();
        static bool modelsLoaded;

        // Reads every STATIC node of the game database; path is the folder of the cfg holding it.
        internal static void LoadModels()
        {
            models.Clear();
            if (GameDatabase.Instance == null) return;
            modelsLoaded = true;
            foreach (UrlDir.UrlConfig url in GameDatabase.Instance.GetConfigs("STATIC"))
            {
                string file = url.parent == null ? "" : url.parent.url ?? "";
                Add(StaticModel.Parse(url.config, file.Contains("/") ? file.Substring(0, file.LastIndexOf('/')) : ""));
            }
            Debug.Log("[KerbalKonstructs] Loaded " + models.Count + " static models.");
        }

        static void Add(StaticModel model)
        {
            if (string.IsNullOrEmpty(model.name)) return;
            models[model.name] = model;
        }

        public static StaticModel GetModelByName(string name)
        {
            if (!modelsLoaded) { global::KerbalKonstructs.KerbalKonstructs.Boot(); if (!modelsLoaded) LoadModels(); }
            StaticModel model;
            return name != null && models.TryGetValue(name, out model) ? model : null;
        }

        internal static void Register(StaticInstance instance)
        {
            if (global::KerbalKonstructs.KerbalKonstructs.instance == null) global::KerbalKonstructs.KerbalKonstructs.Boot();
            if (string.IsNullOrEmpty(instance.UUID)) instance.UUID = Guid.NewGuid().ToString();
            StaticInstance old;
            if (byUuid.TryGetValue(instance.UUID, out old) && old == instance) return;
            byUuid[instance.UUID] = instance;
            allStaticInstances = byUuid.Values.ToArray();
        }

        internal static void Unregister(StaticInstance instance)
        {
            StaticInstance old;
            if (instance.UUID == null || !byUuid.TryGetValue(instance.UUID, out old) || old != instance) return;
            byUuid.Remove(instance.UUID);
            allStaticInstances = byUuid.Values.ToArray();
        }

        internal static StaticInstance GetInstance(string uuid)
        {
            StaticInstance instance;
            return uuid != null && byUuid.TryGetValue(uuid, out instance) ? instance : null;
        }

        internal static string Key(CelestialBody body, string group) { return (body == null ? "" : body.bodyName) + "_" + group; }

        internal static void RegisterGroup(GroupCenter center) { groups[Key(center.CelestialBody, center.Group)] = center; }

        internal static void UnregisterGroup(GroupCenter center)
        {
            string key = Key(center.CelestialBody, center.Group);
            GroupCenter old;
            if (groups.TryGetValue(key, out old) && old == center) groups.Remove(key);
        }

        internal static IEnumerable<GroupCenter> Groups { get { return groups.Values; } }

        public static bool HasGroupCenter(string key) { return key != null && groups.ContainsKey(key); }

        public static GroupCenter GetGroupCenter(string key)
        {
            GroupCenter center;
            return key != null && groups.TryGetValue(key, out center) ? center : null;
        }

        // Moves the instance into another group without moving it in the world.
        public static void ChangeGroup(StaticInstance instance, GroupCenter center)
        {
            if (instance.groupCenter != null) instance.groupCenter.childInstances.Remove(instance);
            instance.groupCenter = center;
            instance.Group = center.Group;
            instance.CelestialBody = center.CelestialBody;
            if (!center.childInstances.Contains(instance)) center.childInstances.Add(instance);
            Transform t = instance.gameObject.transform;
            t.SetParent(center.gameObject.transform, true);
            instance.RelativePosition = t.localPosition;
            instance.Orientation = t.localEulerAngles;
        }
    }

    public static class ConfigParser
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        internal static string S(double value) { return value.ToString("R", Invariant); }
        internal static string S(Vector3 v) { return S(v.x) + "," + S(v.y) + "," + S(v.z); }
        internal static double D(string value, double fallback = 0)
        {
            double result;
            return double.TryParse(value, NumberStyles.Float, Invariant, out result) ? result : fallback;
        }
        internal static float F(string value, float fallback = 0) { return (float)D(value, fallback); }
        internal static Vector3 V(string value)
        {
            string[] p = (value ?? "0,0,0").Split(',');
            return p.Length < 3 ? Vector3.zero : new Vector3(F(p[0]), F(p[1]), F(p[2]));
        }
        internal static bool B(string value) { bool result; return bool.TryParse(value, out result) && result; }
        internal static CelestialBody Body(string name) { return FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == name); }

        public static void WriteInstanceConfig(StaticInstance instance, ConfigNode node)
        {
            if (!node.HasValue("ModelName") && instance.model != null) node.AddValue("ModelName", instance.model.name);
            node.AddValue("UUID", instance.UUID ?? "");
            node.AddValue("Group", instance.Group ?? "");
            node.AddValue("CelestialBody", instance.CelestialBody == null ? "" : instance.CelestialBody.bodyName);
            node.AddValue("RadialPosition", S(instance.RadialPosition));
            node.AddValue("RelativePosition", S(instance.RelativePosition));
            node.AddValue("Orientation", S(instance.Orientation));
            node.AddValue("RadiusOffset", S(instance.RadiusOffset));
            node.AddValue("RotationAngle", S(instance.RotationAngle));
            node.AddValue("RefLatitude", S(instance.RefLatitude));
            node.AddValue("RefLongitude", S(instance.RefLongitude));
            node.AddValue("ModelScale", S(instance.ModelScale));
            node.AddValue("VisibilityRange", S(instance.VisibilityRange));
            node.AddValue("HeightReference", instance.heighReference.ToString());
            if (!string.IsNullOrEmpty(instance.VariantName)) node.AddValue("VariantName", instance.VariantName);
        }

        internal static void ReadInstanceConfig(StaticInstance instance, ConfigNode node)
        {
            instance.UUID = node.GetValue("UUID");
            instance.Group = node.GetValue("Group");
            instance.CelestialBody = Body(node.GetValue("CelestialBody"));
            instance.RadialPosition = V(node.GetValue("RadialPosition"));
            instance.RelativePosition = V(node.GetValue("RelativePosition"));
            instance.Orientation = V(node.GetValue("Orientation"));
            instance.RadiusOffset = F(node.GetValue("RadiusOffset"));
            instance.RotationAngle = F(node.GetValue("RotationAngle"));
            instance.RefLatitude = D(node.GetValue("RefLatitude"));
            instance.RefLongitude = D(node.GetValue("RefLongitude"));
            instance.ModelScale = F(node.GetValue("ModelScale"), 1);
            instance.VisibilityRange = F(node.GetValue("VisibilityRange"), 25000);
            HeightReference reference;
            if (Enum.TryParse(node.GetValue("HeightReference") ?? "", out reference)) instance.heighReference = reference;
            instance.VariantName = node.GetValue("VariantName");
        }
    }
}
