// Replacement for Kerbal Konstructs: written from KerbinHighways' calls, not from KK's source.
using System.Collections.Generic;
using UnityEngine;

namespace KerbalKonstructs.Core
{
    public class MapDecalsMap : MapSO
    {
        public string Name;
        public bool UseAsHeighMap;
        internal MapSO map;
        internal bool isHeightMap;
    }

    // A terrain decal: a PQSMod_MapDecal on its own GameObject, hung under the body's PQS by Update.
    public class MapDecalInstance
    {
        public string Name;
        public string Group;
        public CelestialBody CelestialBody;
        public double Latitude;
        public double Longitude;
        public double Radius;
        public string HeightMapName;
        public string ColorMapName;
        public bool UseAbsolut;
        public float AbsolutOffset;
        public double HeightMapDeformity;
        public bool UseAlphaHeightSmoothing;
        public float SmoothHeight;
        public bool CullBlack;
        public bool RemoveScatter;
        public int Order;
        public bool isInSavegame;
        public GameObject gameObject;
        internal PQSMod_MapDecal mapDecal;

        public MapDecalInstance()
        {
            gameObject = new GameObject("MapDecal");
            mapDecal = gameObject.AddComponent<PQSMod_MapDecal>();
            mapDecal.modEnabled = false;
            DecalsDatabase.allMapDecalInstances.Add(this);
        }

        public void Update(bool doUpdate = true)
        {
            if (CelestialBody == null || mapDecal == null) return;
            PQS pqs = CelestialBody.pqsController;
            gameObject.name = Name ?? "MapDecal";
            gameObject.transform.SetParent(pqs.gameObject.transform, false);
            mapDecal.sphere = pqs;
            mapDecal.position = (Vector3)(CelestialBody.GetRelSurfaceNVector(Latitude, Longitude).normalized * pqs.radius);
            mapDecal.radius = Radius;
            MapDecalsMap height;
            mapDecal.heightMap = HeightMapName != null && DecalsDatabase.heightMapList.TryGetValue(HeightMapName, out height) ? height.map ?? height : null;
            mapDecal.heightMapDeformity = (float)HeightMapDeformity;
            mapDecal.absolute = UseAbsolut;
            mapDecal.absoluteOffset = AbsolutOffset;
            mapDecal.useAlphaHeightSmoothing = UseAlphaHeightSmoothing;
            mapDecal.smoothHeight = SmoothHeight;
            mapDecal.cullBlack = CullBlack;
            mapDecal.removeScatter = RemoveScatter;
            mapDecal.order = Order;
            mapDecal.modEnabled = true;
            gameObject.SetActive(true);
            if (doUpdate) pqs.RebuildSphere();
        }
    }

    public static class DecalsDatabase
    {
        internal static Dictionary<string, MapDecalsMap> heightMapList = new Dictionary<string, MapDecalsMap>();
        internal static List<MapDecalsMap> allHeightMaps = new List<MapDecalsMap>();
        internal static List<MapDecalInstance> allMapDecalInstances = new List<MapDecalInstance>();

        internal static void RegisterMap(MapDecalsMap map)
        {
            if (!map.isHeightMap && !map.UseAsHeighMap) return;
            heightMapList[map.Name] = map;
            if (!allHeightMaps.Contains(map)) allHeightMaps.Add(map);
        }

        internal static void DeleteMapDecalInstance(MapDecalInstance instance)
        {
            allMapDecalInstances.Remove(instance);
            if (instance.mapDecal != null) instance.mapDecal.modEnabled = false;
        }
    }
}
