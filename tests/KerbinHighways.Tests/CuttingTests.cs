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
        internal string Uuid, Applied;
        internal double Lat, Lon;

        internal string Run(params string[] commands) => string.Concat(commands.Select(Fixture.Run));

        internal void OpenEditor(string tab)
        {
            if (!Fixture.Run("gui").Contains("save-local road editor")) Fixture.Run("key alt+h");
            Fixture.Run("click " + tab);
        }

        internal void Ensure()
        {
            if (Uuid != null) return;
            var before = StaticDatabase.allStaticInstances.Select(s => s.UUID).ToList();
            OpenEditor("Library");
            Run("set Search D3M Straight", "click D3M / Straight", "click Place selected piece", "click Clear", "wait 0.5");
            Uuid = StaticDatabase.allStaticInstances.Select(s => s.UUID).First(u => !before.Contains(u));
            Match m = Regex.Match(Fixture.Run("statics"), Uuid + @".* lat (\S+) lon (\S+)");
            Lat = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            Lon = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            Applied = Run("set Move (m) 6", "click Down", "click Apply / recalculate", "wait 3");
        }

        internal void Select()
        {
            if (!Fixture.Run("gui").Contains("Apply / recalculate")) Fixture.Run("pick " + Uuid);
        }

        public void Dispose()
        {
            if (Uuid == null) return;
            Select();
            Run("click Remove", "wait 2", "click Delete", "wait 0.5");
            if (Fixture.Run("gui").Contains("save-local road editor")) Fixture.Run("key alt+h");
        }
    }

    [Collection("host")]
    public sealed class CuttingTests : IClassFixture<CuttingScene>
    {
        readonly HostFixture fixture;
        readonly CuttingScene scene;
        public CuttingTests(HostFixture fixture, CuttingScene scene) { this.fixture = fixture; this.scene = scene; }

        static string CacheDirectory => Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways", "PluginData", "TerrainCache");
        static CelestialBody Kerbin => FlightGlobals.GetBodyByName("Kerbin");
        static PQ[] Refined() => Kerbin.pqsController.GetComponentsInChildren<PQ>()
            .Where(q => q.meshFilter.sharedMesh != null && q.meshFilter.sharedMesh.name == "KHRefinedCutting").ToArray();
        Vector3d Direction => Kerbin.GetRelSurfaceNVector(scene.Lat, scene.Lon).normalized;

        [Fact]
        public void T5_AppliedCuttingLowersTerrainPatchesAndSurfaceHeight()
        {
            if (Directory.Exists(CacheDirectory)) foreach (string f in Directory.GetFiles(CacheDirectory, "*.khc")) File.Delete(f);
            scene.Ensure();
            Assert.Contains("Earthworks updated; local spot-check", scene.Applied);
            Assert.True(NativeCuttings.Count > 0);
            PQ quad = Assert.Single(Refined().Where(q => q.meshCollider.sharedMesh == q.meshFilter.sharedMesh));
            Assert.True(quad.meshFilter.sharedMesh.vertexCount > quad.mesh.vertexCount);
            double natural = NativeCuttings.Natural(Kerbin, Direction), cut = Kerbin.pqsController.GetSurfaceHeight(Direction);
            Assert.InRange(natural - cut, 4.0, 8.0);
            fixture.Run("wait 0.5");
            Assert.NotEmpty(Directory.GetFiles(CacheDirectory, "*.khc"));
        }

        [Fact]
        public void T6_RecoveryRetracksALoadedPatchThatLostItsCut()
        {
            scene.Ensure();
            PQ quad = Refined().First();
            var service = HostFixture.Find<CuttingMeshService>();
            service.Drop(quad);
            Assert.NotEqual("KHRefinedCutting", quad.meshFilter.sharedMesh.name);
            string log = fixture.Run("wait 3");
            Assert.Contains("Reconnected 1 loaded terrain patches", log);
            Assert.Equal("KHRefinedCutting", quad.meshFilter.sharedMesh.name);
        }

        [Fact]
        public void T8_LoadNearTheRoadWaitsForItsTerrainAndCanBeDismissed()
        {
            scene.Ensure();
            Vessel vessel = FlightGlobals.ActiveVessel;
            double lat = vessel.latitude, lon = vessel.longitude;
            scene.Run(FormattableString.Invariant($"vessel goto {scene.Lat} {scene.Lon}"), "wait 0.5", "save", "load");
            scene.OpenEditor("Terrain");
            string shown = fixture.Run("gui");
            Assert.True(RoadStartupSafety.Waiting);
            Assert.Contains("Preparing nearby", shown);
            Assert.Contains("Startup terrain observation finished", fixture.Run("wait 3"));
            Assert.False(RoadStartupSafety.Waiting);
            Assert.DoesNotContain("Dismiss startup status", fixture.Run("gui"));

            scene.Run("load");
            scene.OpenEditor("Terrain");
            fixture.Run("click Dismiss startup status");
            Assert.False(RoadStartupSafety.Waiting);
            scene.Run(FormattableString.Invariant($"vessel goto {lat} {lon}"), "wait 3");
        }

        [Fact]
        public void T9_BurstPqsLoadedRegistersTheEmittedAdapter()
        {
            scene.Ensure();
            Assembly burst = Assembly.Load("BurstPQS");
            Assert.Contains("BurstPQS cutting adapter registered", scene.Run("load", "wait 3"));
            Assert.True(BurstCuttingCompatibility.Register());
            Type adapter = BurstCuttingCompatibility.Adapter;
            Assert.Equal("KerbinHighways.BurstRoadCuttingAdapter", adapter.FullName);
            var registered = (System.Collections.IDictionary)burst.GetType("BurstPQS.BatchPQSMod").GetField("Registered").GetValue(null);
            Assert.Same(adapter, registered[typeof(RoadCuttingDecal)]);
        }
    }
}
