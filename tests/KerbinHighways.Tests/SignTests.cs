/*
 * Drives sign and lamp pieces through the editor GUI via fixture commands, then reads the painted
 * sign face pixel by pixel and the lamp lens's emissive colour. The other tests work directly on
 * RoadState objects with a fake 40 px font. They cover the fixed layouts' fields, the freeform
 * canvas checks, preset expansion, saving of elements, the appearance key that decides repainting,
 * and lighting by local sun. Each in-game test places its piece, works inside try and deletes it
 * in finally. Remove acts on whatever the editor has selected, so the placed piece must still be
 * selected at that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    [Collection("host")]
    public sealed class SignTests
    {
        readonly HostFixture fixture;
        public SignTests(HostFixture fixture) { this.fixture = fixture; }
        string R(string command) => fixture.Run(command);

        // Places the piece from the library; the editor then has it selected.
        StaticInstance Place(string search, string piece)
        {
            // Opens the editor with alt+h only when the gui dump lacks its title.
            if (!R("gui").Contains("save-local road editor")) R("key alt+h");
            R("click Library");
            R("set Search " + search);
            R("click " + piece);
            // Takes a snapshot of the UUIDs before placing. Single then returns the one new
            // static, or fails the test if there are none or several.
            var before = new HashSet<string>(StaticDatabase.allStaticInstances.Select(s => s.UUID));
            // The reply must say clicked, which shows the place button was found and pressed.
            Assert.Contains("clicked", R("click Place selected piece"));
            R("wait 2");
            return StaticDatabase.allStaticInstances.Single(s => !before.Contains(s.UUID));
        }

        void Remove() { R("click Delete"); R("click Close"); }

        /// <summary>
        /// Includes inactive children and needs exactly one renderer of that name, then returns its
        /// shared material.
        /// </summary>
        static Material Face(StaticInstance s, string name) => s.gameObject.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == name).sharedMaterial;

        /// <summary>
        /// Rows in the readable pixel array run from the bottom up, so yFromTop is flipped. On a
        /// 1280 px tall face, y 900 from the top is row 379.
        /// </summary>
        static Color32 At(Texture2D t, int x, int yFromTop) => SignPainter.Readable(t)[(t.height - 1 - yFromTop) * t.width + x];

        /// <summary>
        /// Applying the default exit board in green paints a 1024×1280 texture named after the
        /// sign's UUID. A route too long for its area shows the overflow error and disables Apply
        /// until Undo edit restores M1. Reset to applied returns the background choice from White
        /// to the applied Green.
        /// </summary>
        [Fact]
        public void S1_EditSignFromPresetsPaintsTheFaceAndBlocksOverflow()
        {
            var sign = Place("sign", "Sign / Post");
            try
            {
                string gui = R("gui");
                Assert.Contains("SelectionGrid \"Exit board\" = on", gui);
                R("set Destinations / road name Kerbin City");
                R("click Green");
                Assert.Contains("clicked", R("click Apply sign text / image"));
                var texture = (Texture2D)Face(sign, "SignFace").mainTexture;
                Assert.Equal("KHSign_" + sign.UUID, texture.name);
                Assert.Equal(new[] { 1024, 1280 }, new[] { texture.width, texture.height });
                Assert.Equal(new Color32(0, 83, 59, 255), At(texture, 500, 900));

                R("set Route M1 Kerbin Space Centre Research Park and the Coast Road");
                gui = R("gui");
                Assert.Contains("Text exceeds its fixed-size area. Shorten this text or enlarge its area.", gui);
                Assert.Contains("Button \"Apply sign text / image\" disabled", gui);
                R("click Undo edit");
                gui = R("gui");
                Assert.Contains("TextField [Route] = \"M1\"", gui);
                Assert.DoesNotContain("Button \"Apply sign text / image\" disabled", gui);
                R("click White");
                R("click Reset to applied sign");
                Assert.Contains("SelectionGrid \"Green\" = on", R("gui"));
            }
            finally { Remove(); }
        }

        [Fact]
        public void S2_FreeformDesignerAddsOrdersCopiesRemovesAndDrags()
        {
            var sign = Place("sign", "Sign / Post");
            try
            {
                // Copies the preset into freeform, whose element list then shows entry 5 as a J1
                // text.
                R("click Copy this preset into a freeform layout");
                Assert.Contains("SelectionGrid \"5 Text J1\"", R("gui"));
                R("click + Panel");
                // The X field keeps focus with "100" typed; the buttons' results must still stand.
                R("set X 100");
                R("click Centre horizontally");
                R("click Centre vertically");
                R("click Back one");
                R("click Copy element");
                // The list must show panels at entries 5 and 7, and the selected element's X must
                // read 324.
                string gui = R("gui");
                Assert.Contains("SelectionGrid \"5 Panel", gui);
                Assert.Contains("SelectionGrid \"7 Panel", gui);
                Assert.Contains("TextField [X] = \"324\"", gui);
                R("click Remove element");
                gui = R("gui");
                // Drags the panel (312,565 400x150) by 10,5 screen px: 32,16 bitmap px.
                var canvas = System.Text.RegularExpressions.Regex.Match(gui, "Texture \"KHSign_[^\"]*\" \\((\\d+),(\\d+) ");
                int x = int.Parse(canvas.Groups[1].Value) + 160, y = int.Parse(canvas.Groups[2].Value) + 200;
                R("mouse down " + x + " " + y);
                R("mouse drag " + (x + 10) + " " + (y + 5));
                R("mouse up " + (x + 10) + " " + (y + 5));
                gui = R("gui");
                // A 10, 5 screen px drag moves the panel 32, 16 bitmap px, so X goes from 312 to
                // 344 and Y from 565 to 581.
                Assert.Contains("TextField [X] = \"344\"", gui);
                Assert.Contains("TextField [Y] = \"581\"", gui);
                R("click Apply sign text / image");
                var state = HighwaysSave.Current.Roads[sign.UUID];
                Assert.Equal("Freeform", state.Layout);
                Assert.Equal(new[] { "Text", "Text", "Route", "Arrow", "Panel", "Text" }, state.SignElements.Select(e => e.Kind));
                // Elements 4 and 5 sit at X 344 and 65. Pixel 544, 656 falls inside the dragged
                // 400×150 panel, so it must be green.
                Assert.Equal(new[] { 344, 65 }, state.SignElements.Skip(4).Select(e => e.X));
                Assert.Equal(new Color32(0, 83, 59, 255), At((Texture2D)Face(sign, "SignFace").mainTexture, 544, 656));
            }
            finally { Remove(); }
        }

        [Fact]
        public void S3_FlagSignFitsTheChosenFlagOnTheBoard()
        {
            var sign = Place("sign", "Sign / Post");
            try
            {
                // In flag mode the missing-flag error shows and Apply stays disabled until a flag
                // is chosen.
                R("toggle Use a flag image instead of editable text");
                string gui = R("gui");
                Assert.Contains("Flag image is missing. Choose an installed flag texture.", gui);
                Assert.Contains("Button \"Apply sign text / image\" disabled", gui);
                R("click Choose an installed flag");
                R("click Plain");
                Assert.Contains("clicked", R("click Apply sign text / image"));
                // 256x160 scaled by 944/256 gives 944x590, centred: x 40..983, y 345..934.
                var texture = (Texture2D)Face(sign, "SignFace").mainTexture;
                Func<int, int, bool> blue = (x, y) => At(texture, x, y).Equals(new Color32(0, 83, 173, 255));
                // The blue background shows just outside the flag on each edge it is checked on,
                // at y 343, y 936 and x 38. The flag's own pixels show just inside, at y 346, y
                // 933 and x 41.
                Assert.True(blue(512, 343) && !blue(512, 346) && !blue(512, 933) && blue(512, 936) && blue(38, 640) && !blue(41, 640));
            }
            finally { Remove(); }
        }

        /// <summary>
        /// Changing only the lighting keeps the same texture object, while a new background paints
        /// a new white texture. After despawn and activate, the sign is painted again from the
        /// saved state into a new texture that keeps the UUID name and the white colour.
        /// </summary>
        [Fact]
        public void S4_KkSpawnAndUpdatePaintTheSavedSignCachedByAppearance()
        {
            var sign = Place("sign", "Sign / Post");
            try
            {
                var state = HighwaysSave.Current.Roads[sign.UUID];
                var painted = (Texture2D)Face(sign, "SignFace").mainTexture;
                Assert.Equal("KHSign_" + sign.UUID, painted.name);
                state.Lighting = "Off";
                sign.Update();
                Assert.Same(painted, Face(sign, "SignFace").mainTexture);
                state.Background = "White";
                sign.Update();
                var white = (Texture2D)Face(sign, "SignFace").mainTexture;
                Assert.NotSame(painted, white);
                Assert.Equal(new Color32(244, 243, 229, 255), At(white, 500, 900));
                sign.Deactivate(); sign.Despawn(); sign.Activate();
                R("frames 1");
                var respawned = (Texture2D)Face(sign, "SignFace").mainTexture;
                Assert.NotSame(white, respawned);
                Assert.Equal("KHSign_" + sign.UUID, respawned.name);
                Assert.Equal(new Color32(244, 243, 229, 255), At(respawned, 500, 900));
            }
            finally { Remove(); }
        }

        /// <summary>
        /// Each change is checked after waiting 1.1. The lens is lit at night and dark by day, lit
        /// by day when set On, and dark at night when set Off. The sun is reset to day before the
        /// lamp is deleted.
        /// </summary>
        [Fact]
        public void S5_LampLensLightsAfterSunsetOrWhenSetOn()
        {
            var lamp = Place("lamp", "Furniture / Lamp");
            try
            {
                Func<Color> lens = () => Face(lamp, "LampLens").GetColor("_EmissiveColor");
                var lit = new Color(1f, 0.86f, 0.58f, 1f);
                R("sun night");
                R("wait 1.1");
                Assert.Equal(lit, lens());
                R("sun day");
                R("wait 1.1");
                Assert.Equal(Color.black, lens());
                R("click On");
                R("wait 1.1");
                Assert.Equal(lit, lens());
                R("click Off");
                R("sun night");
                R("wait 1.1");
                Assert.Equal(Color.black, lens());
            }
            finally { R("sun day"); Remove(); }
        }

        // A fake font: each glyph an inked 40x40 box advancing 50; 'W' inks to 80.
        static GlyphAtlas Atlas()
        {
            // A 64×64 all-white pixel sheet stands in for the font texture. Every listed character
            // gets the same box except W, whose ink reaches 80, past its 50 advance.
            var atlas = new GlyphAtlas { Width = 64, Height = 64, Pixels = Enumerable.Repeat(new Color32(255, 255, 255, 255), 64 * 64).ToArray() };
            foreach (char c in " ()0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz%-") atlas.Glyphs[c] = new Glyph { Width = 40, Height = 40, Advance = 50, InkRight = c == 'W' ? 80 : 50 };
            return atlas;
        }
        static readonly GlyphAtlas Font = Atlas();

        static RoadState Freeform(string board, params SignElement[] elements)
        {
            // Builds a Direction sign on the given board in freeform layout.
            var s = new RoadState { Uuid = "t", SignKind = "Direction", SignBoard = board, Layout = "Freeform" };
            s.SignElements.AddRange(elements);
            return s;
        }

        /// <summary>
        /// Renders with the fake font for every font name and returns only the overflow message,
        /// which is empty when nothing is wrong.
        /// </summary>
        static string Render(RoadState s) { SignCanvas.Render(s, f => Font, null, out string overflow); return overflow; }

        /// <summary>
        /// The destinations use CRLF and CR line breaks, which split into three lines. Fork keeps
        /// two left-fork lines and reports the third. Right exit fits all three lines, so it gives
        /// no error.
        /// </summary>
        [Theory]
        [InlineData("Fork", "White", "Left fork destinations (line 1)@60,38,410,TransportHeavy,1|Left fork destinations (line 2)@60,148,410,TransportHeavy,1|Right fork destinations (line 1)@560,38,400,TransportHeavy,1|Left fork route@60,280,400,Motorway,1|Right fork route@560,280,400,TransportHeavy,1", "Left fork destinations: maximum 2 lines. Shorten this text.")]
        [InlineData("Right exit", "Green", "Straight-ahead destinations (line 1)@340,38,650,Transport,1|Straight-ahead destinations (line 2)@340,148,650,Transport,1|Straight-ahead destinations (line 3)@340,258,650,Transport,1|Straight-ahead route@340,370,650,Motorway,1.05|Exit destinations (line 1)@380,530,570,Transport,0.85|Exit route@660,790,300,Transport,0.95", "")]
        public void SignLayoutFieldsPlaceKeptLinesAndReportExtraOnes(string layout, string background, string expected, string error)
        {
            var s = new RoadState { Layout = layout, Background = background, Destinations = "North\r\nCentre\rCoast", Exit = "Airfield", Route = " m1", ExitRoute = "Ring road" };
            var errors = new List<string>();
            var fields = SignLayout.Fields(s, errors);
            // Each field is written as label@X,Y,width,font,scale, with the scale in invariant
            // culture.
            Assert.Equal(expected, string.Join("|", fields.Select(f => f.Label + "@" + f.X + "," + f.Y + "," + f.Width + "," + f.Font + "," + f.Scale.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            Assert.Equal(error, string.Join("\n", errors));
        }

        /// <summary>
        /// Returns the arguments in the test's parameter order: board, elements, expected. The
        /// elements travel as object and are cast back in the test.
        /// </summary>
        static object[] C(string board, string expected, params SignElement[] elements) => new object[] { board, elements, expected };
        public static IEnumerable<object[]> CanvasCases()
        {
            const string outside = "An element is outside the board bounds. Move it inside the border.", size = "Text size must be between 0.25 and 4.", overflow = "Text exceeds its fixed-size area. Shorten this text or enlarge its area.";
            // 24 + 976 = 1000 and 24 + 1232 = 1256 leave a 24 px border on the 1024×1280 portrait
            // board, so the panel fits.
            yield return C("Portrait", "", SignDesign.Panel(24, 24, 976, 1232, "Red"));
            // One pixel less of border on the left, at x 23, is outside.
            yield return C("Portrait", outside, SignDesign.Panel(23, 24, 100, 100, "Red"));
            // 601 + 400 = 1001 and 1157 + 100 = 1257 each pass the border.
            yield return C("Portrait", outside, SignDesign.Panel(601, 24, 400, 100, "Red"), SignDesign.Panel(24, 1157, 100, 100, "Red"));
            yield return C("Wide", outside, SignDesign.Panel(24, 24, 100, 593, "Red"));
            // A width of int.MaxValue still counts as outside, so the right edge is not lost to
            // integer overflow.
            yield return C("Portrait", outside, SignDesign.Panel(500, 24, int.MaxValue, 100, "Red"));
            yield return C("Portrait", size, SignDesign.Text("AB", 60, 60, 900, 4.5f), new SignElement { Size = float.NaN });
            // Nine glyphs at an advance of 50 need 450 px, so a width of 449 overflows and 450
            // fits.
            yield return C("Portrait", overflow, SignDesign.Text("ABCDEFGHI", 60, 60, 449, 1));
            yield return C("Portrait", "", SignDesign.Text("ABCDEFGHI", 60, 60, 450, 1));
            // A advances 50 and W inks to 80, so AW needs 130 px and 129 overflows.
            yield return C("Portrait", overflow, SignDesign.Text("AW", 60, 60, 129, 1));
            yield return C("Portrait", overflow, new SignElement { Text = "A\nB", Height = 253, Size = 1 });
            yield return C("Portrait", "", new SignElement { Text = "A\nB", Height = 254, Size = 1 });
            yield return C("Portrait", "Unknown sign element: Sticker", new SignElement { Kind = "Sticker" });
            // 65 elements are one more than the 64 allowed.
            yield return C("Portrait", "A sign supports up to 64 elements.", Enumerable.Range(0, 65).Select(i => SignDesign.Panel(100, 100, 10, 10, "Red")).ToArray());
        }

        [Theory]
        [MemberData(nameof(CanvasCases))]
        public void SignCanvasReportsBoundsSizeOverflowAndUnknownElements(string board, object elements, string expected)
        {
            Assert.Equal(expected, Render(Freeform(board, (SignElement[])elements)));
        }

        [Fact]
        public void MissingGlyphIsReportedAndItsFieldLeftUnpainted()
        {
            // The é in Café has no glyph in the fake font, and the message names the missing
            // character.
            Assert.Equal("Text: this font does not contain 'é'. Replace that character.", Render(Freeform("Portrait", SignDesign.Text("Café", 60, 60, 900, 1))));
            var s = new RoadState { Layout = "Straight", Destinations = "Zürich", Route = "M1" };
            var pixels = SignPainter.Rasterize(s, f => Font, null, out string overflow);
            Assert.Equal("Straight-ahead destinations (line 1): this font does not contain 'ü'. Replace that character.", overflow);
            var bg = new Color32(0, 83, 173, 255);
            // Pixels are indexed as (1279 − y) · 1024 + x from the top. The field with the missing
            // ü stays background blue at row 40, while a row lower down at 372 is still painted.
            Assert.Equal(bg, pixels[(1279 - 40) * 1024 + 110]);
            Assert.NotEqual(bg, pixels[(1279 - 372) * 1024 + 110]);
        }

        /// <summary>
        /// Expands each preset, then writes the destinations, the distance and the elements.
        /// Elements in the Y 360 row are left out unless they are arrows. The exit board's
        /// expansion returns false, so its element part is empty. Each case must end with no errors
        /// and a blue background.
        /// </summary>
        [Theory]
        [InlineData("HighwayInfo", "Wide", "End of motorway", "End of motorway||Symbol Motorway@65,65 235x235;Symbol Motorway end slash@65,65 235x235;Text End of motorway@345,70 610x90;Text @345,205 610x104;Text @65,515 890x72")]
        [InlineData("HighwayInfo", "Wide", "Services at next exit", "Services|Next exit|Symbol Motorway@65,65 235x235;Text Services@345,70 610x90;Text Next exit@345,205 610x104;Arrow Space Centre@860,360 100x100;Text @65,515 890x72")]
        [InlineData("HighwayInfo", "Wide", "Emergency telephone", "Emergency\ntelephone|SOS|Symbol Telephone@65,65 235x235;Text Emergency\ntelephone@345,70 610x158;Text SOS@345,205 610x104;Text @65,515 890x72")]
        [InlineData("LaneInfo", "Portrait", "Merging traffic from right", "Merging traffic\nfrom right|400 yards|Text Merging traffic\nfrom right@65,60 890x158;Symbol Merging traffic from right@130,300 764x650;Text 400 yards@65,1030 890x116;Text @65,1160 890x58")]
        [InlineData("Facility", "Wide", "Combined services", "Kerbin Services|Next exit|Symbol Information@65,65 235x235;Text Kerbin Services@345,70 610x90;Text Next exit@345,205 610x104;Text @65,515 890x72")]
        [InlineData("Direction", "Portrait", "Exit board", "Space Centre\nResearch Park|12\n24|")]
        public void SignExpansionDefaultsAndElementsFollowKindLayoutAndBoard(string kind, string board, string layout, string expected)
        {
            var s = new RoadState { Uuid = "t" };
            SignDesign.Initialize(s, new RoadDefinition { Family = "Sign", SignKind = kind, SignBoard = board });
            s.Layout = layout;
            SignExpansion.Defaults(s);
            var errors = new List<string>();
            string elements = SignExpansion.Elements(s, errors, out var a) ? string.Join(";", a.Where(e => e.Y != 360 || e.Kind == "Arrow").Select(e => e.Kind + " " + e.Text + "@" + e.X + "," + e.Y + " " + e.Width + "x" + e.Height)) : "";
            Assert.Equal(expected, s.Destinations + "|" + s.Distance + "|" + elements);
            Assert.Empty(errors);
            Assert.Equal("Blue", s.Background);
        }

        [Fact]
        public void SignExpansionFacilitiesSkipBlanksLeaveGapsForUnknownsAndStopAtSeven()
        {
            // The empty entry is skipped, and the unknown Bogus holds its place, leaving a gap at
            // 285. Symbols step 110 px from 65. Charging, the eighth entry that isn't blank, is
            // dropped with a limit error.
            var s = new RoadState { SignKind = "HighwayInfo", SignBoard = "Wide", Layout = "Services ahead", Facilities = "Parking,, Fuel,Bogus,Food,Toilets,Motel,Information,Charging" };
            var errors = new List<string>();
            Assert.True(SignExpansion.Elements(s, errors, out var a));
            Assert.Equal(new[] { "Parking@65", "Fuel@175", "Food@395", "Toilets@505", "Motel@615", "Information@725" }, a.Where(e => e.Kind == "Symbol" && e.Y == 360).Select(e => e.Text + "@" + e.X));
            Assert.Equal(new[] { "Facilities: maximum 7 symbols.", "Unknown facility: Bogus. Choose Parking, Fuel, Charging, Food, Toilets, Motel or Information." }, errors);
        }

        [Fact]
        public void SignElementSurvivesSaveTextAndLoadsPlainOrMissingValues()
        {
            // Text holding braces, a newline and a double slash must survive being saved as
            // ConfigNode text and parsed back.
            var e = new SignElement { Kind = "Route", Text = "M1 = {North}\n// Coast", Style = "Yellow", Align = "Right", X = 123, Y = 456, Width = 321, Height = 99, Angle = -45, Size = .62f };
            var loaded = SignElement.Load(ConfigNode.Parse(e.Save().ToString()).GetNode("SIGN_ELEMENT"));
            Assert.Equal(e.Save().ToString(), loaded.Save().ToString());
            var plain = new ConfigNode("SIGN_ELEMENT");
            // A node with no kind, an unparsable X and no height loads as Text with X 60, height
            // 120, size 1 and angle −90, and keeps the width of 300.
            plain.AddValue("Text", "Plain words"); plain.AddValue("X", "abc"); plain.AddValue("Width", "300");
            var p = SignElement.Load(plain);
            Assert.Equal(new object[] { "Text", "Plain words", 60, 300, 120, 1f, -90 }, new object[] { p.Kind, p.Text, p.X, p.Width, p.Height, p.Size, p.Angle });
        }

        [Fact]
        public void AppearanceKeyChangesOnlyWithThePaintedFace()
        {
            // Changes to the painted face, such as the background, destinations, board, flag mode
            // and element position, must change the appearance key. Changes to the lighting, toll,
            // definition and UUID must not.
            var changes = new (Action<RoadState> change, bool repaints)[] { (s => s.Background = "Green", true), (s => s.Destinations += "!", true), (s => s.SignBoard = "Wide", true),
                (s => s.FlagMode = true, true), (s => s.SignElements[0].X++, true), (s => s.Lighting = "Off", false), (s => { s.TollCost = 20; s.TollEnabled = false; }, false),
                (s => s.Definition = "Sign_HighwayInfo_Wide", false), (s => s.Uuid = "b", false) };
            foreach (var (change, repaints) in changes)
            {
                // Each change starts from a fresh state, so the changes cannot add up.
                var s = new RoadState { Uuid = "a", Definition = "Sign_Direction_Post" };
                s.SignElements.Add(SignDesign.Text("A", 60, 60, 900));
                string key = SignPainter.AppearanceKey(s);
                change(s);
                Assert.Equal(repaints, key != SignPainter.AppearanceKey(s));
            }
        }

        /// <summary>
        /// The sun is placed sunEast degrees east of the vessel. Auto turns the lights on from 88°
        /// and stays off at 87°. On is always lit and Off never is. A face without an emissive
        /// shader reads (0, 0, 0, 0), while its light still follows the setting.
        /// </summary>
        [Theory]
        [InlineData("Auto", 0, true, false)]
        [InlineData("Auto", 87, true, false)]
        [InlineData("Auto", 88, true, true)]
        [InlineData("Auto", 180, true, true)]
        [InlineData("On", 0, true, true)]
        [InlineData("Off", 180, true, false)]
        [InlineData("Auto", 180, false, true)]
        public void LightingLightsEmissiveFacesAndLightsAfterLocalSunset(string setting, double sunEast, bool emissive, bool lit)
        {
            var root = new GameObject("KH lighting test");
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                root.transform.position = v.transform.position;
                var face = new GameObject("SignFace"); face.transform.SetParent(root.transform, false);
                face.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(emissive ? "KSP/Emissive/Diffuse" : "KSP/Diffuse"));
                var light = new GameObject("Light").AddComponent<Light>(); light.transform.SetParent(root.transform, false);
                GameHost.SetSun(v.latitude, v.longitude + sunEast);
                SignPainter.Lighting(root, new RoadState { Lighting = setting });
                var material = face.GetComponent<MeshRenderer>().sharedMaterial;
                // A lit emissive face glows at 0.35 grey, and an unlit one is black.
                Assert.Equal(emissive ? lit ? new Color(.35f, .35f, .35f, 1f) : Color.black : new Color(0, 0, 0, 0), material.GetColor("_EmissiveColor"));
                Assert.Equal(lit, light.enabled);
            }
            finally { GameHost.SetSun(FlightGlobals.ActiveVessel.latitude, FlightGlobals.ActiveVessel.longitude); UnityEngine.Object.Destroy(root); }
        }
    }
}
