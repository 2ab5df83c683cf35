// Stand-in for the game (Kerbal Space Program): written from KerbinHighways' calls.
// GameHost holds the scene and save mechanics the host program (stubs/Host) drives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;

public static class GameHost
{
    public const double KscLatitude = -0.0972, KscLongitude = -74.5577;
    public const double SunDistance = 13.6e9;
    public static CelestialBody Sun { get; private set; }
    public static CelestialBody Kerbin { get; private set; }
    static readonly HashSet<Type> createdOnce = new HashSet<Type>();
    static readonly List<ScenarioModule> scenarios = new List<ScenarioModule>();
    static readonly MethodInfo addComponent = typeof(GameObject).GetMethods()
        .First(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

    public static void Boot(string root)
    {
        GameDatabase.Load(root);
        if (PartResourceLibrary.Instance == null) Persistent("PartResourceLibrary").AddComponent<PartResourceLibrary>();
        if (UIMasterController.Instance == null) Persistent("UIMasterController").AddComponent<UIMasterController>();
        if (ScaledSpace.Instance == null) Persistent("scaledSpace").AddComponent<ScaledSpace>();
        if (Kerbin == null)
        {
            Sun = Body("Sun", 261600000, true);
            Kerbin = Body("Kerbin", 600000, false);
            GameObject sphere = new GameObject("Kerbin");
            sphere.transform.SetParent(Kerbin.transform, false);
            PQS pqs = sphere.AddComponent<PQS>();
            pqs.radius = Kerbin.Radius;
            pqs.isAlive = true;
            pqs.LocalSpacePQStorage = new GameObject("LocalSpace PQ storage");
            pqs.LocalSpacePQStorage.transform.SetParent(sphere.transform, false);
            Kerbin.pqsController = pqs;
            // Floating origin as KSP keeps it: the world origin sits at the Space Centre, so transforms near the
            // vessel keep single-precision accuracy.
            Kerbin.position = -Kerbin.GetRelSurfacePosition(KscLatitude, KscLongitude, Kerbin.TerrainAltitude(KscLatitude, KscLongitude));
            Kerbin.scaledBody.transform.position = ScaledSpace.LocalToScaledSpace(Kerbin.position);
            SetSun(0, KscLongitude);
        }
        HighLogic.LoadedScene = GameScenes.LOADING;
    }

    static GameObject Persistent(string name)
    {
        GameObject go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    static CelestialBody Body(string name, double radius, bool star)
    {
        CelestialBody body = Persistent(name).AddComponent<CelestialBody>();
        body.bodyName = name;
        body.Radius = radius;
        body.isStar = star;
        body.position = Vector3d.zero;
        body.scaledBody = new GameObject(name);
        body.scaledBody.layer = 10;
        body.scaledBody.transform.SetParent(ScaledSpace.Instance.transform, false);
        FlightGlobals.Bodies.Add(body);
        return body;
    }

    // Host-facing: puts the Sun over the given subsolar point of Kerbin (degrees); the default is over the Space Centre.
    public static void SetSun(double latitude, double longitude)
    {
        Sun.position = Kerbin.position + Kerbin.GetSurfaceNVector(latitude, longitude) * SunDistance;
        Sun.scaledBody.transform.position = ScaledSpace.LocalToScaledSpace(Sun.position);
    }

    public static IEnumerable<Type> LoadedTypes()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.IsDynamic) continue;
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch { continue; }
            foreach (Type type in types) yield return type;
        }
    }

    public static IEnumerable<Type> AddonTypes(KSPAddon.Startup startup)
    {
        return LoadedTypes().Where(t => t.GetCustomAttributes(typeof(KSPAddon), false).Cast<KSPAddon>().Any(a => a.startup == startup)).ToList();
    }

    public static IEnumerable<ScenarioModule> Scenarios()
    {
        scenarios.RemoveAll(s => s == null);
        return scenarios.ToList();
    }

    static Component Add(GameObject go, Type type)
    {
        return (Component)addComponent.MakeGenericMethod(type).Invoke(go, null);
    }

    static void CreateAddons(KSPAddon.Startup startup)
    {
        foreach (Type type in AddonTypes(startup).Concat(AddonTypes(KSPAddon.Startup.EveryScene)))
        {
            if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsAbstract) continue;
            KSPAddon addon = (KSPAddon)type.GetCustomAttributes(typeof(KSPAddon), false)[0];
            if (addon.once && !createdOnce.Add(type)) continue;
            try { Add(new GameObject(type.Name), type); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
        }
    }

    static void LeaveScene(GameScenes next)
    {
        if (Kerbin != null) Kerbin.pqsController.StopSphere();
        Engine.LoadScene();
        scenarios.Clear();
    }

    public static void StartMainMenu()
    {
        LeaveScene(GameScenes.MAINMENU);
        HighLogic.LoadedScene = GameScenes.MAINMENU;
        HighLogic.CurrentGame = null;
        Funding.Instance = null;
        CreateAddons(KSPAddon.Startup.MainMenu);
    }

    public static void StartFlight(string saveFolder, Game.Modes mode, bool loadExisting)
    {
        LeaveScene(GameScenes.FLIGHT);
        HighLogic.LoadedScene = GameScenes.FLIGHT;
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder, "persistent.sfs");
        Game game = loadExisting && File.Exists(path) ? GamePersistence.LoadGame("persistent", saveFolder) : null;
        game = game ?? new Game(mode);
        HighLogic.CurrentGame = game;
        HighLogic.SaveFolder = saveFolder;
        Funding.Instance = game.Mode == Game.Modes.CAREER ? new Funding(game.funds) : null;

        new GameObject("FlightGlobals").AddComponent<FlightGlobals>();
        FlightGlobals.currentMainBody = Kerbin;
        Vessel vessel = new GameObject("KH Test Rover").AddComponent<Vessel>();
        vessel.mainBody = Kerbin;
        GameObject partObject = new GameObject("KH.RoverBody");
        partObject.transform.SetParent(vessel.transform, false);
        Part part = partObject.AddComponent<Part>();
        // The rover's body: 2.4 m wide, 1.2 m tall from 0.3 m above its wheels' contact, 3.6 m long.
        BoxCollider body = partObject.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(2.4f, 1.2f, 3.6f);
        part.vessel = vessel;
        vessel.rootPart = part;
        vessel.parts.Add(part);
        AddResource(part, "LiquidFuel", 100, 360);
        AddResource(part, "Oxidizer", 120, 440);
        AddResource(part, "ElectricCharge", 50, 200);
        vessel.SetPosition(KscLatitude, KscLongitude);
        if (game.vesselState != null) vessel.LoadState(game.vesselState);
        FlightGlobals.ActiveVessel = vessel;
        FlightGlobals.VesselsLoaded.Add(vessel);
        Kerbin.pqsController.StartSphere(vessel.transform);

        GameObject cameraObject = new GameObject("FlightCamera");
        cameraObject.tag = "MainCamera";
        FlightCamera flightCamera = cameraObject.AddComponent<FlightCamera>();
        Camera camera = cameraObject.AddComponent<Camera>();
        camera.nearClipPlane = 0.2f;
        camera.farClipPlane = 750000f;
        flightCamera.mainCamera = camera;
        flightCamera.cameras = new[] { camera };
        flightCamera.SetTargetVessel(vessel);

        new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();

        GameObject runner = new GameObject("ScenarioRunner");
        foreach (Type type in LoadedTypes())
        {
            if (!typeof(ScenarioModule).IsAssignableFrom(type) || type.IsAbstract) continue;
            KSPScenario info = type.GetCustomAttributes(typeof(KSPScenario), false).Cast<KSPScenario>().FirstOrDefault();
            if (info == null || info.tgtScenes == null || !info.tgtScenes.Contains(GameScenes.FLIGHT)) continue;
            ConfigNode node;
            if (!game.scenarios.TryGetValue(type.Name, out node))
            {
                node = new ConfigNode("SCENARIO");
                node.AddValue("name", type.Name);
                node.AddValue("scene", "7");
            }
            try
            {
                ScenarioModule module = (ScenarioModule)Add(runner, type);
                scenarios.Add(module);
                module.OnAwake();
                module.OnLoad(node.CreateCopy());
            }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
        }

        FlightGlobals.ready = true;
        CreateAddons(KSPAddon.Startup.Flight);
    }

    static void AddResource(Part part, string name, double amount, double max)
    {
        part.Resources.Add(new PartResource { resourceName = name, amount = amount, maxAmount = max, part = part, info = PartResourceLibrary.Instance.GetDefinition(name) });
    }

    public static string Save()
    {
        return GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
    }

    // Host-facing: F2. Flips UIMasterController.IsUIShowing and fires onHideUI / onShowUI.
    public static void ToggleUI()
    {
        UIMasterController ui = UIMasterController.Instance;
        bool showing = ui == null || ui.IsUIShowing;
        if (ui != null) ui.IsUIShowing = !showing;
        if (showing) GameEvents.onHideUI.Fire();
        else GameEvents.onShowUI.Fire();
    }
}
