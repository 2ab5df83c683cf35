/*
 * Holds one straight earthwork piece between two body-space points and converts it to and from an
 * EARTH config node. The piece carries a formation height, width and bank angle at each end, and
 * width and bank vary linearly along it with t running from 0 at A to 1 at B.
 */
using System;
using Object = UnityEngine.Object;
using System.Linq;
using UnityEngine;

namespace KerbinHighways;

internal sealed class EarthSegment
{
    internal Vector3d A, B;
    internal double HeightA, HeightB, Width, BankA, BankB;
    internal double WidthB = double.NaN;   // NaN = same as Width
    internal bool RoundStart = true, RoundEnd = true;
    // Cut-only roads subtract from terrain without adding fill.
    internal bool CutOnly;
    internal bool Concrete;
    internal double EndWidth => double.IsNaN(WidthB) ? Width : WidthB;
    /// <summary>
    /// Both helpers interpolate linearly. With Width 4, WidthB 6 and t 0.5, WidthAt gives 5. Banks
    /// go through Math.Tan in the field, so they are angles in radians.
    /// </summary>
    internal double BankAt(double t) => BankA + (BankB-BankA)*t;
    internal double WidthAt(double t) => Width + (EndWidth-Width)*t;
    internal ConfigNode Save()
    {
        var n = new ConfigNode("EARTH");
        n.AddValue("a", Numbers.S(A.x)+","+Numbers.S(A.y)+","+Numbers.S(A.z)); n.AddValue("b", Numbers.S(B.x)+","+Numbers.S(B.y)+","+Numbers.S(B.z));
        n.AddValue("bankA",Numbers.S(BankA)); n.AddValue("bankB",Numbers.S(BankB));
        n.AddValue("concrete",Concrete); n.AddValue("ha",Numbers.S(HeightA)); n.AddValue("hb",Numbers.S(HeightB)); n.AddValue("width",Numbers.S(Width));
        // Writes EndWidth rather than the raw WidthB, so a NaN WidthB is stored as the start width
        // and loads back as a plain number.
        n.AddValue("widthB",Numbers.S(EndWidth));
        n.AddValue("roundStart",RoundStart); n.AddValue("roundEnd",RoundEnd); n.AddValue("cutOnly",CutOnly);
        return n;
    }
    /// <summary>
    /// The round flags load as true unless stored as "false" in any case. CutOnly and Concrete load
    /// as false unless stored as "true".
    /// </summary>
    internal static EarthSegment Load(ConfigNode n) => new EarthSegment {
        A=Numbers.VD(n.GetValue("a")),B=Numbers.VD(n.GetValue("b")), BankA=Numbers.D(n.GetValue("bankA"),0), BankB=Numbers.D(n.GetValue("bankB"),0),
        HeightA=Numbers.D(n.GetValue("ha"),0),HeightB=Numbers.D(n.GetValue("hb"),0),Width=Numbers.D(n.GetValue("width"),0),
        WidthB = Numbers.D(n.GetValue("widthB"), Numbers.D(n.GetValue("width"),0)), RoundStart = !string.Equals(n.GetValue("roundStart"),"false",StringComparison.OrdinalIgnoreCase),
        RoundEnd = !string.Equals(n.GetValue("roundEnd"),"false",StringComparison.OrdinalIgnoreCase), CutOnly = string.Equals(n.GetValue("cutOnly"),"true",StringComparison.OrdinalIgnoreCase),
        Concrete = string.Equals(n.GetValue("concrete"),"true",StringComparison.OrdinalIgnoreCase)
    };
}
