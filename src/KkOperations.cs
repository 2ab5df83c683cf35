/*
 * Drives Kerbal Konstructs (KK) road statics on Kerbin through reflection, and keeps each road's
 * settings in a form that can be saved. KKAdapter looks up KK members once, in static fields, and
 * uses them to place a road in its own save-local group, swap a road's model or variant with
 * rollback, move a group's anchor, and snapshot a road's group and instance config. Place runs
 * ConfigurePlacement, FixedGroupDefinition, group spawn, Orientate, a registration check, then
 * Activate, and cleans up the instance and group on any failure. RoadState holds a road's sign,
 * toll, connection and placement data, and turns it into a ROAD ConfigNode and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using UnityEngine;
namespace KerbinHighways
{
    /// <summary>
    /// All KK access goes through reflection. A member that is missing leaves its cached handle
    /// null, and SetVariant and Place check their handles before doing any work.
    /// </summary>
    internal static class KKAdapter
    {
        /// <summary>
        /// Covers public and non-public instance members, because most of the KK lifecycle members
        /// looked up below are not public.
        /// </summary>
        internal const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly MethodInfo Despawn = typeof(StaticInstance).GetMethod("Despawn", Flags);
        static readonly MethodInfo TrySpawn = typeof(StaticInstance).GetMethod("TrySpawn", Flags);
        /// <summary>
        /// Looks up the parameterless constructor; Place calls it to create an empty StaticInstance
        /// before filling in its fields.
        /// </summary>
        static readonly ConstructorInfo Create = typeof(StaticInstance).GetConstructor(Flags, null, Type.EmptyTypes, null);
        static readonly MethodInfo Orientate = typeof(StaticInstance).GetMethod("Orientate", Flags);
        static readonly MethodInfo Activate = typeof(StaticInstance).GetMethod("Activate", Flags);
        static readonly MethodInfo Deactivate = typeof(StaticInstance).GetMethod("Deactivate", Flags);
        static readonly MethodInfo DestroyInstance = typeof(StaticInstance).GetMethod("Destroy", Flags);
        static readonly FieldInfo ModelField = typeof(StaticInstance).GetField("model", Flags);
        /// <summary>
        /// Reads the "Terrain" member of whatever enum type heighReference has, as an int.
        /// ConfigurePlacement assigns this int to IsRelativeToTerrain.
        /// </summary>
        static readonly int TerrainReference = Convert.ToInt32(Enum.Parse(typeof(StaticInstance).GetProperty("heighReference", Flags).PropertyType, "Terrain"));
        /// <summary>
        /// StaticDatabase is found by name in the KK assembly. FindGroup, ManagedInstances and
        /// ServiceInstances use it for its static members.
        /// </summary>
        static readonly Type Database = typeof(API).Assembly.GetType("KerbalKonstructs.Core.StaticDatabase");
        static readonly MethodInfo SpawnGroup = typeof(GroupCenter).GetMethod("Spawn", Flags);
        static readonly MethodInfo ChangeGroup = Database.GetMethod("ChangeGroup", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly MethodInfo WriteInstance = typeof(API).Assembly.GetType("KerbalKonstructs.Core.ConfigParser")
            .GetMethod("WriteInstanceConfig", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly MethodInfo WriteGroup = typeof(GroupCenter).GetMethod("WriteConfig", Flags);
        /// <summary>
        /// Looks up StaticDatabase.GetModelByName on every call. Returns null when that method
        /// cannot be found, and otherwise returns whatever it returns for the name; callers treat
        /// null as "model unavailable".
        /// </summary>
        internal static object GetModel(string name)
        {
            MethodInfo method = typeof(KerbalKonstructs.API).Assembly
                .GetType("KerbalKonstructs.Core.StaticDatabase")
                ?.GetMethod("GetModelByName", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return method == null ? null : method.Invoke(null, new object[] { name });
        }
        /// <summary>
        /// Reads a field first and then a property of that name on the object's runtime type.
        /// Returns null for a null object or a missing member, so a caller that casts the result
        /// with (bool) or (Vector3) throws when the member is absent.
        /// </summary>
        internal static object Member(object o, string name)
        {
            if (o == null) return null;
            Type type = o.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) return field.GetValue(o);
            PropertyInfo prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return prop == null ? null : prop.GetValue(o, null);
        }
        /// <summary>
        /// Returns null when the instance has no model or the model's name is not a string.
        /// </summary>
        internal static string ModelName(StaticInstance instance)
        {
            object model = Member(instance, "model");
            return Member(model, "name") as string;
        }
        /// <summary>
        /// Builds the GameDatabase URL as model path + "/" + mesh. When hasVariants is true, the
        /// variant must exist in the variants dictionary, and its newMeshName, if set, replaces the
        /// mesh. For example, path "P" with variant mesh "V" gives "P/V". When hasVariants is
        /// false, the variant argument is ignored.
        /// </summary>
        internal static string PrefabUrl(object model, string variant)
        {
            if (model == null) throw new InvalidOperationException("The requested KK model is unavailable.");
            string mesh = Member(model, "mesh") as string;
            object hasVariants = Member(model, "hasVariants");
            if (hasVariants is bool && (bool)hasVariants)
            {
                IDictionary variants = Member(model, "variants") as IDictionary;
                if (String.IsNullOrEmpty(variant) || variants == null || !variants.Contains(variant))
                    throw new InvalidOperationException("KK model " + Member(model, "name") + " has no variant named " + variant + ".");
                string variantMesh = Member(variants[variant], "newMeshName") as string;
                if (!String.IsNullOrEmpty(variantMesh)) mesh = variantMesh;
            }
            if (String.IsNullOrEmpty(mesh)) throw new InvalidOperationException("The requested KK variant has no mesh.");
            return (Member(model, "path") as string) + "/" + mesh;
        }
        /// <summary>
        /// Checks that KSP has already imported the prefab. Callers run this before changing any
        /// instance, so a missing model fails without touching the road.
        /// </summary>
        static void RequirePrefab(object model, string variant)
        {
            string url = PrefabUrl(model, variant);
            if (GameDatabase.Instance.GetModelPrefab(url) == null)
                throw new InvalidOperationException("KSP could not import " + url + ". Check KSP.log for model import errors.");
        }
        /// <summary>
        /// Switches a live instance to def's model and variant by tearing it down and bringing it
        /// back in its earlier lifecycle state. If that fails, it puts back the old model and
        /// variant.
        /// </summary>
        internal static void SetVariant(StaticInstance instance, RoadDefinition def)
        {
            if (Despawn == null || TrySpawn == null || Activate == null || Deactivate == null)
                throw new NotSupportedException("This KK version does not expose the expected variant lifecycle.");
            FieldInfo modelField = typeof(StaticInstance).GetField("model", Flags);
            object oldModel = modelField.GetValue(instance);
            string oldVariant = instance.VariantName;
            object newModel = oldModel;
            // A new model is resolved only when the model name differs; a change of variant alone
            // keeps the same model object.
            if (ModelName(instance) != def.Model)
            {
                newModel = GetModel(def.Model);
                if (newModel == null) throw new InvalidOperationException("KK model is unavailable: " + def.Model);
            }
            RequirePrefab(newModel, def.Variant);
            // Captures the lifecycle state and base scale once, before any change, so that the
            // first attempt and the rollback both restore the same state.
            bool wasActive = (bool)Member(instance, "isActive");
            bool wasSpawned = (bool)Member(instance, "isSpawned");
            // A spawned instance is reset to KK's origScale; otherwise the transform's current
            // scale is used.
            Vector3 baseScale = wasSpawned ? (Vector3)Member(instance, "origScale") : instance.gameObject.transform.localScale;
            // Deactivate comes before Despawn, so teardown happens in reverse order. Afterwards
            // the instance returns to its earlier state: active instances are reactivated,
            // spawned-only ones are respawned with TrySpawn, and instances that were neither stay
            // down.
            Action<object, string> respawn = delegate(object model, string variant)
            {
                if ((bool)Member(instance, "isActive")) Deactivate.Invoke(instance, null);
                if ((bool)Member(instance, "isSpawned")) Despawn.Invoke(instance, null);
                modelField.SetValue(instance, model);
                instance.VariantName = variant;
                instance.gameObject.transform.localScale = baseScale;
                if (wasActive) Activate.Invoke(instance, null);
                else if (wasSpawned) TrySpawn.Invoke(instance, null);
                instance.Update();
            };
            // When the new variant fails, the closure runs again with the old model and variant.
            // If that also throws, both errors are reported together; otherwise the original
            // exception is rethrown with its stack intact.
            try { respawn(newModel, def.Variant); }
            catch (Exception error)
            {
                try { respawn(oldModel, oldVariant); }
                catch (Exception restoreError) { throw new AggregateException("Variant change failed, and KK could not restore the previous road.", error, restoreError); }
                throw;
            }
        }
        /// <summary>
        /// Creates a new save-local road at lat/lon, with the given radius offset and heading,
        /// inside a new group named by ConfigurePlacement. It returns the activated instance or
        /// throws after cleaning up.
        /// </summary>
        internal static StaticInstance Place(RoadDefinition def, double lat, double lon, float offset, float heading)
        {
            if (Create == null || Orientate == null || Activate == null || DestroyInstance == null || ModelField == null)
                throw new NotSupportedException("This KK version lacks the expected placement lifecycle.");
            // Kerbin is found by bodyName in FlightGlobals, so placing a road needs a scene where
            // FlightGlobals lists the bodies.
            CelestialBody body = FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == "Kerbin");
            object model = GetModel(def.Model);
            if (body == null) throw new InvalidOperationException("Kerbin is unavailable. Place roads in a flight on Kerbin.");
            if (model == null) throw new InvalidOperationException("KK could not load " + def.Model + ". Check KSP.log for model import errors.");
            RequirePrefab(model, def.Variant);
            StaticInstance placement = (StaticInstance)Create.Invoke(null);
            GroupCenter created = null;
            try
            {
                // The instance's radial is the surface normal at lat/lon scaled to the PQS sphere
                // radius, which puts it on the sea-level sphere.
                ConfigurePlacement(placement, def, body, (Vector3)(body.GetRelSurfaceNVector(lat,lon).normalized * (float)body.pqsController.radius), lat, lon, offset, heading, model);
                // The group altitude is the terrain height minus the sphere radius, that is, the
                // ground height above sea level under the road. The group takes the name that
                // ConfigurePlacement just gave the instance.
                created = FixedGroupDefinition(placement, body.pqsController.GetSurfaceHeight(placement.RadialPosition.normalized) - body.pqsController.radius, placement.Group);
                SpawnGroup.Invoke(created, null);
                Orientate.Invoke(placement, null);
                GroupCenter group = Member(placement, "groupCenter") as GroupCenter;
                // Confirms that KK linked the instance to a save-local group with the expected
                // name and registered it under its UUID. If not, the catch below undoes the
                // placement.
                if (group == null || group.Group != placement.Group || !group.isInSavegame || API.getStaticInstanceByUUID(placement.UUID) != placement)
                    throw new InvalidOperationException("KK did not register the requested save-local road group.");
                Activate.Invoke(placement, null);
                placement.Update();
                // Asks RoadVisibility for a refresh once the new road is active.
                RoadVisibility.Request();
                return placement;
            }
            catch
            {
                // Cleanup removes both the group the instance ended up in and the group created
                // here, if they differ. RemoveEmptyGroup deletes only owned groups that have
                // become empty, so a group KK chose itself is left alone.
                GroupCenter partialGroup = Member(placement, "groupCenter") as GroupCenter;
                DestroyInstance.Invoke(placement, null);
                RemoveEmptyGroup(partialGroup);
                if (created != partialGroup) RemoveEmptyGroup(created);
                throw;
            }
        }
        /// <summary>
        /// Fills a fresh instance for Place. The group name is "KH" plus a 32-character hex GUID,
        /// which is the form IsOwnedGroup recognises. VisibilityRange is the larger of 25000 and
        /// def.Length + 5000: a length of 30000 gives 35000, and a length of 1000 gives 25000.
        /// </summary>
        internal static void ConfigurePlacement(StaticInstance instance, RoadDefinition def, CelestialBody body, Vector3 radial, double lat, double lon, float offset, float heading, object model)
        {
            instance.isInSavegame = true;
            instance.Group = "KH" + Guid.NewGuid().ToString("N");
            instance.CelestialBody = body;
            instance.RadialPosition = radial;
            instance.RefLatitude = lat;
            instance.RefLongitude = lon;
            instance.RadiusOffset = offset;
            instance.RotationAngle = heading;
            instance.Orientation = Vector3.up;
            instance.IsRelativeToTerrain = TerrainReference;
            instance.VariantName = def.Variant;
            // Null config paths leave the instance tied to no config file; it is marked
            // isInSavegame above.
            instance.configPath = null;
            instance.configUrl = null;
            instance.VisibilityRange = (float)Math.Max(25000.0, def.Length + 5000.0);
            ModelField.SetValue(instance, model);
        }
        /// <summary>
        /// True only for exactly "KH" followed by a GUID in "N" format, which is 34 characters.
        /// "KH" plus a hyphenated GUID is 38 characters and is rejected.
        /// </summary>
        internal static bool IsOwnedGroup(string name)
        {
            Guid ignored;
            return name != null && name.Length == 34 && name.StartsWith("KH", StringComparison.Ordinal) && Guid.TryParseExact(name.Substring(2), "N", out ignored);
        }
        /// <summary>
        /// Builds a group at the instance's radial that uses sea level as its reference, with
        /// altitude as its radius offset. It is not spawned here; callers invoke SpawnGroup
        /// themselves.
        /// </summary>
        internal static GroupCenter FixedGroupDefinition(StaticInstance instance, double altitude, string name)
        {
            return new GroupCenter
            {
                Group = name, CelestialBody = instance.CelestialBody, RadialPosition = instance.RadialPosition,
                isInSavegame = true, SeaLevelAsReference = true, RadiusOffset = (float)altitude
            };
        }
        /// <summary>
        /// KK's WriteConfig fills the node first. RadialPosition is then overwritten, or added,
        /// with the Numbers.S form of the group's radial.
        /// </summary>
        internal static ConfigNode CaptureGroup(GroupCenter center)
        {
            ConfigNode node = new ConfigNode("GROUP");
            WriteGroup.Invoke(center, new object[] { node });
            node.SetValue("RadialPosition", Numbers.S(center.RadialPosition), true);
            return node;
        }
        /// <summary>
        /// KK keys groups as "Kerbin_" + name. GetGroupCenter is only called when that key exists,
        /// so an unknown name returns null.
        /// </summary>
        internal static GroupCenter FindGroup(string name)
        {
            object exists = Database.GetMethod("HasGroupCenter", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new object[] { "Kerbin_" + name });
            return (bool)exists ? API.GetGroupCenter(name, "Kerbin") : null;
        }
        internal static void MoveToGroup(StaticInstance instance, GroupCenter center) { ChangeGroup.Invoke(null, new object[] { instance, center }); }
        /// <summary>
        /// Deletes only a live, save-local group with an owned name and no children. Null, shared,
        /// named and non-empty groups are left as they are.
        /// </summary>
        internal static void RemoveEmptyGroup(GroupCenter center)
        {
            if (center != null && center.gameObject != null && center.isInSavegame && IsOwnedGroup(center.Group) && center.childInstances.Count == 0)
                center.DeleteGroupCenter();
        }
        /// <summary>
        /// Ensures the instance sits alone in an owned, sea-level-referenced, save-local group. If
        /// it already does, nothing changes.
        /// </summary>
        internal static void EnsureSaveLocalGroup(StaticInstance instance)
        {
            instance.isInSavegame = true;
            GroupCenter old = Member(instance, "groupCenter") as GroupCenter;
            if (old != null && old.isInSavegame && old.SeaLevelAsReference && IsOwnedGroup(old.Group) && old.childInstances.Count == 1 && old.childInstances[0] == instance)
                return;
            Vector3 local = instance.CelestialBody.transform.InverseTransformPoint(instance.gameObject.transform.position);
            // The new group's altitude is the instance's distance from the body centre minus the
            // body radius minus 1. For example, 600010 from the centre on a 600000 body gives 9.
            GroupCenter adopted = FixedGroupDefinition(instance, ((Vector3d)local).magnitude - instance.CelestialBody.Radius - 1.0, "KH" + Guid.NewGuid().ToString("N"));
            // The group is spawned before ChangeGroup moves the instance into it. The old group is
            // removed afterwards, and only if it is now empty and owned.
            SpawnGroup.Invoke(adopted, null);
            ChangeGroup.Invoke(null, new object[] { instance, adopted });
            RemoveEmptyGroup(old);
        }
        /// <summary>
        /// Moves a private group's anchor onto the road's current position without moving the road.
        /// Returns false when the group is not owned, the anchor is close enough, or the needed
        /// objects are missing.
        /// </summary>
        internal static bool ReanchorPrivateGroup(StaticInstance instance, GroupCenter center)
        {
            if (!RoadVisibility.Owns(instance, center) || !center.SeaLevelAsReference || instance.gameObject == null || center.gameObject == null) return false;
            Transform item = instance.gameObject.transform;
            Transform anchor = center.gameObject.transform;
            if (!VisibilityRecovery.AnchorNeedsMove(((Vector3d)(item.position - anchor.position)).sqrMagnitude)) return false;
            PQSCity pqsCity = Member(center, "pqsCity") as PQSCity;
            if (pqsCity == null || instance.CelestialBody?.pqsController == null) return false;

            Vector3 originalPosition = item.position;
            Quaternion originalRotation = item.rotation;
            CelestialBody body = instance.CelestialBody;
            Vector3d local = body.transform.InverseTransformPoint(originalPosition);
            // A body-local position near the centre, or NaN or infinite, gives no usable
            // direction, so the anchor is left unchanged.
            if (local.sqrMagnitude < 1d || double.IsNaN(local.sqrMagnitude) || double.IsInfinity(local.sqrMagnitude)) return false;
            center.RadialPosition = (Vector3)VisibilityRecovery.AnchorRadial(local, body.pqsController.radius);
            center.RadiusOffset = (float)VisibilityRecovery.AnchorAltitude(local, body.pqsController.radius);
            center.RefLatitude = body.GetLatitude(originalPosition, false);
            center.RefLongitude = body.GetLongitude(originalPosition, false);
            // PQSCity is set to place the group on the sphere at this radial and offset, without
            // snapping to the terrain surface or adding terrain height.
            pqsCity.repositionRadial = center.RadialPosition;
            pqsCity.repositionRadiusOffset = center.RadiusOffset;
            pqsCity.repositionToSphere = true;
            pqsCity.repositionToSphereSurface = false;
            pqsCity.repositionToSphereSurfaceAddHeight = false;
            // Orientate moves the group, and the road's transform with it. The finally block puts
            // the road back at its original world position and rotation even if Orientate throws.
            try { pqsCity.Orientate(true); }
            finally { item.SetPositionAndRotation(originalPosition, originalRotation); }
            // Stores the road's pose relative to the moved anchor, so KK keeps the same world
            // position later.
            instance.RelativePosition = item.localPosition;
            instance.Orientation = item.localEulerAngles;
            // Passes true to include inactive children, so every RoadModule under the road hears
            // about the new anchor.
            foreach (RoadModule module in instance.gameObject.GetComponentsInChildren<RoadModule>(true)) module.AnchorChanged();
            return true;
        }
        /// <summary>
        /// Any non-null non-rail definition is managed. A rail definition is managed only in an
        /// owned group or when registered. For example, a rail in group "Other" that is not
        /// registered gives false.
        /// </summary>
        internal static bool IsManagedDefinition(RoadDefinition definition, string group, bool registered)
        {
            return definition != null && ((!definition.IsRail || IsOwnedGroup(group)) || registered);
        }
        /// <summary>
        /// Keeps save-local statics from KK's allStaticInstances whose catalogue definition is
        /// managed. Here "registered" means the current HighwaysSave has a road under the UUID.
        /// </summary>
        internal static StaticInstance[] ManagedInstances()
        {
            var all = (StaticInstance[])Database.GetField("allStaticInstances", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            return all.Where(instance => instance.isInSavegame && IsManagedDefinition(Catalogue.Find(instance), instance.Group,
                HighwaysSave.Current != null && HighwaysSave.Current.Roads.ContainsKey(instance.UUID))).ToArray();
        }
        /// <summary>
        /// Collects the model names of catalogue entries whose ServiceAction is fuel, charge or
        /// weigh. It then returns the live, active-in-hierarchy statics that use one of those
        /// models.
        /// </summary>
        internal static StaticInstance[] ServiceInstances()
        {
            var services = new HashSet<string>(Catalogue.All.Where(d => d.ServiceAction == "fuel" || d.ServiceAction == "charge" || d.ServiceAction == "weigh")
                .Select(d => d.Model));
            var all = (StaticInstance[])Database.GetField("allStaticInstances", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null) ?? new StaticInstance[0];
            return all.Where(instance => instance != null && instance.gameObject != null && instance.gameObject.activeInHierarchy && services.Contains(ModelName(instance))).ToArray();
        }
        /// <summary>
        /// Fills in a missing VariantName from the catalogue before writing, so the default variant
        /// is saved. Throws when the instance has no group.
        /// </summary>
        internal static PlacementSnapshot CapturePlacement(StaticInstance instance)
        {
            RoadDefinition def = Catalogue.Find(instance);
            if (def != null && String.IsNullOrEmpty(instance.VariantName)) instance.VariantName = def.Variant;
            GroupCenter center = Member(instance, "groupCenter") as GroupCenter;
            if (center == null) throw new InvalidOperationException("Road group is not available for saving.");
            ConfigNode group = CaptureGroup(center);
            ConfigNode placement = new ConfigNode("INSTANCE");
            // ModelName goes into the node first, and then KK's WriteInstanceConfig writes the
            // rest of the instance into the same node.
            placement.AddValue("ModelName", ModelName(instance));
            WriteInstance.Invoke(null, new object[] { instance, placement });
            PlacementSnapshot snapshot = new PlacementSnapshot { Group = group, Instance = placement };
            snapshot.NormalizeZeroPosition();
            return snapshot;
        }
    }
    /// <summary>
    /// Per-road settings keyed by Uuid. Every string field is saved and loaded by reflection, so a
    /// new string field is persisted with no extra code, while fields of other types need explicit
    /// lines in Save and Load.
    /// </summary>
    internal sealed class RoadState
    {
        internal string Uuid;
        internal string Definition;
        /// <summary>
        /// The copy gets the new uuid, the same definition and the appearance fields. Connections,
        /// toll tickets, Applied, Placement and Dirty stay at their defaults.
        /// </summary>
        internal RoadState Copy(string uuid)
        {
            RoadState result = new RoadState { Uuid = uuid, Definition = Definition };
            CopyAppearanceTo(result);
            return result;
        }
        /// <summary>
        /// SignElements in the target is cleared and refilled with per-element Copy() results, so
        /// the two roads do not share element objects.
        /// </summary>
        internal void CopyAppearanceTo(RoadState target)
        {
            target.Destinations = Destinations; target.Exit = Exit; target.Route = Route; target.ExitRoute = ExitRoute;
            target.Facilities = Facilities; target.RightDestinations = RightDestinations;
            target.RightRoute = RightRoute; target.Layout = Layout; target.Background = Background; target.Lighting = Lighting;
            target.Flag = Flag;
            target.FlagMode = FlagMode; target.SignKind = SignKind; target.SignBoard = SignBoard;
            target.SignValue = SignValue; target.Distance = Distance; target.Supplement = Supplement; target.Junction = Junction;
            target.SignElements.Clear();
            target.SignElements.AddRange(SignElements.Select(e => e.Copy()));
            target.TollEnabled = TollEnabled;
            target.TollCost = TollCost;
        }
        /// <summary>
        /// These defaults apply to a new road and to any string field absent from a loaded node,
        /// because Load starts from a new RoadState.
        /// </summary>
        internal string Destinations = "The North\nSpace Centre";
        internal string Exit = "Research\nCentre";
        internal string Route = "M1";
        internal string ExitRoute = "A52";
        internal string Layout = "Left exit";
        internal string Background = "Blue";
        internal string Lighting = "Auto";
        internal string Flag = "";
        internal string Facilities = "Parking,Fuel,Charging,Food,Toilets,Motel,Information";
        internal string RightDestinations = "The Coast";
        internal string RightRoute = "A7";
        internal bool TollEnabled = true;
        internal double TollCost = 10d;
        /// <summary>
        /// Keys are "direction:booth" lane strings and values are vessel GUID strings; Load accepts
        /// only entries of that form.
        /// </summary>
        internal readonly Dictionary<string, string> TollTickets = new Dictionary<string, string>();
        internal string SignKind = "";
        internal string SignBoard = "Portrait";
        internal string SignValue = "30";
        internal string Distance = "12\n24";
        internal string Supplement = "";
        internal string Junction = "J1";
        internal readonly List<SignElement> SignElements = new List<SignElement>();
        internal bool FlagMode;
        /// <summary>
        /// Maps a road end to a target string. Disconnect treats a target beginning with "uuid:" as
        /// pointing at that road.
        /// </summary>
        internal readonly Dictionary<string, string> Connections = new Dictionary<string, string>();
        internal readonly List<EarthSegment> Applied = new List<EarthSegment>();
        internal PlacementSnapshot Placement;
        internal bool Dirty;
        /// <summary>
        /// Includes Uuid and Definition, because all internal string fields are non-public to
        /// reflection.
        /// </summary>
        internal ConfigNode Save()
        {
            ConfigNode node = new ConfigNode("ROAD");
            foreach (FieldInfo field in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                // Each string is stored as "b64:" plus the Base64 of its UTF-8 bytes, so
                // multi-line text such as Destinations fits in one value. Null is stored as empty
                // text.
                if (field.FieldType == typeof(string))
                    node.AddValue(field.Name, "b64:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes((string)field.GetValue(this) ?? "")));
            }
            node.AddValue("FlagMode", FlagMode);
            node.AddValue("Dirty", Dirty);
            node.AddValue("TollEnabled", TollEnabled); node.AddValue("TollCost", Numbers.S(TollCost));
            foreach (KeyValuePair<string, string> item in TollTickets)
            {
                ConfigNode ticket = node.AddNode("TOLL_TICKET");
                ticket.AddValue("lane", item.Key); ticket.AddValue("vessel", item.Value);
            }
            foreach (SignElement element in SignElements) node.AddNode(element.Save());
            foreach (KeyValuePair<string, string> item in Connections)
            {
                ConfigNode connection = node.AddNode("CONNECTION");
                connection.AddValue("end", item.Key);
                connection.AddValue("target", item.Value);
            }
            foreach (EarthSegment patch in Applied) node.AddNode(patch.Save());
            if (Placement != null) node.AddNode(Placement.Save());
            return node;
        }
        /// <summary>
        /// Only fields present in the node are overwritten. Values with the "b64:" prefix are
        /// decoded; other values are used as plain text with each '|' turned into a newline.
        /// </summary>
        internal static RoadState Load(ConfigNode n)
        {
            RoadState state = new RoadState();
            foreach (FieldInfo field in state.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(string) && n.HasValue(field.Name))
                {
                    string raw = n.GetValue(field.Name);
                    field.SetValue(state, raw.StartsWith("b64:") ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(raw.Substring(4))) : raw.Replace("|", "\n"));
                }
            }
            // FlagMode is true only for the exact text "True", which is what Save writes for a
            // true bool.
            state.FlagMode = n.GetValue("FlagMode") == "True";
            state.Dirty = bool.TryParse(n.GetValue("Dirty"), out bool dirty) && dirty;
            // A missing TollEnabled means true; a value that is present but cannot be parsed means
            // false.
            state.TollEnabled = !n.HasValue("TollEnabled") || bool.TryParse(n.GetValue("TollEnabled"), out bool tolls) && tolls;
            double cost = Numbers.D(n.GetValue("TollCost"), 10d);
            // A cost that cannot be read, or that TollPassage.ValidFee rejects, falls back to 10.
            state.TollCost = TollPassage.ValidFee(cost) ? cost : 10d;
            foreach (ConfigNode ticket in n.GetNodes("TOLL_TICKET"))
            {
                Guid vessel;
                string[] parts = (ticket.GetValue("lane") ?? "").Split(':');
                // A lane is accepted only as direction ±1 and booth 0 to 2 with a parseable vessel
                // GUID. For example, "-1:2" is kept and "0:1" is dropped. A repeated lane keeps
                // the later entry.
                if (parts.Length == 2 && int.TryParse(parts[0], out int direction) && Math.Abs(direction) == 1
                    && int.TryParse(parts[1], out int booth) && booth >= 0 && booth < 3 && Guid.TryParse(ticket.GetValue("vessel"), out vessel))
                    state.TollTickets[ticket.GetValue("lane")] = vessel.ToString();
            }
            // At most the first 64 SIGN_ELEMENT nodes are loaded.
            foreach (ConfigNode e in n.GetNodes("SIGN_ELEMENT").Take(64)) state.SignElements.Add(SignElement.Load(e));
            foreach (ConfigNode connection in n.GetNodes("CONNECTION"))
                state.Connections[connection.GetValue("end")] = connection.GetValue("target");
            foreach (ConfigNode patch in n.GetNodes("EARTH")) state.Applied.Add(EarthSegment.Load(patch));
            state.Placement = PlacementSnapshot.Load(n.GetNode("PLACEMENT"));
            return state;
        }
    }
}
