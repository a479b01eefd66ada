/*
 * Describes a contact between two graph nodes as a list of points with a box-center. It keeps a
 * copy of the original points and center so Reset can undo Transform. Transform changes the live
 * points in place and recomputes the center. CopyCenter makes the current center the one Reset
 * will restore.
 */
using System.Collections.Generic;
using MyGeometry;

namespace IsolineSegmentation
{
    public class Slot
    {
        public Slot(ComponentGraphNode node1, ComponentGraphNode node2, List<Vector3d> spoints, int index)
        {
            this.start = node1;
            this.end = node2;
            // Stores the caller's list itself, so Transform also changes that list until Reset
            // replaces it. oldContactPoints is a separate copy.
            this.contactPoints = spoints;
            this.index = index;
            // The center must be computed before it is saved as oldcenter.
            this.ComputeCenter();
            this.oldContactPoints = new List<Vector3d>();
            this.oldContactPoints.AddRange(spoints);
            this.oldcenter = this.center;
        }

        /// <summary>
        /// Takes the midpoint of the points' bounding box, not their mean. Example: (0,0,0),
        /// (2,0,0) and (3,4,0) give (1.5,2,0). With no points, MaxValue and MinValue cancel and the
        /// center is the origin.
        /// </summary>
        public void ComputeCenter()
        {
            var vmax = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            var vmin = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            foreach (var v in this.contactPoints)
            {
                vmax = Vector3d.Max(vmax, v);
                vmin = Vector3d.Min(vmin, v);
            }
            this.center = (vmin + vmax) / 2;
        }

        /// <summary>
        /// Only the center becomes the new reset target. Reset still restores the original points.
        /// </summary>
        public void CopyCenter()
        {
            this.oldcenter = this.center;
        }

        public void Transform(Matrix4d tran)
        {
            for (int i = 0; i < this.contactPoints.Count; i++)
            {
                var p = this.contactPoints[i];
                // Uses w=1 so the matrix's translation part applies to each point.
                var pp = new Vector4d(p, 1);
                pp = tran * pp;
                this.contactPoints[i] = pp.XYZ();
            }
            this.ComputeCenter();
        }

        /// <summary>
        /// Builds a fresh list, so the slot no longer shares the caller's list. It also clears
        /// used.
        /// </summary>
        public void Reset()
        {
            this.contactPoints = new List<Vector3d>();
            this.contactPoints.AddRange(this.oldContactPoints);
            this.center = this.oldcenter;
            this.used = false;
        }

        public ComponentGraphNode start;
        public ComponentGraphNode end;
        public List<Vector3d> contactPoints;
        public List<Vector3d> oldContactPoints;
        public Vector3d center;
        public Vector3d oldcenter;
        public Slot symmetry;
        public Slot clonned;
        public bool modified;
        public bool issuperslot;
        public bool used;
        public int index = -1;
        public Functionality symmetrySupport = Functionality.none;
    }
}
