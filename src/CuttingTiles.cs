/*
 * Holds a terrain cutting as a 137×137 grid of heights and blend weights, and places road cuttings
 * in the terrain through two routes. The map reader returns interpolated grid samples. The vertex
 * modifier only ever lowers terrain heights to what the earthwork field reports, and it passes
 * built and destroyed quads to a mesh service it creates on first use. The grid records which
 * 256-unit tangent-plane cells any cut touches. Its step iterators yield partway through, so
 * callers can spread the work over several calls or finish it in one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PQSM = PQSMod_MapDecal;

namespace KerbinHighways
{
    // One native heightmap tile.
    internal sealed class CuttingTile
    { internal const int Resolution = 137;
        internal const double Radius = 136;
        internal Vector3d Centre,XAxis,ZAxis;
        internal double BodyRadius;internal bool HasCut;


        /// <summary>
        /// Row-major grids: the value at column x and row y sits at index y*Resolution+x.
        /// </summary>
        internal readonly float[] Heights=new float[Resolution*Resolution],Alpha=new float[Resolution*Resolution];
        internal Vector3d ProbeDirection;internal double ProbeNatural,ProbeTarget,MaxDepth;
        internal Vector3d Direction(int x,int y)
        { double u=(-1+2.0*x/136)*Radius/BodyRadius,v=(-1+2.0*y/136)*Radius/BodyRadius;
          return (XAxis*u+Centre.normalized*Math.Sqrt(Math.Max(0,1-u*u-v*v))+ZAxis*v).normalized; }
        internal MapSO.HeightAlpha Sample(double u,double v)
        { u=Math.Max(0,Math.Min(1,u))*136;v=Math.Max(0,Math.Min(1,v))*136;
          // At the far edge (u=1, x=136) the neighbour is clamped to 136, so the read stays inside
          // the grid.
          int x=(int)u,y=(int)v,x1=Math.Min(x+1,136),y1=Math.Min(y+1,136);
          double tx=u-x,ty=v-y;
          // Bilinear blend: interpolate along x in rows y and y1, then blend the two rows by ty.
          Func<float[],float> f=a=>(float)((a[y*Resolution+x]*(1-tx)+a[y*Resolution+x1]*tx)*(1-ty)+
              (a[y1*Resolution+x]*(1-tx)+a[y1*Resolution+x1]*tx)*ty);
          return new MapSO.HeightAlpha(f(Heights),f(Alpha)); }
    }

    public sealed class CuttingHeightMap:MapSO
    { internal CuttingTile Tile;internal long TerrainReads,MaskedReads;
        MapSO.HeightAlpha Read(double u,double v)
        { if(NativeCuttings.Suppress)return new MapSO.HeightAlpha(0,0);
          // MaskedReads counts only samples whose alpha is above zero.
          TerrainReads++;var h=Tile.Sample(u,v);if(h.alpha>0)MaskedReads++;return h; }
        public override MapSO.HeightAlpha GetPixelHeightAlpha(float u,float v)=>Read(u,v);
        public override MapSO.HeightAlpha GetPixelHeightAlpha(double u,double v)=>Read(u,v);
        /// <summary>
        /// Integer coordinates are grid indices, so x=136 maps to u=1.
        /// </summary>
        public override MapSO.HeightAlpha GetPixelHeightAlpha(int x,int y)=>GetPixelHeightAlpha(x/136.0,y/136.0); }

    public sealed class RoadCuttingDecal:PQSM
    { internal EarthworkField Field;internal CelestialBody Body;internal CuttingMeshService Meshes;
        internal double BodyRadius;internal long VertexReads,QueryReads,ChangedQueries;
        public override void OnVertexBuildHeight(PQS.VertexBuildData data)
        { if(NativeCuttings.Suppress||Field==null)return;
          // Vertices that carry a build quad are only counted; their height is left unchanged.
          if((object)data.buildQuad!=null){VertexReads++;return;}
          double h=data.vertHeight;
          // Min keeps the modifier from ever raising terrain.
          data.vertHeight=Math.Min(h,Field.Height(data.directionFromCenter*BodyRadius,h,0));
          // A query counts as a change only if it lowered the height by more than a millimetre.
          QueryReads++;if(h-data.vertHeight>1e-3)ChangedQueries++; }
        public override void OnVertexBuild(PQS.VertexBuildData data){}
        public override void OnQuadBuilt(PQ quad)
        { TerrainMaterialSampler.Invalidate();
          if(Field==null||Body==null)return;
          // The mesh service is created lazily on the first built quad, once Field and Body exist.
          if(Meshes==null){Meshes=gameObject.AddComponent<CuttingMeshService>();Meshes.Field=Field;Meshes.Body=Body;}
          Meshes.Track(quad); }
        public override void OnQuadDestroy(PQ quad)
        { TerrainMaterialSampler.Invalidate();if(Meshes!=null)Meshes.Drop(quad); }
    }

    internal sealed class CuttingGrid
    { readonly double radius;readonly Vector3d origin,xAxis,zAxis;const double Cell=256;
        internal readonly HashSet<Tuple<int,int>> Cells=new HashSet<Tuple<int,int>>();
        internal CuttingGrid(double radius,Vector3d point,Vector3d xAxis,Vector3d zAxis)
        { this.radius=radius;origin=point.normalized*radius;this.xAxis=xAxis;this.zAxis=zAxis; }
        internal void Include(EarthPreviewBuilder builder)
        { foreach(int _ in IncludeSteps(builder)); }
        internal IEnumerable<int> IncludeSteps(EarthSegment[] segments)
        { for(int s=0;s<segments.Length;s++)
          { var qa=segments[s].A-origin;var qb=segments[s].B-origin;
            double ax=Vector3d.Dot(qa,xAxis),az=Vector3d.Dot(qa,zAxis);
            double bx=Vector3d.Dot(qb,xAxis),bz=Vector3d.Dot(qb,zAxis);
            // Padding is the wider of the two widths plus 1002. For example, widths 8 and 12 give
            // 1014, and ax=100 with bx=600 covers x cells -4 to 6.
            double q=Math.Max(segments[s].Width,segments[s].EndWidth)+250+750+2;
            for(int x=(int)Math.Floor((Math.Min(ax,bx)-q)/Cell);x<=(int)Math.Floor((Math.Max(ax,bx)+q)/Cell);x++)
                for(int z=(int)Math.Floor((Math.Min(az,bz)-q)/Cell);z<=(int)Math.Floor((Math.Max(az,bz)+q)/Cell);z++)
                    Cells.Add(Tuple.Create(x,z));
            yield return s; }
        }
        internal IEnumerable<int> IncludeSteps(EarthPreviewBuilder builder)
        { var tris=builder.CutTriangles;
          // Steps through index blocks of six and bounds only the first three vertices of each
          // block.
          for(int i=0;i<tris.Count;i+=6)
          { double x0=double.MaxValue,z0=double.MaxValue,x1=double.MinValue,z1=double.MinValue;
            for(int v=0;v<3;v++)
            { var q=(builder.Origin+builder.SurfaceVertices[tris[i+v]])-origin;
              double x=Vector3d.Dot(q,xAxis),z=Vector3d.Dot(q,zAxis);
              x0=Math.Min(x0,x);z0=Math.Min(z0,z);x1=Math.Max(x1,x);z1=Math.Max(z1,z); }
            for(int x=(int)Math.Floor(x0/Cell);x<=(int)Math.Floor(x1/Cell);x++)
                for(int z=(int)Math.Floor(z0/Cell);z<=(int)Math.Floor(z1/Cell);z++)
                    Cells.Add(Tuple.Create(x,z));
            // Yields every 1536 indices, which is every 256 blocks.
            if(i%1536==0)yield return i; }
        }
        internal Vector3d Centre(Tuple<int,int> cell)
        { return (origin+xAxis*((cell.Item1+.5)*Cell)+zAxis*((cell.Item2+.5)*Cell)).normalized*radius; }
    }
}
