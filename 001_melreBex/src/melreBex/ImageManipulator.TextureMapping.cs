  /*
   * Texture-maps image content onto projected proxy faces and handles the mouse selection and
   * sketching that feed the editor. For each textured quad, the mapping routines fit a homography
   * between its image positions and its texcoords and warp a source image through it. They copy a
   * pixel into resultimage only where a label map shows the quad's own region.
   * DoTxtureMappingNative also depth-tests against a caller-supplied buffer and alpha-blends.
   * Proxies are drawn in List.Sort order, so later ones overwrite earlier ones. The remaining
   * methods convert mouse positions with GetActualGLPoint and update shared fields such as
   * selectedproxy, selectedpolyface, selectedpoint, the selection corners, the calibrator, strokes
   * and sketch shapes, which other methods then read.
   */
  using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.UI;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Drawing.Imaging;
using System.Drawing;
using MyGeometry;

namespace melreBex
{
    #region Tortevan class
    public partial class ImageManipulator : IDisposable
    {
        /// <summary>
        /// Face visibility is refreshed first. The result starts from imlayer if present, otherwise
        /// from a blank image with the room texture regions copied in. A proxy that has
        /// slicingboxes contributes those boxes instead of itself.
        /// </summary>
        void DoTxtureMapping_Call()
        {
            //results
            CalculatePolygonVisibilities();

            if (imlayer == null)
            {
                resultimage = image.CopyBlank();
                CopyImgRoomTxtRegions(image, resultimage);
            }
            else
            {
                resultimage = imlayer.Copy();
            }

            FindProxiesDepth();

            GetTargetEnclosingTxtQuads();

            // One 3x3 matrix is reused for every quad and fully overwritten each time.
            Matrix<double> cvMat = new Matrix<double>(3, 3);

            //sort the proxies by their depth values
            List<PolyProxy> proxylist = new List<PolyProxy>();
            foreach (PolyProxy proxy in polyproxies)
            {
                if (proxy.slicingboxes == null)
                    proxylist.Add(proxy);
                else
                    proxylist.AddRange(proxy.slicingboxes);

            }
            proxylist.Sort();

            
            for (int i = 0; i < proxylist.Count; ++i)
            {
                PolyProxy curproxy = proxylist[i];

                for (int j = 0; j < curproxy.txtquads.Count; ++j)
                {
                    Polygon curpoly = curproxy.txtquads[j];

                    // get the transformation matrix
                    int numPointsInPoly = curpoly.points.Count;
                    Vector2d[] xyTxt = new Vector2d[numPointsInPoly];  // get texture quad
                    Vector2d[] xyWorld = new Vector2d[numPointsInPoly];  // get world coordinates

                    for (int k = 0; k < numPointsInPoly; ++k)
                    {
                        Vector2d txt = curpoly.points[k].texcoord;
                        xyTxt[k] = txt;
                        Vector2d world = curpoly.points[k].pos;
                        xyWorld[k] = world;
                    }

                    // construct a tight enclosing image to perform the warping operation
                    int xMax = int.MinValue;
                    // The integer bounding box takes the floor of the minimums and the ceiling of
                    // the maximums. For corners at x = 10.3 and 20.7, xMin = 10, xMax = 21 and
                    // width = 12.
                    int xMin = int.MaxValue;
                    int yMax = int.MinValue;
                    int yMin = int.MaxValue;
                    for (int k = 0; k < numPointsInPoly; ++k)
                    {
                        double x = xyWorld[k].x;
                        double y = xyWorld[k].y;
                        int xFloor = (int)Math.Floor(x);
                        int yFloor = (int)Math.Floor(y);
                        int xCeil = (int)Math.Ceiling(x);
                        int yCeil = (int)Math.Ceiling(y);
                        if (xFloor < xMin)
                            xMin = xFloor;
                        if (xCeil > xMax)
                            xMax = xCeil;
                        if (yFloor < yMin)
                            yMin = yFloor;
                        if (yCeil > yMax)
                            yMax = yCeil;
                    }

                    // transform the world coordinates to w.r.t the bounding box
                    for (int k = 0; k < xyWorld.Length; ++k)
                    {
                        // Shifting the corners makes the homography work in box-local pixels, so
                        // (0,0) corresponds to (xMin, yMin).
                        xyWorld[k].x -= xMin;
                        xyWorld[k].y -= yMin;
                    }

                    // With CV_WARP_INVERSE_MAP, OpenCV reads each destination pixel from the
                    // source at the matrix-mapped position. So warpImg[lower,left] samples image
                    // at H*(left,lower), which is the quad's texcoord position.
                    Matrix3d H = CameraCalibrator.ComputeHomographyMatrix(xyWorld, xyTxt);
                    for (int l = 0; l < 3; ++l)
                        for (int m = 0; m < 3; ++m)
                            cvMat[l, m] = H[l, m];


                    int width = xMax - xMin + 1;
                    int height = yMax - yMin + 1;

                    Image<Bgr, Byte> warpImg = image.WarpPerspective<double>(cvMat, width, height,
                        INTER.CV_INTER_CUBIC,
                        WARP.CV_WARP_INVERSE_MAP, new Bgr(0, 0, 0));

                    int[] X = new int[2];
                    int[] Y = new int[2];

                    // The loops visit xMin..xMax-1 and yMin..yMax-1, and skip pixels outside the
                    // image.
                    for (int x = xMin; x < xMax; ++x)
                    {
                        for (int y = yMin; y < yMax; ++y)
                        {
                            if (x >= 0 && x < imgwidth && y >= 0 && y < imgheight)
                            {
                                int left = x - xMin;
                                int lower = y - yMin;

                                // Recomputes the same source position the warp sampled, so the
                                // four integer neighbours (floor and ceiling) can be checked
                                // against the label map.
                                Vector3d worldcoord = H * new Vector3d(left, lower, 1);
                                worldcoord.HomogenousNormalize();

                                double X0 = worldcoord.x;
                                X[0] = (int)Math.Floor(X0);
                                X[1] = (int)Math.Ceiling(X0);

                                double Y0 = worldcoord.y;
                                Y[0] = (int)Math.Floor(Y0);
                                Y[1] = (int)Math.Ceiling(Y0);

                                // for each quad find the enclosing txt quad
                                for (int l = 0; l < 2; ++l)
                                {
                                    int col = X[l];

                                    for (int mIndex = 0; mIndex < 2; ++mIndex)
                                    {
                                        int row = Y[mIndex];

                                        // The pixel is copied if any of its up to four
                                        // neighbouring source pixels carries this quad's texture
                                        // label. Repeated hits write the same value again.
                                        if (col >= 0 && col < imgwidth && row >= 0 && row < imgheight &&
                                            imagelabel[row, col] == curpoly.textureindex)  // if that position is in the texture region
                                            resultimage[y, x] = warpImg[lower, left];
                                    }
                                }


                            }
                        }
                    }
                    // The warped image is disposed per quad so native buffers do not pile up
                    // across the loop.
                    warpImg.Dispose();
                }
            }
           
            // Shows the result, restores the main view to the original image and uploads the
            // result as texture layertxtid.
            ImageViewer viewer = new ImageViewer(resultimage, 
                                                 "result");
            viewer.Show();

            imageview.Image = image;
            imageview.Show();

            CreateGLTxture(resultimage, layertxtid);

        }

        /// <summary>
        /// Warps fg and alphamask through each textured quad of proxy. A pixel is written only
        /// where a neighbour in newlabelmap carries the quad's id, its face is nearer than
        /// deep[y,x] and the warped alpha is above 10. deep is updated, so a nearer quad drawn
        /// later still wins. segmap gets index where alpha is above 0.8.
        /// </summary>
        void DoTxtureMappingNative(double[,] deep, Matrix<double> cvMat, PolyProxy proxy, int index, Image<Gray, Byte> alphamask, Image<Bgr, Byte> fg)
        {
            int numPolys = proxy.txtquads.Count;
            for (int i = 0; i < numPolys; ++i)
            {
                Polygon curpoly = proxy.txtquads[i];
                // polyids must already hold an entry for every textured quad.
                int polyid = polyids[curpoly];

                // get the transformation matrix
                int numPointsInPoly = curpoly.points.Count;
                Vector2d[] xyTxt = new Vector2d[numPointsInPoly];  // get texture quad
                Vector2d[] xyWorld = new Vector2d[numPointsInPoly];  // get world coordinates

                for (int j = 0; j < numPointsInPoly; ++j)
                {
                    Vector2d txt = curpoly.points[j].texcoord;
                    xyTxt[j] = txt;
                    Vector2d world = curpoly.points[j].pos;
                    xyWorld[j] = world;
                }

               

                // construct a tight enclosing image to perform the warping operation
                int xMax = int.MinValue;
                int xMin = int.MaxValue;
                int yMax = int.MinValue;
                int yMin = int.MaxValue;
                for (int j = 0; j < numPointsInPoly; ++j)
                {
                    double x = xyWorld[j].x;
                    double y = xyWorld[j].y;
                    int xFloor = (int)Math.Floor(x);
                    int yFloor = (int)Math.Floor(y);
                    int xCeil = (int)Math.Ceiling(x);
                    int yCeil = (int)Math.Ceiling(y);
                    if (xFloor < xMin)
                        xMin = xFloor;
                    if (xCeil > xMax)
                        xMax = xCeil;
                    if (yFloor < yMin)
                        yMin = yFloor;
                    if (yCeil > yMax)
                        yMax = yCeil;
                }

                // transform the world coordinates to w.r.t the bounding box
                for (int j = 0; j < xyWorld.Length; ++j)
                {
                    xyWorld[j].x -= xMin;
                    xyWorld[j].y -= yMin;
                }

                Matrix3d H = CameraCalibrator.ComputeHomographyMatrix(xyWorld, xyTxt);
                for (int l = 0; l < 3; ++l)
                    for (int m = 0; m < 3; ++m)
                        cvMat[l, m] = H[l, m];


                int width = xMax - xMin + 1;
                int height = yMax - yMin + 1;

                Image<Gray, Byte> warpmask = alphamask.WarpPerspective<double>(cvMat, width, height, INTER.CV_INTER_CUBIC, WARP.CV_WARP_INVERSE_MAP, new Gray(0));
                Image<Bgr, Byte> warpImg = fg.WarpPerspective<double>(cvMat, width, height,
                    INTER.CV_INTER_CUBIC,
                    WARP.CV_WARP_INVERSE_MAP, new Bgr(0, 0, 0));

                int[] X = new int[2];
                int[] Y = new int[2];

                // The same half-open bounding box as the other path, walked row by row.
                for (int y = yMin; y < yMax; ++y)
                {
                    for (int x = xMin; x < xMax; ++x)
                    {
                        if (x >= 0 && x < imgwidth && y >= 0 && y < imgheight)
                        {
                            int left = x - xMin;
                            int lower = y - yMin;

                            Vector3d worldcoord = H * new Vector3d(left, lower, 1);
                            worldcoord.HomogenousNormalize();

                            double X0 = worldcoord.x;
                            X[0] = (int)Math.Floor(X0);
                            X[1] = (int)Math.Ceiling(X0);

                            double Y0 = worldcoord.y;
                            Y[0] = (int)Math.Floor(Y0);
                            Y[1] = (int)Math.Ceiling(Y0);

                            // broken is set on the first neighbour carrying the quad's id, and
                            // both loops then stop whether or not the depth and alpha tests
                            // passed. So at most one neighbour is handled per pixel.
                            for (int l = 0; l < 2; ++l)
                            {
                                int col = X[l];
                                bool broken = false;

                                for (int k = 0; k < 2; ++k)
                                {
                                    int row = Y[k];

                                    if (col >= 0 && col < imgwidth && row >= 0 && row < imgheight &&
                                        newlabelmap[row, col] == polyid) 
                                    {
                                        broken = true;

                                        Vector2d piexlcoord = new Vector2d(x, y);
                                        Vector3d objcoord = ProjectScreenPoint2PolyFace(piexlcoord, curpoly);  // compute in object space

                                        // Depth is the window z of the face point under this
                                        // pixel. A tie with deep[y,x] leaves the pixel alone.
                                        double deepval = GLUProject(objcoord).z;
                                        if (!(deepval < deep[y, x]))
                                            break;

                                        double alpha = warpmask[lower, left].Intensity;
                                        if (alpha <= 10)
                                            break;

                                        // Blending example: alpha 128 gives about 0.5, so a blue
                                        // of 200 over 100 gives about 150. Alpha 204 gives 0.8,
                                        // which sets no segmap entry, while 230 (0.90) does.
                                        alpha /= 255;

                                        deep[y, x] = deepval;
                                                                                    
                                        Bgr c1 = warpImg[lower, left];
                                        Bgr c2 = resultimage[y, x];
                                        Bgr c = new Bgr();
                                        c.Blue = alpha * c1.Blue + (1 - alpha) * c2.Blue;
                                        c.Green = alpha * c1.Green + (1 - alpha) * c2.Green;
                                        c.Red = alpha * c1.Red + (1 - alpha) * c2.Red;
                                        resultimage[y, x] = c;

                                        if (alpha > 0.8)
                                            segmap[y, x] = index;

                                        break;
                                    }
                                }

                                if (broken)
                                    break;
                            }
                        }
                    }
                }
                warpmask.Dispose();
                warpImg.Dispose();
                

                // The per-face H and localframe are cleared after use, as
                // CalculatePolygonVisibilities also does around its own projections.
                curpoly.H = null;
                curpoly.localframe = null;
            }
        }


        /// <summary>
        /// Differs from the other path in four ways. It maps each pixel directly from image
        /// positions to texcoords with no bounding-box shift. It samples extendimage with bilinear
        /// interpolation instead of a warped copy. Its box is inclusive on every side. It uses
        /// polyproxies as they are, without expanding slicingboxes.
        /// </summary>
        public void DoTxtureMapping2()
        {
            //results           
            if (imlayer == null)
            {
                Program.OutputText("no layer image found, use original one", true);
                resultimage = image.CopyBlank();
                CopyImgRoomTxtRegions(image, resultimage);
            }
            else
            {
                resultimage = imlayer.Copy();
            }

            FindProxiesDepth();

            GetTargetEnclosingTxtQuads();

            Matrix<double> cvMat = new Matrix<double>(3, 3);
            Matrix3d H = new Matrix3d();

            //sort the proxies by their depth values
            List<PolyProxy> proxylist = new List<PolyProxy>();
            proxylist.AddRange(polyproxies);
            proxylist.Sort();

            Image<Bgr, Byte> cloneImg = extendimage;

            for (int i = 0; i < proxylist.Count; ++i)
            {
                PolyProxy curproxy = proxylist[i];

                for (int j = 0; j < curproxy.txtquads.Count; ++j)
                {
                    Polygon curpoly = curproxy.txtquads[j];

                    // get the transformation matrix
                    int numPointsInPoly = curpoly.points.Count;
                    Vector2d[] xyTxt = new Vector2d[numPointsInPoly];  // get texture quad
                    Vector2d[] xyWorld = new Vector2d[numPointsInPoly];  // get world coordinates

                    for (int k = 0; k < numPointsInPoly; ++k)
                    {
                        Vector2d txt = curpoly.points[k].texcoord;
                        xyTxt[k] = txt;
                        Vector2d world = curpoly.points[k].pos;
                        xyWorld[k] = world;
                    }

                    H = CameraCalibrator.ComputeHomographyMatrix(xyWorld, xyTxt);

                    // construct a tight enclosing image to perform the warping operation
                    int xMax = int.MinValue;
                    int xMin = int.MaxValue;
                    int yMax = int.MinValue;
                    int yMin = int.MaxValue;
                    for (int k = 0; k < numPointsInPoly; ++k)
                    {
                        double x = curpoly.points[k].pos.x;
                        double y = curpoly.points[k].pos.y;
                        int xFloor = (int)Math.Floor(x);
                        int yFloor = (int)Math.Floor(y);
                        int xCeil = (int)Math.Ceiling(x);
                        int yCeil = (int)Math.Ceiling(y);
                        if (xFloor < xMin)
                            xMin = xFloor;
                        if (xCeil > xMax)
                            xMax = xCeil;
                        if (yFloor < yMin)
                            yMin = yFloor;
                        if (yCeil > yMax)
                            yMax = yCeil;
                    }

                    // Unlike the other paths, xMax and yMax are included here.
                    for (int x = xMin; x <= xMax; ++x)
                    {
                        for (int y = yMin; y <= yMax; ++y)
                        {
                            if (x >= 0 && x < imgwidth && y >= 0 && y < imgheight)
                            {
                                Vector3d worldcoord = H * new Vector3d(x, y, 1);
                                worldcoord.HomogenousNormalize();

                                double X0 = worldcoord.x;
                                double Y0 = worldcoord.y;

                                // Truncation equals floor here because X0 and Y0 are checked to be
                                // non-negative. X0 = 12.6 gives columns 12 and 13, and the check
                                // X0 < imgwidth-1 keeps column 13 inside the image.
                                int _x0 = (int)X0;
                                int _x1 = _x0 + 1;
                                int _y0 = (int)Y0;
                                int _y1 = _y0 + 1;

                                if (X0 >= 0 && X0 < imgwidth - 1 && Y0 >= 0 && Y0 < imgheight - 1)
                                {
                                    if (imagelabel[_y0, _x0] == curpoly.textureindex ||
                                           imagelabel[_y1, _x0] == curpoly.textureindex ||
                                           imagelabel[_y1, _x1] == curpoly.textureindex ||
                                           imagelabel[_y0, _x1] == curpoly.textureindex)
                                        resultimage[y, x] = InterpolatePixelVectorBilinear(X0, Y0, cloneImg);

                                }
                            }
                        }
                    }
                }
            }

            CreateGLTxture(resultimage, layertxtid);
        }

        /// <summary>
        /// Marks each face visible when the label found at its projected center equals its own
        /// polyid. All proxies are checked when none is selected; otherwise only selectedproxy is.
        /// </summary>
        public void CalculatePolygonVisibilities()
        {
            UpdateAllProxy2DInfo();
            GeneratePolygonIds();
            

            List<Polygon> totalpolys = new List<Polygon>();
            foreach(PolyProxy proxy in polyproxies)
            {
                if (selectedproxy == null || selectedproxy == proxy)
                    totalpolys.AddRange(proxy.polygons);
            }

            Polygon[] polyarray = totalpolys.ToArray();  
            foreach(Polygon poly in polyarray)
            {               
                poly.H = null;
                poly.localframe = null;
            }

            foreach (Polygon poly in polyarray)
            {
               
                Vector2d piexlcoord = GLUProject(poly.center.pos).ToVector2d();

                // Projected coordinates are truncated to a row and column, and only the host
                // proxy's own faces compete for the label.
                int val = FindNewPixelLabel((int)piexlcoord.y, (int)piexlcoord.x, poly.hostproxy.polygons.ToArray());

                if (val == polyids[poly])
                    poly.visible = true;
                else
                    poly.visible = false;
            }

            foreach (Polygon poly in polyarray)
            {
                poly.H = null;
                poly.localframe = null;
            }
        }

        /// <summary>
        /// Refreshes the 2D projection data of every proxy, which visibility and selection then
        /// rely on.
        /// </summary>
        public void UpdateAllProxy2DInfo()
        {

            foreach (PolyProxy proxy in polyproxies)
            {
                UpdateProxy2DInfo(proxy);
            }


        }

        /// <summary>
        /// Resamples src into tar with antialias x antialias samples per pixel. Both images are
        /// addressed in [-1,1] coordinates, and H maps target to source. With antialias = 2 and
        /// xres = 100, pixel 0 samples at x = -1 and -0.99. Samples that fall outside src are
        /// skipped. A pixel with no hits, and every pixel when antialias is 0, stays black.
        /// </summary>
        public void PerspectiveWarp(Image<Bgr, Byte> src, Image<Bgr, Byte> tar, Matrix3d H, int antialias)
        {
            Bgr black = new Bgr(0, 0, 0);
            int xres = tar.Width;
            int yres = tar.Height;

            int inputwidth = src.Width;
            int inputheight = src.Height;

            for (int i = 0; i < yres; i++)
            {
                for (int j = 0; j < xres; j++)
                {
                    int accum = 0;
                    double R = 0.0;
                    double G = 0.0;
                    double B = 0.0;

                    tar[i, j] = black;

                    for (int aa = 0; aa < antialias; aa++)
                    {
                        //normalize each coordinate in range [-1, 1] coordinate frame
                        double xcoord = 2.0 * (j + ((double)aa / antialias)) / xres - 1;

                        for (int bb = 0; bb < antialias; bb++)
                        {
                            double ycoord = 2.0 * (i + (double)bb / antialias) / yres - 1;

                            Vector3d screenpos = new Vector3d(xcoord, ycoord, 1);
                            Vector3d imagepos = H * screenpos;   //compute the homographic coordinate
                            imagepos.HomogenousNormalize();

                            if (imagepos.x < -1 || imagepos.x > 1 || imagepos.y < -1 || imagepos.y > 1) continue;

                            double x = imagepos.x;
                            double y = imagepos.y;
                            // Maps [-1,1] onto [0,width]. x = 1 gives exactly width and is
                            // rejected by the bounds check.
                            int imagex = (int)(0.5 * inputwidth * (x + 1));
                            int imagey = (int)(0.5 * inputheight * (y + 1));

                            if (imagex >= 0 && imagex < inputwidth && imagey >= 0 && imagey < inputheight)
                            {
                                Bgr color = src[imagey, imagex];
                                R += color.Red;
                                G += color.Green;
                                B += color.Blue;
                                ++accum;
                            }
                        }
                    }

                    if (accum > 0)  //the corresponding point is in the image region
                    {
                        R /= accum;
                        G /= accum;
                        B /= accum;
                        // Bgr takes blue, green and red in that order, so the averaged channels
                        // are passed reversed.
                        tar[i, j] = new Bgr(B, G, R);
                    }
                }
            }

            ImageViewer viewer = new ImageViewer(tar, "antialias result");
            viewer.Show();
        }

        /// <summary>
        /// construct a geometric camera calibrator which initially contains no points
        /// </summary>
        /// <param name="point"></param>
        public void AddCalibratingPoint(Point2 point)
        {
            // Creates the calibrator on first use. The caller's Point2 is converted to GL
            // coordinates in place before it is stored.
            if (geocalibrator == null)
                geocalibrator = new GeomCamCalibrator();

            Vector2d localvec = point.pos;
            GetActualGLPoint(ref localvec);
            point.pos = localvec;

            geocalibrator.AddPoint(point);
        }

        /// <summary>
        /// True only when exactly six points are present, so a seventh point makes it false again.
        /// </summary>
        public bool Ready2Calibrate()
        {
            if (geocalibrator == null)
                return false;
            else if (geocalibrator.points.Count == 6)   // for single view cali
                return true;
            else
                return false;
        }

        /// <summary>
        /// geocalibrator must already exist, which AddCalibratingPoint ensures. The pending sketch
        /// segment is cleared.
        /// </summary>
        public void AddCalibratingLine(Point2 p, Point2 q)
        {
            geocalibrator.AddLineSegment(p, q);
            usersketchingsegment = null;
        }

        /// <summary>
        /// Selects the calibration point nearest the mouse within 20 units, and none otherwise.
        /// </summary>
        public void SelectCalibratingPoint(Vector2d mousepos)
        {
            if (geocalibrator == null) return;
            GetActualGLPoint(ref mousepos);
            double mindist = double.MaxValue;
            Point2 closestpoint = null;

            foreach (Point2 point in geocalibrator.points)
            {
                double d = ((point.pos - mousepos).Length());
                if (d < mindist)
                {
                    mindist = d;
                    closestpoint = point;
                }
            }
            if (mindist < 20)
                selectedpoint = closestpoint;
            else
                selectedpoint = null;
        }

        /// <summary>
        /// mindist is carried across all hexagons, so the point finally kept is the nearest one
        /// overall within 50 units. A hexagon with null points ends the search, leaving the
        /// selection from the earlier ones.
        /// </summary>
        public void SelectSixPoints(Vector2d mousepos)
        {
            if (hexagons == null) return;
            GetActualGLPoint(ref mousepos);
            double mindist = double.MaxValue;
            Point2 closestpoint = null;

            foreach(Polygon poly in hexagons)
            {
                if (poly.points == null)
                    return;

                foreach (Point2 point in poly.points)
                {
                    double d = ((point.pos - mousepos).Length());
                    if (d < mindist)
                    {
                        mindist = d;
                        closestpoint = point;
                    }

                }

                if (mindist < 50)
                    selectedpoint = closestpoint;
                else
                    selectedpoint = null;
            }

        }

        /// <summary>
        /// The drag is divided by sacleRatio to turn screen pixels into image units. selectedpoint
        /// is the point held by its hexagon or calibrator, so that owner's shape moves with it.
        /// </summary>
        public void AdjustCalibratingPoint(Vector2d off)
        {
            off /= sacleRatio;
            if (selectedpoint != null)
                selectedpoint.Translate(off);
        }

        /// <summary>
        /// calibrateindex becomes the index of the last hexagon holding selectedpoint, and is
        /// unchanged if none does.
        /// </summary>
        public void SetCalibrateIndex()
        {
            if (hexagons == null) return;

            int i = 0;
            foreach(Polygon poly in hexagons)
            {
                if (poly.points.Contains(selectedpoint))
                    calibrateindex = i;
                i++;
            }
        }

        /// <summary>
        /// Stroke points are stored in raw screen coordinates, without GetActualGLPoint.
        /// </summary>
        public void AddStrokePoint(Vector2d mousepos)
        {
            if (screenStroke == null)
                screenStroke = new List<Vector2d>();

            screenStroke.Add(mousepos);
        }

        public void AddArrangeStrokePoint(Vector2d mousepos)
        {
            if (arrangeStroke == null)
                arrangeStroke = new List<Vector2d>();

            arrangeStroke.Add(mousepos);
        }

        public void GetSelectionStartPoint(Vector2d mousepos)
        {
            GetActualGLPoint(ref mousepos);
            selectionstartpoint = new Point2(mousepos);
        }

        public void GetSelectionEndPoint(Vector2d mousepos)
        {
            GetActualGLPoint(ref mousepos);
            selectionendpoint = new Point2(mousepos);
        }

        public void ReleaseSelectionPoints()
        {
            selectionendpoint = selectionstartpoint = null;
        }

        /// <summary>
        /// Picks a box in priority order. First comes the first proxy with a projected vertex
        /// inside the drag rectangle. Next is the nearest face by depth that contains the start
        /// point. Last is the proxy whose vertex minimizes the larger of its distances to the two
        /// drag ends, dropped beyond 100. Without control the selection list is reset to that box;
        /// with control the box is removed and deselected, and the method returns false.
        /// </summary>
        public bool SelectBoxByRect(bool iscontroldown)
        {
            if (selectionstartpoint == null || selectionendpoint == null)
                return false;

            Vector2d startp = selectionstartpoint.pos;
            Vector2d endp = selectionendpoint.pos;

            Vector2d vec = startp - endp;

            double xmin = Math.Min(startp.x, endp.x);
            double ymin = Math.Min(startp.y, endp.y);
            // For a drag from (50,80) to (20,30) the rectangle is x = 20, y = 30, w = 30, h = 50.
            // Rectangle.Contains excludes its right and bottom edges.
            System.Drawing.Rectangle selectedrect = new System.Drawing.Rectangle((int)xmin, (int)ymin, (int)Math.Abs(vec.x), (int)Math.Abs(vec.y));

            //test the box first


            List<Polygon> contpoly = new List<Polygon>();
            //test polygon faces
            foreach (PolyProxy proxy in polyproxies)
            {

                foreach (Point2 point in proxy.points)
                {
                    if (selectedrect.Contains((int)point.pos.x, (int)point.pos.y))
                    {
                        selectedproxy = proxy;
                        goto L;
                    }
                }

            }

            //finding all the polyface containing the start point
            foreach (PolyProxy proxy in polyproxies)
            {

                foreach (Polygon poly in proxy.polygons)
                {
                    if (Shape2D.PointInPoly(selectionstartpoint.pos, poly))
                        contpoly.Add(poly);
                }

            }

            if(contpoly.Count > 0)
            {
                //if contained, select the polygon closest to eye point
                double mindepth = double.MaxValue;
                Polygon closetpoly = null;

                foreach (Polygon poly in contpoly)
                {
                    Vector3d objcoord = ProjectScreenPoint2PolyFace(selectionstartpoint.pos, poly);  // compute in object space
                    double deepval = GLUProject(objcoord).z;
                    if (deepval < mindepth)
                    {
                        mindepth = deepval;
                        closetpoly = poly;
                    }

                }

                if (closetpoly != null)
                {
                    selectedproxy = closetpoly.hostproxy;
                    goto L;
                }
            }

            //if polygonal face not selected, select closest vertex
            double mindist = double.MaxValue;
            double maxdist;
            foreach (PolyProxy proxy in polyproxies)
            {

                foreach (Point2 point in proxy.points)
                {
                    double dist1 = (point.pos - selectionstartpoint.pos).Length();
                    double dist2 = (point.pos - selectionendpoint.pos).Length();
                    maxdist = Math.Max(dist1, dist2);
                    if (maxdist < mindist)
                    {
                        selectedproxy = proxy;
                        mindist = maxdist;
                    }
                }
            }
            if (mindist > 100)
                selectedproxy = null;
// Every successful branch jumps here, so the control-key handling applies to all three selection
// methods.
L:
            //add the intermediate box to the list
            if (!iscontroldown)
            {
                selectedproxies.Clear();
                AddSelectedProxy();
            }
            else 
            {
                selectedproxies.Remove(selectedproxy);               
                selectedproxy = null;
            }
            
            if (selectedproxy == null)
            {
                bigbox = null;
                return false;
            }

            // Picking a box always clears any selected face.
            selectedpolyface = null;


            int index = polyproxies.IndexOf(selectedproxy);
            return true;
        }

        /// <summary>
        /// Always returns true; selectedproxy becomes null when no face lies under the mouse.
        /// </summary>
        public bool SelectBoxByPoint(Vector2d mousepos)
        {
            GetActualGLPoint(ref mousepos);
            //finding all the polyface containing the start point
            Polygon polycloset = SelectPolygonByPoint(mousepos, polyproxies);

            selectedproxy = polycloset == null ? null : polycloset.hostproxy;

            int index = polyproxies.IndexOf(selectedproxy);

            return true;
        }

        /// <summary>
        /// Adds each proxy with a vertex in the rectangle, skipping ones already selected.
        /// </summary>
        public bool SelectBoxesByRect()
        {
            if (selectionstartpoint == null || selectionendpoint == null)
                return false;

            

            List<PolyProxy> selproxies = SelBoxesByRect();

            foreach(PolyProxy proxy in selproxies)
            {
                if(!selectedproxies.Contains(proxy))
                    selectedproxies.Add(proxy);
            }

            return true;
        }

        /// <summary>
        /// Removes from the selection every proxy with a vertex in the rectangle; nothing happens
        /// when no drag is active.
        /// </summary>
        public void DeselectBoxesByRect()
        {
            List<PolyProxy> selproxies = SelBoxesByRect();
            if (selproxies == null)
                return;

            foreach (PolyProxy proxy in selproxies)
            {              
                selectedproxies.Remove(proxy);
            }
        }

        /// <summary>
        /// The local list shadows the selectedproxies field. The break keeps each proxy to one
        /// entry.
        /// </summary>
        List<PolyProxy> SelBoxesByRect()
        {
            if (selectionstartpoint == null || selectionendpoint == null)
                return null;

            Vector2d startp = selectionstartpoint.pos;
            Vector2d endp = selectionendpoint.pos;

            Vector2d vec = startp - endp;

            double xmin = Math.Min(startp.x, endp.x);
            double ymin = Math.Min(startp.y, endp.y);
            System.Drawing.Rectangle selectedrect = new System.Drawing.Rectangle((int)xmin, (int)ymin, (int)Math.Abs(vec.x), (int)Math.Abs(vec.y));

            List<PolyProxy> selectedproxies = new List<PolyProxy>();
            //test polygon faces
            foreach (PolyProxy proxy in polyproxies)
            {

                foreach (Point2 point in proxy.points)
                {
                    if (selectedrect.Contains((int)point.pos.x, (int)point.pos.y))
                    {
                        selectedproxies.Add(proxy);
                        break;
                    }
                }

            }

            return selectedproxies;
        }

        /// <summary>
        /// Collects faces containing the start or end point and picks the one whose center has the
        /// smallest window depth. seltionproxies grows in step with containingpolys, repeating a
        /// proxy once per face, so count indexes both lists alike.
        /// </summary>
        public void SelectBoxFaceByRect()
        {
            if (selectionstartpoint == null || selectionendpoint == null)
                return;

            Vector2d vec = selectionendpoint.pos - selectionstartpoint.pos;

            System.Drawing.Rectangle selectedrect = new System.Drawing.Rectangle((int)selectionstartpoint.pos.x, (int)selectionstartpoint.pos.y, (int)Math.Abs(vec.x), (int)Math.Abs(vec.y));
            List<PolyProxy> seltionproxies = new List<PolyProxy>();
            List<Polygon> containingpolys = new List<Polygon>();
            //finding all the polyface containing the start point
            foreach (PolyProxy proxy in polyproxies)
            {

                foreach (Polygon poly in proxy.polygons)
                {
                    if(Shape2D.PointInPoly(selectionstartpoint.pos, poly) || Shape2D.PointInPoly(selectionendpoint.pos, poly))
                    {
                        seltionproxies.Add(proxy);
                        containingpolys.Add(poly);
                    }
                }
            }

            double mindepth = double.MaxValue;
            Polygon closetpoly = null;
            PolyProxy sp = null;

            int count = 0;
            foreach (Polygon poly in containingpolys)
            {
                double deepval = GLUProject(poly.center.pos).z;
                if (deepval < mindepth)
                {
                    mindepth = deepval;
                    closetpoly = poly;
                    sp = seltionproxies[count];
                }
                count++;
            }

            if (closetpoly != null)
            {
                selectedproxy = sp;
                selectedpolyface = closetpoly;
                Program.OutputText("selected face", true);
            }
            else
            {
                selectedpolyface = null;
                selectedproxy = null;
            }
        }

        public void ClearScreenStroke()
        {
            if (screenStroke != null)
                screenStroke.Clear();
        }

        public  void ClearArrangeStroke()
        {
            if (arrangeStroke != null)
                arrangeStroke.Clear();
        }

        /// <summary>
        /// Only QUAD and POLYGON create a shape. Any other type leaves currsketchshape as it was,
        /// but the suggestion flags are still reset.
        /// </summary>
        public void CreateUserShape(ShapeType2D type)
        {
            switch (type)
            {
                case ShapeType2D.QUAD:
                    currsketchshape = new Quad();
                    break;
                case ShapeType2D.POLYGON:
                    currsketchshape = new Polygon();
                    break;
            }

            usingsuggestions = new List<bool>();
        }

        /// <summary>
        /// A suggestion point is already in GL coordinates and is used as is. One flag is appended
        /// per call, and DecomposeBoxByUserShape later reads these flags point by point.
        /// </summary>
        public void AddUserShapePoint(Vector2d p)
        {
            if (polygonsuggestingpoint != null)
                p = polygonsuggestingpoint.pos;
            else
                GetActualGLPoint(ref p);

            if (currsketchshape != null)
                currsketchshape.AddPoint(new Point2(p));

            usingsuggestions.Add(polygonsuggestingpoint != null);
        }

        /// <summary>
        /// With exactly two points and both suggestion points set, the suggestions complete a
        /// four-point shape. The shape is closed, stored and both suggestion points cleared.
        /// </summary>
        public void AddUserShape()
        {
            if (currsketchshape == null)
                return;

            if (currsketchshape.points.Count == 2 && polygonsuggestingpoint != null && polygonsuggestingpoint2 != null)
            {
                currsketchshape.AddPoint(polygonsuggestingpoint);
                currsketchshape.AddPoint(polygonsuggestingpoint2);
            }

            currsketchshape.Close();

            sketchedshapes.Add(currsketchshape);

            currsketchshape = null;
            polygonsuggestingpoint = polygonsuggestingpoint2 = null;
        }

        public void ClearUserShapes()
        {
            this.sketchedshapes.Clear();
        }

        /// <summary>
        /// Both ends are converted to GL coordinates before the pending segment is built.
        /// </summary>
        public void CreateUserSegment(Vector2d p, Vector2d q)
        {
            GetActualGLPoint(ref p);
            GetActualGLPoint(ref q);
            Point2 up = new Point2(p);
            Point2 uq = new Point2(q);

            usersketchingsegment = new LineSegment(up, uq);
        }

        /// <summary>
        /// No new calibrating point is offered once six points exist.
        /// </summary>
        public void CreateCalibratingPoint(Vector2d mousepos)
        {
            if (Ready2Calibrate())
            {
                this.calibratingpoint = null;
                return;
            }

            GetActualGLPoint(ref mousepos);
            this.calibratingpoint = new Point2(mousepos);
        }

        public void AddUserSegment()
        {
            if (userdefinedlines == null)
                userdefinedlines = new List<LineSegment>();

            if (usersketchingsegment != null)
            {
                userdefinedlines.Add(usersketchingsegment);
                usersketchingsegment = null;
            }
        }

        /// <summary>
        /// Gives the selected segment the index of its nearest vanishing point and records it as
        /// the quad's first direction.
        /// </summary>
        public void DeterminFirstSketchingVanishingPoint()
        {
            Vector2d u = selectedlinesegment.u.pos;
            Vector2d v = selectedlinesegment.v.pos;

            int index;
            double dist;
            FindVanishingIndex(u, v, vp2d, out index, out dist);

            corvanisingindex[0] = index;
            selectedlinesegment.vanishingindex = corvanisingindex[0];         
        }

        /// <summary>
        /// Extends the selected edge pq toward the vanishing point of the drag. s = 1 - (drag along
        /// origin-&gt;vp1) / (distance of vp1 from line pq), and pp lies on segment p-&gt;vp1. With
        /// a distance of 200 and a projection of 50, s = 0.75 and pp = p + 0.25*(vp1-p). qq is
        /// where line pp-vp2 meets line q-vp1, found with homogeneous cross products.
        /// </summary>
        public void SketchingQuadFace(Vector2d mousedownpos, Vector2d currmousepos)
        {
            if (selectedlinesegment == null) return;

            Vector2d nextvec = currmousepos - mousedownpos;
            GetActualGLVector(ref nextvec);

            int index;
            double dist;
            FindVanishingIndex(mousedownpos, currmousepos, vp2d, out index, out dist);
            Vector2d vp1 = vp2d[index];
            Vector3d homgvp1 = new Vector3d(vp1, whomogenous);

            Vector2d p = selectedlinesegment.u.pos;
            Vector2d q = selectedlinesegment.v.pos;

            Vector2d vp1dir = (vp1 - origin).Normalize();
            double tangscrenedist = Distance2Line(vp1, p, q);
            double s = 1 - nextvec.Dot(vp1dir) / tangscrenedist;

            Vector2d pp = p * s + vp1 * (1 - s);
            Vector3d homgpp = new Vector3d(pp, whomogenous);

            Vector3d vp2 = new Vector3d(vp2d[corvanisingindex[0]], whomogenous);


            Vector3d homgq = new Vector3d(q, whomogenous);
            Vector3d ll = (homgpp.Cross(vp2)).Cross(homgq.Cross(homgvp1));
            Vector2d qq = new Vector2d(ll.x / ll.z, ll.y / ll.z);


            corvanisingindex[1] = index;

            Point2 u = selectedlinesegment.u;
            Point2 v = selectedlinesegment.v;
            Point2 up = new Point2(pp);
            Point2 vq = new Point2(qq);

            //initialize the line segments
            LineSegment newls1 = new LineSegment(up, vq, corvanisingindex[0]);
            LineSegment newls2 = new LineSegment(u, up, corvanisingindex[1]);
            LineSegment newls3 = new LineSegment(v, vq, corvanisingindex[1]);

            // The corners run u, v, vq, up. The edges are the selected edge, u-up, up-vq and v-vq,
            // with the two new side edges tagged with the drag's vanishing index.
            Quad quad = new Quad(u, v, vq, up);
            quad.linesegments.Add(selectedlinesegment);  // add the first selected edge
            quad.linesegments.Add(newls2);
            quad.linesegments.Add(newls1);
            quad.linesegments.Add(newls3);
            quad.vanishingindex = index;
            
            currsketchshape = quad;
        }
    }

    #endregion
}
