// Stand-in for the game (Kerbal Space Program): written from KerbinHighways' calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class VesselRanges
{
    public class Situation
    {
        public float load, unload, pack, unpack;
        public Situation(float load, float unload, float pack, float unpack)
        {
            this.load = load; this.unload = unload; this.pack = pack; this.unpack = unpack;
        }
    }

    public Situation prelaunch = new Situation(2250, 2500, 350, 200);
    public Situation landed = new Situation(2250, 2500, 350, 200);
    public Situation splashed = new Situation(2250, 2500, 350, 200);
    public Situation flying = new Situation(2250, 22500, 25000, 2000);
    public Situation subOrbital = new Situation(15000, 16000, 10000, 200);
    public Situation orbit = new Situation(2250, 2500, 350, 200);
    public Situation escaping = new Situation(2250, 2500, 350, 200);
}

public class Vessel : MonoBehaviour
{
    public Guid id = Guid.NewGuid();
    public string vesselName = "KH Test Rover";
    public double latitude, longitude, altitude;
    public double srfSpeed;
    public bool Landed = true;
    public bool loaded = true;
    public bool packed;
    public VesselRanges vesselRanges = new VesselRanges();
    public Part rootPart;
    public List<Part> parts = new List<Part>();
    public CelestialBody mainBody;
    Vector3d worldPosition;

    public bool isActiveVessel => FlightGlobals.ActiveVessel == this;
    public string GetDisplayName() { return vesselName; }
    public Vector3d GetWorldPos3D() { return worldPosition; }

    public float GetTotalMass()
    {
        double mass = 0;
        foreach (Part part in parts)
        {
            mass += part.mass;
            foreach (PartResource r in part.Resources) mass += r.amount * r.info.density;
        }
        return (float)mass;
    }

    IEnumerable<PartResource> Resources(int id)
    {
        return parts.SelectMany(p => p.Resources).Where(r => r.info.id == id);
    }

    public void GetConnectedResourceTotals(int id, out double amount, out double maxAmount, bool pulling = true)
    {
        amount = 0; maxAmount = 0;
        foreach (PartResource r in Resources(id)) { amount += r.amount; maxAmount += r.maxAmount; }
    }

    // Positive demand drains and returns the amount taken; negative demand fills and returns minus the amount added.
    public double RequestResource(Part part, int id, double demand, bool usePriority, bool simulate)
    {
        double moved = 0;
        foreach (PartResource r in Resources(id))
        {
            if (demand > 0)
            {
                double take = Math.Min(r.amount, demand - moved);
                if (!simulate && r.flowState) r.amount -= take;
                moved += take;
            }
            else if (demand < 0)
            {
                double put = Math.Min(r.maxAmount - r.amount, -demand + moved);
                if (!simulate && r.flowState) r.amount += put;
                moved -= put;
            }
        }
        return moved;
    }

    // Host-facing: puts the vessel on the ground at lat/lon (degrees), or on a static's collider above the terrain
    // there (a road deck), as its wheels would stand; a saved altitude is kept as it is.
    public void SetPosition(double lat, double lon, double savedAltitude = double.NaN)
    {
        latitude = lat; longitude = lon;
        if (mainBody == null) mainBody = FlightGlobals.currentMainBody;
        PQS pqs = mainBody.pqsController;
        Vector3d up = mainBody.GetRelSurfaceNVector(lat, lon);
        altitude = (pqs != null ? pqs.GetSurfaceHeight(up) : mainBody.Radius) - mainBody.Radius;
        worldPosition = mainBody.GetWorldSurfacePosition(lat, lon, altitude);
        Vector3d upWorld = mainBody.GetSurfaceNVector(lat, lon);
        // The nearest collider below that is not the vessel's own.
        RaycastHit hit = Physics.RaycastAll(new Ray((Vector3)(worldPosition + upWorld * 200), -(Vector3)upWorld), 200f)
            .Where(h => h.collider.GetComponentInParent<Vessel>() != this).OrderBy(h => h.distance).FirstOrDefault();
        if (!double.IsNaN(savedAltitude)) altitude = savedAltitude;
        else if (hit.collider != null && hit.collider.GetComponent<PQ>() == null)
            altitude += 200 - hit.distance;
        worldPosition = mainBody.GetWorldSurfacePosition(lat, lon, altitude);
        Vector3d north = (Vector3d.up - upWorld * Vector3d.Dot(Vector3d.up, upWorld)).normalized;
        transform.position = worldPosition;
        transform.rotation = KMath.FromBasis(Vector3d.Cross(upWorld, north), upWorld, north);
        Landed = true;
        if (pqs != null && pqs.isActive) pqs.RebuildAround(worldPosition);
    }

    // Host-facing: moves the vessel on the ground by metres north and east.
    public void Move(double north, double east)
    {
        double metres = mainBody.Radius * Math.PI / 180;
        SetPosition(latitude + north / metres, longitude + east / (metres * Math.Cos(latitude * Math.PI / 180)));
    }

    // Host-facing: the surface speed (the vessel itself stays where it is).
    public void SetSpeed(double speed) { srfSpeed = speed; }

    public ConfigNode SaveState()
    {
        ConfigNode node = new ConfigNode("VESSEL");
        node.AddValue("pid", id.ToString("N"));
        node.AddValue("name", vesselName);
        node.AddValue("lat", latitude.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("lon", longitude.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("alt", altitude.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("srfSpeed", srfSpeed.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("landed", Landed);
        foreach (Part part in parts)
            foreach (PartResource r in part.Resources)
            {
                ConfigNode res = node.AddNode("RESOURCE");
                res.AddValue("name", r.resourceName);
                res.AddValue("amount", r.amount.ToString("R", CultureInfo.InvariantCulture));
                res.AddValue("maxAmount", r.maxAmount.ToString("R", CultureInfo.InvariantCulture));
            }
        return node;
    }

    public void LoadState(ConfigNode node)
    {
        Func<string, double, double> d = (key, fallback) =>
        {
            double value;
            return double.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        };
        Guid pid;
        if (Guid.TryParse(node.GetValue("pid") ?? "", out pid)) id = pid;
        vesselName = node.GetValue("name") ?? vesselName;
        srfSpeed = d("srfSpeed", 0);
        foreach (ConfigNode res in node.GetNodes("RESOURCE"))
        {
            PartResource r = parts.SelectMany(p => p.Resources).FirstOrDefault(x => x.resourceName == res.GetValue("name"));
            if (r == null) continue;
            double amount;
            if (double.TryParse(res.GetValue("amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) r.amount = amount;
        }
        SetPosition(d("lat", latitude), d("lon", longitude), d("alt", double.NaN));
    }
}

public class Part : MonoBehaviour
{
    public float mass = 2.5f;
    public Vessel vessel;
    public PartResourceList Resources = new PartResourceList();
}

public class PartResourceList : List<PartResource>
{
    public PartResource this[string name] => Find(r => r.resourceName == name);
    public bool Contains(string name) { return this[name] != null; }
    public bool Contains(int id) { return Exists(r => r.info.id == id); }
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public bool flowState = true;
    public PartResourceDefinition info;
    public Part part;
}

public class PartResourceDefinition
{
    public string name;
    public int id;
    public float density;
    public float unitCost;
    public PartResourceDefinition(string name, float density, float unitCost)
    {
        this.name = name; this.density = density; this.unitCost = unitCost;
        unchecked
        {
            // The id is a hash worked out here from the name's characters. KSP takes the name's
            // string hash code instead, so ids from this stub need not match the game's.
            int hash = (int)2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            id = hash;
        }
    }
}

public class PartResourceLibrary : MonoBehaviour
{
    public static PartResourceLibrary Instance { get; private set; }
    /// <summary>
    /// Only these four resources exist in this stub. KSP loads its full resource list from the
    /// game's configuration files.
    /// </summary>
    public readonly List<PartResourceDefinition> resourceDefinitions = new List<PartResourceDefinition>
    {
        new PartResourceDefinition("LiquidFuel", 0.005f, 0.8f),
        new PartResourceDefinition("Oxidizer", 0.005f, 0.18f),
        new PartResourceDefinition("ElectricCharge", 0f, 0f),
        new PartResourceDefinition("MonoPropellant", 0.004f, 1.2f)
    };

    void Awake() { Instance = this; }

    public PartResourceDefinition GetDefinition(string name) { return resourceDefinitions.Find(d => d.name == name); }
    public PartResourceDefinition GetDefinition(int id) { return resourceDefinitions.Find(d => d.id == id); }
}
