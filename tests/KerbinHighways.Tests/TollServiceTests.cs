using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace KerbinHighways.Tests
{
    [Collection("host")]
    public sealed class TollServiceTests
    {
        readonly HostFixture fixture;
        readonly ITestOutputHelper output;
        public TollServiceTests(HostFixture fixture, ITestOutputHelper output) { this.fixture = fixture; this.output = output; }

        [Fact]
        public void Scratch()
        {
            foreach (string c in new[] { "key alt+h", "click Straight ▾", "click Toll Plaza", "click Place selected piece", "wait 2", "click Close", "setting TollSettings RequirePayments true", "vessel move 24 50", "wait 1.5" })
                output.WriteLine(fixture.Run(c));
            var s = KerbalKonstructs.Core.StaticDatabase.allStaticInstances.Last();
            Vessel v = FlightGlobals.ActiveVessel;
            output.WriteLine("local " + s.gameObject.transform.InverseTransformPoint(v.transform.position));
            output.WriteLine("fwd " + s.gameObject.transform.forward + " right " + s.gameObject.transform.right + " up " + s.gameObject.transform.up);
            output.WriteLine("vessel " + v.transform.position + " north " + (v.transform.rotation * Vector3.forward) + " up " + (v.transform.rotation * Vector3.up));
        }
    }
}
