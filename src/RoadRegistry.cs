/*
 * Removes roads from a UUID-keyed road map and clears the connections that refer to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using UnityEngine;
namespace KerbinHighways
{
    internal static class RoadRegistry
    {
        /// <summary>
        /// Returns null for an unknown uuid. Connections are cleared before the entry is removed.
        /// </summary>
        internal static RoadState Remove(IDictionary<string, RoadState> roads, string uuid)
        {
            RoadState removed;
            if (!roads.TryGetValue(uuid, out removed)) return null;
            Disconnect(roads, uuid);
            roads.Remove(uuid);
            return removed;
        }
        /// <summary>
        /// Clears all connections of the road whose Uuid matches, and every other end targeting
        /// "uuid:". Keys are copied first, so removing them during the loop is allowed.
        /// </summary>
        internal static void Disconnect(IDictionary<string, RoadState> roads, string uuid)
        {
            foreach (RoadState state in roads.Values)
                foreach (string end in state.Connections.Keys.ToArray())
                    if (state.Uuid == uuid || state.Connections[end].StartsWith(uuid + ":")) state.Connections.Remove(end);
        }
    }
}
