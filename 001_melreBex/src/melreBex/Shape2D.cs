/*
 * Holds 2D shapes built from Point2 vertices and their line segments, along with geometric queries
 * on them. A Shape2D outline is built point by point with AddPoint then Close, or handed over as a
 * list. The queries are vertex-average center, mean radius, point-in-polygon and nearest boundary
 * edge. Quad, Polygon and Hull derive from it. Polygon adds 3D vertices, a normal, a local frame,
 * and evenly spaced propagation points; these must be created before they can be updated in place.
 * Hull adds vanishing-point data. Both Clone methods rebuild the vertex lists and segments, while
 * references such as texture, host and attachhost are carried over unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
namespace melreBex
{
    public class Shape2D
    {
        public Vector3d normal;
        public int textureindex = -1;
        public bool visible = true;
        public ShapeType2D shaptype = ShapeType2D.NONE;

        public List<Point2> points;
        public List<LineSegment> linesegments = new List<LineSegment>();
        public List<int> boxptindice;

        /// <summary>
        /// Vertex average written by ComputeCenter and also by ComputeRadius.
        /// </summary>
        public Vector2d center2;
        /// <summary>
        /// Mean vertex distance to center2; only ComputeRadius sets it.
        /// </summary>
        public double radius2;

        public Shape2D()
        { }

        /// <summary>
        /// Every point after the first adds a segment from the previous point to it, so n points
        /// give n-1 segments and Close adds the nth. The first call also swaps in a fresh
        /// linesegments list, dropping any segments already there.
        /// </summary>
        public void AddPoint(Point2 pt)
        {
            if (points == null)
            {
                points = new List<Point2>();
                linesegments = new List<LineSegment>();
            }
            points.Add(pt);
            int count = points.Count;
            if (count < 2)
                return;
            linesegments.Add(new LineSegment(points[count - 2], points[count - 1]));
        }
        /// <summary>
        /// Close the line segment by connecting the last and first point
        /// </summary>
        public void Close()
        {
            // Needs a non-empty points list, since index Count-1 is read first; with a single
            // point this adds a zero-length segment from that point to itself.
            linesegments.Add(new LineSegment(points[points.Count - 1], points[0]));
            ComputeCenter();
        }
        /// <summary>
        /// Plain average of the vertices, not the area centroid: for (0,0),(2,0),(2,2),(0,2) it
        /// gives (1,1). An empty list divides by a zero count.
        /// </summary>
        public void ComputeCenter()
        {
            Vector2d centeroid = new Vector2d();
            foreach (Point2 p in points)
                centeroid += p.pos;
            center2 = centeroid / points.Count;
        }
        /// <summary>
        /// Recomputes center2 the same way as ComputeCenter, then averages the vertex distances to
        /// it; for the square above every vertex is √2 from (1,1), so radius2 ≈ 1.414.
        /// </summary>
        public void ComputeRadius()
        {
            Vector2d centeroid = new Vector2d();
            foreach (Point2 p in points)
                centeroid += p.pos;
            center2 = centeroid / points.Count;

            double dist = 0.0;
            foreach (Point2 p in points)
                dist += (p.pos - center2).Length();
            radius2 = dist / points.Count;
        }

        /// <summary>
        /// Determine whether a 2d shape contains a point. Not accurate when the point is on the segment
        /// </summary>
        /// <param name="p"></param>
        /// <param name="shape"></param>
        /// <returns></returns>
        public static bool PointInPoly(Vector2d p, Shape2D shape)
        {
            return PointInPoly(p, shape.points);
        }
        /// <summary>
        /// Crossing-number test: a ray from p toward +x flips retVal at each edge that straddles
        /// p.y and meets the ray right of p. j trails i, so the pair (last, first) closes the ring,
        /// and the straddle check keeps the divisor nonzero. For the square above and p=(1,1), only
        /// edge (2,0)-(2,2) crosses at x=2&gt;1, giving one flip and true. An empty list returns
        /// false.
        /// </summary>
        public static bool PointInPoly(Vector2d p, List<Point2> points)
        {
            bool retVal = false;
            int count = points.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                if (((points[i].pos.y > p.y) != (points[j].pos.y > p.y))
                    && (p.x < (points[j].pos.x - points[i].pos.x) * (p.y - points[i].pos.y) / (points[j].pos.y - points[i].pos.y) + points[i].pos.x))
                    retVal = !retVal;
            }
            return retVal;
        }
        /// <summary>
        /// Same crossing test over an array instead of a list.
        /// </summary>
        public static bool PointInPoly(Vector2d p, Point2[] points)
        {
            bool retVal = false;
            int count = points.Length;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                if (((points[i].pos.y > p.y) != (points[j].pos.y > p.y))
                    && (p.x < (points[j].pos.x - points[i].pos.x) * (p.y - points[i].pos.y) / (points[j].pos.y - points[i].pos.y) + points[i].pos.x))
                    retVal = !retVal;
            }
            return retVal;
        }
        /// <summary>
        /// SHAPE ARRAY MUST BE CLOSED: shape[0]==shape[shape.length-1]
        /// </summary>
        /// <param name="p"></param>
        /// <param name="shape"></param>
        /// <returns></returns>
        public static bool PointInPoly(Vector2d p, Vector2d[] shape)
        {
            int length = shape.Length;
            Vector2d vertex0 = shape[0];  //if a polygon has 3 or 4 points or more, the first point and last point are shared by 2 triangles

            // Fan-triangulates from shape[0] and returns at the first triangle that holds p, so
            // the result matches the outline only when every fan triangle lies inside it, as with
            // convex shapes.
            for (int i = 1; i < length - 1; ++i)
            {
                if (PointInTriangle(p, vertex0, shape[i], shape[i + 1]))
                    return true;
            }
            return false;
        }
        public static bool PointInTriangle(Vector2d p, Vector2d a, Vector2d b, Vector2d c)
        {
            // p is inside when, for each edge, it sits on the same side as the opposite vertex;
            // SameSide accepts zero, so points on an edge count as inside.
            if (SameSide(p, a, b, c) && SameSide(p, b, a, c) && SameSide(p, c, a, b))
                return true;
            return false;
        }
        /// <summary>
        /// Compares the cross products of edge ab with a→p1 and with a→p2; a non-negative dot
        /// product means both points are on the same side or one lies on the line through a and b.
        /// </summary>
        public static bool SameSide(Vector2d p1, Vector2d p2, Vector2d a, Vector2d b)
        {
            Vector3d av = new Vector3d(a);
            Vector3d bv = new Vector3d(b);
            Vector3d p1v = new Vector3d(p1);
            Vector3d p2v = new Vector3d(p2);
            Vector3d ab = bv - av;
            Vector3d cross1 = ab.Cross(p1v - av);
            Vector3d cross2 = ab.Cross(p2v - av);
            if (cross1.Dot(cross2) >= 0.0)
                return true;
            return false;
        }
        /// <summary>
        /// Scans every edge, including the closing edge from the last point back to the first, and
        /// keeps the nearest. segindex is that edge's start vertex and lambda the out value for it.
        /// The strict comparison keeps the earlier edge on ties. An empty shape returns
        /// double.MaxValue with segindex -1.
        /// </summary>
        public static double Point2PolyBoundaryDist(Vector2d p, Shape2D shape, out int segindex, out double lambda)
        {
            double mindist = double.MaxValue;
            segindex = -1;
            lambda = 0;
            for (int i = 0; i < shape.points.Count; ++i)
            {
                int next = (i + 1) % shape.points.Count;
                double temp2;
                double temp = ImageManipulator.Distance2LineSegment(p, shape.points[i].pos, shape.points[next].pos);
                ImageManipulator.Distance2LineSegment(p, shape.points[i].pos, shape.points[next].pos, out temp2);
                if (temp < mindist)
                {
                    mindist = temp;
                    segindex = i;
                    lambda = temp2;
                }
            }
            return mindist;
        }
        /// <summary>
        /// Same nearest-edge scan over a point list, reporting the edge index but no lambda.
        /// </summary>
        public static double Point2PolyBoundaryDist(Vector2d p, List<Point2> points, out int segindex)
        {
            double mindist = double.MaxValue;
            segindex = -1;
            for (int i = 0; i < points.Count; ++i)
            {
                int next = (i + 1) % points.Count;
                double temp = ImageManipulator.Distance2LineSegment(p, points[i].pos, points[next].pos);
                if (temp < mindist)
                {
                    mindist = temp;
                    segindex = i;
                }
            }
            return mindist;
        }
        /// <summary>
        /// Array form of the nearest-edge scan, with the same closing edge, tie and empty-input
        /// behaviour.
        /// </summary>
        public static double Point2PolyBoundaryDist(Vector2d p, Vector2d[] shape, out int segindex, out double lambda)
        {
            double mindist = double.MaxValue;
            segindex = -1;
            lambda = 0;
            for (int i = 0; i < shape.Length; ++i)
            {
                int next = (i + 1) % shape.Length;
                double temp2;

                double temp = ImageManipulator.Distance2LineSegment(p, shape[i], shape[next]);
                ImageManipulator.Distance2LineSegment(p, shape[i], shape[next], out temp2);
                if (temp < mindist)
                {
                    mindist = temp;
                    segindex = i;
                    lambda = temp2;
                }
            }
            return mindist;
        }
        /// <summary>
        /// Distance only; no edge index or lambda is reported.
        /// </summary>
        public static double Point2PolyBoundaryDist(Vector2d p, Vector2d[] shape)
        {
            double mindist = double.MaxValue;
            for (int i = 0; i < shape.Length; ++i)
            {
                int next = (i + 1) % shape.Length;

                double temp = ImageManipulator.Distance2LineSegment(p, shape[i], shape[next]);
                mindist = Math.Min(mindist, temp);
            }
            return mindist;
        }
        /// <summary>
        /// Reads both the distance and lambda from the single Distance2LineSegment overload with an
        /// out parameter, where the first overload takes the distance from the three-argument call.
        /// </summary>
        public static double Point2PolyBoundaryDist2(Vector2d p, Shape2D shape, out int segindex, out double lambda)
        {
            double mindist = double.MaxValue;
            segindex = -1;
            lambda = 0;
            for (int i = 0; i < shape.points.Count; ++i)
            {
                int next = (i + 1) % shape.points.Count;
                double temp2;
                double temp = ImageManipulator.Distance2LineSegment(p, shape.points[i].pos, shape.points[next].pos, out temp2);
                if (temp < mindist)
                {
                    mindist = temp;
                    segindex = i;
                    lambda = temp2;
                }
            }
            return mindist;
        }
    }

    /// <summary>
    /// Unlike Polygon and Hull, these constructors build no line segments and compute no center, so
    /// linesegments stays empty and center2 unset until the caller does that. The array constructor
    /// accepts any number of points.
    /// </summary>
    public class Quad : Shape2D
    {
        public Vector3d center;
        public int vanishingindex = -1;
        public Point3[] points3 = new Point3[4];
        public Quad()
        {
            this.shaptype = ShapeType2D.QUAD;
        }
        public Quad(Vector2d p1, Vector2d p2, Vector2d p3, Vector2d p4)
        {
            this.shaptype = ShapeType2D.QUAD;
            points = new List<Point2>();
            points.Add(new Point2(p1));
            points.Add(new Point2(p2));
            points.Add(new Point2(p3));
            points.Add(new Point2(p4));
        }
        public Quad(Point2 a, Point2 b, Point2 c, Point2 d)
        {
            this.shaptype = ShapeType2D.QUAD;
            points = new List<Point2>();
            points.Add(a);
            points.Add(b);
            points.Add(c);
            points.Add(d);
        }
        public Quad(Point2[] pts)
        {
            this.shaptype = ShapeType2D.QUAD;
            points = new List<Point2>();
            points.AddRange(pts);
        }
    }

    public class Polygon : Shape2D, ICloneable
    {
        public uint[] textid;//texture id for opengl rendering
        public Image<Bgra, Byte> texture;

        /// <summary>
        /// Default texture coordinates: the unit-square corners in order, one per vertex of a
        /// four-vertex polygon.
        /// </summary>
        public Vector2d[] assignedtextures = new Vector2d[]{new Vector2d(0,0), new Vector2d(1,0), new Vector2d(1,1), new Vector2d(0,1)};
        public int prevattachindex = -1;
        public int attachindex = -1;        //attach shapes to build hull
        public int sliceindex = -1;         //slice shapes into halves by line segment
        public int index = -1;

        public int globalindex = -1;        //used to identify polygons in correlation matrix in Decomposition
        public List<int> groupindex = new List<int>();      //used for group propagation: indice of the group in the propagation list

        public List<Point3> points3 = new List<Point3>();
        public Polygon()
        {
            this.shaptype = ShapeType2D.POLYGON;
        }
        /// <summary>
        /// Keeps the caller's list itself, so later edits to it show through. It builds one segment
        /// per vertex, including the closing one, so the segment count equals the point count.
        /// </summary>
        public Polygon(List<Point2> pts)
        {
            this.shaptype = ShapeType2D.POLYGON;
            this.points = pts;
            this.linesegments = new List<LineSegment>();
            int count = pts.Count;
            for (int i = 0; i < count; ++i)
            {
                this.linesegments.Add(new LineSegment(pts[i], pts[(i + 1) % count]));
            }
            ComputeCenter();
        }
        /// <summary>
        /// Copies the array into a new list, unlike the list constructor.
        /// </summary>
        public Polygon(Point2[] pts)
        {
            this.shaptype = ShapeType2D.POLYGON;
            points = new List<Point2>();
            points.AddRange(pts);
            this.linesegments = new List<LineSegment>();
            int count = pts.Length;
            for (int i = 0; i < count; ++i)
            {
                this.linesegments.Add(new LineSegment(pts[i], pts[(i + 1) % count]));
            }
            ComputeCenter();
        }
        /// <summary>
        /// ComputeCenter3 and ComputeNormal read points3, so that list must be filled first.
        /// </summary>
        public void Compute()
        {
            ComputeCenter();
            ComputeCenter3();
            ComputeNormal();
        }

        public Polygon opposite;
        public Polygon assignedpolygon;
        /// <summary>
        /// compute 3D center of a planar polygon
        /// </summary>
        public void ComputeCenter3()
        {
            Vector3d centeroid = new Vector3d();
            foreach (Point3 p3 in points3)
                centeroid += p3.pos;
            centeroid = centeroid / points3.Count;
            // The center Point3 is created once and then moved in place, so anything holding that
            // object sees the new centroid.
            if (center == null)
                center = new Point3(centeroid);
            else
                center.pos = centeroid;
        }
        public void ComputeNormal()
        {
            // With fewer than three 3D points the previous normal is left unchanged.
            if (points3.Count < 3)
                return;
            // Uses (p0-p1)×(p2-p1). For p0=(1,0,0), p1=(0,0,0), p2=(0,1,0) this gives
            // (1,0,0)×(0,1,0)=(0,0,1).
            normal = (points3[0].pos - points3[1].pos).Cross(points3[2].pos - points3[1].pos).Normalize();
        }
        public Point3 center;
        public double depth;
        public double sliceratio;
        public int occludcount;
        public PolyProxy hostproxy;
        /// <summary>
        /// Shared by all polygons: the edge length covered per propagation sample in
        /// CreatePropagatingPoints.
        /// </summary>
        public static double propagationpointdensity;

        /// <summary>
        /// Local frame: assignment order is important!!! ay, ax, az, ax x ay
        /// </summary>
        public CoordinateFrame localframe;
        public List<Polygon> mirrorsymmetries;
        public MyGeometry.Matrix3d H;
        public List<Symmetry> symmelements;

        public bool visited;
        public List<Point3> propagatepoints3;
        public List<int> propagateKs;
        public void ComputeLocalFrame()
        {
            if (points3 == null)
                return;
            // The origin is vertex 0 and ay runs along the first edge. az comes from the last and
            // first edges, and ax completes the frame. For p0=(0,0,0), p1=(1,0,0), last=(0,1,0):
            // az=(0,0,-1), ay=(1,0,0), ax=(0,-1,0).
            Vector3d p0 = this.points3[0].pos;
            Vector3d p1 = this.points3[1].pos;
            Vector3d p2 = this.points3[this.points3.Count - 1].pos;

            Vector3d az, ay, ax;
            az = ((p2 - p0).Cross(p1 - p0)).Normalize();
            ay = (p1 - p0).Normalize();
            ax = (az.Cross(ay)).Normalize();
            this.localframe = new CoordinateFrame(p0, ay, ax, az);
        }
        public void ComputeLinesegmentsP3()
        {
            int index = 0;
            int count = this.points3.Count;
            // Pairs segment i with 3D points i and i+1, wrapping at the end, so segments must
            // share the order and count of points3, as the constructors build them.
            foreach (LineSegment segment in this.linesegments)
            {
                segment.u3 = points3[index];
                segment.v3 = points3[(index + 1) % count];
                ++index;
            }
        }
        public void CreatePropagatingPoints()
        {
            this.propagatepoints3 = new List<Point3>();
            this.propagateKs = new List<int>();
            int count = this.points3.Count;
            int prop;
            double dprop;
            for (int i = 0; i < count; ++i)
            {
                Vector3d p0 = this.points3[i].pos;
                Vector3d p1 = this.points3[(i + 1) % count].pos;
                double len = (p0 - p1).Length();
                // Samples per edge are length divided by the shared density, with at least 2, both
                // ends included; each vertex therefore appears twice, once as an edge end and once
                // as the next edge's start. Example: length 10 at density 2.5 gives 4 samples at
                // ratios 0, 1/3, 2/3, 1. The counts are stored in propagateKs for updates.
                prop = (int)(len / Polygon.propagationpointdensity);
                if (prop < 2)
                    prop = 2;
                this.propagateKs.Add(prop);
                dprop = 1.0 / (prop - 1);
                for (int j = 0; j < prop; ++j)
                {
                    double ratio = dprop * j;
                    Vector3d pp = p1 * ratio + p0 * (1.0 - ratio);
                    propagatepoints3.Add(new Point3(pp));
                }
            }
        }
        public void UpdatePropagatingPoints()
        {
            int count = this.points3.Count;
            int index = 0;
            // Moves the existing samples in place using the stored per-edge counts. It must follow
            // CreatePropagatingPoints with the same number of vertices, or the indexing into
            // propagateKs and propagatepoints3 runs out of range.
            for (int i = 0; i < count; ++i)
            {
                Vector3d p0 = this.points3[i].pos;
                Vector3d p1 = this.points3[(i + 1) % count].pos;
                double len = (p0 - p1).Length();
                int prop = this.propagateKs[i];
                double dprop = 1.0 / (prop - 1);
                for (int j = 0; j < prop; ++j)
                {
                    double ratio = dprop * j;
                    Vector3d pp = p1 * ratio + p0 * (1.0 - ratio);
                    propagatepoints3[index++].pos = pp;
                }
            }
        }
        public void PropagationUpdate()
        {
            // Refreshes the 3D center first, then the propagation samples, after vertices move.
            ComputeCenter3();
            UpdatePropagatingPoints();
        }
        #region ICloneable Members

        /// <summary>
        /// The copy is built through the list constructor, which recomputes the 2D segments and
        /// center2. The 3D segment ends are then linked to the cloned 3D points, and propagation
        /// points are resampled at the current density rather than copied. texture is shared,
        /// textid is copied as a new array, and fields such as index, groupindex, localframe and
        /// hostproxy keep their defaults.
        /// </summary>
        public object Clone()
        {
            List<Point2> pts = new List<Point2>();
            List<Point3> pts3 = new List<Point3>();
            foreach (Point2 p in this.points)
                pts.Add(p.Clone() as Point2);
            foreach (Point3 p in this.points3)
                pts3.Add(p.Clone() as Point3);

            Polygon copy = new Polygon(pts);
            copy.points3 = pts3;
            copy.normal = this.normal;
            copy.textureindex = this.textureindex;
            if (textid != null)
                copy.textid = this.textid.Clone() as uint[];
            copy.texture = this.texture;
            if (center != null)
                copy.center = this.center.Clone() as Point3;
            copy.ComputeLinesegmentsP3();
            copy.CreatePropagatingPoints();
            return copy;
        }

        #endregion
    }

    /// <summary>
    /// Quads that surround the two-point perspective effect. They are created through their host polygons.
    /// </summary>
    public class Hull : Shape2D, ICloneable
    {
        public Hull host;
        public Hull attachhost;
        public int index = -1;

        public Vector2d[] vps;
        public int occludcount;
        public double depth;
        public bool[] occluded;

        public Hull()
        {
            this.shaptype = ShapeType2D.POLYGON;
        }
        /// <summary>
        /// Builds segments the same way as Polygon's list constructor and likewise keeps the
        /// caller's list.
        /// </summary>
        public Hull(List<Point2> pts)
        {
            this.shaptype = ShapeType2D.POLYGON;
            this.points = pts;
            this.linesegments = new List<LineSegment>();
            int count = pts.Count;
            for (int i = 0; i < count; ++i)
            {
                this.linesegments.Add(new LineSegment(pts[i], pts[(i + 1) % count]));
            }
            ComputeCenter();
        }
        public Hull(Point2[] pts)
        {
            this.shaptype = ShapeType2D.POLYGON;
            points = new List<Point2>();
            points.AddRange(pts);
            this.linesegments = new List<LineSegment>();
            int count = pts.Length;
            for (int i = 0; i < count; ++i)
            {
                this.linesegments.Add(new LineSegment(pts[i], pts[(i + 1) % count]));
            }
            ComputeCenter();
        }
        #region ICloneable Members

        /// <summary>
        /// New Point2 objects are made from positions only. vps is copied as a new array, host and
        /// attachhost are shared, and boxptindice is copied. Each segment's vanishingindex is
        /// copied by position, which relies on the new segments following the same vertex order.
        /// </summary>
        public object Clone()
        {
            List<Point2> pts = new List<Point2>();
            foreach (Point2 p in this.points)
                pts.Add(new Point2(p.pos));

            Hull copy = new Hull(pts);
            if (this.vps != null)
                copy.vps = this.vps.Clone() as Vector2d[];
            copy.depth = this.depth;
            copy.attachhost = this.attachhost;
            copy.host = this.host;
            copy.index = this.index;
            if (this.boxptindice != null)
            {
                copy.boxptindice = new List<int>();
                copy.boxptindice.AddRange(this.boxptindice);
            }
            int index = 0;
            foreach (LineSegment segment in copy.linesegments)
            {
                segment.vanishingindex = this.linesegments[index++].vanishingindex;
            }
            
            return copy;
        }

        #endregion
    }
}
