/*
 * Runs the Kerbin Highways road editor end to end inside one shared game host. Each step is a text
 * command (click, key, set, pick, frames) sent through the fixture. Results are read from the
 * editor window's controls, the save's road states, and private fields reached by reflection. Show
 * opens the window, Place builds on it to add one piece and return it by diffing the static list,
 * and Delete selects and removes pieces one at a time. Tests share the host's static state, so
 * each places its own pieces, deletes them at the end and puts back any toggles it changed.
 * Pure-logic tests call parsing, search, group naming, registry unlinking and snap tolerance
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;
using API = KerbalKonstructs.API;

namespace KerbinHighways.Tests
{
    /// <summary>
    /// Binds every test to the single HostFixture; with test parallelization disabled for the
    /// assembly, commands from different tests never interleave.
    /// </summary>
    [Collection("host")]
    public sealed class EditorTests
    {
        /// <summary>
        /// Title must equal the window title exactly for Window to find it; Plain and Lit are
        /// catalogue ids and also serve as library search text.
        /// </summary>
        const string Title = "Kerbin Highways · save-local road editor", Plain = "D3M_Straight_40_Plain", Lit = "D3M_Straight_40_Lit";
        /// <summary>
        /// Covers private instance and static fields: the editor's selected and status, KK's
        /// camControl and Earthworks.saveIdentity.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        readonly HostFixture fixture;
        public EditorTests(HostFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Each command finishes in fixture.Run before the next starts, so a test can chain an
        /// action with "frames n" to let the host advance frames before asserting.
        /// </summary>
        void Do(params string[] commands) { foreach (string c in commands) fixture.Run(c); }
        /// <summary>
        /// Reads a private field by name from the first RoadEditor in the scene; if the field name
        /// does not exist or no editor is found, the read throws instead of yielding a default.
        /// </summary>
        static T Field<T>(string name) => (T)typeof(RoadEditor).GetField(name, Hidden).GetValue(HostFixture.Find<RoadEditor>());
        static StaticInstance Selected => Field<StaticInstance>("selected");
        static string Status => Field<string>("status");
        /// <summary>
        /// Null whenever the window is closed; Control is null if either the window or a control
        /// with that exact text is missing, so Assert.NotNull(Control(text)) checks that a message
        /// is on screen.
        /// </summary>
        static GUIWindow Window => GUIHost.Windows.FirstOrDefault(w => w.Title == Title);
        static GUIControl Control(string text) => Window?.Controls.FirstOrDefault(c => c.Text == text);
        static RoadState State(StaticInstance s) => HighwaysSave.Current.Roads[s.UUID];
        /// <summary>
        /// True while the editor's lock id sits in KSP's input lock stack; E1 expects it exactly
        /// while the pointer is over the open window.
        /// </summary>
        static bool Locked => InputLockManager.lockStack.ContainsKey("KerbinHighwaysUI");
        /// <summary>
        /// Compares the distance between the two points with a tolerance, e.g. expected (0,0,5) and
        /// actual (0,0,5.03) differ by 0.03 m, inside 0.1.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float metres) => Assert.InRange((expected - actual).magnitude, 0, metres);
        /// <summary>
        /// Read fresh on each access, so a snapshot taken before an action can be diffed against
        /// the list afterwards.
        /// </summary>
        static StaticInstance[] All => StaticDatabase.allStaticInstances;

        /// <summary>
        /// Presses alt+h only when no window is found, then requires the window to exist.
        /// </summary>
        void Show() { if (Window == null) Do("key alt+h"); Assert.NotNull(Window); }

        /// <summary>
        /// Place leaves the library search cleared, so the next Place or variant search starts from
        /// an empty field.
        /// </summary>
        StaticInstance Place(string search = Plain)
        {
            Show();
            Do("click Library", "set \"Search\" " + search);
            var before = All;
            Do("click Place selected piece", "click Clear");
            // Single throws unless exactly one new static appeared, so a placement that adds none
            // or several fails here.
            return All.Single(s => !before.Contains(s));
        }

        /// <summary>
        /// Pieces are removed in the order given; each must still exist when its turn comes.
        /// </summary>
        void Delete(params StaticInstance[] pieces)
        {
            foreach (StaticInstance s in pieces)
            {
                Show();
                // Picks by UUID only when the piece is not already selected.
                if (Selected != s) Do("pick " + s.UUID);
                // Two frames let the removal finish before the next pick or assertion.
                Do("click Delete", "frames 2");
            }
        }

        /// <summary>
        /// Selects a piece from the Placed list, whose toggles are addressed by label plus an index
        /// among pieces with that label.
        /// </summary>
        void ChoosePlaced(StaticInstance s)
        {
            string label = Catalogue.ById[State(s).Definition].Label;
            // The index counts earlier roads in Roads enumeration order that still have a live
            // static and share the label, e.g. the second Plain piece placed gets index 1. It
            // matches the list only if the list follows that order and skips roads with no static.
            int n = HighwaysSave.Current.Roads.Values.TakeWhile(r => r.Uuid != s.UUID).Count(r => API.getStaticInstanceByUUID(r.Uuid) != null
                && Catalogue.ById.TryGetValue(r.Definition, out RoadDefinition d) && d.Label == label);
            Do("click Placed", "toggle " + label + " " + n);
        }

        /// <summary>
        /// Toggles only when the control's current value differs, so asking for the current state
        /// does nothing.
        /// </summary>
        void AutoCentre(bool on) { if ((Control("Auto-centre camera").Value == "on") != on) Do("toggle Auto-centre camera"); }

        /// <summary>
        /// Moves a connector's local position from the catalogue definition into world space
        /// through the piece's transform; Single throws if the name is absent or repeated.
        /// </summary>
        static Vector3 End(StaticInstance s, string name) =>
            s.gameObject.transform.TransformPoint(Catalogue.ById[State(s).Definition].Connectors.Single(c => c.Name == name).Position);

        [Fact]
        public void E1_OpenCloseByToolbarAltHF2_LockUnderPointer()
        {
            // Starts from a closed window so that the toolbar button is what opens it.
            if (Window != null) Do("click Close");
            // Takes the toolbar line that mentions RoadEditor and sends the text before its first
            // colon back as the button to press.
            Do("toolbar " + fixture.Run("toolbar").Split('\n').First(l => l.Contains("RoadEditor")).Split(':')[0]);
            string gui = fixture.Run("gui");
            foreach (string part in new[] { "\"" + Title + "\"", "Toolbar \"Library\"", "Toolbar \"Placed\"", "Toolbar \"Terrain\"" }) Assert.Contains(part, gui);

            // Unity's mouse y counts up from the bottom while the window rect's y counts down from
            // the top, so Screen.height - (y + 50) puts the pointer 50 px inside the window's
            // top-left corner.
            Input.SetMouse(new Vector3(Window.Rect.x + 50, Screen.height - (Window.Rect.y + 50), 0));
            Do("frames 1");
            Assert.True(Locked);
            Do("key f2");
            // F2 hides the window, and the input lock must go with it.
            Assert.True(Window == null && !Locked);
            // Moves the pointer to the bottom-right corner, outside the window, so the reopened
            // window must not take the lock.
            Input.SetMouse(new Vector3(Screen.width - 2, 2, 0));
            Do("key f2", "frames 1");
            Assert.True(Window != null && !Locked);

            Do("click Close");
            Assert.Null(Window);
            // After Close the toolbar entry reports its icon as off.
            Assert.Contains("RoadEditor icon KerbinHighways/Assets/ToolbarIcon off", fixture.Run("toolbar"));
            Do("key alt+h");
            Assert.NotNull(Window);
        }

        [Fact]
        public void E2_Place_OwnGroup20mNorthOnGround()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            StaticInstance placed = Place();
            Assert.True(KKAdapter.IsOwnedGroup(placed.Group) && placed.isInSavegame);
            // The piece must be the only static in its group.
            Assert.Single(All, s => s.Group == placed.Group);
            CelestialBody body = placed.CelestialBody;
            Vector3d world = placed.gameObject.transform.position;
            double lat = body.GetLatitude(world), lon = body.GetLongitude(world);
            // 20 m north is 20 / R radians of latitude; on Kerbin (R = 600000 m) that is about
            // 0.00191°, checked to 5 decimals with longitude unchanged.
            Assert.Equal(v.latitude + 20.0 / body.Radius * 180.0 / Math.PI, lat, 5);
            Assert.Equal(v.longitude, lon, 5);
            // Altitude plus radius is distance from the body centre; subtracting the PQS surface
            // height at that point gives height above terrain, which must be 0 to 0.5 m.
            Assert.InRange(body.GetAltitude(world) + body.Radius - body.pqsController.GetSurfaceHeight(body.GetRelSurfaceNVector(lat, lon)), 0.0, 0.5);
            Assert.Same(placed, Selected);
            Assert.Equal("Placed D3M Straight · Plain. It belongs only to this save.", Status);

            // A nonsense search must show the empty-result hint and disable placing.
            Do("set \"Search\" zzqx");
            Assert.NotNull(Control("No matching pieces. Try a shorter search or Clear."));
            Assert.False(Control("Place selected piece").Enabled);
            Do("click Clear");
            Delete(placed);
        }

        [Fact]
        public void E2_PlacementNeedsAVesselOnKerbin()
        {
            Show();
            Do("click Library");
            Vessel vessel = FlightGlobals.ActiveVessel;
            // With no active vessel the place button must be disabled after one frame; the finally
            // block puts the vessel back even when the assertion fails, so later tests still have
            // one.
            FlightGlobals.ActiveVessel = null;
            try { Do("frames 1"); Assert.False(Control("Place selected piece").Enabled); }
            finally { FlightGlobals.ActiveVessel = vessel; }
        }

        [Fact]
        public void E3_SelectByListOrClick_FocusesAndReleasesCamera()
        {
            StaticInstance a = Place(), b = Place();
            // Reads Kerbal Konstructs' private static camera controller so the test can see
            // whether it is active.
            var camera = (CameraController)typeof(KerbalKonstructs.KerbalKonstructs).GetField("camControl", Hidden).GetValue(null);
            // Finds the parent of the editor's camera-centre object, null when no such object
            // exists, to check which piece the camera is anchored to.
            Func<Transform> anchored = () => GameObject.Find("KH selected-road camera centre")?.transform.parent;
            AutoCentre(true);
            ChoosePlaced(a);
            Assert.True(camera.active);
            Assert.Same(a.gameObject.transform, anchored());
            Do("click Return to vessel");
            // Returning to the vessel must both stop the KK camera and drop its KKCamControls
            // input lock.
            Assert.False(camera.active || InputLockManager.lockStack.ContainsKey("KKCamControls"));

            Do("pick " + b.UUID);
            Assert.Same(b, Selected);
            Assert.Same(b.gameObject.transform, anchored());
            // With auto-centre off the camera stays released, while Centre camera still focuses it
            // on demand.
            AutoCentre(false);
            Assert.False(camera.active);
            Do("click Centre camera");
            Assert.True(camera.active);
            Do("click Return to vessel");
            // Auto-centre is switched back on so other tests start from that state.
            AutoCentre(true);
            Delete(a, b);
        }

        [Fact]
        public void E4_MoveRotate_OwnAxes_DropLinksMarkDirty()
        {
            StaticInstance a = Place(), b = Place();
            // Links are written straight into both road states so the move can be seen to drop
            // them.
            State(a).Connections["End"] = b.UUID + ":Start";
            State(b).Connections["Start"] = a.UUID + ":End";
            Transform t = b.gameObject.transform;
            Vector3 start = t.position, forward = t.forward;
            Quaternion rotation = t.rotation;
            // Moves b, the piece selected by the last Place, 5 m along its own forward axis.
            Do("set \"Move (m)\" 5", "click Forward");
            // World positions pass through body-sized group frames in single precision: a few cm.
            Near(start + forward * 5, t.position, 0.1f);
            // Moving must clear links on both ends and mark the moved piece dirty.
            Assert.True(State(a).Connections.Count == 0 && State(b).Connections.Count == 0 && State(b).Dirty);
            Do("set \"Rotate (°)\" 90", "click Rotate +90°");
            // Multiplying on the right applies the 90° yaw in the piece's own frame, about its
            // local up axis.
            Assert.InRange(Quaternion.Angle(t.rotation, rotation * Quaternion.Euler(0, 90, 0)), 0, 0.01f);
            // A zero step and a non-numeric step must both disable the move buttons.
            foreach (string step in new[] { "0", "abc" })
            {
                Do("set \"Move (m)\" " + step);
                Assert.False(Control("Forward").Enabled);
            }
            // Puts the step fields back to 1 m and 5° for the tests that follow.
            Do("set \"Move (m)\" 1", "set \"Rotate (°)\" 5");
            Delete(a, b);
        }

        /// <summary>
        /// Valid only when positive, finite and at most the maximum: 180.01 exceeds 180, zero is
        /// not positive, a comma decimal is rejected, and Infinity fails even against
        /// double.MaxValue.
        /// </summary>
        [Theory]
        [InlineData("1.5", 100000, true)]
        [InlineData("180.01", 180, false)]
        [InlineData("0", 180, false)]
        [InlineData("1,5", 180, false)]
        [InlineData("Infinity", double.MaxValue, false)]
        public void EditorSteps_PositiveFiniteUpToMaximum(string text, double maximum, bool valid)
        {
            Assert.Equal(valid, EditorSteps.TryParse(text, maximum, out _));
        }

        [Fact]
        public void E5_Variant_SwapsInPlace_RollsBackOnFailure()
        {
            StaticInstance piece = Place();
            Vector3 where = piece.gameObject.transform.position;
            string group = piece.Group;
            // Searching Lit and applying the library variant swaps the selected piece in place.
            Do("set \"Search\" " + Lit, "click Apply library variant", "click Clear");
            // Same object and group, with Lit recorded both on the static and in the road state.
            Assert.True(piece.VariantName == "Lit" && State(piece).Definition == Lit && piece.Group == group);
            Assert.Equal(where, piece.gameObject.transform.position);
            Assert.NotNull(piece.gameObject.transform.Find("d3m_straight_40_lit"));

            // Switches back to Plain directly, so the failing swap below starts from a known
            // variant.
            KKAdapter.SetVariant(piece, Catalogue.ById[Plain]);
            // A broken Lit variant makes KK's respawn throw after the model has been swapped.
            ModelVariant variant = piece.model.variants["Lit"];
            var parts = variant.transforms2Deactivate;
            // With this list nulled, switching to Lit throws; the finally block restores it so the
            // model data is whole again for later tests.
            variant.transforms2Deactivate = null;
            try { Assert.ThrowsAny<Exception>(() => KKAdapter.SetVariant(piece, Catalogue.ById[Lit])); }
            finally { variant.transforms2Deactivate = parts; }
            // After the failure the piece must be back on Plain, active, with the plain model
            // child present.
            Assert.True(piece.VariantName == "Plain" && piece.gameObject.activeSelf);
            Assert.NotNull(piece.gameObject.transform.Find("d3m_straight_40"));
            Delete(piece);
        }

        [Fact]
        public void E6_Duplicate_8mRightOwnGroupSameLookAndTolls()
        {
            StaticInstance original = Place(Lit);
            // Non-default toll values make it visible whether the duplicate copies them.
            State(original).TollEnabled = false;
            State(original).TollCost = 25;
            var before = All;
            Do("click Duplicate");
            StaticInstance copy = All.Single(s => !before.Contains(s));
            Transform source = original.gameObject.transform, made = copy.gameObject.transform;
            // The copy sits 8 m along the source's right axis with the same rotation.
            Near(source.position + source.right * 8, made.position, 0.1f);
            Assert.InRange(Quaternion.Angle(made.rotation, source.rotation), 0, 0.01f);
            Assert.True(copy.Group != original.Group && KKAdapter.IsOwnedGroup(copy.Group) && copy.VariantName == "Lit" && copy == Selected);
            Assert.True(!State(copy).TollEnabled && State(copy).TollCost == 25);
            Delete(original, copy);
        }

        [Fact]
        public void E7_Delete_RemovesStaticStateLinksGroupEarthworks()
        {
            StaticInstance a = Place(), b = Place();
            State(a).Connections["End"] = b.UUID + ":Start";
            State(b).Connections["Start"] = a.UUID + ":End";
            string group = b.Group;
            // Apply / recalculate builds earthworks that are recorded in the road's Applied list.
            Do("click Apply / recalculate", "frames 2");
            Assert.NotEmpty(State(b).Applied);
            Delete(b);
            // After the delete, the global earthworks count must equal what the remaining roads
            // still hold, so b's share is gone.
            Assert.Equal(HighwaysSave.Current.Roads.Values.Sum(r => r.Applied.Count), Earthworks.AppliedCount);
            Assert.True(API.getStaticInstanceByUUID(b.UUID) == null && !HighwaysSave.Current.Roads.ContainsKey(b.UUID));
            Assert.Empty(State(a).Connections);
            // The piece's own group must be removed along with it.
            Assert.Null(API.GetGroupCenter(group, "Kerbin"));
            Assert.Equal("Removed the piece and its earthworks from this save.", Status);
            Delete(a);
        }

        [Fact]
        public void E8_Snap_EndsMeetWithin2mm_LinkedBothWays()
        {
            StaticInstance a = Place(), b = Place();
            // Entering snap mode, switching to the library and its snap-target button, then
            // cancelling must bring back the normal snap button.
            Do("click Snap this end to another piece…", "click Library", "click Choose snap target from placed pieces", "click Cancel snapping");
            Assert.NotNull(Control("Snap this end to another piece…"));
            // Snaps the selected piece b's Start to a connector on a, chosen from the Placed list.
            Do("click Snap this end to another piece…");
            ChoosePlaced(a);
            Assert.Same(b, Selected);
            // The connector name on a is recovered by dropping a's UUID and the colon, e.g.
            // "<a>:End" gives "End".
            string link = State(b).Connections["Start"], theirs = link.Substring(a.UUID.Length + 1);
            Assert.Equal(a.UUID + ":" + theirs, link);
            Assert.Equal(b.UUID + ":Start", State(a).Connections[theirs]);
            Near(End(a, theirs), End(b, "Start"), 0.002f);
            Assert.StartsWith("Snapped Start to " + theirs, Status);
            Delete(a, b);
        }

        [Fact]
        public void E8_SnapRefusesProfilesThatDoNotMatch()
        {
            // D3 and D3M connectors have different profiles, so the snap must be refused and b
            // left where it was.
            StaticInstance d3 = Place("D3_Straight_40"), road = Place();
            Vector3 start = road.gameObject.transform.position;
            Do("click Snap this end to another piece…");
            ChoosePlaced(d3);
            Assert.Equal("No matching target connection. Use a transition piece.", Status);
            Assert.Empty(State(road).Connections);
            Assert.Equal(start, road.gameObject.transform.position);
            Do("click Cancel snapping");
            Delete(d3, road);
        }

        [Fact]
        public void PrecisionSnap_TwoMillimetresUnder1km_BeyondItTheMoveAndLinksAreUndone()
        {
            StaticInstance a = Place(), b = Place();
            RoadDefinition def = Catalogue.ById[Plain];
            // Tolerance is 2 mm when the piece is under 1000 m long and 10 mm at 1000 m.
            Assert.Equal(0.002, PrecisionSnap.Tolerance(def, new RoadDefinition { Length = 999.9 }));
            Assert.Equal(0.010, PrecisionSnap.Tolerance(def, new RoadDefinition { Length = 1000 }));
            // A stand-alone link that must survive the failed snap unchanged.
            State(b).Connections["End"] = "elsewhere:Start";
            Transform t = b.gameObject.transform, parent = t.parent;
            Vector3 position = t.localPosition;
            // So far out that single precision cannot place the piece within 2 mm.
            var far = new Connector { Name = "End", Profile = "D3M", HalfWidth = 17.25, Position = new Vector3(0.3f, 0f, 16000000.4f), Direction = Vector3.forward };
            Assert.Contains("exceeded the snap tolerance", Assert.Throws<InvalidOperationException>(() => PrecisionSnap.Apply(b, def, def.Connectors[0], a, def, far)).Message);
            // The failed snap must restore local position, parent and links exactly.
            Assert.Equal(position, t.localPosition);
            Assert.Same(parent, t.parent);
            Assert.Equal("elsewhere:Start", State(b).Connections["End"]);
            Delete(a, b);
        }

        /// <summary>
        /// Accepts KH plus exactly 32 hex digits in either case; the hyphenated GUID form, a
        /// non-hex digit and null are rejected.
        /// </summary>
        [Theory]
        [InlineData("KH0123456789abcdef0123456789ABCDEF", true)]
        [InlineData("KH01234567-89ab-cdef-0123-456789abcdef", false)]
        [InlineData("KH0123456789abcdef0123456789abcdeg", false)]
        [InlineData(null, false)]
        public void IsOwnedGroup_OnlyKHAndThirtyTwoHexDigits(string name, bool owned)
        {
            Assert.Equal(owned, KKAdapter.IsOwnedGroup(name));
        }

        [Fact]
        public void RoadRegistry_RemoveUnlinksEveryRoadPointingAtIt()
        {
            // "ab" and "abc" share a prefix, so removing "ab" must match whole ids and leave the
            // x–abc links alone.
            var roads = new[] { "ab", "abc", "x" }.ToDictionary(id => id, id => new RoadState { Uuid = id });
            roads["ab"].Connections["End"] = "x:Start";
            roads["x"].Connections["Start"] = "ab:End";
            roads["x"].Connections["End"] = "abc:Start";
            roads["abc"].Connections["Start"] = "x:End";
            // Removing an unknown id returns null; a known id returns its state.
            Assert.Null(RoadRegistry.Remove(roads, "missing"));
            Assert.Same(roads["ab"], RoadRegistry.Remove(roads, "ab"));
            Assert.Equal(new[] { "End" }, roads["x"].Connections.Keys);
            Assert.Equal("x:End", roads["abc"].Connections["Start"]);
            // Disconnect clears x's own links and the back-link held by abc.
            RoadRegistry.Disconnect(roads, "x");
            Assert.True(roads["x"].Connections.Count == 0 && roads["abc"].Connections.Count == 0);
        }

        /// <summary>
        /// Wraps "; "-separated lines in a KH_DEFINITION node; nested CONNECTOR blocks spell out
        /// their newlines because only "; " is replaced.
        /// </summary>
        static RoadDefinition Parse(string body) => RoadDefinition.Parse(ConfigNode.Parse("KH_DEFINITION\n{\n" + body.Replace("; ", "\n") + "\n}").GetNodes("KH_DEFINITION")[0]);

        [Fact]
        public void Catalogue_ParsingRulesAndLibraryFilter()
        {
            RoadDefinition d3 = Parse("family = D3M; halfWidth = 13.95; CONNECTOR\n{\nprofile = D3M\n}\nCONNECTOR\n{\nprofile = D3MAbutment\n}\n" +
                "CONNECTOR\n{\nprofile = D3M\nhalfWidth = 17.25\n}");
            // With the definition's half-width 13.95, the D3M family and the connectors without
            // their own half-width come out as D3, while the connector with 17.25 keeps D3M.
            Assert.Equal("D3", d3.Family);
            Assert.Equal(new[] { "D3", "D3Abutment", "D3M" }, d3.Connectors.Select(c => c.Profile));
            Assert.Equal("D3M", Parse("family = D3M; shoulder = true").Family);
            // A railway bridge marked elevated still parses as not elevated, while a D2 bridge is
            // elevated without the key.
            Assert.False(Parse("family = Railway; shape = Bridge; elevated = true").Elevated);
            Assert.True(Parse("family = D2; shape = Bridge").Elevated);
            // hidden is read case-insensitively; hidden pieces are left out of filter results and
            // of the family list.
            RoadDefinition hidden = Parse("id = h; family = S2; shape = Straight; hidden = TRUE");
            Assert.Empty(EditorBrowser.Filter(new[] { hidden }, "S2", "Straight", "S2"));
            Assert.Empty(Catalogue.AvailableFamilies(new[] { hidden }));
            // A non-blank search returns matching pieces whatever family and shape are chosen; a
            // whitespace-only search falls back to the family and shape filter.
            Assert.Equal(new[] { Plain, Lit, "D3_Straight_40" }, EditorBrowser.Filter(Catalogue.All, "Sign", "Post", "straight 40").Select(d => d.Id));
            Assert.Equal(new[] { "Sign_Direction_Post" }, EditorBrowser.Filter(Catalogue.All, "Sign", "Post", " ").Select(d => d.Id));
        }

        /// <summary>
        /// Words are split on runs of spaces and matched case-insensitively, and every word must
        /// match, so "straight curve" fails.
        /// </summary>
        [Theory]
        [InlineData(Lit, "STRAIGHT   lit", true)]
        [InlineData(Lit, "straight curve", false)]
        [InlineData("D3M_TollPlaza_140", "toll plaza", true)]
        public void Search_EveryWordMatchesIgnoringCase(string id, string query, bool matches)
        {
            Assert.Equal(matches, EditorBrowser.Matches(Catalogue.ById[id], query));
        }

        [Fact]
        public void E9_SaveReload_RestoresRoadsLinksTollsCamera()
        {
            StaticInstance a = Place(), b = Place();
            string ua = a.UUID, ub = b.UUID;
            // Moves b, the selected piece, 7 m, then resets the step to 1.
            Do("set \"Move (m)\" 7", "click Forward", "set \"Move (m)\" 1");
            Vector3 moved = b.gameObject.transform.position;
            State(a).Connections["End"] = ub + ":Start";
            State(b).Connections["Start"] = ua + ":End";
            State(a).TollCost = 42;
            // Auto-centre is turned off so the save can be checked for carrying it.
            AutoCentre(false);
            Do("click Save game");
            Assert.Equal("Saved roads, signs and earthworks to this save.", Status);
            // Counts trimmed "ROAD" lines in the save file, expecting one node per road state.
            Assert.Equal(HighwaysSave.Current.Roads.Count, File.ReadLines(Path.Combine(fixture.Host.Root, "saves", HighLogic.SaveFolder, "persistent.sfs")).Count(l => l.Trim() == "ROAD"));

            // Ten frames give the reload time to respawn statics and restore road state.
            Do("load", "frames 10");
            Assert.Equal("", HighwaysSave.Current.RestoreError);
            // Pieces are fetched again by UUID after the load.
            a = API.getStaticInstanceByUUID(ua);
            b = API.getStaticInstanceByUUID(ub);
            Near(moved, b.gameObject.transform.position, 0.01f);
            Assert.True(State(a).Connections["End"] == ub + ":Start" && State(b).Connections["Start"] == ua + ":End");
            Assert.True(State(a).TollCost == 42 && !HighwaysSave.Current.AutoCentreCamera);
            Show();
            Do("pick " + ua);
            Assert.Equal("off", Control("Auto-centre camera").Value);
            AutoCentre(true);

            // An unknown definition makes the restore fail, first showing the progress message and
            // then the error.
            State(a).Definition = "Missing_Piece";
            HighwaysSave.Current.BeginRestore();
            Do("frames 1");
            Assert.NotNull(Control("Restoring this save's roads and earthworks…"));
            Do("frames 5");
            Assert.NotNull(Control("Road restore failed: The saved road definition is unavailable: Missing_Piece"));
            State(a).Definition = Plain;
            // With the definition put back, Retry must clear the error.
            Do("click Retry road restore", "frames 5");
            Assert.Equal("", HighwaysSave.Current.RestoreError);
            Delete(a, b);
        }

        [Fact]
        public void E10_MainMenuClearsTerrainAndSave()
        {
            // Saves first so the scene switch starts from a saved state.
            Do("save");
            FieldInfo identity = typeof(Earthworks).GetField("saveIdentity", Hidden);
            // A leftover identity and earthworks count make the main-menu reset visible.
            identity.SetValue(null, "left over");
            Earthworks.AppliedCount = 3;
            Do("scene mainmenu");
            // The finally block returns to flight even on failure, so later tests have a scene and
            // a save.
            try { Assert.True(HighwaysSave.Current == null && Earthworks.AppliedCount == 0 && identity.GetValue(null) == null); }
            finally { Do("scene flight"); }
            Assert.NotNull(HighwaysSave.Current);
        }
    }
}
