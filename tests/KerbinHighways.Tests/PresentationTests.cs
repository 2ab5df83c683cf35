using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace KerbinHighways.Tests
{
    [Collection("host")]
    public sealed class PresentationTests
    {
        readonly HostFixture fixture;
        readonly ITestOutputHelper output;
        public PresentationTests(HostFixture fixture, ITestOutputHelper output) { this.fixture = fixture; this.output = output; }

        [Fact]
        public void Debug_A4()
        {
            fixture.Run("key alt+h"); fixture.Run("set Search bridge"); output.WriteLine(fixture.Run("click Place selected piece")); fixture.Run("key alt+h");
            fixture.Run("wait 1");
            fixture.Run("vessel move -1000 0"); fixture.Run("wait 3");
            foreach (var d in UnityEngine.Object.FindObjectsOfType<SceneryDetail>())
            {
                var groups = (System.Collections.IList)typeof(SceneryDetail).GetField("groups", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d);
                output.WriteLine(d.name + " groups " + groups.Count + " enabled " + d.isActiveAndEnabled + " construction " + StaticClickRouting.ConstructionOpen);
                foreach (var g in groups) output.WriteLine(string.Join(" ", g.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.Name + "=" + f.GetValue(g))));
            }
            output.WriteLine(fixture.Run("tree KH_D3M_Bridge"));
        }
    }
}
