/*
 * Runs the road editor's earthworks jobs end to end and checks the rules beneath them. Each job
 * places a piece from the Library at its own latitude on longitude -74.61 and runs frames until
 * earthworks settle. It then inspects the active scene objects whose names carry fixed prefixes,
 * and deletes the piece in finally, which also returns the vessel to a fixed spot and closes the
 * editor. The later tests call EarthProfile, EarthworkField, EarthPreviewBuilder, EarthworkUpdate,
 * EmbankmentGeometry, FillGeometryCache, MigrateClearance and TerrainRedoPlan directly on segments
 * built by Segment on a 600 km sphere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    [Collection("host")]
    public sealed class EarthworkTests
    {
        readonly HostFixture fixture;
        public EarthworkTests(HostFixture fixture) { this.fixture = fixture; }

        // Earthworks jobs T1-T4 and T7 as the player runs them from the road editor.

        string Run(params string[] lines) => string.Join("\n", lines.Select(fixture.Run));

        /// <summary>
        /// Opens the editor only if it is closed, moves the vessel to the given latitude and places
        /// the toggled choice. It returns the last entry in the static list, taken to be the piece
        /// just placed.
        /// </summary>
        StaticInstance Place(string search, string choice, double lat)
        {
            if (!fixture.Run("gui").Contains("save-local road editor")) fixture.Run("key alt+h");
            // The latitude is written with the invariant culture, so the command reads a decimal
            // point whatever the host's locale.
            Run("vessel goto " + lat.ToString(System.Globalization.CultureInfo.InvariantCulture) + " -74.61", "frames 25",
                "click Library", "set Search " + search, "toggle " + choice, "click Place selected piece", "frames 10");
            return StaticDatabase.allStaticInstances.Last();
        }

        // Frames rather than waits: the runner polls its worker tasks, and a wait would idle for the test runner's own pool threads.
        string Settle(string until = null)
        {
            string log = "";
            // Runs at most 600 batches of five frames. Because && binds tighter than ||, the loop
            // goes on while a build is running or, when until is given, while Status does not yet
            // contain it. For example, Settle("Earthworks updated") keeps going after the build
            // stops until that text shows.
            for (int i = 0; i < 600 && (Earthworks.IsBuilding || until != null && !Earthworks.Status.Contains(until)); i++)
                log += fixture.Run("frames 5");
            return log;
        }

        /// <summary>
        /// Deleting triggers an earthworks rebuild, so Delete settles before moving the vessel away
        /// and closing the editor.
        /// </summary>
        void Delete() { Run("click Delete", "frames 10"); Settle(); Run("vessel goto -0.0972 -74.5577", "frames 25", "click Close"); }

        /// <summary>
        /// Only active objects whose names start with the prefix are kept, so objects that are
        /// hidden rather than destroyed do not count.
        /// </summary>
        static IEnumerable<GameObject> Named(string prefix) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.activeInHierarchy && g.name.StartsWith(prefix));

        [Fact]
        public void T1_PreviewDrawsSlopesEdgesAndToesFromTheTerrain()
        {
            Place("Straight", "D3M / Straight", -0.118);
            try
            {
                Run("click Preview", "frames 50");
                Assert.Contains("Preview: green estimates exposed fill", Run("gui"));
                // The slope mesh has two submeshes, and at least one of them must hold triangles.
                Mesh slopes = Named("KHEarthworkSlopes").Single().GetComponent<MeshFilter>().sharedMesh;
                Assert.True(slopes.GetTriangles(0).Length + slopes.GetTriangles(1).Length > 0);
                Material[] colours = Named("KHEarthworkSlopes").Single().GetComponent<MeshRenderer>().sharedMaterials;
                // Material 0 must lean green and material 1 must lean red, tested by comparing
                // their red and green channels.
                Assert.True(colours[0].color.g > colours[0].color.r && colours[1].color.r > colours[1].color.g);
                Assert.True(Named("KHFormationEdges").Single().GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
                Assert.True(Named("KHEarthworkToes").Single().GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            }
            finally { Delete(); }
            // Checked after finally, so deleting the piece must also take its preview slopes away.
            Assert.Empty(Named("KHEarthworkSlopes"));
        }

        [Fact]
        public void T2_ApplyBuildsColouredFillsCachesThemAndRemoveTakesThemAway()
        {
            StaticInstance road = Place("Straight", "D3M / Straight", -0.124);
            try
            {
                string log = Run("click Apply / recalculate") + Settle("Earthworks updated");
                Assert.Contains("Earthworks updated; local spot-check", Earthworks.Status);
                Assert.True(string.IsNullOrEmpty(Earthworks.Error), Earthworks.Error + log);
                // Single asserts that applying one straight made exactly one active fill object.
                GameObject fill = Named("KHEmbankment_").Single();
                Assert.NotNull(fill.GetComponent<MeshCollider>().sharedMesh);
                Material ground = fill.GetComponent<MeshRenderer>().sharedMaterial;
                Assert.StartsWith("KH static ground", ground.name);
                // The tint undoes the blank ground texture's 0.804 grey, giving back the quad's grass-to-dirt colour.
                Color seen = ground.GetColor("_GrassColor") * 0.804f;
                // Each channel of the tinted colour must fall in its band, for example red between
                // 0.29 and 0.47.
                Assert.InRange(seen.r, 0.29f, 0.47f); Assert.InRange(seen.g, 0.36f, 0.45f); Assert.InRange(seen.b, 0.17f, 0.26f);
                EarthSegment[] applied = HighwaysSave.State(road).Applied.ToArray();
                // The key comes from the applied segments and an anchor: the first segment's start
                // direction scaled to its HeightA. The fill file must exist under that key with
                // the .khf extension.
                string key = FillGeometryCache.Key(applied, applied[0].A.normalized * applied[0].HeightA);
                Assert.True(File.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways", "PluginData", "FillCache", key + ".khf")));

                Run("click Remove"); Settle();
                Assert.Empty(Named("KHEmbankment_"));
                log = Run("click Apply / recalculate") + Settle("Earthworks updated");
                // After Remove and a second apply, the worker's geometry log line must not report
                // "misses=1.", so the fill came back without a fresh miss. First throws if that
                // log line is missing.
                Assert.DoesNotContain("misses=1.", log.Split('\n').First(l => l.Contains("Worker earthwork geometry")));
                Assert.Single(Named("KHEmbankment_"));
            }
            finally { Delete(); }
            Assert.Empty(Named("KHEmbankment_"));

            // A fuel pump at the same latitude gets the grey concrete foundation material instead
            // of ground.
            Place("Fuel pump", "Services / Fuel Pump", -0.124);
            try
            {
                Run("click Apply / recalculate"); Settle("Earthworks updated");
                Assert.Equal("KH grey concrete foundations", Named("KHEmbankment_").Single().GetComponent<MeshRenderer>().sharedMaterial.name);
            }
            finally { Delete(); }
        }

        [Fact]
        public void T3_RetryAfterAnErrorAndRedoAllTerrainRebuildFromScratch()
        {
            Place("Straight", "D3M / Straight", -0.130);
            PQS sphere = FlightGlobals.currentMainBody.pqsController;
            try
            {
                Run("click Apply / recalculate"); Settle("Earthworks updated");
                // With no terrain loaded the next recalculation cannot colour its fill.
                sphere.StopSphere();
                Run("click Up", "click Apply / recalculate"); Settle();
                Assert.Contains("Local terrain is not loaded yet", Earthworks.Error);
                // The sphere is restarted around the active vessel. Retry must then clear the
                // error and hide its own button.
                sphere.StartSphere(FlightGlobals.ActiveVessel.transform);
                Run("click Terrain", "click Retry applied earthworks"); Settle("Earthworks updated");
                Assert.True(string.IsNullOrEmpty(Earthworks.Error), Earthworks.Error);
                Assert.DoesNotContain("Retry applied earthworks", Run("gui"));

                // Redo all terrain must show its notice, log a hard reset, and still end with
                // fills in place.
                string log = Run("click Redo all terrain") + Settle("Earthworks updated");
                Assert.Contains("Redoing all terrain from scratch", Run("gui"));
                Assert.Contains("Hard terrain reset", log);
                Assert.NotEmpty(Named("KHEmbankment_"));
            }
            finally { if (!sphere.isActive) sphere.StartSphere(FlightGlobals.ActiveVessel.transform); Run("click Library"); Delete(); }
        }

        [Fact]
        public void T4_HighlightTurnsFillsFlatGreenAndBack()
        {
            Place("Straight", "D3M / Straight", -0.136);
            try
            {
                Run("click Apply / recalculate"); Settle("Earthworks updated");
                MeshRenderer fill = Named("KHEmbankment_").Single().GetComponent<MeshRenderer>();
                Material ground = fill.sharedMaterial;
                Run("click Terrain", "toggle Highlight fill meshes (diagnostic)");
                // Highlighting swaps in a flat green colour. Switching it off must restore the
                // very same material instance, not a copy.
                Assert.Equal(new Color(0.35f, 0.85f, 0.10f, 1f), fill.sharedMaterial.color);
                Run("toggle Highlight fill meshes (diagnostic)");
                Assert.Same(ground, fill.sharedMaterial);
            }
            finally { Run("click Library"); Delete(); }
        }

        [Fact]
        public void T7_PiersReachFromTheDeckDownToTheTerrain()
        {
            StaticInstance bridge = Place("Bridge", "D3M / Bridge", -0.142);
            CelestialBody body = FlightGlobals.currentMainBody;
            // For each pier collider, takes the point half a unit below the centre of its local
            // box, the bottom face of a unit cube scaled by the transform. It moves that point
            // into the body's space and returns its radius minus the terrain height there, so 0
            // means the foot is on the ground.
            Func<float[]> gaps = () => bridge.gameObject.transform.Find("KHConcretePiers").GetComponentsInChildren<BoxCollider>()
                .Select(p => { Vector3d foot = body.transform.InverseTransformPoint(p.transform.TransformPoint(Vector3.down * 0.5f));
                    return (float)(foot.magnitude - body.pqsController.GetSurfaceHeight(foot.normalized)); }).ToArray();
            // The tallest pier is read from its world y scale.
            Func<float> tallest = () => bridge.gameObject.transform.Find("KHConcretePiers").GetComponentsInChildren<BoxCollider>().Max(p => p.transform.lossyScale.y);
            try
            {
                Assert.NotEmpty(gaps());
                Assert.All(gaps(), gap => Assert.InRange(gap, -0.05f, 0.05f));
                float before = tallest();
                // The deck is raised 10 m and the piers rebuilt. The feet must stay within 5 cm of
                // the ground and the tallest pier must grow by 10 m, give or take 0.1.
                Run("set Move (m) 10", "click Up", "click Rebuild concrete piers to terrain", "frames 5");
                Assert.All(gaps(), gap => Assert.InRange(gap, -0.05f, 0.05f));
                Assert.InRange(tallest() - before, 9.9f, 10.1f);
                Assert.Contains(Named("KH_PierBatch"), b => b.GetComponent<MeshFilter>().sharedMesh.name == "KH batched concrete columns");
            }
            finally { Run("set Move (m) 1"); Delete(); }
        }

        // The rules the jobs rest on.

        [Theory]
        [InlineData(0, 100, true)]
        [InlineData(0, 100.01, false)]
        [InlineData(500, 0, true)]
        [InlineData(500.01, 0, false)]
        public void EarthProfileLimitsAreInclusive(double natural, double formation, bool within)
        {
            // Both limits are inclusive: a 100 m fill (0 up to 100) and a 500 m cut (500 down to
            // 0) are within, and 0.01 m more is not.
            Assert.Equal(within, EarthProfile.WithinLimits(natural, formation));
            // Beyond the limits the profile leaves the ground as it is.
            Assert.Equal(within ? formation : natural, EarthProfile.Height(natural, formation, 0, 5));
        }

        [Fact]
        public void EarthProfileSlopesDownToTheToe()
        {
            // A 4 m fill spreads 1.75 m per metre: full height at the edge, natural 9 m past it.
            Assert.Equal(104, EarthProfile.Height(100, 104, 5, 5));
            // 3.5 m past the 5 m edge the fill has dropped 2 m, which is 1.75 m across for each
            // metre down.
            Assert.Equal(102, EarthProfile.Height(100, 104, 8.5, 5), 6);
            // 9.1 m past the edge is beyond the 7 m that 4 m times 1.75 covers, so the ground is
            // natural again.
            Assert.Equal(100, EarthProfile.Height(100, 104, 14.1, 5));
            // A 4 m cut spreads 2 m per metre.
            Assert.Equal(98, EarthProfile.Height(100, 96, 9, 5), 6);
        }

        /// <summary>
        /// Both ends lie on the 600 km sphere along the z axis at the given distances, and both
        /// heights are the same amount above that radius.
        /// </summary>
        static EarthSegment Segment(double fromNorth, double toNorth, double height, double width = 5) => new EarthSegment
        {
            A = new Vector3d(0, 600000, fromNorth).normalized * 600000, B = new Vector3d(0, 600000, toNorth).normalized * 600000,
            HeightA = 600000 + height, HeightB = 600000 + height, Width = width
        };

        [Fact]
        public void EarthworkFieldShapesGroundAroundTheRoadWithinItsLimits()
        {
            var field = new EarthworkField(new[] { Segment(0, 40, 10) });
            Vector3d under = new Vector3d(0, 600000, 20).normalized * 600000, aside = new Vector3d(30, 600000, 20).normalized * 600000;
            // Under a road 10 m up, natural ground at 600005 is filled to 600010. Natural ground
            // at 600012 is cut back to 600010 and is not concrete.
            Assert.Equal(600010, field.Height(under, 600005), 6);
            Assert.Equal(600000, field.Height(under, 600012, out bool concrete) - 10, 6);
            Assert.False(concrete);
            // 30 m to the side is past the slope, so the natural height comes back.
            Assert.Equal(600005, field.Height(aside, 600005));
            // Fill over 100 m leaves the ground alone.
            Assert.Equal(599000, field.Height(under, 599000));
            // Marking the same segment Concrete makes the field report concrete at the same point.
            var slab = Segment(0, 40, 10); slab.Concrete = true;
            new EarthworkField(new[] { slab }).Height(under, 600012, out concrete);
            Assert.True(concrete);
        }

        [Fact]
        public void PreviewRefusesCutsOver500AndFillsOver100()
        {
            // The road stands 150 m above the constant 600000 ground, past the 100 m fill limit,
            // so Add throws with the message the player sees.
            var road = Segment(0, 40, 150);
            var builder = new EarthPreviewBuilder(600000, road, d => 600000, new EarthworkField(new[] { road }));
            Assert.Equal("Cutting exceeds 500 m or fill exceeds 100 m. Adjust the road height or use a bridge.",
                Assert.Throws<InvalidOperationException>(() => builder.Add(road)).Message);
            // A 2 m road over the same ground only fills, so it has fill faces and no cut faces.
            var fine = Segment(0, 40, 2);
            var ok = new EarthPreviewBuilder(600000, fine, d => 600000, new EarthworkField(new[] { fine }));
            ok.Add(fine);
            Assert.True(ok.FillFaces > 0 && ok.CutFaces == 0);
        }

        [Fact]
        public void EarthworkUpdatePlansOnlyWhatChanged()
        {
            // Keys cover every case: unchanged, raised from 1 to 2 m, missing from next, emptied
            // to no segments, and new.
            var previous = new Dictionary<string, EarthSegment[]> { ["same"] = new[] { Segment(0, 40, 1) }, ["moved"] = new[] { Segment(0, 40, 1) }, ["gone"] = new[] { Segment(0, 40, 1) }, ["emptied"] = new[] { Segment(0, 40, 1) } };
            var next = new Dictionary<string, EarthSegment[]> { ["same"] = new[] { Segment(0, 40, 1) }, ["moved"] = new[] { Segment(0, 40, 2) }, ["new"] = new[] { Segment(100, 140, 1) }, ["emptied"] = new EarthSegment[0] };
            EarthworkUpdate update = EarthworkUpdate.Plan(previous, next);
            // Changed lists the moved and new keys in that order. Removed holds both the missing
            // and the emptied key, sorted here by key length.
            Assert.Equal(new[] { "moved", "new" }, update.Changed);
            Assert.Equal(new[] { "gone", "emptied" }, update.Removed.OrderBy(k => k.Length));
            Assert.Equal(1, update.Reused);
            // The unchanged key counts as reused, and its previous array instance is kept, not
            // replaced by the equal new one.
            Assert.Same(previous["same"], update.Sources["same"]);
            Assert.Equal(5, update.Regions.Count);
            // A point on the 0 to 40 m stretch falls inside the planned regions.
            Assert.True(update.Touches(EarthworkRegion.Points(new[] { new Vector3d(0, 600000, 20) })));
            // Passing true plans every key in next, including the unchanged one.
            Assert.Equal(new[] { "moved", "new", "same" }, EarthworkUpdate.Plan(previous, next, true).Changed);
            // Planning again against the Sources just produced finds nothing to do.
            Assert.True(EarthworkUpdate.Plan(update.Sources, next).Empty);
        }

        [Fact]
        public void EmbankmentGeometryStitchesConnectedSegmentsAndChunksLongRuns()
        {
            // Sixty 5 m pieces in a row; the build splits them into a chunk of 50 sections and a
            // chunk of 10.
            var pieces = Enumerable.Range(0, 60).Select(i => Segment(i * 5, i * 5 + 5, 1)).ToArray();
            var chunks = EmbankmentGeometry.Build(pieces, pieces[0].A.normalized * pieces[0].HeightA).ToList();
            Assert.Equal(new[] { 50, 10 }, chunks.Select(c => c.SectionCount));
            // End cap + 4 quads a section + end cap, 6 vertices a quad; the top face leads each section.
            Assert.Equal(6 + 50 * 24 + 6, chunks[0].Vertices.Count);
            Assert.Equal(50, chunks[0].TopFaces.Count);
            // The second chunk's origin is the start of the 51st piece at its height, not the
            // first chunk's anchor.
            Assert.Equal(pieces[50].A.normalized * pieces[50].HeightA, chunks[1].Origin);
            var buried = chunks[0].Vertices.Min(v => (double)((Vector3d)v + chunks[0].Origin).magnitude);
            // The lowest vertex sits BuriedDepth below the 600001 road surface, compared after
            // rounding to whole metres.
            Assert.Equal(600001 - EmbankmentGeometry.BuriedDepth, buried, 0);

            var slab = Segment(5, 10, 1); slab.Concrete = true;
            var cut = Segment(10, 15, 1); cut.CutOnly = true;
            // A plain piece, a concrete slab and a cut-only piece give two geometries, plain then
            // concrete, and none for the cut-only piece.
            var split = EmbankmentGeometry.Build(new[] { Segment(0, 5, 1), slab, cut }, Vector3d.zero).ToList();
            Assert.Equal(new[] { false, true }, split.Select(g => g.Concrete));
        }

        [Fact]
        public void FillCacheRoundTripsThroughDiskAndRejectsADamagedFile()
        {
            string directory = Path.Combine(Path.GetTempPath(), "kh-fill-" + Guid.NewGuid().ToString("N"));
            try
            {
                var road = new[] { Segment(0, 5, 1), Segment(5, 10, 1) };
                Vector3d anchor = road[0].A.normalized * road[0].HeightA;
                // The first cache builds the fill and writes one .khf file. A second cache on the
                // same folder must then read it from disk with the same vertices and top faces.
                PreparedFill[] built = new FillGeometryCache(directory).Build(road, anchor, CancellationToken.None);
                string file = Directory.GetFiles(directory, "*.khf").Single();
                var reader = new FillGeometryCache(directory);
                PreparedFill[] read = reader.Build(road, anchor, CancellationToken.None);
                Assert.Equal(1, reader.DiskHits);
                Assert.Equal(built[0].Vertices, read[0].Vertices);
                Assert.Equal(built[0].Geometry.TopFaces, read[0].Geometry.TopFaces);

                byte[] bytes = File.ReadAllBytes(file);
                // XOR with 0x5A flips bits in the byte 12 from the end, much as the cutting cache
                // test does.
                bytes[bytes.Length - 12] ^= 0x5A;
                File.WriteAllBytes(file, bytes);
                var damaged = new FillGeometryCache(directory);
                // The damaged file still yields the same fill: the cache counts it as Invalid and
                // as a Misses, then builds the fill again.
                Assert.Equal(built[0].Vertices, damaged.Build(road, anchor, CancellationToken.None)[0].Vertices);
                Assert.Equal(1, damaged.Invalid);
                Assert.Equal(1, damaged.Misses);
                using (var stream = new MemoryStream(bytes))
                    Assert.ThrowsAny<InvalidDataException>(() => FillGeometryCache.ReadPayload(stream, Path.GetFileNameWithoutExtension(file), CancellationToken.None));
            }
            finally { Directory.Delete(directory, true); }
        }

        [Theory]
        [InlineData(4, false, false, 0.15)]
        [InlineData(4, true, false, 0.225)]
        [InlineData(5, false, false, -0.075)]
        [InlineData(5, true, false, 0)]
        [InlineData(6, false, false, 0)]
        [InlineData(4, false, true, 0)]
        public void MigrateClearanceRestoresEachSurfacesGap(int schema, bool concrete, bool cutOnly, double shift)
        {
            // Both ends move by the same shift. Schema 4 adds 0.15, or 0.225 for concrete; schema
            // 5 takes off 0.075 from plain segments and leaves concrete alone. Schema 6 and a
            // cut-only segment are not moved.
            var segment = new EarthSegment { HeightA = 100, HeightB = 110, Concrete = concrete, CutOnly = cutOnly };
            Earthworks.MigrateClearance(segment, schema);
            Assert.Equal(100 + shift, segment.HeightA, 9);
            Assert.Equal(110 + shift, segment.HeightB, 9);
        }

        [Fact]
        public void TerrainRedoPlanRefusesRatherThanLoseTerrain()
        {
            // Real catalogue entries are used, so these ids must exist in Catalogue.ById.
            RoadDefinition straight = Catalogue.ById["D3M_Straight_40_Plain"], bridge = Catalogue.ById["D3M_Bridge_50"];
            var applied = new RoadState { Uuid = "a", Definition = "gone" }; applied.Applied.Add(Segment(0, 5, 1));
            var unapplied = new RoadState { Uuid = "b", Definition = "gone" };
            var road = new RoadState { Uuid = "c", Definition = straight.Id };
            var deck = new RoadState { Uuid = "d", Definition = bridge.Id };
            Func<RoadState, RoadDefinition> find = r => Catalogue.ById.TryGetValue(r.Definition, out var d) ? d : null;

            // An applied road whose definition is not in the catalogue stops the whole plan.
            Assert.Contains("missing definition for gone", Assert.Throws<InvalidOperationException>(
                () => TerrainRedoPlan.Build(new[] { applied }, find, (r, d) => new List<EarthSegment> { Segment(0, 5, 1) })).Message);
            // A builder that gives null or an empty list for a known road also stops the plan,
            // rather than clearing that road's terrain.
            Assert.Contains("placed model is unavailable", Assert.Throws<InvalidOperationException>(
                () => TerrainRedoPlan.Build(new[] { road }, find, (r, d) => null)).Message);
            Assert.Contains("placed model is unavailable", Assert.Throws<InvalidOperationException>(
                () => TerrainRedoPlan.Build(new[] { road }, find, (r, d) => new List<EarthSegment>())).Message);
            // With a working builder, the plan holds only the straight road: the unapplied piece
            // with no definition and the bridge deck are left out.
            var plan = TerrainRedoPlan.Build(new[] { unapplied, road, deck }, find, (r, d) => new List<EarthSegment> { Segment(0, 5, 1) });
            Assert.Equal(new[] { road }, plan.Keys);
        }
    }
}
