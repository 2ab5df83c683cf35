/*
 * Holds one placeable sign part and saves or loads it as a SIGN_ELEMENT config node. It does this
 * by reflecting over the non-public instance fields, so any added field is persisted with no extra
 * code.
 */
using System;
using System.Reflection;
using UnityEngine;
using System.Text;
namespace KerbinHighways {
  // One piece of a hand-designed sign.
  sealed class SignElement {
    internal SignElement Copy() { return (SignElement)MemberwiseClone(); }
    internal ConfigNode Save() {
      var n = new ConfigNode("SIGN_ELEMENT");
      // Strings are written as b64: plus base64 of their UTF-8 bytes, so line breaks survive the
      // config file; null is saved as empty. Numbers use Numbers.Culture.
      foreach (var field in GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
        n.AddValue(field.Name, field.FieldType == typeof(string) ? "b64:"+Convert.ToBase64String(Encoding.UTF8.GetBytes((string)field.GetValue(this) ?? "")) : Convert.ToString(field.GetValue(this), Numbers.Culture));
      return n;
    }
    internal static SignElement Load(ConfigNode n) {
      var e = new SignElement();
      foreach (var field in e.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)) {
        // Missing keys keep the field's default. Strings without the b64: prefix are taken as
        // written, and any field that is neither string nor int is read as float.
        var v = n.GetValue(field.Name); if (v == null) continue;
        if (field.FieldType == typeof(string)) field.SetValue(e, v.StartsWith("b64:") ? Encoding.UTF8.GetString(Convert.FromBase64String(v.Substring(4))) : v);
        else if (field.FieldType == typeof(int)) field.SetValue(e, (int)Numbers.D(v, (int)field.GetValue(e)));
        else field.SetValue(e, (float)Numbers.D(v, (float)field.GetValue(e)));
      }
      return e;
    }
    internal string Kind = "Text", Text = "Space Centre", Style = "Ink", Align = "Left";
    internal int X = 60, Y = 60, Width = 850, Height = 120, Angle = -90;
    internal float Size = 1f;
  }

}
