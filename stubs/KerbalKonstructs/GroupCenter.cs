// Replacement for Kerbal Konstructs: written from KerbinHighways' calls, not from KK's source.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbalKonstructs.Core
{
    // The anchor of a group of statics: a GameObject under the body's PQS, placed by a PQSCity.
    public class GroupCenter
    {
        public string Group;
        public CelestialBody CelestialBody;
        public Vector3 RadialPosition;
        public float RadiusOffset;
        public double RefLatitude;
        public double RefLongitude;
        public bool SeaLevelAsReference;
        public float ModelScale = 1f;
        public bool isInSavegame;
        public bool isActive;
        public GameObject gameObject;
        public PQSCity pqsCity;
        public List<StaticInstance> childInstances = new List<StaticInstance>();

        public void Spawn()
        {
            if (gameObject != null) return;
            PQS pqs = CelestialBody.pqsController;
            gameObject = new GameObject(Group);
            gameObject.transform.SetParent(pqs.transform, false);
            pqsCity = gameObject.AddComponent<PQSCity>();
            pqsCity.sphere = pqs;
            pqsCity.repositionRadial = RadialPosition;
            pqsCity.repositionRadiusOffset = RadiusOffset;
            pqsCity.repositionToSphere = true;
            pqsCity.repositionToSphereSurface = !SeaLevelAsReference;
            pqsCity.repositionToSphereSurfaceAddHeight = !SeaLevelAsReference;
            pqsCity.Orientate(true);
            gameObject.transform.localScale = Vector3.one * ModelScale;
            if (RefLatitude == 0 && RefLongitude == 0)
            {
                RefLatitude = CelestialBody.GetLatitude(gameObject.transform.position);
                RefLongitude = CelestialBody.GetLongitude(gameObject.transform.position);
            }
            isActive = true;
            StaticDatabase.RegisterGroup(this);
            // Statics that name this group and were waiting for it join it now.
            foreach (StaticInstance instance in StaticDatabase.allStaticInstances)
                if (instance.Group == Group && instance.CelestialBody == CelestialBody && (instance.groupCenter == null || instance.groupCenter.gameObject == null))
                    instance.Attach(this);
        }

        public void SetInstancesEnabled(bool isInRange)
        {
            isActive = isInRange;
            foreach (StaticInstance instance in childInstances.ToArray())
            {
                if (isInRange) instance.Activate();
                else instance.Deactivate();
            }
        }

        public void WriteConfig(ConfigNode node)
        {
            node.AddValue("Group", Group ?? "");
            node.AddValue("CelestialBody", CelestialBody == null ? "" : CelestialBody.bodyName);
            node.AddValue("RadialPosition", ConfigParser.S(RadialPosition));
            node.AddValue("RadiusOffset", ConfigParser.S(RadiusOffset));
            node.AddValue("RefLatitude", ConfigParser.S(RefLatitude));
            node.AddValue("RefLongitude", ConfigParser.S(RefLongitude));
            node.AddValue("SeaLevelAsReference", SeaLevelAsReference ? "True" : "False");
            node.AddValue("ModelScale", ConfigParser.S(ModelScale));
        }

        internal static GroupCenter Read(ConfigNode node)
        {
            return new GroupCenter
            {
                Group = node.GetValue("Group"),
                CelestialBody = ConfigParser.Body(node.GetValue("CelestialBody")),
                RadialPosition = ConfigParser.V(node.GetValue("RadialPosition")),
                RadiusOffset = ConfigParser.F(node.GetValue("RadiusOffset")),
                RefLatitude = ConfigParser.D(node.GetValue("RefLatitude")),
                RefLongitude = ConfigParser.D(node.GetValue("RefLongitude")),
                SeaLevelAsReference = ConfigParser.B(node.GetValue("SeaLevelAsReference")),
                ModelScale = ConfigParser.F(node.GetValue("ModelScale"), 1)
            };
        }

        public void DeleteGroupCenter()
        {
            foreach (StaticInstance instance in childInstances.ToArray()) instance.Destroy();
            childInstances.Clear();
            StaticDatabase.UnregisterGroup(this);
            isActive = false;
            if (gameObject != null) Object.Destroy(gameObject);
            gameObject = null;
            pqsCity = null;
        }
    }
}
