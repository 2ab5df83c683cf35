/*
 * Drives the running game through the fixture's text commands and checks the results. Commands
 * such as gui, key, click, set, pick, vessel and frames place road pieces from the editor's
 * library, snap and move them, and shift the vessel. The tests then inspect the colliders,
 * renderers, textures and config that result, and delete the pieces and undo vessel moves so the
 * next test starts from the same scene. Place leaves the editor open with the new piece selected,
 * which the Snap and Move clicks that follow rely on. The later tests call the pure policy and
 * geometry methods directly with small worked numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    // Issue 13: the automatic presentation jobs A1–A6 and the rules they rest on.
    [Collection("host")]
    public sealed class PresentationTests
    {
        readonly HostFixture fixture;
        public PresentationTests(HostFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Sends one command line to the host and returns its text reply, which the tests search
        /// for GUI labels and listings.
        /// </summary>
        string Run(string command) => fixture.Run(command);

        /// <summary>
        /// Sends alt+h only when the gui dump's mention of the road editor differs from the wanted
        /// state, so asking for the state the editor is already in does nothing.
        /// </summary>
        void Editor(bool open) { if (Run("gui").Contains("save-local road editor") != open) Run("key alt+h"); }

        /// <summary>
        /// Skips the statics listing's first line and takes the first space-separated word of each
        /// later row. Words of 30 characters or fewer are dropped, so only UUIDs are kept. ToList
        /// fixes the set at the moment of the call, so a later listing can be compared against it.
        /// </summary>
        IEnumerable<string> Uuids() => Run("statics").Split('\n').Skip(1).Select(l => l.Split(' ')[0]).Where(u => u.Length > 30).ToList();

        /// <summary>
        /// Finds the new piece's UUID as the difference between the listings taken before and after
        /// placing. Single fails the test if placing added no piece or more than one. Two frames
        /// pass before the second listing so the piece is registered.
        /// </summary>
        string Place(string search, string choice)
        {
            Editor(true); Run("click Library"); Run("set Search " + search); Run("click " + choice);
            var before = Uuids();
            Run("click Place selected piece"); Run("frames 2");
            return Uuids().Except(before).Single();
        }

        // Frames, with a little real time for background builds, until done holds.
        void Until(Func<bool> done, string what)
        {
            // Runs at most 100 rounds of two frames plus 1 ms of sleep. The final assert evaluates
            // done once more, so a condition that holds just after the last round still passes,
            // and what names the wait that timed out.
            for (int i = 0; i < 100 && !done(); i++) { Run("frames 2"); Thread.Sleep(1); }
            Assert.True(done(), what);
        }

        // Snaps the selected piece's Start to the target's nearest end, as the Placed tab does.
        void Snap(string target) { Run("click Placed"); Run("click Snap this end to another piece…"); Run("pick " + target); Run("frames 5"); }

        /// <summary>
        /// Looks the static up through the Kerbal Konstructs API by UUID. Root and Named build on
        /// this lookup.
        /// </summary>
        static StaticInstance Instance(string uuid) => KerbalKonstructs.API.getStaticInstanceByUUID(uuid);
        static GameObject Root(string uuid) => Instance(uuid).gameObject;

        /// <summary>
        /// Picks each UUID in turn and deletes it with the editor open, then closes the editor.
        /// </summary>
        void Remove(params string[] uuids)
        {
            Editor(true); foreach (string uuid in uuids) { Run("pick " + uuid); Run("click Delete"); } Editor(false);
        }

        /// <summary>
        /// Includes inactive children and matches the exact object name, so it can yield none, one
        /// or several objects.
        /// </summary>
        static IEnumerable<GameObject> Named(string uuid, string name) => Root(uuid).GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).Where(g => g.name == name);

        /// <summary>
        /// Places the second straight 60 m further along the vessel's track and snaps its Start to
        /// the first straight. Each piece must get exactly one driving-surface collider, and the
        /// GUI must count one smooth join.
        /// </summary>
        [Fact]
        public void A1_SnappedStraightsGetDrivingSurfacesAndOneContinuousJoin()
        {
            string first = Place("straight", "D3M / Straight");
            Run("vessel move 0 60");
            string second = Place("straight", "D3M / Straight");
            Snap(first);
            Assert.Contains("Collision: 1 smooth road joins", Run("gui"));
            Assert.All(new[] { first, second }, u => Assert.Single(Named(u, "KH_Collision_DrivingSurface")));
            // One shared join, and a wheel coming down onto the seam lands on it.
            Vector3 at = Named(first, "KH_Collision_ContinuousJoin").Concat(Named(second, "KH_Collision_ContinuousJoin")).Single().transform.position, up = (at - (Vector3)FlightGlobals.currentMainBody.position).normalized;
            // The ray starts 3 m above the seam and reaches 6 m down, so it must hit the join
            // before anything else within 3 m on either side.
            Assert.True(Physics.Raycast(at + up * 3, -up, out RaycastHit hit, 6f));
            Assert.Equal("KH_Collision_ContinuousJoin", hit.collider.name);
            Remove(first, second);
            // Moves the vessel back by the 60 m offset from the start of the test, so later tests
            // see the same scene.
            Run("vessel move 0 -60");
        }

        [Fact]
        public void A1_OpenEndSittingOnTheGroundGetsARamp()
        {
            // A flat spot where, turned 5° and lowered one step, the Start end's corners sit
            // 0.03–0.10 m above the terrain 3 m out: one 25-row ramp strip is added there.
            Run("vessel goto -0.109805 -74.587303"); Run("frames 25");
            // Rotating by −5° and stepping Back twice by 1 m, then Down once by 0.05 m, brings the
            // Start end's corners to the 0.03–0.10 m band described above.
            string road = Place("straight", "D3M / Straight");
            Run("set Rotate (°) 5"); Run("click Rotate −5°"); Run("set Move (m) 1"); Run("click Back"); Run("click Back");
            Run("set Move (m) 0.05"); Run("click Down"); Run("frames 5");
            // The vertex count is read before Remove and asserted only after the vessel returns,
            // so a wrong count still leaves the scene clean.
            int vertices = Named(road, "KH_Collision_DrivingSurface").Single().GetComponent<MeshCollider>().sharedMesh.vertexCount;
            Remove(road);
            Run("vessel goto -0.0972 -74.5577"); Run("frames 25");
            // The expected 56 is the plain surface's 6 vertices plus 50 for the one ramp strip.
            Assert.Equal(6 + 50, vertices);
        }

        [Fact]
        public void A2_VisibilityFollowsVessel_MovesFarAnchorBack_RecoversPresentation()
        {
            string uuid = Place("straight", "D3M / Straight");
            Editor(false);
            StaticInstance instance = Instance(uuid);
            // The road's parent transform is the anchor that the recovery code moves.
            Transform road = instance.gameObject.transform, anchor = road.parent;
            // The private anchor drifts 1.5 km from its road, and the road's deck renderer is lost.
            Vector3 pose = road.position;
            // Moving the parent carries the child along, so the road's world pose is written back
            // at once and only the anchor ends up displaced.
            anchor.position += road.right * 1500; road.position = pose;
            // Finds the deck as the first renderer whose material is named Asphalt, then switches
            // it off so recovery has something to restore.
            Renderer deck = road.GetComponentsInChildren<Renderer>().First(r => r.sharedMaterial.name == "Asphalt"); deck.enabled = false;
            // Recovery must bring the anchor back within 50 m of the road, and the road must stay
            // within 1 cm of its pose.
            Until(() => (anchor.position - road.position).magnitude < 50, "anchor back at its road");
            Assert.True((road.position - pose).magnitude < 0.01, "the road itself stays put");
            Assert.True(deck.enabled, "presentation recovered");
            // At 40 km the piece's own GameObject is switched off. Back near, it must be active in
            // the hierarchy again.
            Run("vessel move 40000 0");
            Until(() => !instance.gameObject.activeSelf, "far piece switched off");
            Run("vessel move -40000 0");
            Until(() => instance.gameObject.activeInHierarchy, "near piece switched on");
            Remove(uuid);
        }

        static Texture2D Texture(string name) => GameDatabase.Instance.GetTexture("KerbinHighways/Assets/" + name, false);

        /// <summary>
        /// Builds a config whose name, type and node name are all type, and reads pairs as key,
        /// value, key, value. Registering it in the game database lets scene loading read it until
        /// the caller removes it.
        /// </summary>
        static UrlDir.UrlConfig Config(string type, params string[] pairs)
        {
            var config = new UrlDir.UrlConfig { name = type, type = type, config = new ConfigNode(type) };
            for (int i = 0; i < pairs.Length; i += 2) config.config.AddValue(pairs[i], pairs[i + 1]);
            GameDatabase.Instance.configs.Add(config);
            return config;
        }

        [Fact]
        public void A3_DistantRibbonsShowBeyondLocalCameras_AndTurnOffBySetting()
        {
            UrlDir.UrlConfig off = Config("KH_DISTANT_ROADS", "enabled", "false");
            // Reloads flight with distant roads disabled, where no ribbon root may appear. The
            // finally block removes the config and reloads flight, so the rest of this test and
            // later tests run with the default setting even after a failure.
            try { Run("scene flight"); Run("frames 3"); Assert.Null(GameObject.Find("KH_DistantRoads_VisualOnly")); }
            finally { GameDatabase.Instance.configs.Remove(off); Run("scene flight"); }
            string uuid = Place("straight", "D3M / Straight");
            Editor(false);
            // At 10 km the placed straight gets a grey ribbon under its UUID. Once back within
            // range of the local cameras, that ribbon's renderer is switched off.
            Run("vessel move 10000 0");
            Until(() => GameObject.Find("KH_DistantRoad_" + uuid) != null, "ribbon shown");
            MeshRenderer grey = GameObject.Find("KH_DistantRoad_" + uuid).GetComponentInChildren<MeshRenderer>();
            Assert.True(grey.enabled && grey.GetComponent<MeshFilter>().sharedMesh.name == "KH distant road ribbon");
            Run("vessel move -10000 0");
            Until(() => !grey.enabled, "ribbon hidden once covered");
            Remove(uuid);
            // A kink fixer's ribbon is keyed by its placement: once moved, only the new ribbon's bytes stay in the budget.
            string kink = Place("kink", "D3M / KinkFixer");
            // Sets the move step to 1 m, so the later Back click shifts the kink fixer by 1 m.
            Run("set Move (m) 1");
            Run("vessel move 10000 0");
            Func<GameObject> ribbon = () => GameObject.Find("KH_DistantRoads_VisualOnly")?.transform.Find("KH_DistantRoad_" + kink)?.gameObject;
            // Reads the private bytes field of the live DistantRoads add-on by reflection. It
            // serves as the ribbon memory budget.
            Func<long> budget = () => (long)typeof(DistantRoads).GetField("bytes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(HostFixture.Find<DistantRoads>());
            Until(() => ribbon() != null, "kink ribbon shown");
            GameObject first = ribbon(); long one = budget();
            Run("click Back");
            // The moved fixer must get a new ribbon object while the budget stays at its earlier
            // total, so the old ribbon's bytes have been released.
            Until(() => ribbon() != null && ribbon() != first, "moved kink ribbon shown");
            Assert.Equal(one, budget());
            Run("vessel move -10000 0");
            Remove(kink);
        }

        /// <summary>
        /// The bridge has exactly four parapet renderers. At 1000 m away they are all disabled and
        /// two batch meshes appear under the bridge. Back at the piece, the originals are
        /// re-enabled and both batch objects are switched off.
        /// </summary>
        [Fact]
        public void A4_CosmeticPartsBatchBeyond650m_OriginalsBackUnder500m()
        {
            string uuid = Place("bridge", "D3M / Bridge");
            Editor(false);
            Renderer[] parapets = Root(uuid).GetComponentsInChildren<Renderer>().Where(r => r.name.StartsWith("Parapet")).ToArray();
            Assert.Equal(4, parapets.Length);
            Run("vessel move -1000 0");
            Until(() => parapets.All(p => !p.enabled), "parapets batched");
            MeshFilter[] batches = Root(uuid).GetComponentsInChildren<MeshFilter>().Where(f => f.sharedMesh.name == "KH distant scenery batch").ToArray();
            Assert.Equal(2, batches.Length);
            Run("vessel move 1000 0");
            Until(() => parapets.All(p => p.enabled), "originals back");
            Assert.All(batches, b => Assert.False(b.gameObject.activeSelf));
            Remove(uuid);
        }

        [Fact]
        public void A5_MainMenuAppliesTextureDetailFromConfig()
        {
            // The config is read while the main menu loads and is removed in finally. Asphalt
            // takes the mip bias and anisotropy, SignBack takes the separate sign bias and
            // MotorwayAtlas keeps a bias of 0.
            UrlDir.UrlConfig detail = Config("KH_TEXTURE_DETAIL", "mipBias", "1.5", "anisotropy", "2", "signMipBias", "-0.5");
            string menu;
            try { menu = Run("scene mainmenu"); }
            finally { GameDatabase.Instance.configs.Remove(detail); }
            Assert.Contains("mip bias=1.5, anisotropy=2", menu);
            Texture2D asphalt = Texture("Asphalt");
            // mipmapCount above 1 is checked because a mip bias only has an effect on a texture
            // with mip levels.
            Assert.True(asphalt.mipMapBias == 1.5f && asphalt.anisoLevel == 2 && asphalt.mipmapCount > 1);
            Assert.Equal(-0.5f, Texture("SignBack").mipMapBias);
            Assert.Equal(0f, Texture("MotorwayAtlas").mipMapBias);
            // Loads the main menu again without the config so the default detail applies, then
            // returns to flight for the next tests.
            Run("scene mainmenu"); Run("scene flight");
        }

        /// <summary>
        /// Tilts an incoming straight and snaps a kink fixer to it. The fixer's label must report
        /// the tilt, its far connector must be level on the body, and its deck mesh must be bent.
        /// </summary>
        [Fact]
        public void A6_KinkFixerEasesIncomingSlopeAndBankToLevel_MeshesBend()
        {
            string incoming = Place("straight", "D3M / Straight");
            // Tilted as KK's own editor tilts a static: 5° down its length, 3° of bank.
            StaticInstance road = Instance(incoming);
            Transform t = road.gameObject.transform;
            // Applies the 5° pitch about the road's right axis and then the 3° bank about its
            // forward axis on top of the current rotation, then calls the instance's Update.
            t.rotation = Quaternion.AngleAxis(3, t.forward) * Quaternion.AngleAxis(5, t.right) * t.rotation; road.Update();
            Run("vessel move 0 60");
            string kink = Place("kink", "D3M / KinkFixer");
            Snap(incoming);
            StaticInstance fixer = Instance(kink);
            RoadDefinition definition = Catalogue.Find(fixer);
            // The regex reads the pitch and roll from the GUI label. They are parsed with the
            // invariant culture so a decimal point is read the same on every locale.
            Match label = Regex.Match(Run("gui"), @"Kink fixer: pitch (\S+) degrees, roll (\S+) degrees -> level exit");
            Assert.InRange(double.Parse(label.Groups[1].Value, CultureInfo.InvariantCulture), -5.05, -4.95);
            // Only the size of the roll is checked, so either bank direction passes.
            Assert.InRange(Math.Abs(double.Parse(label.Groups[2].Value, CultureInfo.InvariantCulture)), 2.95, 3.05);
            // A level exit on the body; the deck bent to end about 1.7 m above the 5° descent it started along.
            Connector end = KinkFixer.Effective(fixer, definition).Connectors[1];
            Transform ft = fixer.gameObject.transform;
            Vector3 up = (ft.TransformPoint(end.Position) - (Vector3)FlightGlobals.currentMainBody.position).normalized;
            // A dot product within ±0.001 of the body's up means the exit direction is level to
            // within about 0.06°.
            Assert.InRange(Vector3.Dot(ft.TransformDirection(end.Direction).normalized, up), -1e-3f, 1e-3f);
            // A dot product above 0.99999 keeps the exit's up within about 0.26° of the body's up.
            Assert.True(Vector3.Dot(ft.TransformDirection(end.Up).normalized, up) > 0.99999f);
            Mesh deck = fixer.gameObject.GetComponentsInChildren<MeshFilter>().First(f => f.name == "Deck").sharedMesh;
            Assert.EndsWith("_KinkFixer", deck.name);
            // Averages the heights of deck vertices 16 and 17. The result must lie between 1.5 and
            // 2 m, which holds the bend to the 1.7 m rise described above.
            Assert.InRange((deck.vertices[16].y + deck.vertices[17].y) / 2, 1.5f, 2f);
            Remove(kink, incoming);
            Run("vessel move 0 -60");
        }

        // ---- Rules the jobs rest on ----

        static readonly Tuple<Vector3[], int[]> Deck = Tuple.Create(new[] { new Vector3(-17.25f, 0, 0), new Vector3(17.25f, 0, 0), new Vector3(-17.25f, 0, 40), new Vector3(17.25f, 0, 40) }, new[] { 0, 2, 3, 0, 3, 1 });
        /// <summary>
        /// Deck is a 34.5 m wide, 40 m long flat rectangle made of two triangles. End builds a D3M
        /// connector at z that faces +z or −z and has the same 17.25 m half-width.
        /// </summary>
        static Connector End(float z, float dz) => new Connector { Name = "End", Profile = "D3M", Position = new Vector3(0, 0, z), Direction = new Vector3(0, 0, dz), Up = Vector3.up, HalfWidth = 17.25 };

        [Fact]
        public void A1_SectionsClipAndJoinFacingEndsWithoutFolding()
        {
            // A layer a metre lower never lowers the section; edges run left to right looking out of the end.
            var lower = Tuple.Create(Deck.Item1.Select(v => v + Vector3.down).ToArray(), Deck.Item2);
            // A section taken 12 m back from the end at z = 40 lies at z = 28 and spans from the
            // left edge at −17.25 to the right edge at +17.25.
            Assert.True(CollisionSurface.Section(new[] { Deck, lower }, End(40, 1), 12, out Vector3 left, out Vector3 right, 0, true));
            Assert.Equal(new[] { new Vector3(-17.25f, 0, 28), new Vector3(17.25f, 0, 28) }, new[] { left, right });
            // An end at z = 80 lies beyond the 40 m deck, so no section is found.
            Assert.False(CollisionSurface.Section(new[] { Deck }, End(80, 1), 12, out left, out right, 0, true));
            // Clipping 12 m back from the end at z = 40 leaves no point beyond z = 28, apart from
            // float rounding.
            Assert.True(CollisionSurface.Clip(new List<Vector3> { new Vector3(0, 0, 20), new Vector3(0, 0, 40), new Vector3(5, 0, 40) }, new Vector3(0, 0, 40), Vector3.forward, 12).All(v => v.z <= 28.001f));
            // B continues A from z = 40; its Start section is mirrored into A's frame, so the join is not folded.
            Assert.True(CollisionSurface.PreciseSection(new[] { Deck }, End(40, 1), 12, out RoadSection ours, 0, true) & CollisionSurface.PreciseSection(new[] { Deck }, End(0, -1), 12, out RoadSection theirs, 0, true));
            // The mapping's origin is the shared end at z = 40, and its axes are world-aligned.
            var map = new CollisionFrame.Mapping { Origin = new Vector3d(0, 0, 40), X = Vector3d.right, Y = Vector3d.up, Z = Vector3d.forward };
            var join = new CollisionSurface(new Vector3d(0, 0, 40));
            join.SmoothJoin(ours, theirs.Mapped(map, true));
            Assert.True(join.FacesUp(Vector3d.up));
            // Relative to the origin at z = 40, the join runs from −12 to +12, so it covers 12 m
            // of each piece.
            Assert.Equal(new[] { new Vector3(-17.25f, 0, -12), new Vector3(17.25f, 0, 12) }, new[] { join.Vertices.First(), join.Vertices.Last() });
            join = new CollisionSurface(new Vector3d(0, 0, 40));
            // Without mirroring, the other piece's section keeps its own left and right, so the
            // joined surface is folded and faces down.
            join.SmoothJoin(ours, theirs.Mapped(map, false));
            Assert.False(join.FacesUp(Vector3d.up));
            // For a pair of pieces exactly one order returns true, so only one piece builds their
            // shared join.
            Assert.True(RoadCollision.OwnsJoin("a", "b") ^ RoadCollision.OwnsJoin("b", "a"));
            Assert.True(RoadCollision.GroundRampAllowed(-0.01, 0.1));
            // A first value of −0.02, a second of 0.11 or a NaN each rule the ramp out, while
            // −0.01 and 0.1 are still allowed.
            Assert.False(RoadCollision.GroundRampAllowed(-0.02, 0) || RoadCollision.GroundRampAllowed(0, 0.11) || RoadCollision.GroundRampAllowed(double.NaN, 0));
        }

        /// <summary>
        /// Cases at a near limit of 0.2 and a range of 750 m. A depth of 0.1 is not covered, while
        /// 100 m and 740 m are. At 740 m a ribbon that is already shown stays uncovered. A 700 m
        /// depth with a 50 m radius is not covered.
        /// </summary>
        [Theory]
        [InlineData(100, 0, false, true)]
        [InlineData(0.1, 0, false, false)]
        [InlineData(740, 0, false, true)]
        [InlineData(740, 0, true, false)]
        [InlineData(700, 50, false, false)]
        public void A3_CoveredOnlyWithinTheLocalCameraRange(double depth, double radius, bool shown, bool covered)
        {
            Assert.Equal(covered, DistantRoadPolicy.Covered(depth, radius, 0.2, 750, shown));
        }

        [Fact]
        public void A3_PixelsAndHorizon()
        {
            // About 9.35 px; a distance under 1 m counts as 1 m; a flat or inverted view shows nothing.
            Assert.True(DistantRoadPolicy.Pixels(5, 1000, 60, 1080, 9.3));
            // The 9.35 px size passes a 9.3 px minimum and fails 9.4. At 0.1 m, counted as 1 m,
            // the size still stays under 10000 px.
            Assert.False(DistantRoadPolicy.Pixels(5, 1000, 60, 1080, 9.4) || DistantRoadPolicy.Pixels(5, 0.1, 60, 1080, 10000));
            // A 180° field of view or a screen 0 px tall fails even a 0.1 px minimum.
            Assert.False(DistantRoadPolicy.Pixels(5, 1000, 180, 1080, 0.1) || DistantRoadPolicy.Pixels(5, 1000, 60, 0, 0.1));
            const double R = 600000;
            // From 100 m over a 600 km body the horizon lies about √(2·100/600000) ≈ 0.018 rad
            // around the body. Ground points at 0.02 and 0.03 rad are therefore hidden.
            Vector3d camera = new Vector3d(0, R + 100, 0);
            Func<double, double, Vector3d> at = (angle, height) => new Vector3d(Math.Sin(angle), Math.Cos(angle), 0) * (R + height);
            Assert.False(DistantRoadPolicy.AboveHorizon(at(0.03, 0), 0, camera, R));
            // A point 300 m high at 0.03 rad rises above the horizon. The ground point at 0.02 rad
            // shows when the second argument is 1500.
            Assert.True(DistantRoadPolicy.AboveHorizon(at(0.03, 300), 0, camera, R));
            Assert.False(DistantRoadPolicy.AboveHorizon(at(0.02, 0), 0, camera, R));
            Assert.True(DistantRoadPolicy.AboveHorizon(at(0.02, 0), 1500, camera, R));
            // A camera below the surface radius counts the opposite side of the body, 3 rad away,
            // as visible.
            Assert.True(DistantRoadPolicy.AboveHorizon(at(3, 0), 0, new Vector3d(0, R - 10, 0), R));
        }

        /// <summary>
        /// Passes the squared distance. Going out from near, the switch to far comes between 600
        /// and 700. Coming back from far, it returns to near between 600 and 450.
        /// </summary>
        [Theory]
        [InlineData(false, 600, false)]
        [InlineData(false, 700, true)]
        [InlineData(true, 600, true)]
        [InlineData(true, 450, false)]
        public void A4_FarSwitchHasHysteresis(bool current, float distance, bool far) => Assert.Equal(far, DetailPolicy.Far(current, distance * distance));

        /// <summary>
        /// Among these cases only the Parapet material on a part named Parapet_L1 counts as
        /// cosmetic. Lamp posts, deck edges, pier batches and lamp lenses do not.
        /// </summary>
        [Theory]
        [InlineData("Parapet", "Parapet_L1", true)]
        [InlineData("LampPost", "Lamp1", false)]
        [InlineData("Concrete", "DeckEdge", false)]
        [InlineData("Concrete", "KH_PierBatch", false)]
        [InlineData("Steel", "LampLens", false)]
        public void A4_CosmeticParts(string material, string name, bool cosmetic) => Assert.Equal(cosmetic, DetailPolicy.Cosmetic(material, name));

        /// <summary>
        /// Builds a 1 m square tube along z with a ring every 10 m, where ring r is shifted
        /// sideways by offsets[r]. Every face is a separate quad of four vertices: a start cap,
        /// four sides per segment and an end cap, each split into triangles 0-1-2 and 0-2-3. The
        /// vertex count is therefore 8 + 16 per segment.
        /// </summary>
        static MeshDetail.Data Swept(params float[] offsets)
        {
            Func<int, int, Vector3> ring = (r, v) => new Vector3(offsets[r] + ((v == 1 || v == 2) ? .5f : -.5f), v >= 2 ? .5f : -.5f, r * 10);
            var vertices = new List<Vector3>(new[] { 0, 3, 2, 1 }.Select(v => ring(0, v)));
            for (int r = 0; r + 1 < offsets.Length; r++)
                for (int v = 0; v < 4; v++) vertices.AddRange(new[] { ring(r, v), ring(r, (v + 1) % 4), ring(r + 1, (v + 1) % 4), ring(r + 1, v) });
            vertices.AddRange(Enumerable.Range(0, 4).Select(v => ring(offsets.Length - 1, v)));
            return new MeshDetail.Data { Vertices = vertices.ToArray(), Triangles = Enumerable.Range(0, vertices.Count / 4).SelectMany(f => new[] { 0, 1, 2, 0, 2, 3 }.Select(p => f * 4 + p)).ToArray() };
        }

        /// <summary>
        /// Lays out the vertices tube by tube, then ring by ring, then side by side on a unit
        /// circle. Tubes sit 5 m apart in x and rings 10 m apart in z. The row test skips the last
        /// ring of each tube, so only neighbouring rings are joined, with six indices per side.
        /// </summary>
        static MeshDetail.Data Tubes(int tubes, int rings, int sides)
        {
            var triangles = new List<int>();
            for (int row = 0; row < tubes * rings * sides; row += sides)
                for (int s = 0; s < sides && row % (rings * sides) < (rings - 1) * sides; s++) { int a = row + s, b = row + (s + 1) % sides; triangles.AddRange(new[] { a, a + sides, b, b, a + sides, b + sides }); }
            return new MeshDetail.Data { Triangles = triangles.ToArray(), Vertices = Enumerable.Range(0, tubes * rings * sides).Select(i => new Vector3(i / (rings * sides) * 5 + (float)Math.Cos(i % sides * 2 * Math.PI / sides), (float)Math.Sin(i % sides * 2 * Math.PI / sides), i / sides % rings * 10)).ToArray() };
        }

        [Fact]
        public void A4_MeshDetailDropsStraightRingsOnly()
        {
            // Four rings (56 vertices) shrink to 24, that is one segment, so a 0.05 m shift at
            // ring 2 still counts as straight.
            Assert.Equal(24, MeshDetail.Reduce("Barrier", Swept(0, 0, 0.05f, 0)).Vertices.Length);
            // The offsets 0, 0, 0, 0.5, 1 line up through rings 0–2 and again through rings 2–4.
            // Rings 1 and 3 are dropped, leaving two segments and 40 vertices out of 72.
            Assert.Equal(40, MeshDetail.Reduce("Barrier", Swept(0, 0, 0, 0.5f, 1)).Vertices.Length);
            MeshDetail.Data deck = Swept(0, 0, 0, 0);
            // A RampDeck mesh comes back as the same object, so nothing is dropped from it.
            Assert.Same(deck, MeshDetail.Reduce("RampDeck", deck));
            MeshDetail.Data cable = MeshDetail.Reduce("MainSuspensionCable", Tubes(1, 5, 8)), hangers = MeshDetail.Reduce("SuspensionHangers", Tubes(2, 2, 6));
            // The five-ring cable (40 vertices, 192 indices) keeps one segment: 16 vertices and 48
            // indices. The hangers go from 24 vertices and 72 indices to 12 and 36.
            Assert.Equal(new[] { 16, 48, 12, 36 }, new[] { cable.Vertices.Length, cable.Triangles.Length, hangers.Vertices.Length, hangers.Triangles.Length });
            deck = Tubes(1, 5, 7);
            // With seven sides the cable mesh comes back as the same object.
            Assert.Same(deck, MeshDetail.Reduce("MainSuspensionCable", deck));
        }

        [Fact]
        public void A2_AnchorAndModelRecoveryRules()
        {
            // AnchorNeedsMove takes a squared distance. 999 m keeps the anchor, 1001 m moves it,
            // and NaN or infinity never move it.
            Assert.Equal(new[] { false, true, false, false }, new[] { 999.0 * 999, 1001.0 * 1001, double.NaN, double.PositiveInfinity }.Select(VisibilityRecovery.AnchorNeedsMove));
            // A point 600100 m from the centre of a 600000 m body gives an anchor altitude of 99,
            // to six places.
            Assert.Equal(99, VisibilityRecovery.AnchorAltitude(new Vector3d(0, 600100, 0), 600000), 6);
            // Recovery waits while the vessel is packed.
            Assert.Equal(new[] { true, false }, new[] { false, true }.Select(packed => VisibilityRecovery.Ready(true, false, false, true, packed, true, true, true, false)));
            bool exists = true, spawned = true; var calls = new List<string>();
            // Each callback records its call, and the spawned setter also updates the flag, so the
            // test can check both the results and the call order.
            Func<bool> run = () => VisibilityRecovery.EnsureModel(() => exists, () => spawned, v => { spawned = v; calls.Add("spawned=" + v); }, () => calls.Add("scale"), () => calls.Add("build"));
            // With the model present and already spawned, nothing needs doing and the result is
            // false.
            Assert.False(run());
            // A model that exists but isn't spawned is marked spawned again and the result is
            // true.
            spawned = false; Assert.True(run()); Assert.True(spawned);
            exists = false; calls.Clear();
            Assert.Throws<InvalidOperationException>(() => run());
            // For a missing model, scaling, clearing the spawned flag and building all run, in
            // that order, before the exception escapes.
            Assert.Equal(new[] { "scale", "spawned=False", "build" }, calls);
        }

        [Fact]
        public void A6_KinkProfileEasesToLevel()
        {
            double pitch = -5 * Math.PI / 180, roll = 3 * Math.PI / 180;
            // Forward points 5° down the slope, and side is horizontal. Up is the slope's normal,
            // rolled 3° about forward.
            Vector3d forward = new Vector3d(0, Math.Sin(pitch), Math.Cos(pitch)), side = Vector3d.Cross(Vector3d.up, forward).normalized;
            Vector3d up = Vector3d.Cross(forward, side) * Math.Cos(roll) - side * Math.Sin(roll);
            var profile = new KinkProfile(new Vector3d(0, 600000, 0), forward, up, 40);
            // The bank falls from the full roll at 0 m to half at 20 m and none at the 40 m exit.
            Assert.Equal(new[] { 1, 0.5, 0 }, new[] { 0, 20, 40 }.Select(d => Math.Round(profile.Bank(d) / profile.Roll, 9)));
            profile.Frame(40, out Vector3d p1, out Vector3d f1, out Vector3d r1, out Vector3d u1);
            Assert.Equal(0, Vector3d.Dot(f1, p1.normalized), 6); Assert.Equal(1, Vector3d.Dot(u1, p1.normalized), 6);
            // 40·tan 5° ≈ 3.50 m is the drop of a straight descent. The exit ends half of that,
            // 1.75 m, below the start radius, with a level forward and a vertical up.
            Assert.Equal(600000 + 0.5 * Math.Tan(pitch) * 40, p1.magnitude, 4);
            // A profile that starts down a 0.37 rad slope with a plainly vertical up is refused.
            Assert.Throws<InvalidOperationException>(() => new KinkProfile(new Vector3d(0, 600000, 0), new Vector3d(0, -Math.Sin(0.37), Math.Cos(0.37)), Vector3d.up, 40));
        }

        /// <summary>
        /// Values are clamped to the range 0–2 for the mip bias, 0–4 for anisotropy and −2–0 for
        /// the sign bias. NaN, an unparsable text and infinity fall to 0.75, 4 and −1.
        /// </summary>
        [Theory]
        [InlineData("5", "9", "1", 2f, 4, 0f)]
        [InlineData("-1", "-3", "-5", 0f, 0, -2f)]
        [InlineData("NaN", "x", "Infinity", 0.75f, 4, -1f)]
        public void A5_TextureDetailClampsConfigValues(string bias, string anisotropy, string sign, float mip, int aniso, float signMip)
        {
            var node = new ConfigNode("KH_TEXTURE_DETAIL");
            node.AddValue("mipBias", bias); node.AddValue("anisotropy", anisotropy); node.AddValue("signMipBias", sign);
            // Settings stores static values, so the finally block hands it a null node after each
            // case, whatever the assert's outcome.
            TextureDetail.Settings(node);
            try { Assert.Equal((mip, aniso, signMip), (TextureDetail.MipBias, TextureDetail.Anisotropy, TextureDetail.SignMipBias)); }
            finally { TextureDetail.Settings(null); }
        }
    }
}
