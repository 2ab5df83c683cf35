// Replacement for Kerbal Konstructs: written from KerbinHighways' calls, not from KK's source.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbalKonstructs.Core
{
    public enum HeightReference { Unset = 0, Sphere = 1, Terrain = 2 }

    public class StaticModule : MonoBehaviour
    {
        public StaticInstance staticInstance;
        public virtual void StaticObjectUpdate() { }
    }

    // Put on every collider of a spawned static: Unity's mouse messages become KK's static events.
    public class KKMouseUtility : MonoBehaviour
    {
        public StaticInstance staticInstance;
        private void OnMouseDown() { if (staticInstance != null) API.OnStaticClicked?.Invoke(staticInstance); }
        private void OnMouseEnter() { if (staticInstance != null) API.OnStaticMouseEnter?.Invoke(staticInstance); }
        private void OnMouseExit() { if (staticInstance != null) API.OnStaticMouseExit?.Invoke(staticInstance); }
    }

    public class StaticInstance
    {
        public string UUID;
        public string Group;
        public CelestialBody CelestialBody;
        public Vector3 RadialPosition;
        public float RadiusOffset;
        public float RotationAngle;
        public Vector3 Orientation;
        public Vector3 RelativePosition;
        public double RefLatitude;
        public double RefLongitude;
        public float ModelScale = 1f;
        public string VariantName;
        public float VisibilityRange = 25000f;
        public int IsRelativeToTerrain;
        public string configPath;
        public UrlDir.UrlConfig configUrl;
        public bool isInSavegame;
        public GameObject gameObject;
        public StaticModel model;
        public bool isActive;
        public bool isSpawned;
        public Vector3 origScale = Vector3.one;
        public GroupCenter groupCenter;
        internal GameObject _mesh;

        public HeightReference heighReference
        {
            get { return (HeightReference)IsRelativeToTerrain; }
            set { IsRelativeToTerrain = (int)value; }
        }

        public StaticInstance()
        {
            gameObject = new GameObject("KKStatic");
            gameObject.SetActive(false);
        }

        // Puts the object under its group. A zero RelativePosition means the placement is given by
        // RadialPosition, RadiusOffset and RotationAngle on the body; it is turned into group-local
        // RelativePosition and Orientation (local Euler angles) here.
        public void Orientate()
        {
            if (groupCenter == null || groupCenter.gameObject == null) Attach(StaticDatabase.GetGroupCenter(StaticDatabase.Key(CelestialBody, Group)) ?? OwnGroup());
            StaticDatabase.Register(this);
            if (model != null) gameObject.name = model.name;
            if (!isSpawned) gameObject.transform.localScale = Vector3.one * ModelScale;
            if (RelativePosition != Vector3.zero) { Place(); return; }
            PQS pqs = CelestialBody.pqsController;
            Vector3d direction = ((Vector3d)RadialPosition).normalized;
            double radius = (heighReference == HeightReference.Terrain ? pqs.GetSurfaceHeight(direction) : pqs.radius) + RadiusOffset;
            // Worked out in the group's parent frame (the PQS, centred on the body) in doubles, so
            // the offset from the anchor keeps its precision far from the world origin.
            Transform group = groupCenter.gameObject.transform;
            Quaternion toGroup = Quaternion.Inverse(group.localRotation);
            Vector3 up = (Vector3)direction;
            Vector3 north = Vector3.up - up * Vector3.Dot(Vector3.up, up);
            if (north.sqrMagnitude < 1e-8f) north = Vector3.forward;
            RelativePosition = toGroup * (Vector3)((direction * radius - (Vector3d)group.localPosition) * (1.0 / groupCenter.ModelScale));
            Orientation = (toGroup * Quaternion.LookRotation(north.normalized, up) * Quaternion.Euler(0f, RotationAngle, 0f)).eulerAngles;
            Place();
        }

        void Place()
        {
            gameObject.transform.localPosition = RelativePosition;
            gameObject.transform.localEulerAngles = Orientation;
        }

        internal void Attach(GroupCenter center)
        {
            if (groupCenter != null && groupCenter != center) groupCenter.childInstances.Remove(this);
            groupCenter = center;
            Group = center.Group;
            if (!center.childInstances.Contains(this)) center.childInstances.Add(this);
            gameObject.transform.SetParent(center.gameObject.transform, false);
        }

        // An instance whose group is not known gets a sea-level group of that name at its own spot.
        GroupCenter OwnGroup()
        {
            if (string.IsNullOrEmpty(Group)) Group = "KK_" + Guid.NewGuid().ToString("N");
            GroupCenter center = new GroupCenter { Group = Group, CelestialBody = CelestialBody, RadialPosition = RadialPosition, SeaLevelAsReference = true, isInSavegame = isInSavegame };
            center.Spawn();
            return center;
        }

        public bool TrySpawn() { return Spawn(true); }

        bool Spawn(bool notify)
        {
            if (isSpawned && _mesh != null) return true;
            if (_mesh != null) Drop();
            if (model == null) { Debug.LogError("[KerbalKonstructs] Static " + UUID + " has no model."); return false; }
            string mesh = model.mesh;
            ModelVariant variant = null;
            if (model.hasVariants && VariantName != null && model.variants.TryGetValue(VariantName, out variant) && !string.IsNullOrEmpty(variant.newMeshName))
                mesh = variant.newMeshName;
            GameObject prefab = GameDatabase.Instance.GetModelPrefab(model.path + "/" + mesh);
            if (prefab == null) { Debug.LogError("[KerbalKonstructs] Model not found: " + model.path + "/" + mesh); return false; }
            if (string.IsNullOrEmpty(UUID)) StaticDatabase.Register(this);
            _mesh = UnityEngine.Object.Instantiate(prefab);
            _mesh.SetActive(false);
            _mesh.name = mesh;
            _mesh.transform.SetParent(gameObject.transform, false);
            _mesh.transform.localPosition = Vector3.zero;
            _mesh.transform.localRotation = Quaternion.identity;
            _mesh.transform.localScale = Vector3.one;
            if (variant != null)
                foreach (Transform part in _mesh.GetComponentsInChildren<Transform>(true))
                    if (variant.transforms2Deactivate.Contains(part.name)) part.gameObject.SetActive(false);
            foreach (ModelModule entry in model.modules)
            {
                Type type = ModuleType(entry);
                if (type == null) { Debug.LogWarning("[KerbalKonstructs] Unknown module " + entry.moduleNamespace + "." + entry.moduleClassname); continue; }
                StaticModule module = (StaticModule)_mesh.AddComponent(type);
                module.staticInstance = this;
            }
            foreach (Collider collider in _mesh.GetComponentsInChildren<Collider>(true))
                if (collider.gameObject.GetComponent<KKMouseUtility>() == null) collider.gameObject.AddComponent<KKMouseUtility>().staticInstance = this;
            origScale = gameObject.transform.localScale;
            isSpawned = true;
            _mesh.SetActive(true);
            if (notify) Notify();
            return true;
        }

        static readonly Dictionary<string, Type> moduleTypes = new Dictionary<string, Type>();

        static Type ModuleType(ModelModule entry)
        {
            string name = entry.moduleNamespace + "." + entry.moduleClassname;
            Type type;
            if (!moduleTypes.TryGetValue(name, out type) || type == null)
                moduleTypes[name] = type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false))
                    .FirstOrDefault(t => t != null && typeof(StaticModule).IsAssignableFrom(t));
            return type;
        }

        internal void Notify()
        {
            if (gameObject == null) return;
            foreach (StaticModule module in gameObject.GetComponentsInChildren<StaticModule>(true))
            {
                try { module.StaticObjectUpdate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void Activate()
        {
            if (isActive) return;
            if (groupCenter == null) Orientate();
            if (!isSpawned || _mesh == null) Spawn(false);
            gameObject.SetActive(true);
            isActive = true;
            Notify();
        }

        public void Deactivate()
        {
            if (!isActive) return;
            gameObject.SetActive(false);
            isActive = false;
        }

        // The model copy is taken out of the hierarchy at once, then destroyed at the end of the frame.
        void Drop()
        {
            _mesh.SetActive(false);
            _mesh.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(_mesh);
            _mesh = null;
        }

        public void Despawn()
        {
            if (_mesh != null) Drop();
            if (isSpawned && gameObject != null) gameObject.transform.localScale = origScale;
            isSpawned = false;
        }

        // Reads the placement back from the transform and tells the modules.
        public void Update()
        {
            Transform t = gameObject.transform;
            RelativePosition = t.localPosition;
            Orientation = t.localEulerAngles;
            if (CelestialBody != null)
            {
                Vector3d world = t.position;
                RefLatitude = CelestialBody.GetLatitude(world);
                RefLongitude = CelestialBody.GetLongitude(world);
                Vector3d local = CelestialBody.transform.InverseTransformPoint(t.position);
                if (local.sqrMagnitude > 1 && CelestialBody.pqsController != null) RadialPosition = (Vector3)(local.normalized * CelestialBody.pqsController.radius);
            }
            Place();
            Notify();
        }

        public void Destroy()
        {
            StaticDatabase.Unregister(this);
            if (groupCenter != null) groupCenter.childInstances.Remove(this);
            isActive = false;
            isSpawned = false;
            _mesh = null;
            if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
        }
    }
}
