/*
 * Models a perspective room as a corner point O plus three vanishing points held in homogeneous
 * form in vp3, and derives the other image points from them by line intersections: X, Y and Z are
 * where lines from O toward each vanishing point meet an image border, and U, V, W and R follow
 * from further crossings. A layout is set up either from a PolyProxy's points, which back-computes
 * the vanishing points, or by Create, which takes vanishing points and viewport size and then
 * builds the calibrating line pairs. Mouse drags go through Update, which adds a total offset to
 * the dragged point's oldpos, so TranslateUpdate must snapshot positions between drags.
 * Calibration gestures move line endpoints; CalibratingAlign or CoCalibratingAlign re-intersect
 * them into vanishing points and GetRoom2DCoords reprojects the corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using melreBex;
namespace melreBex {
    public class RoomLayout {
        public PolyProxy box;
        /// <summary>
        /// Point being dragged; Update compares it by reference against O, Y and X, and any other
        /// non-null value is handled as a drag of Z.
        /// </summary>
        public Point2 currmovingpoint;
        /// <summary>
        /// Image size used to put X at x = 0 and Y and W at x = viewportwidth, and to test whether
        /// far-wall points are visible; the box constructor leaves both at 0.
        /// </summary>
        public double viewportwidth;
        public double viewportheight;

        /// <summary>
        /// Set to the viewport centre in Create and passed to CameraCalibrator when one vanishing
        /// point is refit from the other two.
        /// </summary>
        public MyGeometry.Vector2d principalpoint;
        /// <summary>
        /// O is corner
        /// </summary>
        public Point2 O;//corner
        /// <summary>
        /// X is left
        /// </summary>
        public Point2 X;//left
        /// <summary>
        /// Y is right
        /// </summary>
        public Point2 Y;//right
        /// <summary>
        /// Z is bottom
        /// </summary>
        public Point2 Z;//bottom
        /// <summary>
        /// U is height of left
        /// </summary>
        public Point2 U;
        /// <summary>
        /// V is height of right face
        /// </summary>
        public Point2 V;
        /// <summary>
        /// W is middle top corner
        /// </summary>
        public Point2 W;
        /// <summary>
        /// Homogeneous vanishing points: index 0 lies on the line O–X, 1 on O–Y and 2 on O–Z; the
        /// third coordinate is 1 whenever they are built from 2D vectors.
        /// </summary>
        public MyGeometry.Vector3d[] vp3 = new MyGeometry.Vector3d[3];
        public Point2 R;//middle height
        /// <summary>
        /// the guidance lines for calibrating
        /// </summary>
        public LineSegment[] calibratinglines;
        /// <summary>
        /// the index of dragged line segments
        /// </summary>
        public int oldcalibrateindex = -1;
        /// <summary>
        /// prevcalibrateindex is the pair handled by the last CoCalibratingAlign call and
        /// currcalibrateindex the pair dragged now, with -1 meaning none; pair i is
        /// calibratinglines 2i and 2i+1.
        /// </summary>
        public int prevcalibrateindex = -1;
        public int currcalibrateindex = -1;
        /// <summary>
        /// 0: left 1: right 2: middle
        /// </summary>
        public Quad[] quads = new Quad[3];
        /// <summary>
        /// Filled only by CreateWalls.
        /// </summary>
        public List<Wall> walls;
        public RoomLayout() {

        }
        /// <summary>
        /// Takes the eight corner points from the box by index, then recovers each vanishing point
        /// as the meeting of two image lines: the cross product of two homogeneous points is the
        /// line through them, and the cross product of two lines is their intersection.
        /// </summary>
        public RoomLayout(PolyProxy box) {
            this.box = box;
            this.X = box.points[0];
            this.O = box.points[1];
            this.Y = box.points[2];
            this.Z = box.points[5];
            this.U = box.points[4];
            this.V = box.points[6];
            this.W = box.points[3];
            this.R = box.points[7];
            MyGeometry.Vector3d V3d = new MyGeometry.Vector3d(V.pos, 1);
            MyGeometry.Vector3d Z3d = new MyGeometry.Vector3d(Z.pos, 1);
            MyGeometry.Vector3d Y3d = new MyGeometry.Vector3d(Y.pos, 1);


            MyGeometry.Vector3d O3r = new MyGeometry.Vector3d(O.pos, 1);
            MyGeometry.Vector3d U3d = new MyGeometry.Vector3d(U.pos, 1);
            MyGeometry.Vector3d X3d = new MyGeometry.Vector3d(X.pos, 1);

            MyGeometry.Vector3d V3r = new MyGeometry.Vector3d(V.pos, 1);
            MyGeometry.Vector3d O3gr = new MyGeometry.Vector3d(O.pos, 1);
            MyGeometry.Vector3d Y3r = new MyGeometry.Vector3d(Y.pos, 1);

            MyGeometry.Vector3d X3gr = new MyGeometry.Vector3d(X.pos, 1);
            MyGeometry.Vector3d V3gr = new MyGeometry.Vector3d(V.pos, 1);
            MyGeometry.Vector3d U3r = new MyGeometry.Vector3d(U.pos, 1);

            // vp1 is the meeting of lines Y–O and V–Z, vp0 of X–O and U–Z, and vp2 of Y–V and X–U.
            vp3[1] = Y3d.Cross(O3r).Cross(V3d.Cross(Z3d));
            vp3[1].HomogenousNormalize();
            vp3[0] = X3d.Cross(O3gr).Cross(U3d.Cross(Z3d));
            vp3[0].HomogenousNormalize();
            vp3[2] = Y3r.Cross(V3gr).Cross(X3gr.Cross(U3r));
            vp3[2].HomogenousNormalize();

            quads[0] = new Quad(O, Z, U, X);
            quads[1] = new Quad(Z, O, Y, V);
            quads[2] = new Quad(V, Y, W, R);
        }
        /// <summary>
        /// Create the walls from the faces of the box
        /// </summary>
        public void CreateWalls() {
            // Builds walls from box polygons 2, 3 and 4, each with two of the box's 3D points as
            // slotu and slotv; neighbouring walls share points 1 and 2, and box.points3 needs at
            // least four entries.
            walls = new List<Wall>();
            Wall wall = new Wall(box.polygons[2], 2);
            wall.slotu = box.points3[1];
            wall.slotv = box.points3[0];
            walls.Add(wall);
            wall = new Wall(box.polygons[3], 3);
            wall.slotu = box.points3[1];
            wall.slotv = box.points3[2];
            walls.Add(wall);
            wall = new Wall(box.polygons[4], 4);
            wall.slotu = box.points3[2];
            wall.slotv = box.points3[3];
            walls.Add(wall);
        }
        /// <summary>
        /// Create the three faces of the room
        /// </summary>
        /// <param name="o">corner</param>
        /// <param name="vx">left vanishing point</param>
        /// <param name="vy">right vanishing point</param>
        /// <param name="vz">z direction vanishing point</param>
        /// <param name="w">viewport width</param>
        /// <param name="h">viewport height</param>
        public void Create(MyGeometry.Vector2d o, MyGeometry.Vector2d vx, MyGeometry.Vector2d vy, MyGeometry.Vector2d vz, double w, double h) {
            //fix 3 vps
            vp3[0] = new MyGeometry.Vector3d(vx, 1);
            vp3[1] = new MyGeometry.Vector3d(vy, 1);
            vp3[2] = new MyGeometry.Vector3d(vz, 1);
            viewportwidth = w;
            viewportheight = h;
            // The principal point is taken as the image centre, e.g. (400, 300) for an 800 by 600
            // viewport.
            principalpoint = new MyGeometry.Vector2d(w / 2, h / 2);
            O = new Point2(o);
            // GetRoom2DCoords creates X, Y, Z, U and V here while they are null; W stays null, so
            // no far-wall quad exists until Update builds one.
            GetRoom2DCoords();
            quads[0] = new Quad(O, Z, U, X);
            quads[1] = new Quad(Z, O, Y, V);
            CreateCalibratingLines();
        }
        /// <summary>
        /// Create the gestural lines
        /// </summary>
        public void CreateCalibratingLines() {
            // Places two short guide segments per vanishing point around the viewport centre, each
            // starting at an anchor and running 100 pixels directly away from its vanishing point,
            // so it lies on a line through that point and intersecting a pair returns the point.
            MyGeometry.Vector2d vx = vp3[0].ToVector2d();
            MyGeometry.Vector2d vy = vp3[1].ToVector2d();
            MyGeometry.Vector2d vz = vp3[2].ToVector2d();
            double offset = 20;
            double radius = 100;
            double length = 100;
            MyGeometry.Vector2d cx = new MyGeometry.Vector2d(viewportwidth / 2, viewportheight / 2);
            // For an 800 by 600 viewport cx is (400, 300); the x pair starts at (300, 280) and
            // (300, 320), the y pair at (500, 280) and (500, 320), and the z pair at (380, 300)
            // and (420, 300).
            MyGeometry.Vector2d px = cx - new MyGeometry.Vector2d(radius, offset);
            MyGeometry.Vector2d py = cx + new MyGeometry.Vector2d(-radius, offset);
            MyGeometry.Vector2d xl = px - length * (vx - px).Normalize();
            MyGeometry.Vector2d yl = py - length * (vx - py).Normalize();
            MyGeometry.Vector2d vr = cx - new MyGeometry.Vector2d(-radius, offset);
            MyGeometry.Vector2d vyp = cx + new MyGeometry.Vector2d(radius, offset);
            MyGeometry.Vector2d xr = vr - length * (vy - vr).Normalize();
            MyGeometry.Vector2d yr = vyp - length * (vy - vyp).Normalize();
            MyGeometry.Vector2d cz = cx - new MyGeometry.Vector2d(offset, 0);
            MyGeometry.Vector2d pz = cx + new MyGeometry.Vector2d(offset, 0);
            MyGeometry.Vector2d xz = cz - length * (vz - cz).Normalize();
            MyGeometry.Vector2d yz = pz - length * (vz - pz).Normalize();
            // The last argument tags each segment with its vanishing point index, and the array
            // order puts the pair for vanishing point i at 2i and 2i+1, which UpdateVanishingPoint
            // relies on.
            LineSegment lxu = new LineSegment(new Point2(px), new Point2(xl), 0);
            LineSegment lxv = new LineSegment(new Point2(py), new Point2(yl), 0);
            LineSegment lyu = new LineSegment(new Point2(vr), new Point2(xr), 1);
            LineSegment lyv = new LineSegment(new Point2(vyp), new Point2(yr), 1);
            LineSegment lzu = new LineSegment(new Point2(cz), new Point2(xz), 2);
            LineSegment lzv = new LineSegment(new Point2(pz), new Point2(yz), 2);
            calibratinglines = new LineSegment[] { lxu, lxv, lyu, lyv, lzu, lzv };
        }
        /// <summary>
        /// Update the three faces of the room
        /// </summary>
        /// <param name="off">Mouse drag offset</param>
        public void Update(MyGeometry.Vector2d off) {
            // off is the total drag offset since the last TranslateUpdate, because each moved
            // point is set from its oldpos rather than its current pos.
            if (currmovingpoint == null) return;
            
            MyGeometry.Vector3d O3d = new MyGeometry.Vector3d(O.pos, 1);
            // Moving the corner slides X, Y and Z along their vanishing lines to the borders; for
            // a line (a, b, c), x = 0 gives y = -c/b, x = w gives y = -(a*w + c)/b and y = 0 gives
            // x = -c/a.
            if (currmovingpoint == O) {
                O.pos = O.oldpos + off;
                O3d = new MyGeometry.Vector3d(O.pos, 1);
                MyGeometry.Vector3d Oline1 = vp3[0].Cross(O3d);
                MyGeometry.Vector3d Oline2 = vp3[1].Cross(O3d);
                MyGeometry.Vector3d Oline3 = vp3[2].Cross(O3d);

                MyGeometry.Vector2d newX = new MyGeometry.Vector2d(0, -(Oline1.z / Oline1.y));
                MyGeometry.Vector2d newY = new MyGeometry.Vector2d(viewportwidth, -(Oline2.x * viewportwidth + Oline2.z) / Oline2.y);
                MyGeometry.Vector2d newZ = new MyGeometry.Vector2d(-(Oline3.z / Oline3.x), 0);

                X.pos = newX;
                Y.pos = newY;
                Z.pos = newZ;
            } else if (currmovingpoint == Y) {
                // Only the part of the offset along the O-to-vp1 direction is kept, so Y stays on
                // its vanishing line, with a horizontal fallback when vp1 is at infinity; e.g.
                // direction (1, 0) and offset (3, 4) move Y by (3, 0).
                MyGeometry.Vector2d asis_dir = (vp3[1].ToVector2d() - O.pos).Normalize();
                if (double.IsInfinity(Math.Abs(vp3[1].x))){ 
                    asis_dir = new MyGeometry.Vector2d(1, 0);
                }
                MyGeometry.Vector2d off_Asis = off.Dot(asis_dir) * asis_dir;
                Y.pos = Y.oldpos + off_Asis;
            } else if (currmovingpoint == X) {
                // Same projection for X toward vp0.
                MyGeometry.Vector2d asis_dir = (vp3[0].ToVector2d() - O.pos).Normalize();
                if (double.IsInfinity(Math.Abs(vp3[0].x))) { 
                    asis_dir = new MyGeometry.Vector2d(1, 0);
                }
                MyGeometry.Vector2d off_Asis = off.Dot(asis_dir) * asis_dir;
                X.pos = X.oldpos + off_Asis;
            } else {
                // Any other dragged point moves Z toward vp2, falling back to vertical when vp2.y
                // is infinite.
                MyGeometry.Vector2d asis_dir = (vp3[2].ToVector2d() - O.pos).Normalize();
                if (double.IsInfinity(Math.Abs(vp3[2].y))) {
                    asis_dir = new MyGeometry.Vector2d(0, 1);
                }
                MyGeometry.Vector2d off_Asis = off.Dot(asis_dir) * asis_dir;
                Z.pos = Z.oldpos + off_Asis;
            }
            MyGeometry.Vector3d X3d = new MyGeometry.Vector3d(X.pos, 1);
            MyGeometry.Vector3d Z3d = new MyGeometry.Vector3d(Z.pos, 1);
            // U is where the line from X toward vp2 meets the line from Z toward vp0; V likewise
            // uses Y with vp2 and Z with vp1.
            MyGeometry.Vector3d line1 = X3d.Cross(vp3[2]);
            MyGeometry.Vector3d line2 = Z3d.Cross(vp3[0]);
            //downstair vanishing point
            MyGeometry.Vector3d newU_vp = line1.Cross(line2);
            newU_vp.HomogenousNormalize();

            MyGeometry.Vector3d Y3d = new MyGeometry.Vector3d(Y.pos, 1);
            MyGeometry.Vector3d line3 = Y3d.Cross(vp3[2]);
            MyGeometry.Vector3d line4 = Z3d.Cross(vp3[1]);
            //upstair vanishing point
            MyGeometry.Vector3d newV_vp = line3.Cross(line4);
            newV_vp.HomogenousNormalize();

            MyGeometry.Vector2d newU = newU_vp.ToVector2d();
            MyGeometry.Vector2d newV = newV_vp.ToVector2d();
            U.pos = newU;
            V.pos = newV;
            // Far-wall points are computed only while vp0 is left of the right border and strictly
            // between top and bottom, and V is left of the right border and below y = 0.
            if (vp3[0].x < viewportwidth && vp3[0].y > 0 && vp3[0].y < viewportheight) {
                if (newV.x < viewportwidth && newV.y > 0) {
                    MyGeometry.Vector3d line5 = vp3[0].Cross(new MyGeometry.Vector3d(Y.pos,1));
                    // W is where the line from vp0 through Y meets x = viewportwidth; R is where
                    // the line vp0–V meets the line from vp2 through W.
                    MyGeometry.Vector2d W_tmp = new MyGeometry.Vector2d(viewportwidth, -(line5.x * viewportwidth + line5.z) / line5.y);
                    MyGeometry.Vector3d line6 = vp3[0].Cross(newV_vp);
                    MyGeometry.Vector3d line7 = vp3[2].Cross(new MyGeometry.Vector3d(W_tmp, 1));
                    MyGeometry.Vector3d R_3d = line6.Cross(line7);
                    R_3d.HomogenousNormalize();
                    MyGeometry.Vector2d R_tmp = R_3d.ToVector2d();
                    // The first time this branch runs, W, R and the third quad are created; later
                    // calls move the same points in place so the quad follows them.
                    if (quads[2] == null) {
                        Point2 or = Y;
                        Point2 p3 = quads[1].points[3];
                        Point2 w_q = new Point2(W_tmp);
                        Point2 r_q = new Point2(R_tmp);
                        W = w_q;
                        R = r_q; 
                        quads[2] = new Quad(p3, or, w_q,r_q);
                    } else {
                        W.pos = W_tmp;
                        R.pos = R_tmp;
                    }
                }
            }
        }
        /// <summary>
        /// Commits current positions as oldpos for each point of the non-null quads and each
        /// calibrating line endpoint, so the next Update offsets start here; calibratinglines must
        /// already be set, as a foreach over a null array throws.
        /// </summary>
        public void TranslateUpdate() {
            foreach (Quad quad in quads) {
                if (quad != null)
                    foreach (Point2 p in quad.points) {
                        p.UpdateOldPos();
                    }
            }
            foreach (LineSegment line in calibratinglines) {
                line.u.UpdateOldPos();
                line.v.UpdateOldPos();
            }
        }
        /// <summary>
        /// Co-calibrate another vanishing point when one vanishing point changed
        /// </summary>
        public void CoCalibratingAlign() {
            //calculate the vanishing point according to calibrate index
            if (currcalibrateindex == -1)
                return;
            // On switching to another line pair, the pair handled before is remembered in
            // oldcalibrateindex and later used as the anchor.
            if (currcalibrateindex != prevcalibrateindex) {
                oldcalibrateindex = prevcalibrateindex;
            }
            UpdateVanishingPoint(currcalibrateindex);
            MyGeometry.Vector2d vpChanged = vp3[currcalibrateindex].ToVector2d();
            // By default the next vanishing point is held and the one after is refit; e.g.
            // dragging pair 1 first anchors vp2 and refits vp0.
            MyGeometry.Vector2d vpAnchor = vp3[(currcalibrateindex + 1) % 3].ToVector2d();
            int toFitIndex = (currcalibrateindex + 2) % 3;
            if (oldcalibrateindex != -1 && oldcalibrateindex != currcalibrateindex) {
                vpAnchor = vp3[oldcalibrateindex].ToVector2d();
                // Indices 0, 1 and 2 sum to 3, so this picks the one vanishing point that is
                // neither dragged nor anchor; e.g. current 0 and old 1 refit 2.
                toFitIndex = 3 - currcalibrateindex - oldcalibrateindex;
            }
            MyGeometry.Vector2d toFit = CameraCalibrator.ComputeTriangleV3(principalpoint,vpChanged, vpAnchor);
            // The refit point gets w = 1, and the corners are then reprojected from all three
            // vanishing points.
            vp3[toFitIndex] = new MyGeometry.Vector3d(toFit, 1);
            GetRoom2DCoords();
            prevcalibrateindex = currcalibrateindex;
        }
        /// <summary>
        /// Align the switched vanishing point according to the gestural lines
        /// </summary>
        public void CalibratingAlign() {
            if (currcalibrateindex == -1)
                return;
            // Only the dragged vanishing point changes here; the other two are kept.
            UpdateVanishingPoint(currcalibrateindex);
            GetRoom2DCoords();
        }
        /// <summary>
        /// translate the three vanishing points to two dimensional coordinates
        /// </summary>
        /// <returns></returns>
        public MyGeometry.Vector2d[] GetVps() {
            // A new array is built on each call; UpdateVps writes values back.
            return new MyGeometry.Vector2d[]{vp3[0].ToVector2d(),vp3[1].ToVector2d(),vp3[2].ToVector2d()};
        }
        /// <summary>
        /// Update vanishing points
        /// </summary>
        /// <param name="vps2"></param>
        public void UpdateVps(MyGeometry.Vector2d[] vps2) {
            // Replaces vp3 with a new array from three 2D points with w = 1, so vps2 needs at
            // least three entries, then reprojects the corners.
            vp3 = new MyGeometry.Vector3d[] { new MyGeometry.Vector3d(vps2[0], 1), new MyGeometry.Vector3d(vps2[1], 1), new MyGeometry.Vector3d(vps2[2], 1) };
            GetRoom2DCoords();
        }
        /// <summary>
        /// Update the vanishing points (or the directions)
        /// </summary>
        /// <param name="index"></param>
        private void UpdateVanishingPoint(int index) {
            // Segments 2*index and 2*index+1 give two lines whose cross product is their meeting
            // point, e.g. index 2 reads segments 4 and 5.
            int i = index * 2;
            MyGeometry.Vector3d ul = new MyGeometry.Vector3d(calibratinglines[i].u.pos, 1);
            MyGeometry.Vector3d vl = new MyGeometry.Vector3d(calibratinglines[i].v.pos, 1);

            MyGeometry.Vector3d ur = new MyGeometry.Vector3d(calibratinglines[i + 1].u.pos, 1);
            MyGeometry.Vector3d vr = new MyGeometry.Vector3d(calibratinglines[i + 1].v.pos, 1);
            vp3[index] = ul.Cross(vl).Cross(ur.Cross(vr)).HomogenousNormalize();
        }
        /// <summary>
        /// Calculate the room corner according to vps and origin point
        /// </summary>
        private void GetRoom2DCoords() {
            // Keeps O fixed and rebuilds X, Y, Z, U and V from vp3 with the same intersections as
            // Update, moving existing Point2 objects in place so the quads see the change and
            // creating them only when null.
            MyGeometry.Vector3d O3d = new MyGeometry.Vector3d(O.pos, 1);
            MyGeometry.Vector3d Oline1 = vp3[0].Cross(O3d);
            MyGeometry.Vector3d Oline2 = vp3[1].Cross(O3d);
            MyGeometry.Vector3d Oline3 = vp3[2].Cross(O3d);

            MyGeometry.Vector2d newX = new MyGeometry.Vector2d(0, -(Oline1.z / Oline1.y));
            MyGeometry.Vector2d newY = new MyGeometry.Vector2d(viewportwidth, -(Oline2.x * viewportwidth + Oline2.z) / Oline2.y);
            MyGeometry.Vector2d newZ = new MyGeometry.Vector2d(-(Oline3.z / Oline3.x), 0);

            MyGeometry.Vector3d X3d = new MyGeometry.Vector3d(newX, 1);
            MyGeometry.Vector3d Z3d = new MyGeometry.Vector3d(newZ, 1);
            MyGeometry.Vector3d line1 = X3d.Cross(vp3[2]);
            MyGeometry.Vector3d line2 = Z3d.Cross(vp3[0]);
            MyGeometry.Vector3d newU_vp = line1.Cross(line2);
            newU_vp.HomogenousNormalize();

            MyGeometry.Vector3d Y3d = new MyGeometry.Vector3d(newY, 1);
            MyGeometry.Vector3d line3 = Y3d.Cross(vp3[2]);
            MyGeometry.Vector3d line4 = Z3d.Cross(vp3[1]);
            MyGeometry.Vector3d newV_vp = line3.Cross(line4);
            newV_vp.HomogenousNormalize();

            MyGeometry.Vector2d newU = newU_vp.ToVector2d();
            MyGeometry.Vector2d newV = newV_vp.ToVector2d();

            if (X == null) X = new Point2(newX);
            else X.pos = newX;
            if (Y == null) Y = new Point2(newY);
            else Y.pos = newY;
            if (Z == null) Z = new Point2(newZ);
            else Z.pos = newZ;
            if (U == null) U = new Point2(newU);
            else U.pos = newU;
            if (V == null) V = new Point2(newV);
            else V.pos = newV;
            // W and R are moved only after Update has created them; here both sit on x =
            // viewportwidth, on the lines from vp0 through Y and through V.
            if (W != null) {
                MyGeometry.Vector3d line5 = vp3[0].Cross(new MyGeometry.Vector3d(newY, 1));
                MyGeometry.Vector3d line6 = vp3[0].Cross(newV_vp);
                W.pos = new MyGeometry.Vector2d(viewportwidth, -(line5.x * viewportwidth + line5.z) / line5.y);
                R.pos = new MyGeometry.Vector2d(viewportwidth, -(line6.x * viewportwidth + line6.z) / line6.y);
            }
        }
    }
}
