/*
 * Editable shapes that store a few parameters and rebuild from them two lists: curvePoints, the
 * sampled outline, and controlPoints, the handles the user drags. GetCurvePoints regenerates both
 * lists from the parameters. Update(displacement) takes the selected handle's stored position
 * (selectedControlPointPos) plus the displacement, derives new parameters from that point and
 * regenerates the lists. The displacement is therefore an offset from that stored position, not
 * from the handle's current one. Update does nothing while selectedControlPointIndex is -1.
 * Circle, ellipse and rectangle reuse sampled points as handles; the polyline and spline keep
 * their own handle list and build the samples from it.
 */
using System;
using System.Collections.Generic;
using MyGeometry;

namespace melreBex
{
    public abstract class Curve
    {
        public CurveStyle type;
        public bool isClosed = false;
        public List<CurvePoint> curvePoints;
        public List<CurvePoint> controlPoints;
        /// <summary>
        /// the handle being dragged, -1 for none; selectedControlPointPos is where it was when the
        /// drag began
        /// </summary>
        public int selectedControlPointIndex = -1;
        public Vector2d selectedControlPointPos;

        public abstract void GetCurvePoints();

        public abstract void Update(Vector2d displacement);
    }

    public class Circle : Curve
    {
        public double radius;
        public Vector2d center;
        public int numofPoints;
        /// <summary>
        /// slices must be at least 4: with fewer, segSide is 0 and the i % segSide test in
        /// GetCurvePoints throws DivideByZeroException.
        /// </summary>
        public Circle(Vector2d c, double r, int slices)
        {
            type = CurveStyle.circle;
            center = c;
            radius = r;
            numofPoints = slices;
            isClosed = true;
            GetCurvePoints();
        }

        /// <summary>
        /// Moves the existing points in place instead of rebuilding them, so curvePoints must
        /// already hold numofPoints entries. The control points are the same objects, so they move
        /// as well.
        /// </summary>
        public void Update(Vector2d c, double r)
        {
            center = c;
            radius = r;
            double deltaAngle = Math.PI * 2.0f / numofPoints;
            int segSide = numofPoints / 4;
            for(int i = 0; i < numofPoints; i++)
            {
                double angle = i * deltaAngle;
                double xStep = radius * Math.Cos(angle);
                double yStep = radius * Math.Sin(angle);
                Vector2d pos = center + new Vector2d(xStep, yStep);
                curvePoints[i].pos = pos;
            }
        }

        public override void GetCurvePoints()
        {
            curvePoints = new List<CurvePoint>();
            controlPoints = new List<CurvePoint>();
            double deltaAngle = Math.PI * 2.0f / numofPoints;
            int segSide = numofPoints / 4;
            for (int i = 0; i < numofPoints; i++)
            {
                double angle = i * deltaAngle;
                double xStep = radius * Math.Cos(angle);
                double yStep = radius * Math.Sin(angle);
                Vector2d pos = center + new Vector2d(xStep, yStep);
                CurvePoint point = new CurvePoint(pos, i);
                curvePoints.Add(point);
                // Every segSide-th sample becomes a handle. For 16 slices these are i = 0, 4, 8
                // and 12, at angles 0, π/2, π and 3π/2. If slices is not a multiple of 4 there are
                // more than four handles (10 slices gives 5).
                if (i % segSide == 0)
                {
                    controlPoints.Add(point);
                }
            }
        }

        public override void Update(Vector2d displacement)
        {
            if(selectedControlPointIndex == -1)
            {
                return;
            }
            Vector2d selectedPoint = new Vector2d(selectedControlPointPos.x, selectedControlPointPos.y);
            // Handles 0 and 2 lie on the horizontal axis, so only the x part of the drag counts
            // for them; the others use only y. For example, centre (0,0), handle 0 at (10,0)
            // dragged by (5,3) gives (15,0) and radius 15.
            if (selectedControlPointIndex == 0 || selectedControlPointIndex == 2)
            {
                selectedPoint.x += displacement.x;                
            }
            else
            {
                selectedPoint.y += displacement.y;
            }
            radius = (selectedPoint - center).Length();
            // Rebuilds both lists, so any earlier CurvePoint references become stale.
            GetCurvePoints();
        }

    }

    public class Ellipse : Curve
    {
        public double xRadius;
        public double yRadius;
        public Vector2d center;
        public int numofPoints;
        public Ellipse(Vector2d c, double rx, double ry, int slices)
        {
            type = CurveStyle.ellipse;
            center = c;
            xRadius = rx;
            yRadius = ry;
            numofPoints = slices;
            isClosed = true;
            GetCurvePoints();
        }

        public override void GetCurvePoints()
        {
            curvePoints = new List<CurvePoint>();
            controlPoints = new List<CurvePoint>();
            double deltaAngle = Math.PI * 2.0f / numofPoints;
            int segSide = numofPoints / 4;
            for (int i = 0; i < numofPoints; i++)
            {
                double angle = i * deltaAngle;
                double xStep = xRadius * Math.Cos(angle);
                // The same angular sampling as Circle, with separate radii per axis, so handles 0
                // and 2 sit at the ends of the x axis and 1 and 3 at the ends of the y axis.
                double yStep = yRadius * Math.Sin(angle);
                Vector2d pos = center + new Vector2d(xStep, yStep);
                CurvePoint point = new CurvePoint(pos, i);
                curvePoints.Add(point);
                if (i % segSide == 0)
                {
                    controlPoints.Add(point);
                }
            }
        }

        public override void Update(Vector2d displacement)
        {
            if (selectedControlPointIndex == -1)
            {
                return;
            }
            Vector2d selectedPoint = new Vector2d(selectedControlPointPos.x, selectedControlPointPos.y);
            if (selectedControlPointIndex == 0 || selectedControlPointIndex == 2)
            {
                selectedPoint.x += displacement.x;
                // Only the radius on the dragged handle's axis changes; the other radius is kept.
                xRadius = (selectedPoint - center).Length();
            }
            else
            {
                selectedPoint.y += displacement.y;
                yRadius = (selectedPoint - center).Length();
            }
            
            GetCurvePoints();
        }

    }

    public class Rect : Curve
    {
        public double xLen;
        public double yLen;
        public Vector2d center;
        public int numofPoints;
        public Rect(Vector2d c, double rx, double ry, int slices)
        {
            type = CurveStyle.rectangle;
            center = c;
            xLen = rx;
            yLen = ry;
            numofPoints = slices;
            isClosed = true;
            GetCurvePoints();
        }

        public override void GetCurvePoints()
        {
            curvePoints = new List<CurvePoint>();
            controlPoints = new List<CurvePoint>();
            int segSide = numofPoints / 4;
            double cx = center.x;
            double cy = center.y;
            // Corners in order (-x,-y), (+x,-y), (+x,+y), (-x,+y) from the centre, so the corner
            // opposite index k is (k + 2) % 4.
            Vector2d[] cpts = new Vector2d[4]{
                new Vector2d(cx - (xLen / 2.0),cy - (yLen / 2.0)),
                new Vector2d(cx + (xLen / 2.0),cy - (yLen / 2.0)),
                new Vector2d(cx + (xLen / 2.0),cy + (yLen / 2.0)),
                new Vector2d(cx - (xLen / 2.0),cy + (yLen / 2.0))};
            int nowid = 0;
            for(int i = 0; i < 4; i++)
            {
                Vector2d p0 = cpts[i];
                Vector2d p1 = cpts[(i + 1) % 4];
                // Each edge gets segSide samples starting at its first corner; the closing corner
                // is left to the next edge. For 8 slices, segSide 2 gives each corner and each
                // edge midpoint, 8 points in all. The total is 4 * segSide, so slices that are not
                // a multiple of 4 lose points, and slices below 4 give no points or handles at
                // all.
                double step = 1.0 / segSide;
                for(int j = 0; j < segSide; j++)
                {
                    double k = j * step;
                    Vector2d pos = (p0 * (1.0 - k) + p1 * k);
                    CurvePoint point = new CurvePoint(pos, nowid++);
                    curvePoints.Add(point);
                    // Only the first sample of each edge, the corner, becomes a handle, so there
                    // are always exactly four handles when segSide is at least 1.
                    if (j == 0)
                    {
                        controlPoints.Add(point);
                    }
                }
            }

            
        }

        public override void Update(Vector2d displacement)
        {
            if (selectedControlPointIndex == -1)
            {
                return;
            }
            Vector2d selectedPoint = new Vector2d(selectedControlPointPos.x, selectedControlPointPos.y);
            selectedPoint += displacement;
            //Update points
            Vector2d oppositePoint = controlPoints[(selectedControlPointIndex + 2) % 4].pos;
            center = (oppositePoint + selectedPoint) / 2.0;
            xLen = 2.0 * Math.Abs(((selectedPoint - center).x));
            // Abs keeps the lengths positive when the drag crosses the opposite corner.
            // GetCurvePoints then reorders the corners, so the handle indices may change.
            yLen = 2.0 * Math.Abs(((selectedPoint - center).y));
            GetCurvePoints();
        }

    }

    public class PolyLine : Curve
    {
        public int numofPoints;
        /// <summary>
        /// Number of samples per segment; changing it through SetSubdivisionLevel takes effect only
        /// at the next GetCurvePoints.
        /// </summary>
        public int subdivisionLevel = 8;
        public PolyLine(List<Vector2d> inputPoints)
        {
            type = CurveStyle.polyline;
            controlPoints = new List<CurvePoint>();
            foreach (Vector2d p in inputPoints)
            {
                controlPoints.Add(new CurvePoint(p));
            }
            GetCurvePoints();
        }

        public void SetSubdivisionLevel(int level)
        {
            subdivisionLevel = level;
        }

        public override void GetCurvePoints()
        {
            curvePoints = new List<CurvePoint>();
            int cpCount = controlPoints.Count;
            //If closed curve, add the line between first & last point
            int looptimes = isClosed == true ? cpCount : cpCount - 1;

            for (int i = 0; i < looptimes; i++)
            {
                Vector2d p0 = controlPoints[i].pos;
                Vector2d p1 = controlPoints[(i + 1) % cpCount].pos;
                double step = 1.0 / subdivisionLevel;
                // Samples start at p0 and stop short of p1, which the next segment starts with; an
                // open curve's last handle is added after the loop.
                for(int j = 0; j < subdivisionLevel; j++)
                {
                    double ratio = step * j;
                    Vector2d pos = p0 * (1 - ratio) + p1 * ratio;
                    // The id is the segment number, so all samples of one segment share the same
                    // index.
                    curvePoints.Add(new CurvePoint(pos, i));
                }
            }
            if (!isClosed && cpCount > 1)
            {
                curvePoints.Add(new CurvePoint(controlPoints[cpCount - 1].pos, cpCount - 2));
            }

            numofPoints = curvePoints.Count;
        }


        public override void Update(Vector2d displacement)
        {
            if(selectedControlPointIndex == -1)
            {
                return;
            }
            Vector2d oldPos = new Vector2d(selectedControlPointPos.x, selectedControlPointPos.y);
            oldPos += displacement;
            // Unlike the shapes above, the handle itself moves, and the samples are rebuilt from
            // the handles.
            controlPoints[selectedControlPointIndex].pos = oldPos;
            GetCurvePoints();
        }

    }

    public class CubicSpline : Curve
    {
        public int numofPoints;
        public int subdivisionLevel = 8;
        public CubicSpline(List<Vector2d> ctrlPoints)
        {
            type =CurveStyle.cubicspline;
            controlPoints = new List<CurvePoint>();
            foreach (Vector2d p in ctrlPoints)
            {
                controlPoints.Add(new CurvePoint(p));
            }
            isClosed = false;
            GetCurvePoints();
        }

        public CubicSpline(List<Vector2d> ctrlPoints, int subdivLevel)
        {
            type = CurveStyle.cubicspline;
            // Set before GetCurvePoints so that the first sampling already uses this level.
            subdivisionLevel = subdivLevel;
            controlPoints = new List<CurvePoint>();
            foreach (Vector2d p in ctrlPoints)
            {
                controlPoints.Add(new CurvePoint(p));
            }
            isClosed = false;
            GetCurvePoints();
        }

        public void SetSubdivisionLevel(int level)
        {
            subdivisionLevel = level;
        }

        public override void GetCurvePoints()
        {
            int cpCount = controlPoints.Count;
            Vector2d[] ctrlPoints = new Vector2d[cpCount];
            for(int i = 0; i < cpCount; i++)
            {
                ctrlPoints[i] = controlPoints[i].pos;
            }
            CubicSplineFitter2d fitter = new CubicSplineFitter2d(ctrlPoints);
            // The number of samples comes from the fitter, and numofPoints is taken from it. Ids
            // are renumbered from 0 on every rebuild.
            Vector2d[] cpts = fitter.GetCurvePoints(subdivisionLevel);
            curvePoints = new List<CurvePoint>();
            int nowid = 0;
            foreach(Vector2d p in cpts)
            {
                curvePoints.Add(new CurvePoint(p, nowid++));
            }
            numofPoints = cpts.Length;
        }

        public override void Update(Vector2d displacement)
        {
            if (selectedControlPointIndex == -1)
            {
                return;
            }
            Vector2d oldPos = new Vector2d(selectedControlPointPos.x, selectedControlPointPos.y);
            oldPos += displacement;
            controlPoints[selectedControlPointIndex].pos = oldPos;
            this.GetCurvePoints();
        }

    }
}
