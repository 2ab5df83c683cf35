using System;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KerbinHighways.Tests
{
    /// <summary>
    /// One host for the whole run: the game, Kerbal Konstructs and the mod hold static state, so every test shares
    /// this Flight scene on a save of its own.
    /// </summary>
    public sealed class HostFixture
    {
        static KspHost shared;
        public readonly KspHost Host;
        public readonly string Started;

        public HostFixture()
        {
            if (shared == null)
            {
                // The mod is bound from this test's own reference before the host looks in GameData.
                GC.KeepAlive(typeof(RoadEditor).Assembly);
                shared = new KspHost();
                started = shared.Start("--save", "xunit" + System.Diagnostics.Process.GetCurrentProcess().Id, "--new");
            }
            Host = shared;
            Started = started;
        }

        static string started;

        public string Run(string command) => Host.Run(command);

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault();
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
