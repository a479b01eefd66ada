/*
 * Turns one photo and three vanishing points into a calibrated camera, a 3D room box and
 * user-sketched proxy objects, and maps mouse input onto them. The vanishing points in vp2d are
 * reordered by AlignVanishingIndex, then used for camera calibration, room layout creation, line
 * clustering and height sketching. CalibrateCamera must run before ComputeRoom3DBox,
 * CheckCalibarationError or any other call that uses cameracalibrator. Mouse handlers turn screen
 * positions into image coordinates through the shared imgpos and sacleRatio. Selection methods
 * fill shared fields (selectedpoint, selectedlinesegment, selectedroomcorner, selectedshape) that
 * the later drag, update and release methods read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

using Tao.OpenGl;
using Tao.Platform.Windows;

using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.UI;
using Emgu.CV.Util;

using MyGeometry;



namespace melreBex
{
    public partial class ImageManipulator : IDisposable
    {
        /// <summary>
        /// prepare labels for generating texture images, do this after texture mapping
        /// </summary>
        private void PrepareTexturemappingLabels()
        {
            /// get lines and generate labels
            newlabelmap = CalculateLabelmap();
            // polylabelmap keeps the labels as computed, before the floor filling and border
            // marking below change newlabelmap.
            polylabelmap = (int[,])newlabelmap.Clone();

            // Label of room box polygon 0, the face ComputeRoom3DBox gives normal (0,0,1); it
            // serves as the floor label here.
            int floordepthlabel = polyids[roomlayout.box.polygons[0]];
            
            Image<Gray, byte> ff = new Image<Gray, byte>(image.Size);
            for (int i = 0; i < ff.Rows; i++)
            {
                for (int j = 0; j < ff.Cols; j++)
                {
                    // Pixels the initial segmentation marks 0 take the floor label; every other
                    // pixel whose label is not the floor label is painted 255, so ff becomes a
                    // mask of the non-floor regions.
                    if (initialsegmap[i, j] == 0)
                    {
                        newlabelmap[i, j] = floordepthlabel;
                    }
                    else if(newlabelmap[i, j] != floordepthlabel) ff[i, j] = new Gray(255.0);
                }
            }

            // ff1 receives only the outlines of the non-floor regions, drawn at intensity 128 and
            // 2 pixels thick; the contour loop walks the top-level contours through HNext.
            Image<Gray, byte> ff1 = ff.CopyBlank();
            using (MemStorage storage = new MemStorage())
                for (Contour<System.Drawing.Point> contours = ff.FindContours(); contours != null; contours = contours.HNext)
                {
                    ff1.DrawPolyline(contours.ToArray(), true, new Gray(128.0), 2);
                }
            // Copies ff into ff1 using ff itself as the mask, so the white interiors overwrite the
            // inner half of each outline; 128 survives only on outline pixels lying just outside
            // the regions.
            ff.Copy(ff1, ff);

            // change 128 to -1, 
            for (int i = 0; i < ff1.Rows; i++)
            {
                for (int j = 0; j < ff1.Cols; j++)
                {
                    // That thin outer band is marked -1, meaning "no label yet", so the dilation
                    // below can fill it from neighbouring regions.
                    if (ff1[i, j].Intensity == 128.0)
                    {
                        newlabelmap[i, j] = -1;
                    }
                }
            }

            // Two passes, so the band can be filled at most two pixels deep; a -1 pixel with no
            // positively labelled neighbour in either pass keeps -1.
            int maxiternum = 2;
            while (maxiternum-- >0)
            {
                // Each pass reads from a snapshot, so a label spreads only one pixel per pass and
                // the scan order of rows does not let it run further.
                int[,] newlabelmapcpy = (int[,])newlabelmap.Clone();
                ///dilate, each "-1" pixel takes its neighbor's label
                for (int i = 0; i < ff1.Rows; i++)
                {
                    for (int j = 0; j < ff1.Cols; j++)
                    {
                        if (newlabelmapcpy[i, j] == -1)
                        {
                            int[] offsetx = new int[4] { -1, 0, 0, 1 };
                            int[] offsety = new int[4] { 0, -1, 1, 0 };
                            // Neighbours are tried in the order up, left, right, down; the first
                            // one with a label above 0 wins, so labels 0 and -1 never spread.
                            for (int k = 0; k < 4; k++)
                            {
                                int new_x = i + offsetx[k];
                                int new_y = j + offsety[k];
                                // Neighbours outside the image are skipped, so border pixels only
                                // look at the neighbours that exist.
                                if (new_x < 0 || new_x >= ff1.Rows || new_y < 0 || new_y >= ff1.Cols) continue;
                                if (newlabelmapcpy[new_x, new_y] > 0)
                                {
                                    newlabelmap[i, j] = newlabelmapcpy[new_x, new_y];
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        #region accessories
        public Image<Bgr, byte> Image
        {
            // Returns the working image instance that the other methods edit, not a copy.
            get { return image; }
        }

        /// <summary>
        /// Finds straight edge segments in the image and stores them in imglines, which
        /// ClusterImageLines reads afterwards.
        /// </summary>
        public void ComputeImgFeatureLines()
        {
            using (Image<Gray, byte> imggray = image.Convert<Gray, byte>())
            using (Image<Gray, byte> canny = new Image<Gray, byte>(imggray.Size))
            using (MemStorage storage = new MemStorage())
            {
                // Canny edge detection with hysteresis thresholds 80 and 200 and a 3x3 Sobel
                // aperture.
                CvInvoke.cvCanny(imggray, canny, 80, 200, 3/*aperture*/);
                // HoughLinesBinary returns one array of segments per channel; the edge image has a
                // single channel, so [0] holds all segments found.
                LineSegment2D[] lines = canny.HoughLinesBinary(
                   1, //Distance resolution in pixel-related units
                   Math.PI / 180.0, //Angle resolution measured in radians.
                   20, //threshold
                   15, //min Line width
                   2)[0]; //gap between lines

                ///remember all feature lines
                List<LineSegment> lst = new List<LineSegment>();
                foreach (LineSegment2D l in lines)
                {
                    lst.Add(new LineSegment(new Point2(Point2Vecter2d(l.P1)), new Point2(Point2Vecter2d(l.P2))));
                }
                // imglines is replaced on each call, so older lines are dropped.
                imglines = lst.ToArray();

                // The debug view draws the detected segments in red over the edge image in a
                // separate viewer window.
                if (debugshow)
                {
                    Image<Bgr, Byte> img = canny.Convert<Bgr, Byte>();
                    foreach (LineSegment2D line in lines)
                        img.Draw(line, new Bgr(Color.Red), 2);
                    ImageViewer imgview1 = new ImageViewer(img, "lines");
                    imgview1.Show();
                }
            }
        }

        /// <summary>
        /// Groups the segments in imglines by where their extensions meet the horizon, and stores
        /// the groups in imglineclusters.
        /// </summary>
        public void ClusterImageLines()
        {
            Vector2d vp0 = vp2d[0];
            Vector2d vp1 = vp2d[1];
            Vector3d vpv0 = new Vector3d(vp0, 1);
            Vector3d vpv1 = new Vector3d(vp1, 1);
            // With both vanishing points lifted to homogeneous form (x, y, 1), their cross product
            // is the horizon line through them.
            Vector3d horizon = vpv0.Cross(vpv1);
            
            ///compute vector slopes from fhc
            List<Vector2d> vectoredlines = new List<Vector2d>();           
            foreach (LineSegment line in imglines)
            {
                Vector3d linev0 = new Vector3d(line.u.pos, 1);
                Vector3d linev1 = new Vector3d(line.v.pos, 1);
                // The cross product of two homogeneous endpoints is the segment's full line;
                // crossing it with the horizon gives the point where that line meets the horizon,
                // so segments that head to the same vanishing point map to nearby points.
                Vector3d pvec = linev0.Cross(linev1);
                Vector3d ptd = horizon.Cross(pvec);
                ptd.HomogenousNormalize();
                vectoredlines.Add(ptd.ToVector2d());
            }

            /// clustering using mean shift
            List<VectorN> models = new List<VectorN>();
            foreach (Vector2d v in vectoredlines)
            {
                models.Add(new VectorN(v.ToArray()));
            }
            MeanShift ms = new MeanShift(models.ToArray());
            // Mean-shift bandwidth; a smaller value splits the horizon points into more, tighter
            // clusters.
            ms.H = 0.01;
            ms.FindModes();
            VectorN[] modes = ms.Modes;
            // ModeBasins groups the input points by the mode they converged to, which gives one
            // cluster of line indices per mode.
            imglineclusters = ms.ModeBasins;
        }

        /// <summary>
        /// make a larger image for better boundary gradient display
        /// note: this larger image has already been translated to new image coordinate axis
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        private Image<Bgr, byte> ExtendImage(Image<Bgr, byte> src)
        {
            // Adds a one-pixel border on the top and left and a two-pixel border on the bottom and
            // right; for a 100x80 source the result is 103x83, with the source at columns 1..100
            // and rows 1..80.
            Image<Bgr, byte> extendImg = new Image<Bgr, byte>(src.Width + 3, src.Height + 3);
            extendImg.ROI = new System.Drawing.Rectangle(1, 1, src.Width, src.Height);
            src.CopyTo(extendImg);
            extendImg.ROI = System.Drawing.Rectangle.Empty;
            int sw = extendImg.Width, sh = extendImg.Height;
            for (int i = 0; i < sw; i++)
            {
                // Border rows copy their nearest inner row: row 0 takes row 1, row 81 takes row
                // 80, and row 82 takes the just-filled row 81.
                extendImg[0, i] = extendImg[1, i];
                extendImg[(sh - 2), i] = extendImg[(sh - 3), i];
                extendImg[(sh - 1), i] = extendImg[(sh - 2), i];
            }
            for (int i = 0; i < sh; i++)
            {
                // Columns are filled after rows and over the full height, so the corner pixels
                // also pick up replicated values.
                extendImg[i, 0] = extendImg[i, 1];
                extendImg[i, (sw - 2)] = extendImg[i, (sw - 3)];
                extendImg[i, (sw - 1)] = extendImg[i, (sw - 2)];
            }
            return extendImg;
        }

        public void EnlargeSacle()
        {
            // Dividing by 0.9 undoes one ReduceSacle step, so one enlarge and one reduce bring the
            // scale back to about where it was.
            sacleRatio /= 0.9;
        }

        public void ReduceSacle()
        {
            sacleRatio *= 0.9;
            // Once the scale drops below the threshold it is set just under it; every further
            // reduction lands below the threshold again and is reset, so this value is a fixed
            // lower bound.
            if (sacleRatio < 0.1094189891315125) sacleRatio = 0.1094189891315124;
        }

        public Vector2d ImgPos
        {
            get { return imgpos; }
            set { imgpos = value; }
        }

        public PolyProxy CurrentSelectedObject
        {
            get { return selectedproxy; }
        }

        public Polygon CurrentSelectedFace
        {
            get { return selectedpolyface; }
        }

        #endregion

        #region initialize
        /// <summary>
        /// Fills K random colours, then replaces indices 0 to 6 with fixed colours, so K must be at
        /// least 7; Random.Next(0, 255) gives channels in 0..254.
        /// </summary>
        private void InitialRandomColors(int K)
        {
            Random r = new Random();
            colorMall = new Color[K];
            for (int i = 0; i < K; i++)
            {
                colorMall[i] = Color.FromArgb(r.Next(0, 255), r.Next(0, 255), r.Next(0, 255));
            }

            colorMall[3] = Color.FromArgb(197, 27, 125);
            colorMall[0] = Color.FromArgb(233, 163, 201);
            colorMall[4] = Color.FromArgb(241, 60, 45);
            colorMall[6] = Color.FromArgb(253, 224, 239);
            colorMall[2] = Color.FromArgb(230, 245, 208);
            colorMall[1] = Color.FromArgb(161, 215, 106);
            colorMall[5] = Color.FromArgb(80, 127, 218);
        }

        /// <summary>
        /// called after origin being set in undistorted domain
        /// </summary>
        private void InitialWorldFrame(Vector2d imgpos)
        {
            // Only records the origin; SetRoomLayout and UpdateRoomLayout call this after the
            // origin is chosen.
            origin = imgpos;
        }

        /// <summary>
        /// Builds the 3D room box from the user's O, X, Y and Z corners and sets projscale, the 3D
        /// length of the vertical edge above X divided by that edge's image length. For example, a
        /// 2.5-unit edge drawn 250 pixels long gives 0.01 units per pixel. It needs a calibrated
        /// camera, and SetTranslationCenter reads polyproxies.
        /// </summary>
        private void ComputeRoom3DBox()
        {
            ///order:   O->X, O->Y
            Vector3d p3o = cameracalibrator.ComputePointGround3dPos(roomlayout.O.pos);
            Vector3d p3x = cameracalibrator.ComputePointGround3dPos(roomlayout.X.pos);
            Vector3d p3y = cameracalibrator.ComputePointGround3dPos(roomlayout.Y.pos);
            Vector3d p3z = cameracalibrator.Compute3DCoordinate(roomlayout.Z.pos, roomlayout.O.pos);
            // The fourth ground corner completes the parallelogram O, X, Y: X + Y - O.
            Vector3d p3xpy = p3x + p3y - p3o;
            // The room height is the z of the lifted Z corner; every roof corner takes the x and y
            // of its ground corner with this height.
            double height = p3z.z;
            // Ground and roof corners share the order X, O, Y, X+Y-O, so index i of the roof lies
            // above index i of the ground.
            Point3[] ground = new Point3[] { new Point3(p3x), new Point3(p3o), new Point3(p3y), new Point3(p3xpy) };
            Point3[] roof = new Point3[] 
            { 
                new Point3(new Vector3d(p3x.x, p3x.y, height)), 
                new Point3(p3z), 
                new Point3(new Vector3d(p3y.x, p3y.y, height)), 
                new Point3(new Vector3d(p3xpy.x, p3xpy.y, height)) 
            };

            Vector2d img = cameracalibrator.ComputePointImgPos(p3xpy);
            Point2[] img2dxyxpy = new Point2[] { roomlayout.X, roomlayout.O, roomlayout.Y, new Point2(img) };

            // Roof image points are reprojected from 3D, except the Z corner, which keeps the
            // user's own point.
            Point2[] img2d = new Point2[] 
            { 
                new Point2(cameracalibrator.ComputePointImgPos(roof[0].pos)), 
                roomlayout.Z, 
                new Point2(cameracalibrator.ComputePointImgPos(roof[2].pos)), 
                new Point2(cameracalibrator.ComputePointImgPos(roof[3].pos)) 
            };
            Polygon roof2d = new Polygon(img2d);
            roof2d.points3.AddRange(roof);

            Polygon bottom2d = new Polygon(img2dxyxpy);
            bottom2d.points3.AddRange(ground);

            // The box proxy is built from the bottom and roof polygons; the code below takes its
            // polygon 0 as the floor, polygon 1 as the ceiling and polygons 2 to 4 as walls.
            PolyProxy tempproxy = PolyProxy.MakePolyProxy(bottom2d, roof2d);

            roomlayout.box = tempproxy;

            /// add wall information to the room layout (3d)
            roomlayout.CreateWalls();

            ///compute normals
            tempproxy.polygons[0].normal = new Vector3d(0, 0, 1);
            // Floor and ceiling normals are fixed; each wall normal starts on an axis and is
            // negated when it points against the box edge it is tested on, such as from point 1 to
            // point 2.
            tempproxy.polygons[1].normal = new Vector3d(0, 0, -1);

            tempproxy.polygons[2].normal = new Vector3d(0, 1, 0);
            if (tempproxy.polygons[2].normal.Dot(tempproxy.points3[2].pos - tempproxy.points3[1].pos) < 0)
                tempproxy.polygons[2].normal = new Vector3d() - tempproxy.polygons[2].normal;

            tempproxy.polygons[3].normal = new Vector3d(1, 0, 0);
            if (tempproxy.polygons[3].normal.Dot(tempproxy.points3[0].pos - tempproxy.points3[1].pos) < 0)
                tempproxy.polygons[3].normal = new Vector3d() - tempproxy.polygons[3].normal;

            tempproxy.polygons[4].normal = new Vector3d(0, -1, 0);
            if (tempproxy.polygons[4].normal.Dot(tempproxy.points3[1].pos - tempproxy.points3[2].pos) < 0)
                tempproxy.polygons[4].normal = new Vector3d() - tempproxy.polygons[4].normal;

            // Recentres the rendering transform and the light on the proxies now that the box
            // exists.
            SetTranslationCenter();

            ///verify that three coordinates results in positive coordinates
            if (tempproxy.points3[0].pos.x < 0 && tempproxy.points3[2].pos.y < 0)
            {
                // Negative x and y on the box corners are only logged; the method goes on.
                Program.OutputText("--- box negative coordinates! but it is ok ~~", true);
            }

            ///compute projection scale from room 2d image to 3d worldspace
            projscale = (roof[0].pos - ground[0].pos).Length() / (img2d[0].pos - img2dxyxpy[0].pos).Length();
        }

        /// <summary>
        /// Sets roomtrans to the translation by the mean of all proxy centres, sets roomtrans_inv
        /// to its inverse, and places the light.
        /// </summary>
        public void SetTranslationCenter()
        {
            Vector3d translation = (roomlayout.box.points3[0].pos + roomlayout.box.points3[6].pos) / 2.0;
            translation = new Vector3d();
            foreach (PolyProxy polyproxy in polyproxies)
            {
                translation += polyproxy.center.pos;
            }
            translation /= polyproxies.Count;

            roomtrans = Matrix4d.TranslationMatrix(translation);
            roomtrans_inv = Matrix4d.TranslationMatrix(new Vector3d() - translation);

            Vector3d maxvec = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (PolyProxy polyproxy in polyproxies)
            {
                foreach (Point3 p3d in polyproxy.points3)
                {
                    maxvec = Vector3d.Max(maxvec, p3d.pos);
                }
            }
            // The light sits at 1.5 times the largest x, y and z found over all proxy points,
            // taken per axis; for a maximum of (4, 3, 2.5) it goes to (6, 4.5, 3.75).
            lightpos = 1.5 * maxvec;
        }

        /// <summary>
        /// Fits a homography from the face's image points to 2D coordinates in the face's own
        /// plane; points and points3 must list the same corners in the same order, because their
        /// counts and indices are paired.
        /// </summary>
        public Matrix3d ComputePolygonHomography(Polygon face)
        {
            // The local frame is built lazily; ProjectScreenPoint2PolyFace and
            // ProjectScreenPoint2RoomFace later rely on it existing after this call.
            if (face.localframe == null) face.ComputeLocalFrame();
            int count = face.points3.Count;
            Vector2d[] gpts = new Vector2d[count];
            Vector2d[] lpts = new Vector2d[count];
            for (int i = 0; i < count; i++)
            {
                gpts[i] = face.points[i].pos;
                lpts[i] = face.localframe.GetPointLocalCoord(face.points3[i].pos).ToVector2d();
            }
            // Image points are the source and plane coordinates the target, so the matrix maps a
            // screen point onto the face plane.
            return CameraCalibrator.ComputeHomographyMatrix(gpts, lpts);
        }

        /// <summary>
        /// used in selecting the image plane
        /// for projection point from point on the polygon face's local axis
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public Vector3d ProjectScreenPoint2PolyFace(Vector2d pt, Polygon face)
        {
            // The homography is cached on the face; if the face's corners change later, the cached
            // H no longer matches them.
            if (face.H == null) face.H = ComputePolygonHomography(face);
            Vector3d vec = face.H * (new Vector3d(pt, 1));
            vec.HomogenousNormalize();
            // After dehomogenising, the point lies in the face plane, so its local z is 0 before
            // it is turned back into world coordinates.
            vec.z = 0;

            // R_inv and the frame origin take local plane coordinates back into world space.
            return face.localframe.R_inv * vec + face.localframe.o;
        }

        /// <summary>
        /// used in selecting the image plane
        /// for projection point from point on the main axis of the room
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public Vector3d ProjectScreenPoint2RoomFace(Vector2d pt, int faceindex)
        {
            Polygon face = roomlayout.box.polygons[faceindex];
            // Room faces keep their homographies in homoroom by face index instead of on the
            // polygon.
            if (homoroom[faceindex] == null) homoroom[faceindex] = ComputePolygonHomography(face);
            Vector3d vec = homoroom[faceindex] * (new Vector3d(pt, 1));
            vec.HomogenousNormalize();
            vec.z = 0;

            return face.localframe.R_inv * vec + face.localframe.o;
        }

        public void CopyImgPos()
        {
            // Records where the image sat when a drag began; TranslateImage adds the drag's total
            // displacement to it, not a per-move step.
            oldimgpos = new Vector2d(imgpos.x, imgpos.y);
        }

        public void TranslateImage(Vector2d displacement)
        {
            imgpos = oldimgpos + displacement;
        }

        /// <summary>
        /// Turns a screen point into image coordinates by removing the pan offset, then the zoom;
        /// with imgpos (10, 20), scale 0.5 and p (110, 220), the result is (200, 400).
        /// </summary>
        public void GetActualGLPoint(ref Vector2d p)
        {
            p = p - imgpos;
            p = p / sacleRatio;
        }

        public void GetActualGLVector(ref Vector2d p)
        {
            // Vectors are differences, so only the zoom applies and the pan offset cancels out.
            p = p / sacleRatio;
        }

        public void SelectUserElement(Vector2d mouseDownPos)
        {
            // While no construction mode is set and the newest sketched shape is a quad, clicks
            // select nothing.
            if (proxyconmode == ProxyConstrutionMode.UNKNOWN && sketchedshapes.Count > 0 && sketchedshapes[sketchedshapes.Count - 1].shaptype == ShapeType2D.QUAD)
                return;

            // All distance tests below work in image coordinates.
            GetActualGLPoint(ref mouseDownPos);

            ///count the number of shapes
            List<LineSegment> all = new List<LineSegment>();
            // User lines are added before shape segments, so in the combined list indices below
            // userdefinedlines.Count are user lines.
            if (userdefinedlines != null) all.AddRange(userdefinedlines);
            if (sketchedshapes != null)
            {
                foreach (Shape2D shape in sketchedshapes)
                    all.AddRange(shape.linesegments);
            }
            // With no lines at all, the earlier selection is left unchanged.
            if (all.Count == 0) return;

            ///get closest distance from each line
            double mindist = double.MaxValue;
            int minindex = -1;
            for (int i = 0; i < all.Count; i++)
            {
                LineSegment line = all[i];
                double dist = Distance2LineSegment(mouseDownPos, line.u.pos, line.v.pos);
                if (dist < mindist)
                {
                    minindex = i;
                    mindist = dist;
                }
            }

            selectedpoint = null;
            selectedlinesegment = null;

            ///select mouse down line
            if (minindex < (userdefinedlines == null ? 0 : userdefinedlines.Count))
            {
                // A user line was nearest, so the whole line is selected and no point.
                selectedlinesegment = all[minindex];
                return;
            }
            else //select mouse down point
            {
                // Otherwise the nearest segment belongs to a sketched shape; that shape becomes
                // selectedshape and the segment endpoint nearer the click becomes selectedpoint,
                // with ties going to v.
                LineSegment closeline = all[minindex];
                foreach (Shape2D shape in sketchedshapes)
                {
                    if (shape.linesegments.Contains(closeline))
                    {
                        selectedshape = shape;
                        break;
                    }
                }
                double l1 = (mouseDownPos - closeline.u.pos).Length();
                double l2 = (mouseDownPos - closeline.v.pos).Length();
                if (l1 < l2) selectedpoint = closeline.u;
                else selectedpoint = closeline.v;
            }
        }

        /// <summary>
        /// determine proxy construction mode
        /// </summary>
        public void InitialProxyConstruction()
        {
            // A selected point starts height sketching and a selected line starts axis-aligned
            // quad sketching. With neither, the mode keeps its old value, and only an UNKNOWN mode
            // leads to choosing the first sketching vanishing point.
            if (selectedpoint != null)
            {
                proxyconmode = ProxyConstrutionMode.SPECIFYHEIGHT;
            }
            else if (selectedlinesegment != null)
            {
                proxyconmode = ProxyConstrutionMode.AXISALIGNED;
            }
            if (proxyconmode == ProxyConstrutionMode.UNKNOWN)
            {
                ///safety check
                DeterminFirstSketchingVanishingPoint();
            }
        }

        /// <summary>
        /// Called while dragging; the mode chosen by InitialProxyConstruction decides what the drag
        /// does.
        /// </summary>
        public void ProceedProxyConstruction(Vector2d mousedpos, Vector2d mousepos)
        {
            switch (proxyconmode)
            {
                case ProxyConstrutionMode.UNKNOWN:
                    break;
                case ProxyConstrutionMode.AXISALIGNED:
                    SketchingQuadFace(mousedpos, mousepos);
                    break;
                case ProxyConstrutionMode.SPECIFYHEIGHT:
                    // Projects the mouse onto the line from the selected point toward vp2d[2];
                    // with the point at (0, 0), the vanishing point at (0, 1000) and the mouse at
                    // (30, 50), the unit direction is (0, 1) and the mouse snaps to (0, 50).
                    GetActualGLPoint(ref mousepos);
                    var vec = mousepos - selectedpoint.pos;
                    var vec2 = (vp2d[2] - selectedpoint.pos).Normalize();
                    var offset = vec.Dot(vec2) * vec2;
                    mousepos = selectedpoint.pos + offset;

                    usersketchingsegment = new LineSegment(selectedpoint, new Point2(mousepos));

                    // Within 20 pixels of room edge Y-O, X-O or Y-W (W only when it exists, tested
                    // in that order), the suggestion is where the vertical line through the
                    // selected point meets that edge, tagged 3, 2 or 4.
                    var tmpdist = Distance2LineSegment(mousepos, roomlayout.Y.pos, roomlayout.O.pos);
                    if (tmpdist < 20)
                    {
                        suggestingpoint = new Point2(GetIntersectPoint(vp2d[2], selectedpoint.pos, roomlayout.Y.pos, roomlayout.O.pos));
                        suggestingpoint.index = 3;
                    }
                    else if ((tmpdist = Distance2LineSegment(mousepos, roomlayout.X.pos, roomlayout.O.pos)) < 20)
                    {
                        suggestingpoint = new Point2(GetIntersectPoint(vp2d[2], selectedpoint.pos, roomlayout.X.pos, roomlayout.O.pos));
                        suggestingpoint.index = 2;
                    }
                    else if (roomlayout.W != null && (tmpdist = Distance2LineSegment(mousepos, roomlayout.Y.pos, roomlayout.W.pos)) < 20)
                    {
                        suggestingpoint = new Point2(GetIntersectPoint(vp2d[2], selectedpoint.pos, roomlayout.Y.pos, roomlayout.W.pos));
                        suggestingpoint.index = 4;
                    }
                    // tmpdist holds the last distance tested, so when no edge is close the
                    // suggestion is cleared.
                    if (tmpdist >= 20) suggestingpoint = null;
                    break;
            }
        }

        /// <summary>
        /// decide proxy type(solid or non-solid)
        /// perform shape correction
        /// </summary>
        public void ReleaseSelection()
        {
            // Drops the shape being edited from the sketch list and clears the drag state;
            // has3dobjects turns on whatever the outcome.
            sketchedshapes.Remove(selectedshape);

            usersketchingsegment = null;
            selectedpolyface = null;
            selectedpoint = null;

            /// indicate that we have enough 3d objects by now
            has3dobjects = true;
            suggestingpoint = null;
        }

        public void FindProxiesAttachingIndex()
        {
        }

        /// <summary>
        /// to avoid drawing both face of a polyline
        /// namely choose one to it not-visible
        /// </summary>
        /// <param name="proxy"></param>
        public void FindProxyVisibility(PolyProxy proxy)
        {
            // Polygons 0 and 1 are compared; a proxy with fewer than two polygons keeps its
            // visibility flags as they are.
            if (proxy.polygons.Count < 2) return;

            /// find out the common boundary,
            /// this boundary is not visible possibly
            List<Point2> v1 = new List<Point2>();
            // A point of polygon 0 counts as hidden when it is not a vertex of another polygon but
            // falls inside one in the image; polygon 1 gets the same test below.
            foreach (Point2 p1 in proxy.polygons[0].points)
            {
                foreach (Polygon poly in proxy.polygons)
                {
                    if (poly == proxy.polygons[0]) continue;
                    if (poly.points.Contains(p1)) continue;
                    if (Shape2D.PointInPoly(p1.pos, poly))
                    {
                        v1.Add(p1);
                        break;
                    }
                }
            }
            List<Point2> v2 = new List<Point2>();
            foreach (Point2 p1 in proxy.polygons[1].points)
            {
                foreach (Polygon poly in proxy.polygons)
                {
                    if (poly == proxy.polygons[1]) continue;
                    if (poly.points.Contains(p1)) continue;
                    if (Shape2D.PointInPoly(p1.pos, poly))
                    {
                        v2.Add(p1);
                        break;
                    }
                }
            }

            // With no hidden point on polygon 0, the method logs and leaves every flag unchanged.
            if (v1.Count == 0)
            {
                Program.OutputText(".............. pointlist1.Count == 0!!!!, find visibility failed!", true);
                return;
            }

            List<Point2> invisiblepoints = v1;
            if (v2.Count > 0)
            {
                // Only the first hidden point of each list decides which side is nearer.
                int i1 = proxy.points.IndexOf(v1[0]);
                int i2 = proxy.points.IndexOf(v2[0]);

                Vector3d p1 = proxy.points3[i1].pos;
                Vector3d p2 = proxy.points3[i2].pos;

                // If the two points share x and y in 3D, both lists count as hidden;
                // invisiblepoints is the same list as v1, so v1 itself grows.
                if ((p1.ToVector2d() - p2.ToVector2d()).Length() < 1e-6)
                {
                    invisiblepoints.AddRange(v2);//both faces are invisible
                }
                else
                {
                    Vector3d p1_2 = GLUProject(proxy.points3[i1].pos);
                    Vector3d p2_2 = GLUProject(proxy.points3[i2].pos);

                    // gluProject returns window depth in z; when point 1 is more than 1e-5 lower,
                    // it is in front, so polygon 1's hidden points are used instead.
                    double det = p1_2.z - p2_2.z;
                    if (det < -0.00001) invisiblepoints = v2;
                }
            }

            // Each polygon holding any hidden point is marked not visible.
            foreach (Polygon poly in proxy.polygons)
            {
                foreach (Point2 p in poly.points)
                {
                    if (invisiblepoints.Contains(p))
                    {
                        poly.visible = false;
                        break;
                    }
                }
            }
        }
        #endregion

        #region image editing

        public void TranslateSelectedCoordElement(Vector2d off)
        {
            // The screen offset is scaled to image units; a selected point takes priority over a
            // selected line.
            off /= sacleRatio;
            if (selectedpoint != null) selectedpoint.Translate(off);
            else if (selectedlinesegment != null) selectedlinesegment.Translate(off);
        }
        #endregion

        #region room layout editing
        public void SelectRoomCorner(Vector2d mouseDownPos)
        {
            // Without a room layout nothing is selected.
            if (roomlayout == null) return;
            GetActualGLPoint(ref mouseDownPos);

            ///check if it hit corner
            Point2[] rc = null;
            // The nearest of O, X, Y and Z is chosen with no distance limit, so a click anywhere
            // selects a corner.
            rc = new Point2[] { roomlayout.O, roomlayout.X, roomlayout.Y, roomlayout.Z };
            double mindist = double.MaxValue;
            Point2 selectpoint = null;
            foreach (Point2 r in rc)
            {
                double len = (r.pos - mouseDownPos).Length();
                if (len < mindist)
                {
                    selectpoint = r;
                    mindist = (r.pos - mouseDownPos).Length();
                }
            }
            // The same corner is written to the layout's moving point and to selectedroomcorner,
            // which UpdateRoomLayout(off) checks.
            roomlayout.currmovingpoint = selectedroomcorner = selectpoint;
        }

        public void SelectCalibratingElement(Vector2d mouseDownPos)
        {
            if (roomlayout == null) return;
            GetActualGLPoint(ref mouseDownPos);
            selectedlinesegment = null;
            double mindist = double.MaxValue;
            int minindex = -1;
            int i = 0;
            foreach (LineSegment l in roomlayout.calibratinglines)
            {
                double dist = Distance2LineSegment(mouseDownPos, l.u.pos, l.v.pos);
                // Only calibrating lines within 50 pixels are considered; when none is that close,
                // the current selections stay cleared or unchanged.
                if (dist < 50 && dist < mindist)
                {
                    minindex = i;
                    mindist = dist;
                }
                i++;
            }
            if (minindex != -1)
            {
                LineSegment cl = roomlayout.calibratinglines[minindex];
                selectedlinesegment = null;
                selectedpoint = null;
                // A click within 30% of the line's length from an endpoint grabs that endpoint, u
                // before v; otherwise the whole line is grabbed. On a 100-pixel line the endpoint
                // zones are 30 pixels.
                double len = cl.length * 0.3;
                Vector2d d = mouseDownPos - cl.u.pos;
                double d1 = d.Length();
                double d2 = (mouseDownPos - cl.v.pos).Length();
                if (d1 < len)
                    roomlayout.currmovingpoint = selectedpoint = cl.u;
                else if (d2 < len)
                    roomlayout.currmovingpoint = selectedpoint = cl.v;
                else
                    selectedlinesegment = cl;

                if (selectedpoint != null || selectedlinesegment != null)
                {
                    // Calibrating lines come in consecutive pairs, so line index 5 belongs to pair
                    // 2.
                    roomlayout.currcalibrateindex = minindex / 2;
                }
            }
        }

        /// <summary>
        /// Moves the room layout only when a corner was chosen through SelectRoomCorner; the offset
        /// is scaled to image units first.
        /// </summary>
        public void UpdateRoomLayout(Vector2d off)
        {
            if (selectedroomcorner != null)
            {
                off /= sacleRatio;
                roomlayout.Update(off);
            }
        }

        /// <summary>
        /// Unlike TranslateSelectedCoordElement, a selected line wins over a selected point here.
        /// </summary>
        public void AdjustLineElement(Vector2d off)
        {
            off /= sacleRatio;
            if (selectedlinesegment != null)
            {
                selectedlinesegment.Translate(off);
            }
            else if (selectedpoint != null)
            {
                selectedpoint.Translate(off);
            }

        }

        public void Snap2BestSuggestion()
        {
            if (suggestedroomlayout != null)
            {
                // Adopts the suggested layout and clears the suggestion, so a second call does
                // nothing.
                roomlayout = suggestedroomlayout;
                suggestedroomlayout = null;
            }
        }

        public void TranslateUpdate()
        {
            if (roomlayout != null)
            {
                // After the layout's own update, the overload without arguments pushes the current
                // vanishing points into the layout.
                roomlayout.TranslateUpdate();
                UpdateRoomLayout();
            }
        }

        public void ManualCalibrate(bool coalign)
        {
            if (roomlayout != null)
            {
                if (coalign)
                    roomlayout.CoCalibratingAlign();
                else
                    roomlayout.CalibratingAlign();
            }
        }

        /// <summary>
        /// Stores the dragged point's current position as its old position, so the next drag starts
        /// from there.
        /// </summary>
        public void CalibrateUpdate()
        {
            if (selectedpoint != null) selectedpoint.UpdateOldPos();
        }
        #endregion

        #region polygon editing
        public void ReleasePolygonSuggestionPoint()
        {
            polygonsuggestingpoint = null;
        }
        #endregion

        #region 3d object solver(proxy solver)
        ///including get polygon linesegments in 3d and solve for each polygon
        public void GetProxyLineSegmentsP3(PolyProxy proxy)
        {
            foreach (Polygon poly in proxy.polygons)
            {
                // Each polygon computes its own 3D line segments; the proxy itself is not changed
                // here.
                poly.ComputeLinesegmentsP3();
            }
        }
        #endregion

        /// <summary>
        /// compute camera focal length object height and object 3d positions
        /// </summary>
        /// <returns></returns>
        public bool CalibrateCamera()
        {
            // The calibrator is created on first use and solved from the three vanishing points
            // and the image size; the return value is its success flag.
            if (cameracalibrator == null)
                cameracalibrator = new CameraCalibrator();
            double w = imgwidth;
            double h = imgheight;
            return cameracalibrator.Calibrate(vp2d[0], vp2d[1], vp2d[2], w, h);
        }

        public void CheckCalibarationError()
        {
            // Checks calibration with a point 100 pixels from the image centre toward vp2d[2].
            Vector2d pp = new Vector2d(imgwidth / 2, imgheight / 2);
            var temp = (vp2d[2] - pp).Normalize();
            Vector2d point2 = pp + temp * 100;

            // The point is lifted to 3D with the image centre as its base, then projected back; a
            // consistent calibration returns the same pixel.
            Vector3d pt3d = cameracalibrator.Compute3DCoordinate(point2, pp);
            Vector2d pt2d = cameracalibrator.ComputePointImgPos(pt3d);

            // The pixel distance between the two is logged as the error.
            var err2d = (pt2d - point2).Length();
            Program.OutputText(" - camera estimation error = " + err2d, true);
        }

        /// <summary>
        /// create default room layout
        /// </summary>
        public void SetRoomLayout()
        {
            // Replaces any current layout with a new one built from the origin, the three
            // vanishing points and the image size, then redraws the parent view.
            roomlayout = new RoomLayout();
            roomlayout.Create(origin, vp2d[0], vp2d[1], vp2d[2], imgwidth, imgheight);
            InitialWorldFrame(origin);
            parentview.Refresh();
        }

        public void UpdateRoomLayout()
        {
            // Without a layout, one is created instead; otherwise the existing layout gets the
            // current vanishing points.
            if (roomlayout == null) { SetRoomLayout(); return; }
            Program.OutputText("room layout updated ...", true);
            InitialWorldFrame(origin);
            roomlayout.UpdateVps(vp2d);
        }

        /// <summary>
        /// filter vanishing lines in x and y direction
        /// </summary>
        public void FilterVanishingLineClusters()
        {
            int index = 0;
            foreach (List<LineSegment> segs in vanishinglinesclusters)
            {
                Vector2d vp = vp2d[index++];
            }
        }

        /// <summary>
        /// vp2d[0] be in left direction, vp2d[1] be in direction right
        /// </summary>
        public void AlignVanishingIndex()
        {
            // Reorders vp2d to left, right, bottom and keeps vanishinglinesclusters in the same
            // order, so cluster i still matches vanishing point i.
            int inedx = 2;
            int lefttopindex = 0;
            int righttopindex = 1;

            Vector2d v0 = vp2d[0];
            Vector2d v1 = vp2d[1];
            Vector2d v2 = vp2d[2];

            Vector2d lefttop, righttop, bottom;
            // The bottom point is one whose x lies strictly between the other two and whose y is
            // beyond both on the same side; when neither v0 nor v1 passes, v2 is taken.
            if ((v0.x - v1.x) * (v0.x - v2.x) < 0 && (v0.y - v1.y) * (v0.y - v2.y) > 0)
            {
                inedx = 0; lefttopindex = 1; righttopindex = 2; bottom = v0; lefttop = v1; righttop = v2;
            }
            else if ((v1.x - v0.x) * (v1.x - v2.x) < 0 && (v1.y - v0.y) * (v1.y - v2.y) > 0)
            {
                inedx = 1; lefttopindex = 0; righttopindex = 2; bottom = v1; lefttop = v0; righttop = v2;
            }
            else
            {
                inedx = 2; lefttopindex = 0; righttopindex = 1; bottom = v2; lefttop = v0; righttop = v1;
            }

            int ic; Vector2d vc;
            // If the bottom lies on the same side of the left point in y as the right point lies
            // in x, left and right swap. With bottom (500, -2000), left (-300, 100) and right
            // (1200, 120), the product is (-2100)(1500) < 0, so no swap.
            if ((bottom.y - lefttop.y) * (righttop.x - lefttop.x) > 0)
            {
                ic = lefttopindex; lefttopindex = righttopindex; righttopindex = ic;           //swap
                vc = lefttop; lefttop = righttop; righttop = vc;     //swap
            }

            vp2d[0] = lefttop; vp2d[1] = righttop; vp2d[2] = bottom;
            // The clusters are rebuilt by the original indices, read before vp2d was overwritten.
            List<LineSegment>[] tempvecs = new List<LineSegment>[3];
            tempvecs[0] = vanishinglinesclusters[lefttopindex];
            tempvecs[1] = vanishinglinesclusters[righttopindex];
            tempvecs[2] = vanishinglinesclusters[inedx];
            vanishinglinesclusters = tempvecs;
        }

        /// <summary>
        /// Runs the fitting pipeline in order: hull finding, annealing fit, axis alignment, texture
        /// quads, then textures; when hull finding fails, nothing after it runs.
        /// </summary>
        public void FitBoxes2Contours(Options opt)
        {
            this.opt = opt;

            usedominantlines = opt.UseDominantLines;
            if (!FindFittingHulls())
            {
                Program.OutputText("failed to fit objects ...", true);
                return;
            }

            /// proxies fit simulated annealing
            Fit();

            /// boxaxis align
            AlignObjects();

            /// find enclosing texture coord & 3d window positions for each proxy
            GetSourceEnclosingTxtQuads();

            /// generate textures for proxies' front and back face
            BindTextures();

            /// enable rendering 3d objects now
            has3dobjects = (polyproxies.Count > 0);

            // The image view is refreshed and solid proxy rendering turned on even when no proxies
            // were fitted.
            imageview.Image = image;
            imageview.Show();
            imageview.Refresh();
            RenderSolidProxies = true;
        }

        /// <summary>
        /// Returns the longest image line near the hull that is not assigned to vanishing index 2,
        /// the vertical direction after AlignVanishingIndex.
        /// </summary>
        public LineSegment FindDominantLine(Point2[] convexhull)
        {
            /// find valid segs aligned with major direction
            List<Point2[]> polylist = new List<Point2[]>();
            polylist.Add(convexhull);
            List<LineSegment> closelines = FindObjectEnclosingImgLines(polylist);

            double maxlength = -1;
            LineSegment longestline = null;
            foreach (LineSegment l in closelines)//find the longest line
            {
                int drtionindex; double dt1;
                FindVanishingIndex(l.u.pos, l.v.pos, vp2d, out drtionindex, out dt1);
                // Lines assigned to the third vanishing point are skipped.
                if (drtionindex == 2) continue;
                if (l.length > maxlength)
                {
                    maxlength = l.length;
                    longestline = l;
                }
            }
            // Null when every nearby line is skipped or none is found.
            return longestline;
        }
    }
}
