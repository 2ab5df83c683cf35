/*
 * Links placed road pieces to the terrain in two ways. It turns a piece's definition and transform
 * into body-space earthwork segments, and it drives a single EarthMeshRunner that rebuilds terrain
 * from the segments applied in the current save. FormationGuides supplies guides that PlaceGuide
 * maps into segments, and Preview and CanApply share the same exclusions. Rebuild and Clear create
 * and tear down the runner, and RedoAll recomputes every road's applied segments before forcing a
 * hard rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KerbalKonstructs;
using KerbalKonstructs.Core;
namespace KerbinHighways
{
    internal static class Earthworks
    {
        /// <summary>
        /// Metres kept between the placed surface and the stored formation height, by surface type.
        /// </summary>
        internal const double PavementClearance = 0.150;
        internal const double ConcreteClearance = 0.075;
        internal const double BridgeCutClearance = 0.3;
        static EarthMeshRunner runner;
        static string saveIdentity;
        internal static int AppliedCount;
        /// <summary>
        /// Shifts both end heights by the difference between the clearance assumed for the schema
        /// and the one the segment gets now. Below schema 5 the assumed clearance is 0.3 m, and at
        /// schema 5 it is 0.075 m. A paved segment from schema 4 therefore rises 0.3 - 0.15 = 0.15
        /// m.
        /// </summary>
        internal static void MigrateClearance(EarthSegment segment, int schema)
        {
            if (segment.CutOnly || schema >= 6) return;
            double old = schema < 5 ? BridgeCutClearance : ConcreteClearance;
            double correct = segment.Concrete ? ConcreteClearance : PavementClearance;
            double delta = old - correct;
            segment.HeightA += delta;
            segment.HeightB += delta;
        }
        internal static bool IsBuilding { get { return runner != null && runner.IsBuilding; } }
        internal static bool HasCommittedSurfaces { get { return runner != null && runner.HasCommittedSurfaces; } }
        internal static string Status { get { return runner == null ? "" : runner.Status + (NativeCuttings.Pending > 0 ? " · cutting patches pending: " + NativeCuttings.Pending : ""); } }
        internal static string Error { get { return runner == null || string.IsNullOrEmpty(runner.Error) ? NativeCuttings.Error : runner.Error; } }
        internal static bool HighlightFill { get { return runner != null && runner.HighlightFill; } }
        internal static void SetHighlight(bool enabled) { if (runner != null) runner.SetHighlight(enabled); }
        /// <summary>
        /// Destroys the runner and its GameObject, clears the cutting and sampling caches and
        /// forgets the save folder, so the next Rebuild starts fresh.
        /// </summary>
        internal static void Clear()
        {
            if (runner != null)
            {
                runner.Clear();
                UnityEngine.Object.Destroy(runner.gameObject);
                runner = null;
            }
            NativeCuttings.Clear();
            StaticGroundMaterial.ClearSamplingCache();
            AppliedCount = 0;
            saveIdentity = null;
        }
        /// <summary>
        /// Runs only on Kerbin with a loaded save. When nothing is applied, a normal rebuild just
        /// clears, while a hard reset still proceeds. Switching save folders clears the old runner
        /// first, and a new runner is parented to the body transform.
        /// </summary>
        internal static void Rebuild(bool force = false, bool hardReset = false)
        {
            if (HighwaysSave.Current == null || FlightGlobals.currentMainBody == null || FlightGlobals.currentMainBody.bodyName != "Kerbin") return;
            CelestialBody body = FlightGlobals.currentMainBody;
            Dictionary<string, EarthSegment[]> roads = HighwaysSave.Current.Roads.Where(s => s.Value.Applied.Count > 0)
                .ToDictionary(s => s.Key, s => s.Value.Applied.ToArray());
            if (roads.Count == 0 && !hardReset) { Clear(); return; }
            string folder = HighLogic.SaveFolder;
            if (saveIdentity != null && saveIdentity != folder) Clear();
            saveIdentity = folder;
            if (runner == null)
            {
                GameObject go = new GameObject("KerbinHighwaysEarthworks");
                go.transform.SetParent(body.transform, false);
                runner = go.AddComponent<EarthMeshRunner>();
            }
            AppliedCount = roads.Sum(r => r.Value.Length);
            runner.Begin(body, roads, force, hardReset);
        }
        /// <summary>
        /// Returns no segments for rails, bridges, gantries, signs and furniture. Every other piece
        /// maps each formation guide into body space, and KinkFixer pieces keep their guide banks
        /// as absolute angles.
        /// </summary>
        internal static List<EarthSegment> Preview(StaticInstance instance, RoadDefinition def)
        {
            var result = new List<EarthSegment>();
            if (def.IsRail || def.Shape == "Bridge" || def.Shape == "Gantry" || def.Family == "Sign" || def.Family == "Furniture") return result;
            CelestialBody body = instance.CelestialBody;
            BodyFrame(instance.gameObject.transform, body.transform, out Vector3d origin, out RoadFrame frame);
            foreach (EarthGuide guide in FormationGuides(def))
                result.Add(PlaceGuide(origin, frame, guide, body.Radius, def.Shape == "KinkFixer"));
            return result;
        }
        /// <summary>
        /// Walks from the piece up to the body, applying each transform's scale, then rotation,
        /// then translation to the running origin and axes. The result expresses the piece's local
        /// frame in body space. It throws if the body is not an ancestor of the piece.
        /// </summary>
        internal static void BodyFrame(Transform tr, Transform body, out Vector3d origin, out RoadFrame frame)
        {
            origin = Vector3d.zero; frame = new RoadFrame(Vector3d.forward, Vector3d.up);
            for (Transform current = tr; current != body; current = current.parent)
            {
                if (current == null) throw new InvalidOperationException("Road is outside the celestial body's transform hierarchy.");
                RoadFrame rotation = RoadFrame.From(current.localRotation); Vector3 scale = current.localScale;
                Func<Vector3d, Vector3d> local = p => rotation.Rotate(new Vector3d(p.x * scale.x, p.y * scale.y, p.z * scale.z));
                origin = current.localPosition + local(origin);
                frame = new RoadFrame { X = local(frame.X), Y = local(frame.Y), Z = local(frame.Z) };
            }
        }
        /// <summary>
        /// Returns the angle of right within the plane square to the tangent, measured from
        /// cross(up, tangent) toward cross(tangent, that vector). A right vector lying along the
        /// first of these gives 0.
        /// </summary>
        internal static double PlacedBank(Vector3d point, Vector3d tangent, Vector3d right)
        {
            Vector3d radial = Vector3d.Cross(point.normalized, tangent).normalized;
            Vector3d horizontal = Vector3d.Cross(tangent.normalized, radial).normalized;
            return Math.Atan2(Vector3d.Dot(right, horizontal), Vector3d.Dot(right, radial));
        }
        internal static EarthSegment PlaceGuide(Vector3d origin, RoadFrame frame, EarthGuide guide, double radius, bool absoluteBank = false)
        {
            Vector3d start = origin + frame.Rotate(guide.A), end = origin + frame.Rotate(guide.B);
            Vector3d localTangent = guide.B - guide.A;
            // Side vectors are normalized before frame.Rotate, so their length afterwards reflects
            // the transform's scale and the widths follow it. A uniform scale of 2 doubles both
            // widths.
            Func<Vector3, Vector3d> outward = p => frame.Rotate(Vector3d.Cross(p + Vector3d.up * 600000, localTangent).normalized);
            Vector3d nA = outward(guide.A), nB = outward(guide.B);
            double clearance = guide.CutOnly ? BridgeCutClearance : guide.Concrete ? ConcreteClearance : PavementClearance;
            // Endpoints are projected onto the body radius, while the heights keep each endpoint's
            // real radial distance less the clearance for its surface type.
            return new EarthSegment { A = start.normalized * radius, B = end.normalized * radius,
                HeightA = start.magnitude - clearance, HeightB = end.magnitude - clearance,
                Width = guide.WidthA * nA.magnitude, WidthB = guide.WidthB * nB.magnitude,
                BankA = absoluteBank ? guide.BankA : PlacedBank(start, end - start, nA) + guide.BankA,
                BankB = absoluteBank ? guide.BankB : PlacedBank(end, end - start, nB) + guide.BankB,
                RoundStart = guide.RoundStart, RoundEnd = guide.RoundEnd, CutOnly = guide.CutOnly, Concrete = guide.Concrete };
        }
        /// <summary>
        /// Refuses to run while loading or when not on Kerbin. Every road's Applied list and Dirty
        /// flag are cleared and then refilled from the previews that TerrainRedoPlan returns.
        /// </summary>
        internal static string RedoAll()
        {
            var save = HighwaysSave.Current;
            if (save == null || save.IsRestoring || IsBuilding)
                throw new InvalidOperationException("Wait until roads and terrain have finished loading.");
            if (FlightGlobals.currentMainBody == null || FlightGlobals.currentMainBody.bodyName != "Kerbin")
                throw new InvalidOperationException("Redo all terrain requires flight on Kerbin.");
            var rebuilt = TerrainRedoPlan.Build(save.Roads.Values, road =>
            {
                RoadDefinition definition;
                return Catalogue.ById.TryGetValue(road.Definition, out definition) ? definition : null;
            }, (road, definition) =>
            {
                var instance = API.getStaticInstanceByUUID(road.Uuid);
                return instance == null || instance.gameObject == null ? null : Preview(instance, definition);
            });
            foreach (var road in save.Roads.Values) { road.Applied.Clear(); road.Dirty = false; }
            foreach (var item in rebuilt) item.Key.Applied.AddRange(item.Value);
            Rebuild(true, true);
            return "Redoing all terrain from scratch for " + rebuilt.Count + " pieces, including previously unapplied pieces. All generated surfaces and caches are being cleared. Save when the rebuild finishes.";
        }
        internal static bool CanApply(RoadDefinition def)
        {
            return !def.IsRail && def.Shape != "Bridge" && def.Shape != "Gantry" && def.Family != "Sign" && def.Family != "Furniture" && FormationGuides(def).Any();
        }
        /// <summary>
        /// Lazy, so each enumeration redoes the work, and CanApply's Any stops at the first guide.
        /// Without stored guides, Services pieces ask ServiceEarthworks, and other pieces with a
        /// length sample the centreline in steps of at most 5 m, or Radius/100 clamped to 0.5..5 m
        /// on curves. Radius 200 and length 10 give 2 m steps and 5 guides.
        /// </summary>
        internal static IEnumerable<EarthGuide> FormationGuides(RoadDefinition def)
        {
            var guides = new List<EarthGuide>(def.EarthGuides);
            if (guides.Count == 0 && def.Family == "Services") guides.AddRange(ServiceEarthworks.Guides(def));
            if (guides.Count == 0 && def.Length > 0)
            {
                double maxStep = def.Radius > 0 ? Math.Min(5, Math.Max(0.5, def.Radius / 100)) : 5;
                int n = Math.Max(1, (int)Math.Ceiling(def.Length / maxStep));
                for (int i = 0; i < n; i++) guides.Add(new EarthGuide { A = Centre(def, def.Length * i / n), B = Centre(def, def.Length * (i + 1) / n), WidthA = def.HalfWidth + 2, WidthB = def.HalfWidth + 2, RoundStart = i > 0, RoundEnd = i < n - 1 });
            }
            // Cuts each guide into pieces of at most 5 m, except tiles, interpolating width and
            // bank. Only the joins between pieces are forced round, so a guide's own square ends
            // stay square.
            foreach (var source in guides)
            {
                int subdivisions = ServiceEarthworks.IsTile(def) ? 1 : Math.Max(1, (int)Math.Ceiling((source.B - source.A).magnitude / 5));
                for (int part = 0; part < subdivisions; part++)
                {
                    double fromT = (double)part / subdivisions, toT = (double)(part + 1) / subdivisions;
                    yield return new EarthGuide { A = Vector3.Lerp(source.A, source.B, (float)fromT), B = Vector3.Lerp(source.A, source.B, (float)toT),
                        WidthA = source.WidthA + (source.WidthB - source.WidthA) * fromT, WidthB = source.WidthA + (source.WidthB - source.WidthA) * toT,
                        BankA = source.BankA + (source.BankB - source.BankA) * fromT, BankB = source.BankA + (source.BankB - source.BankA) * toT,
                        RoundStart = part > 0 || source.RoundStart, RoundEnd = part < subdivisions - 1 || source.RoundEnd,
                        CutOnly = source.CutOnly, Concrete = source.Concrete || def.Family == "Services" };
                }
            }
        }
        /// <summary>
        /// Gives the position at arc length s, along a circular arc of Radius turning toward the
        /// sign of Angle, or straight ahead when Radius is 0. Transition ids use a cubic-quartic
        /// rise whose grade grows from 0 to Grade, with a total rise of half of Grade*Length.
        /// </summary>
        internal static Vector3 Centre(RoadDefinition def, double s)
        {
            double sign = def.Angle < 0 ? -1 : 1;
            double t = def.Radius > 0 ? s / def.Radius * sign : 0, lateral = def.Radius > 0 ? sign * def.Radius * (1 - Math.Cos(t)) : 0, along = def.Radius > 0 ? sign * def.Radius * Math.Sin(t) : s;
            double height = def.Grade * s;
            if (def.Id.Contains("transition")) { double x = s / def.Length; height = def.Grade * def.Length * (x * x * x - .5 * x * x * x * x); }
            // Bends the flat offsets onto a 600000 m sphere by scaling horizontal distance by
            // sin(angle)/angle and dropping the height by 600000(1-cos angle). At 1000 m out the
            // drop is about 0.83 m.
            double angle = Math.Sqrt(lateral * lateral + along * along) / 600000, sinc = angle == 0 ? 1 : Math.Sin(angle) / angle;
            return new Vector3((float)(lateral * sinc), (float)(height + 600000 * (Math.Cos(angle) - 1)), (float)(along * sinc));
        }
    }

    /// <summary>
    /// Clears all earthwork state and the current save each time the main menu loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public sealed class ResetTerrainOnMainMenu : MonoBehaviour
    {
        public void Start() { Earthworks.Clear(); HighwaysSave.Current = null; }
    }
}
