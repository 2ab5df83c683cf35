// Stand-in for the game (Kerbal Space Program): written from KerbinHighways' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Only a QuadCount by QuadCount grid of quads is built around the target's cell and rebuilt whole
/// once the target leaves the centre cell. KSP's PQS instead covers the whole body with quads that
/// it subdivides as a quadtree.
/// </summary>
public class PQS : MonoBehaviour
{
    public enum EdgeState { Reset = 0, NoEdges = 1, Left = 2, Right = 4, Top = 8, Bottom = 16 }

    public class VertexBuildData
    {
        public PQ buildQuad;
        public Vector3d directionFromCenter;
        public double vertHeight;
        public double latitude, longitude;
        public double u, v;
        public Color vertColor;
    }

    public double radius = 600000;
    public bool isAlive, isActive, isStarted;
    public Transform target;
    public GameObject LocalSpacePQStorage;
    public Material surfaceMaterial;
    public readonly List<PQ> quads = new List<PQ>();

    // Quad layout: QuadCount x QuadCount quads of QuadSize metres with QuadVertices x QuadVertices vertices each.
    public const int QuadCount = 3, QuadVertices = 16;
    public const double QuadSize = 300;
    int centreRow = int.MinValue, centreColumn = int.MinValue;

    double CellDegrees => QuadSize / (radius * Math.PI / 180);

    // The natural terrain: a few low-frequency waves of latitude and longitude, 23-77 m near the Space Centre.
    public double NaturalHeight(double lat, double lon)
    {
        // The base terrain here is this fixed sum of sine waves, applied before any mod runs.
        // KSP's sphere instead takes its relief from its PQSMods, such as height maps.
        double metres = radius * Math.PI / 180, x = lon * metres, y = lat * metres;
        return 50 + 12 * Math.Sin(2 * Math.PI * x / 2300 + 0.7) + 9 * Math.Sin(2 * Math.PI * y / 1700 + 1.3)
            + 6 * Math.Sin(2 * Math.PI * (x + y) / 900 + 0.2);
    }

    public static Color GroundColour(double lat, double lon, double height)
    {
        double t = 0.5 + 0.5 * Math.Sin(lat * 3100 + 1.1) * Math.Cos(lon * 2700 + 0.4);
        t = Math.Max(0, Math.Min(1, t * 0.8 + (height - 50) / 150));
        Color grass = new Color(0.30f, 0.44f, 0.18f, 1f), dirt = new Color(0.46f, 0.37f, 0.25f, 1f);
        return new Color(grass.r + (dirt.r - grass.r) * (float)t, grass.g + (dirt.g - grass.g) * (float)t, grass.b + (dirt.b - grass.b) * (float)t, 1f);
    }

    // The enabled height and quad modifiers: children of this object, by their order.
    // The list is gathered once a frame and again on every sphere rebuild.
    public List<PQSMod> Mods()
    {
        if (modList == null || modFrame != Time.frameCount)
        {
            modList = GetComponentsInChildren<PQSMod>(true).Select((m, i) => new { m, i })
                .OrderBy(p => p.m.order).ThenBy(p => p.i).Select(p => p.m).ToList();
            modFrame = Time.frameCount;
        }
        return modList.Where(m => m != null && m.modEnabled).ToList();
    }

    List<PQSMod> modList;
    int modFrame;

    static void Latlon(Vector3d dir, out double lat, out double lon)
    {
        lat = Math.Asin(Math.Max(-1, Math.Min(1, dir.y))) * 180 / Math.PI;
        lon = Math.Atan2(dir.z, dir.x) * 180 / Math.PI;
    }

    public double GetSurfaceHeight(Vector3d radialVector)
    {
        Vector3d dir = radialVector.normalized;
        double lat, lon;
        Latlon(dir, out lat, out lon);
        VertexBuildData data = new VertexBuildData { directionFromCenter = dir, latitude = lat, longitude = lon, vertHeight = radius + NaturalHeight(lat, lon) };
        foreach (PQSMod mod in Mods()) mod.OnVertexBuildHeight(data);
        return data.vertHeight;
    }

    public void SetTarget(Transform target) { this.target = target; }

    public void ResetSphere() { DropQuads(); modList = null; if (isActive) BuildQuads(); }
    public void RebuildSphere() { DropQuads(); modList = null; if (isActive) BuildQuads(); }

    public void ForceStart()
    {
        modList = null;
        isStarted = isAlive = isActive = true;
        if (quads.Count == 0) BuildQuads();
    }

    // Host-facing: starts the sphere around a target, or stops it (drops every quad).
    public void StartSphere(Transform target)
    {
        modList = null;
        this.target = target;
        isStarted = isAlive = isActive = true;
        RebuildSphere();
    }

    public void StopSphere()
    {
        DropQuads();
        isActive = false;
        target = null;
    }

    // Host-facing: rebuilds the quads around a world position when it has left the centre quad.
    public void RebuildAround(Vector3d world)
    {
        int row, column;
        Cell(world, out row, out column);
        if (row == centreRow && column == centreColumn && quads.Count > 0) return;
        DropQuads();
        BuildQuads(world);
    }

    void Update()
    {
        if (isActive && target != null) RebuildAround(target.position);
    }

    void Cell(Vector3d world, out int row, out int column)
    {
        Vector3d local = KMath.InverseRotate(transform.rotation, world - (Vector3d)transform.position);
        double lat, lon;
        Latlon(local.normalized, out lat, out lon);
        row = (int)Math.Floor(lat / CellDegrees);
        column = (int)Math.Floor(lon / CellDegrees);
    }

    void BuildQuads()
    {
        if (target != null) BuildQuads(target.position);
    }

    void BuildQuads(Vector3d world)
    {
        Cell(world, out centreRow, out centreColumn);
        if (surfaceMaterial == null)
        {
            surfaceMaterial = new Material(Shader.Find("Terrain/PQS/PQS Main - Optimised")) { name = "PQS Kerbin surface" };
            Texture2D ground = new Texture2D(64, 64);
            ground.name = "Kerbin ground";
            surfaceMaterial.SetTexture("_midTex", ground);
        }
        List<PQSMod> mods = Mods();
        int half = QuadCount / 2;
        for (int r = -half; r <= half; r++)
            for (int c = -half; c <= half; c++)
                quads.Add(BuildQuad(centreRow + r, centreColumn + c, mods));
        foreach (PQ quad in quads)
            foreach (PQSMod mod in mods)
            {
                try { mod.OnQuadBuilt(quad); }
                catch (Exception e) { Debug.LogException(e); }
            }
    }

    PQ BuildQuad(int row, int column, List<PQSMod> mods)
    {
        double cell = CellDegrees, lat0 = row * cell, lon0 = column * cell;
        Vector3d centre = Dir(lat0 + cell / 2, lon0 + cell / 2);
        Vector3d up = centre;
        Vector3d north = (Vector3d.up - up * Vector3d.Dot(Vector3d.up, up)).normalized;
        Vector3d east = Vector3d.Cross(up, north);
        Vector3d origin = centre * radius;

        GameObject go = new GameObject("Kerbin" + row + "_" + column);
        go.layer = 15;
        go.transform.SetParent(transform, false);
        go.transform.localPosition = origin;
        go.transform.localRotation = KMath.FromBasis(east, up, north);
        PQ quad = go.AddComponent<PQ>();
        quad.sphereRoot = this;
        quad.quadTransform = go.transform;
        quad.subdivision = 12;
        quad.edgeState = EdgeState.Reset;
        quad.isVisible = true;

        int n = QuadVertices, count = n * n;
        Vector3[] vertices = new Vector3[count];
        Vector3d[] points = new Vector3d[count];
        Color[] colours = new Color[count];
        Vector2[] uv = new Vector2[count];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                int k = j * n + i;
                double lat = lat0 + cell * j / (n - 1), lon = lon0 + cell * i / (n - 1);
                Vector3d dir = Dir(lat, lon);
                VertexBuildData data = new VertexBuildData { buildQuad = quad, directionFromCenter = dir, latitude = lat, longitude = lon, u = (double)i / (n - 1), v = (double)j / (n - 1) };
                data.vertHeight = radius + NaturalHeight(lat, lon);
                foreach (PQSMod mod in mods) mod.OnVertexBuildHeight(data);
                data.vertColor = GroundColour(lat, lon, data.vertHeight - radius);
                foreach (PQSMod mod in mods) mod.OnVertexBuild(data);
                Vector3d p = dir * data.vertHeight - origin;
                points[k] = p;
                vertices[k] = new Vector3((float)Vector3d.Dot(p, east), (float)Vector3d.Dot(p, up), (float)Vector3d.Dot(p, north));
                colours[k] = data.vertColor;
                uv[k] = new Vector2((float)data.u, (float)data.v);
            }
        int[] triangles = new int[(n - 1) * (n - 1) * 6];
        int t = 0;
        for (int j = 0; j < n - 1; j++)
            for (int i = 0; i < n - 1; i++)
            {
                int a = j * n + i, b = a + 1, c = a + n, d = c + 1;
                triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
            }
        Vector3[] normals = new Vector3[count];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                Vector3 dx = vertices[j * n + Math.Min(i + 1, n - 1)] - vertices[j * n + Math.Max(i - 1, 0)];
                Vector3 dz = vertices[Math.Min(j + 1, n - 1) * n + i] - vertices[Math.Max(j - 1, 0) * n + i];
                Vector3d normal = Vector3d.Cross(dz, dx).normalized;
                normals[j * n + i] = normal;
            }
        Mesh mesh = new Mesh();
        mesh.name = go.name;
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.colors = colours;
        mesh.uv = uv;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        quad.mesh = mesh;
        quad.meshFilter = go.AddComponent<MeshFilter>();
        quad.meshFilter.sharedMesh = mesh;
        quad.meshRenderer = go.AddComponent<MeshRenderer>();
        quad.meshRenderer.sharedMaterial = surfaceMaterial;
        quad.meshCollider = go.AddComponent<MeshCollider>();
        quad.meshCollider.sharedMesh = mesh;
        return quad;
    }

    Vector3d Dir(double lat, double lon)
    {
        lat *= Math.PI / 180; lon *= Math.PI / 180;
        return new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
    }

    void DropQuads()
    {
        List<PQSMod> mods = Mods();
        foreach (PQ quad in quads)
        {
            if (quad == null) continue;
            foreach (PQSMod mod in mods)
            {
                try { mod.OnQuadDestroy(quad); }
                catch (Exception e) { Debug.LogException(e); }
            }
            quad.gameObject.SetActive(false);
            Destroy(quad.mesh);
            Destroy(quad.gameObject);
        }
        quads.Clear();
        centreRow = centreColumn = int.MinValue;
    }
}

public class PQ : MonoBehaviour
{
    public PQS sphereRoot;
    public PQS.EdgeState edgeState;
    public bool isVisible;
    public Mesh mesh;
    public MeshCollider meshCollider;
    public MeshFilter meshFilter;
    public MeshRenderer meshRenderer;
    public Transform quadTransform;
    public int subdivision;
}

public class PQSMod : MonoBehaviour
{
    public PQS sphere;
    public bool modEnabled = true;
    public int order;
    public virtual void OnSetup() { }
    public virtual void OnVertexBuildHeight(PQS.VertexBuildData data) { }
    public virtual void OnVertexBuild(PQS.VertexBuildData data) { }
    public virtual void OnQuadBuilt(PQ quad) { }
    public virtual void OnQuadDestroy(PQ quad) { }
}

/// <summary>
/// This class only holds the decal settings. Its vertex hooks are the empty base ones, so it leaves
/// heights and colours as they are, whereas KSP's map decal reshapes the terrain within its radius.
/// </summary>
public class PQSMod_MapDecal : PQSMod
{
    public Vector3 position;
    public double radius;
    public double angle;
    public MapSO heightMap;
    public float heightMapDeformity;
    public bool absolute;
    public double absoluteOffset;
    public bool useAlphaHeightSmoothing;
    public float smoothHeight;
    public bool cullBlack;
    public bool removeScatter;
}

public class MapSO : ScriptableObject
{
    public struct HeightAlpha
    {
        public float height;
        public float alpha;
        public HeightAlpha(float height, float alpha) { this.height = height; this.alpha = alpha; }
    }

    /// <summary>
    /// Every lookup, whatever its coordinates, gives height 0 and alpha 0 in this stub. KSP's map
    /// reads the value from the pixels it stores.
    /// </summary>
    public virtual HeightAlpha GetPixelHeightAlpha(float x, float y) { return new HeightAlpha(0, 0); }
    public virtual HeightAlpha GetPixelHeightAlpha(double x, double y) { return new HeightAlpha(0, 0); }
    public virtual HeightAlpha GetPixelHeightAlpha(int x, int y) { return new HeightAlpha(0, 0); }
}

public class PQSSurfaceObject : MonoBehaviour
{
    public PQS sphere;
    public virtual void OnSetup() { }
}

public class PQSCity : PQSSurfaceObject
{
    public Vector3 repositionRadial;
    public double repositionRadiusOffset;
    public bool repositionToSphere = true;
    public bool repositionToSphereSurface;
    public bool repositionToSphereSurfaceAddHeight;
    public bool reorientToSphere = true;
    public Vector3 reorientInitialUp = Vector3.up;
    public float reorientFinalAngle;
    public bool modEnabled = true;
    public int order;

    PQS Sphere
    {
        get
        {
            if (sphere != null) return sphere;
            CelestialBody body = FlightGlobals.GetBodyByName("Kerbin");
            return body == null ? null : body.pqsController;
        }
    }

    // Places this object on the body at repositionRadial, up along the surface normal, turned by reorientFinalAngle.
    public void Orientate(bool allowReposition = true)
    {
        PQS pqs = Sphere;
        if (pqs == null) return;
        Vector3d up = ((Vector3d)repositionRadial).normalized;
        Transform frame = pqs.transform;
        if (allowReposition && repositionToSphere)
        {
            double height = pqs.radius + repositionRadiusOffset;
            if (repositionToSphereSurface)
            {
                height = pqs.GetSurfaceHeight(up);
                if (repositionToSphereSurfaceAddHeight) height += repositionRadiusOffset;
            }
            transform.position = (Vector3d)frame.position + KMath.Rotate(frame.rotation, up * height);
        }
        if (reorientToSphere)
        {
            Quaternion local = KMath.Multiply(KMath.FromTo(reorientInitialUp, up), KMath.AxisAngle(reorientInitialUp, reorientFinalAngle));
            transform.rotation = KMath.Multiply(frame.rotation, local);
        }
    }
}
