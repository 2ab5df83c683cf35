using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    [Collection("host")]
    public sealed class EditorTests
    {
        const string Title = "Kerbin Highways · save-local road editor";
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        readonly HostFixture fixture;
        public EditorTests(HostFixture fixture) { this.fixture = fixture; }

        string Run(string command) => fixture.Run(command);
        static RoadEditor Editor => HostFixture.Find<RoadEditor>();
        static T Field<T>(string name) => (T)typeof(RoadEditor).GetField(name, Private).GetValue(Editor);
        static StaticInstance Selected => Field<StaticInstance>("selected");
        static string Status => Field<string>("status");
        static GUIWindow Window => GUIHost.Windows.FirstOrDefault(w => w.Title == Title);
        static GUIControl Control(string text) => Window?.Controls.FirstOrDefault(c => c.Text == text);
        static RoadState State(StaticInstance s) => HighwaysSave.Current.Roads[s.UUID];

        void Show()
        {
            if (Window == null) Run("key alt+h");
            Assert.NotNull(Window);
        }

        // Places a piece chosen by a library search (an id picks exactly one definition).
        StaticInstance Place(string search = "D3M_Straight_40_Plain")
        {
            Show();
            Run("click Library");
            Run("set \"Search\" " + search);
            var before = StaticDatabase.allStaticInstances.ToList();
            Run("click Place selected piece");
            Run("click Clear");
            return StaticDatabase.allStaticInstances.Single(s => !before.Contains(s));
        }

        void Delete(StaticInstance s)
        {
            Show();
            if (Selected != s) Run("pick " + s.UUID);
            Assert.Same(s, Selected);
            Run("click Delete");
            Run("frames 2");
        }

        // The n-th toggle of the Placed list that shows this piece.
        void ChoosePlaced(StaticInstance s)
        {
            Run("click Placed");
            string label = Catalogue.ById[State(s).Definition].Label;
            int n = HighwaysSave.Current.Roads.Values.Where(r => KerbalKonstructs.API.getStaticInstanceByUUID(r.Uuid) != null
                && Catalogue.ById.ContainsKey(r.Definition) && Catalogue.ById[r.Definition].Label == label)
                .TakeWhile(r => r.Uuid != s.UUID).Count();
            Run("toggle " + label + " " + n);
        }

        void AutoCentre(bool on)
        {
            if ((Control("Auto-centre camera").Value == "on") != on) Run("toggle Auto-centre camera");
        }

        static Vector3 End(StaticInstance s, string connector)
        {
            Connector c = Catalogue.ById[HighwaysSave.Current.Roads[s.UUID].Definition].Connectors.Single(x => x.Name == connector);
            return s.gameObject.transform.TransformPoint(c.Position);
        }

        [Fact]
        public void E1_OpenAndCloseFromToolbarAltHAndF2_HoldsTheControlLockOverTheWindow()
        {
            if (Window != null) Run("click Close");
            string toolbar = Run("toolbar");
            string index = toolbar.Split('\n').First(l => l.Contains("RoadEditor")).Split(':')[0];
            Run("toolbar " + index);
            string gui = Run("gui");
            Assert.Contains("\"" + Title + "\"", gui);
            foreach (string tab in new[] { "Library", "Placed", "Terrain" }) Assert.Contains("Toolbar \"" + tab + "\"", gui);

            Rect rect = Window.Rect;
            Input.SetMouse(new Vector3(rect.x + 50, Screen.height - (rect.y + 50), 0));
            Run("frames 1");
            Assert.True(InputLockManager.lockStack.ContainsKey("KerbinHighwaysUI"));
            Run("key f2");
            Assert.Null(Window);
            Assert.False(InputLockManager.lockStack.ContainsKey("KerbinHighwaysUI"));
            Run("key f2");
            Assert.NotNull(Window);
            Input.SetMouse(new Vector3(Screen.width - 2, 2, 0));
            Run("frames 1");
            Assert.False(InputLockManager.lockStack.ContainsKey("KerbinHighwaysUI"));

            Run("click Close");
            Assert.Null(Window);
            Assert.Contains("RoadEditor icon KerbinHighways/Assets/ToolbarIcon off", Run("toolbar"));
            Run("key alt+h");
            Assert.NotNull(Window);
            Run("key alt+h");
            Assert.Null(Window);
        }

        [Fact]
        public void E2_PlaceSelectedPiece_PutsAnOwnedStaticTwentyMetresNorthOnTheGround()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            StaticInstance placed = Place();
            try
            {
                Assert.True(KKAdapter.IsOwnedGroup(placed.Group));
                Assert.Single(StaticDatabase.allStaticInstances, s => s.Group == placed.Group);
                Assert.True(placed.isInSavegame);
                CelestialBody body = placed.CelestialBody;
                Vector3d world = placed.gameObject.transform.position;
                Assert.Equal(v.latitude + 20.0 / body.Radius * 180.0 / Math.PI, body.GetLatitude(world), 5);
                Assert.Equal(v.longitude, body.GetLongitude(world), 5);
                double ground = body.pqsController.GetSurfaceHeight(body.GetRelSurfaceNVector(body.GetLatitude(world), body.GetLongitude(world))) - body.Radius;
                Assert.InRange(body.GetAltitude(world) - ground, 0.0, 0.5);
                Assert.Same(placed, Selected);
                Assert.Equal("Placed D3M Straight · Plain. It belongs only to this save.", Status);
                Assert.Equal("Selected piece", Window.Controls.First(c => c.Text == "Selected piece" || c.Text == "Piece inspector").Text);

                Run("set \"Search\" zzqx");
                Assert.NotNull(Control("No matching pieces. Try a shorter search or Clear."));
                Assert.False(Control("Place selected piece").Enabled);
                Run("click Clear");
            }
            finally { Delete(placed); }
        }

        [Fact]
        public void E2_PlacementNeedsAVesselOnKerbin()
        {
            Show();
            Run("click Library");
            Vessel vessel = FlightGlobals.ActiveVessel;
            try
            {
                FlightGlobals.ActiveVessel = null;
                Run("frames 1");
                Assert.False(Control("Place selected piece").Enabled);
            }
            finally { FlightGlobals.ActiveVessel = vessel; }
            Run("frames 1");
            Assert.True(Control("Place selected piece").Enabled);

            CelestialBody kerbin = FlightGlobals.Bodies.Single(b => b.bodyName == "Kerbin");
            int count = StaticDatabase.allStaticInstances.Length;
            FlightGlobals.Bodies.Remove(kerbin);
            try
            {
                var error = Assert.Throws<InvalidOperationException>(() => KKAdapter.Place(Catalogue.ById["D3M_Straight_40_Plain"], 0, 0, 0.2f, 90));
                Assert.Equal("Kerbin is unavailable. Place roads in a flight on Kerbin.", error.Message);
            }
            finally { FlightGlobals.Bodies.Add(kerbin); }
            Assert.Equal(count, StaticDatabase.allStaticInstances.Length);
        }

        [Fact]
        public void E3_SelectFromPlacedListAndWorldClick_FocusesAndReleasesKKCamera()
        {
            StaticInstance a = Place(), b = Place();
            var camera = (CameraController)typeof(KerbalKonstructs.KerbalKonstructs).GetField("camControl", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            try
            {
                AutoCentre(true);
                ChoosePlaced(a);
                Assert.Same(a, Selected);
                GameObject anchor = GameObject.Find("KH selected-road camera centre");
                Assert.True(camera.active);
                Assert.Same(a.gameObject.transform, anchor.transform.parent);
                Run("click Return to vessel");
                Assert.False(camera.active);
                Assert.False(InputLockManager.lockStack.ContainsKey("KKCamControls"));

                Run("pick " + b.UUID);
                Assert.Same(b, Selected);
                Assert.True(camera.active);
                Assert.Same(b.gameObject.transform, GameObject.Find("KH selected-road camera centre").transform.parent);
                AutoCentre(false);
                Assert.False(camera.active);
                Run("click Centre camera");
                Assert.True(camera.active);
                Run("click Return to vessel");
                AutoCentre(true);
            }
            finally { Delete(a); Delete(b); }
        }

        [Fact]
        public void E4_MoveAndRotate_AlongItsOwnAxes_DropsLinksAndMarksDirty()
        {
            StaticInstance a = Place(), b = Place();
            try
            {
                State(a).Connections["End"] = b.UUID + ":Start";
                State(b).Connections["Start"] = a.UUID + ":End";
                Transform t = b.gameObject.transform;
                Vector3 start = t.position, forward = t.forward;
                Quaternion rotation = t.rotation;
                Run("set \"Move (m)\" 5");
                Run("click Forward");
                // World positions pass through the body-sized group frames in single precision: a few cm.
                Assert.True((t.position - (start + forward * 5)).magnitude < 0.1f);
                Assert.Empty(State(a).Connections);
                Assert.Empty(State(b).Connections);
                Assert.True(State(b).Dirty);
                Run("set \"Rotate (°)\" 90");
                Run("click Rotate +90°");
                Assert.True(Quaternion.Angle(t.rotation, rotation * Quaternion.Euler(0, 90, 0)) < 0.01f);

                Vector3 held = t.position;
                foreach (string step in new[] { "0", "abc" })
                {
                    Run("set \"Move (m)\" " + step);
                    Assert.False(Control("Forward").Enabled);
                    Assert.NotNull(Control("Enter a positive movement up to 100000 m and rotation up to 180°. Decimals are allowed."));
                }
                Run("click Forward");
                Assert.Equal(held, t.position);
                Run("set \"Move (m)\" 1");
                Run("set \"Rotate (°)\" 5");
            }
            finally { Delete(a); Delete(b); }
        }

        [Theory]
        [InlineData("1.5", 100000, true)]
        [InlineData("100000", 100000, true)]
        [InlineData("100000.01", 100000, false)]
        [InlineData("180", 180, true)]
        [InlineData("181", 180, false)]
        [InlineData("0", 180, false)]
        [InlineData("-2", 180, false)]
        [InlineData("1,5", 180, false)]
        [InlineData("NaN", 180, false)]
        [InlineData("Infinity", double.MaxValue, false)]
        [InlineData("", 180, false)]
        public void EditorSteps_AcceptOnlyPositiveFiniteInvariantStepsUpToTheMaximum(string text, double maximum, bool valid)
        {
            Assert.Equal(valid, EditorSteps.TryParse(text, maximum, out _));
        }

        [Fact]
        public void E5_ApplyLibraryVariant_SwapsInPlaceAndRollsBackOnFailure()
        {
            StaticInstance piece = Place();
            try
            {
                Vector3 where = piece.gameObject.transform.position;
                string group = piece.Group;
                Run("set \"Search\" D3M_Straight_40_Lit");
                Run("click Apply library variant");
                Run("click Clear");
                Assert.Equal("Lit", piece.VariantName);
                Assert.Equal("D3M_Straight_40_Lit", State(piece).Definition);
                Assert.Same(piece, KerbalKonstructs.API.getStaticInstanceByUUID(piece.UUID));
                Assert.Equal(group, piece.Group);
                Assert.Equal(where, piece.gameObject.transform.position);
                Assert.NotNull(piece.gameObject.transform.Find("d3m_straight_40_lit"));

                KKAdapter.SetVariant(piece, Catalogue.ById["D3M_Straight_40_Plain"]);
                // A broken Lit variant makes KK's respawn throw after the model has been swapped.
                ModelVariant lit = piece.model.variants["Lit"];
                List<string> parts = lit.transforms2Deactivate;
                lit.transforms2Deactivate = null;
                try { Assert.ThrowsAny<Exception>(() => KKAdapter.SetVariant(piece, Catalogue.ById["D3M_Straight_40_Lit"])); }
                finally { lit.transforms2Deactivate = parts; }
                Assert.Equal("Plain", piece.VariantName);
                Assert.True(piece.gameObject.activeSelf);
                Assert.NotNull(piece.gameObject.transform.Find("d3m_straight_40"));
                Assert.Equal(where, piece.gameObject.transform.position);
            }
            finally { Delete(piece); }
        }

        [Fact]
        public void E6_Duplicate_CopiesEightMetresRightInItsOwnGroupWithTheSameLookAndTolls()
        {
            StaticInstance original = Place("D3M_Straight_40_Lit");
            StaticInstance copy = null;
            try
            {
                State(original).TollEnabled = false;
                State(original).TollCost = 25;
                var before = StaticDatabase.allStaticInstances.ToList();
                Run("click Duplicate");
                copy = StaticDatabase.allStaticInstances.Single(s => !before.Contains(s));
                Transform source = original.gameObject.transform, made = copy.gameObject.transform;
                Assert.True((made.position - (source.position + source.right * 8)).magnitude < 0.1f);
                Assert.True(Quaternion.Angle(made.rotation, source.rotation) < 0.01f);
                Assert.NotEqual(original.Group, copy.Group);
                Assert.True(KKAdapter.IsOwnedGroup(copy.Group));
                Assert.Equal("Lit", copy.VariantName);
                Assert.False(State(copy).TollEnabled);
                Assert.Equal(25, State(copy).TollCost);
                Assert.Same(copy, Selected);
            }
            finally { Delete(original); if (copy != null) Delete(copy); }
        }

        [Fact]
        public void E7_Delete_RemovesStaticStateLinksGroupAndEarthworks()
        {
            StaticInstance a = Place(), b = Place();
            try
            {
                State(a).Connections["End"] = b.UUID + ":Start";
                State(b).Connections["Start"] = a.UUID + ":End";
                string group = b.Group;
                Run("click Apply / recalculate");
                Run("frames 2");
                Assert.NotEmpty(State(b).Applied);
                Assert.Equal(HighwaysSave.Current.Roads.Values.Sum(r => r.Applied.Count), Earthworks.AppliedCount);
                Delete(b);
                Assert.Equal(HighwaysSave.Current.Roads.Values.Sum(r => r.Applied.Count), Earthworks.AppliedCount);
                Assert.Null(KerbalKonstructs.API.getStaticInstanceByUUID(b.UUID));
                Assert.False(HighwaysSave.Current.Roads.ContainsKey(b.UUID));
                Assert.Empty(State(a).Connections);
                Assert.Null(KerbalKonstructs.API.GetGroupCenter(group, "Kerbin"));
                Assert.Null(Selected);
                Assert.Equal("Removed the piece and its earthworks from this save.", Status);
            }
            finally { Delete(a); }
        }

        [Fact]
        public void E8_SnapEnds_MeetWithinTwoMillimetresAndLinkBothWays()
        {
            StaticInstance a = Place(), b = Place();
            try
            {
                Run("click Snap this end to another piece…");
                Run("click Library");
                Run("click Choose snap target from placed pieces");
                Run("click Cancel snapping");
                Assert.False(Field<bool>("waitingForTarget"));
                Run("click Snap this end to another piece…");
                ChoosePlaced(a);
                Assert.Same(b, Selected);
                string link = State(b).Connections["Start"];
                Assert.StartsWith(a.UUID + ":", link);
                string theirs = link.Substring(a.UUID.Length + 1);
                Assert.Equal(b.UUID + ":Start", State(a).Connections[theirs]);
                Assert.True((End(b, "Start") - End(a, theirs)).magnitude <= 0.002f);
                Assert.StartsWith("Snapped Start to " + theirs, Status);
            }
            finally { Delete(a); Delete(b); }
        }

        [Fact]
        public void E8_SnapRefusesProfilesThatDoNotMatch()
        {
            StaticInstance d3 = Place("D3_Straight_40"), transition = Place("ShoulderEnd"), road = Place();
            try
            {
                Vector3 start = road.gameObject.transform.position;
                Run("click Snap this end to another piece…");
                ChoosePlaced(d3);
                Assert.Equal("No matching target connection. Use a transition piece.", Status);
                Run("click Second target");
                Run("click Snap this end to another piece…");
                ChoosePlaced(transition);
                Assert.Equal("Connection widths do not match. Use a road transition piece.", Status);
                Assert.Empty(State(road).Connections);
                Assert.Equal(start, road.gameObject.transform.position);
                Run("click Nearest target");
                Run("click Cancel snapping");
            }
            finally { Delete(d3); Delete(transition); Delete(road); }
        }

        [Theory]
        [InlineData(40, 40, 0.002)]
        [InlineData(999.9, 40, 0.002)]
        [InlineData(1000, 40, 0.010)]
        [InlineData(40, 1500, 0.010)]
        public void PrecisionSnap_ToleranceIsTwoMillimetresBelowOneKilometre(double a, double b, double tolerance)
        {
            Assert.Equal(tolerance, PrecisionSnap.Tolerance(new RoadDefinition { Length = a }, new RoadDefinition { Length = b }));
        }

        [Fact]
        public void PrecisionSnap_BeyondToleranceUndoesTheMoveAndLinks()
        {
            StaticInstance a = Place(), b = Place();
            try
            {
                RoadDefinition def = Catalogue.ById["D3M_Straight_40_Plain"];
                State(b).Connections["End"] = "elsewhere:Start";
                Transform t = b.gameObject.transform;
                Vector3 position = t.localPosition;
                Transform parent = t.parent;
                // So far out that single precision cannot place the piece within 2 mm.
                var far = new Connector { Name = "End", Profile = "D3M", HalfWidth = 17.25, Position = new Vector3(0.3f, 0f, 16000000.4f), Direction = Vector3.forward };
                var error = Assert.Throws<InvalidOperationException>(() => PrecisionSnap.Apply(b, def, def.Connectors[0], a, def, far));
                Assert.Contains("exceeded the snap tolerance", error.Message);
                Assert.Equal(position, t.localPosition);
                Assert.Same(parent, t.parent);
                Assert.Equal("elsewhere:Start", State(b).Connections["End"]);
                Assert.NotNull(KerbalKonstructs.API.GetGroupCenter(b.Group, "Kerbin"));
            }
            finally { Delete(a); Delete(b); }
        }

        [Theory]
        [InlineData("KH0123456789abcdef0123456789ABCDEF", true)]
        [InlineData("KH01234567-89ab-cdef-0123-456789abcdef", false)]
        [InlineData("kh0123456789abcdef0123456789abcdef", false)]
        [InlineData("KH0123456789abcdef0123456789abcdeg", false)]
        [InlineData("KH0123456789abcdef0123456789abcde", false)]
        [InlineData("KK_0123456789abcdef0123456789abcde", false)]
        [InlineData(null, false)]
        public void IsOwnedGroup_OnlyKHAndThirtyTwoHexDigits(string name, bool owned)
        {
            Assert.Equal(owned, KKAdapter.IsOwnedGroup(name));
        }

        [Fact]
        public void RoadRegistry_RemoveUnlinksEveryRoadPointingAtIt()
        {
            var roads = new Dictionary<string, RoadState>();
            foreach (string id in new[] { "ab", "abc", "x" }) roads[id] = new RoadState { Uuid = id };
            roads["ab"].Connections["End"] = "x:Start";
            roads["x"].Connections["Start"] = "ab:End";
            roads["x"].Connections["End"] = "abc:Start";
            roads["abc"].Connections["Start"] = "x:End";
            Assert.Null(RoadRegistry.Remove(roads, "missing"));
            Assert.Same(roads["ab"], RoadRegistry.Remove(roads, "ab"));
            Assert.False(roads.ContainsKey("ab"));
            Assert.Equal(new[] { "End" }, roads["x"].Connections.Keys);
            Assert.Equal("x:End", roads["abc"].Connections["Start"]);
            RoadRegistry.Disconnect(roads, "x");
            Assert.Empty(roads["x"].Connections);
            Assert.Empty(roads["abc"].Connections);
        }

        static RoadDefinition Parse(string text) => RoadDefinition.Parse(ConfigNode.Parse(text).GetNodes("KH_DEFINITION")[0]);

        [Fact]
        public void Catalogue_ParsingRules()
        {
            RoadDefinition d3 = Parse("KH_DEFINITION\n{\nid = a\nfamily = D3M\nshape = Straight\nhalfWidth = 13.95\n" +
                "CONNECTOR\n{\nname = Start\nprofile = D3M\n}\nCONNECTOR\n{\nname = Deck\nprofile = D3MAbutment\n}\n" +
                "CONNECTOR\n{\nname = Wide\nprofile = D3M\nhalfWidth = 17.25\n}\n}");
            Assert.Equal("D3", d3.Family);
            Assert.Equal(new[] { "D3", "D3Abutment", "D3M" }, d3.Connectors.Select(c => c.Profile));
            Assert.Equal("D3M", Parse("KH_DEFINITION\n{\nfamily = D3M\nshoulder = true\n}").Family);
            RoadDefinition rail = Parse("KH_DEFINITION\n{\nfamily = Railway\nshape = Bridge\nelevated = true\n}");
            Assert.False(rail.Elevated);
            Assert.True(Parse("KH_DEFINITION\n{\nfamily = D2\nshape = Bridge\n}").Elevated);
            RoadDefinition hidden = Parse("KH_DEFINITION\n{\nid = h\nfamily = S2\nshape = Straight\nhidden = TRUE\n}");
            Assert.True(hidden.Hidden);
            Assert.Empty(EditorBrowser.Filter(new[] { hidden }, "S2", "Straight", ""));
            Assert.Empty(EditorBrowser.Filter(new[] { hidden }, "S2", "Straight", "S2"));
            Assert.Empty(Catalogue.AvailableFamilies(new[] { hidden }));

            Assert.Equal("D3", Catalogue.ById["D3_Straight_40"].Family);
            Assert.Contains("D3", Catalogue.AvailableFamilies(Catalogue.All));
        }

        [Theory]
        [InlineData("lit", true)]
        [InlineData("STRAIGHT   lit", true)]
        [InlineData("d3m_straight_40_lit", true)]
        [InlineData("", true)]
        [InlineData("straight curve", false)]
        [InlineData("plain", false)]
        public void Search_EveryWordMustMatchIgnoringCase(string query, bool matches)
        {
            Assert.Equal(matches, EditorBrowser.Matches(Catalogue.ById["D3M_Straight_40_Lit"], query));
        }

        [Fact]
        public void Search_FindsFriendlyShapesAcrossFamilies()
        {
            Assert.True(EditorBrowser.Matches(Catalogue.ById["D3M_TollPlaza_140"], "toll plaza"));
            var found = EditorBrowser.Filter(Catalogue.All, "Sign", "Post", "straight 40").Select(d => d.Id).ToList();
            Assert.Contains("D3_Straight_40", found);
            Assert.Contains("D3M_Straight_40_Plain", found);
            Assert.DoesNotContain("Sign_Direction_Post", found);
            Assert.Equal(new[] { "Sign_Direction_Post" }, EditorBrowser.Filter(Catalogue.All, "Sign", "Post", " ").Select(d => d.Id));
        }

        [Fact]
        public void E9_SaveAndReload_BringsBackRoadsLinksTollsAndCameraChoice()
        {
            StaticInstance a = Place(), b = Place();
            string ua = a.UUID, ub = b.UUID;
            try
            {
                Run("set \"Move (m)\" 7");
                Run("click Forward");
                Run("set \"Move (m)\" 1");
                Vector3 moved = b.gameObject.transform.position;
                State(a).Connections["End"] = ub + ":Start";
                State(b).Connections["Start"] = ua + ":End";
                State(a).TollCost = 42;
                AutoCentre(false);
                Run("click Save game");
                Assert.Equal("Saved roads, signs and earthworks to this save.", Status);
                string saved = File.ReadAllText(Path.Combine(fixture.Host.Root, "saves", HighLogic.SaveFolder, "persistent.sfs"));
                Assert.Equal(HighwaysSave.Current.Roads.Count, saved.Split('\n').Count(l => l.Trim() == "ROAD"));

                Run("load");
                Run("frames 10");
                Assert.True(string.IsNullOrEmpty(HighwaysSave.Current.RestoreError));
                a = KerbalKonstructs.API.getStaticInstanceByUUID(ua);
                b = KerbalKonstructs.API.getStaticInstanceByUUID(ub);
                Assert.True((b.gameObject.transform.position - moved).magnitude < 0.01f);
                Assert.Equal(ub + ":Start", State(a).Connections["End"]);
                Assert.Equal(ua + ":End", State(b).Connections["Start"]);
                Assert.Equal(42, State(a).TollCost);
                Assert.False(HighwaysSave.Current.AutoCentreCamera);
                Show();
                Run("pick " + ua);
                Assert.Equal("off", Control("Auto-centre camera").Value);
                AutoCentre(true);

                // A restore that fails shows why and offers a retry.
                State(a).Definition = "Missing_Piece";
                HighwaysSave.Current.BeginRestore();
                Run("frames 1");
                Assert.NotNull(Control("Restoring this save's roads and earthworks…"));
                Run("frames 5");
                Assert.NotNull(Control("Road restore failed: The saved road definition is unavailable: Missing_Piece"));
                State(a).Definition = "D3M_Straight_40_Plain";
                Run("click Retry road restore");
                Run("frames 5");
                Assert.True(string.IsNullOrEmpty(HighwaysSave.Current.RestoreError));
                Assert.NotNull(Control("Selected piece") ?? Control("Piece inspector"));
            }
            finally
            {
                Delete(KerbalKonstructs.API.getStaticInstanceByUUID(ua));
                Delete(KerbalKonstructs.API.getStaticInstanceByUUID(ub));
            }
        }

        [Fact]
        public void E10_MainMenuClearsTerrainAndTheSaveObject()
        {
            Run("save");
            FieldInfo identity = typeof(Earthworks).GetField("saveIdentity", BindingFlags.Static | BindingFlags.NonPublic);
            identity.SetValue(null, "left over");
            Earthworks.AppliedCount = 3;
            Run("scene mainmenu");
            try
            {
                Assert.Null(HighwaysSave.Current);
                Assert.Equal(0, Earthworks.AppliedCount);
                Assert.Null(identity.GetValue(null));
            }
            finally { Run("scene flight"); }
            Assert.NotNull(HighwaysSave.Current);
        }
    }
}
