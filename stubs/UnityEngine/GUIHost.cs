// Stand-in for the Unity engine: written from KerbinHighways' calls; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class GUIControl
    {
        public string Kind, Text, Value, Name, ControlName;
        public bool Enabled;
        public Rect Rect;
        public Texture Image;
        public bool Clickable { get { return Kind == "Button" || Kind == "Toggle" || Kind == "Toolbar" || Kind == "SelectionGrid"; } }
        public bool Typable { get { return Kind == "TextField" || Kind == "TextArea"; } }
    }

    public sealed class GUIWindow
    {
        public int Id;
        public string Title;
        public Rect Rect;
        public readonly List<GUIControl> Controls = new List<GUIControl>();
    }

    // Records each OnGUI pass (windows, controls, a simple column layout) and feeds the host's input into it.
    public static class GUIHost
    {
        public const float RowHeight = 22f;
        const float Gap = 4f;

        sealed class Group
        {
            public bool Horizontal;
            public float X, Y, Width, Used, Extent;
            public float? FixedWidth, FixedHeight;
        }

        sealed class Target
        {
            public string Window, Kind, Text, Value;
            public int Occurrence;
            public Event Event;
        }

        sealed class Frame
        {
            public GUIWindow Window;
            public readonly Stack<Group> Groups = new Stack<Group>();
            public string LastLabel = "";
        }

        static readonly Queue<Target> queue = new Queue<Target>();
        static List<GUIWindow> recording = new List<GUIWindow>();
        static Frame frame;
        static Target pending;
        static Vector2 lastMouse;

        public static List<GUIWindow> Windows { get; private set; } = new List<GUIWindow>();
        public static bool Delivered { get; private set; }
        public static Rect LastRect { get; private set; }

        public static void Pass()
        {
            if (queue.Count > 0)
            {
                pending = queue.Dequeue(); Delivered = false;
                Run(pending.Event);
                pending = null;
            }
            // Unity sends each OnGUI a Layout event ahead of every other event, and GUILayout
            // sizes its controls during that Layout pass. This host runs only the queued input
            // event and then a Repaint event, with no Layout event. Placement here is worked out
            // on the spot while the controls are recorded.
            Windows = Run(new Event { type = EventType.Repaint, mousePosition = Pointer });
            Input.EndFrame();
        }

        static Vector2 Pointer { get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); } }

        static List<GUIWindow> Run(Event evt)
        {
            recording = new List<GUIWindow>();
            frame = null;
            foreach (MonoBehaviour b in Engine.Behaviours().ToList())
            {
                GUI.skin = null; GUI.enabled = true; GUI.color = new Color(1f, 1f, 1f, 1f);
                Event.current = evt; frame = null;
                Engine.Send(b, "OnGUI");
            }
            Event.current = null; frame = null;
            return recording;
        }

        // Host-facing input: each queues one event pass, delivered in the next frame.
        public static bool Click(string text, int n = 0) { return Queue(c => c.Clickable, c => c.Text, text, n, null); }
        public static bool Toggle(string text, int n = 0) { return Queue(c => c.Kind == "Toggle", c => c.Text, text, n, null); }
        public static bool SetText(string label, string text, int n = 0) { return Queue(c => c.Typable, c => c.Name, label, n, text ?? ""); }

        public static void Mouse(EventType type, Vector2 point)
        {
            Vector2 delta = type == EventType.MouseDown ? Vector2.zero : new Vector2(point.x - lastMouse.x, point.y - lastMouse.y);
            lastMouse = point;
            Input.SetMouse(new Vector3(point.x, Screen.height - point.y, 0f));
            if (type == EventType.MouseDown) Input.SetMouseButton(0, true);
            if (type == EventType.MouseUp) Input.SetMouseButton(0, false);
            queue.Enqueue(new Target { Event = new Event { type = type, mousePosition = point, delta = delta, button = 0 } });
        }

        static bool Queue(Func<GUIControl, bool> kind, Func<GUIControl, string> key, string text, int n, string value)
        {
            var all = Windows.SelectMany(w => w.Controls.Select(c => new { w, c })).Where(x => kind(x.c) && x.c.Enabled).ToList();
            var matches = all.Where(x => key(x.c) == text).ToList();
            if (matches.Count <= n) matches = all.Where(x => (key(x.c) ?? "").StartsWith(text, StringComparison.Ordinal)).ToList();
            if (matches.Count <= n) return false;
            var hit = matches[n];
            int occurrence = hit.w.Controls.TakeWhile(c => c != hit.c).Count(c => c.Kind == hit.c.Kind && c.Text == hit.c.Text);
            Vector2 centre = new Vector2(hit.c.Rect.x + hit.c.Rect.width / 2f, hit.c.Rect.y + hit.c.Rect.height / 2f);
            Input.SetMouse(new Vector3(centre.x, Screen.height - centre.y, 0f));
            if (hit.c.Typable) GUI.Focused = hit.c.ControlName ?? "";
            queue.Enqueue(new Target
            {
                Window = hit.w.Title, Kind = hit.c.Kind, Text = hit.c.Text, Occurrence = occurrence, Value = value ?? "",
                Event = new Event { type = hit.c.Typable ? EventType.KeyDown : EventType.MouseUp, mousePosition = centre, button = 0 }
            });
            return true;
        }

        // Windows and layout.
        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, GUILayoutOption[] options)
        {
            Frame outer = frame;
            var window = new GUIWindow { Id = id, Title = title ?? "", Rect = rect };
            recording.Add(window);
            frame = new Frame { Window = window };
            frame.Groups.Push(new Group { X = 8f, Y = 22f, Width = Math.Max(0f, rect.width - 16f) });
            Event evt = Event.current;
            Vector2 screen = evt != null ? evt.mousePosition : Vector2.zero;
            if (evt != null) evt.mousePosition = new Vector2(screen.x - rect.x, screen.y - rect.y);
            try { func(id); }
            finally
            {
                if (evt != null && Event.current == evt) evt.mousePosition = screen;
                frame = outer;
            }
            return rect;
        }

        static Frame Current
        {
            get
            {
                if (frame != null) return frame;
                GUIWindow screen = recording.FirstOrDefault(w => w.Id == -1);
                if (screen == null)
                {
                    screen = new GUIWindow { Id = -1, Title = "", Rect = new Rect(0f, 0f, Screen.width, Screen.height) };
                    recording.Insert(0, screen);
                }
                frame = new Frame { Window = screen };
                frame.Groups.Push(new Group { Width = Screen.width });
                return frame;
            }
        }

        static float? Option(GUILayoutOption[] options, string kind)
        {
            GUILayoutOption o = options?.LastOrDefault(x => x.Kind == kind);
            return o == null ? (float?)null : o.Value;
        }

        internal static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            Frame f = Current;
            Group parent = f.Groups.Peek();
            float? width = Option(options, "Width");
            var g = new Group { Horizontal = horizontal, FixedWidth = width, FixedHeight = Option(options, "Height") };
            if (parent.Horizontal) { g.X = parent.X + parent.Used; g.Y = parent.Y; g.Width = width ?? Math.Max(0f, parent.Width - parent.Used); }
            else { g.X = parent.X; g.Y = parent.Y + parent.Extent; g.Width = width ?? parent.Width; }
            f.Groups.Push(g);
        }

        internal static void End()
        {
            Frame f = Current;
            if (f.Groups.Count < 2) return;
            Group g = f.Groups.Pop();
            float width = g.FixedWidth ?? (g.Horizontal ? Math.Max(0f, g.Used - Gap) : g.Width);
            float height = g.FixedHeight ?? g.Extent;
            Advance(f.Groups.Peek(), width, height);
        }

        internal static void Space(float pixels)
        {
            Group g = Current.Groups.Peek();
            if (g.Horizontal) g.Used += pixels; else g.Extent += pixels;
        }

        static Rect Advance(Group g, float width, float height)
        {
            Rect r;
            if (g.Horizontal) { r = new Rect(g.X + g.Used, g.Y, width, height); g.Used += width + Gap; g.Extent = Math.Max(g.Extent, height); }
            else { r = new Rect(g.X, g.Y + g.Extent, width, height); g.Extent += height; }
            return r;
        }

        internal static Rect Place(float width, float height, GUILayoutOption[] options, GUIStyle style)
        {
            Group g = Current.Groups.Peek();
            float w = Option(options, "Width") ?? width;
            float? max = Option(options, "MaxWidth");
            if (max.HasValue) w = Math.Min(w, max.Value);
            float h = Option(options, "Height") ?? (style != null && style.fixedHeight > 0 ? style.fixedHeight : height);
            float? min = Option(options, "MinHeight");
            if (min.HasValue) h = Math.Max(h, min.Value);
            LastRect = Advance(g, w, h);
            return LastRect;
        }

        static float NaturalWidth(string kind, string text)
        {
            Group g = Current.Groups.Peek();
            float room = g.Horizontal ? Math.Max(20f, g.Width - g.Used) : g.Width;
            if (!g.Horizontal) return room;
            float want = kind == "TextField" || kind == "TextArea" ? 150f : (text ?? "").Length * 7f + 14f;
            return Math.Min(want, room);
        }

        static Rect ToScreen(Rect local)
        {
            Rect w = Current.Window.Rect;
            return Current.Window.Id == -1 ? local : new Rect(local.x + w.x, local.y + w.y, local.width, local.height);
        }

        // Records one control; returns the host's value when the pending input hits it (null otherwise).
        internal static string Control(string kind, string text, string value, GUIStyle style, GUILayoutOption[] options)
        {
            Rect local = Place(NaturalWidth(kind, text), RowHeight, options, style);
            return Record(kind, text, value, ToScreen(local));
        }

        static string Record(string kind, string text, string value, Rect screen, Texture image = null)
        {
            Frame f = Current;
            var c = new GUIControl { Kind = kind, Text = text ?? "", Value = value, Enabled = GUI.enabled, Rect = screen, ControlName = GUI.NextName, Image = image };
            GUI.NextName = "";
            if (kind == "Label") f.LastLabel = c.Text;
            if (c.Typable) { c.Name = f.LastLabel; f.LastLabel = ""; }
            int seen = f.Window.Controls.Count(x => x.Kind == c.Kind && x.Text == c.Text);
            f.Window.Controls.Add(c);
            Target t = pending;
            if (t == null || t.Kind != kind || t.Text != c.Text || t.Window != f.Window.Title || t.Occurrence != seen || !c.Enabled) return null;
            Delivered = true; pending = null;
            return t.Value;
        }

        internal static int Grid(string kind, int selected, string[] texts, int xCount, GUILayoutOption[] options)
        {
            xCount = Math.Max(1, xCount);
            Frame f = Current;
            Group g = f.Groups.Peek();
            float width = Option(options, "Width") ?? (g.Horizontal ? Math.Max(20f, g.Width - g.Used) : g.Width);
            float height = Option(options, "Height") ?? RowHeight;
            int rows = (texts.Length + xCount - 1) / xCount;
            Rect area = Place(width, height * Math.Max(1, rows), new[] { GUILayout.Width(width) }, null);
            int result = selected;
            float cell = width / xCount;
            for (int i = 0; i < texts.Length; i++)
            {
                Rect r = ToScreen(new Rect(area.x + (i % xCount) * cell, area.y + (i / xCount) * height, cell, height));
                if (Record(kind, texts[i], i == selected ? "on" : "off", r) != null) result = i;
            }
            return result;
        }

        internal static bool Button(Rect position, string text)
        {
            Frame f = Current;
            return Record("Button", text, null, f.Window.Id == -1 ? position : new Rect(position.x + f.Window.Rect.x, position.y + f.Window.Rect.y, position.width, position.height)) != null;
        }

        internal static void Texture(Rect position, Texture image)
        {
            Frame f = Current;
            Rect r = f.Window.Id == -1 ? position : new Rect(position.x + f.Window.Rect.x, position.y + f.Window.Rect.y, position.width, position.height);
            Record("Texture", image != null ? image.name : "(none)", null, r, image);
        }

        static string N(float v) { return Math.Round(v).ToString(CultureInfo.InvariantCulture); }
        static string R(Rect r) { return "(" + N(r.x) + "," + N(r.y) + " " + N(r.width) + "x" + N(r.height) + ")"; }

        public static string Dump()
        {
            var s = new StringBuilder();
            if (Windows.Count == 0) s.Append("no windows\n");
            foreach (GUIWindow w in Windows)
            {
                s.Append(w.Id == -1 ? "screen" : "window " + w.Id + " \"" + w.Title + "\" " + R(w.Rect)).Append('\n');
                foreach (GUIControl c in w.Controls)
                {
                    s.Append("  ").Append(c.Kind);
                    if (c.Typable) s.Append(" [").Append(c.Name).Append("] = \"").Append(c.Text.Replace("\n", "\\n")).Append('"');
                    else s.Append(" \"").Append(c.Text.Replace("\n", "\\n")).Append('"');
                    if (!c.Typable && c.Value != null) s.Append(" = ").Append(c.Value);
                    if (!c.Enabled) s.Append(" disabled");
                    s.Append(' ').Append(R(c.Rect)).Append('\n');
                }
            }
            return s.ToString();
        }
    }
}
