/*
 * Validates every road and collects the earthwork segments planned for each before anything is
 * changed, returning them keyed by road.
 */
using System;
using System.Collections.Generic;

namespace KerbinHighways
{
    internal static class TerrainRedoPlan
    {
        internal static Dictionary<RoadState, List<EarthSegment>> Build(
            IEnumerable<RoadState> roads,
            Func<RoadState, RoadDefinition> definition,
            Func<RoadState, RoadDefinition, List<EarthSegment>> preview)
        {
            var result = new Dictionary<RoadState, List<EarthSegment>>();
            foreach (RoadState road in roads)
            {
                RoadDefinition data = definition(road);
                // A road without a definition is skipped, unless it already has applied terrain,
                // in which case the whole plan fails.
                if (data == null)
                {
                    if (road.Applied.Count > 0)
                    {
                        throw new InvalidOperationException(
                            "Cannot redo terrain: missing definition for " + road.Definition +
                            ". Existing terrain has not been removed.");
                    }
                    continue;
                }
                // Roads whose definition cannot take earthworks are left out of the result without
                // an error.
                if (!Earthworks.CanApply(data))
                {
                    continue;
                }
                List<EarthSegment> planned = preview(road, data);
                // An applicable road must preview at least one segment; otherwise the plan fails
                // and no partial result is returned.
                if (planned == null || planned.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Cannot redo terrain for " + road.Definition +
                        ": its placed model is unavailable. Load the road and retry; existing terrain " +
                        "has not been removed.");
                }
                // Add throws if the same road appears twice in roads.
                result.Add(road, planned);
            }
            return result;
        }
    }
}
