/*
 * Worker limits, the admission rule for cutting jobs and an even sampler over road sections for
 * background terrain work.
 */
using System;
using System.Collections.Generic;

namespace KerbinHighways
{
    internal static class TerrainWorkBudget
    {
        /// <summary>
        /// Leaves two processors free, clamped to 1–4 workers: 8 processors give 4 and 3 give 1.
        /// CuttingWorkers allows up to 8, so 12 processors give 8 and 6 give 4.
        /// </summary>
        internal static readonly int Workers = Math.Max(1, Math.Min(4, Environment.ProcessorCount - 2));
        internal static readonly int CuttingWorkers = Math.Max(1, Math.Min(8, Environment.ProcessorCount - 2));
        internal const int ValidationSections = 32;
        internal const int ValidationMeshes = 16;

        internal static bool CanStartCutting(bool detail, int jobs, int detailJobs, int workers)
        {
            // Detail jobs may use at most workers - 1 slots, but at least 1: with 4 workers, a
            // detail job starts only while fewer than 3 detail jobs are running.
            return jobs < workers && (!detail || detailJobs < Math.Max(1, workers - 1));
        }

        internal static int CompareCuttings(bool detailA, float distanceA, bool detailB, float distanceB)
        {
            return TerrainPriority.Compare(detailA, distanceA, detailB, distanceB);
        }

        /// <summary>
        /// Yields up to maximum sections spread evenly over all roads' sections taken in order,
        /// with the first and last included.
        /// </summary>
        internal static IEnumerable<EarthSegment> Samples(IList<EarthSegment[]> roads, int maximum = ValidationSections)
        {
            int total = 0;
            foreach (EarthSegment[] road in roads)
            {
                total += road.Length;
            }
            int count = Math.Min(Math.Max(0, maximum), total);
            int roadIndex = 0, offset = 0;
            for (int i = 0; i < count; i++)
            {
                // With total 100 and count 32, i 1 maps to 99 / 31 = 3 and i 31 maps to 99.
                int index = count == 1 ? 0 : (int)((long)i * (total - 1) / (count - 1));
                // Indices only increase, so the walk across roads never moves back; empty roads
                // are skipped here.
                while (roadIndex < roads.Count && index >= offset + roads[roadIndex].Length)
                {
                    offset += roads[roadIndex++].Length;
                }
                yield return roads[roadIndex][index - offset];
            }
        }
    }
}
