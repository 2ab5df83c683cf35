// Stand-in for the game (Kerbal Space Program): written from KerbinHighways' calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch { get; private set; }
    public static List<CelestialBody> Bodies { get; } = new List<CelestialBody>();
    public static CelestialBody currentMainBody { get; set; }
    public static Vessel ActiveVessel { get; set; }
    public static List<Vessel> VesselsLoaded { get; } = new List<Vessel>();
    public static bool ready { get; set; }

    public static CelestialBody GetBodyByName(string name) { return Bodies.Find(b => b.bodyName == name); }

    void Awake() { fetch = this; }

    void OnDestroy()
    {
        if (fetch != this) return;
        fetch = null;
        ready = false;
        ActiveVessel = null;
        VesselsLoaded.Clear();
        currentMainBody = null;
    }
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public bool isStar;
    public PQS pqsController;
    public GameObject scaledBody;
    Vector3d worldPosition;

    public Vector3d position
    {
        get { return worldPosition; }
        set { worldPosition = value; transform.position = value; }
    }

    Quaternion Rotation => transform.rotation;

    public Vector3d GetRelSurfaceNVector(double lat, double lon)
    {
        lat *= Math.PI / 180; lon *= Math.PI / 180;
        return new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
    }

    public Vector3d GetSurfaceNVector(double lat, double lon) { return KMath.Rotate(Rotation, GetRelSurfaceNVector(lat, lon)); }
    public Vector3d GetRelSurfacePosition(double lat, double lon, double alt) { return GetRelSurfaceNVector(lat, lon) * (Radius + alt); }
    public Vector3d GetRelSurfacePosition(Vector3d worldPosition) { return KMath.InverseRotate(Rotation, worldPosition - position); }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) { return position + KMath.Rotate(Rotation, GetRelSurfacePosition(lat, lon, alt)); }

    Vector3d Local(Vector3d pos, bool isRadial) { return isRadial ? pos : GetRelSurfacePosition(pos); }
    public double GetLatitude(Vector3d pos, bool isRadial = false)
    {
        Vector3d n = Local(pos, isRadial).normalized;
        return Math.Asin(Math.Max(-1, Math.Min(1, n.y))) * 180 / Math.PI;
    }
    public double GetLongitude(Vector3d pos, bool isRadial = false)
    {
        Vector3d n = Local(pos, isRadial);
        return Math.Atan2(n.z, n.x) * 180 / Math.PI;
    }
    public double GetAltitude(Vector3d worldPos) { return GetRelSurfacePosition(worldPos).magnitude - Radius; }

    /// <summary>
    /// Below sea level this stub returns a negative altitude and has no ocean. In the game,
    /// TerrainAltitude takes an allowNegative argument, and when that is false it gives zero over
    /// an ocean.
    /// </summary>
    public double TerrainAltitude(double lat, double lon)
    {
        return pqsController == null ? 0 : pqsController.GetSurfaceHeight(GetRelSurfaceNVector(lat, lon)) - pqsController.radius;
    }
}

public class ScaledSpace : MonoBehaviour
{
    public static ScaledSpace Instance { get; private set; }
    public static float InverseScaleFactor => 1f / 6000f;
    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
    public static Vector3d LocalToScaledSpace(Vector3d localSpacePoint) { return localSpacePoint * (1.0 / 6000.0); }
}

public class MapView : MonoBehaviour
{
    // Host-facing: the map is never shown here.
    public static bool MapIsEnabled { get; set; }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; private set; }
    public Camera mainCamera;
    public Camera[] cameras;
    // Host-facing: what the camera follows.
    public Transform target;
    public bool updateActive = true;
    public float camPitch = 0.3f, camHdg, distance = 30f;

    void Awake() { fetch = this; }
    void OnDestroy() { if (fetch == this) fetch = null; }

    public void SetTargetVessel(Vessel vessel) { SetTargetTransform(vessel == null ? null : vessel.transform); }
    public void SetTargetTransform(Transform t) { target = t; Follow(); }
    public void SetTarget(Transform t) { SetTargetTransform(t); }

    void LateUpdate() { if (updateActive) Follow(); }

    // Keeps the camera behind and above the target, looking at it.
    void Follow()
    {
        if (target == null || mainCamera == null) return;
        CelestialBody body = FlightGlobals.currentMainBody;
        Vector3d focus = (Vector3d)target.position;
        Vector3d up = body == null ? Vector3d.up : (focus - body.position).normalized;
        Vector3d north = (Vector3d.up - up * Vector3d.Dot(Vector3d.up, up)).normalized;
        if (north.sqrMagnitude < 0.5) north = Vector3d.forward;
        Vector3d east = Vector3d.Cross(up, north);
        Vector3d back = -(north * Math.Cos(camHdg) + east * Math.Sin(camHdg));
        Vector3d eye = focus + (back * Math.Cos(camPitch) + up * Math.Sin(camPitch)) * distance;
        Vector3d forward = (focus - eye).normalized;
        Vector3d right = Vector3d.Cross(up, forward).normalized;
        transform.position = eye;
        transform.rotation = KMath.FromBasis(right, Vector3d.Cross(forward, right), forward);
    }
}

// Double-precision rotations for the stand-in's own frames.
internal static class KMath
{
    public static Vector3d Rotate(Quaternion q, Vector3d v)
    {
        Vector3d u = new Vector3d(q.x, q.y, q.z);
        double s = q.w;
        return u * (2.0 * Vector3d.Dot(u, v)) + v * (s * s - Vector3d.Dot(u, u)) + Vector3d.Cross(u, v) * (2.0 * s);
    }

    public static Vector3d InverseRotate(Quaternion q, Vector3d v)
    {
        return Rotate(new Quaternion(-q.x, -q.y, -q.z, q.w), v);
    }

    // Rotation whose local x, y, z axes are right, up, forward.
    public static Quaternion FromBasis(Vector3d r, Vector3d u, Vector3d f)
    {
        double m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
        double trace = m00 + m11 + m22, x, y, z, w;
        if (trace > 0)
        {
            double s = Math.Sqrt(trace + 1.0) * 2;
            w = 0.25 * s; x = (m21 - m12) / s; y = (m02 - m20) / s; z = (m10 - m01) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2;
            w = (m21 - m12) / s; x = 0.25 * s; y = (m01 + m10) / s; z = (m02 + m20) / s;
        }
        else if (m11 > m22)
        {
            double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2;
            w = (m02 - m20) / s; x = (m01 + m10) / s; y = 0.25 * s; z = (m12 + m21) / s;
        }
        else
        {
            double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2;
            w = (m10 - m01) / s; x = (m02 + m20) / s; y = (m12 + m21) / s; z = 0.25 * s;
        }
        double n = Math.Sqrt(x * x + y * y + z * z + w * w);
        return new Quaternion((float)(x / n), (float)(y / n), (float)(z / n), (float)(w / n));
    }

    // Shortest-arc rotation taking direction a to direction b.
    public static Quaternion FromTo(Vector3d a, Vector3d b)
    {
        a = a.normalized; b = b.normalized;
        double d = Vector3d.Dot(a, b);
        if (d < -0.999999)
        {
            Vector3d axis = Vector3d.Cross(Vector3d.right, a);
            if (axis.sqrMagnitude < 1e-6) axis = Vector3d.Cross(Vector3d.up, a);
            axis = axis.normalized;
            return new Quaternion((float)axis.x, (float)axis.y, (float)axis.z, 0);
        }
        Vector3d c = Vector3d.Cross(a, b);
        double w = 1 + d, n = Math.Sqrt(c.sqrMagnitude + w * w);
        return new Quaternion((float)(c.x / n), (float)(c.y / n), (float)(c.z / n), (float)(w / n));
    }

    // Rotation about a unit axis by an angle in degrees.
    public static Quaternion AxisAngle(Vector3d axis, double degrees)
    {
        double h = degrees * Math.PI / 360;
        axis = axis.normalized * Math.Sin(h);
        return new Quaternion((float)axis.x, (float)axis.y, (float)axis.z, (float)Math.Cos(h));
    }

    public static Quaternion Multiply(Quaternion a, Quaternion b)
    {
        return new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }
}
