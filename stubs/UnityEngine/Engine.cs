// Stand-in for the Unity engine: written from KerbinHighways' calls; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Time
    {
        internal static float s_Time, s_Real, s_Delta = 0.02f;
        internal static int s_Frame;
        public static float time { get { return s_Time; } }
        public static float unscaledTime { get { return s_Time; } }
        public static float unscaledDeltaTime { get { return s_Delta; } }
        /// <summary>
        /// Changes only when Engine.Frame runs, by at least Step each frame, unlike Unity, where it
        /// reads the wall clock and keeps advancing between frames.
        /// </summary>
        public static float realtimeSinceStartup { get { return s_Real; } }
        public static int frameCount { get { return s_Frame; } }
        public static bool inFixedTimeStep { get; internal set; }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string message, string trace, LogType type) { logMessageReceived?.Invoke(message, trace, type); }
    }

    public static class Debug
    {
        /// <summary>
        /// Every message reaches logMessageReceived with an empty stack trace, unlike Unity, which
        /// passes the call stack as the second argument.
        /// </summary>
        static void Write(string text, LogType type) { Engine.Log?.Invoke(text); Application.Raise(text, "", type); }
        public static void Log(object message) { Write(message == null ? "Null" : message.ToString(), LogType.Log); }
        /// <summary>
        /// The context argument is dropped in every overload here; in Unity it links the console
        /// message to that object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) { Log(message); }
        /// <summary>
        /// The [WRN] prefix, like [ERR] and [EXC] below, becomes part of the condition string
        /// handed to logMessageReceived, unlike Unity, which adds no such prefix.
        /// </summary>
        public static void LogWarning(object message) { Write("[WRN] " + message, LogType.Warning); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogError(object message) { Write("[ERR] " + message, LogType.Error); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogException(Exception exception) { Write("[EXC] " + exception, LogType.Exception); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
    }

    // Host-facing runtime: object registry, Unity's frame order, messages, coroutines, deferred destruction.
    public static class Engine
    {
        public static Action<string> Log = Console.WriteLine;
        public static float Step { get; set; } = 0.02f;
        internal static float s_LevelLoaded;
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Camera> s_Cameras = new List<Camera>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> s_Doomed = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo[]>> s_Methods = new Dictionary<Type, Dictionary<string, MethodInfo[]>>();
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_LastWall;

        internal static void Register(GameObject go) { s_Objects.Add(go); }

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            else if (c is Collider col) s_Colliders.Add(col);
            else if (c is Camera cam) s_Cameras.Add(cam);
        }

        static IEnumerable<T> Live<T>(List<T> list) where T : Object
        {
            var snapshot = list.ToArray();
            foreach (var o in snapshot) if (!o.m_Destroyed) yield return o;
        }

        internal static IEnumerable<GameObject> LiveObjects() { return Live(s_Objects); }
        internal static IEnumerable<Collider> Colliders() { for (int i = 0; i < s_Colliders.Count; i++) if (!s_Colliders[i].m_Destroyed) yield return s_Colliders[i]; }
        internal static IEnumerable<Camera> Cameras() { foreach (var c in Live(s_Cameras)) if (c.isActiveAndEnabled) yield return c; }

        public static IEnumerable<MonoBehaviour> Behaviours() { foreach (var b in Live(s_Behaviours)) if (b.isActiveAndEnabled) yield return b; }
        public static IEnumerable<GameObject> Roots() { foreach (var go in Live(s_Objects)) if (go.transform.m_Parent == null) yield return go; }

        // One frame in Unity's order. Awake/OnEnable already ran in AddComponent/SetActive.
        public static void Frame()
        {
            Time.s_Delta = Step;
            for (int guard = 0; guard < 16; guard++)
            {
                bool any = false;
                foreach (var b in Behaviours()) if (!b.m_Started) { b.m_Started = true; any = true; RunMessage(b, "Start"); }
                if (!any) break;
            }
            Time.inFixedTimeStep = true;
            // FixedUpdate runs exactly once per frame here, whatever Step is, unlike Unity, which
            // runs it zero or more times per frame to keep pace with the fixed timestep.
            Pass("FixedUpdate");
            Time.inFixedTimeStep = false;
            Pass("Update");
            RunCoroutines(false);
            Pass("LateUpdate");
            foreach (var cam in Cameras())
            {
                Camera.current = cam;
                try { Camera.onPreCull?.Invoke(cam); }
                catch (Exception e) { Debug.LogException(e); }
            }
            Camera.current = null;
            try { GUIHost.Pass(); }
            catch (Exception e) { Debug.LogException(e); }
            RunCoroutines(true);
            Sweep(false);
            Time.s_Time += Step;
            double wall = s_Clock.Elapsed.TotalSeconds;
            Time.s_Real += (float)Math.Max(Step, wall - s_LastWall);
            s_LastWall = s_Clock.Elapsed.TotalSeconds;
            Time.s_Frame++;
            Compact();
        }

        static void Pass(string message)
        {
            foreach (var b in Behaviours()) if (b.m_Started && b.isActiveAndEnabled) Call(b, message);
        }

        static void RunMessage(MonoBehaviour b, string message)
        {
            var m = Parameterless(b.GetType(), message);
            if (m == null) return;
            object result = Invoke(b, m, null);
            if (result is IEnumerator routine && b.isActiveAndEnabled) b.StartCoroutine(routine);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in Coroutines.ToArray())
            {
                if (c.m_Done || c.m_Owner.m_Destroyed) { c.m_Done = true; continue; }
                if (c.Ready(endOfFrame)) c.Step();
            }
            Coroutines.RemoveAll(c => c.m_Done);
        }

        static void Compact()
        {
            if (Time.s_Frame % 50 != 0) return;
            s_Objects.RemoveAll(o => o.m_Destroyed); s_Behaviours.RemoveAll(o => o.m_Destroyed);
            s_Colliders.RemoveAll(o => o.m_Destroyed); s_Cameras.RemoveAll(o => o.m_Destroyed);
        }

        // Parameterless message of that name (any visibility, inherited included); exceptions are logged.
        public static bool Send(MonoBehaviour b, string message)
        {
            if (!Object.Alive(b)) return false;
            var m = Parameterless(b.GetType(), message);
            if (m == null) return false;
            Invoke(b, m, null);
            return true;
        }

        internal static void Call(object target, string message)
        {
            var m = Parameterless(target.GetType(), message);
            if (m != null) Invoke(target, m, null);
        }

        static object Invoke(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        static MethodInfo Parameterless(Type type, string name)
        {
            foreach (var m in Methods(type, name)) if (m.GetParameters().Length == 0) return m;
            return null;
        }

        internal static MethodInfo FindMethod(Type type, string name, bool withArgument)
        {
            var all = Methods(type, name);
            int preferred = withArgument ? 1 : 0;
            foreach (var m in all) if (m.GetParameters().Length == preferred) return m;
            foreach (var m in all) if (m.GetParameters().Length == 1 - preferred) return m;
            return null;
        }

        static MethodInfo[] Methods(Type type, string name)
        {
            if (!s_Methods.TryGetValue(type, out var byName)) s_Methods[type] = byName = new Dictionary<string, MethodInfo[]>();
            if (byName.TryGetValue(name, out var found)) return found;
            var list = new List<MethodInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(flags))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition && !list.Exists(x => x.GetBaseDefinition() == m.GetBaseDefinition()))
                        list.Add(m);
            return byName[name] = list.ToArray();
        }

        // SendMessage: every MonoBehaviour of the object with a method of that name (0 or 1 parameter).
        internal static bool SendTo(GameObject go, string message, object value)
        {
            bool any = false;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.m_Destroyed) continue;
                var m = FindMethod(b.GetType(), message, value != null);
                if (m == null) continue;
                any = true;
                var ps = m.GetParameters();
                object[] args = null;
                if (ps.Length == 1) args = new[] { value ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
                Invoke(b, m, args);
            }
            return any;
        }

        // Destroys every root GameObject not marked DontDestroyOnLoad, as a scene change does.
        public static void LoadScene()
        {
            // Roots are destroyed at once, and sceneLoaded fires before this returns, unlike
            // Unity's SceneManager.LoadScene, which completes the load in the next frame.
            foreach (var go in Roots()) if (!go.m_DontDestroy) DestroyNow(go);
            s_LevelLoaded = Time.s_Time;
            Compact();
            SceneManagement.SceneManager.RaiseLoaded();
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            if (!Object.Alive(obj)) return;
            s_Doomed.Add(new KeyValuePair<Object, float>(obj, Time.s_Time + delay));
        }

        // Deferred destruction at the end of the frame (all pending if force).
        static void Sweep(bool force)
        {
            for (int round = 0; round < 8 && s_Doomed.Count > 0; round++)
            {
                var due = s_Doomed.FindAll(p => force || p.Value <= Time.s_Time);
                if (due.Count == 0) break;
                s_Doomed.RemoveAll(p => force || p.Value <= Time.s_Time);
                foreach (var p in due) DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            if (obj is GameObject go)
            {
                var parent = go.transform.m_Parent;
                DestroyTree(go, go.activeInHierarchy);
                if (parent != null) parent.m_Children.Remove(go.transform);
                go.transform.m_Parent = null;
            }
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (obj is Component c) DestroyComponent(c, c.m_GameObject != null && c.m_GameObject.activeInHierarchy, true);
            else obj.m_Destroyed = true;
        }

        static void DestroyTree(GameObject go, bool active)
        {
            foreach (var c in go.m_Components.ToArray()) if (!(c is Transform)) DestroyComponent(c, active, false);
            foreach (var child in go.transform.m_Children.ToArray()) DestroyTree(child.gameObject, active && child.gameObject.m_Active);
            go.transform.m_Destroyed = true;
            go.m_Destroyed = true;
        }

        static void DestroyComponent(Component c, bool active, bool detach)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (active && b.m_Enabled && b.m_Awoken) Call(b, "OnDisable");
                b.StopAllCoroutines();
                if (b.m_Awoken) Call(b, "OnDestroy");
            }
            c.m_Destroyed = true;
            if (detach && c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
        }

        // Object.Instantiate: assets are copied; a GameObject (or a component's object) is cloned with its hierarchy.
        internal static Object Clone(Object original, Transform parent, bool worldStays, Tuple<Vector3, Quaternion> placement)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var copy = original.Duplicate();
                copy.m_Destroyed = false;
                if (!(copy is Shader)) copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>();
            var clone = CloneTree(sourceGo, map);
            Func<object, object> remap = o => o != null && map.TryGetValue(o, out var r) ? r : o;
            foreach (var pair in map)
                if (pair.Key is Component sc && pair.Value is Component dc) { dc.CopyFrom(sc, remap); CopyFields(sc, dc, remap); }
            clone.name = sourceGo.name + "(Clone)";
            var t = clone.transform; var st = sourceGo.transform;
            if (parent != null)
            {
                t.m_Parent = parent; parent.m_Children.Add(t);
                if (placement != null) t.SetPositionAndRotation(placement.Item1, placement.Item2);
                else if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
            }
            else if (placement != null) t.SetPositionAndRotation(placement.Item1, placement.Item2);
            else { t.localPosition = st.position; t.localRotation = st.rotation; }
            if (clone.activeInHierarchy) clone.Propagate(true);
            return original is GameObject ? clone : (Object)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, isStatic = source.isStatic };
            go.m_Active = false;
            map[source] = go; map[source.transform] = go.transform;
            foreach (var c in source.m_Components)
                if (!(c is Transform) && !c.m_Destroyed) map[c] = go.Attach(c.GetType());
            foreach (var child in source.transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                var cc = CloneTree(child.gameObject, map);
                cc.transform.m_Parent = go.transform; go.transform.m_Children.Add(cc.transform);
            }
            go.m_Active = source.m_Active;
            return go;
        }

        // Serialized fields of user components (public or [SerializeField], not static/readonly/[NonSerialized]); Object references into the clone remapped.
        static void CopyFields(Component source, Component target, Func<object, object> remap)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = source.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(flags))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (!Serializable(f.FieldType)) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), remap));
                }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericType) return false;
            return t.IsValueType && t.Namespace == "UnityEngine" || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object value, Func<object, object> remap)
        {
            if (value == null) return null;
            if (value is Object) return remap(value);
            if (value is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), remap), i);
                return copy;
            }
            if (value is IList l && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in l) copy.Add(CopyValue(item, remap));
                return copy;
            }
            return value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        /// <summary>
        /// Every Scene reports one fixed name, unlike Unity, where name gives the name of the scene
        /// it refers to.
        /// </summary>
        public string name { get { return "KSP"; } }
    }

    public static class SceneManager
    {
        public static event System.Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// The event always passes a default Scene and LoadSceneMode.Single, whatever was loaded.
        /// </summary>
        internal static void RaiseLoaded() { sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single); }
    }
}
