// Replacement for Kerbal Konstructs: written from KerbinHighways' calls, not from KK's source.
using System;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbalKonstructs
{
    public static class API
    {
        public static Action<StaticInstance> OnStaticClicked;
        public static Action<StaticInstance> OnStaticMouseEnter;
        public static Action<StaticInstance> OnStaticMouseExit;

        public static StaticInstance getStaticInstanceByUUID(string uuid) { return StaticDatabase.GetInstance(uuid); }

        public static GroupCenter GetGroupCenter(string name, string bodyName = null)
        {
            if (bodyName != null) return StaticDatabase.GetGroupCenter(bodyName + "_" + name);
            foreach (GroupCenter center in StaticDatabase.Groups) if (center.Group == name) return center;
            return null;
        }

        public static void RemoveStatic(string uuid)
        {
            StaticInstance instance = StaticDatabase.GetInstance(uuid);
            if (instance != null) instance.Destroy();
        }

        public static void RegisterOnStaticClicked(Action<StaticInstance> action) { OnStaticClicked += action; }
        public static void UnRegisterOnStaticClicked(Action<StaticInstance> action) { OnStaticClicked -= action; }
    }

    // KK's scene object. The host calls Boot() once GameDatabase has loaded.
    public class KerbalKonstructs : MonoBehaviour
    {
        public static KerbalKonstructs instance;
        internal static CameraController camControl = new CameraController();
        internal static float localGroupRange = 5000f;

        public static KerbalKonstructs Boot()
        {
            if (instance != null) return instance;
            GameObject host = new GameObject("KerbalKonstructs");
            UnityEngine.Object.DontDestroyOnLoad(host);
            return host.AddComponent<KerbalKonstructs>();
        }

        public static void LoadModels() { StaticDatabase.LoadModels(); }

        public void Awake()
        {
            instance = this;
            StaticDatabase.LoadModels();
        }

        public void Update() { if (camControl.active) camControl.updateCamera(); }

        // Switches each group on or off by its distance from the active vessel.
        public void UpdateCache()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) return;
            Vector3d position = vessel.GetWorldPos3D();
            foreach (GroupCenter center in StaticDatabase.Groups)
            {
                if (center.gameObject == null || center.CelestialBody != vessel.mainBody) continue;
                bool inRange = ((Vector3d)center.gameObject.transform.position - position).magnitude < localGroupRange;
                if (inRange || center.isActive) center.SetInstancesEnabled(inRange);
            }
        }
    }

    public static class KKGraphics
    {
        internal static Shader GetShader(string name) { return Shader.Find(name); }
    }

    /// <summary>
    /// This stub adds no behaviour to a static. In Kerbal Konstructs, GrassColor2 is a static
    /// module that recolours a model's grass to match the ground under it.
    /// </summary>
    public class GrassColor2 : StaticModule { }
}

namespace KerbalKonstructs.Core
{
    // Points the flight camera at a GameObject and holds KK's camera lock while it does.
    public class CameraController
    {
        const ControlTypes CameraLocks = ControlTypes.CAMERACONTROLS;
        public bool active;
        GameObject target;

        public void enable(GameObject target)
        {
            this.target = target;
            FlightCamera.fetch.SetTargetTransform(target.transform);
            InputLockManager.SetControlLock(CameraLocks, "KKCamControls");
            active = true;
        }

        public void disable()
        {
            active = false;
            target = null;
            InputLockManager.RemoveControlLock("KKCamControls");
            if (FlightCamera.fetch != null && FlightGlobals.ActiveVessel != null) FlightCamera.fetch.SetTargetVessel(FlightGlobals.ActiveVessel);
        }

        public void updateCamera()
        {
            if (active && target == null) disable();
        }
    }
}

namespace KerbalKonstructs.UI
{
    public abstract class KKWindow
    {
        /// <summary>
        /// This stub always reports the window as closed. In Kerbal Konstructs, IsOpen tells
        /// whether the window is currently shown, so code that checks whether the statics editor is
        /// open always gets false here.
        /// </summary>
        public virtual bool IsOpen() { return false; }
    }

    public class StaticsEditorGUI : KKWindow
    {
        static StaticsEditorGUI editor;
        public static StaticsEditorGUI instance { get { return editor ?? (editor = new StaticsEditorGUI()); } }
    }
}

namespace KerbalKonstructs.Modules
{
    public static class CareerObjects
    {
        // Recreates a save-local static from its INSTANCE node, keeping UUID and group, and spawns it.
        public static void LoadBuilding(ConfigNode cfgNode)
        {
            StaticModel model = StaticDatabase.GetModelByName(cfgNode.GetValue("ModelName"));
            if (model == null) { Debug.LogError("[KerbalKonstructs] Unknown model " + cfgNode.GetValue("ModelName")); return; }
            StaticInstance instance = new StaticInstance { model = model, isInSavegame = true };
            ConfigParser.ReadInstanceConfig(instance, cfgNode);
            if (instance.CelestialBody == null) { Debug.LogError("[KerbalKonstructs] Unknown body for static " + instance.UUID); instance.Destroy(); return; }
            instance.Orientate();
            if (instance.groupCenter.isActive) instance.Activate();
            else instance.TrySpawn();
        }
    }
}

namespace KerbalKonstructs.Modules.Career
{
    public static class CareerGroups
    {
        public static void LoadGroup(ConfigNode cfgNode)
        {
            GroupCenter center = GroupCenter.Read(cfgNode);
            if (center.CelestialBody == null) { Debug.LogError("[KerbalKonstructs] Unknown body for group " + center.Group); return; }
            if (StaticDatabase.HasGroupCenter(StaticDatabase.Key(center.CelestialBody, center.Group))) { Debug.LogWarning("[KerbalKonstructs] Group exists already: " + center.Group); return; }
            center.isInSavegame = true;
            center.Spawn();
        }
    }
}
