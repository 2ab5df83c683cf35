/*
 * Reads road piece definitions from game config nodes into a shared catalogue, and plugs a road
 * cutting decal into BurstPQS when that assembly is loaded. Catalogue.Load parses each
 * KH_DEFINITION node through RoadDefinition.Parse, using Numbers for invariant-culture values, and
 * fills All and ById; Find later matches a placed static back to a definition by model and
 * variant. BurstCuttingCompatibility.Register finds BurstPQS by name, builds a runtime subclass of
 * its generic batch mod type and registers it, remembering the outcome so later calls return at
 * once. BridgeSupport turns a point under a deck into a pillar's height and midpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class BridgeSupport
    {
        internal Vector3d Midpoint, Up;
        internal double Height;
        /// <summary>
        /// Uses the point's distance r from the origin, the same origin as groundRadius, so r=610
        /// and groundRadius=600 give Height 10 and a Midpoint at radius 605 along Up. Returns null
        /// when the point is no more than 0.1 above ground, and also when r is zero, before the
        /// division.
        /// </summary>
        internal static BridgeSupport FromUnderside(Vector3d underside,double groundRadius)
        {
            double r=underside.magnitude,h=r-groundRadius;
            if(h<=0.1||r<=0)return null;
            Vector3d up=underside/r;
            return new BridgeSupport{Up=up,Height=h,Midpoint=up*(groundRadius+h*.5)};
        }
    }
    internal static class BurstCuttingCompatibility
    {
        /// <summary>
        /// Once failed is set the adapter is never tried again; a missing BurstPQS assembly sets
        /// neither flag, so a later call checks again.
        /// </summary>
        static bool registered, failed;
        internal static Type Adapter { get; private set; }
        internal static bool Register()
        {
            if(registered)return true;
            if(failed)return false;
            Assembly burst=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="BurstPQS");
            if(burst==null)return false;
            try
            {
                RegisterAdapter(burst);
                registered=true;
                Debug.Log("[KerbinHighways] BurstPQS cutting adapter registered; native batched terrain remains available.");
                return true;
            }
            catch(Exception ex)
            {
                failed=true;
                Debug.LogWarning("[KerbinHighways] BurstPQS cutting compatibility unavailable; retaining native fallback: "+ex.GetBaseException().Message);
                return false;
            }
        }
        /// <summary>
        /// Adapter is assigned only after the registration call returns, so a throw leaves it null
        /// and the exception goes to the caller.
        /// </summary>
        internal static Type RegisterAdapter(Assembly assembly)
        {
            if(Adapter!=null)return Adapter;
            Type adapter=BuildAdapter(assembly),managerType=assembly.GetType("BurstPQS.BatchPQSMod",true);
            managerType.GetMethod("RegisterBatchPQSMod",new[]{typeof(Type),typeof(Type)}).Invoke(null,new object[]{adapter,typeof(RoadCuttingDecal)});
            Adapter=adapter;
            return Adapter;
        }
        /// <summary>
        /// Emits a sealed subclass of BatchPQSMod&lt;RoadCuttingDecal&gt; whose constructor passes
        /// the decal to the base constructor. Throws NotSupportedException when the expected
        /// constructor, a virtual non-final OnSetup or the register method is missing. Each call
        /// defines a new dynamic assembly, so RegisterAdapter caches the result.
        /// </summary>
        internal static Type BuildAdapter(Assembly assembly)
        {
            Type genericType=assembly.GetType("BurstPQS.BatchPQSMod`1",true);
            Type baseType=genericType.MakeGenericType(typeof(RoadCuttingDecal));
            ConstructorInfo baseCtor=baseType.GetConstructor(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{typeof(RoadCuttingDecal)},null);
            MethodInfo baseSetup=baseType.GetMethod("OnSetup",Type.EmptyTypes),register=assembly.GetType("BurstPQS.BatchPQSMod",true).GetMethod("RegisterBatchPQSMod",new[]{typeof(Type),typeof(Type)});
            if(baseCtor==null||baseSetup==null||!baseSetup.IsVirtual||baseSetup.IsFinal||register==null)throw new NotSupportedException("BurstPQS adapter API changed.");
            var assemblyBuilder=AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("KerbinHighways.BurstCuttingAdapter"),AssemblyBuilderAccess.Run);
            var module=assemblyBuilder.DefineDynamicModule("Adapter");
            TypeBuilder builder=module.DefineType("KerbinHighways.BurstRoadCuttingAdapter",TypeAttributes.Public|TypeAttributes.Sealed,baseType);
            ConstructorBuilder ctor=builder.DefineConstructor(MethodAttributes.Public,CallingConventions.Standard,new[]{typeof(RoadCuttingDecal)});
            ILGenerator g=ctor.GetILGenerator();
            // Loads this and the decal argument, calls the base constructor with them and returns.
            g.Emit(OpCodes.Ldarg_0);g.Emit(OpCodes.Ldarg_1);g.Emit(OpCodes.Call,baseCtor);g.Emit(OpCodes.Ret);
            // Family together with FamANDAssem sets the protected-internal access bits; the
            // override must keep access compatible with the base OnSetup, which is checked above
            // to be virtual and not final.
            MethodBuilder setup=builder.DefineMethod("OnSetup",MethodAttributes.Family|MethodAttributes.FamANDAssem|MethodAttributes.Virtual|MethodAttributes.HideBySig,typeof(void),Type.EmptyTypes);
            // The override body is only a return, so the base OnSetup is not run.
            setup.GetILGenerator().Emit(OpCodes.Ret);
            builder.DefineMethodOverride(setup,baseSetup);
            return builder.CreateType();
        }
    }
    internal static class Numbers
    {
        internal static readonly System.Globalization.CultureInfo Culture=System.Globalization.CultureInfo.InvariantCulture;
        internal static double D(string value,double fallback=0)
        {
            double result;
            // Float style has no thousands separator, so "2.5" gives 2.5 while "2,5", null or
            // empty give fallback.
            return double.TryParse(value,System.Globalization.NumberStyles.Float,Culture,out result)?result:fallback;
        }
        /// <summary>
        /// The "R" format keeps every digit, so D reads back the same double.
        /// </summary>
        internal static string S(double value){return value.ToString("R",Culture);}
        /// <summary>
        /// Null becomes the zero vector; the text needs at least three comma-separated parts, and
        /// further parts are ignored.
        /// </summary>
        internal static Vector3 V(string value){string[] p=(value??"0,0,0").Split(',');return new Vector3((float)D(p[0]),(float)D(p[1]),(float)D(p[2]));}
        internal static Vector3d VD(string value){string[] p=(value??"0,0,0").Split(',');return new Vector3d(D(p[0]),D(p[1]),D(p[2]));}
        /// <summary>
        /// Writes the comma-separated form that V reads back.
        /// </summary>
        internal static string S(Vector3 v){return S(v.x)+","+S(v.y)+","+S(v.z);}
    }
    internal sealed class Connector{internal string Name,Profile;internal Vector3 Position,Direction,Up=Vector3.up;internal double HalfWidth;}
    internal sealed class RoadDefinition
    {
        internal string Id,Family,Shape,Model,Variant,SignKind,SignBoard,ServiceAction,DisplayName;
        internal Vector3 Focus;
        internal double Length,Radius,Angle,Grade,HalfWidth,RingRadius,TollHalfWidth;
        internal bool Shoulder,Elevated,Hidden;
        internal bool IsRail{get{return Family=="Railway"||Family=="Subway";}}
        internal string SelectionLabel{get{return string.IsNullOrEmpty(DisplayName)?Variant:DisplayName;}}
        internal bool HasEditableSign{get{return Family=="Sign"||!string.IsNullOrEmpty(SignKind);}}
        internal List<Connector> Connectors=new List<Connector>();
        internal List<EarthGuide> EarthGuides=new List<EarthGuide>();
        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the Connectors and EarthGuides lists with
        /// the original.
        /// </summary>
        internal RoadDefinition Copy(){return (RoadDefinition)MemberwiseClone();}
        internal string Label{get{return Family+" "+Shape+" · "+SelectionLabel;}}
        internal static RoadDefinition Parse(ConfigNode n)
        {
            // Missing numbers become 0. Shoulder is true only for the exact lowercase "true",
            // while hidden below ignores case.
            RoadDefinition d=new RoadDefinition{Id=n.GetValue("id"),Family=n.GetValue("family"),Shape=n.GetValue("shape"),Model=n.GetValue("kkModel"),Variant=n.GetValue("variant"),Length=Numbers.D(n.GetValue("length")),Radius=Numbers.D(n.GetValue("radius")),Angle=Numbers.D(n.GetValue("angle")),Grade=Numbers.D(n.GetValue("grade")),HalfWidth=Numbers.D(n.GetValue("halfWidth")),Shoulder=n.GetValue("shoulder")=="true"};
            // Bridge and Interchange shapes are always elevated, but rail families never are, even
            // when the node says so.
            d.Elevated=n.GetValue("elevated")=="true"||d.Shape=="Bridge"||d.Shape=="Interchange";if(d.IsRail)d.Elevated=false;
            d.DisplayName=n.GetValue("displayName");d.Focus=Numbers.V(n.GetValue("focus"));d.Hidden=string.Equals(n.GetValue("hidden"),"true",StringComparison.OrdinalIgnoreCase);
            // A D3M piece without a shoulder is treated as family D3.
            if(d.Family=="D3M"&&!d.Shoulder)d.Family="D3";
            d.RingRadius=Numbers.D(n.GetValue("ringRadius"));d.SignKind=n.GetValue("signKind");d.SignBoard=n.GetValue("signBoard");d.ServiceAction=n.GetValue("serviceAction");
            // Falls back to the piece's half width when no toll width is given; connectors below
            // do the same.
            d.TollHalfWidth=Numbers.D(n.GetValue("tollHalfWidth"),d.HalfWidth);
            // A connector without an up value points along +Y; missing position or direction gives
            // the zero vector.
            foreach(ConfigNode c in n.GetNodes("CONNECTOR"))d.Connectors.Add(new Connector{Name=c.GetValue("name"),Profile=c.GetValue("profile"),Position=Numbers.V(c.GetValue("position")),Direction=Numbers.V(c.GetValue("direction")),Up=Numbers.V(c.GetValue("up")??"0,1,0"),HalfWidth=Numbers.D(c.GetValue("halfWidth"),d.HalfWidth)});
            foreach(Connector c in d.Connectors)
            {
                // Connectors with a half width of about 13.95 (within 0.02) get their D3M profiles
                // renamed to the matching D3 profiles, so they join D3 pieces.
                if(Math.Abs(c.HalfWidth-13.95)<.02)
                {
                    if(c.Profile=="D3M")c.Profile="D3";
                    else if(c.Profile=="D3MAbutment")c.Profile="D3Abutment";
                }
            }
            if(d.Id=="Transition__D3M_to_D3M_ShoulderEnd")d.DisplayName="D3M → D3 · hard shoulder ends";
            // Rounded ends default to on and turn off only for the exact text "false".
            foreach(ConfigNode p in n.GetNodes("EARTH_PATH"))d.EarthGuides.Add(new EarthGuide{A=Numbers.V(p.GetValue("a")),B=Numbers.V(p.GetValue("b")),WidthA=Numbers.D(p.GetValue("widthA")),WidthB=Numbers.D(p.GetValue("widthB")),RoundStart=p.GetValue("roundStart")!="false",RoundEnd=p.GetValue("roundEnd")!="false",CutOnly=string.Equals(p.GetValue("cutOnly"),"true",StringComparison.OrdinalIgnoreCase)});
            return d;
        }
    }
    /// <summary>
    /// Parse never sets BankA, BankB or Concrete, so they keep their defaults unless assigned
    /// elsewhere.
    /// </summary>
    internal sealed class EarthGuide{internal Vector3 A,B;internal double WidthA,WidthB,BankA,BankB;internal bool CutOnly,Concrete;internal bool RoundStart=true,RoundEnd=true;}
    internal static class Catalogue
    {
        internal static readonly List<RoadDefinition> All=new List<RoadDefinition>();
        internal static readonly Dictionary<string,RoadDefinition> ById=new Dictionary<string,RoadDefinition>();
        /// <summary>
        /// The filter runs again on every enumeration, so it reflects later changes to All and
        /// Hidden.
        /// </summary>
        internal static IEnumerable<RoadDefinition> Visible
        {
            get { return All.Where(d=>!d.Hidden); }
        }
        /// <summary>
        /// Output follows the fixed order, not the input order, and drops families outside it;
        /// present D2, Sign and Custom give {"D2","Sign"}.
        /// </summary>
        internal static string[] AvailableFamilies(IEnumerable<RoadDefinition> definitions)
        {
            var present=new HashSet<string>(definitions.Where(d=>!d.Hidden).Select(d=>d.Family));
            string[] ordered={"D3M","D3","D2","S2","Slip","Transition","Sign","Furniture","Services","Railway","Subway"};
            return ordered.Where(present.Contains).ToArray();
        }
        internal static void Load()
        {
            // Loading happens once per session; if nothing was loaded, the next call reads the
            // database again.
            if(All.Count>0)return;
            foreach(ConfigNode root in GameDatabase.Instance.GetConfigNodes("KH_DEFINITION"))
            {
                RoadDefinition d=RoadDefinition.Parse(root);
                // Rail pieces whose model cannot be found are left out of both collections.
                if(d.IsRail&&KKAdapter.GetModel(d.Model)==null)continue;
                // For a repeated id, All keeps every entry while ById keeps the last one read.
                All.Add(d);ById[d.Id]=d;
            }
            UnityEngine.Debug.Log("[KerbinHighways] Loaded "+All.Count+" road definitions");
        }
        internal static RoadDefinition Find(StaticInstance instance)
        {
            if(instance==null)return null;
            string model=KKAdapter.ModelName(instance);
            // The first definition in load order wins; an instance with no variant name matches
            // any variant of its model.
            var d=All.FirstOrDefault(x=>x.Model==model&&(x.Variant==instance.VariantName||string.IsNullOrEmpty(instance.VariantName)));
            // KinkFixer shapes are handed to KinkFixer.Effective, which picks the definition to
            // use for that instance.
            return d!=null&&d.Shape=="KinkFixer"?KinkFixer.Effective(instance,d):d;
        }
    }
}
