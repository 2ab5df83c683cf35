/*
 * Keeps IMGUI tool windows from passing pointer input through to the game world. Each blocker has
 * a window id and a lock name, and joins a shared static set while its window is shown. Every
 * frame, Update decides whether to hold a KSP control lock. Window wraps the drawing with an
 * Update before and after it, then calls Consume to swallow mouse events. The first Update also
 * runs EnsureSupport once, which uses reflection to bind the optional ClickThruBlocker window call
 * and to install a Harmony prefix that consults PointerBlocked. Hiding a window goes through
 * Release, which drops its lock and its set entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using KerbalKonstructs.Core;

namespace KerbinHighways
{
    // A tool window blocks pointer input to the world while it is hovered or
    // holds a drag that started on it. Click Through Blocker windows are used
    // when that mod is loaded; when Harmony is loaded, a prefix guards the KK
    // camera and world clicks.
    internal sealed class GuiInputBlocker
    {
        /// <summary>
        /// The mask is passed unchanged to InputLockManager.SetControlLock under this blocker's
        /// lockName.
        /// </summary>
        internal const ControlTypes Controls = (ControlTypes)884957326778185407UL;
        /// <summary>
        /// Every blocker whose window is currently shown. PointerBlocked scans all of them, so an
        /// entry left here keeps blocking over its last rect.
        /// </summary>
        readonly static HashSet<GuiInputBlocker> active = new HashSet<GuiInputBlocker>();
        static readonly GUILayoutOption[] noOptions = new GUILayoutOption[0];
        /// <summary>
        /// Matches the ClickThruBlocker GUILayoutWindow overload, so each frame's draw is a plain
        /// delegate call rather than a reflective invoke.
        /// </summary>
        delegate Rect BlockedWindow(int id, Rect rect, GUI.WindowFunction draw, string title, GUILayoutOption[] options);
        static BlockedWindow ctbWindow;
        /// <summary>
        /// Static winList field and nested CTBWin.OnDestroy, read by Release to tear down the
        /// ClickThruBlocker entry kept for this window id.
        /// </summary>
        static FieldInfo ctbWindows;
        static MethodInfo ctbDestroy;
        /// <summary>
        /// Set before any lookup is tried, so a failed or missing optional dependency is probed
        /// only once per session.
        /// </summary>
        static bool supportReady;
        readonly int id;
        readonly string lockName;
        Rect rect;
        /// <summary>
        /// True after a button went down inside the window, until no button is held or released.
        /// This keeps a drag that leaves the window blocked.
        /// </summary>
        bool captured;

        internal GuiInputBlocker(int id, string lockName)
        { this.id = id; this.lockName = lockName; }

        internal static bool Contains(Rect rect, Vector2 mouse) { return rect.Contains(mouse); }
        /// <summary>
        /// IMGUI measures y down from the top, Input.mousePosition up from the bottom. With a
        /// screen height of 1080, a mouse y of 1000 becomes 80.
        /// </summary>
        static Vector2 Mouse { get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); } }
        static bool Held { get { return Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2); } }
        static bool Released { get { return Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1) || Input.GetMouseButtonUp(2); } }
        /// <summary>
        /// Hover blocks on its own. A captured press blocks only while a button is held or on the
        /// frame it is released, so the release itself also stays out of the world.
        /// </summary>
        internal static bool Blocks(bool shown, bool hover, bool captured, bool held, bool released)
        { return shown && (hover || (captured && (held || released))); }
        /// <summary>
        /// True when any shown window is hovered or holds a capture; the Harmony prefix reads this.
        /// </summary>
        internal static bool PointerBlocked
        { get { return active.Any(g => Blocks(true, Contains(g.rect, Mouse), g.captured, Held, Released)); } }

        internal void Update(Rect area, bool shown)
        {
            if (!shown) { Release(); return; }
            EnsureSupport();
            // The rect is refreshed every frame so that PointerBlocked and Consume test the
            // window's current area.
            rect = area; active.Add(this);
            bool hover = Contains(rect, Mouse);
            // Capture starts only from a press inside the window, never from a drag that enters
            // it.
            if (hover && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)))
                captured = true;
            // A press frame also counts as Held, so a capture set just above is not cleared in the
            // same frame.
            if (!Held && !Released) captured = false;
            // The lock is set or removed every frame, so it follows hover and capture without
            // extra bookkeeping.
            if (Blocks(true, hover, captured, Held, Released))
                InputLockManager.SetControlLock(Controls, lockName);
            else
                InputLockManager.RemoveControlLock(lockName);
        }

        /// <summary>
        /// Update runs with the requested area before drawing and with the returned rect
        /// afterwards, because the draw may move or resize the window.
        /// </summary>
        internal Rect Window(Rect area, GUI.WindowFunction draw, string title)
        {
            Update(area, true);
            Rect value = ctbWindow != null
                ? ctbWindow(id, area, draw, title, noOptions)
                : GUILayout.Window(id, area, draw, title);
            // If the blocker is no longer active after drawing, Release runs again, so any
            // ClickThruBlocker entry for this id is dropped.
            if (active.Contains(this)) { Update(value, true); Consume(); } else Release();
            return value;
        }

        internal void Consume()
        {
            // Events are only eaten while this window is actually blocking; otherwise IMGUI
            // elsewhere keeps them.
            if (!active.Contains(this) || !Blocks(true, Contains(rect, Mouse), captured, Held, Released)) return;
            Event current = Event.current;
            if (current != null && (current.type == EventType.ScrollWheel ||
                current.type == EventType.MouseDown || current.type == EventType.MouseUp ||
                current.type == EventType.MouseDrag)) current.Use();
        }

        internal void Release()
        {
            active.Remove(this); captured = false;
            InputLockManager.RemoveControlLock(lockName);
            // winList is read as a dictionary keyed by window id. OnDestroy is invoked only on an
            // entry present for this id.
            if (ctbWindows?.GetValue(null) is IDictionary windows && windows.Contains(id))
                ctbDestroy?.Invoke(windows[id], null);
        }

        /// <summary>
        /// Finds a type by full name in any loaded assembly and returns null when none has it.
        /// Optional mods are detected this way without a hard reference.
        /// </summary>
        static Type LoadedType(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false))
                .FirstOrDefault(t => t != null);
        }

        /// <summary>
        /// A null type yields null, so a missing ClickThruBlocker simply leaves ctbWindow unset.
        /// </summary>
        internal static MethodInfo WindowMethod(Type type)
        {
            return type?.GetMethod("GUILayoutWindow", new[] { typeof(int), typeof(Rect),
                typeof(GUI.WindowFunction), typeof(string), typeof(GUILayoutOption[]) });
        }

        internal static MethodInfo CameraMethod
        {
            get
            {
                // Looked up on each access; public or non-public instance methods both match.
                return typeof(CameraController).GetMethod("updateCamera",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
        }

        internal static MethodInfo ClickMethod
        {
            get
            {
                // Looks for KKMouseUtility in the same assembly as CameraController; the ?. yields
                // null when that type is absent.
                return typeof(CameraController).Assembly.GetType("KerbalKonstructs.Core.KKMouseUtility")
                    ?.GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
            }
        }

        /// <summary>
        /// Used as the Harmony prefix. Returning false makes Harmony skip the patched method, so
        /// camera movement and world clicks are ignored while a window blocks.
        /// </summary>
        static bool AllowWorldPointer() { return !PointerBlocked; }

        static void EnsureSupport()
        {
            if (supportReady) return; supportReady = true;
            try
            {
                Type ctb = LoadedType("ClickThroughFix.ClickThruBlocker");
                MethodInfo method = WindowMethod(ctb);
                if (method != null)
                {
                    // Binds the static GUILayoutWindow directly; a mismatch throws and is logged
                    // by the catch below.
                    ctbWindow = (BlockedWindow)Delegate.CreateDelegate(typeof(BlockedWindow), method);
                    ctbWindows = ctb.GetField("winList", BindingFlags.Static | BindingFlags.NonPublic);
                    ctbDestroy = ctb.GetNestedType("CTBWin")?.GetMethod("OnDestroy",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    Debug.Log("[KerbinHighways] Click Through Blocker window support enabled.");
                }
            }
            catch (Exception exception) { Debug.LogWarning("[KerbinHighways] Optional CTB support: " + exception.GetBaseException().Message); }

            try
            {
                Type harmonyType = LoadedType("HarmonyLib.Harmony");
                Type methodType = LoadedType("HarmonyLib.HarmonyMethod");
                // Without Harmony or the camera method, no patch is made. Because supportReady is
                // already true, this is not retried.
                if (harmonyType == null || methodType == null || CameraMethod == null) return;
                MethodInfo filter = typeof(GuiInputBlocker).GetMethod("AllowWorldPointer",
                    BindingFlags.Static | BindingFlags.NonPublic);
                object prefix = Activator.CreateInstance(methodType, filter);
                object harmony = Activator.CreateInstance(harmonyType, "KerbinHighways.GUIInput");
                // Harmony's Patch takes the original method followed by prefix, postfix,
                // transpiler and finalizer slots; only the prefix is filled.
                MethodInfo patch = harmonyType.GetMethod("Patch", new[] { typeof(MethodBase),
                    methodType, methodType, methodType, methodType });
                patch.Invoke(harmony, new object[] { CameraMethod, prefix, null, null, null });
                // The click guard is optional; the camera patch above is applied either way.
                if (ClickMethod != null) patch.Invoke(harmony, new object[] { ClickMethod, prefix, null, null, null });
                Debug.Log("[KerbinHighways] KK camera scroll/drag and world-click guards enabled.");
            }
            catch (Exception exception) { Debug.LogWarning("[KerbinHighways] Optional KK camera guard: " + exception.GetBaseException().Message); }
        }
    }
}
