/*
 * Supplies the layout names, default text and element placement for the information kinds
 * HighwayInfo, LaneInfo and Facility. SignDesign appends the extra warnings and restrictions here
 * to its own menus and calls Defaults from Initialize once the layout is set. It also calls
 * Elements first, so this class builds every informational sign. Elements uses a compact
 * arrangement for 640-tall boards and a stacked one otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KerbinHighways {

  // Separated from the legacy family menus: special information, lane and
  // facility signs.
  static class SignExpansion {
    internal static readonly string[] Highway = { "End of motorway", "Services ahead", "Services at next exit", "Next services distance", "Emergency telephone", "Emergency refuge", "Exit chevron board", "Motorway entrance information" };
    internal static readonly string[] Lanes = { "Left lane ends", "Right lane ends", "Lane gained", "Merging traffic from left", "Merging traffic from right", "Crawler lane" };
    internal static readonly string[] Facilities = { "Parking", "Fuel", "Charging", "Food", "Toilets", "Motel", "Information", "Combined services" };
    internal static readonly string[] Warnings = { "Double bend left","Double bend right","Road narrows left","Road narrows right","Road narrows both sides","Two-way traffic","Traffic lights","Queues ahead","Crosswinds","Low-flying aircraft" };
    internal static readonly string[] Restrictions = { "No overtaking","No U-turn","No left turn","No right turn","No stopping","No parking","No motor vehicles","Goods vehicles prohibited" };
    /// <summary>
    /// These are the symbols allowed in a facilities row. Unlike Facilities, the list has no
    /// Combined services entry; that layout is drawn with the Information symbol.
    /// </summary>
    internal static readonly string[] FacilitySymbols = { "Parking", "Fuel", "Charging", "Food", "Toilets", "Motel", "Information" };

    internal static bool IsInformation(string kind) { return kind=="HighwayInfo"||kind=="LaneInfo"||kind=="Facility"; }
    /// <summary>
    /// Reads s.Layout, so it must run after the layout is chosen. Later assignments overwrite
    /// earlier ones, so the last matching rule wins.
    /// </summary>
    internal static void Defaults(RoadState s) {
      if (!IsInformation(s.SignKind)) return;
      // Default heading: Motorway entrance information gives Motorway, Combined services gives
      // Kerbin Services, and any layout starting with Services gives Services. Every other layout
      // uses its own name.
      s.Background="Blue"; s.Destinations=s.Layout=="Motorway entrance information"?"Motorway":s.Layout=="Combined services"?"Kerbin Services":s.Layout.StartsWith("Services")?"Services":s.Layout;
      s.Distance="1 mile"; s.Supplement=""; s.Route="K1"; s.Facilities="Parking,Fuel,Charging,Food,Toilets,Motel,Information";
      if (s.SignKind=="LaneInfo") { s.Destinations=s.Layout; s.Distance="400 yards"; }
      if (s.Layout=="End of motorway") { s.Destinations="End of motorway"; s.Distance=""; }
      if (s.Layout=="Services at next exit") s.Distance="Next exit";
      if (s.Layout=="Next services distance") { s.Destinations="Next services"; s.Distance="24 miles"; }
      if (s.Layout=="Emergency telephone"||s.Layout=="Emergency refuge") s.Distance="SOS";
      if (s.Layout=="Emergency telephone") s.Destinations="Emergency\ntelephone";
      if (s.Layout=="Emergency refuge") s.Destinations="Emergency\nrefuge";
      // Breaks the heading before from: Merging traffic from left becomes Merging traffic, then
      // from left on the next line.
      if (s.Layout.StartsWith("Merging traffic")) s.Destinations=s.Layout.Replace(" from ","\nfrom ");
      // Facility signs reset distance and heading, whatever earlier rules set.
      if (s.SignKind=="Facility") { s.Distance="Next exit"; s.Destinations=s.Layout=="Combined services"?"Kerbin Services":s.Layout; }
      // The chevrons are the arrow; this board carries no destination text.
      if (s.Layout=="Exit chevron board") { s.Destinations=""; s.Distance=""; }
    }
    /// <summary>
    /// Returns false with an empty list for non-information kinds, so SignDesign builds those
    /// itself. Otherwise it always returns true, with any problems added to errors.
    /// </summary>
    internal static bool Elements(RoadState s,List<string> errors,out List<SignElement> a) {
      a=new List<SignElement>(); if (!IsInformation(s.SignKind)) return false;
      // Wide boards place a symbol tile at the top left, with heading and distance beside it, an
      // optional facilities row, and the supplement along the bottom.
      if (SignDesign.Height(s)==640) {
        if (s.Layout=="Exit chevron board") { a.Add(SignDesign.Symbol("Exit chevrons",90,75,830,430)); a.Add(SignDesign.Text(s.Supplement,65,515,890,.5f,"Text","Centre")); return true; }
        // Facility signs show their layout's own symbol, with Combined services using Information.
        // The emergency layouts get Telephone or Refuge, and all the others get Motorway.
        string sym=s.SignKind=="Facility"?s.Layout=="Combined services"?"Information":s.Layout:s.Layout=="Emergency telephone"?"Telephone":s.Layout=="Emergency refuge"?"Refuge":"Motorway";
        // End of motorway overlays a slash on the same square.
        a.Add(SignDesign.Symbol(sym,65,65,235,235)); if (s.Layout=="End of motorway") a.Add(SignDesign.Symbol("Motorway end slash",65,65,235,235));
        a.Add(SignDesign.Text(s.Destinations,345,70,610,.62f)); a.Add(SignDesign.Text(s.Distance,345,205,610,.72f));
        if (s.Layout.StartsWith("Services")||s.Layout=="Next services distance"||s.Layout=="Combined services") {
          // Splits on commas, trims and drops blanks, so Parking, Fuel,,Food gives three names.
          // More than seven names is reported, and only the first seven are considered.
          string[] fs=(s.Facilities??"").Split(',').Select(v=>v.Trim()).Where(v=>v.Length>0).ToArray(); if(fs.Length>7) errors.Add("Facilities: maximum 7 symbols.");
          // Unknown names are reported and skipped but keep their slot, leaving a 110-unit gap in
          // the row.
          for(int i=0;i<Math.Min(7,fs.Length);i++) { if(!FacilitySymbols.Contains(fs[i])) errors.Add("Unknown facility: "+fs[i]+". Choose Parking, Fuel, Charging, Food, Toilets, Motel or Information."); else a.Add(SignDesign.Symbol(fs[i],65+i*110,360,100,100)); }
        }
        if (s.Layout=="Services at next exit") a.Add(SignDesign.Arrow(860,360,100,100,-135));
        a.Add(SignDesign.Text(s.Supplement,65,515,890,.5f,"Text","Centre"));
      } else {
        // Tall boards stack the heading, a large layout-named symbol, the centred distance and a
        // small supplement.
        a.Add(SignDesign.Text(s.Destinations,65,60,890,.62f)); a.Add(SignDesign.Symbol(s.Layout,130,300,764,650)); a.Add(SignDesign.Text(s.Distance,65,1030,890,.8f,"Text","Centre")); a.Add(SignDesign.Text(s.Supplement,65,1160,890,.4f,"Text","Centre"));
      }
      return true;
    }
  }
}
