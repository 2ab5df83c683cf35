// Stand-in for the game (Kerbal Space Program): written from KerbinHighways' calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public class ValueList : IEnumerable<Value>
    {
        internal readonly List<Value> items = new List<Value>();
        public int Count => items.Count;
        public Value this[int index] => items[index];
        public IEnumerator<Value> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ConfigNodeList : IEnumerable<ConfigNode>
    {
        internal readonly List<ConfigNode> items = new List<ConfigNode>();
        public int Count => items.Count;
        public ConfigNode this[int index] => items[index];
        public IEnumerator<ConfigNode> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public string name { get; set; }
    public readonly ValueList values = new ValueList();
    public readonly ConfigNodeList nodes = new ConfigNodeList();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    public bool HasValue(string name) { return values.items.Any(v => v.name == name); }

    public string GetValue(string name)
    {
        foreach (Value v in values.items) if (v.name == name) return v.value;
        return null;
    }


    public bool TryGetValue(string name, ref string value)
    {
        string found = GetValue(name);
        if (found == null) return false;
        value = found;
        return true;
    }

    public bool SetValue(string name, string newValue, bool createIfNotFound = false)
    {
        foreach (Value v in values.items)
            if (v.name == name) { v.value = newValue; return true; }
        if (!createIfNotFound) return false;
        values.items.Add(new Value(name, newValue));
        return true;
    }

    public bool SetValue(string name, object newValue, bool createIfNotFound = false)
    {
        return SetValue(name, Text(newValue), createIfNotFound);
    }

    public void AddValue(string name, string value) { values.items.Add(new Value(name, value ?? "")); }
    public void AddValue(string name, object value) { values.items.Add(new Value(name, Text(value))); }

    static string Text(object value)
    {
        if (value == null) return "";
        if (value is bool b) return b ? "True" : "False";
        if (value is UnityEngine.Vector3 v3) return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v3.x, v3.y, v3.z);
        if (value is Vector3d vd) return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", vd.x, vd.y, vd.z);
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public ConfigNode GetNode(string name)
    {
        foreach (ConfigNode n in nodes.items) if (n.name == name) return n;
        return null;
    }
    public ConfigNode[] GetNodes(string name) { return nodes.items.Where(n => n.name == name).ToArray(); }
    public ConfigNode[] GetNodes() { return nodes.items.ToArray(); }

    public ConfigNode AddNode(string name)
    {
        ConfigNode node = new ConfigNode(name);
        nodes.items.Add(node);
        return node;
    }
    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.items.Add(node);
        return node;
    }
    public ConfigNode AddNode(string name, ConfigNode node)
    {
        node.name = name;
        return AddNode(node);
    }

    public ConfigNode CreateCopy()
    {
        ConfigNode copy = new ConfigNode(name);
        foreach (Value v in values.items) copy.values.items.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes.items) copy.nodes.items.Add(n.CreateCopy());
        return copy;
    }

    public override string ToString()
    {
        StringBuilder text = new StringBuilder();
        Write(text, 0);
        return text.ToString();
    }

    void Write(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        text.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        WriteBody(text, depth + 1);
        text.Append(indent).Append("}\n");
    }

    void WriteBody(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values.items) text.Append(indent).Append(v.name).Append(" = ").Append(Clean(v.value)).Append('\n');
        foreach (ConfigNode n in nodes.items) n.Write(text, depth);
    }

    static string Clean(string value)
    {
        return (value ?? "").Replace("\r", "").Replace("\n", " ");
    }

    // The file holds the node's values and child nodes, without the node itself, as KSP's save files do.
    public bool Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        StringBuilder text = new StringBuilder();
        WriteBody(text, 0);
        File.WriteAllText(path, text.ToString());
        return true;
    }

    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        ConfigNode root = Parse(File.ReadAllText(path));
        root.name = "root";
        return root;
    }

    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        ConfigNode current = root;
        string pending = null;
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : '\n';
                if (c != '{' && c != '}' && c != '\n') continue;
                string part = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (part.Length > 0)
                {
                    int eq = part.IndexOf('=');
                    if (eq >= 0)
                    {
                        pending = null;
                        current.AddValue(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim());
                    }
                    else pending = part;
                }
                if (c == '{')
                {
                    ConfigNode child = current.AddNode(pending ?? "");
                    pending = null;
                    open.Push(current);
                    current = child;
                }
                else if (c == '}')
                {
                    pending = null;
                    if (open.Count > 0) current = open.Pop();
                }
            }
        }
        return root;
    }
}
