/*
 * Computes the text fields of the legacy direction boards as labelled positions, widths, fonts and
 * scales, which SignDesign.Elements turns into text elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KSP.UI.Screens;

namespace KerbinHighways {
  sealed class SignTextField { internal string Label,Text,Font; internal int X,Y,Width; internal float Scale=1f; }

  // Pure sign geometry for the legacy direction layouts.
  static class SignLayout {
    /// <summary>
    /// A route whose first character after leading spaces is A, B, K or M in either case, or which
    /// contains (M) in any case, uses the Motorway font. So A52 and K1 qualify; anything else gets
    /// the given transport font.
    /// </summary>
    internal static string RouteFont(string route,string transport) { string r=(route??"").TrimStart(); return r.Length>0&&"AaBbKkMm".IndexOf(r[0])>=0 || (route??"").IndexOf("(M)",StringComparison.OrdinalIgnoreCase)>=0?"Motorway":transport; }
    internal static List<SignTextField> Fields(RoadState state,List<string> errors) {
      // White boards use the heavier transport face.
      var fields=new List<SignTextField>(); string transport=state.Background=="White"?"TransportHeavy":"Transport";
      Action<string,string,int,int,int,string,float> add=(label,text,x,y,width,font,scale)=>fields.Add(new SignTextField{Label=label,Text=text??"",X=x,Y=y,Width=width,Font=font,Scale=scale});
      // Applies the same line rule as SignDesign: line breaks are normalised, an error is added
      // past the maximum and surplus lines are dropped. Each kept line moves down by pitch.
      Action<string,string,int,int,int,int,int,float> lines=(label,text,maximum,x,y,width,pitch,scale)=>{ var ls=(text??"").Replace("\r\n","\n").Replace('\r','\n').Split('\n'); if(ls.Length>maximum)errors.Add(label+": maximum "+maximum+" lines. Shorten this text."); for(int i=0;i<Math.Min(ls.Length,maximum);i++) add(label+" (line "+(i+1)+")",ls[i],x,y+i*pitch,width,transport,scale); };
      // Fork places two columns at x 60 and 560. Other layouts put the ahead text at x 340 for
      // Right exit, clear of its arrow, or x 100 otherwise; Straight omits the exit fields.
      if(state.Layout=="Fork"){ lines("Left fork destinations",state.Destinations,2,60,38,410,110,1); lines("Right fork destinations",state.Exit,2,560,38,400,110,1); add("Left fork route",state.Route,60,280,400,RouteFont(state.Route,transport),1f); add("Right fork route",state.ExitRoute,560,280,400,RouteFont(state.ExitRoute,transport),1f); }
      else { bool right=state.Layout=="Right exit"; int ahead=right?340:100; lines("Straight-ahead destinations",state.Destinations,3,ahead,38,650,110,1); add("Straight-ahead route",state.Route,ahead,370,650,RouteFont(state.Route,transport),1.05f); if(state.Layout!="Straight") { lines("Exit destinations",state.Exit,2,right?380:65,530,570,106,.85f); add("Exit route",state.ExitRoute,right?660:65,790,300,RouteFont(state.ExitRoute,transport),.95f); } }
      return fields;
    }
  }
}
