/*
 * Holds independent geometry helpers. Vanishing points are estimated from six clicked points and
 * three segments, which must be added before GetInitialValues runs. Slots are kept along walls in
 * order of their distance from the wall's left point. Six homogeneous lines are intersected and
 * the crossings ordered by angle, and drag handles turn a start and end point into a Transform,
 * moving in groups by a two-phase offset-then-commit on each Point3's oldpos. A region graph
 * splits an outline into loops using the edge remembered by GetOuterEdgePoint, and cubic and
 * bicubic interpolators close the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyGeometry;
using System.Windows.Forms;
using System.Xml.Serialization;

using MCvPoint3D64f = Emgu.CV.Structure.MCvPoint3D64f;

using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.UI;
using Emgu.CV.CvEnum;
using TaoGL = Tao.OpenGl.Gl;
using Tao.Platform.Windows;

namespace melreBex
{
    /// <summary>
    /// Collects up to six points and three user segments. Once both are complete, Finish appends
    /// four more segments, so linesegments holds the user segments at indices 0-2 and the derived
    /// ones at 3-6; GetInitialValues reads them by those indices.
    /// </summary>
    public class GeomCamCalibrator
    {
        /// <summary>
        /// Point order matters: the even-indexed points (0, 2, 4) and the odd-indexed points (1, 3,
        /// 5) each form a chain joined by the derived segments.
        /// </summary>
        public List<Point2> points = new List<Point2>();
        public List<LineSegment> linesegments = new List<LineSegment>(); // these are other line segments used to infer specified points

        public GeomCamCalibrator()
        { }

        public void AddPoint(Point2 p)
        {
            // Points past the sixth are dropped without notice.
            if (points.Count >= 6) return;

            points.Add(p);
        }

        public void AddLineSegment(Point2 p, Point2 q)
        {
            LineSegment seg = new LineSegment(p, q);
            // Finish fires only on the call that brings the segment count to three while six
            // points are already present, so all points must be added before the third segment.
            linesegments.Add(seg);

            // test whether it is finish: the six points and the three user segments are in
            if (points.Count == 6 && linesegments.Count == 3) Finish();
        }

        /// <summary>
        /// Appends segments 0-2 and 2-4 along the even chain, then 1-3 and 3-5 along the odd chain.
        /// It does nothing unless exactly six points exist.
        /// </summary>
        public void Finish()
        {
            if (points.Count != 6) return;

            // add other line segments
            linesegments.Add(new LineSegment(points[0], points[2]));
            linesegments.Add(new LineSegment(points[2], points[4]));
            linesegments.Add(new LineSegment(points[1], points[3]));
            linesegments.Add(new LineSegment(points[3], points[5]));
        }

        /// <summary>
        /// Needs the seven segments left by Finish. The first vanishing point crosses segments 3
        /// (0-2) and 5 (1-3), and the second crosses 4 (2-4) and 6 (3-5); each pairs one even-chain
        /// segment with one odd-chain segment.
        /// </summary>
        public void GetInitialValues(out Vector2d[] vps, out Vector2d origin)
        {
            Vector2d vocv1 = ImageManipulator.FindLinesIntersectPoint(linesegments[3], linesegments[5]);
            Vector2d vocv2 = ImageManipulator.FindLinesIntersectPoint(linesegments[4], linesegments[6]);

            // Three user lines rarely meet in one point, so the third vanishing point is the mean
            // of their three pairwise crossings; crossings (10,0), (12,0) and (11,3) give (11,1).
            Vector2d vocv3 = ImageManipulator.FindLinesIntersectPoint(linesegments[0], linesegments[1]);
            Vector2d vocv3_2 = ImageManipulator.FindLinesIntersectPoint(linesegments[1], linesegments[2]);
            Vector2d vocv3_3 = ImageManipulator.FindLinesIntersectPoint(linesegments[0], linesegments[2]);
            vocv3 = (vocv3 + vocv3_2 + vocv3_3) / 3;

            // Swaps so that vocv2 is the vanishing point with the larger x; vps is returned as
            // larger-x, smaller-x, then the averaged third one.
            if (vocv2.x < vocv1.x) 
            {
                Vector2d tmp = vocv2;
                vocv2 = vocv1;
                vocv1 = tmp;
            }

            vps = new Vector2d[] { vocv2, vocv1, vocv3 };

            // Lifting 2D points to homogeneous (x, y, 1) lets the cross product of two points give
            // the line through them, and the cross product of two lines give their crossing.
            Vector3d line01 = new Vector3d(vocv2, 1);
            Vector3d line02 = new Vector3d(vocv1, 1);

            // line11 joins the larger-x vanishing point to the midpoint of points 1 and 3, and
            // line12 joins the other one to the midpoint of points 3 and 5. Their crossing,
            // divided by its w and dropped to 2D, is the origin.
            Vector3d line11 = line01.Cross(new Vector3d((points[1].pos + points[3].pos)/2, 1));
            Vector3d line12 = line02.Cross(new Vector3d((points[5].pos + points[3].pos)/2, 1));

            origin = line11.Cross(line12).HomogenousNormalize().ToVector2d();
        }
    }

    /// <summary>
    /// An interval of the given width centred on a point along its host wall. Slots compare by
    /// distance from the wall's slotu, so a sorted slot list runs from that end outward.
    /// </summary>
    public class WallSlot : IComparable<WallSlot>
    {
        public Wall hostwall;

        Vector3d center;
        public Vector3d Center { get { return center; } }
        public double width;

        public double distance; // distance along wall
        public bool isfixed; // it is fixed (cannot be changed)

        public PolyProxy occupied; // point to the poly occupied this slot

        public WallSlot(Wall wall, Vector3d c, double w)
        {
            hostwall = wall;

            center = c;
            width = w;

            // hostwall and its slotu must be set before this constructor runs, because the
            // distance is measured from slotu.
            ComputeDistance();
        }

        /// <summary>
        /// Leaves hostwall null and distance zero; ComputeDistance must not run until hostwall is
        /// assigned.
        /// </summary>
        public WallSlot() { }

        /// <summary>
        /// Only this slot's distance is refreshed; the host wall's slots list is not re-sorted, so
        /// its order can be stale until the next InsertSlot.
        /// </summary>
        public void Moveto(Vector3d c)
        {
            center = c;
            ComputeDistance();
        }

        public void ComputeDistance()
        {
            // This is a straight-line length from slotu, not a signed projection, so a centre
            // lying beyond slotu still gives a positive distance.
            distance = (hostwall.slotu.pos - center).Length();
        }

        public int CompareTo(WallSlot other)
        {
            // Math.Sign reduces the difference to -1, 0 or 1; for distances 2.5 and 4.0 it gives
            // -1. Equal distances compare as equal, and List.Sort may reorder them.
            return Math.Sign(this.distance - other.distance);
        }
    }

    /// <summary>
    /// A polygon face with an index, its slots sorted by distance from slotu, the two end points
    /// slotu and slotv, and a neighbouring wall.
    /// </summary>
    public class Wall
    {
        public int index = -1;
        public Polygon face;

        public List<WallSlot> slots = new List<WallSlot>();
        public Point3 slotu, slotv; // u is the left point, v is the right point
        public Wall neighbor;

        public Wall(Polygon plg, int idx)
        {
            face = plg;
            index = idx;
        }

        /// <summary>
        /// Adding and then sorting the whole list keeps slots ascending by distance after each
        /// insert.
        /// </summary>
        public void InsertSlot(WallSlot slot)
        {
            slots.Add(slot);
            slots.Sort();
        }

        /// <summary>
        /// WallSlot does not override Equals, so the slot is removed by reference; nothing happens
        /// if it is absent.
        /// </summary>
        public void EraseSlot(WallSlot slot)
        {
            slots.Remove(slot);
        }

        /// <summary>
        /// Pass -1 to have the slot's index looked up, in which case the slot must be in slots. The
        /// loop steps left past the run of fixed slots, and slots[index + 1] is the leftmost slot
        /// of that run, or the slot itself when its left neighbour is not fixed. For example, at
        /// index 3 with slots 2 and 1 fixed and slot 0 free, slots[1] is measured; the distance to
        /// slotu less half this slot's width is returned.
        /// </summary>
        public double GetSlotLeftSpace(WallSlot slot, int index)
        {
            if (index == -1) // negative index means unknown
                index = slots.IndexOf(slot);

            do index--; while (index >= 0 && slots[index].isfixed);

            return (slots[index + 1].Center - slotu.pos).Length() - slot.width / 2; 
        }

        /// <summary>
        /// Mirror of GetSlotLeftSpace: it steps right past fixed slots, uses slots[index - 1] and
        /// measures to slotv.
        /// </summary>
        public double GetSlotRightSpace(WallSlot slot, int index) // negative index means unknown
        {
            if (index == -1)
                index = slots.IndexOf(slot);

            do index++; while (index < slots.Count && slots[index].isfixed);

            return (slots[index - 1].Center - slotv.pos).Length() - slot.width / 2; 
        }

        /// <summary>
        /// Centre distance minus half the summed widths is the gap; a gap below -1e-5 counts as
        /// overlap, so touching slots do not. Centres 1.0 apart with widths 1.2 and 0.8 give a gap
        /// of 0, which is not an overlap. No state of the wall is used.
        /// </summary>
        public bool IsIntersecting(WallSlot slot1, WallSlot slot2)
        {
            double a = (slot1.Center - slot2.Center).Length() - (slot1.width + slot2.width) / 2;

            return a < -1.0e-5;
        }
    }

    public class HexagonFinder
    {
        private class cNode
        {
            public int index = -1;
            public List<cNode> nbrs;

            public cNode parent;
            public Vector2d pos;

            public bool visited;

            public cNode(int index, Vector2d p)
            {
                this.index = index;
                this.pos = p;
                nbrs = new List<cNode>();
            }
        }

        /// <summary>
        /// Lines are taken as partners (0,1), (2,3), (4,5). Each line is crossed only with the four
        /// lines outside its pair, giving 12 nodes with four on every line. Outer crossings are
        /// then pruned, and the survivors are ordered by angle around their centroid.
        /// </summary>
        public static Vector2d[] FindHexagon(Vector3d[] lines)
        {
            int lnum = lines.Length;
            // cnt is the position of the next node in nodes, so ids stored in linenodes index
            // nodes directly; this holds only until step 3 starts removing nodes.
            int cnt = 0;

            if (lnum != 6) throw new ArgumentException("line number must be 6!");

            // STEP 1: initialize data
            List<cNode> nodes = new List<cNode>();

            List<int>[] linenodes = new List<int>[lnum];
            List<double>[] XCoords = new List<double>[lnum];

            for (int i = 0; i < lnum; i++)
            {
                linenodes[i] = new List<int>();
                XCoords[i] = new List<double>();
            }

            // Stepping by two pairs lines[i] with lines[i + 1]; partners are never intersected
            // with each other.
            for (int i = 0; i < lnum; i+=2)
            {
                Vector3d l1 = lines[i];
                Vector3d l2 = lines[i + 1];

                for (int j = i + 2; j < lnum; j++)
                {
                    Vector3d l3 = lines[j];

                    cNode nd = new cNode(cnt, l1.Cross(l3).HomogenousNormalize().ToVector2d());
                    nodes.Add(nd);
                    linenodes[i].Add(cnt);
                    XCoords[i].Add(nd.pos.x);
                    linenodes[j].Add(cnt);
                    XCoords[j].Add(nd.pos.x);
                    cnt++;

                    nd = new cNode(cnt, l2.Cross(l3).HomogenousNormalize().ToVector2d());
                    nodes.Add(nd);
                    linenodes[i + 1].Add(cnt);
                    XCoords[i + 1].Add(nd.pos.x);
                    linenodes[j].Add(cnt);
                    XCoords[j].Add(nd.pos.x);
                    cnt++;
                }
            }

            // STEP 2: sort these nodes and set up connectivity
            for (int i = 0; i < lnum; i++)
            {
                // Array.Sort(keys, items) reorders the node ids in step with their x values, so
                // neighbouring ids are neighbours along the line. Each line links its four nodes
                // into three edges, leaving every node with two to four neighbours.
                double[] xes = XCoords[i].ToArray();
                int[] ids = linenodes[i].ToArray();

                Array.Sort(xes, ids);

                for (int j = 0; j < ids.Length - 1; j++)
                {
                    int n1 = ids[j];
                    int n2 = ids[j + 1];

                    nodes[n1].nbrs.Add(nodes[n2]);
                    nodes[n2].nbrs.Add(nodes[n1]);
                }
            }

            // STEP 3: remove outlier points
            List<cNode> terminalnodes = new List<cNode>();
            // A node with fewer than three neighbours is an end crossing on both of its lines. The
            // list is built once, so a removal here does not make further nodes qualify.
            foreach (cNode nd in nodes)
                if (nd.nbrs.Count < 3) terminalnodes.Add(nd);

            for (int i = 0; i < terminalnodes.Count; i++)
            {
                cNode nd = terminalnodes[i];
                // Removing nd from its neighbours' lists lowers their counts; nd's own list is
                // left as it is.
                for (int j = 0; j < nd.nbrs.Count; j++)
                    nd.nbrs[j].nbrs.Remove(nd);

                nodes.Remove(nd);
            }

            // STEP 3.5: may not effective
            if (nodes.Count > 6)
            {
                terminalnodes.Clear();
                foreach (cNode nd in nodes)
                    if (nd.nbrs.Count == 2 && nd.nbrs[0].nbrs.Count > 2 && nd.nbrs[1].nbrs.Count > 2) terminalnodes.Add(nd);

                foreach (cNode nd in terminalnodes)
                    nodes.Remove(nd);
            }

            // STEP 4: sort all points in a hexagon
            int n = nodes.Count;
            cNode[] sorted = nodes.ToArray();
            Vector2d tmpo = new Vector2d(0, 0);
            foreach (cNode nd in sorted)
                tmpo += nd.pos;

            tmpo /= n;

            // The angle is measured from +y. The clamp keeps rounding past ±1 from making Acos
            // return NaN. The cross term reduces to dir.x, so points with positive x map into (π,
            // 2π); dir (1,0) gives 3π/2 and dir (-1,0) gives π/2.
            double[] angles = new double[n];
            Vector2d refv = new Vector2d(0, 1);
            for (int i = 0; i < n; i++)
            {
                Vector2d dir = (sorted[i].pos - tmpo).Normalize();
                double cosa = refv.Dot(dir);
                if (cosa < -1) cosa = -1;
                else if (cosa > 1) cosa = 1;
                double angle = Math.Acos(cosa);

                if (dir.x * refv.y - dir.y * refv.x > 0) angle = Math.PI * 2 - angle;

                angles[i] = angle;
            }

            Array.Sort(angles, sorted);

            Vector2d[] ret = new Vector2d[n];
            for (int i = 0; i < n; i++)
                ret[i] = sorted[i].pos;

            return ret;
        }

        /// <summary>
        /// given a center point, sort the line intersections by angle around it
        /// </summary>
        public static Vector2d[] FindHexagon(Vector3d[] lines, Vector2d center)
        {
            int lnum = lines.Length;
            if (lnum != 6) throw new ArgumentException("line number must be 6!");

            List<Vector2d> angnodes = new List<Vector2d>();

            // STEP 1: compute intersection points
            for (int i = 0; i < lnum; i += 2)
            {
                Vector3d l1 = lines[i];
                Vector3d l2 = lines[i + 1];

                for (int j = i + 2; j < lnum; j++)
                {
                    Vector3d l3 = lines[j];

                    angnodes.Add(l1.Cross(l3).HomogenousNormalize().ToVector2d());
                    angnodes.Add(l2.Cross(l3).HomogenousNormalize().ToVector2d());
                }
            }

            // STEP 2: sort all points in a hexagon
            Vector2d[] arr = angnodes.ToArray();

            double[] angles = new double[arr.Length];
            Vector2d refv = new Vector2d(0, 1);
            for (int i = 0; i < arr.Length; i++)
            {
                Vector2d dir = (arr[i] - center).Normalize();
                double cosa = refv.Dot(dir);
                if (cosa < -1) cosa = -1;
                else if (cosa > 1) cosa = 1;
                double angle = Math.Acos(cosa);

                if (dir.x * refv.y - dir.y * refv.x > 0) angle = Math.PI * 2 - angle;

                angles[i] = angle;
            }

            Array.Sort(angles, arr);

            // ret is a same-length copy of the sorted crossings.
            Vector2d[] ret = new Vector2d[angles.Length];
            for (int i = 0; i < arr.Length; i++)
                ret[i] = arr[i];

            return ret;
        }
    }

    /// <summary>
    /// Base for drag handles: a caller sets start and end, and GetTransformation turns them into a
    /// Transform. points holds the drawn shape.
    /// </summary>
    public class Metaphor
    {
        public int type; // 0 = translation, 1 = rotation

        public Point3 center;
        public Vector3d axis;
        public Vector2d screendir; // for translation only

        /// <summary>
        /// for graph render only
        /// </summary>
        public Vector3d[] points;

        public bool visible = true;

        // for computing the modeling function only
        public Point3 start;
        public Point3 end;

        public Metaphor() { }

        /// <summary>
        /// This method is not virtual. TranslationMetaphor declares its own version that keeps
        /// start, but a call through a Metaphor-typed reference runs this one and clears both
        /// points.
        /// </summary>
        public void ReleaseMetaphorPoints()
        {
            start = end = null;
        }

        /// <summary>
        /// Subclasses override this; the base only returns default(Transform).
        /// </summary>
        public virtual Transform GetTransformation() { return default(Transform); }
    }

    /// <summary>
    /// A ring of points of the given radius around center, in the plane perpendicular to axis.
    /// </summary>
    public class RotationMetaphor : Metaphor
    {
        public double radius;

        public RotationMetaphor(Vector3d c, Vector3d axis, double radius, int num)
        {
            type = 1;

            this.center = new Point3(c);
            this.axis = axis;
            this.radius = radius;
            this.points = new Vector3d[num];

            Compute();
        }

        /// <summary>
        /// The rotation axis comes from the drag, not from the axis field. It is start-minus-center
        /// crossed with end-minus-center, and the angle is the acos of the normalized dot product;
        /// start (1,0,0) and end (0,1,0) about the origin give axis (0,0,1) and π/2. Identity is
        /// returned when a point is missing or the vectors are parallel or zero.
        /// </summary>
        public override Transform GetTransformation()
        {
            TransformStyle t = TransformStyle.Rotation;

            if (start == null || end == null) return new Transform(Matrix4d.IdentityMatrix(), t);

            Vector3d v1 = start.pos - center.pos;
            Vector3d v2 = end.pos - center.pos;
            Vector3d rotaxis = v1.Cross(v2);
            if (double.IsNaN(rotaxis.x) || rotaxis.Length() < 1e-8) return new Transform(Matrix4d.IdentityMatrix(), t);

            rotaxis = rotaxis.Normalize();
            double cosa = v1.Normalize().Dot(v2.Normalize());
            if (cosa < -1) cosa = -1;
            else if (cosa > 1) cosa = 1;
            double angle = Math.Acos(cosa);

            Matrix4d rotat = Matrix4d.RotationMatrix(rotaxis, angle);

            return new Transform(rotat, t);
        }

        /// <summary>
        /// xdir = (-y, x, 0) is perpendicular to axis. When axis lies along z that vector is zero,
        /// so (1,0,0) replaces it after normalizing. Each ring point is xdir rotated about axis by
        /// i·2π/num; num = 4 gives 0, π/2, π and 3π/2.
        /// </summary>
        public void Compute()
        {
            Vector3d xdir = new Vector3d(-axis.y, axis.x, 0);
            xdir = xdir.Normalize();
            if (axis.x == 0 && axis.y == 0) xdir = new Vector3d(1, 0, 0);

            int pnum = points.Length;
            double angstep = Math.PI * 2 / pnum;
            for (int i = 0; i < pnum; i++)
            {
                double ang = i * angstep;

                Matrix4d rot1 = Matrix4d.RotationMatrix(axis, ang);
                // Only the 3×3 part is needed to rotate a direction.
                Matrix3d rot2 = rot1.ToMatrix3d();

                Vector3d pnt = rot2 * xdir;

                points[i] = center.pos + pnt * radius;
            }
        }
    }

    /// <summary>
    /// An arrow from center along axis for length. start begins at center, so a drag measures from
    /// there.
    /// </summary>
    public class TranslationMetaphor : Metaphor
    {
        public double length;

        public TranslationMetaphor(Vector3d c, Vector3d axis, double length)
        {
            type = 0;

            this.length = length;

            this.center = new Point3(c);
            this.axis = axis;
            this.points = new Vector3d[2];

            points[0] = c;
            points[1] = c + axis * length;

            start = new Point3(c);
        }

        /// <summary>
        /// Translates by end minus start, and gives identity until end is set.
        /// </summary>
        public override Transform GetTransformation()
        {
            TransformStyle t = TransformStyle.Translation;

            if (start == null || end == null) return new Transform(Matrix4d.IdentityMatrix(), t);
            return new Transform(Matrix4d.TranslationMatrix(end.pos - start.pos), t);
        }

        /// <summary>
        /// Hides the base method and keeps start, so the next drag still measures from the same
        /// anchor.
        /// </summary>
        public void ReleaseMetaphorPoints()
        {
            end = null;
        }

        /// <summary>
        /// Recomputes the arrow's two end points from the current center; call it after center
        /// moves.
        /// </summary>
        public void Update()
        {
            points[0] = center.pos;
            points[1] = center.pos + axis * length;
        }
    }

    /// <summary>
    /// Groups translation arrows around a shared center, moving them together. Mirrored partner
    /// groups follow through SymmetryPropagate.
    /// </summary>
    public class BendingMetaphor
    {
        /// <summary>
        /// Marks a partner already moved during propagation so it is not moved twice; this class
        /// sets it but never clears it.
        /// </summary>
        public bool symmetryupdated = false;
        public Vector3d trans;

        public Point3 center;

        public int index = -1; // only used for self metaphor
        public List<BendingMetaphor> symmetries = new List<BendingMetaphor>();
        /// <summary>
        /// Parallel to symmetries: entry i is the Symmetry used for partner i, so the two lists
        /// must stay the same length and order.
        /// </summary>
        public List<Symmetry> symmetryelements = new List<Symmetry>();

        public List<TranslationMetaphor> metaphors = new List<TranslationMetaphor>();

        public BendingMetaphor(Vector3d center)
        {
            this.center = new Point3(center);
        }

        public BendingMetaphor(int index, Vector3d center)
        {
            this.index = index;
            this.center = new Point3(center);
        }

        public void AddMetaphor(TranslationMetaphor mtphor)
        {
            metaphors.Add(mtphor);
        }

        public void RemoveAllMetaphors()
        {
            metaphors.Clear();
        }

        /// <summary>
        /// The offset is absolute from oldpos, not cumulative; calling twice with (1,0,0) leaves
        /// center at oldpos + (1,0,0). trans is kept for SymmetryPropagate.
        /// </summary>
        public void Translate(Vector3d t)
        {
            trans = t;

            center.pos = center.oldpos + t;

            foreach (TranslationMetaphor arrow in metaphors)
                arrow.center.pos = arrow.center.oldpos + t;
        }

        /// <summary>
        /// Mirrors this group's trans across each partner's symmetry axis and moves the partners.
        /// It does not go on to the partners' own partners.
        /// </summary>
        public void SymmetryPropagate()
        {
            int pp = 0;
            foreach (BendingMetaphor mtr in symmetries)
            {
                Symmetry sym = symmetryelements[pp++];
                if (!mtr.symmetryupdated)
                {
                    mtr.symmetryupdated = true;

                    Vector3d tt = ImageManipulator.GetMirrorSymmetryVector(this.trans, sym.axis);
                    mtr.Translate(tt);
                }
            }
        }

        /// <summary>
        /// Commits the move: oldpos takes the current position so the next Translate starts from
        /// here. Each arrow's start is re-anchored at its center and its end points are redrawn.
        /// start must be non-null; the base ReleaseMetaphorPoints would have nulled it.
        /// </summary>
        public void TranslateUpdate()
        {
            center.UpdateOldPos();
            foreach (TranslationMetaphor arrow in metaphors)
            {
                arrow.center.UpdateOldPos();
                arrow.start.pos = arrow.center.pos;
                arrow.Update();
            }
        }
    }

    /// <summary>
    /// Like BendingMetaphor but without symmetry, moving both translation arrows and rotation rings
    /// with the center.
    /// </summary>
    public class RigidTransMetaphor
    {
        public Point3 center;
        public List<TranslationMetaphor> transmetaphors = new List<TranslationMetaphor>();
        public List<RotationMetaphor> rotatmetaphors = new List<RotationMetaphor>();

        public RigidTransMetaphor(Vector3d center)
        {
            this.center = new Point3(center);
        }

        public void AddMetaphor(TranslationMetaphor mtphor)
        {
            transmetaphors.Add(mtphor);
        }

        public void AddMetaphor(RotationMetaphor mtphor)
        {
            rotatmetaphors.Add(mtphor);
        }

        /// <summary>
        /// Each offset is taken from oldpos, so the whole group moves rigidly by t.
        /// </summary>
        public void Translate(Vector3d t)
        {
            center.pos = center.oldpos + t;
            foreach (TranslationMetaphor arrow in transmetaphors)
                arrow.center.pos = arrow.center.oldpos + t;

            foreach (RotationMetaphor arrow in rotatmetaphors)
                arrow.center.pos = arrow.center.oldpos + t;
        }

        /// <summary>
        /// The rotation handles need start assigned before this runs, because their constructor
        /// leaves it null; the ring is rebuilt around the committed center.
        /// </summary>
        public void TranslateUpdate()
        {
            center.UpdateOldPos();
            foreach (TranslationMetaphor arrow in transmetaphors)
            {
                arrow.center.UpdateOldPos();
                arrow.start.pos = arrow.center.pos;
                arrow.Update();
            }

            foreach (RotationMetaphor arrow in rotatmetaphors)
            {
                arrow.center.UpdateOldPos();
                arrow.start.pos = arrow.center.pos;
                arrow.Compute();
            }
        }
    }

    /// <summary>
    /// Nodes of type 0 are polygon corners and nodes of type 1 are inserted on the outline. Outer
    /// edges form the boundary and inner edges join inserted nodes.
    /// </summary>
    public class RegionGraph
    {
        public class RNode
        {
            public Point3 point;
            public int type;

            public bool visited;

            public List<RNode> adjnodes;

            /// <summary>
            /// adjnodes is created lazily, so a node that never received an edge has a null list;
            /// duplicate neighbours are ignored.
            /// </summary>
            public void AddNeighbor(RNode another)
            {
                if (adjnodes == null) adjnodes = new List<RNode>();
                if (!adjnodes.Contains(another)) adjnodes.Add(another);
            }

            public void RemoveNeighbor(RNode another)
            {
                adjnodes.Remove(another);
            }

            public RNode(Point3 p, int t)
            {
                type = t;
                point = p;
            }
        }

        public class REdge
        {
            public RNode node1;
            public RNode node2;

            /// <summary>
            /// An edge links its two nodes to each other as it is built.
            /// </summary>
            public REdge(RNode n1, RNode n2)
            {
                node1 = n1;
                node2 = n2;

                node1.AddNeighbor(node2);
                node2.AddNeighbor(node1);
            }
        }

        public List<RNode> nodes = new List<RNode>();
        public List<REdge> outeredges = new List<REdge>();
        public List<REdge> inneredges = new List<REdge>();

        public REdge selectededge;

        public RegionGraph()
        {

        }

        public void CreateNode(Point3 p, int t)
        {
            nodes.Add(new RNode(p, t));
        }

        public void CreateOuterEdge(RNode n1, RNode n2)
        {
            outeredges.Add(new REdge(n1, n2));
        }

        public void CreateInnerEdge(RNode n1, RNode n2)
        {
            inneredges.Add(new REdge(n1, n2));
        }

        public void RemoveOuterEdge(REdge e)
        {
            e.node1.RemoveNeighbor(e.node2);
            e.node2.RemoveNeighbor(e.node1);

            outeredges.Remove(e);
        }

        public void RemoveInnerEdge(REdge e)
        {
            e.node1.RemoveNeighbor(e.node2);
            e.node2.RemoveNeighbor(e.node1);

            inneredges.Remove(e);
        }

        /// <summary>
        /// Reads nodes[i] from zero, so it expects nodes to start empty. Four corners give the
        /// closed ring 0-1, 1-2, 2-3, 3-0.
        /// </summary>
        public void CreateOuterGraph(Polygon plg)
        {
            int pnum = plg.points3.Count;
            for (int i = 0; i < pnum; i++)
                CreateNode(plg.points3[i], 0);

            for (int i = 0; i < pnum; i++)
            {
                RNode n1 = nodes[i];
                RNode n2 = nodes[(i + 1) % pnum];

                CreateOuterEdge(n1, n2);
            }
        }

        /// <summary>
        /// Returns the closest point on the nearest outer edge, or null when there are none. parm
        /// is the position along the segment: 0.25 lies a quarter of the way from p1 to p2. That
        /// edge is remembered in selectededge for InsertOuterNode.
        /// </summary>
        public Point3 GetOuterEdgePoint(Vector3d p)
        {
            double mind = double.MaxValue;
            Point3 ret = null;
            foreach (REdge e in outeredges)
            {
                Vector3d p1 = e.node1.point.pos;
                Vector3d p2 = e.node2.point.pos;

                double parm;
                double d = ImageManipulator.Distance2LineSegment(p, p1, p2, out parm);

                if (d < mind)
                {
                    selectededge = e;
                    ret = new Point3(p1 * (1 - parm) + p2 * parm);

                    mind = d;
                }
            }

            return ret;
        }

        /// <summary>
        /// Must follow GetOuterEdgePoint, which picks the edge. The edge is split around the node,
        /// but a half whose old end node is type 1 is not recreated. selectededge is cleared, so a
        /// repeat call does nothing until a new edge is picked.
        /// </summary>
        public void InsertOuterNode(RNode node)
        {
            if (selectededge == null) return;

            REdge oldedge = selectededge;

            node.type = 1;
            nodes.Add(node);

            RemoveOuterEdge(oldedge);

            if (oldedge.node1.type != 1)
                CreateOuterEdge(oldedge.node1, node);

            if (oldedge.node2.type != 1)
                CreateOuterEdge(node, oldedge.node2);

            selectededge = null; // clear this state
        }

        /// <summary>
        /// Step 1 starts at the first type-1 node and repeatedly takes the first unvisited
        /// neighbour whose type is not 0, giving one ordered chain, lp. Step 2 walks from each
        /// boundary type-1 node through type-0 corners to another type-1 node and closes the loop
        /// through lp. lp itself is added last.
        /// </summary>
        public List<List<Point3>> GetOutLoops()
        {
            // STEP 1: traverse graph to get a loop
            List<RNode> lp = new List<RNode>();
            foreach (RNode nd in nodes)
            {
                if (nd.type == 1)
                {
                    Queue<RNode> q = new Queue<RNode>();
                    q.Enqueue(nd);
                    nd.visited = true;
                    lp.Add(nd);

                    while (q.Count > 0)
                    {
                        RNode cur = q.Dequeue();
                        foreach (RNode n in cur.adjnodes)
                        {
                            if (!n.visited && n.type != 0)
                            {
                                q.Enqueue(n);
                                n.visited = true;
                                lp.Add(n);
                                break;
                            }
                        }
                    }

                    break;
                }
            }

            // Clearing the chain's flags lets step 2 start from these nodes again.
            foreach (RNode nd in lp)
                nd.visited = false;

            // STEP 2: traverse to get other loops
            List<List<Point3>> loops = new List<List<Point3>>();
            foreach (RNode nd in nodes)
            {
                if (nd.type == 1)
                {
                    bool border = false;
                    foreach (RNode n in nd.adjnodes)
                    {
                        if (n.type != 1)
                        {
                            border = true;
                            break;
                        }
                    }

                    // A type-1 node with a neighbour of another type lies where inserted nodes
                    // meet the outline.
                    if (border) // boundary node
                    {
                        // compute shortest path
                        Queue<RNode> q = new Queue<RNode>();
                        q.Enqueue(nd);

                        List<RNode> path = new List<RNode>();
                        path.Add(nd);
                        nd.visited = true;

                        bool find = false;
                        while (q.Count() > 0 && !find)
                        {
                            RNode cur = q.Dequeue();
                            foreach (RNode n in cur.adjnodes)
                            {
                                if (!n.visited)
                                {
                                    // Taking only the first qualifying neighbour keeps the walk a
                                    // single chain along the corners, ending at another type-1
                                    // node.
                                    if (n.type == 0)
                                    {
                                        q.Enqueue(n);
                                        path.Add(n);
                                        n.visited = true;
                                        break;
                                    }
                                    else if (n.type == 1 && path.Count > 1)
                                    {
                                        find = true;
                                        path.Add(n);
                                        break;
                                    }
                                }
                            }
                        }

                        // compute path
                        int lnum = lp.Count;
                        int ip1 = lp.IndexOf(path[0]);
                        int ip2 = lp.IndexOf(path[path.Count - 1]);

                        // Only the two end nodes are cleared. Corners visited here stay flagged,
                        // so later walks, and later calls, do not reuse them.
                        path[0].visited = path[path.Count - 1].visited = false;

                        List<List<RNode>> pths = new List<List<RNode>>();
                        // Tries both directions around lp from the end node back to the start
                        // node. A direction is dropped if a type-1 node lies between them.
                        for (int ii = 0; ii < 2; ii++)
                        {
                            int sign = ii == 0 ? 1 : -1;
                            bool nopath = false;
                            int idx = (ip2 + sign + lnum) % lnum;
                            while (idx != ip1)
                            {
                                if (lp[idx].type == 1)
                                {
                                    nopath = true;
                                    break;
                                }
                                idx = (idx + sign + lnum) % lnum;
                            }

                            if (!nopath)
                            {
                                List<RNode> path1 = new List<RNode>();
                                idx = (ip2 + sign + lnum) % lnum;
                                while (idx != ip1)
                                {
                                    path1.Add(lp[idx]);
                                    idx = (idx + sign + lnum) % lnum;
                                }

                                pths.Add(path1);
                            }
                        }

                        List<RNode> ttpt = null;
                        int tnum = 0;
                        // Keeps the longer surviving direction; on a tie the forward one wins,
                        // because the comparison is strict.
                        foreach (List<RNode> t in pths)
                        {
                            if (tnum < t.Count)
                            {
                                ttpt = t;
                                tnum = t.Count;
                            }
                        }

                        if (ttpt != null) path.AddRange(ttpt);

                        // Paths with fewer than three points do not form a region and are skipped.
                        if (path.Count >= 3)
                        {
                            List<Point3> plg = new List<Point3>();
                            foreach (RNode n in path)
                                plg.Add(n.point);

                            loops.Add(plg);
                        }
                    }
                }
            }

            // push self at the end
            List<Point3> l = new List<Point3>();
            foreach (RNode node in lp)
                l.Add(node.point);
            loops.Add(l);

            return loops;
        }
    }

    /// <summary>
    /// getValue is the Catmull-Rom form: x = 0 gives p[1] and x = 1 gives p[2], with p[0] and p[3]
    /// shaping the slope. For p = {0,1,2,3} and x = 0.5 it returns 1.5.
    /// </summary>
    public class CubicInterpolator
    {
        /**
         * p = f0   f1    f2    f3
           f0 f[0][0] f[1][0]   ..  ..
           f1  ..     ..        ..  ..
           f2  ..     ..        ..  ..
           f3  ..     ..        ..  ..
         * 
         * */
        /*
         * getValue(p, x) = f1   +     0.5 * x*(f2 - f0 + x*(2.0*f0 - 5.0*f1 + 4.0*f2 - f3 + x*(3.0*(f1 - f2) + f3 - f0)));
         */
        public static double getValue(double[] p, double x)
        {
            return p[1] + 0.5 * x * (p[2] - p[0] + x * (2.0 * p[0] - 5.0 * p[1] + 4.0 * p[2] - p[3] + x * (3.0 * (p[1] - p[2]) + p[3] - p[0])));
        }
    }

    /*
     * more simpler way
     * 
     */
    public class BicubicInterpolator : CubicInterpolator
    {   /*
        public method getValue stated below:
        
        f(x, y)  =
        
        f(0, 0) + f(0, 1)y + f(0, 2)y^2 + f(0, 3)y^3 +
        (f(1, 0) + f(1, 1)y + f(1, 2)y^2 + f(1, 3)y^3)x +
        (f(2, 0) + f(2, 1)y + f(2, 2)y^2 + f(2, 3)y^3)x^2 +
        (f(3, 0) + f(3, 1)y + f(3, 2)y^2 + f(3, 3)y^3)x^3
        * */
        private double[] arr = new double[4];
        /// <summary>
        /// Interpolates each row p[i] along y, then the four results along x, so the first index
        /// runs with x and the second with y. The arr field is reused on each call.
        /// </summary>
        public double getValue(double[][] p, double x, double y)
        {
            arr[0] = getValue(p[0], y);
            arr[1] = getValue(p[1], y);
            arr[2] = getValue(p[2], y);
            arr[3] = getValue(p[3], y);

            return getValue(arr, x);
        }


    }

    /*
     * To speed things up, you can separate the coefficients and calculate them separately
     */
    public class CachedBicubicInterpolator
    {
        private double a00, a01, a02, a03, a10, a11, a12, a13, a20, a21, a22, a23, a30, a31, a32, a33;

        /// <summary>
        /// Expands the same separable form into coefficients a_ij of x^i·y^j, so getValue only
        /// evaluates a polynomial. It must be called again whenever the 4×4 grid changes; until it
        /// is first called, all coefficients are zero. The first index runs with x, as a10 uses
        /// p[0][1] and p[2][1].
        /// </summary>
        public void updateCoefficients(double[][] p)
        {
            a00 = p[1][1];
            a01 = -.5 * p[1][0] + .5 * p[1][2];
            a02 = p[1][0] - 2.5 * p[1][1] + 2 * p[1][2] - .5 * p[1][3];
            a03 = -.5 * p[1][0] + 1.5 * p[1][1] - 1.5 * p[1][2] + .5 * p[1][3];
            a10 = -.5 * p[0][1] + .5 * p[2][1];
            a11 = .25 * p[0][0] - .25 * p[0][2] - .25 * p[2][0] + .25 * p[2][2];
            a12 = -.5 * p[0][0] + 1.25 * p[0][1] - p[0][2] + .25 * p[0][3] + .5 * p[2][0] - 1.25 * p[2][1] + p[2][2] - .25 * p[2][3];
            a13 = .25 * p[0][0] - .75 * p[0][1] + .75 * p[0][2] - .25 * p[0][3] - .25 * p[2][0] + .75 * p[2][1] - .75 * p[2][2] + .25 * p[2][3];
            a20 = p[0][1] - 2.5 * p[1][1] + 2 * p[2][1] - .5 * p[3][1];
            a21 = -.5 * p[0][0] + .5 * p[0][2] + 1.25 * p[1][0] - 1.25 * p[1][2] - p[2][0] + p[2][2] + .25 * p[3][0] - .25 * p[3][2];
            a22 = p[0][0] - 2.5 * p[0][1] + 2 * p[0][2] - .5 * p[0][3] - 2.5 * p[1][0] + 6.25 * p[1][1] - 5 * p[1][2] + 1.25 * p[1][3] + 2 * p[2][0] - 5 * p[2][1] + 4 * p[2][2] - p[2][3] - .5 * p[3][0] + 1.25 * p[3][1] - p[3][2] + .25 * p[3][3];
            a23 = -.5 * p[0][0] + 1.5 * p[0][1] - 1.5 * p[0][2] + .5 * p[0][3] + 1.25 * p[1][0] - 3.75 * p[1][1] + 3.75 * p[1][2] - 1.25 * p[1][3] - p[2][0] + 3 * p[2][1] - 3 * p[2][2] + p[2][3] + .25 * p[3][0] - .75 * p[3][1] + .75 * p[3][2] - .25 * p[3][3];
            a30 = -.5 * p[0][1] + 1.5 * p[1][1] - 1.5 * p[2][1] + .5 * p[3][1];
            a31 = .25 * p[0][0] - .25 * p[0][2] - .75 * p[1][0] + .75 * p[1][2] + .75 * p[2][0] - .75 * p[2][2] - .25 * p[3][0] + .25 * p[3][2];
            a32 = -.5 * p[0][0] + 1.25 * p[0][1] - p[0][2] + .25 * p[0][3] + 1.5 * p[1][0] - 3.75 * p[1][1] + 3 * p[1][2] - .75 * p[1][3] - 1.5 * p[2][0] + 3.75 * p[2][1] - 3 * p[2][2] + .75 * p[2][3] + .5 * p[3][0] - 1.25 * p[3][1] + p[3][2] - .25 * p[3][3];
            a33 = .25 * p[0][0] - .75 * p[0][1] + .75 * p[0][2] - .25 * p[0][3] - .75 * p[1][0] + 2.25 * p[1][1] - 2.25 * p[1][2] + .75 * p[1][3] + .75 * p[2][0] - 2.25 * p[2][1] + 2.25 * p[2][2] - .75 * p[2][3] - .25 * p[3][0] + .75 * p[3][1] - .75 * p[3][2] + .25 * p[3][3];
        }

        /// <summary>
        /// x and y in [0,1] span the cell from p[1][1], which (0,0) returns, to p[2][2].
        /// </summary>
        public double getValue(double x, double y)
        {
            double x2 = x * x;
            double x3 = x2 * x;
            double y2 = y * y;
            double y3 = y2 * y;
            return (a00 + a01 * y + a02 * y2 + a03 * y3) +
                    (a10 + a11 * y + a12 * y2 + a13 * y3) * x +
                    (a20 + a21 * y + a22 * y2 + a23 * y3) * x2 +
                    (a30 + a31 * y + a32 * y2 + a33 * y3) * x3;
        }
    }


}
