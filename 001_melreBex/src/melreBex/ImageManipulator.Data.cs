/*
 * Holds the shared state of the ImageManipulator partial class and a set of methods that use it.
 * The state covers the photo and its per-pixel label maps, camera and room data, selection,
 * sketching, layer and shadow buffers. The constructor only sets display defaults. Paste either
 * fits the pasted proxies into the group of the selected proxy (Replace) or scales them to the
 * average group size and places them at the 3D point computed for the mouse (Insert). Both paths
 * then lower the pasted proxies onto z = 0, stamp them with a fresh negative segindex and append
 * them to polyproxies; Paste then regroups and rebuilds the editor. The remaining methods fill
 * label maps from masks, show debug images, resample a quad region into a rectangular texture and
 * print the camera pose read back from the OpenGL matrices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;


namespace melreBex
{
    public partial class ImageManipulator : IDisposable
    {
        #region data
        /// <summary>
        /// Backing field of RenderLayerImage; writing it directly skips the parent view refresh
        /// that the property setter performs.
        /// </summary>
        public bool renderLayerImage = true;

        public int RotationSlices = 800;

        public System.Drawing.Color BoxSelectColor { get; set; }
        public System.Drawing.Color ProxyColor { get; set; }
        private MyGeometry.Vector2d imgpos = new MyGeometry.Vector2d(0, 0);
        private MyGeometry.Vector2d oldimgpos = new MyGeometry.Vector2d(0, 0);

        /// <summary>
        /// line segments
        /// </summary>
        private List<LineSegment> linesegments2show = new List<LineSegment>();

        /// <summary>
        ///  selected proxy
        /// </summary>
        public List<PolyProxy> selectedproxies = new List<PolyProxy>();
        private List<PolyProxy> userrepiproxies = new List<PolyProxy>();

        /// <summary>
        /// selected faces
        /// </summary>
        private List<Polygon> selectedfaces = new List<Polygon>();

        private List<Point3> selectedpoints = new List<Point3>();

        private int imgchannel = 4;

        /// <summary>
        /// Default viewport size, replaced whenever SetGLViewPort is called.
        /// </summary>
        private int glviewportw = 800;
        private int glviewporth = 600;
        private int calibrateindex = -1;
        /// <summary>
        /// light pos
        /// </summary>
        private MyGeometry.Vector3d lightpos = new MyGeometry.Vector3d(5, 5, 5);
        public List<Shape2D> sketchedshapes = new List<Shape2D>();

        /// <summary>
        /// proxy list
        /// </summary>
        private List<PolyProxy> polyproxies = new List<PolyProxy>();
        public List<ProxyGroup> proxygroups = new List<ProxyGroup>();
        private List<PolyProxy> importedproxies = new List<PolyProxy>();

        private List<Hull> alignedhulls = new List<Hull>();

        /// <summary>
        /// suggesting faces are faces based on a selected point, on which texture has to be applied
        /// </summary>
        private List<Polygon> suggestingfaces = new List<Polygon>();

        private List<List<Point2[]>> objectprofiles = new List<List<Point2[]>>();
        private List<Polygon[]> objectpolygons = new List<Polygon[]>();

        private int[] corvanisingindex = new int[2];
        /// <summary>
        /// One-element array, the same shape ReplaceTexture passes to CreateGLTxture to receive a
        /// texture id.
        /// </summary>
        private uint[] layertxtid = new uint[1];
        private double sacleRatio = 1;
        private double whomogenous = 1;
        private double projscale = 1;
        private ProxyConstrutionMode proxyconmode = ProxyConstrutionMode.NONE;
        private List<Polygon> currsuggestslices = new List<Polygon>();
        private List<PolyProxy> copiedproxes = new List<PolyProxy>();

        #region shape and structure deformation
        public MyGeometry.Matrix4d CurrentTransformation = MyGeometry.Matrix4d.IdentityMatrix();

        private int initialboxindex = -1;
        /// <summary>
        /// Replace and Insert stamp every pasted proxy with this value as its segindex and then
        /// decrement it, so successive pastes get -1, -2, -3 and so on.
        /// </summary>
        private int currinsertingindex = -1;
        #endregion

        #region Automatic Layer Decompostion
        /// <summary>
        /// the matting layers are used for shadow computation; each is the foreground
        /// </summary>
        private List<Emgu.CV.Image<Gray, Byte>> alphamasks = new List<Emgu.CV.Image<Gray, byte>>();

        /// <summary>
        /// foreground layers
        /// </summary>
        private List<Emgu.CV.Image<Bgr, Byte>> foregrounds = new List<Emgu.CV.Image<Bgr, Byte>>();

        /// <summary>
        /// room homographies
        /// </summary>
        private Matrix3d[] homoroom = new Matrix3d[5];

        private bool usedominantlines = true;

        private List<Point2> currhexagonpoints = new List<Point2>();
        private List<Vector2d> testpoints = new List<Vector2d>();

        /// <summary>
        /// current element index for deciding the order of layer completion
        /// </summary>
        private int currelementindex = -1;

        /// <summary>
        /// 3x3 Emgu matrix, the size of a planar homography.
        /// </summary>
        private Matrix<double> cvMat = new Matrix<double>(3, 3);
        #endregion

        #region shadow
        /// <summary>
        /// shadow profiles for all elements
        /// </summary>
        private List<Point[]> shadows = new List<Point[]>();
        private List<Point[]> shadowprofiles = new List<Point[]>();
        private List<Point[]> shadowconvexhulls = new List<Point[]>();
        private List<PolyProxy[]> shadowproxies = new List<PolyProxy[]>();
        /// <summary>
        /// Bgr takes blue first, so this mask color is pure blue.
        /// </summary>
        private readonly Bgr ShadowMaskColor = new Bgr(255, 0, 0);

        private List<Vector3d[]> shadowprofilepts3d = new List<Vector3d[]>();
        private List<Vector3d[]> shadowpts3d = new List<Vector3d[]>();
        private List<Vector3d[][]> shadowpolys = new List<Vector3d[][]>();
        private List<Double[]> shadowerrs = new List<Double[]>();
        private List<Vector3d> lightpositions = new List<Vector3d>();

        private List<Vector3d[]> optimshadowpolys = new List<Vector3d[]>();
        private List<Vector3d[]> enlargedoptimshadowpolys = new List<Vector3d[]>();
        private List<Vector3d[]> currentshadowpolys = new List<Vector3d[]>();
        private List<Vector3d[]> currenthardshadowpolys = new List<Vector3d[]>();
        private List<Vector3d[]> currentsoftshadowpolys = new List<Vector3d[]>();
        private List<Vector3d[]> enlargedcurrentshadowpolys = new List<Vector3d[]>();
        private List<Vector3d[]> enlargedcurrenthardshadowpolys = new List<Vector3d[]>();
        private List<Vector3d[]> enlargedcurrentsoftshadowpolys = new List<Vector3d[]>();
        private List<Vector3d[][]> currentshadowpolygonarray = new List<Vector3d[][]>();
        /// <summary>
        /// Together with idpolys this forms a two-way map between polygons and integer ids; an
        /// entry added to one dictionary but not the other leaves the two lookups out of step.
        /// </summary>
        private Dictionary<Polygon, int> polyids = new Dictionary<Polygon, int>();
        private Dictionary<int, Polygon> idpolys = new Dictionary<int, Polygon>();

        /// <summary>
        /// Fixed width of 20, readonly so it cannot change after construction.
        /// </summary>
        private readonly int CompletionExtendWidth = 20;
        private Emgu.CV.UI.ImageViewer shadowviewer = new Emgu.CV.UI.ImageViewer();
        private Emgu.CV.UI.ImageViewer shadowlayerviewer = new Emgu.CV.UI.ImageViewer();
        private List<double> shadowpolyheights = new List<double>();
        private List<double[]> shadowpolybottomcenters = new List<double[]>();
        private List<double[]> shadowcenters = new List<double[]>();
        private List<Point[]> completioncontours = new List<Point[]>();
        private Emgu.CV.UI.ImageViewer stepwiseviewer = new Emgu.CV.UI.ImageViewer();
        #endregion

        #region image
        /// <summary>
        /// the photo, its size, and the full path of it without extension
        /// </summary>
        private Image<Bgr, byte> image;
        private int imgwidth;
        private int imgheight;
        public string imagename;
        public byte TabIndex;
        public ImageView parentview;

        /// <summary>
        /// the photo padded by one pixel on each side, for bilinear sampling
        /// </summary>
        private Image<Bgr, byte> extendimage;
        private Image<Bgr, byte> resultimage;
        private Image<Bgr, byte> imlayer;
        private Image<Bgr, byte> imgboundry;
        private Vector2d[,] bbmimage;
        private Emgu.CV.UI.ImageViewer imageview;

        /// <summary>
        /// per pixel texture label, 0 unassigned
        /// </summary>
        private int[,] imagelabel;
        private int[,] newlabelmap;
        private int[,] polylabelmap;
        private int[,] segmap;
        private int[,] initialsegmap;
        private LineSegment[] imglines;
        private List<int>[] imglineclusters;
        private List<LineSegment>[] vanishinglinesclusters;
        private bool debugshow = false;
        /// <summary>
        /// Filled by InitialRandomColors in the constructor; VisualizeImageSegments wraps labels
        /// into its length with a modulo.
        /// </summary>
        private System.Drawing.Color[] colorMall;
        public float CalibratingNodeSize { set; get; }
        #endregion

        #region camera and room
        /// <summary>
        /// Flat OpenGL matrices that GetGluLookAt reads; entry 5 of the projection array is the
        /// vertical focal term used there for the field of view.
        /// </summary>
        private double[] glprojectionmatrix;
        private double[] glmodelviewmatrix;
        private MyGeometry.Matrix4d roomtrans;
        private MyGeometry.Matrix4d roomtrans_inv;
        private RoomLayout roomlayout;
        private RoomLayout suggestedroomlayout;
        private CameraCalibrator cameracalibrator;
        private GeomCamCalibrator geocalibrator;
        private bool finalized;
        private bool has3dobjects;
        private bool usegltexturemapping;
        private bool textbinded;

        /// <summary>
        /// vanishing points in the order x, y, z, and the image position of the world origin
        /// </summary>
        private Vector2d[] vp2d;
        /// <summary>
        /// DrawPointClusters reads the first three entries of this array and of vp2d, so both must
        /// hold at least three points before it runs.
        /// </summary>
        private Vector2d[] prevvp2d;
        private Vector2d origin;
        private Options opt;
        #endregion

        #region selection and editing
        private PolyProxy selectedproxy;
        private Polygon selectedpolyface;
        private LineSegment selectedlinesegment;
        private Metaphor selectedmetaphor;
        private BendingMetaphor selectedbendingmetaphor;
        private RigidTransMetaphor rigidmetaphor;
        private Hull selectedhull;
        private Shape2D selectedshape;
        private Point2 selectedroomcorner;
        private Point2 selectedpoint;
        private Point2 selectionstartpoint;
        private Point2 selectionendpoint;
        private Point2 calibratingpoint;
        private Point2 suggestingpoint;
        private Point2 polygonsuggestingpoint;
        private Point2 polygonsuggestingpoint2;
        private PolyProxy previoushandle;
        private RepContainer bigbox;
        private NonLocalEditor editor;
        private Vector3d draggingpos;
        private Vector3d objavgsize;
        /// <summary>
        /// Set to true at the end of every non-empty Paste.
        /// </summary>
        private bool disablepropatation = false;

        /// <summary>
        /// the hover selection is kept while the mouse moves away
        /// </summary>
        private bool selectionfixed = false;

        /// <summary>
        /// debug balls, drawn in 3d
        /// </summary>
        public static List<Vector3d> userballs = new List<Vector3d>();
        #endregion

        #region sketching
        public Shape2D currsketchshape;
        private LineSegment usersketchingsegment;
        private List<LineSegment> userdefinedlines;
        private List<bool> usingsuggestions;
        private List<Polygon> userquadslices;
        private Polygon currquadslice;
        private List<Vector2d> screenStroke;
        private List<Vector2d> arrangeStroke;
        private List<Polygon> hexagons;
        #endregion

        #region segmentation and box decomposition
        private List<Point2[]> objectconvexhulls;
        private List<List<LineSegment>> objectimglines;
        private List<List<Vector2d>> segments;
        private RegionGraph regiongraph;
        private List<BoxNode> nodes;
        private List<BoxNode> finalnodes;
        private PolyProxy oldbox;
        private List<Shape2D> voidregions;
        private int[,] labels;
        private int[,][] labelpolygons;
        private bool[] polygonexist;
        private int startx;
        private int starty;
        #endregion

        /// <summary>
        /// indicating whether to render layer image
        /// </summary>
        public bool RenderLayerImage
        {
            // After storing the flag, asks the parent view to redraw so the change shows at once;
            // nothing is refreshed while no view is attached.
            set
            {
                renderLayerImage = value;
                if (parentview != null)
                    parentview.Refresh();
            }
            get
            {
                return renderLayerImage;
            }
        }

        /// <summary>
        /// rendering all polygons as textured ones
        /// </summary>
        public bool RenderBoxWithTexutreMap{set;get;}

        /// <summary>
        /// render proxies using depth buffer only
        /// </summary>
        public bool RenderSolidProxies { set; get; }

        /// <summary>
        /// render proxies using depth and edge buffers
        /// </summary>
        public bool RenderLineProxies { set; get; }


        /// <summary>
        /// texturing all polygons in a proxy
        /// </summary>
        public bool TextureAllPolygons { set; get; }

        /// <summary>
        /// These five values are given their defaults in the constructor: line width 1, translate
        /// factor 10, ball 0.05, proxy 0.015, arrow 0.009.
        /// </summary>
        public float FlatProxyLineWidth { set; get; }
        public float TranslateScaleFactor { set; get; }
        public double ballsize { set; get; }
        public double proxyrendersize { set; get; }
        public double arrowsize { set; get; }
        /// <summary>
        /// color mall
        /// </summary>
        public System.Drawing.Color[] ColorMall
        {
            get { return colorMall; }
            set { colorMall = value; }
        }
        #endregion

        /// <summary>
        /// Sets display defaults only; the image, camera and proxy state stay unset until other
        /// code fills them.
        /// </summary>
        public ImageManipulator()
        {
            //initialize the color mall
            InitialRandomColors(36);
            // Selected boxes are drawn in lime and proxies in yellow unless a caller changes these
            // properties.
            BoxSelectColor = System.Drawing.Color.Lime;
            ProxyColor = System.Drawing.Color.Yellow;
            CalibratingNodeSize = 7.0f;
            FlatProxyLineWidth = 1.0f;
            TranslateScaleFactor = 10.0f;
            ballsize = 0.05;
            proxyrendersize = 0.015;
            arrowsize = 0.009;
            // Proxies are drawn as lines, not solids, by default.
            RenderLineProxies = true;
            RenderSolidProxies = false;
        }

        /// <summary>
        /// Ignores null or empty input. With a selected proxy, the pasted objects take over its
        /// group's place and become the new selection. Otherwise they are inserted at the 3D
        /// position computed for the mouse.
        /// </summary>
        public void Paste(List<PolyProxy> objs, MyGeometry.Vector2d mousepos)
        {
            if (objs == null || objs.Count == 0)
                return;

            if (selectedproxy != null)
            {
                Replace(selectedproxy, objs);
                selectedproxies.Clear();
                selectedproxy = null;
                selectedproxies.Clear();
                // The selection now holds exactly the pasted objects, so later edits act on them.
                selectedproxies.AddRange(objs);
            }
            else
            {
                // Needs cameracalibrator to be set; the mouse position is turned into a 3D
                // placement point by the calibrator.
                Vector3d pos = cameracalibrator.ComputePointGround3dPos(mousepos);
                Insert(objs, pos);
            }
            // Regrouping runs before the editor is rebuilt, so the new editor sees the proxy list
            // and groups as they stand after the paste.
            GroupProxies();
            CreateNonLocalEditor();
            disablepropatation = true;
        }

        /// <summary>
        /// Fits the pasted proxies to the bounding box of the original's whole group from
        /// GetAllBroProxies: scale per axis, rotate the pasted x axis onto the original x axis,
        /// move horizontally onto its center, then drop onto z = 0. The group members are removed
        /// from polyproxies and the pasted ones appended.
        /// </summary>
        private void Replace(PolyProxy original, List<PolyProxy> objs)
        {
            PolyProxy origproxy = original;
            PolyProxy proxy = objs[0];
            List<PolyProxy> broproxies = GetAllBroProxies(original);
            Vector3d[] origbounding = GetBoundingBoxCenterAndScale(broproxies);
            Vector3d[] newbounding = GetBoundingBoxCenterAndScale(objs);
            bool flipornot = false;
            double w, h, d;
            double v1 = origbounding[1].x;
            double v2 = origbounding[1].y;
            double v3 = newbounding[1].x;
            double v4 = newbounding[1].y;
            // Flip when one box is longer in x and the other longer in y. Example: original
            // extents 2 x 1, pasted 1 x 3 give (2-1)*(1-3) = -2 < 0, so h = 2/3 and w = 1/1 = 1,
            // turning the pasted 1 x 3 into 1 x 2. Its y axis is then aligned with the original x
            // axis.
            if ((v1 - v2) * (v3 - v4) < 0)
            {
                flipornot = true;
                h = v1 / v4;
                w = v2 / v3;
            }
            else
            {
                w = v1 / v3;
                h = v2 / v4;
            }
            // Height ratio from the z extents; a pasted set with zero z extent divides by zero
            // here.
            d = origbounding[1].z / newbounding[1].z;
            // Embeds the pasted frame's rotation in a 4x4 matrix with [3,3] = 1 so it works as a
            // homogeneous transform. Conjugating the scaling by it applies w, h and d along the
            // proxy's own frame axes, not the world axes.
            Matrix4d rot_x = new Matrix4d(proxy.frame.R_inv);
            rot_x[3, 3] = 1;
            Matrix4d scal = Matrix4d.ScalingMatrix(w, h, d);
            Matrix4d scaling = rot_x.Inverse() * scal * rot_x;
            Vector3d normalx = origproxy.frame.x.Normalize();
            Vector3d normalxnew = proxy.frame.x.Normalize();
            if (flipornot)
                normalxnew = proxy.frame.y.Normalize();

            // When the two directions are parallel the cross product is zero, its normalization
            // gives NaN, and the world z axis is used instead; the angle is then zero anyway.
            Vector3d axis = normalxnew.Cross(normalx).Normalize();
            if (double.IsNaN(axis.x))
                axis = new Vector3d(0, 0, 1);

            // Taking the absolute value keeps the angle within 0 to 90 degrees. Rounding can push
            // the dot just above 1, so it is clamped to keep Acos from returning NaN.
            double delta = Math.Abs(normalx.Dot(normalxnew));
            if (delta > 1)
                delta = 1;

            double angle = Math.Acos(delta);
            Matrix4d orientation = MyGeometry.Matrix4d.RotationMatrix(axis, angle);
            // Only horizontal offset between the two box centers is used; height is set later by
            // lowering the lowest point to z = 0.
            var origtostart = origbounding[0] - newbounding[0];
            origtostart.z = 0;
            Matrix4d translation = MyGeometry.Matrix4d.TranslationMatrix(origtostart);
            foreach (PolyProxy p in objs)
            {
                // The product scales first, then rotates, then translates. The pasted box center
                // is passed along with it. Edit metaphors are rebuilt after UpdateProxy so they
                // match the moved geometry.
                DeformProxy(p, translation * orientation * scaling, newbounding[0]);
                UpdateProxy(p);
                CreateProxyEditMetaphors(p);
            }

            // Finds the lowest z over every point of every pasted proxy. The following shift then
            // moves them all so that point lands on z = 0; for example minz = -0.3 lifts all
            // points by 0.3.
            double minz = double.MaxValue;
            foreach (var o in objs)
            {
                foreach (var p in o.points3)
                {
                    if (p.pos.z < minz)
                        minz = p.pos.z;
                }
            }

            Vector3d displacement = new Vector3d(0, 0, -minz);
            foreach (var o in objs)
            {
                foreach (var p in o.points3)
                {
                    p.pos += displacement;
                }
                UpdateProxy(o);
            }

            foreach (var o in objs)
            {
                o.segindex = currinsertingindex;
            }
            currinsertingindex--;
            // Propagation points are created only on the replace path; Insert does not create
            // them.
            CreatePropagationPoints(objs);
            foreach (var p in objs)
            {
                CreateProxyEditMetaphors(p);
            }

            // The whole original group leaves polyproxies, not just the selected proxy.
            foreach (var p in broproxies)
            {
                polyproxies.Remove(p);
            }

            // Only the first pasted proxy inherits the original's onobjects list.
            objs[0].onobjects = original.onobjects;
            polyproxies.AddRange(objs);
        }

        /// <summary>
        /// Scales the pasted set uniformly so it fits within the average group size, moves its
        /// center horizontally to pos, lowers it onto z = 0, stamps segindex and appends it to
        /// polyproxies.
        /// </summary>
        private void Insert(List<PolyProxy> objs, Vector3d pos)
        {
            // Refreshes objavgsize from the current groups before it is used for scaling.
            GetEnvironmentObjAvgSize();
            Vector3d[] bounding = GetBoundingBoxCenterAndScale(objs);
            Vector3d curscale = bounding[1];
            Vector3d scratio = new Vector3d(objavgsize.x / curscale.x, objavgsize.y / curscale.y, objavgsize.z / curscale.z);
            // The smallest ratio wins, so no axis exceeds the average. Example: average (1, 1, 2)
            // and current (2, 0.5, 1) give ratios 0.5, 2, 2, hence a uniform scale of 0.5.
            double newscale = Math.Min(scratio.x, Math.Min(scratio.y, scratio.z));
            Matrix4d scaling = Matrix4d.ScalingMatrix(newscale, newscale, newscale);
            // As in Replace, the uniform scale is conjugated by the first proxy's frame rotation
            // before use.
            Matrix4d rot_x = new Matrix4d(objs[0].frame.R_inv);
            rot_x[3, 3] = 1;
            scaling = rot_x.Inverse() * scaling * rot_x;
            Vector3d origtostart = pos - bounding[0];
            origtostart.z = 0;
            Matrix4d translation = MyGeometry.Matrix4d.TranslationMatrix(origtostart);

            // Scaling is applied first, then the horizontal move to pos.
            Matrix4d res = translation * scaling;
            foreach (PolyProxy p in objs)
            {
                DeformProxy(p, res, bounding[0]);
                UpdateProxy(p);
                CreateProxyEditMetaphors(p);
            }

            // Same drop as in Replace: the lowest point of all pasted proxies is shifted to z = 0.
            double minz = double.MaxValue;
            foreach (var o in objs)
            {
                foreach (var p in o.points3)
                {
                    if (p.pos.z < minz)
                        minz = p.pos.z;
                }
            }

            Vector3d displacement = new Vector3d(0, 0, -minz);
            foreach (var o in objs)
            {
                foreach (var p in o.points3)
                {
                    p.pos += displacement;
                }
                UpdateProxy(o);
            }

            foreach (var o in objs)
            {
                o.segindex = currinsertingindex;
            }
            currinsertingindex--;
            foreach (var p in objs)
            {
                CreateProxyEditMetaphors(p);
            }

            polyproxies.AddRange(objs);
        }

        /// <summary>
        /// Averages the bounding box extents of every proxy group into objavgsize. With no groups
        /// the sum is divided by zero, so the result is not finite.
        /// </summary>
        private void GetEnvironmentObjAvgSize()
        {
            Vector3d sumsize = new Vector3d();
            foreach (var group in proxygroups)
            {
                var proxies = group.proxies;
                var bbox = GetBoundingBoxCenterAndScale(proxies);
                sumsize += bbox[1];
            }
            objavgsize = sumsize/proxygroups.Count;
        }

        /// <summary>
        /// replace the textures
        /// </summary>
        /// <param name="filename"></param>
        public void ReplaceTexture(string filename)
        {
            if (selectedproxies.Count == 0)
            {
                Program.OutputText("please select proxies to replace the texture", true);
                return;
            }
            Image<Bgra, byte> faceimg = new Image<Bgra, byte>(filename);
            uint[] textid = new uint[1];
            CreateGLTxture(faceimg, textid);
            // The CPU image is disposed right after the upload; only the texture id array is kept.
            faceimg.Dispose();
            foreach (var proxy in selectedproxies)
            {
                var relprox = GetAllBroProxies(proxy);
                foreach (var prox in relprox)
                {
                    foreach (var poly in prox.polygons)
                    {
                        // Every polygon gets the same array instance, not a copy of it.
                        poly.textid = textid;
                    }
                }
            }
        }

        /// <summary>
        /// Writes label into imagelabel at every pixel where the mask is nonzero, leaving other
        /// pixels unchanged. The mask is indexed as row j, column i and must be at least imgheight
        /// by imgwidth. Nothing happens before imagelabel exists.
        /// </summary>
        public void AssignImagePixelLabel(Image<Gray,byte> imgseg,int label)
        {
            if (imagelabel == null)
                return;

            for (int j = 0; j < imgheight; j++)
            {
                for (int i = 0; i < imgwidth; i++)
                {
                    if (imgseg[j,i].Intensity>0)
                    {
                        imagelabel[j,i] = label;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds segments as one pixel list per label, with one list per object profile plus
        /// label 0. Every label in imagelabel must lie in 0 to objectprofiles.Count, otherwise the
        /// indexing throws.
        /// </summary>
        public void GetSegmentsPixelPos()
        {
            if (imagelabel == null)
                return;

            int numseg = objectprofiles.Count + 1;
            segments = new List<List<Vector2d>>();
            for (int l = 0; l <numseg; l++)
            {
                segments.Add(new List<Vector2d>());
            }

            for (int j = 0; j < imgheight; j++)
            {
                for (int i = 0; i < imgwidth; i++)
                {
                    var label = imagelabel[j, i];
                    // Pixels are stored as (x, y) = (column, row).
                    segments[label].Add(new Vector2d(i, j));
                }
            }
        }

        /// <summary>
        /// Paints each pixel with a color from colorMall chosen by its label and shows the result
        /// in a new viewer window.
        /// </summary>
        public void VisualizeImageSegments()
        {
            Image<Bgr, byte> segimg = image.CopyBlank();
            int numcolors = colorMall.Length;
            for (int j = 0; j < imgheight; j++)
            {
                for (int i = 0; i < imgwidth; i++)
                {
                    var label = imagelabel[j, i];
                    // Adding numcolors before the modulo keeps labels down to -numcolors in range.
                    // With 36 colors, label -1 maps to 35 and label 40 maps to 4.
                    segimg[j, i] = new Bgr(colorMall[(label + numcolors) % numcolors]);
                }
            }
            Emgu.CV.UI.ImageViewer iv = new Emgu.CV.UI.ImageViewer(segimg, "segments");
            iv.Show();
        }

        /// <summary>
        /// Debug plot of point clusters together with the previous and current vanishing point
        /// triangles and the image border. All are fitted into one canvas whose bounds cover the
        /// vanishing points, every cluster point and the image rectangle.
        /// </summary>
        private void DrawPointClusters(List<List<Vector2d>> clusters)
        {
            //change the coodinates by scaling
            double minx = double.MaxValue;
            double miny = double.MaxValue;
            double maxx = -1;
            double maxy = -1;
            foreach (var v in vp2d)
            {
                if (v.x > maxx)
                    maxx = v.x;
                if (v.x < minx)
                    minx = v.x;
                if (v.y > maxy)
                    maxy = v.y;
                if (v.y < miny)
                    miny = v.y;
            }
            foreach (var o in clusters)
            {
                foreach (var v in o)
                {
                    if (v.x > maxx)
                        maxx = v.x;
                    if (v.x < minx)
                        minx = v.x;
                    if (v.y > maxy)
                        maxy = v.y;
                    if (v.y < miny)
                        miny = v.y;
                }
            }
            // Bounds are widened to include the full image rectangle, from 0 to imgwidth and 0 to
            // imgheight.
            if (imgwidth > maxx)
                maxx = imgwidth;
            if (0 < minx)
                minx = 0;

            if (imgheight > maxy)
                maxy = imgheight;
            if (0 < miny)
                miny = 0;
            var rangex = maxx - minx;
            var rangey = maxy - miny;
            var width = 1200;
            var height = 1200;
            // The longer range gets 1200 pixels and the other side keeps the aspect ratio.
            // Example: ranges 3000 x 1500 give a 1200 x 600 canvas.
            if (rangex > rangey)
            { 
                height = (int)(width*rangey/rangex);
            }
            else
            {
                width = (int)(height*rangex/rangey);
            }
            Image<Bgr, byte> finalimage = new Image<Bgr, byte>(width, height);
            Random rnd = new Random();
            int i = 0;
            foreach (var o in clusters)
            {
                // Random channels come from Next(0, 255), whose upper bound is exclusive, so each
                // channel is 0 to 254.
                Bgr c =new Bgr(rnd.Next(0,255),rnd.Next(0,255),rnd.Next(0,255) );
                // The first cluster is drawn white with larger circles to set it apart.
                if ( i == 0)
                {
                    c = new Bgr(255,255,255);
                }
                foreach (var v in o)
                {
                    // The 0.9 factor maps the range onto 90% of the canvas, leaving a margin on
                    // the right and bottom.
                    var px = (v.x - minx) / rangex * width*0.9;
                    var py = (v.y - miny) / rangey * height*0.9;

                    float sz;
                    sz = i == 0 ? 2 : 1;
                    var cir = new CircleF(new PointF((float)px, (float)py), sz);
                    finalimage.Draw(cir, c, 2);
                }
                i++;
            }

            //draw t he vps
            Bgr lc = new Bgr(0,255,255);
            // Bgr(0, 255, 255) is yellow, so the previous triangle and the image border are yellow
            // and the current triangle is white.
            var pvp1 = new Point((int)((prevvp2d[0].x - minx) / rangex * width * 0.9), (int)((prevvp2d[0].y - miny) / rangey * height * 0.9));
            var pvp2 = new Point((int)((prevvp2d[1].x - minx) / rangex * width * 0.9), (int)((prevvp2d[1].y - miny) / rangey * height * 0.9));
            var pvp3 = new Point((int)((prevvp2d[2].x - minx) / rangex * width * 0.9), (int)((prevvp2d[2].y - miny) / rangey * height * 0.9));
            finalimage.Draw(new LineSegment2D(pvp1, pvp2), lc, 1);
            finalimage.Draw(new LineSegment2D(pvp2, pvp3), lc, 1);
            finalimage.Draw(new LineSegment2D(pvp3, pvp1), lc, 1);

            lc = new Bgr(255,255,255);
            pvp1 = new Point((int)((vp2d[0].x - minx) / rangex * width * 0.9), (int)((vp2d[0].y - miny) / rangey * height * 0.9));
            pvp2 = new Point((int)((vp2d[1].x - minx) / rangex * width * 0.9), (int)((vp2d[1].y - miny) / rangey * height * 0.9));
            pvp3 = new Point((int)((vp2d[2].x - minx) / rangex * width * 0.9), (int)((vp2d[2].y - miny) / rangey * height * 0.9));
            finalimage.Draw(new LineSegment2D(pvp1, pvp2), lc, 1);
            finalimage.Draw(new LineSegment2D(pvp2, pvp3), lc, 1);
            finalimage.Draw(new LineSegment2D(pvp3, pvp1), lc, 1);

            lc = new Bgr(0, 255, 255);
            var x0 = new Point((int)((0 - minx) / rangex * width * 0.9), (int)((0 - miny) / rangey * height * 0.9));
            var x1 = new Point((int)((imgwidth - minx) / rangex * width * 0.9), (int)((0 - miny) / rangey * height * 0.9));
            var x2 = new Point((int)((imgwidth - minx) / rangex * width * 0.9), (int)((imgheight - miny) / rangey * height * 0.9));
            var x3 = new Point((int)((0 - minx) / rangex * width * 0.9), (int)((imgheight - miny) / rangey * height * 0.9));

            finalimage.Draw(new LineSegment2D(x0, x1), lc, 1);
            finalimage.Draw(new LineSegment2D(x1, x2), lc, 1);
            finalimage.Draw(new LineSegment2D(x2, x3), lc, 1);
            finalimage.Draw(new LineSegment2D(x3, x0), lc, 1);

            Emgu.CV.UI.ImageViewer iv = new Emgu.CV.UI.ImageViewer(finalimage, "points");
            iv.Show();
            return;
        }

        /// <summary>
        /// Each line is taken as homogeneous (a, b, c) with ax + by + c = 0. It is solved for y at
        /// x = 0 and x = 800 and drawn on a copy of the photo. A line with b = 0 gives infinite y.
        /// </summary>
        private void DrawLines(Vector3d[] lines)
        {
            Image<Bgr, byte> lineimg = image.Copy();
            Bgr linecolor = new Bgr(System.Drawing.Color.Lime);
            double startx = 0;
            double endx = 800;
            foreach (var l in lines)
            {
                double starty = -(l.x * startx + l.z) / l.y;
                double endy = -(l.x * endx + l.z) / l.y;
                var seg = new LineSegment2D(new Point((int)startx, (int)starty), new Point((int)endx, (int)endy));
                lineimg.Draw(seg, linecolor, 2);
            }
            Emgu.CV.UI.ImageViewer iv = new Emgu.CV.UI.ImageViewer(lineimg, "lines v3");
            iv.Show();
        }

        /// <summary>
        /// Resamples the image region inside a four-point polygon into an upright rectangle. The
        /// points must run around the quad starting at the corner that maps to (0, 0). Each side
        /// length is truncated and then doubled. Width is the larger of the two sides in the
        /// first-to-second direction, and height the larger of the other pair. Example: sides of
        /// 100.7 and 120.2 give 200 and 240, so w = 240.
        /// </summary>
        public Image<Bgr,byte> WarpPolygonRegion2Texture(Image<Bgr,byte> srcimg,Polygon plg)
        {
            int scale = 2;
            int mwidth21 = (int)(plg.points[1].pos - plg.points[0].pos).Length()*scale;
            int mheight12 = (int)(plg.points[2].pos - plg.points[1].pos).Length()*scale;
            int mwidth34 = (int)(plg.points[3].pos - plg.points[2].pos).Length()*scale;
            int mheight41 = (int)(plg.points[3].pos - plg.points[0].pos).Length()*scale;

            int w = mwidth21 > mwidth34 ? mwidth21 : mwidth34;
            int h = mheight12 > mheight41 ? mheight12 : mheight41;
            MyGeometry.Vector2d[] rect = new Vector2d[]{new Vector2d(0,0),
                                                        new Vector2d(w,0),
                                                        new Vector2d(w,h),
                                                        new Vector2d(0,h)};
            MyGeometry.Vector2d[] ptsinimg = new Vector2d[]{plg.points[0].pos,
                                                            plg.points[1].pos,
                                                            plg.points[2].pos,
                                                            plg.points[3].pos  };
            
            // Homography from rectangle coordinates to image coordinates, so each output pixel can
            // be looked up in the source.
            var homography = CameraCalibrator.ComputeHomographyMatrix(rect, ptsinimg);

            var cvhomography = new Matrix<double>(3, 3);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    cvhomography[i, j] = homography[i, j]; 
                }
            }
            srcimg.WarpPerspective(cvhomography, w, h, Emgu.CV.CvEnum.INTER.CV_INTER_CUBIC, Emgu.CV.CvEnum.WARP.CV_WARP_INVERSE_MAP, new Bgr(0, 0, 0));

            // A fresh image starts black, so pixels that map outside the source stay black.
            var dstimg = new Image<Bgr, byte>(w, h);
            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    // Nearest-pixel lookup: the mapped point is divided by its w and truncated to
                    // integers, with no interpolation.
                    var pos = homography * new Vector3d(i,j,1);
                    pos.HomogenousNormalize();
                    var x = (int)pos.x;
                    var y = (int)pos.y;
                    if (x >=0 && x < srcimg.Width && y >=0 && y<srcimg.Height)
                    {
                        dstimg[j, i] = srcimg[y, x];
                    }

                }
            }
            return dstimg;
        }
        /// <summary>
        /// Recovers a gluLookAt-style camera from the stored modelview matrix and prints it. The
        /// array is transposed before inverting, treating it as OpenGL's column-major layout. The
        /// inverse carries eye-space points back to world space.
        /// </summary>
        public void GetGluLookAt()
        {
            var mdv = new Matrix4d(glmodelviewmatrix);
            var invtr = mdv.Transpose().Inverse();
            // The eye-space origin gives the camera position, a point 10 units along -z gives a
            // reference point, and the up vector has w = 0 so translation does not affect it.
            Vector4d eyepos = new Vector4d(0, 0, 0, 1);
            Vector4d refpos = new Vector4d(0, 0, -10, 1);
            Vector4d upvec = new Vector4d(0,1,0,0);
            var weyepos = invtr * eyepos;
            var wrefpos = invtr * refpos;
            var wupvec = invtr * upvec;
            var f1 = glprojectionmatrix[5];
            // Projection entry 5 is cot(fovy/2), so fovy = 2·atan(1/f) in degrees. Example: f = 1
            // gives atan(1) = 45 degrees and a fovy of 90.
            var fovy = Math.Atan(1/f1)  * 360 / Math.PI;
            Program.OutputText("camera position: "+weyepos.x+" "+weyepos.y+" "+weyepos.z,true);
            Program.OutputText("word center " + wrefpos.x + " " + wrefpos.y + " " + wrefpos.z,true);
            Program.OutputText("up vector " + wupvec.x + " " + wupvec.y + " " + wupvec.z,true);
            Program.OutputText("fov "+fovy,true);
        }

        /// <summary>
        /// Replaces vp2d with three fixed vanishing points and leaves prevvp2d untouched.
        /// </summary>
        public void SetDefaultVPValues()
        {
            vp2d = new Vector2d[]{
new MyGeometry.Vector2d(770.936547,126.873011),
new MyGeometry.Vector2d(-1165.831524, 116.860204), 
new MyGeometry.Vector2d(306.612903, 5354.032258)};
        }

        /// <summary>
        /// Stores the size only; no OpenGL call is made here.
        /// </summary>
        public void SetGLViewPort(int w, int h)
        {
            glviewportw = w;
            glviewporth = h;
        }
    }
}
