/*
 * Represents a scene proxy built from matching 2D image points and 3D points: an 8-point box
 * (bottom ring, then top ring) or a 4-point planar quad. Construction copies or adopts the point
 * lists and numbers the 2D points. MakeBox, MakePlanarQuad or MakePolyProxy then build the face
 * polygons, and Compute3DInfo derives centers, outward normals, extents and a local frame, which
 * Contains, Intersect and OptimizeBox rely on. Clone rebuilds the faces on cloned points by
 * matching each point's index. RepContainer is a box that sorts the objects inside it into layers
 * along its frame axes, and adds or removes copied layers as a drag crosses multiples of a base
 * box length; Analysis must run before Move or GetBoxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MyGeometry;

using Tao.OpenGl;

using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Emgu.CV.Segmentation;

using System.Drawing;

using log = System.Diagnostics.Debug;

//the proxy on canvas, construct the scene content

namespace melreBex
{
    public class PolyProxy : ICloneable , IComparable<PolyProxy>
    {
        /// <summary>
        /// Stays QUAD unless MakeBox runs; EstablishOpposite only acts when this is BOX.
        /// </summary>
        public ProxyType type = ProxyType.QUAD;
        public List<PolyProxy> mirrorsymmetry = new List<PolyProxy>();
        public List<Symmetry> symmelement = new List<Symmetry>();

        /// <summary>
        /// Holds -1 until ComputeVolume sets it.
        /// </summary>
        public double volume = -1;

        public List<int> enclosingindex;
        public List<Vector2d> srctxtpos;

        /// <summary>
        /// For a box the order is bottom, top, then four side faces; Compute3DInfo,
        /// EstablishOpposite and OptimizeBox all read faces by these positions.
        /// </summary>
        public List<Polygon> polygons = new List<Polygon>();
        /// <summary>
        /// After AssignIndex each Point2.index equals its position here; Clone uses those indices
        /// to rewire cloned faces, so points3 must stay parallel to this list.
        /// </summary>
        public List<Point2> points = new List<Point2>();
        public List<Point3> points3 = new List<Point3>();
        public bool isfixed;

        public PolyProxy jointproxy;
        public bool isjointhoster;
        public LineSegment jointline;

        public List<WallSlot> wallslots = new List<WallSlot>();
        public bool excluedforpropagation;

        public int maxlevel;
        public List<PolyProxy> kids;

        public int level;
        public double fittingcost;

        public int groupindex = -1;
        public int index = -1;
        public int segindex = -1;
        public int refindex = -1;
        public int tmpindex = -1;

        public CoordinateFrame frame;

        public List<TranslationMetaphor> transmetaphors = new List<TranslationMetaphor>();
        public RotationMetaphor rotationmetaphor;
        public List<BendingMetaphor> bendingmetaphors = new List<BendingMetaphor>();
        public List<Polygon> bendingslices;
        public List<PolyProxy> slicingboxes;

        public bool deleted;
        public bool occuluded;

        /// <summary>
        /// Full edge lengths along the frame axes, set only when the proxy has six faces; Contains
        /// compares against half of each.
        /// </summary>
        public double xlen = 0.0;
        public double ylen = 0.0;
        public double zlen = 0.0;

        /// <summary>
        /// Three image vanishing points filled by FindVanishingPoints.
        /// </summary>
        public Vector2d[] vps;
        public Hull convexhull;

        public int attachindex;
        public int prevattachindex;

        public bool visited;

        /// <summary>
        /// Sort key for CompareTo.
        /// </summary>
        public double depth;

        /// <summary>
        /// Mean of points3; ComputeCenter updates this object in place once it exists, so outside
        /// references to it stay current.
        /// </summary>
        public Point3 center;
        public Point2 center2;

        public List<Polygon> txtquads;
        public List<LineSegment> enclosingimglines;

        public Quad srcenclosingtxtquad;
        public Quad tarenclosingtxtquad;

        public List<Point[]> objprofile;   //may contain multiple connected components

        public PolyProxy onproxy;
        public List<PolyProxy> onobjects;

        public PolyProxy()
        {
        }

        /// <summary>
        /// Copies the arrays into this proxy's own lists; faces are not built until MakeBox or
        /// MakePlanarQuad.
        /// </summary>
        public PolyProxy(Point2[] pts, Point3[] pts3)
        {
            Create(pts, pts3);
        }

        /// <summary>
        /// Adopts the given list objects themselves, so later changes through either reference are
        /// seen by both.
        /// </summary>
        public PolyProxy(List<Point2> pts, List<Point3> pts3)
        {
            Create(pts, pts3);
        }

        /// <summary>
        /// Bottom points come first and top points follow, so bottom vertex i pairs with top vertex
        /// i + n; only the point lists are set here, not the faces.
        /// </summary>
        public PolyProxy(Polygon bot, Polygon top)
        {
            List<Point2> pts = new List<Point2>();
            List<Point3> pts3 = new List<Point3>();
            pts.AddRange(bot.points);
            pts.AddRange(top.points);
            pts3.AddRange(bot.points3);
            pts3.AddRange(top.points3);
            Create(pts, pts3);
        }

        /// <summary>
        /// Creates the kids list on first use, so it stays null for proxies with no kids.
        /// </summary>
        public void AddKid(PolyProxy px)
        {
            if (kids == null)
                kids = new List<PolyProxy>();
            kids.Add(px);
        }

        /// <summary>
        /// Pushes each image position into an OpenCV sequence, takes its clockwise convex hull and
        /// converts the result back; the hull is turned into an array before the storage is
        /// disposed.
        /// </summary>
        public Vector2d[] GetConvexhull2d()
        {
            using (MemStorage storage = new MemStorage())
            {
                Seq<PointF> pts = new Seq<PointF>(storage);
                for (int i = 0; i < points.Count; i++)
                    pts.Push(ImageManipulator.Vector2PointF(points[i].pos));
                PointF[] chull = pts.GetConvexHull(Emgu.CV.CvEnum.ORIENTATION.CV_CLOCKWISE).ToArray();
                return chull.Select(pf => ImageManipulator.PointF2Vecter2d(pf)).ToArray();
            }
        }

        /// <summary>
        /// Reads the room's x from corner 0, y from corner 2 and z from corner 4, which treats the
        /// room as axis-aligned and centred on the origin. Returns true as soon as any vertex has a
        /// coordinate of opposite sign to the room's, or one larger in magnitude than the room's
        /// plus 0.0001; for example rx = 5 and a vertex x of -1 give a negative product and return
        /// true.
        /// </summary>
        public bool IntersectRoom(PolyProxy room)
        {
            double rx = room.points3[0].pos.x;
            double ry = room.points3[2].pos.y;
            double rz = room.points3[4].pos.z;

            foreach (Point3 vhex in points3)
            {
                if ((vhex.pos.x * rx) < 0 || Math.Abs(vhex.pos.x) > (Math.Abs(rx) + 0.0001))
                    return true;
                if ((vhex.pos.y * ry) < 0 || Math.Abs(vhex.pos.y) > (Math.Abs(ry) + 0.0001))
                    return true;
                if ((vhex.pos.z * rz) < 0 || Math.Abs(vhex.pos.z) > (Math.Abs(rz) + 0.0001))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reports overlap only when some corner of one proxy lies strictly inside the other,
        /// testing both ways; both proxies need a frame for Contains.
        /// </summary>
        public bool Intersect(PolyProxy another)
        {
            foreach (Point3 vhex in points3)
            {
                if (another.Contains(vhex.pos))
                    return true;
            }

            foreach (Point3 vhex in another.points3)
            {
                if (Contains(vhex.pos))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Needs frame, so Compute3DInfo must have run on a six-face proxy. The point is moved into
        /// local coordinates and must lie inside every half-extent by more than 0.0001; with xlen
        /// 2, a local x of 0.9999 gives tx = -0.0001, which fails the strict test.
        /// </summary>
        public bool Contains(Vector3d p)
        {
            Vector3d lp = frame.GetPointLocalCoord(p);
            double tx = Math.Abs(lp.x) - xlen / 2;
            double ty = Math.Abs(lp.y) - ylen / 2;
            double tz = Math.Abs(lp.z) - zlen / 2;

            return tx < -0.0001 && ty < -0.0001 && tz < -0.0001;
        }

        /// <summary>
        /// Creates onobjects on first use.
        /// </summary>
        public void AddOnObject(PolyProxy px)
        {
            if (onobjects == null)
                onobjects = new List<PolyProxy>();
            onobjects.Add(px);
        }

        /// <summary>
        /// Appends to the existing lists and then numbers the 2D points.
        /// </summary>
        protected void Create(Point2[] pts, Point3[] pts3)
        {
            points.AddRange(pts);
            points3.AddRange(pts3);
            AssignIndex();
        }

        /// <summary>
        /// Replaces the lists with the caller's own, then numbers the 2D points.
        /// </summary>
        protected void Create(List<Point2> pts, List<Point3> pts3)
        {
            points = pts;
            points3 = pts3;
            AssignIndex();
        }

        /// <summary>
        /// Only an 8-point proxy can become a box. Faces must exist before the 3D info is computed,
        /// and type must be BOX before EstablishOpposite, which does nothing otherwise.
        /// </summary>
        public bool MakeBox()
        {
            int ptsnum = points.Count;
            if (ptsnum != 8)
                return false;

            Make();
            FindVanishingPoints();
            type = ProxyType.BOX;
            Compute3DInfo();
            EstablishOpposite();

            return true;
        }

        static System.Func<System.Drawing.PointF, Vector2d> gs;

        /// <summary>
        /// The single face shares this proxy's points3 list, so moving a 3D corner also moves the
        /// face.
        /// </summary>
        public bool MakePlanarQuad()
        {
            int ptsnum = points.Count;
            if (ptsnum != 4)
                return false;

            polygons.Clear();
            Polygon plg = new Polygon(points);
            plg.points3 = points3;

            AddPolygon(plg);
            type = ProxyType.QUAD;

            Compute3DInfo();
            FindVanishingPoints();
            return true;
        }

        /// <summary>
        /// Splits the points in half: the first half forms the bottom face and the second half the
        /// top face. Then it adds one side face per bottom edge, joining each bottom edge to the
        /// matching top edge.
        /// </summary>
        public void Make()
        {
            int ptnum = points.Count;
            int nnum = ptnum / 2;

            polygons.Clear();

            Point2[] ppts = new Point2[nnum];
            for (int i = 0; i < nnum; i++)
                ppts[i] = points[i];
            Point3[] ppts3 = new Point3[nnum];
            for (int i = 0; i < nnum; i++)
                ppts3[i] = points3[i];
            Polygon plg = new Polygon(ppts);
            plg.points3.AddRange(ppts3);

            for (int i = 0; i < nnum; i++)
                ppts[i] = points[nnum + i];
            for (int i = 0; i < nnum; i++)
                ppts3[i] = points3[nnum + i];
            Polygon oplg = new Polygon(ppts);
            oplg.points3.AddRange(ppts3);

            AddPolygon(plg);
            AddPolygon(oplg);
            // For i > 1 the edge is walked backwards. With four points the side faces span bottom
            // edges 0-1, 1-2, 3-2 and 0-3, so faces 2 and 4 are opposite, and so are faces 3 and
            // 5, which is the pairing EstablishOpposite and Compute3DInfo use.
            for (int i = 0; i < nnum; i++)
            {
                int s1 = i;
                int e1 = (i + 1) % nnum;

                if (i > 1)
                {
                    s1 = (i + 1) % nnum;
                    e1 = i;
                }

                Point2[] sppts = new Point2[4] { plg.points[s1], plg.points[e1], oplg.points[e1], oplg.points[s1] };
                Point3[] sppts3 = new Point3[4] { plg.points3[s1], plg.points3[e1], oplg.points3[e1], oplg.points3[s1] };
                List<Point2> temp = new List<Point2>();
                temp.AddRange(sppts);
                Polygon ft = new Polygon(temp);
                ft.points3.AddRange(sppts3);
                AddPolygon(ft);
            }
        }

        /// <summary>
        /// computer the volume of the convex polyhedron
        /// </summary>
        public void ComputeVolume()
        {
            // Fewer than two faces means there is no top, so the volume is zero.
            if (polygons.Count < 2)
            {
                volume = 0;
                return;
            }

            Polygon bot = polygons[0];
            Polygon top = polygons[1];
            // Height is the length from the first bottom corner to the first top corner, which
            // equals the true prism height only when that edge is perpendicular to the bottom.
            Vector3d heightvec = top.points3[0].pos - bot.points3[0].pos;//height vector
            double height = heightvec.Length();

            int botptnum = bot.points3.Count;
            Vector3d p0 = bot.points3[0].pos;
            double sum = 0;
            // Fan-triangulates the bottom face from vertex 0 and adds up the triangle areas; a
            // unit square splits into triangles (0,1,2) and (0,2,3) of 0.5 each, giving area 1,
            // and a height of 2 then gives a volume of 2.
            for (int i = 1; i < botptnum - 1; i++)
            {
                Vector3d p1 = bot.points3[i].pos;
                Vector3d p2 = bot.points3[i + 1].pos;
                sum += (p1 - p0).Cross(p2 - p0).Length() / 2;
            }
            volume = sum * height;
        }

        /// <summary>
        /// Only the 2D points are numbered; Clone assumes each Point3 shares the index of the
        /// Point2 at the same position.
        /// </summary>
        public void AssignIndex()
        {
            int pidx = 0;
            foreach (Point2 pt in points)
            {
                pt.index = pidx++;
            }
        }

        /// <summary>
        /// Updates the existing center in place rather than replacing it, so anything that holds
        /// the Point3 sees the new position.
        /// </summary>
        public void ComputeCenter()
        {
            Vector3d tc = new Vector3d();
            foreach (Point3 pt in points3)
            {
                tc += pt.pos;
            }
            if (center == null)
                center = new Point3(tc / points3.Count);
            else
                center.pos = tc / points3.Count;
        }

        /// <summary>
        /// Sets the face's back-reference, so every face added this way knows its host proxy.
        /// </summary>
        public void AddPolygon(Polygon plg)
        {
            polygons.Add(plg);
            plg.hostproxy = this;
        }

        /// <summary>
        /// Order matters: the proxy center must exist before face normals are oriented, and the
        /// face normals must be final before ComputePointNormals sums them.
        /// </summary>
        public void Compute3DInfo()
        {
            ComputeCenter();

            Vector2d c2 = new Vector2d();
            foreach (Point2 pt in points)
            {
                c2 += pt.pos;
            }
            if (center2 != null)
                center2.pos = c2 / points.Count;
            else
                center2 = new Point2(c2 / points.Count);

            foreach (Polygon p in polygons)
            {
                p.ComputeCenter3();
                p.ComputeNormal();
                // A face normal pointing from the face center back toward the proxy center is
                // negated, so all face normals point outward.
                if (p.normal.Dot(p.center.pos - center.pos) < 0)
                    p.normal = new Vector3d() - p.normal;
            }

            // Only a six-face box gets extents and a frame. The x axis runs from face 4 to face 2,
            // y from face 5 to face 3, and z from bottom to top, and each extent is the distance
            // between the two face centers.
            if (polygons.Count == 6)
            {
                Vector3d ax = polygons[2].center.pos - polygons[4].center.pos;
                Vector3d ay = polygons[3].center.pos - polygons[5].center.pos;
                Vector3d az = polygons[1].center.pos - polygons[0].center.pos;

                xlen = ax.Length(); ylen = ay.Length(); zlen = az.Length();

                ax = ax.Normalize();
                az = az.Normalize();
                ay = ay.Normalize();

                frame = new CoordinateFrame(center.pos, ax, ay, az);
            }

            ComputePointNormals();
        }

        /// <summary>
        /// Each 3D corner's normal is the normalized sum of the normals of every face listing that
        /// same Point3; a box corner belongs to three faces.
        /// </summary>
        void ComputePointNormals()
        {
            foreach (Point3 pt in points3)
            {
                Vector3d n = new Vector3d();
                foreach (Polygon plg in polygons)
                {
                    if (plg.points3.Contains(pt))
                    {
                        n += plg.normal;
                    }
                }
                pt.normal = n.Normalize();
            }
        }

        /// <summary>
        /// Each image point becomes the homogeneous vector (x, y, 1). The cross product of two
        /// points gives the line through them, and the cross product of two lines gives their
        /// intersection, which is then normalized back to 2D.
        /// </summary>
        void FindVanishingPoints()
        {
            //calculate the vps from the geometry
            vps = new Vector2d[3];
            // For a quad, the first vanishing point comes from edges 1-0 and 3-2 and the second
            // from edges 0-3 and 1-2; the third is set to a constant.
            if (points.Count == 4)
            {
                //find vp
                Vector3d l1 = new Vector3d(points[1].pos, 1).Cross(new Vector3d(points[0].pos, 1));
                Vector3d l2 = new Vector3d(points[3].pos, 1).Cross(new Vector3d(points[2].pos, 1));
                vps[0] = l1.Cross(l2).HomogenousNormalize().ToVector2d();

                Vector3d l11 = new Vector3d(points[0].pos, 1).Cross(new Vector3d(points[3].pos, 1));
                Vector3d l22 = new Vector3d(points[1].pos, 1).Cross(new Vector3d(points[2].pos, 1));
                vps[1] = l11.Cross(l22).HomogenousNormalize().ToVector2d();

                vps[2] = new Vector2d(200, 1e6);
            }
            // For a box, the first point comes from bottom edge 0-1 and top edge 4-5, the second
            // from 1-2 and 5-6, and the third from the vertical edges 0-4 and 1-5.
            if (points.Count == 8)
            {
                //find vp
                Vector3d l1 = new Vector3d(points[1].pos, 1).Cross(new Vector3d(points[0].pos, 1));
                Vector3d l2 = new Vector3d(points[5].pos, 1).Cross(new Vector3d(points[4].pos, 1));
                vps[0] = l1.Cross(l2).HomogenousNormalize().ToVector2d();

                Vector3d l3 = new Vector3d(points[2].pos, 1).Cross(new Vector3d(points[1].pos, 1));
                Vector3d l4 = new Vector3d(points[6].pos, 1).Cross(new Vector3d(points[5].pos, 1));
                vps[1] = l3.Cross(l4).HomogenousNormalize().ToVector2d();

                Vector3d l5 = new Vector3d(points[0].pos, 1).Cross(new Vector3d(points[4].pos, 1));
                Vector3d l6 = new Vector3d(points[1].pos, 1).Cross(new Vector3d(points[5].pos, 1));
                vps[2] = l5.Cross(l6).HomogenousNormalize().ToVector2d();
            }
        }

        /// <summary>
        /// Pairs bottom with top and the two pairs of facing sides, matching the face order built
        /// by Make.
        /// </summary>
        void EstablishOpposite()
        {
            if (type != ProxyType.BOX)
                return;

            polygons[0].opposite = polygons[1];
            polygons[1].opposite = polygons[0];

            polygons[2].opposite = polygons[4];
            polygons[4].opposite = polygons[2];

            polygons[3].opposite = polygons[5];
            polygons[5].opposite = polygons[3];
        }

        /// <summary>
        /// Builds the copy through MakePolyProxy from cloned bottom and top faces, or through a
        /// single cloned face. Texture ids and txtquads are then mapped by face position, so the
        /// copy must have as many faces as the source.
        /// </summary>
        public object Clone_old()
        {
            PolyProxy cloned = new PolyProxy();
            Polygon bot = polygons[0].Clone() as Polygon;
            if (polygons.Count == 1)
            {
                cloned.AddPolygon(bot);
                cloned.points = bot.points;
                cloned.points3 = bot.points3;
            }
            else
            {
                Polygon top = polygons[1].Clone() as Polygon;
                cloned = MakePolyProxy(bot, top);
            }
            int i = 0;
            foreach (Polygon plg in cloned.polygons)
            {
                plg.textid = polygons[i++].textid;
            }
            cloned.prevattachindex = cloned.attachindex = attachindex;
            cloned.center = new Point3(center.pos);

            cloned.txtquads = new List<Polygon>();
            cloned.index = index;
            cloned.type = type;

            //just for box
            foreach (Polygon cp in cloned.polygons)
                cp.CreatePropagatingPoints();

            if (txtquads != null)
            {
                foreach (Polygon p in txtquads)
                {
                    int pi = polygons.IndexOf(p);
                    Polygon cq = cloned.polygons[pi];
                    cq.textureindex = p.textureindex;
                    cloned.txtquads.Add(cq);
                }
            }
            cloned.Compute3DInfo();

            return cloned;
        }

        /// <summary>
        /// Deep-copies every point, then clones each face and swaps its vertices for the cloned
        /// points, so cloned faces share corners just as the originals do.
        /// </summary>
        public object Clone()
        {
            PolyProxy cloned = new PolyProxy();
            List<Point2> opp = new List<Point2>();
            List<Point3> opp3 = new List<Point3>();
            foreach (Point2 p in points)
                opp.Add(p.Clone() as Point2);//create new position?
            foreach (Point3 p in points3)
                opp3.Add(p.Clone() as Point3);//create new position?
            cloned.points = opp;
            cloned.points3 = opp3;
            List<Polygon> cplgs = new List<Polygon>();//should point to the new points...
            foreach (Polygon plg in polygons)
            {
                cplgs.Add(plg.Clone() as Polygon);

            }
            // Each original vertex's Point2.index picks the clone at that position in opp and
            // opp3; a box side face over corners 0, 1, 5, 4 ends up holding opp[0], opp[1],
            // opp[5], opp[4].
            int idx = 0;
            foreach (Polygon plg in polygons)
            {
                Polygon cp = cplgs[idx];
                for (int i = 0; i < plg.points.Count; i++)
                {
                    int ref_index = plg.points[i].index;
                    cp.points[i] = opp[ref_index];
                    cp.points3[i] = opp3[ref_index];
                }
                idx++;
            }
            cloned.polygons = cplgs;
            foreach (Polygon plg in cplgs)
            {
                plg.hostproxy = cloned;
            }
            cloned.prevattachindex = cloned.attachindex = attachindex;
            // A fresh center keeps the clone from sharing the original's Point3; Compute3DInfo
            // then recomputes its position anyway.
            cloned.center = new Point3(center.pos);
            cloned.index = index;
            cloned.type = type;
            cloned.txtquads = new List<Polygon>();
            // Each txtquad must be one of this proxy's own faces, because its position found by
            // IndexOf selects the matching cloned face.
            if (txtquads != null)
            {
                foreach (Polygon p in txtquads)
                {
                    int pi = polygons.IndexOf(p);
                    Polygon cq = cloned.polygons[pi];
                    cq.textureindex = p.textureindex;
                    cloned.txtquads.Add(cq);
                }
            }
            cloned.Compute3DInfo();

            return cloned;

        }

        /// <summary>
        /// Returns null when the two rings differ in size. The given bottom and top faces are used
        /// directly and re-hosted to the new proxy, and their points are renumbered 0..2n-1.
        /// </summary>
        public static PolyProxy MakePolyProxy(Polygon bot, Polygon top)
        {
            if (top.points.Count != bot.points.Count)
                return null;

            int ptnum = bot.points.Count;
            List<Point2> pts = new List<Point2>();
            pts.AddRange(bot.points);
            pts.AddRange(top.points);
            List<Point3> pts3 = new List<Point3>();
            pts3.AddRange(bot.points3);
            pts3.AddRange(top.points3);
            int pi = 0;
            foreach (Point2 pt in pts)
            {
                pt.index = pi++;
            }
            PolyProxy result = new PolyProxy(pts, pts3);
            result.AddPolygon(bot);
            result.AddPolygon(top);
            // Every side face walks edge i to i+1; with four points the faces span edges 0-1, 1-2,
            // 2-3 and 3-0, so faces 2 and 4, and faces 3 and 5, face each other.
            for (int i = 0; i < ptnum; i++)
            {
                Point2[] sidePlgPnt = new Point2[4] { bot.points[i], bot.points[(i + 1) % ptnum], top.points[(i + 1) % ptnum], top.points[i] };
                Point3[] sideVhex = new Point3[4] { bot.points3[i], bot.points3[(i + 1) % ptnum], top.points3[(i + 1) % ptnum], top.points3[i] };
                List<Point2> temp = new List<Point2>();
                temp.AddRange(sidePlgPnt);
                Polygon plg = new Polygon(temp);
                plg.points3.AddRange(sideVhex);
                result.AddPolygon(plg);
            }

            result.Compute3DInfo();
            return result;
        }

        /// <summary>
        /// Rebuilds the eight corners around center c with full lengths xlen, ylen, zlen. It reads
        /// face centers and normals, so Compute3DInfo must have run first; only corner positions
        /// change, and centers, normals and frame are not refreshed here.
        /// </summary>
        public static void OptimizeBox(PolyProxy box, Vector3d c, double xlen, double ylen, double zlen)
        {
            Vector3d ax = box.polygons[2].center.pos - box.polygons[4].center.pos;
            Vector3d ay = box.polygons[3].center.pos - box.polygons[5].center.pos;
            Vector3d az = box.polygons[1].center.pos - box.polygons[0].center.pos;

            // When two opposite face normals point opposite ways, one is negated before summing,
            // so they reinforce rather than cancel. The averaged axis is then flipped if needed to
            // agree with the face-center direction.
            int mult = box.polygons[2].normal.Dot(box.polygons[4].normal) < 0 ? -1 : 1;
            Vector3d nx = (box.polygons[2].normal + box.polygons[4].normal * mult).Normalize();
            if (nx.Dot(ax) < 0)
                nx = new Vector3d() - nx;
            mult = box.polygons[3].normal.Dot(box.polygons[5].normal) < 0 ? -1 : 1;
            Vector3d ny = (box.polygons[3].normal + box.polygons[5].normal * mult).Normalize();
            if (ny.Dot(ay) < 0)
                ny = new Vector3d() - ny;
            mult = box.polygons[1].normal.Dot(box.polygons[0].normal) < 0 ? -1 : 1;
            Vector3d nz = (box.polygons[1].normal + box.polygons[0].normal * mult).Normalize();
            if (nz.Dot(az) < 0)
                nz = new Vector3d() - nz;

            // Halved so each corner sits half an extent from the center along each axis.
            xlen /= 2.0; ylen /= 2.0; zlen /= 2.0;
            Matrix3d R = new Matrix3d(nx, ny, nz);
            // Corners 0-3 lie at -z and corners 4-7 at +z, each ring ordered (+x,-y), (+x,+y),
            // (-x,+y), (-x,-y).
            box.points3[0].pos = c + R * new Vector3d(xlen, -ylen, -zlen);
            box.points3[1].pos = c + R * new Vector3d(xlen, ylen, -zlen);
            box.points3[2].pos = c + R * new Vector3d(-xlen, ylen, -zlen);
            box.points3[3].pos = c + R * new Vector3d(-xlen, -ylen, -zlen);
            box.points3[4].pos = c + R * new Vector3d(xlen, -ylen, zlen);
            box.points3[5].pos = c + R * new Vector3d(xlen, ylen, zlen);
            box.points3[6].pos = c + R * new Vector3d(-xlen, ylen, zlen);
            box.points3[7].pos = c + R * new Vector3d(-xlen, -ylen, zlen);
        }

        /// <summary>
        /// Sorts by descending depth: if this depth is 5 and the other's is 3, the sign of -2 is
        /// -1, so this proxy comes first.
        /// </summary>
        public int CompareTo(PolyProxy other)
        {
            return Math.Sign(other.depth - depth);
        }
    }

    /// <summary>
    /// Both inobjects and frame must be set before Analysis; currcopylevel starts at zero.
    /// </summary>
    public class RepContainer : PolyProxy//atomic replication
    {
        public List<PolyProxy> inobjects;
        int currcopylevel;

        Vector3d[] axes;
        double[] baseboxlengths;

        /// <summary>
        /// One entry per frame axis; each entry is an ordered list of layers, and each layer is the
        /// list of proxies whose centers fall in that slot.
        /// </summary>
        List<List<PolyProxy>> [] layers;
    
        public RepContainer(List<Point2> pts2, List<Point3> pts3)
        {
            Create(pts2, pts3);
        }

        public RepContainer(Point2[] pts2, Point3[] pts3)
        {
            Create(pts2, pts3);
        }

        /// <summary>
        /// Object centers are taken into the container's local frame. The smallest x, y and z are
        /// found separately, and the object with the smallest x (the later one on ties) supplies
        /// the base lengths. An empty inobjects leaves baseboxobject null, so reading its lengths
        /// throws.
        /// </summary>
        public void Analysis()
        {
            axes = new Vector3d[3];
            axes[0] = frame.x;
            axes[1] = frame.y;
            axes[2] = frame.z;

            layers = new List<List<PolyProxy>>[3];
            for (int i = 0; i < 3; i++)
            {
                layers[i] = new List<List<PolyProxy>>();
            }
            Vector3d[] objlocalcenters = new Vector3d[inobjects.Count];
            for (int i = 0; i < objlocalcenters.Length; i++)
            {
                objlocalcenters[i] = frame.GetPointLocalCoord(inobjects[i].center.pos);
            }

            double minx = double.MaxValue, miny = double.MaxValue, minz = double.MaxValue;
            PolyProxy baseboxobject = null;

            int id = 0;
            Vector3d cp3 = new Vector3d();
            foreach (PolyProxy px in inobjects)
            {
                Vector3d pos = objlocalcenters[id];
                if (minx >= pos.x)
                {
                    minx = pos.x;
                    baseboxobject = px;
                }
                if (miny >= pos.y)
                    miny = pos.y;
                if (minz >= pos.z)
                    minz = pos.z;
                id++;
            }
            cp3 = new Vector3d(minx, miny, minz);

            //axes of the baseboxobject
            double[] baselengths = new double[3] { baseboxobject.xlen, baseboxobject.ylen, baseboxobject.zlen };
            // For each axis it steps slot centers from the minimum by one base length. An object
            // joins a slot when its center lies strictly within half a base length of it, and the
            // loop stops at the first empty slot. With base xlen 2, minimum x -3 and centers at
            // -3, -1 and 1, this gives three layers and stops at 3.
            for (int i = 0; i < 3; i++)
            {
                int t = 0;
                bool con;
                do
                {
                    double v = cp3[i] + t++ * baselengths[i];
                    List<PolyProxy> lay = new List<PolyProxy>();
                    int k = 0;
                    con = false;
                    foreach (Vector3d pos in objlocalcenters)
                    {
                        if (Math.Abs(pos[i] - v) < (baselengths[i] / 2))
                        {
                            lay.Add(inobjects[k]);
                            con = true;
                        }

                        k++;
                    }

                    if (!con)
                        break;

                    layers[i].Add(lay);

                } while (true);
            }

            baseboxlengths = baselengths;
        }

        /// <summary>
        /// The level is the drag length divided by the base length and truncated; at most one layer
        /// is added or removed per call, even when the level jumps by more, yet currcopylevel still
        /// takes the new level. For example, with base 2, a drag of 4.5 gives level 2, and from
        /// level 1 one layer is added.
        /// </summary>
        public void Move(Vector3d start, Vector3d end, bool positive)
        {
            Vector3d dir = end - start;
            int axis = GetResizingDirection(dir);
            if (axis == -1)
                return;

            double length = this.baseboxlengths[axis];
            double copy = dir.Length() / length;
            int level = (int)copy;
            // When positive is true a higher level adds a layer and a lower one removes one; when
            // false the roles are swapped.
            if (positive)
            {
                if (level > currcopylevel)//add a column
                {
                    AddLayer(axis, dir);
                    currcopylevel = level;
                    return;
                }
                else if (level < currcopylevel)//delete last layer from its proxy
                {
                    RemoveLayer(axis);
                    currcopylevel = level;
                    return;
                }
            }
            else
            {
                if (level > currcopylevel)//delete last layer from its proxy
                {
                    RemoveLayer(axis);
                    currcopylevel = level;
                    return;
                }
                else if (level < currcopylevel)//add a column
                {
                    AddLayer(axis, dir);
                    currcopylevel = level;
                    return;
                }
            }
        }

        /// <summary>
        /// Each object appears in a layer of every axis, so duplicates are skipped while
        /// collecting.
        /// </summary>
        public List<PolyProxy> GetBoxes()
        {
            List<PolyProxy> boxes = new List<PolyProxy>();
            foreach (List<List<PolyProxy>> clay in layers)
            {
                foreach (List<PolyProxy> lay in clay)
                {
                    foreach (PolyProxy px in lay)
                    {
                        if(!boxes.Contains(px))
                            boxes.Add(px);
                    }
                }
            }

            return boxes;
        }

        /// <summary>
        /// Needs at least one layer on the axis. Each proxy in the last layer is copied through
        /// CopyBox with dir and 1, and the copy is also added to every layer on the other axes that
        /// held its source, so those axes see it too.
        /// </summary>
        void AddLayer(int i, Vector3d dir)
        {
            int colcnt = layers[i].Count;
            if (colcnt < 1)
                return;

            List<PolyProxy> newlayer = new List<PolyProxy>();
            List<PolyProxy> lastlay = layers[i][colcnt - 1];
            foreach (PolyProxy px in lastlay)
            {
                PolyProxy newpx = ImageManipulator.CopyBox(px, dir, 1);
                newlayer.Add(newpx);

                //to add the neighbouring layer
                foreach (List<List<PolyProxy>> celay in layers)
                {
                    if (celay != layers[i])
                    {
                        foreach (List<PolyProxy> elay in celay)
                        {
                            if (elay.Contains(px))
                            {
                                elay.Add(newpx);
                            }
                        }
                    }
                }
            }

            layers[i].Add(newlayer);
        }

        /// <summary>
        /// Always keeps at least one layer. Proxies of the last layer are removed from the layers
        /// of the other axes before the layer itself is dropped.
        /// </summary>
        void RemoveLayer(int i)
        {
            int colcnt = layers[i].Count;
            if (colcnt < 2)//if insufficent, than reject it
                return;

            List<PolyProxy> lastlay = layers[i][colcnt - 1];
            foreach(PolyProxy px in lastlay)
            {
                foreach (List<List<PolyProxy>> celay in layers)
                {
                    if (celay != layers[i])
                    {
                        foreach (List<PolyProxy> elay in celay)
                        {
                            if (elay.Contains(px))
                            {
                                elay.Remove(px);
                            }
                        }
                    }
                }
            }

            layers[i].RemoveAt(colcnt - 1);
        }

        /// <summary>
        /// Returns the first frame axis whose absolute cosine with the drag direction is above 0.8,
        /// that is, within about 37 degrees; a diagonal drag matches no axis and gives -1, which
        /// makes Move do nothing.
        /// </summary>
        int GetResizingDirection(Vector3d dir)
        {
            int i = 0;
            foreach (Vector3d ae in axes)
            {
                if ((Math.Abs(ae.Dot(dir.Normalize()))) > 0.8)
                    return i;
                i++;
            }

            return -1;
        }
    }
}
