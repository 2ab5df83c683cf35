/*
 * Turns a road's sign settings into a list of positioned SignElements, and seeds those settings
 * for new signs. Initialize copies the kind and board from a RoadDefinition and takes the first
 * entry of Layouts as the layout. It then fills sample text and lets SignExpansion.Defaults
 * overwrite that text for information kinds. Elements returns copies of the stored elements for
 * freeform boards and hands information kinds to SignExpansion. It takes legacy direction text
 * from SignLayout.Fields, and for other layouts places text, symbols, arrows and panels at fixed
 * coordinates. Problems such as too many lines are added to the caller's error list; only
 * MakeFreeform turns them into an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KerbinHighways {

  static class SignDesign {
    internal static readonly string[] Legacy = { "Left exit", "Right exit", "Straight", "Fork" };
    internal static readonly string[] Direction = { "Exit board", "Confirmation", "Junction plate", "Countdown", "Lane panel", "Fingerpost", "Road name" };
    /// <summary>
    /// Built once, when the type is initialised, by appending SignExpansion's extra warnings and
    /// restrictions to the base names; Layouts returns these combined arrays.
    /// </summary>
    internal static readonly string[] Warning = new[] { "Bend left", "Bend right", "Crossroads", "T junction", "Roundabout warning", "Steep hill", "Low bridge" }.Concat(SignExpansion.Warnings).ToArray();
    internal static readonly string[] Regulatory = new[] { "Speed limit", "End limit", "No entry", "Height limit", "Width limit", "Weight limit" }.Concat(SignExpansion.Restrictions).ToArray();
    internal static readonly string[] Mandatory = { "Keep left", "Keep right" };
    internal static readonly string[] Colours = { "Ink", "White", "Black", "Blue", "Green", "Red", "Yellow" };

    /// <summary>
    /// Board height in layout units: a "Wide" board is 640 tall and every other board 1280.
    /// SignExpansion tests for 640 to choose its compact arrangement.
    /// </summary>
    internal static int Height(RoadState s) { return s.SignBoard == "Wide" ? 640 : 1280; }
    /// <summary>
    /// Initialize uses the first entry of each result as the default layout. Warning, Regulatory
    /// and Mandatory kinds get the shared arrays, which have no Freeform option. Any unrecognised
    /// kind, null included, falls back to the legacy layouts plus Roundabout diagram and Freeform.
    /// </summary>
    internal static string[] Layouts(string kind) {
      if (kind == "HighwayInfo") return SignExpansion.Highway.Concat(new[]{"Freeform"}).ToArray();

      if (kind == "LaneInfo") return SignExpansion.Lanes.Concat(new[]{"Freeform"}).ToArray();

      if (kind == "Facility") return SignExpansion.Facilities.Concat(new[]{"Freeform"}).ToArray();

      if (kind == "Motorway") return new[]{"Motorway route","Freeform"};
      if (kind == "Warning") return Warning; if (kind == "Regulatory") return Regulatory; if (kind == "Mandatory") return Mandatory;
      if (kind == "Stop") return new[]{"Stop"}; if (kind == "GiveWay") return new[]{"Give way"}; if (kind == "Direction") return Direction.Concat(new[]{"Freeform"}).ToArray();
      if (kind == "List") return new[]{"Destination list","Motorway restrictions","Freeform"};
      if (kind == "Freeform") return new[]{"Freeform"}; return Legacy.Concat(new[]{"Roundabout diagram","Freeform"}).ToArray();
    }
    internal static void Initialize(RoadState s, RoadDefinition d) {
      // Roads without a sign kind keep their state untouched.
      if (string.IsNullOrEmpty(d.SignKind)) return;
      s.SignKind = d.SignKind;
      s.SignBoard = d.SignBoard ?? "Portrait";
      s.Layout = Layouts(s.SignKind)[0];
      s.Destinations = "Space Centre\nResearch Park";
      s.Exit = "The Coast";
      s.Route = "M1"; s.ExitRoute = "A52"; s.Distance = "12\n24"; s.SignValue = "30"; s.Supplement = "";
      // Must run after Layout is set, because the information defaults are chosen by layout name.
      SignExpansion.Defaults(s);
      if (s.SignKind == "Motorway") { s.Route = "K1"; s.Background = "Blue"; }
      // A freeform board starts with one text element stretched to the board height less 140. That
      // is 500 on a Wide board and 1140 otherwise, replacing the height Text computed from the
      // line count.
      if (s.Layout == "Freeform") { var text = Text("Space Centre",60,70,900,.75f); text.Height = Height(s)-140; s.SignElements.Add(text); }
      // Runs after the freeform seed above, so it clears that element and forces Freeform whatever
      // layout the kind picked.
      if (d.Family == "Services" && d.Shape == "Kiosk") {
        // Small information hut: white freeform board with simple typed lines.
        s.Background = "White";
        s.Layout = "Freeform";
        s.SignElements.Clear();
        s.SignElements.Add(Text("INFORMATION",60,55,900,.7f));
        s.SignElements.Add(Text("Local notices\nOpening times",60,215,900,.65f));
        s.SignElements.Add(Text("Ask at the counter",60,455,900,.55f));
      }
    }
    internal static void MotorwayRestrictions(RoadState s) { s.Layout="Motorway restrictions"; s.Background="Blue"; s.Junction="Motorway"; s.Supplement="NO"; s.Destinations="L-drivers\nMopeds\nMotorcycles\nunder 50cc\nInvalid-carriages\nPedal-cycles\nPedestrians\nAnimals"; }
    /// <summary>
    /// Height allows 144 units for the first line and 110 for each further line, scaled by size and
    /// rounded up. For example, two lines at .65 give ceil(254*.65) = 166. Null text is stored as
    /// an empty string.
    /// </summary>
    internal static SignElement Text(string value,int x,int y,int width,float size=1,string kind="Text",string align="Left",string style="Ink") { return new SignElement(){Kind=kind,Text=value??"",X=x,Y=y,Width=width,Height=(int)Math.Ceiling((144+110*((value??"").Split('\n').Length-1))*size),Size=size,Align=align,Style=style}; }
    internal static SignElement Symbol(string name,int x,int y,int w,int h,string style="Ink") { return new SignElement(){Kind="Symbol",Text=name,X=x,Y=y,Width=w,Height=h,Style=style}; }
    internal static SignElement Arrow(int x,int y,int w,int h,int angle=-90) { return new SignElement(){Kind="Arrow",X=x,Y=y,Width=w,Height=h,Angle=angle}; }
    internal static SignElement Panel(int x,int y,int w,int h,string style) { return new SignElement(){Kind="Panel",X=x,Y=y,Width=w,Height=h,Style=style}; }
    /// <summary>
    /// Builds the elements for the current layout without changing the state. Line-count problems
    /// go into errors while the surplus lines are dropped, so a partial list is still returned.
    /// </summary>
    internal static List<SignElement> Elements(RoadState s,List<string> errors) {
      // Returns copies so callers can move or restyle elements without altering the stored ones.
      if (s.Layout == "Freeform") return s.SignElements.Select(e=>e.Copy()).ToList();
      // SignExpansion fully builds information kinds; for any other kind it returns false and
      // layout continues here.
      if (SignExpansion.Elements(s,errors,out List<SignElement> expanded)) return expanded;
      var a = new List<SignElement>();
      // Normalises CRLF and lone CR to LF, reports more than max lines and adds one Text per kept
      // line. The pitch is 110*scale truncated to an int, so at .85 the lines sit 93 units apart.
      Action<string,string,int,int,int,int,float> need = (label,value,max,x,y,w,scale)=>{ var lines=(value??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n'); if (lines.Length>max) errors.Add(label+": maximum "+max+" lines. Shorten this text."); for (int i=0;i<Math.Min(lines.Length,max);i++) a.Add(Text(lines[i],x,y+(int)(110*scale)*i,w,scale)); };
      if (Legacy.Contains(s.Layout)) {
        // Legacy text comes from SignLayout's geometry; fields using the Motorway font become
        // Route elements.
        foreach (SignTextField f in SignLayout.Fields(s,errors)) a.Add(Text(f.Text,f.X,f.Y,f.Width,f.Scale,f.Font=="Motorway"?"Route":"Text"));
        // Arrows and the fork stem are inserted at the front, ahead of the text in the list. Right
        // exit puts the ahead arrow at x 114, clear of its text shifted right; the other layouts
        // put it at 774. Straight has no exit arrow.
        if (s.Layout=="Fork") { a.Insert(0,Panel(474,825,76,355,"Ink")); a.Insert(1,Arrow(170,500,342,350,-128)); a.Insert(2,Arrow(512,500,342,350,-52)); }
        else { bool right=s.Layout=="Right exit"; int split=right?190:850; a.Insert(0,Arrow(split-76,360,152,820)); if (s.Layout!="Straight") a.Insert(0,Arrow(right?190:410,790,right?420:440,290,right?-35:-145)); }
      } else if (s.Layout=="Motorway route") { a.Add(Text(s.Route,100,208,490,2,"Route")); a.Add(Symbol("Motorway",655,180,280,280)); }
      else if (s.Layout=="Roundabout diagram") { need("Ahead destinations",s.Destinations,2,65,45,890,.85f); a.Add(Text(s.Route,65,255,890,.9f,"Route")); need("Left destinations",s.Exit,2,50,605,314,.52f); a.Add(Text(s.ExitRoute,50,750,314,.6f,"Route")); need("Right destinations",s.RightDestinations,2,660,605,314,.52f); a.Add(Text(s.RightRoute,660,750,314,.6f,"Route")); a.Add(Symbol("Roundabout diagram",100,420,824,824)); }
      else if (s.Layout=="Exit board" || s.Layout=="Fingerpost") { need("Destinations",s.Destinations,2,65,25,700,.9f); a.Add(Text(s.Route,65,270,730,1,"Route")); a.Add(Arrow(810,90,140,400,s.Layout=="Fingerpost"?0:-45)); a.Add(Text(s.Junction,65,470,700,.6f)); }
      else if (s.Layout=="Confirmation") { a.Add(Text(s.Route,65,65,890,.85f,"Route")); need("Destinations",s.Destinations,4,65,215,660,.75f); var ds=(s.Distance??"").Replace("\r","").Split('\n'); if(ds.Length>4)errors.Add("Distances: maximum 4 lines. Shorten this text."); for(int i=0;i<Math.Min(4,ds.Length);i++) a.Add(Text(ds[i],770,215+i*82,190,.75f,"Text","Right")); }
      else if (s.Layout=="Motorway restrictions") { a.Add(Symbol("Motorway",70,65,160,160)); a.Add(Text(s.Junction,270,100,670,.95f)); a.Add(Text(s.Supplement,65,300,225,1)); var rs=(s.Destinations??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n'); if(rs.Length>10)errors.Add("Restrictions: maximum 10 lines. Shorten this text or use a second board."); for(int i=0;i<Math.Min(10,rs.Length);i++)a.Add(Text(rs[i],300,300+i*86,650,.7f)); }
      else if (s.Layout=="Destination list") { a.Add(Text(s.Route,65,65,890,.85f,"Route")); var ds=(s.Destinations??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n'); var rs=(s.Distance??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n'); if(ds.Length>12||rs.Length>12)errors.Add("Destination list: maximum 12 lines. Shorten this text or use a second board."); for(int i=0;i<Math.Min(12,ds.Length);i++)a.Add(Text(ds[i],65,230+i*77,690,.65f)); for(int i=0;i<Math.Min(12,rs.Length);i++)a.Add(Text(rs[i],780,230+i*77,180,.65f,"Text","Right")); }
      else if (s.Layout=="Junction plate") { a.Add(Text(s.Junction,65,110,890,2.2f,"Text","Centre")); a.Add(Text(s.Route,65,420,890,.8f,"Route","Centre")); }
      else if (s.Layout=="Countdown") { a.Add(Text(s.Supplement,70,35,880,.7f,"Text","Centre")); for(int i=0;i<Math.Max(1,Math.Min(3,(int)Numbers.D(s.SignValue,3))); i++) a.Add(Symbol("Slash",180+i*220,240,150,320)); }
      else if (s.Layout=="Lane panel") { need("Destinations",s.Destinations,2,65,24,890,.85f); a.Add(Text(s.Route,65,250,890,.9f,"Route","Centre")); for(int i=0;i<3;i++) a.Add(Arrow(180+i*270,400,110,180,90)); }
      else if (s.Layout=="Road name") { need("Road name",s.Destinations,2,65,90,890,1); a.Add(Text(s.Route,65,400,890,.8f,"Route")); }
      else {
        // The remaining layouts are symbol signs: the symbol is named by the layout and spans y 40
        // to 904.
        a.Add(Symbol(s.Layout,80,40,864,864));
        // && binds tighter than ||, so this matches Speed limit and every other name ending in
        // limit except End limit. Speed values of three or more characters shrink to 2.8 at y 300;
        // shorter ones use 3.5 at y 257. Other limits use 1.2 at y 345.
        if (s.Layout=="Speed limit" || s.Layout.EndsWith("limit") && s.Layout!="End limit") a.Add(Text(s.SignValue,182,s.Layout=="Speed limit"?s.SignValue.Length>2?300:257:345,660,s.Layout=="Speed limit"?s.SignValue.Length>2?2.8f:3.5f:1.2f,"Text","Centre","Black"));
        if (s.Layout=="Steep hill") a.Add(Text(s.SignValue+"%",410,475,250,.75f,"Text","Centre","Black"));
        if (s.Layout=="Stop") a.Add(Text("STOP",170,315,684,1.8f,"Text","Centre","White"));
        if (s.Layout=="Give way") a.Add(Text("GIVE\nWAY",310,220,404,.8f,"Text","Centre","Black"));
        // The white supplementary plate spans y 990 to 1230 and is added even when the supplement
        // is empty.
        a.Add(Panel(40,990,944,240,"White")); need("Supplementary plate",s.Supplement,2,75,1005,874,.6f);
        // Text starting at or below the plate's top is recoloured black to stand out on the white
        // panel; legends above it keep their own styles.
        foreach (var e in a.Where(e=>e.Kind=="Text" && e.Y>=990)) e.Style="Black";
      }
      return a;
    }

    /// <summary>
    /// Errors are thrown before anything is changed, so a failed conversion leaves the state as it
    /// was. On success the generated elements become the stored ones, and later Elements calls
    /// simply copy them.
    /// </summary>
    internal static void MakeFreeform(RoadState s) { if (s.Layout=="Freeform") return; var errors=new List<string>(); var elements=Elements(s,errors); if(errors.Count>0) throw new InvalidOperationException(String.Join("\n",errors)); s.SignElements.Clear(); s.SignElements.AddRange(elements); s.Layout="Freeform"; }
  }

}
