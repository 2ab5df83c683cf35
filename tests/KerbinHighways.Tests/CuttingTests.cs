/*
 * Builds a live cutting scene once per test class and then checks its terrain. CuttingScene drives
 * the road editor through text commands sent to HostFixture.Run. On its first Ensure it places a
 * D3M straight, reads back its UUID and latitude and longitude, lowers it 6 m and applies
 * earthworks; on Dispose it removes them and deletes the piece. The T-numbered facts inspect that
 * shared road: refined terrain quads, recovery after a quad loses its cut, the startup wait on
 * reload, and the BurstPQS adapter. The other tests call the cutting cache, move threshold, worker
 * budget, startup readiness and adapter registration directly with fixed inputs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    /// <summary>One D3M straight lowered 6 m into the ground with earthworks applied, shared by the cutting tests and taken away after them.</summary>
    public sealed class CuttingScene : IDisposable
    {
        internal readonly HostFixture Fixture = new HostFixture();
        /// <summary>
        /// Uuid stays null until Ensure has placed the road, so it doubles as the set-up flag that
        /// Ensure and Dispose test. Applied keeps everything printed by the lowering and apply
        /// commands, plus the frames run until a result or an error appeared.
        /// </summary>
        internal string Uuid, Applied;
        internal double Lat, Lon;

        /// <summary>
        /// Each command is run in order, and their printed outputs are joined with no separator.
        /// </summary>
        internal string Run(params string[] commands) => string.Concat(commands.Select(Fixture.Run));

        // Frames until the printed text (or the scene) shows the result; background tasks run meanwhile in real time.
        internal string Until(Func<string, bool> done, double seconds = 20)
        {
            var text = new System.Text.StringBuilder();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done(text.ToString()) && clock.Elapsed.TotalSeconds < seconds) { text.Append(Fixture.Run("frames 5")); Thread.Sleep(5); }
            return text.ToString();
        }

        internal void OpenEditor(string tab)
        {
            // Alt+H opens and closes the editor, so the key is sent only when the editor's title
            // is missing from the GUI dump; sending it blindly would close an editor that is
            // already open.
            if (!Fixture.Run("gui").Contains("save-local road editor")) Fixture.Run("key alt+h");
            Fixture.Run("click " + tab);
        }

        internal void Ensure()
        {
            if (Uuid != null) return;
            // Taking a snapshot of the existing UUIDs lets the new piece be found as the one UUID
            // not in it; First throws if placing added nothing.
            var before = StaticDatabase.allStaticInstances.Select(s => s.UUID).ToList();
            OpenEditor("Library");
            Run("set Search D3M Straight", "click D3M / Straight", "click Place selected piece", "click Clear", "frames 5");
            Uuid = StaticDatabase.allStaticInstances.Select(s => s.UUID).First(u => !before.Contains(u));
            // Takes the two whitespace-delimited tokens after "lat" and "lon" on the statics line
            // that carries this UUID. Parsing them with the invariant culture keeps a decimal
            // point readable under any locale.
            Match m = Regex.Match(Fixture.Run("statics"), Uuid + @".* lat (\S+) lon (\S+)");
            Lat = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            Lon = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // Sets the move step to 6, presses Down once and applies, then waits up to the default
            // 20 s for either the success text or an error marker.
            Applied = Run("set Move (m) 6", "click Down", "click Apply / recalculate") + Until(t => t.Contains("Earthworks updated") || t.Contains("[ERR]"));
        }

        internal void Select()
        {
            // The road is picked again only when its Apply button is absent from the GUI, so a
            // selection that is already open is left as it is.
            if (!Fixture.Run("gui").Contains("Apply / recalculate")) Fixture.Run("pick " + Uuid);
        }

        public void Dispose()
        {
            // If no test ever called Ensure, nothing was placed and there is nothing to tear down.
            if (Uuid == null) return;
            Select();
            Run("click Remove");
            // Removing earthworks starts a background build; deleting the piece waits up to 10 s
            // for that build to stop.
            Until(t => !Earthworks.IsBuilding, 10);
            Run("click Delete", "frames 5");
            if (Fixture.Run("gui").Contains("save-local road editor")) Fixture.Run("key alt+h");
        }
    }

    [Collection("host")]
    public sealed class CuttingTests : IClassFixture<CuttingScene>
    {
        readonly HostFixture fixture;
        readonly CuttingScene scene;
        public CuttingTests(HostFixture fixture, CuttingScene scene) { this.fixture = fixture; this.scene = scene; }

        /// <summary>
        /// The folder where applied cuttings leave .khc files, under the game's own GameData tree.
        /// </summary>
        static string CacheDirectory => Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways", "PluginData", "TerrainCache");
        static CelestialBody Kerbin => FlightGlobals.GetBodyByName("Kerbin");
        /// <summary>
        /// Refined quads are recognised only by the name KHRefinedCutting on their rendered mesh.
        /// </summary>
        static PQ[] Refined() => Kerbin.pqsController.GetComponentsInChildren<PQ>()
            .Where(q => q.meshFilter.sharedMesh != null && q.meshFilter.sharedMesh.name == "KHRefinedCutting").ToArray();
        /// <summary>
        /// A unit vector from Kerbin's centre toward the road's recorded latitude and longitude,
        /// used to sample heights straight under the road.
        /// </summary>
        Vector3d Direction => Kerbin.GetRelSurfaceNVector(scene.Lat, scene.Lon).normalized;

        [Fact]
        public void T5_AppliedCuttingLowersTerrainPatchesAndSurfaceHeight()
        {
            scene.Ensure();
            Assert.Contains("Earthworks updated; local spot-check", scene.Applied);
            Assert.True(NativeCuttings.Count > 0);
            // Exactly one refined quad must use the same mesh for its collider and its renderer.
            // That refined mesh must also carry more vertices than quad.mesh.
            PQ quad = Assert.Single(Refined().Where(q => q.meshCollider.sharedMesh == q.meshFilter.sharedMesh));
            Assert.True(quad.meshFilter.sharedMesh.vertexCount > quad.mesh.vertexCount);
            double natural = NativeCuttings.Natural(Kerbin, Direction), cut = Kerbin.pqsController.GetSurfaceHeight(Direction);
            // The road went down 6 m, so the surface under it should sit between 4 and 8 m below
            // the natural height; the band leaves room for slopes and clearance.
            Assert.InRange(natural - cut, 4.0, 8.0);
            // The cache file may be written after the apply finishes, so the test polls for up to
            // 5 s before asserting that one exists.
            scene.Until(_ => Directory.Exists(CacheDirectory) && Directory.GetFiles(CacheDirectory, "*.khc").Length > 0, 5);
            Assert.NotEmpty(Directory.GetFiles(CacheDirectory, "*.khc"));
        }

        [Fact]
        public void T6_RecoveryRetracksALoadedPatchThatLostItsCut()
        {
            scene.Ensure();
            PQ quad = Refined().First();
            var service = HostFixture.Find<CuttingMeshService>();
            // Drop takes the cut off this quad. Recovery is expected to find the quad within 10 s,
            // log that it reconnected one patch, and put the refined mesh back.
            service.Drop(quad);
            Assert.NotEqual("KHRefinedCutting", quad.meshFilter.sharedMesh.name);
            string log = scene.Until(t => t.Contains("Reconnected") && quad.meshFilter.sharedMesh.name == "KHRefinedCutting", 10);
            Assert.Contains("Reconnected 1 loaded terrain patches", log);
            Assert.Equal("KHRefinedCutting", quad.meshFilter.sharedMesh.name);
        }

        [Fact]
        public void T8_LoadNearTheRoadWaitsForItsTerrainAndCanBeDismissed()
        {
            scene.Ensure();
            Vessel vessel = FlightGlobals.ActiveVessel;
            double lat = vessel.latitude, lon = vessel.longitude;
            scene.Run(FormattableString.Invariant($"vessel goto {scene.Lat} {scene.Lon}"), "frames 5", "save", "load");
            scene.OpenEditor("Terrain");
            string shown = fixture.Run("gui");
            Assert.True(RoadStartupSafety.Waiting);
            Assert.Contains("Preparing nearby", shown);
            Assert.Contains("Startup terrain observation finished", scene.Until(t => t.Contains("observation finished")));
            Assert.False(RoadStartupSafety.Waiting);
            // Once observation has finished, the Dismiss button is no longer offered.
            Assert.DoesNotContain("Dismiss startup status", fixture.Run("gui"));

            // A second load is dismissed at once by hand, and that alone must clear the wait.
            scene.Run("load");
            scene.OpenEditor("Terrain");
            fixture.Run("click Dismiss startup status");
            Assert.False(RoadStartupSafety.Waiting);
            scene.Run(FormattableString.Invariant($"vessel goto {lat} {lon}"), "frames 5");
        }

        [Fact]
        public void T9_BurstPqsLoadedRegistersTheEmittedAdapter()
        {
            scene.Ensure();
            // Assembly.Load throws when BurstPQS cannot be loaded, so this test needs that library
            // next to the game.
            Assembly burst = Assembly.Load("BurstPQS");
            scene.OpenEditor("Terrain");
            string log = scene.Run("click Redo all terrain") + scene.Until(t => t.Contains("Earthworks updated") || t.Contains("[ERR]"), 30);
            Assert.Contains("BurstPQS cutting adapter registered", log);
            Assert.True(BurstCuttingCompatibility.Register());
            Type adapter = BurstCuttingCompatibility.Adapter;
            Assert.Equal("KerbinHighways.BurstRoadCuttingAdapter", adapter.FullName);
            // Reads BurstPQS's public static Registered dictionary by reflection; the emitted
            // adapter type must be stored under the RoadCuttingDecal key.
            var registered = (System.Collections.IDictionary)burst.GetType("BurstPQS.BatchPQSMod").GetField("Registered").GetValue(null);
            Assert.Same(adapter, registered[typeof(RoadCuttingDecal)]);
        }
        /// <summary>
        /// A single 4 by 4 quad of four vertices and two triangles, one listed as natural and one
        /// as concrete. There are four UV channels; channel k puts k into its first two
        /// coordinates, so the channels differ and UV[3] checks that the right one came back.
        /// </summary>
        static CuttingRefinement.Output Sample() => new CuttingRefinement.Output
        {
            Lowered = 2,
            Vertices = new[] { new Vector3(0, 0, 0), new Vector3(4, -1.5f, 0), new Vector3(4, -2, 4), new Vector3(0, 0, 4) },
            Normals = Enumerable.Repeat(Vector3.up, 4).ToArray(),
            Tangents = Enumerable.Repeat(new Vector4(1, 0, 0, -1), 4).ToArray(),
            Colours = Enumerable.Repeat(new Color(0.3f, 0.4f, 0.2f, 1), 4).ToArray(),
            UV = Enumerable.Range(0, 4).Select(k => new[] { new Vector2(k, 0), new Vector2(1, k), new Vector2(1, 1), new Vector2(0, 1) }).ToArray(),
            Triangles = new[] { 0, 1, 2, 0, 2, 3 },
            NaturalTriangles = new[] { 0, 1, 2 },
            ConcreteTriangles = new[] { 0, 2, 3 }
        };

        [Theory]
        [InlineData("intact")]
        [InlineData("truncated")]
        [InlineData("flipped")]
        [InlineData("other key")]
        public void CuttingCacheFileRoundTripsAndRejectsDamage(string damage)
        {
            // A fresh temporary folder per case keeps the cases apart; finally deletes it even
            // after a failed assert.
            string directory = Path.Combine(Path.GetTempPath(), "khc-" + Guid.NewGuid().ToString("N"));
            // The stored key is 64 a characters. The "other key" case asks for 64 b characters
            // instead.
            string key = new string('a', 64), asked = damage == "other key" ? new string('b', 64) : key;
            try
            {
                var writer = new CuttingGeometryCache(directory);
                writer.Store(key, Sample());
                writer.Flush();
                string file = Path.Combine(directory, key + ".khc");
                byte[] bytes = File.ReadAllBytes(file);
                // Truncation keeps only the first half of the bytes.
                if (damage == "truncated") File.WriteAllBytes(file, bytes.Take(bytes.Length / 2).ToArray());
                // XOR with 0x5A flips several bits of the byte 12 places from the end without
                // changing the file's length.
                if (damage == "flipped") { bytes[bytes.Length - 12] ^= 0x5A; File.WriteAllBytes(file, bytes); }
                // Renaming gives the file the asked-for name while its content was written for the
                // first key, so only a key check inside the file can reject it.
                if (damage == "other key") File.Move(file, Path.Combine(directory, asked + ".khc"));

                var reader = new CuttingGeometryCache(directory);
                bool found = reader.TryGet(asked, out CuttingRefinement.Output read);
                // Only the undamaged file is found; truncation, bit flips and a key mismatch must
                // all fail the lookup.
                Assert.Equal(damage == "intact", found);
                if (!found)
                {
                    // A rejected file counts once as Invalid and is deleted, so the next lookup
                    // cannot hit it again.
                    Assert.Equal(1, reader.Invalid);
                    Assert.False(File.Exists(Path.Combine(directory, asked + ".khc")));
                    return;
                }
                CuttingRefinement.Output expected = Sample();
                Assert.Equal(1, reader.DiskHits);
                Assert.Equal(expected.Lowered, read.Lowered);
                Assert.Equal(expected.Vertices, read.Vertices);
                Assert.Equal(expected.Tangents, read.Tangents);
                Assert.Equal(expected.Colours, read.Colours);
                Assert.Equal(expected.UV[3], read.UV[3]);
                Assert.Equal(expected.NaturalTriangles, read.NaturalTriangles);
                Assert.Equal(expected.ConcreteTriangles, read.ConcreteTriangles);
                Assert.True(reader.TryGet(asked, out _));
                Assert.Equal(1, reader.Hits);
            }
            finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
        }

        [Theory]
        [InlineData(0.005, 0, false)]
        [InlineData(0.02, 0, true)]
        [InlineData(0, 0.00005, false)]
        [InlineData(0, 0.0002, true)]
        public void RecoveryRetracksOnlyAPatchThatMoved(double shift, double tilt, bool moved)
        {
            // A patch pose 600 km from the centre whose basis is built from forward and up. The
            // copy starts equal and is then shifted along x or tilted by adding to its Y axis.
            var before = new TerrainPatchFrame.Pose { Origin = new Vector3d(100, 600000, -40), Basis = new RoadFrame(Vector3d.forward, Vector3d.up) };
            var after = before;
            // By the inline cases, a 0.005 shift is not a move but 0.02 is, and a 0.00005 tilt is
            // not but 0.0002 is, so each threshold lies between its two values.
            after.Origin += new Vector3d(shift, 0, 0);
            after.Basis.Y = (after.Basis.Y + new Vector3d(tilt, 0, 0));
            Assert.Equal(moved, CuttingRecoveryPolicy.Moved(before, after));
        }

        [Fact]
        public void CuttingWorkersKeepASlotForInitialPatchesAndServeNearInitialWorkFirst()
        {
            // With a last argument of 4, (false, 3, 3) may start but (false, 4, 0) may not.
            // Setting the flag to true makes (3, 3) refuse while (2, 2) still passes. With a last
            // argument of 1, (true, 0, 0) still may start.
            Assert.True(TerrainWorkBudget.CanStartCutting(false, 3, 3, 4));
            Assert.False(TerrainWorkBudget.CanStartCutting(false, 4, 0, 4));
            Assert.False(TerrainWorkBudget.CanStartCutting(true, 3, 3, 4));
            Assert.True(TerrainWorkBudget.CanStartCutting(true, 2, 2, 4));
            Assert.True(TerrainWorkBudget.CanStartCutting(true, 0, 0, 1));
            // The comparison takes squared distances. A flagged cutting at 100 m goes before an
            // unflagged one at 300 m. An unflagged one at 200 m still goes before a flagged one at
            // 100 m, so the flag alone does not decide the order.
            Assert.True(TerrainWorkBudget.CompareCuttings(true, 100f * 100f, false, 300f * 300f) < 0);
            Assert.True(TerrainWorkBudget.CompareCuttings(false, 300f * 300f, true, 100f * 100f) > 0);
            Assert.True(TerrainWorkBudget.CompareCuttings(false, 200f * 200f, true, 100f * 100f) < 0);
            var region = new EarthworkRegion { Min = new Vector3d(0, 0, 0), Max = new Vector3d(10, 10, 10) };
            // A point inside the box is at 0. A point 5 m above its top gives 25, so Distance
            // returns the squared distance.
            Assert.Equal(0, TerrainPriority.Distance(region, new Vector3d(5, 5, 5)));
            Assert.Equal(25, TerrainPriority.Distance(region, new Vector3d(5, 15, 5)));
        }

        [Fact]
        public void StartupWaitIsReadyOnlyWhenRoadAndItsOwnGroundAreReady()
        {
            // Of the five argument sets, only (true, true, false, true) and (false, false, true,
            // true) are ready. CanObserve(false, true) is false.
            Assert.False(RoadStartupSafety.Ready(true, true, true, false));
            Assert.True(RoadStartupSafety.Ready(true, true, false, true));
            Assert.False(RoadStartupSafety.Ready(true, false, true, true));
            Assert.True(RoadStartupSafety.Ready(false, false, true, true));
            Assert.False(RoadStartupSafety.Ready(false, true, false, true));
            Assert.False(RoadStartupSafety.CanObserve(false, true));

            // A 40 m segment at radius 600030 that rises 2 m along it and is 7 m wide. At its
            // middle, z = 20, the road's height is r + 1. near builds a point at radius r + 1 +
            // up, offset sideways by side.
            const double r = 600030;
            var road = new EarthSegment { A = new Vector3d(0, r, 0), B = new Vector3d(0, r, 40), HeightA = r, HeightB = r + 2, Width = 7 };
            Func<double, double, bool> near = (side, up) => RoadStartupSafety.TryFormation(road, new Vector3d(side, r, 20).normalized * (r + 1 + up), out _);
            // Points 1 m above the road count at 0 and 14 m to the side but not at 16 m. Points
            // 1.7 m below it or 101 m above it are out.
            Assert.True(near(0, 1));
            Assert.True(near(14, 1));
            Assert.False(near(16, 1));
            Assert.False(near(0, -1.7));
            Assert.False(near(0, 101));
            // A point on the natural radius r at the middle still reports a formation height of r
            // + 1, matched to two decimal places.
            RoadStartupSafety.TryFormation(road, new Vector3d(0, r, 20).normalized * r, out double formation);
            Assert.Equal(r + 1, formation, 2);
        }

        [Fact]
        public void BurstAdapterRegistersOnceAndAFailureIsNotRetried()
        {
            Assembly burst = Assembly.Load("BurstPQS");
            // A second Register returns true again, and RegisterAdapter hands back the same type.
            // Building an adapter from the test assembly, which lacks the BurstPQS types, throws.
            Assert.True(BurstCuttingCompatibility.Register());
            Type adapter = BurstCuttingCompatibility.Adapter;
            Assert.True(BurstCuttingCompatibility.Register());
            Assert.Same(adapter, BurstCuttingCompatibility.RegisterAdapter(burst));
            Assert.ThrowsAny<Exception>(() => BurstCuttingCompatibility.BuildAdapter(typeof(CuttingTests).Assembly));

            // The private static flags are set by reflection to look as if registration had failed
            // before. Register must then return false without trying again, and finally puts back
            // the registered state for later tests.
            FieldInfo registered = typeof(BurstCuttingCompatibility).GetField("registered", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo failed = typeof(BurstCuttingCompatibility).GetField("failed", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                registered.SetValue(null, false);
                failed.SetValue(null, true);
                Assert.False(BurstCuttingCompatibility.Register());
            }
            finally { registered.SetValue(null, true); failed.SetValue(null, false); }
        }
    }
}
