/*
 * Keeps exact copies of a road's KK group and instance config nodes and plans how to bring live
 * placements in line with saved ones. PlacementSnapshot round-trips both nodes inside a PLACEMENT
 * node, checks them against their road record, and compares snapshots through a canonical string
 * that ignores value and child order. PlacementPlan.Build validates every saved snapshot, then
 * lists live UUIDs to remove and saved roads to restore. Both lists are sorted ordinally so equal
 * inputs give the same plan.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbinHighways
{
    /// <summary>Exact saved road placement plus the group values that proved ownership.</summary>
    internal sealed class PlacementSnapshot
    {
        internal ConfigNode Group;
        internal ConfigNode Instance;

        internal string GroupName { get { return Group.GetValue("Group"); } }

        /// <summary>
        /// Copies are stored so that later edits to the snapshot do not change the saved node.
        /// </summary>
        internal ConfigNode Save()
        {
            ConfigNode node = new ConfigNode("PLACEMENT");
            node.AddNode(Group.CreateCopy());
            node.AddNode(Instance.CreateCopy());
            return node;
        }

        /// <summary>
        /// A null node means there is no placement and gives null; a node missing either child
        /// throws.
        /// </summary>
        internal static PlacementSnapshot Load(ConfigNode node)
        {
            if ((object)node == null) return null;
            ConfigNode group = node.GetNode("GROUP"), instance = node.GetNode("INSTANCE");
            if ((object)group == null || (object)instance == null)
                throw new FormatException("Road placement is missing its group or instance snapshot.");
            return new PlacementSnapshot { Group = group.CreateCopy(), Instance = instance.CreateCopy() };
        }

        /// <summary>
        /// Throws unless the definition exists, the group uses sea level as reference and KKAdapter
        /// treats it as owned, both nodes name Kerbin and that group, and the UUID, model and
        /// variant match. A missing variant on either side counts as empty.
        /// </summary>
        internal void Validate(RoadState state, RoadDefinition definition)
        {
            if ((object)definition == null) throw new FormatException("The saved road definition is unavailable: " + state.Definition);
            bool asl;
            if (!bool.TryParse(Group.GetValue("SeaLevelAsReference"), out asl) || !asl ||
                !KKAdapter.IsOwnedGroup(GroupName) || Instance.GetValue("Group") != GroupName ||
                Group.GetValue("CelestialBody") != "Kerbin" || Instance.GetValue("CelestialBody") != "Kerbin" ||
                Instance.GetValue("UUID") != state.Uuid || Instance.GetValue("ModelName") != definition.Model ||
                (Instance.GetValue("VariantName") ?? "") != (definition.Variant ?? ""))
                throw new FormatException("Saved placement does not match its road, Kerbin body or private group: " + state.Uuid);
        }

        /// <summary>KK ignores a zero RelativePosition; represent that as an equal one-metre offset.</summary>
        internal void NormalizeZeroPosition()
        {
            // Example: RadiusOffset 5 with position (0,0,0) becomes RadiusOffset 4 with position
            // (0,1,0).
            Vector3 position = Numbers.V(Instance.GetValue("RelativePosition"));
            if (position != Vector3.zero) return;
            Group.SetValue("RadiusOffset", Numbers.S(Numbers.D(Group.GetValue("RadiusOffset"), 0) - 1), true);
            position.y += 1;
            Instance.SetValue("RelativePosition", Numbers.S(position), true);
        }

        private static string Canonical(ConfigNode node)
        {
            // Length-prefixing preserves exact strings and their field boundaries.
            // Unspecified order, a null name, duplicate names and nested values
            // are therefore handled without format-specific names.
            Func<string, string> item = text => (text ?? "").Length + ":" + (text ?? "");
            List<string> fields = new List<string>();
            foreach (ConfigNode.Value value in node.values)
                fields.Add(item(value.name) + item(value.value));
            fields.Sort(StringComparer.Ordinal);
            var children = node.GetNodes().Select(Canonical).OrderBy(value => value, StringComparer.Ordinal);
            // Example: a node named P with one value A = bc gives 1:P[1:A2:bc]{}.
            return item(node.name) + "[" + string.Join("", fields.ToArray()) + "]{" + string.Join("", children.ToArray()) + "}";
        }

        internal bool SameAs(PlacementSnapshot other)
        {
            return other != null && Canonical(Group) == Canonical(other.Group) &&
                Canonical(Instance) == Canonical(other.Instance);
        }

        internal bool SameGroup(ConfigNode other)
        {
            return Canonical(Group) == Canonical(other);
        }
    }

    internal sealed class PlacementPlan
    {
        internal readonly List<string> Remove = new List<string>();
        internal readonly List<RoadState> Restore = new List<RoadState>();
        internal readonly List<RoadState> RefreshAppearance = new List<RoadState>();

        internal static PlacementPlan Build(IDictionary<string, RoadState> saved, IDictionary<string, PlacementSnapshot> live,
            Func<string, RoadDefinition> definition)
        {
            PlacementPlan plan = new PlacementPlan();
            HashSet<string> ownedGroups = new HashSet<string>(StringComparer.Ordinal);
            foreach (RoadState state in saved.Values)
            {
                RoadDefinition specification = definition(state.Definition);
                // Signs are queued for an appearance refresh whether or not they have a saved
                // placement.
                if (specification != null && specification.Family == "Sign") plan.RefreshAppearance.Add(state);
                if (state.Placement == null) continue;
                state.Placement.Validate(state, specification);
                // One shared group aborts the whole plan, not just the second road.
                if (!ownedGroups.Add(state.Placement.GroupName)) throw new FormatException("Two saved roads claim one private group.");
                PlacementSnapshot placed;
                // A road is restored when no live placement has its UUID or when the live one
                // differs; a differing live one is also listed for removal.
                if (!live.TryGetValue(state.Uuid, out placed) || !state.Placement.SameAs(placed))
                {
                    if (placed != null) plan.Remove.Add(state.Uuid);
                    plan.Restore.Add(state);
                }
            }
            // Live placements with no saved road are removed.
            foreach (string uuid in live.Keys)
                if (!saved.ContainsKey(uuid)) plan.Remove.Add(uuid);
            plan.Remove.Sort(StringComparer.Ordinal);
            plan.Restore.Sort((a, b) => StringComparer.Ordinal.Compare(a.Uuid, b.Uuid));
            return plan;
        }
    }
}
