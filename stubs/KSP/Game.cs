// Stand-in for the game (Kerbal Space Program): written from KerbinHighways' calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public delegate void Callback();
public delegate void Callback<T>(T arg);

public enum GameScenes
{
    LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SETTINGS = 3, CREDITS = 4, SPACECENTER = 5, EDITOR = 6,
    FLIGHT = 7, TRACKSTATION = 8, PSYSTEM = 9, MISSIONBUILDER = 10
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6,
        Flight = 7, TrackingStation = 8, PSystemSpawn = 9
    }

    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[Flags]
public enum ScenarioCreationOptions
{
    None = 0, AddToExistingSandboxGames = 2, AddToNewSandboxGames = 4, AddToExistingScienceSandboxGames = 8,
    AddToNewScienceSandboxGames = 16, AddToExistingCareerGames = 32, AddToNewCareerGames = 64,
    AddToExistingGames = 42, AddToNewGames = 84, AddToAllGames = 126, AddToAllMissionGames = 128
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
    {
        this.createOptions = createOptions; this.tgtScenes = tgtScenes;
    }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public static class KSPUtil
{
    public static string ApplicationRootPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory.Replace('\\', '/');
}

public static class HighLogic
{
    static GUISkin skin;
    public static Game CurrentGame { get; set; }
    public static GameScenes LoadedScene { get; set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static string SaveFolder { get; set; } = "default";
    public static GUISkin Skin
    {
        // The game supplies its own styled skin; this stub creates an empty GUISkin on first read.
        get { return skin ?? (skin = ScriptableObject.CreateInstance<GUISkin>()); }
        set { skin = value; }
    }
}

public class Game
{
    public enum Modes { SANDBOX = 0, CAREER = 1, SCENARIO = 2, SCENARIO_NON_RESUMABLE = 3, SCIENCE_SANDBOX = 4, MISSION = 5, MISSION_BUILDER = 6 }

    public Modes Mode;
    public GameParameters Parameters = new GameParameters();
    public string Title = "KerbinHighways";
    public double funds = 25000;
    public ConfigNode vesselState;
    public readonly Dictionary<string, ConfigNode> scenarios = new Dictionary<string, ConfigNode>();

    public Game(Modes mode) { Mode = mode; }

    public ConfigNode Save()
    {
        ConfigNode game = new ConfigNode("GAME");
        game.AddValue("version", "1.12.5");
        game.AddValue("Title", Title);
        game.AddValue("Mode", Mode.ToString());
        game.AddValue("Funds", (Funding.Instance != null ? Funding.Instance.Funds : funds).ToString("R", CultureInfo.InvariantCulture));
        Parameters.Save(game.AddNode("PARAMETERS"));
        foreach (ScenarioModule module in GameHost.Scenarios())
        {
            ConfigNode node = new ConfigNode("SCENARIO");
            node.AddValue("name", module.GetType().Name);
            node.AddValue("scene", "7");
            try { module.OnSave(node); }
            catch (Exception e) { Debug.LogException(e); }
            scenarios[module.GetType().Name] = node;
        }
        foreach (ConfigNode node in scenarios.Values) game.AddNode(node.CreateCopy());
        ConfigNode flight = game.AddNode("FLIGHTSTATE");
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel != null) vesselState = vessel.SaveState();
        if (vesselState != null) flight.AddNode(vesselState.CreateCopy());
        return game;
    }

    public static Game Load(ConfigNode game)
    {
        Modes mode;
        if (!Enum.TryParse(game.GetValue("Mode") ?? "SANDBOX", out mode)) mode = Modes.SANDBOX;
        Game result = new Game(mode) { Title = game.GetValue("Title") ?? "KerbinHighways" };
        double funds;
        if (double.TryParse(game.GetValue("Funds"), NumberStyles.Float, CultureInfo.InvariantCulture, out funds)) result.funds = funds;
        ConfigNode parameters = game.GetNode("PARAMETERS");
        if (parameters != null) result.Parameters.Load(parameters);
        foreach (ConfigNode node in game.GetNodes("SCENARIO"))
            if (node.GetValue("name") != null) result.scenarios[node.GetValue("name")] = node;
        ConfigNode flight = game.GetNode("FLIGHTSTATE");
        if (flight != null) result.vesselState = flight.GetNode("VESSEL");
        return result;
    }
}

public class GameParameters
{
    public enum GameMode { ANY = -1, SANDBOX = 1, CAREER = 2, SCIENCE = 4, MISSION = 8 }

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract GameMode GameMode { get; }
        public abstract string Section { get; }
        public abstract string DisplaySection { get; }
        public abstract int SectionOrder { get; }
        public abstract bool HasPresets { get; }

        public IEnumerable<FieldInfo> Fields()
        {
            return GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => f.GetCustomAttributes(typeof(CustomParameterUI), true).Length > 0);
        }

        public virtual void OnSave(ConfigNode node)
        {
            foreach (FieldInfo field in Fields())
                node.AddValue(field.Name, Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture));
        }

        public virtual void OnLoad(ConfigNode node)
        {
            foreach (FieldInfo field in Fields())
                if (node.HasValue(field.Name)) Set(field.Name, node.GetValue(field.Name));
        }

        // Host-facing: sets a setting from text (as the difficulty dialog would).
        public bool Set(string fieldName, string text)
        {
            FieldInfo field = Fields().FirstOrDefault(f => f.Name == fieldName);
            if (field == null) return false;
            Type type = field.FieldType;
            object value = type.IsEnum ? Enum.Parse(type, text, true)
                : type == typeof(bool) ? bool.Parse(text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            field.SetValue(this, value);
            return true;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CustomParameterUI : Attribute
    {
        public string title;
        public string toolTip;
        public CustomParameterUI(string title) { this.title = title; }
    }

    public class CustomFloatParameterUI : CustomParameterUI
    {
        public float minValue;
        public float maxValue = 1;
        public int stepCount = 11;
        public CustomFloatParameterUI(string title) : base(title) { }
    }

    readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();

    // Host-facing: every CustomParameterNode subclass of the loaded assemblies.
    public IEnumerable<CustomParameterNode> CustomNodes
    {
        get
        {
            foreach (Type type in GameHost.LoadedTypes())
                if (type.IsSubclassOf(typeof(CustomParameterNode)) && !type.IsAbstract && !custom.ContainsKey(type))
                    custom[type] = (CustomParameterNode)Activator.CreateInstance(type);
            return custom.Values.OrderBy(n => n.SectionOrder).ToList();
        }
    }

    public T CustomParams<T>() where T : CustomParameterNode
    {
        CustomParameterNode node;
        if (!custom.TryGetValue(typeof(T), out node)) custom[typeof(T)] = node = Activator.CreateInstance<T>();
        return (T)node;
    }

    public void Save(ConfigNode node)
    {
        foreach (CustomParameterNode custom in CustomNodes) custom.OnSave(node.AddNode(custom.GetType().Name));
    }

    public void Load(ConfigNode node)
    {
        foreach (CustomParameterNode custom in CustomNodes)
        {
            ConfigNode saved = node.GetNode(custom.GetType().Name);
            if (saved != null) custom.OnLoad(saved);
        }
    }
}

public enum TransactionReasons { None = 0, ContractAdvance, ContractReward, ContractPenalty, VesselRollout, VesselRecovery, Cheating = 1 << 20 }

public class Funding
{
    public static Funding Instance { get; internal set; }
    public double Funds { get; private set; }
    public Funding(double funds) { Funds = funds; }

    public void AddFunds(double value, TransactionReasons reason)
    {
        // The reason is ignored here. The game also reports each change, with its reason, through
        // a funds-changed event, which this stub does not fire.
        Funds += value;
    }

    // Host-facing.
    public void SetFunds(double value, TransactionReasons reason) { AddFunds(value - Funds, reason); }
}

public enum SaveMode { OVERWRITE = 0, APPEND = 1, ABORT = 2, BACKUP = 3 }

public static class GamePersistence
{
    public static string SaveGame(string saveFileName, string saveFolder, SaveMode saveMode)
    {
        Game game = HighLogic.CurrentGame;
        if (game == null) return null;
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder, saveFileName + ".sfs");
        if (saveMode == SaveMode.ABORT && File.Exists(path)) return null;
        ConfigNode gameNode = game.Save();
        ConfigNode root = new ConfigNode("root");
        root.AddNode(gameNode);
        root.Save(path);
        return saveFileName;
    }

    public static Game LoadGame(string saveFileName, string saveFolder)
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder, saveFileName + ".sfs");
        ConfigNode root = ConfigNode.Load(path);
        ConfigNode game = root?.GetNode("GAME");
        return game == null ? null : Game.Load(game);
    }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventVoid(string name) { this.name = name; }
    public void Add(OnEvent evt) { if (!handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public int Count => handlers.Count;
    public void Fire()
    {
        foreach (OnEvent handler in handlers.ToArray())
        {
            try { handler(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");
    public static EventVoid onHideUI = new EventVoid("onHideUI");
    public static EventVoid onShowUI = new EventVoid("onShowUI");
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0,
    PITCH = 1UL << 0, ROLL = 1UL << 1, YAW = 1UL << 2, THROTTLE = 1UL << 3, STAGING = 1UL << 4,
    CAMERAMODES = 1UL << 5, CAMERACONTROLS = 1UL << 6, MAP_TOGGLE = 1UL << 7, QUICKSAVE = 1UL << 8,
    QUICKLOAD = 1UL << 9, PAUSE = 1UL << 10, ACTIONS_ALL = 1UL << 11, EVA_INPUT = 1UL << 12,
    ALLBUTCAMERAS = ~(CAMERAMODES | CAMERACONTROLS), ALL_SHIP_CONTROLS = PITCH | ROLL | YAW | THROTTLE | STAGING,
    All = ulong.MaxValue
}

public static class InputLockManager
{
    // Host-facing: the locks held, by id.
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID)
    {
        // Only records the lock in lockStack; this stub blocks no input, whereas the game disables
        // the listed controls until the lock is removed.
        lockStack[lockID] = locks;
        return locks;
    }
    public static ControlTypes SetControlLock(string lockID) { return SetControlLock(ControlTypes.All, lockID); }
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}
