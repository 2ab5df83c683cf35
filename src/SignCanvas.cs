/*
 * Rasterises a road sign into a flat Color32 array of fixed width 1024 and a height from
 * SignDesign. Render is the entry point: it builds a canvas filled with the board colour, draws a
 * border, then draws either a scaled flag image or up to 64 layout elements. Text, symbols, panels
 * and arrows all reduce to polygon, rectangle and circle fills that end in Pixel, which clips to
 * the canvas and blends by alpha. Problems found along the way are gathered into an error list and
 * returned as one newline-joined string, and the pixels are returned either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
#pragma warning disable CS0162

namespace KerbinHighways
{
    internal sealed class SignCanvas
    {
        /// <summary>
        /// Fixed canvas width. Render's bounds check leaves a 24-pixel margin on each side of it:
        /// 24 on the left and 1000 as the right limit.
        /// </summary>
        internal readonly int Width = 1024;
        internal readonly int Height;
        /// <summary>
        /// Row-major, Width * Height entries, with rows stored bottom-first; Pixel does the flip so
        /// that drawing code can treat y as growing downward from the top edge.
        /// </summary>
        internal readonly Color32[] Pixels;
        private readonly Color32 background;
        private readonly Color32 ink;
        private static readonly Color32 White = new Color32(244, 243, 229, 255);
        private static readonly Color32 Black = new Color32(20, 22, 22, 255);
        private static readonly Color32 Red = new Color32(195, 25, 34, 255);
        private static readonly Color32 Blue = new Color32(0, 83, 173, 255);

        internal SignCanvas(RoadState s)
        {
            // Height must be set before Pixels is allocated, because the array size depends on it.
            Height = SignDesign.Height(s);
            Pixels = new Color32[Width * Height];
            // Any background name other than Black, White or Green falls through to Blue.
            background = s.Background == "Black" ? Black :
                         s.Background == "White" ? White :
                         s.Background == "Green" ? new Color32(0,83,59,255) : Blue;
            // Ink contrasts with the board: black only on a white board, white on every other
            // colour.
            ink = s.Background == "White" ? Black : White;
            // Motorway boards start fully transparent, so the area outside the rounded border that
            // Render draws stays see-through; every other kind starts filled with the board
            // colour.
            for (int i = 0; i < Pixels.Length; i++)
                Pixels[i] = s.SignKind == "Motorway" ? new Color32(0, 0, 0, 0) : background;
        }

        /// <summary>
        /// Maps a style name to a colour. An unknown or null name gives the board's ink colour, so
        /// elements with no style still contrast with the board.
        /// </summary>
        private Color32 Colour(string name)
        {
            switch (name)
            {
                case "White": return White;
                case "Black": return Black;
                case "Blue": return Blue;
                case "Green": return new Color32(0,83,59,255);
                case "Red": return Red;
                case "Yellow": return new Color32(250,205,30,255);
                default: return ink;
            }
        }

        /// <summary>
        /// Coordinates outside the canvas are dropped silently, so every shape helper may draw
        /// partly off the edge. For example, with Height 300, y = 0 writes row index 299, the top
        /// row.
        /// </summary>
        private void Pixel(int x, int y, Color32 c)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height) return;
            int i = (Height - 1 - y) * Width + x;
            // An opaque colour overwrites directly. Anything else is mixed linearly with what is
            // already there and stored as opaque, so alpha 0 leaves the pixel as it was. Alpha 128
            // over black, for example, gives about half the colour's channels.
            if (c.a == 255) { Pixels[i] = c; return; }
            Color32 b = Pixels[i];
            float a = c.a / 255f;
            Pixels[i] = new Color32((byte)(b.r * (1 - a) + c.r * a), (byte)(b.g * (1 - a) + c.g * a),
                                    (byte)(b.b * (1 - a) + c.b * a), 255);
        }
        private void Rect(int x, int y, int w, int h, Color32 c)
        {
            // The loop bounds are clipped here as well as in Pixel, so a huge rectangle does not
            // iterate over off-canvas cells. A width or height of zero or less draws nothing.
            for (int yy = Math.Max(0, y); yy < Math.Min(Height, y + h); yy++)
                for (int xx = Math.Max(0, x); xx < Math.Min(Width, x + w); xx++) Pixel(xx, yy, c);
        }
        private void Poly(IEnumerable<Vector2> values, Color32 c)
        {
            PolyContours(new[] { values }, c);
        }

        /// <summary>
        /// Scanline fill with the even-odd rule over every contour together, so an inner contour
        /// inside an outer one cuts a hole. The input must hold at least one point, because Min and
        /// Max are taken over all points.
        /// </summary>
        private void PolyContours(IEnumerable<IEnumerable<Vector2>> values, Color32 c)
        {
            var contours = values.Select(v => v.ToArray()).ToArray();
            var all = contours.SelectMany(v => v).ToArray();
            int y0 = Math.Max(0, (int)Math.Floor(all.Min(p => p.y)));
            // Rows run from the floor of the lowest y to the ceiling of the highest y, clipped to
            // the canvas.
            for (int y1 = Math.Min(Height - 1, (int)Math.Ceiling(all.Max(p => p.y))), y = y0; y <= y1; y++)
            {
                var xs = new List<float>();
                foreach (var v in contours)
                    for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
                        if (v[i].y > y != v[j].y > y) xs.Add(v[i].x + (y - v[i].y) * (v[j].x - v[i].x) / (v[j].y - v[i].y));
                xs.Sort();
                // Sorted crossings are filled in pairs. A triangle (0,0),(10,0),(5,10) at y = 5
                // crosses at 2.5 and 7.5, giving Rect(2, 5, 6, 1): pixels 2 to 7 inclusive.
                for (int i = 0; i + 1 < xs.Count; i += 2) Rect((int)xs[i], y, (int)(xs[i + 1] - xs[i]) + 1, 1, c);
            }
        }
        /// <summary>
        /// Builds a filled rounded rectangle from a horizontal band inset by the radius, a vertical
        /// band inset by the radius, and four corner discs centred one radius in from each corner.
        /// </summary>
        private void RoundRect(int x, int y, int w, int h, int radius, Color32 c)
        {
            Rect(x + radius, y, w - 2 * radius, h, c);
            Rect(x, y + radius, w, h - 2 * radius, c);
            Circle(x + radius, y + radius, radius, c);
            Circle(x + w - radius, y + radius, radius, c);
            Circle(x + radius, y + h - radius, radius, c);
            Circle(x + w - radius, y + h - radius, radius, c);
        }
        /// <summary>
        /// For each row the half-chord is d = sqrt(r² − dy²). With r = 10 and a row 6 from the
        /// centre, d = 8, so 17 pixels centred on x are filled. The Max(0, …) guard stops rows past
        /// the rim from taking the square root of a negative.
        /// </summary>
        private void Circle(float x, float y, float radius, Color32 c)
        {
            for (int yy = Math.Max(0, (int)(y - radius)); yy < Math.Min(Height, y + radius + 1); yy++)
            {
                float d = (float)Math.Sqrt(Math.Max(0, radius * radius - (yy - y) * (yy - y)));
                Rect((int)(x - d), yy, (int)(2 * d) + 1, 1, c);
            }
        }
        private void Line(Vector2 a, Vector2 b, float width, Color32 c)
        {
            // The unit normal scaled to half the width offsets both ends. Unity returns a zero
            // vector when normalising a zero-length segment, so a point-like line still draws its
            // two round caps.
            var n = new Vector2(-(b - a).y, (b - a).x).normalized * width * 0.5f;
            // The quad gives the straight body and the two discs round off both ends.
            Poly(new[] { a + n, b + n, b - n, a - n }, c); Circle(a.x, a.y, width * 0.5f, c); Circle(b.x, b.y, width * 0.5f, c);
        }
        private void Arrow(Vector2 a, Vector2 b, float width, Color32 c)
        {
            // Seven-point outline: a shaft of half-width 0.38·width from a up to the head base h,
            // which sits 1.4·width back from the tip b, then barbs of half-width 0.85·width that
            // meet at b. The length a–b should exceed 1.4·width, or the head base falls behind the
            // tail.
            var d = (b - a).normalized;
            var n = new Vector2(-d.y, d.x);
            var h = b - d * width * 1.4f;
            Poly(new[] { a - n * width * 0.38f, h - n * width * 0.38f, h - n * width * 0.85f, b,
                         h + n * width * 0.85f, h + n * width * 0.38f, a + n * width * 0.38f }, c);
        }

        /// <summary>
        /// Two passes per line: first measure with the atlas metrics and validate, then draw glyph
        /// by glyph. A failing line is skipped with an error, and the following lines are still
        /// tried.
        /// </summary>
        private void Text(SignElement e, Func<string, GlyphAtlas> fonts, RoadState s, List<string> errors)
        {
            // Route elements take their family from SignLayout.RouteFont, with the heavy face as
            // the suggestion on white boards. Other text uses the heavy face for Black style or
            // any white board.
            string family = e.Kind == "Route" ? SignLayout.RouteFont(e.Text, s.Background == "White" ? "TransportHeavy" : "Transport")
                : (e.Style == "Black" || s.Background == "White" ? "TransportHeavy" : "Transport");
            GlyphAtlas atlas = fonts(family);
            // A null text counts as empty. CRLF and lone CR are turned into LF first, so each
            // style of line break splits exactly once.
            string[] lines = (e.Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            float scale = e.Size;
            for (int l = 0; l < lines.Length; l++)
            {
                string line = lines[l];
                float width = 0f, inkEdge = 0f;
                bool known = true;
                foreach (char c in line)
                {
                    Glyph g;
                    if (!atlas.Glyphs.TryGetValue(c, out g))
                    {
                        errors.Add("Text: this font does not contain '" + c + "'. Replace that character.");
                        known = false;
                        break;
                    }
                    // inkEdge tracks how far the glyph shapes reach to the right, which can go
                    // past the summed advances. The larger of the two is used for fitting and
                    // alignment.
                    inkEdge = Math.Max(inkEdge, width + g.InkRight * scale);
                    width += g.Advance * scale;
                }
                if (!known) continue;
                float layoutWidth = Math.Max(width, inkEdge);
                if (layoutWidth > e.Width || l * 110 * scale + 144f * scale > e.Height + 0.01f)
                {
                    errors.Add("Text exceeds its fixed-size area. Shorten this text or enlarge its area.");
                    continue;
                }
                // Centre and Right alignment place the measured layout width inside the element's
                // width. Any other value aligns left.
                float x = e.X + (e.Align == "Centre" ? (e.Width - layoutWidth) / 2 : e.Align == "Right" ? e.Width - layoutWidth : 0);
                foreach (char c in line)
                {
                    // Direct indexing is safe here because the measuring pass already found every
                    // character of this line.
                    Glyph g = atlas.Glyphs[c];
                    for (int yy = 0; yy < g.Height * scale; yy++)
                        for (int xx = 0; xx < g.Width * scale; xx++)
                        {
                            // Nearest-neighbour scaling: each destination pixel samples the atlas
                            // cell at the truncated source offset. Samples outside the atlas are
                            // skipped.
                            int sx = g.X + (int)(xx / scale), sy = g.Y + (int)(yy / scale);
                            if (sx >= atlas.Width || sy >= atlas.Height) continue;
                            // The atlas uses the same bottom-first row order as the canvas, so its
                            // rows are flipped the same way. Only the atlas alpha is used, as
                            // coverage for the style colour.
                            byte a = atlas.Pixels[(atlas.Height - 1 - sy) * atlas.Width + sx].a;
                            if (a == 0) continue;
                            Color32 ic = Colour(e.Style); ic.a = a;
                            Pixel((int)x + xx, e.Y + (int)(l * 110 * scale) + yy, ic);
                        }
                    x += g.Advance * scale;
                }
            }
        }

        /// <summary>
        /// Maps a 0–1000 design coordinate into the element's box, so x = 500 is the horizontal
        /// centre. The aspect ratio is not kept.
        /// </summary>
        private Vector2 P(SignElement e, float x, float y)
        {
            return new Vector2(e.X + x * e.Width / 1000f, e.Y + y * e.Height / 1000f);
        }
        /// <summary>
        /// S, A and D scale stroke widths and radii by the element's shorter side, so strokes keep
        /// their thickness when the box is stretched and positions do not.
        /// </summary>
        private void S(SignElement e, float x, float y, float u, float v, float w, Color32 c)
        {
            Line(P(e, x, y), P(e, u, v), w * Math.Min(e.Width, e.Height) / 1000f, c);
        }
        private void A(SignElement e, float x, float y, float u, float v, float w, Color32 c)
        {
            Arrow(P(e, x, y), P(e, u, v), w * Math.Min(e.Width, e.Height) / 1000f, c);
        }
        private void D(SignElement e, float x, float y, float r, Color32 c)
        {
            Vector2 p = P(e, x, y);
            Circle(p.x, p.y, r * Math.Min(e.Width, e.Height) / 1000f, c);
        }
        private void Poly(SignElement e, float[] v, Color32 c)
        {
            Poly(Enumerable.Range(0, v.Length / 2).Select(i => P(e, v[2 * i], v[2 * i + 1])), c);
        }

        /// <summary>
        /// Draws the sign-class backing first (red triangle with a white inner triangle, red ring
        /// with a white disc, or a blue disc) and picks a contrasting ink. Then it lets
        /// ExpandedSymbol draw the pictogram, and falls back to the built-in names only when that
        /// returns false. An unmatched name leaves just the backing.
        /// </summary>
        private void Symbol(SignElement e)
        {
            float k = Math.Min(e.Width, e.Height) / 1000f;
            Color32 ink = Colour(e.Style);
            string name = e.Text;
            if (SignDesign.Warning.Contains(name))
            {
                Poly(e, new[] { 500f,0f, 0f,1000f, 1000f,1000f }, Red);
                Poly(e, new[] { 500f,155f, 135f,925f, 865f,925f }, White);
                ink = Black;
            }
            else if (SignDesign.Regulatory.Contains(name))
            {
                // No entry gets a solid red disc with no white inner disc. End limit uses a white
                // outer disc, so its ring matches its inside.
                D(e, 500, 500, 500, name == "No entry" ? Red : name == "End limit" ? White : Red);
                if (name != "No entry") D(e, 500, 500, 390, White);
                ink = Black;
            }
            else if (SignDesign.Mandatory.Contains(name))
            {
                D(e, 500, 500, 500, Blue);
                ink = White;
            }
            // Any name handled by ExpandedSymbol wins over the same name in the chain below, and
            // the chain is never reached for it.
            if (ExpandedSymbol(e)) return;
            if (name == "Motorway")
            {
                // Unlike P, the motorway glyph is fitted into a centred square of the shorter
                // side, so its proportions are kept in a non-square box.
                float side = Math.Min(e.Width, e.Height);
                float x0 = e.X + (e.Width - side) / 2;
                float y0 = e.Y + (e.Height - side) / 2;
                // Each entry of MotorwaySymbol.Paths is filled as its own multi-contour shape, so
                // holes inside one entry come out by the even-odd rule.
                foreach (var contour in MotorwaySymbol.Paths)
                    PolyContours(contour.Select(v => v.Select(p => new Vector2(x0 + p.x * side / 1000f,
                                                                              y0 + p.y * side / 1000f))), ink);
            }
            else if (name == "Stop") { Poly(Enumerable.Range(0,8).Select(i => P(e,500+535*(float)Math.Cos((i*45+22.5)*Math.PI/180),500+535*(float)Math.Sin((i*45+22.5)*Math.PI/180))), White); Poly(Enumerable.Range(0,8).Select(i => P(e,500+500*(float)Math.Cos((i*45+22.5)*Math.PI/180),500+500*(float)Math.Sin((i*45+22.5)*Math.PI/180))), Red); }
            else if (name == "Give way") { Poly(e, new[] { 0f,0f, 1000f,0f, 500f,1000f }, Red); Poly(e, new[] { 140f,85f, 860f,85f, 500f,810f }, White); }
            else if (name == "No entry") Poly(e, new[] { 170f,390f, 830f,390f, 830f,610f, 170f,610f }, White);
            else if (name == "End limit") Poly(e, new[] { 112f,815f, 815f,112f, 935f,232f, 232f,935f }, Black);
            else if (name == "Keep left") A(e,710,290,285,715,150,ink);
            else if (name == "Keep right") A(e,290,290,715,715,150,ink);
            else if (name == "Height limit") { A(e,500,115,500,275,70,ink); A(e,500,885,500,725,70,ink); }
            else if (name == "Width limit") { A(e,110,500,260,500,70,ink); A(e,890,500,740,500,70,ink); }
            else if (name == "Bend left") { S(e,590,850,590,650,75,ink); S(e,590,650,430,580,75,ink); A(e,430,580,360,580,60,ink); }
            else if (name == "Bend right") { S(e,410,850,410,650,75,ink); S(e,410,650,570,580,75,ink); A(e,570,580,640,580,60,ink); }
            else if (name == "Crossroads") { S(e,500,850,500,390,90,ink); S(e,345,650,655,650,70,ink); }
            else if (name == "T junction") { S(e,500,850,500,600,90,ink); S(e,380,600,620,600,80,ink); }
            else if (name == "Roundabout warning") for (int i = 0; i < 3; i++) { Vector2 ctr = P(e,500,690); float rr = 155*k; double a0 = (i*120-105)*Math.PI/180, a1 = (i*120-20)*Math.PI/180; var arc = new List<Vector2>(); for(int j=0;j<=24;j++){double a=a0+(a1-a0)*j/24;arc.Add(ctr+new Vector2((float)Math.Cos(a),(float)Math.Sin(a))*(rr+30*k));} for(int j=24;j>=0;j--){double a=a0+(a1-a0)*j/24;arc.Add(ctr+new Vector2((float)Math.Cos(a),(float)Math.Sin(a))*(rr-30*k));} Poly(arc, ink); Vector2 head=ctr+new Vector2((float)Math.Cos(a1),(float)Math.Sin(a1))*rr; Vector2 u=new Vector2(-(float)Math.Sin(a1),(float)Math.Cos(a1)),v=new Vector2((float)Math.Cos(a1),(float)Math.Sin(a1)); Poly(new[]{head+u*65*k, head-u*25*k+v*65*k, head-u*25*k-v*65*k}, ink); }
            else if (name == "Steep hill") Poly(e, new[] { 260f,855f, 690f,855f, 690f,690f }, ink);
            else if (name == "Low bridge") { S(e,350,830,350,700,60,ink); S(e,650,830,650,700,60,ink); S(e,350,700,500,550,60,ink); S(e,500,550,650,700,60,ink); A(e,500,690,500,800,60,ink); }
            else if (name == "Roundabout diagram") { D(e,500,600,170,ink); D(e,500,600,105,background); Poly(e,new[]{467f,980f,533f,980f,533f,750f,467f,750f},ink); A(e,500,430,500,25,65,ink); A(e,330,600,25,600,65,ink); A(e,670,600,975,600,65,ink); }
            else if (name == "Slash") S(e,100,900,900,100,140,ink);
        }

        /// <summary>
        /// Second symbol table with its own local copies of the P, S, A and D helpers. It returns
        /// true when it drew the named symbol and false otherwise, so Symbol can continue. Warning
        /// and restriction names are always drawn in black, whatever the style.
        /// </summary>
        private bool ExpandedSymbol(SignElement e)
        {
            string n = e.Text;
            bool warn = SignExpansion.Warnings.Contains(n);
            bool reg = SignExpansion.Restrictions.Contains(n);
            bool lane = SignExpansion.Lanes.Contains(n);
            Func<float,float,Vector2> p = (x, y) => new Vector2(e.X + x * e.Width / 1000f, e.Y + y * e.Height / 1000f);
            float k = Math.Min(e.Width, e.Height) / 1000f;
            Color32 ink = warn || reg ? Black : Colour(e.Style);
            Action<float[],Color32> poly = (v,col) => Poly(Enumerable.Range(0,v.Length/2).Select(i=>p(v[2*i],v[2*i+1])),col);
            Action<float,float,float,float,float,Color32> line = (x,y,u,v,w,col)=>Line(p(x,y),p(u,v),w*k,col);
            Action<float,float,float,float,float,Color32> arrow = (x,y,u,v,w,col)=>Arrow(p(x,y),p(u,v),w*k,col);
            Action<float,float,float,Color32> disc = (x,y,r,col)=>Circle(p(x,y).x,p(x,y).y,r*k,col);
            // Generic vehicle side view in a w×h box: a six-point body over the top 85% of the
            // box, and two wheels centred on its bottom edge at 18% and 82% of the width.
            Action<float,float,float,float,Color32> vehicle = (x,y,w,h,col)=>
            {
                poly(new[]{x,y+h*.35f,x+w*.15f,y,x+w*.8f,y,x+w,y+h*.35f,x+w,y+h*.85f,x,y+h*.85f},col);
                disc(x+w*.18f,y+h*.85f,h*.16f,col); disc(x+w*.82f,y+h*.85f,h*.16f,col);
            };
            if (lane)
            {
                // Only the two listed names count as left-hand. Every other lane name that reaches
                // the mirrored drawing below is drawn right-handed.
                bool left = n=="Left lane ends" || n=="Merging traffic from left";
                if (n=="Crawler lane" || n=="Lane gained")
                {
                    // These two names share one drawing, a straight lane with a branch that splits
                    // off. Crawler lane adds a small truck at the lower left.
                    arrow(610,920,610,90,70,ink);line(610,650,330,430,55,ink);arrow(330,430,330,90,70,ink);
                    if(n=="Crawler lane"){poly(new float[]{180,720,290,720,290,875,180,875},ink);poly(new float[]{300,780,350,780,385,825,385,875,300,875},ink);disc(210,895,25,ink);disc(350,895,25,ink);}
                    return true;
                }
                // x is the through lane and farX is the lane that merges or ends. Swapping 330 and
                // 670 mirrors the whole drawing.
                float x=left?670:330,farX=left?330:670;
                arrow(x,920,x,90,70,ink);line(farX,920,farX,600,55,ink);arrow(farX,600,x,280,70,ink);
                return true;
            }
            if(n=="Double bend left"||n=="Double bend right")
            {
                // The mirrored pair swaps the two column positions, so the zig-zag leans the
                // opposite way.
                bool right=n.EndsWith("right");float a=right?420:580,b=right?580:420;
                line(a,850,a,760,72,ink);line(a,760,b,650,72,ink);line(b,650,b,545,72,ink);arrow(b,545,a,450,65,ink);return true;
            }
            if(n=="Road narrows left"||n=="Road narrows right"||n=="Road narrows both sides")
            {
                // Both sides narrow unless the name says the opposite side. A side that does not
                // narrow keeps a vertical second segment, 350 → 350 or 650 → 650.
                bool left=n!="Road narrows right",right=n!="Road narrows left";
                line(350,860,350,720,65,ink);line(350,720,left?445:350,560,65,ink);line(650,860,650,720,65,ink);line(650,720,right?555:650,560,65,ink);return true;
            }
            if(n=="Two-way traffic")
            {
                arrow(400,845,400,470,75,ink);arrow(600,470,600,845,75,ink);return true;
            }
            if(n=="Traffic lights")
            {
                poly(new float[]{430,440,570,440,570,875,430,875},ink);disc(500,515,48,Red);disc(500,655,48,new Color32(245,180,20,255));disc(500,795,48,new Color32(0,130,70,255));return true;
            }
            if(n=="Queues ahead"){vehicle(365,475,270,90,ink);vehicle(325,635,350,95,ink);vehicle(280,795,440,100,ink);return true;}
            if(n=="Crosswinds")
            {
                line(345,870,345,540,45,ink);poly(new float[]{345,540,700,640,700,740,345,690},ink);
                line(420,565,420,700,28,White);line(540,600,540,720,28,White);line(650,635,650,738,28,White);return true;
            }
            if(n=="Low-flying aircraft")
            {
                poly(new float[]{490,420,535,420,555,610,735,735,735,780,555,715,550,825,610,870,610,900,500,875,390,900,390,870,450,825,445,715,265,780,265,735,465,610},ink);return true;
            }
            if(n=="No overtaking"){vehicle(190,340,260,320,Red);vehicle(550,340,260,320,Black);return true;}
            if(n=="No left turn"||n=="No right turn")
            {
                // The red bar from upper left to lower right is drawn last, so it lies over the
                // turn arrow.
                line(500,790,500,460,85,ink);arrow(500,460,n=="No left turn"?250:750,460,100,ink);poly(new float[]{185,250,250,185,815,750,750,815},Red);return true;
            }
            if(n=="No U-turn")
            {
                line(330,770,330,380,70,ink);line(330,380,500,290,70,ink);line(500,290,670,380,70,ink);arrow(670,380,670,770,85,ink);poly(new float[]{185,250,250,185,815,750,750,815},Red);return true;
            }
            if(n=="No parking"||n=="No stopping")
            {
                // The blue disc is drawn inside the red disc that Symbol lays down for regulatory
                // names, which leaves the red ring. No stopping adds the second diagonal to form a
                // cross.
                disc(500,500,390,Blue);line(220,220,780,780,65,Red);if(n=="No stopping")line(220,780,780,220,65,Red);return true;
            }
            if(n=="No motor vehicles")
            {
                vehicle(300,230,400,240,ink);disc(330,680,85,ink);disc(670,680,85,ink);line(330,680,500,550,35,ink);line(500,550,670,680,35,ink);line(430,570,600,570,35,ink);return true;
            }
            if(n=="Goods vehicles prohibited")
            {
                poly(new float[]{230,350,590,350,590,650,230,650},ink);poly(new float[]{610,460,720,460,800,565,800,650,610,650},ink);disc(330,690,65,ink);disc(690,690,65,ink);return true;
            }
            if(n=="Telephone")
            {
                poly(new float[]{230,150,400,100,480,340,355,400,600,650,660,530,900,610,850,790,720,890,550,820,180,450,110,280},ink);return true;
            }
            if(n=="Refuge")
            {
                // Filling a background-coloured square inside an ink square gives an outlined
                // frame.
                poly(new float[]{150,180,850,180,850,820,150,820},ink);poly(new float[]{220,250,780,250,780,750,220,750},background);line(500,740,500,340,70,ink);arrow(500,340,700,340,80,ink);return true;
            }
            if(n=="Exit chevrons")
            {
                for(int i=0;i<3;i++) poly(new float[]{180+i*260,100,40+i*260,500,180+i*260,900,300+i*260,900,160+i*260,500,300+i*260,100},ink);return true;
            }
            if(n=="Motorway end slash"){poly(new float[]{80,810,810,80,930,200,200,930},Red);return true;}
            // The background-coloured rectangle cuts the counter of the P out of the filled bowl.
            if(n=="Parking"){poly(new float[]{240,120,420,120,420,880,240,880},ink);poly(new float[]{420,120,700,120,820,240,820,470,700,590,420,590},ink);poly(new float[]{420,270,650,270,650,440,420,440},background);return true;}
            if(n=="Fuel"){poly(new float[]{180,170,600,170,600,840,180,840},ink);poly(new float[]{250,240,530,240,530,450,250,450},background);line(600,400,760,520,65,ink);line(760,520,760,780,65,ink);line(760,780,850,780,65,ink);line(850,780,850,300,65,ink);line(850,300,740,170,65,ink);return true;}
            if(n=="Charging"){poly(new float[]{480,70,190,560,460,560,370,930,810,380,550,380,640,70},ink);return true;}
            if(n=="Food"){line(300,120,300,870,80,ink);line(170,120,170,380,55,ink);line(430,120,430,380,55,ink);line(170,380,430,380,65,ink);poly(new float[]{670,120,780,120,780,870,670,870,670,530,560,530,560,320},ink);return true;}
            if(n=="Toilets"){disc(290,180,85,ink);disc(710,180,85,ink);poly(new float[]{210,310,370,310,370,650,335,650,335,910,245,910,245,650,210,650},ink);poly(new float[]{660,310,760,310,900,700,760,700,760,910,660,910,660,700,520,700},ink);return true;}
            if(n=="Motel"){line(120,180,120,870,70,ink);line(120,730,880,730,70,ink);line(880,480,880,870,70,ink);disc(280,480,90,ink);poly(new float[]{420,390,780,390,850,480,850,670,420,670},ink);return true;}
            if(n=="Information"){disc(500,160,90,ink);poly(new float[]{420,340,580,340,580,880,420,880},ink);return true;}
            return false;
        }

        /// <summary>
        /// Static entry point. It returns the pixel array even when errors are found, and overflow
        /// is an empty string when nothing failed. Repeated messages are removed before joining, so
        /// an error that hits many elements is reported once.
        /// </summary>
        internal static Color32[] Render(RoadState s, Func<string, GlyphAtlas> fonts, SignBitmap flag, out string overflow)
        {
            SignCanvas c = new SignCanvas(s);
            var errors = new List<string>();
            // Borders are drawn for every kind except the five pictogram kinds, and for any sign
            // in flag mode. Pictogram kinds get their shape from the symbol drawing instead.
            if (!new[] { "Warning", "Regulatory", "Mandatory", "Stop", "GiveWay" }.Contains(s.SignKind) || s.FlagMode)
            {
                if (s.SignKind == "Motorway")
                {
                    // Ink-coloured outer rounded rectangle with an 8-pixel margin, then the board
                    // colour inset a further 28 pixels. The 28-pixel ring of ink left between them
                    // is the border.
                    c.RoundRect(8, 8, 1008, c.Height - 16, 68, c.ink);
                    c.RoundRect(36, 36, 952, c.Height - 72, 40, c.background);
                }
                else
                {
                    // Same layering with square corners: a 16-pixel ink border inside an 8-pixel
                    // margin.
                    c.Rect(8, 8, 1008, c.Height - 16, c.ink);
                    c.Rect(24, 24, 976, c.Height - 48, c.background);
                }
            }
            if (s.FlagMode)
            {
                if (flag == null) errors.Add("Flag image is missing. Choose an installed flag texture.");
                else
                {
                    // Fits the flag into 944 × (Height − 80), a 40-pixel margin on each side,
                    // keeping its aspect ratio. A 200×100 flag on a 400-high canvas, for example,
                    // gets min(4.72, 3.2) = 3.2, so it is drawn at 640×320.
                    float scale = Math.Min(944f / flag.Width, (c.Height - 80f) / flag.Height);
                    int width = (int)(flag.Width * scale), height = (int)(flag.Height * scale);
                    int left = (c.Width - width) / 2, bottom = (c.Height - height) / 2;
                    for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                        c.Pixel(x + left, y + bottom, flag.Pixels[(flag.Height - 1 - (int)(y / scale)) * flag.Width + (int)(x / scale)]);
                }
            }
            else
            {
                var elements = SignDesign.Elements(s, errors);
                // Elements past the 64th are reported once and never drawn.
                if (elements.Count > 64) errors.Add("A sign supports up to 64 elements.");
                foreach (SignElement e in elements.Take(64))
                {
                    // Elements must lie inside the 24-pixel inner margin. The long casts stop X +
                    // Width from overflowing int and slipping past the check.
                    if (e.X < 24 || e.Y < 24 || e.Width <= 0 || e.Height <= 0 || (long)e.X + e.Width > 1000 || (long)e.Y + e.Height > c.Height - 24)
                    {
                        errors.Add("An element is outside the board bounds. Move it inside the border.");
                        continue;
                    }
                    // The size check is applied to every element kind, not only text. A NaN or
                    // infinite size would otherwise pass both range comparisons.
                    if (float.IsNaN(e.Size) || float.IsInfinity(e.Size) || e.Size < 0.25f || e.Size > 4f)
                    {
                        errors.Add("Text size must be between 0.25 and 4.");
                        continue;
                    }
                    if (e.Kind == "Text" || e.Kind == "Route") c.Text(e, fonts, s, errors);
                    else if (e.Kind == "Panel") c.Rect(e.X, e.Y, e.Width, e.Height, c.Colour(e.Style));
                    else if (e.Kind == "Symbol") c.Symbol(e);
                    else if (e.Kind == "Arrow")
                    {
                        // The angle is in degrees and d is its unit direction. With the canvas's
                        // downward y, positive angles turn clockwise on the finished image.
                        float r = e.Angle * (float)Math.PI / 180f;
                        Vector2 d = new Vector2((float)Math.Cos(r), (float)Math.Sin(r));
                        Vector2 ctr = new Vector2(e.X + e.Width / 2f, e.Y + e.Height / 2f);
                        // Chord is the length of the line through the centre along d, from edge to
                        // edge. An axis that is nearly zero is left out so there is no divide by
                        // zero. The arrow spans 80% of that length.
                        float chord = Math.Min(Math.Abs(d.x) > 0.001 ? e.Width / Math.Abs(d.x) : float.MaxValue,
                                              Math.Abs(d.y) > 0.001 ? e.Height / Math.Abs(d.y) : float.MaxValue);
                        // The arrow width is capped at 40% of the shorter side and at 22% of chord,
                        // so the head stays inside the box.
                        float wid = Math.Min(Math.Min(e.Width, e.Height) * .4f, chord * .22f);
                        c.Arrow(ctr - d * chord * .4f, ctr + d * chord * .4f, wid, c.Colour(e.Style));
                    }
                    else
                        errors.Add("Unknown sign element: " + e.Kind);
                }
                // The countdown check runs after drawing and only adds a message. The value must
                // be a whole number from 1 to 3.
                if (s.Layout == "Countdown" && (Numbers.D(s.SignValue, 0) < 1 || Numbers.D(s.SignValue, 0) > 3 || Numbers.D(s.SignValue, 0) % 1 != 0))
                    errors.Add("Countdown bars must be 1, 2 or 3.");
            }
            overflow = string.Join("\n", errors.Distinct().ToArray());
            return c.Pixels;
        }
    }
}
