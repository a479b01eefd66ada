/*
 * Defines the polygon shapes used by the segmentation code. Polygon keeps its corners as 3D points
 * in points3 and derives a center, a normal, a local frame and evenly spaced sample points along
 * each edge. Hull keeps 2D corners as a closed loop of line segments. PolygonGroup and ProxyGroup
 * bundle polygons or proxies with an index and a visited flag. For a Polygon,
 * CreatePropagatingPoints must run before UpdatePropagatingPoints or PropagationUpdate, and the
 * number of corners must not change in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tao.OpenGl;

using MyGeometry;

namespace IsolineSegmentation
{
    /// <summary>
    /// A polygon which has L>=3 corners. 
    /// Each corner is a Point3.
    /// These corners have to be arranged either clockwisely or anti-clockwisely on a structure plane.
    /// </summary>
    public class Polygon : Shape2D, ICloneable
    {
        //textures
        public Polygon opposite;
        public Polygon assignedpolygon;
        public Vector2d[] assignedtextures = { new Vector2d(0, 0), new Vector2d(1, 0), new Vector2d(1, 1), new Vector2d(0, 1) };
        public int prevattachindex = -1;
        public int attachindex = -1;
        public int sliceindex = -1;
        public int index = -1;
        public int globalindex = -1;
        public uint[] textid = null;
        public CoordinateFrame localframe;
        public Matrix3d H;
        /// <summary>
        /// Target spacing between sample points along an edge. It is static, so one value covers
        /// every polygon, and it must be set before CreatePropagatingPoints runs.
        /// </summary>
        public static double propagationpointdensity;
        public Point3 center = null;
        public double depth;
        public double sliceratio;
        public int occludcount = 0;
        public PolyProxy hostproxy;
        public List<Polygon> mirrorsymmetries;
        public List<Polygon> hostpolygons = new List<Polygon>();
        public List<int> groupindex = new List<int>();
        public List<Symmetry> symmelements = null;
        public bool visited = false;
        public List<Point3> propagatepoints3;
        public List<int> propagateKs;

        /// <summary>
        /// Corner positions in 3D. Every derived value in Polygon (center, normal, frame, samples)
        /// is computed from this list.
        /// </summary>
        public List<Point3> points3 = new List<Point3>();

        public Polygon()
        {
            shaptype = ShapeType2D.POLYGON;
        }

        /// <summary>
        /// Stores the passed list itself rather than a copy, so later edits to pts show up in
        /// points. Segment i joins point i to point (i+1)%K, which closes the loop: four points
        /// give segments 0-1, 1-2, 2-3 and 3-0.
        /// </summary>
        public Polygon(List<Point2> pts)
        {
            shaptype = ShapeType2D.POLYGON;
            this.points = pts;
            this.linesegments = new List<LineSegment>();
            int K = pts.Count;
            for (int i = 0; i < K; ++i)
            {
                linesegments.Add(new LineSegment(pts[i], pts[(i + 1) % K]));
            }
            ComputeCenter();   
        }

        /// <summary>
        /// The array is copied into a new list, so later edits to the array do not reach this
        /// polygon.
        /// </summary>
        public Polygon(Point2[] pts)
        {
            shaptype = ShapeType2D.POLYGON;
            this.points = new List<Point2>();
            this.points.AddRange(pts);
            this.linesegments = new List<LineSegment>();
            int K = pts.Length;
            for (int i = 0; i < K; ++i)
            {
                linesegments.Add(new LineSegment(pts[i], pts[(i + 1) % K]));
            }
            ComputeCenter();
        }

        /// <summary>
        /// Only points3 is filled here. No 2D points, segments or center are built, so Compute and
        /// the other derived-value methods must be called afterward.
        /// </summary>
        public Polygon(Point3[] pts)
        {
            shaptype = ShapeType2D.POLYGON;
            this.points3.AddRange(pts);
        }

        public void Compute()
        {
            ComputeCenter3();
            ComputeNormal();
        }

        public void ComputeCenter3()
        {
            Vector3d center3 = new Vector3d();
            foreach (Point3 pt in this.points3)
            {
                center3 += pt.pos;
            }
            center3 /= this.points3.Count;
            // Moves the existing Point3 instead of replacing it, so any other holder of this
            // center object sees the new position.
            if (center == null)
            {
                center = new Point3(center3);
                return;
            }
            this.center.pos = center3;
        }

        public void ComputeNormal()
        {
            if (points3.Count < 3) return;
            // Uses only the first three corners: (p0-p1) x (p2-p1). Reversing the corner order
            // flips the normal.
            normal = ((points3[0].pos - points3[1].pos).Cross(points3[2].pos - points3[1].pos)).Normalize();
        }

        /// <summary>
        /// The frame's origin is the first corner and its u axis points along the first edge. The w
        /// axis is the cross of (last corner - p0) with (p1 - p0). At least two corners are needed.
        /// </summary>
        public void ComputeLocalFrame()
        {
            if (points3 == null) return;
            Vector3d p0 = points3[0].pos;
            Vector3d p1 = points3[1].pos;
            Vector3d p2 = points3[points3.Count - 1].pos;
            Vector3d v2 = p2 - p0;
            Vector3d uaxis, vaxis, waxis;
            Vector3d na = v2.Cross(p1 - p0);
            waxis = na.Normalize();
            // Collinear corners give a zero cross product, and normalizing it yields NaN, so w
            // falls back to +Z.
            if (double.IsNaN(waxis.x)) waxis = new Vector3d(0, 0, 1);//if the polygon points are colinear
            Vector3d nu = p1 - p0;
            uaxis = nu.Normalize();
            // Because w is perpendicular to u, the axis w x u completes an orthogonal frame.
            vaxis = waxis.Cross(uaxis).Normalize();
            localframe = new CoordinateFrame(p0, uaxis, vaxis, waxis);
            return;
        }

        /// <summary>
        /// Pairs each existing segment with corners i and (i+1)%N, so linesegments must be in
        /// corner order and have no more entries than points3.
        /// </summary>
        public void ComputeLinesegmentsP3()
        {
            int i = 0;
            int N = points3.Count;
            foreach (LineSegment l in linesegments)
            {
                l.u3 = this.points3[i];
                l.v3 = this.points3[(i + 1) % N];
                i++;
            }
        }

        /// <summary>
        /// Each edge from corner i to corner i+1 gets K samples, where K is the edge length divided
        /// by the density, truncated, but never below 2. Both ends are included, so a shared corner
        /// appears once at the end of one edge and again at the start of the next. Example: length
        /// 1.0 and density 0.3 give K=3 and step 0.5, so the samples sit at u, the midpoint and v.
        /// </summary>
        public void CreatePropagatingPoints()
        {
            propagatepoints3 = new List<Point3>();
            propagateKs = new List<int>();
            int N = points3.Count;
            for (int i = 0; i < N; ++i)
            {
                Vector3d u = points3[i].pos; Vector3d v = points3[(i + 1) % N].pos;
                double t = (u - v).Length();
                int K = (int)(t / propagationpointdensity);
                if (K < 2) K = 2;
                // K is stored per edge so that a later update can rebuild the same flat layout.
                propagateKs.Add(K);
                double step = 1.0 / (K - 1);
                for (int k = 0; k < K; k++)
                {
                    double a = step * k;
                    Vector3d newpos = v * a + u * (1 - a);
                    propagatepoints3.Add(new Point3(newpos));
                }
            }
        }

        /// <summary>
        /// Moves the existing sample objects in place using the stored K for each edge. recount
        /// walks the flat list in the same order in which CreatePropagatingPoints filled it.
        /// </summary>
        public void UpdatePropagatingPoints()
        {
            int N = points3.Count;
            int recount = 0;
            for (int i = 0; i < N; ++i)
            {
                Vector3d u = points3[i].pos; Vector3d v = points3[(i + 1) % N].pos;
                double t = (u - v).Length();
                int K = propagateKs[i];
                double step = 1.0 / (K - 1);
                for (int k = 0; k < K; k++)
                {
                    double a = step * k;
                    Vector3d newpos = v * a + u * (1 - a);
                    propagatepoints3[recount++].pos = newpos;
                }
            }
        }

        /// <summary>
        /// Call this after moving corners, to keep the center and the samples consistent with them.
        /// </summary>
        public void PropagationUpdate()
        {
            ComputeCenter3();
            UpdatePropagatingPoints();
        }

        /// <summary>
        /// Corners and center are copied as new objects. normal, textureindex and the textid array
        /// reference are copied by assignment, so the textid array is shared with the copy. The
        /// samples are rebuilt, so K can differ from the source if the density has changed.
        /// </summary>
        public object Clone()
        {
            List<Point3> newpts = new List<Point3>();
            foreach (Point3 pt in this.points3)
            {
                newpts.Add(pt.Clone() as Point3);
            }
            Polygon p = new Polygon();
            p.points3 = newpts;
            p.normal = this.normal;
            p.textureindex = this.textureindex;
            if (this.textid != null)
            {
                p.textid = this.textid;
            }
            if (this.center != null)
            {
                p.center = this.center.Clone() as Point3;
            }
            if (this.points3.Count > 0)
                p.ComputeLinesegmentsP3();
            p.CreatePropagatingPoints();
            return p;
        }
    }

    /// <summary>
    /// A polygon which has L>=3 corners. 
    /// Each corner is a Point2.
    /// These corners are embedding of the Point3's in Polygon.cs with the Camera intrinsic and extrinsic parameters.
    /// </summary>
    public class Hull : Shape2D, ICloneable
    {
        public int index = -1;
        public Hull() { shaptype = ShapeType2D.POLYGON; }
        /// <summary>
        /// Builds the same closed loop of segments as Polygon's 2D constructor.
        /// </summary>
        public Hull(List<Point2> pts)
        {
            shaptype = ShapeType2D.POLYGON;
            this.points = pts;
            this.linesegments = new List<LineSegment>();
            int K = pts.Count;
            for (int i = 0; i < K; ++i)
            {
                linesegments.Add(new LineSegment(pts[i], pts[(i + 1) % K]));
            }
            ComputeCenter();
        }
        public Hull(Point2[] pts)
        {
            shaptype = ShapeType2D.POLYGON;
            this.points = new List<Point2>();
            this.points.AddRange(pts);
            this.linesegments = new List<LineSegment>();
            int K = pts.Length;
            for (int i = 0; i < K; ++i)
            {
                linesegments.Add(new LineSegment(pts[i], pts[(i + 1) % K]));
            }
            ComputeCenter();
        }

        public Hull host;
        public Hull attachhost = null;
        public Vector2d[] vps = null;
        public int occludcount;
        public double depth;
        public bool[] occluded = null;

        /// <summary>
        /// Corners become new Point2 objects and the segments are rebuilt by the constructor. vps
        /// gets a new array, host and attachhost are shared references, and boxptindice is copied
        /// into a new list.
        /// </summary>
        public object Clone()
        {
            List<Point2> newpts = new List<Point2>();
            foreach (Point2 pt in this.points)
            {
                newpts.Add(new Point2(pt.pos));
            }
            Hull p = new Hull(newpts);
            if (vps != null)
            {
                p.vps = this.vps.Clone() as Vector2d[];
            }
            p.depth = this.depth;
            p.attachhost = this.attachhost;
            p.host = this.host;
            p.index = this.index;
            if (this.boxptindice != null)
            {
                p.boxptindice = new List<int>();
                p.boxptindice.AddRange(this.boxptindice);
            }
            int ct = 0;
            // Copies vanishingindex by position, which relies on the rebuilt segments having the
            // same order as the source segments.
            foreach (LineSegment ls in p.linesegments)
            {
                ls.vanishingindex = this.linesegments[ct++].vanishingindex;
            }
            return p;
        }
    }

    /// <summary>
    /// A manually entered PolygonGroup to represent some symmetric relationship
    /// </summary>
    public class PolygonGroup
    {
        public List<Polygon> polygons;
        public bool visited = false;
        public MutualRelation groupstyle = MutualRelation.NONE;
        public int index = -1;
        /// <summary>
        /// Keeps the given list itself, not a copy.
        /// </summary>
        public PolygonGroup(List<Polygon> polys, int id)
        {
            this.polygons = polys;
            this.index = id;
        }
    }

    public class ProxyGroup
    {
        public List<ProxyGroup> reps;
        public List<PolyProxy> proxies;
        public bool visited = false;
        public int groupindex = -1;
        /// <summary>
        /// reps is not set here and stays null until assigned elsewhere.
        /// </summary>
        public ProxyGroup(List<PolyProxy> pxs, int id)
        {
            groupindex = id;
            proxies = pxs;
        }
    }


} 
