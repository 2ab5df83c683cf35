/*
 * Sizes the road browser window and filters road definitions by family and shape or by a free-text
 * query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
namespace KerbinHighways
{
    internal static class EditorBrowser
    {
        internal static Rect Fit(Rect value, float width, float height)
        {
            // Width is the screen width minus 24, clamped to 320..940, and height is minus 48,
            // clamped to 300..720; the position is then kept on screen, so on a 1920-wide screen x
            // 1500 becomes 980.
            value.width = Math.Max(320, Math.Min(940, width - 24));
            value.height = Math.Max(300, Math.Min(720, height - 48));
            value.x = Math.Max(0, Math.Min(value.x, width - value.width));
            value.y = Math.Max(0, Math.Min(value.y, height - value.height));
            return value;
        }
        /// <summary>
        /// Splits camel case at lower-to-upper boundaries, so SteepHill reads Steep Hill.
        /// </summary>
        internal static string Friendly(string value) { return System.Text.RegularExpressions.Regex.Replace(value ?? "", "(?<=[a-z])(?=[A-Z])", " "); }
        internal static bool Matches(RoadDefinition definition, string query)
        {
            string text = Friendly(definition.Family) + " " + Friendly(definition.Shape) + " " + definition.SelectionLabel + " " + definition.Id;
            // Every whitespace-separated word must occur somewhere, ignoring case; an empty query
            // matches everything.
            return (query ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).All(word => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        internal static IEnumerable<RoadDefinition> Filter(IEnumerable<RoadDefinition> all, string family, string shape, string query)
        {
            var visible = all.Where(d => !d.Hidden);
            // A blank query browses one family and shape; any other query searches all visible
            // definitions across families.
            return string.IsNullOrWhiteSpace(query) ? visible.Where(d => d.Family == family && d.Shape == shape) : visible.Where(d => Matches(d, query));
        }
    }
    internal static class EditorSteps
    {
        /// <summary>
        /// Uses the invariant culture and accepts only finite values in (0, maximum].
        /// </summary>
        internal static bool TryParse(string value, double maximum, out double amount) { return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out amount) && !double.IsNaN(amount) && !double.IsInfinity(amount) && amount > 0 && amount <= maximum; }
    }
}
