// The host program: plays the game's part for KerbinHighways (loads GameData and the mod, runs scenes and frames, reads commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using KerbalKonstructs.Core;
using KSP.UI.Screens;
using UnityEngine;

public class KspHost
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly StringBuilder output = new StringBuilder();
    readonly object outputLock = new object();

    public Action<string> Echo;
    public string Root { get; private set; }
    public string SaveName { get; private set; } = "default";
    public Game.Modes Mode { get; private set; } = Game.Modes.CAREER;
    public bool Quitting { get; private set; }
    public readonly List<Assembly> Plugins = new List<Assembly>();

    public void Print(string line)
    {
        lock (outputLock) output.Append(line).Append('\n');
        Echo?.Invoke(line);
    }

    string TakeOutput()
    {
        lock (outputLock) { string s = output.ToString(); output.Clear(); return s; }
    }

    // Boots the game with the program's options and enters Flight; returns what it printed.
    public string Start(params string[] args)
    {
        bool fresh = false, burst = false;
        string root = null;
        PoolBusy();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--root": root = args[++i]; break;
                case "--save": SaveName = args[++i]; break;
                case "--new": fresh = true; break;
                case "--sandbox": Mode = Game.Modes.SANDBOX; break;
                case "--career": Mode = Game.Modes.CAREER; break;
                case "--burstpqs": burst = true; break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        Engine.Log = Print;
        Root = Path.GetFullPath(root ?? FindRoot());
        Print("root " + Root);
        GameHost.Boot(Root);
        if (burst) LoadAssembly(Path.Combine(Path.GetDirectoryName(typeof(KspHost).Assembly.Location), "BurstPQS.dll"));
        string gameData = Path.Combine(Root, "GameData");
        foreach (string dir in Directory.GetDirectories(gameData).OrderBy(d => d, StringComparer.Ordinal))
        {
            string plugins = Path.Combine(dir, "Plugins");
            if (!Directory.Exists(plugins)) continue;
            foreach (string dll in Directory.GetFiles(plugins, "*.dll").OrderBy(d => d, StringComparer.Ordinal)) LoadAssembly(dll);
        }
        KerbalKonstructs.KerbalKonstructs.Boot();
        GameHost.StartMainMenu();
        Frames(3);
        StartFlight(!fresh);
        return TakeOutput();
    }

    static string FindRoot()
    {
        foreach (string start in new[] { Path.GetDirectoryName(typeof(KspHost).Assembly.Location), Directory.GetCurrentDirectory() })
            for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "GameData"))) return d.FullName;
        throw new DirectoryNotFoundException("no GameData folder above " + typeof(KspHost).Assembly.Location);
    }

    void LoadAssembly(string path)
    {
        if (!File.Exists(path)) { Print("[WRN] no assembly " + path); return; }
        string name = AssemblyName.GetAssemblyName(path).Name;
        Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        // A copy beside the host (a test that references the mod) is the one its callers bind to: it is used first.
        if (loaded == null)
            try { loaded = Assembly.Load(new AssemblyName(name)); }
            catch (FileNotFoundException) { }
        if (loaded == null) { loaded = Assembly.LoadFrom(path); Print("loaded " + name + " from " + path); }
        else Print("using " + name + " from " + loaded.Location);
        Plugins.Add(loaded);
    }

    void StartFlight(bool loadExisting)
    {
        GameHost.StartFlight(SaveName, Mode, loadExisting);
        // Unlike the game, where the launcher makes itself ready once the scene's UI is up, the
        // host makes it ready itself after Flight has started.
        if (ApplicationLauncher.Instance != null && !ApplicationLauncher.Ready) ApplicationLauncher.Instance.MakeReady();
        // Frames until every Flight addon of the mod has run Start (its first frame), and a few more.
        var addons = GameHost.AddonTypes(KSPAddon.Startup.Flight).ToList();
        for (int i = 0; i < 50; i++)
        {
            Frames(1);
            if (i >= 4 && addons.All(t => UnityEngine.Object.FindObjectsOfType(t).Length > 0)) break;
        }
        Print("flight ready: " + (HighLogic.CurrentGame != null ? HighLogic.CurrentGame.Mode.ToString() : "no game") + ", save " + SaveName
            + ", addons " + string.Join(", ", addons.Select(t => t.Name)));
    }

    public void Frames(int n)
    {
        // Unlike the game, frames run only when the host steps them here: each Engine.Frame is one
        // game frame, and game time moves on only through these calls.
        for (int i = 0; i < n; i++) Engine.Frame();
    }

    // Pool threads already busy when the host started (a test runner's own) are not the mod's background tasks.
    static int outsideWork = -1;

    static bool PoolBusy()
    {
        int workers, ports, freeWorkers, freePorts;
        ThreadPool.GetMaxThreads(out workers, out ports);
        ThreadPool.GetAvailableThreads(out freeWorkers, out freePorts);
        if (outsideWork < 0) outsideWork = workers - freeWorkers;
        return workers - freeWorkers > outsideWork;
    }

    // Game seconds; background tasks get real time while any are running, at most as much real time as game time.
    public void Wait(double seconds)
    {
        // Seconds become whole frames of Engine.Step, never fewer than one; with a step of 0.02,
        // wait 0.05 gives ceil(2.5) = 3 frames. Before each frame the host sleeps in 5 ms slices,
        // up to 40 of them (200 ms), but only while PoolBusy sees pool threads beyond the
        // baseline. Those sleeps stop once the wall clock reaches the requested seconds, so
        // background tasks get real time that a bare frame step would not give them.
        int frames = Math.Max(1, (int)Math.Ceiling(seconds / Engine.Step));
        var real = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < frames; i++)
        {
            for (int k = 0; k < 40 && real.Elapsed.TotalSeconds < seconds && PoolBusy(); k++) Thread.Sleep(5);
            Engine.Frame();
        }
    }

    // Runs one command line; returns what it printed (Debug.Log lines included).
    public string Run(string line)
    {
        line = (line ?? "").Trim();
        if (line.Length == 0 || line.StartsWith("#")) return "";
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        try
        {
            if (Command(verb.ToLowerInvariant(), rest)) Frames(1);
        }
        catch (Exception e) { Print("[EXC] " + verb + ": " + e); }
        return TakeOutput();
    }

    static double D(string s) { return double.Parse(s, NumberStyles.Float, Inv); }
    static string F(double v, string format = "0.##") { return v.ToString(format, Inv); }

    // Returns whether one frame should run after the command.
    bool Command(string verb, string rest)
    {
        string[] a = rest.Length == 0 ? new string[0] : rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (verb)
        {
            case "frames": Frames(a.Length > 0 ? int.Parse(a[0], Inv) : 1); Print("frame " + Time.frameCount + ", time " + F(Time.time, "0.00")); return false;
            case "wait": Wait(a.Length > 0 ? D(a[0]) : 1); Print("frame " + Time.frameCount + ", time " + F(Time.time, "0.00")); return false;
            case "gui": Print(GUIHost.Windows.Count == 0 ? "no windows (the mod's windows open with `key alt+h`, `key alt+j` or `toolbar N`)" : GUIHost.Dump().TrimEnd('\n')); return false;
            case "click": Click(rest); return false;
            case "toggle": ClickToggle(rest); return false;
            case "set": SetText(rest); return false;
            case "key": Key(rest); return true;
            case "mouse": Mouse(a); return true;
            case "toolbar": Toolbar(a); return true;
            case "statics": Statics(); return false;
            case "pick": Pick(rest); return true;
            case "vessel": VesselCommand(a); return a.Length > 0;
            case "funds": Funds(a); return false;
            case "settings": Settings(); return false;
            case "setting": Setting(a); return true;
            case "save": Print("saved " + (GameHost.Save() ?? "nothing") + " in saves/" + HighLogic.SaveFolder); return true;
            case "load": StartFlight(true); return false;
            case "scene": Scene(rest); return false;
            case "tree": Tree(rest); return false;
            case "texture": Texture(a); return false;
            case "height": Height(a); return false;
            case "sun": Sun(rest); return true;
            case "quit": case "exit": Quitting = true; Print("bye"); return false;
            case "help": Print(string.Join("\n", Help)); return false;
            default: Print("unknown command '" + verb + "' (help lists them)"); return false;
        }
    }

    static readonly string[] Help =
    {
        "frames N | wait S | gui | click TEXT [n] | toggle TEXT [n] | set LABEL TEXT | key alt+h|f2|alt+j",
        "mouse down|drag|up X Y | toolbar [N] | statics | pick UUID",
        "vessel | vessel goto LAT LON | vessel move NORTH EAST | vessel speed V | funds [N] | settings | setting SECTION NAME VALUE",
        "save | load | scene mainmenu|flight | tree [NAME] | texture NAME FILE.png | height LAT LON | sun day|night | quit"
    };

    // GUI input: queued for the next frame's OnGUI pass; one frame then runs.
    void Deliver(string what)
    {
        Frames(1);
        Print((GUIHost.Delivered ? what : what + " (queued, but no control took it)"));
    }

    static bool SplitCount(string rest, out string text, out int n)
    {
        text = rest; n = 0;
        int space = rest.LastIndexOf(' ');
        return space > 0 && int.TryParse(rest.Substring(space + 1), NumberStyles.Integer, Inv, out n)
            && (text = rest.Substring(0, space)) != null;
    }

    void Click(string rest)
    {
        string text; int n;
        bool counted = SplitCount(rest, out text, out n);
        if (counted && GUIHost.Click(text, n)) { Deliver("clicked \"" + text + "\" #" + n); return; }
        if (GUIHost.Click(rest, 0)) { Deliver("clicked \"" + rest + "\""); return; }
        Print("no enabled control \"" + rest + "\"");
    }

    void ClickToggle(string rest)
    {
        string text; int n;
        bool counted = SplitCount(rest, out text, out n);
        if (counted && GUIHost.Toggle(text, n)) { Deliver("toggled \"" + text + "\" #" + n); return; }
        if (GUIHost.Toggle(rest, 0)) { Deliver("toggled \"" + rest + "\""); return; }
        Print("no enabled toggle \"" + rest + "\"");
    }

    // set LABEL TEXT: the label may be quoted; otherwise the longest leading words that name a text field.
    void SetText(string rest)
    {
        if (rest.StartsWith("\""))
        {
            int close = rest.IndexOf('"', 1);
            if (close > 0)
            {
                string label = rest.Substring(1, close - 1), value = rest.Substring(close + 1).TrimStart();
                if (GUIHost.SetText(label, value)) Deliver("set [" + label + "] = \"" + value + "\"");
                else Print("no text field after \"" + label + "\"");
                return;
            }
        }
        string[] words = rest.Split(' ');
        var names = GUIHost.Windows.SelectMany(w => w.Controls).Where(c => c.Typable && c.Enabled).Select(c => c.Name).ToList();
        for (int pass = 0; pass < 2; pass++)
            for (int k = words.Length; k >= 1; k--)
            {
                string label = string.Join(" ", words.Take(k)), value = string.Join(" ", words.Skip(k));
                bool named = pass == 0 ? names.Contains(label) : names.Any(x => (x ?? "").StartsWith(label, StringComparison.Ordinal));
                if (named && GUIHost.SetText(label, value)) { Deliver("set [" + label + "] = \"" + value + "\""); return; }
            }
        Print("no text field named by \"" + rest + "\"");
    }

    static KeyCode ParseKey(string name)
    {
        switch (name)
        {
            case "alt": return KeyCode.LeftAlt;
            case "ctrl": case "control": return KeyCode.LeftControl;
            case "shift": return KeyCode.LeftShift;
            case "esc": return KeyCode.Escape;
            case "enter": return KeyCode.Return;
        }
        if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
        return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }

    void Key(string rest)
    {
        string[] parts = rest.ToLowerInvariant().Split('+');
        KeyCode key = ParseKey(parts[parts.Length - 1]);
        KeyCode[] mods = parts.Take(parts.Length - 1).Select(ParseKey).ToArray();
        Input.Press(key, mods);
        // The key press is queued for the mod to read, but unlike the game, which hides its UI on
        // F2 by itself, the host toggles the UI here for a bare F2 with no modifiers.
        if (key == KeyCode.F2 && mods.Length == 0)
        {
            GameHost.ToggleUI();
            Print("F2: UI " + (KSP.UI.UIMasterController.Instance == null || KSP.UI.UIMasterController.Instance.IsUIShowing ? "shown" : "hidden"));
        }
        else Print("key " + rest);
    }

    void Mouse(string[] a)
    {
        EventType type = a[0] == "down" ? EventType.MouseDown : a[0] == "up" ? EventType.MouseUp : a[0] == "drag" ? EventType.MouseDrag
            : throw new ArgumentException("mouse down|drag|up X Y");
        GUIHost.Mouse(type, new Vector2((float)D(a[1]), (float)D(a[2])));
        Print("mouse " + a[0] + " at " + a[1] + "," + a[2]);
    }

    void Toolbar(string[] a)
    {
        ApplicationLauncher launcher = ApplicationLauncher.Instance;
        if (launcher == null) { Print("no toolbar in this scene"); return; }
        var buttons = launcher.Buttons.Where(b => b != null).ToList();
        if (a.Length == 0)
        {
            if (buttons.Count == 0) Print("no toolbar buttons");
            for (int i = 0; i < buttons.Count; i++)
            {
                ApplicationLauncherButton b = buttons[i];
                string owner = b.onTrue != null && b.onTrue.Target != null ? b.onTrue.Target.GetType().Name : "?";
                Print(i + ": " + owner + " icon " + (b.texture != null ? b.texture.name : "(none)") + (b.IsOn ? " on" : " off"));
            }
            return;
        }
        int n = int.Parse(a[0], Inv);
        if (n < 0 || n >= buttons.Count) { Print("no toolbar button " + n); return; }
        buttons[n].Toggle();
        Print("toolbar " + n + " " + (buttons[n].IsOn ? "on" : "off"));
    }

    static string Where(CelestialBody body, Vector3d world)
    {
        if (body == null) return "?";
        return "lat " + F(body.GetLatitude(world), "0.000000") + " lon " + F(body.GetLongitude(world), "0.000000") + " alt " + F(body.GetAltitude(world), "0.00");
    }

    void Statics()
    {
        var all = StaticDatabase.allStaticInstances.Where(s => s != null).ToList();
        Print(all.Count + " statics");
        foreach (StaticInstance s in all)
        {
            string where = s.gameObject != null ? Where(s.CelestialBody ?? FlightGlobals.currentMainBody, s.gameObject.transform.position) : "not spawned";
            Print(s.UUID + " model " + (s.model != null ? s.model.name : "?") + " variant " + (string.IsNullOrEmpty(s.VariantName) ? "-" : s.VariantName)
                + " group " + s.Group + " " + where + " " + (s.gameObject != null && s.gameObject.activeInHierarchy ? "active" : "inactive"));
        }
    }

    // A mouse click on the static: the pointer is put outside every window, then OnMouseDown goes to the
    // MonoBehaviours on the GameObject of the collider under it.
    void Pick(string uuid)
    {
        StaticInstance s = StaticDatabase.allStaticInstances.FirstOrDefault(x => x != null && x.UUID == uuid)
            ?? StaticDatabase.allStaticInstances.FirstOrDefault(x => x != null && x.UUID != null && x.UUID.StartsWith(uuid, StringComparison.Ordinal));
        if (s == null || s.gameObject == null) { Print("no spawned static " + uuid); return; }
        // Unity would send OnMouseDown to the object whose collider a ray from the pointer hits.
        // No ray is cast here. The host takes the first enabled collider whose GameObject has a
        // MonoBehaviour declaring OnMouseDown, or else the first enabled collider. It moves the
        // pointer off every window and sends the message only to that GameObject's active, enabled
        // behaviours.
        var colliders = s.gameObject.GetComponentsInChildren<Collider>(false).Where(c => c.enabled).ToList();
        Collider hit = colliders.FirstOrDefault(c => c.gameObject.GetComponents<MonoBehaviour>().Any(HasMouseDown)) ?? colliders.FirstOrDefault();
        if (hit == null) { Print("static " + s.UUID + " has no active collider"); return; }
        Input.SetMouse(FreePoint());
        int sent = 0;
        foreach (MonoBehaviour b in hit.gameObject.GetComponents<MonoBehaviour>())
            if (b.isActiveAndEnabled && Engine.Send(b, "OnMouseDown")) sent++;
        Print("picked " + s.UUID + " on " + hit.gameObject.name + " (" + sent + " receivers)");
    }

    static bool HasMouseDown(MonoBehaviour b)
    {
        for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            if (t.GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null) return true;
        return false;
    }

    // A screen point (Input coordinates, y up) outside every window of the last GUI pass.
    static Vector3 FreePoint()
    {
        for (float y = 5; y < Screen.height; y += 40)
            for (float x = Screen.width - 5; x > 0; x -= 40)
                if (!GUIHost.Windows.Any(w => w.Id != -1 && w.Rect.Contains(new Vector2(x, y)))
                    && !GUIHost.Windows.SelectMany(w => w.Controls).Any(c => c.Rect.Contains(new Vector2(x, y))))
                    return new Vector3(x, Screen.height - y, 0f);
        return new Vector3(Screen.width - 1, 1, 0f);
    }

    void VesselCommand(string[] a)
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null) { Print("no active vessel"); return; }
        if (a.Length >= 3 && a[0] == "goto") v.SetPosition(D(a[1]), D(a[2]));
        else if (a.Length >= 3 && a[0] == "move") v.Move(D(a[1]), D(a[2]));
        else if (a.Length >= 2 && a[0] == "speed") v.SetSpeed(D(a[1]));
        else if (a.Length > 0) { Print("vessel | vessel goto LAT LON | vessel move NORTH EAST | vessel speed V"); return; }
        Print(v.vesselName + " on " + (v.mainBody != null ? v.mainBody.bodyName : "?") + " lat " + F(v.latitude, "0.000000") + " lon " + F(v.longitude, "0.000000")
            + " alt " + F(v.altitude, "0.00") + " speed " + F(v.srfSpeed) + (v.Landed ? " landed" : " not landed") + " mass " + F(v.GetTotalMass(), "0.000") + " t");
        foreach (PartResource r in v.parts.SelectMany(p => p.Resources))
            Print("  " + r.resourceName + " " + F(r.amount) + " / " + F(r.maxAmount));
    }

    void Funds(string[] a)
    {
        if (Funding.Instance == null) { Print("no Funds (" + (HighLogic.CurrentGame != null ? HighLogic.CurrentGame.Mode.ToString() : "no game") + ")"); return; }
        if (a.Length > 0) Funding.Instance.SetFunds(D(a[0]), TransactionReasons.Cheating);
        Print("funds " + F(Funding.Instance.Funds));
    }

    void Settings()
    {
        if (HighLogic.CurrentGame == null) { Print("no game"); return; }
        foreach (GameParameters.CustomParameterNode node in HighLogic.CurrentGame.Parameters.CustomNodes)
        {
            Print("[" + node.Section + "] " + node.GetType().Name + " \"" + node.Title + "\"");
            foreach (FieldInfo f in node.Fields()) Print("  " + f.Name + " = " + Convert.ToString(f.GetValue(node), Inv));
        }
    }

    // setting SECTION NAME VALUE: SECTION is the section shown by `settings` (it may hold spaces) or the class name.
    void Setting(string[] a)
    {
        if (a.Length < 3 || HighLogic.CurrentGame == null) { Print("setting SECTION NAME VALUE"); return; }
        var nodes = HighLogic.CurrentGame.Parameters.CustomNodes.ToList();
        for (int k = 1; k <= a.Length - 2; k++)
        {
            string section = string.Join(" ", a.Take(k)), name = a[k], value = string.Join(" ", a.Skip(k + 1));
            foreach (GameParameters.CustomParameterNode node in nodes)
                if ((node.Section == section || node.GetType().Name == section || node.Title == section) && node.Set(name, value))
                { Print(node.GetType().Name + "." + name + " = " + value); return; }
        }
        Print("no setting \"" + string.Join(" ", a) + "\" (settings lists them)");
    }

    void Scene(string rest)
    {
        if (rest == "mainmenu") { GameHost.StartMainMenu(); Frames(3); Print("scene " + HighLogic.LoadedScene); }
        else if (rest == "flight") StartFlight(true);
        else Print("scene mainmenu|flight");
    }

    void Tree(string filter)
    {
        var roots = Engine.Roots().ToList();
        int shown = 0;
        foreach (GameObject root in roots) shown += TreeOf(root, filter, 0);
        if (shown == 0) Print(filter.Length > 0 ? "no GameObject named like \"" + filter + "\"" : "no GameObjects");
    }

    int TreeOf(GameObject go, string filter, int depth)
    {
        if (filter.Length > 0 && (go.name ?? "").IndexOf(filter, StringComparison.Ordinal) < 0)
        {
            int n = 0;
            for (int i = 0; i < go.transform.childCount; i++) n += TreeOf(go.transform.GetChild(i).gameObject, filter, depth);
            return n;
        }
        Print(new string(' ', depth * 2) + Describe(go));
        for (int i = 0; i < go.transform.childCount; i++) TreeOf(go.transform.GetChild(i).gameObject, "", depth + 1);
        return 1;
    }

    static string Describe(GameObject go)
    {
        var s = new StringBuilder(go.name);
        if (!go.activeSelf) s.Append(" [inactive]");
        else if (!go.activeInHierarchy) s.Append(" [parent inactive]");
        Vector3 p = go.transform.position;
        s.Append(" @(").Append(F(p.x)).Append(", ").Append(F(p.y)).Append(", ").Append(F(p.z)).Append(')');
        foreach (Component c in go.GetComponents<Component>())
        {
            if (c == null || c is Transform) continue;
            s.Append(' ').Append(c.GetType().Name);
            var f = c as MeshFilter;
            if (f != null) s.Append('(').Append(f.sharedMesh != null ? f.sharedMesh.vertexCount + " verts" : "no mesh").Append(')');
            var mc = c as MeshCollider;
            if (mc != null) s.Append('(').Append(mc.sharedMesh != null ? mc.sharedMesh.vertexCount + " verts" : "no mesh").Append(mc.enabled ? "" : ", off").Append(')');
            var bc = c as BoxCollider;
            if (bc != null) s.Append("(size ").Append(F(bc.size.x)).Append('x').Append(F(bc.size.y)).Append('x').Append(F(bc.size.z)).Append(bc.enabled ? "" : ", off").Append(')');
            var r = c as Renderer;
            if (r != null) s.Append('[').Append(string.Join(", ", r.sharedMaterials.Select(m => m == null ? "null" : m.name))).Append(r.enabled ? "" : "; off").Append(']');
            var b = c as Behaviour;
            if (b != null && !b.enabled) s.Append("(disabled)");
        }
        return s.ToString();
    }

    static IEnumerable<Texture> Textures()
    {
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null) continue;
                foreach (string p in m.GetTexturePropertyNames())
                {
                    Texture t = m.GetTexture(p);
                    if (t != null) yield return t;
                }
            }
        foreach (GUIControl c in GUIHost.Windows.SelectMany(w => w.Controls))
            if (c.Image != null) yield return c.Image;
        if (GameDatabase.Instance != null)
            foreach (GameDatabase.TextureInfo info in GameDatabase.Instance.databaseTexture)
                if (info.texture != null) yield return info.texture;
    }

    void Texture(string[] a)
    {
        if (a.Length < 2) { Print("texture NAME FILE.png"); return; }
        var all = Textures().OfType<Texture2D>().ToList();
        Texture2D texture = all.FirstOrDefault(t => t.name == a[0]) ?? all.FirstOrDefault(t => (t.name ?? "").EndsWith("/" + a[0], StringComparison.Ordinal))
            ?? all.FirstOrDefault(t => (t.name ?? "").StartsWith(a[0], StringComparison.Ordinal));
        if (texture == null) { Print("no Texture2D named " + a[0]); return; }
        string path = Path.GetFullPath(string.Join(" ", a.Skip(1)));
        File.WriteAllBytes(path, texture.EncodeToPNG());
        Print("wrote " + texture.name + " " + texture.width + "x" + texture.height + " to " + path);
    }

    void Height(string[] a)
    {
        CelestialBody body = FlightGlobals.currentMainBody ?? GameHost.Kerbin;
        double lat = D(a[0]), lon = D(a[1]);
        PQS pqs = body.pqsController;
        double height = pqs.GetSurfaceHeight(body.GetRelSurfaceNVector(lat, lon)) - body.Radius;
        Print("height " + F(height, "0.000") + " m (natural " + F(pqs.NaturalHeight(lat, lon), "0.000") + " m) at lat " + a[0] + " lon " + a[1]);
    }

    void Sun(string rest)
    {
        Vessel v = FlightGlobals.ActiveVessel;
        double lat = v != null ? v.latitude : GameHost.KscLatitude, lon = v != null ? v.longitude : GameHost.KscLongitude;
        if (rest == "day") GameHost.SetSun(lat, lon);
        else if (rest == "night") GameHost.SetSun(-lat, lon + 180);
        else { Print("sun day|night"); return; }
        Print("sun: " + rest + " over the vessel");
    }
}
