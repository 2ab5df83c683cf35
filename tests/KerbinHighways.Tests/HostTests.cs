/*
 * Starts flight through the shared host fixture and checks its start-up log. The log must show the
 * career flight being ready, the loading of 14 road definitions and each of the seven named
 * add-ons. Once flight runs, a road editor object and a current save must also exist.
 */
using Xunit;

namespace KerbinHighways.Tests
{
    [Collection("host")]
    public sealed class HostTests
    {
        readonly HostFixture fixture;
        public HostTests(HostFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void FlightStartsWithTheModsAddonsRunning()
        {
            Assert.Contains("flight ready: CAREER", fixture.Started);
            Assert.Contains("Loaded 14 road definitions", fixture.Started);
            foreach (string addon in new[] { "RoadEditor", "RoadVisibility", "ServicesWindow", "TollWindow", "DistantRoads", "CuttingRecovery", "SceneryDetailDriver" })
                Assert.Contains(addon, fixture.Started);
            Assert.NotNull(HostFixture.Find<RoadEditor>());
            Assert.NotNull(HighwaysSave.Current);
        }
    }
}
