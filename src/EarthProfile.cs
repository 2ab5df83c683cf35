/*
 * Holds the height rules for earthwork slopes: which formation heights are allowed, how far a
 * point lies from a road section, and the finished ground height at that distance. Fill slopes
 * spread 1.75 m horizontally per metre of height, and cut slopes spread 2 m.
 */
using System;

namespace KerbinHighways
{
    internal static class EarthProfile
    {
        internal const double FillSpread = 1.75;
        internal const double CutSpread = 2;
        internal const double MaximumCut = 500;
        internal const double MaximumFill = 100;
        /// <summary>
        /// Equals MaximumCut × CutSpread + 2, the farthest a slope plus its blend can reach.
        /// </summary>
        internal const double MaximumInfluence = 1002;

        internal static bool WithinLimits(double natural, double formation)
        {
            return formation - natural <= MaximumFill && natural - formation <= MaximumCut;
        }

        /// <summary>
        /// Rounded ends return nearestDistance; past a square end the axial overshoot is combined
        /// with the sideways overshoot beyond halfWidth. Length 100, unclamped 1.1, nearest 13 and
        /// halfWidth 5 give 10 m axial and 8.3 m sideways, so 5 + √(3.3² + 10²) ≈ 15.5.
        /// </summary>
        internal static double SectionDistance(double unclamped, double nearestDistance, double length, double halfWidth, bool roundStart = false, bool roundEnd = false)
        {
            double axialOutside = (unclamped < 0 && roundStart) || (unclamped > 1 && roundEnd)
                ? 0.0
                : (unclamped < 0 ? -unclamped : 0) + (unclamped > 1 ? unclamped - 1 : 0);
            if (axialOutside * length < 1e-8)
                return nearestDistance;
            double centreline = Math.Sqrt(Math.Max(0, nearestDistance * nearestDistance - axialOutside * axialOutside * length * length));
            double shoulder = Math.Max(0, centreline - halfWidth);
            return halfWidth + Math.Sqrt(shoulder * shoulder + axialOutside * axialOutside * length * length);
        }

        /// <summary>
        /// A 4 m fill at offset 6 has a slope 0.57 m above natural and a factor of 0.5 (still 0.5
        /// after smoothstep), giving natural + 0.29; the blend spans the last 2 m before the toe.
        /// </summary>
        internal static double Height(double natural, double formation, double distance, double halfWidth)
        {
            double excavation = formation - natural;
            if (!WithinLimits(natural, formation))
                return natural;
            double spread = excavation >= 0 ? FillSpread : CutSpread;
            double offset = Math.Max(0, distance - halfWidth);
            if (offset > Math.Abs(excavation) * spread + 2)
                return natural;
            if (offset == 0)
                return formation;
            double slopeHeight = excavation >= 0 ? Math.Max(natural, formation - offset / spread) : Math.Min(natural, formation + offset / spread);
            double factor = Math.Max(0, Math.Min(1, (Math.Abs(excavation) * spread - offset) / 2));
            factor = factor * factor * (3 - 2 * factor);
            return natural + (slopeHeight - natural) * factor;
        }
    }
}
