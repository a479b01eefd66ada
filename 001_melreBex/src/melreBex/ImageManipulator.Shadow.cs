using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;
using Tao.OpenGl;

namespace melreBex
{
    public partial class ImageManipulator
    {
        #region shadow
        public bool ShadowOn { set; get; }

        /// <summary>
        /// with shadows on, casts the boxes' shadows on the floor from the current light and darkens them in the layer
        /// texture, inside the room's floor where no object hides it; with shadows off, shows the layer without them
        /// </summary>
        public void UpdateShadowStatus()
        {
            Image<Bgr, byte> layer = resultimage ?? image;
            currentshadowpolys.Clear();
            if (!ShadowOn || roomlayout == null || cameracalibrator == null)
            {
                CreateGLTxture(layer, layertxtid);
                return;
            }
            Vector3d light = GetLightPosition();
            List<PolyProxy> boxes = polyproxies.Where(p => p.polygons.Count == 6).ToList();
            List<Vector2d[]> hulls = polyproxies.Select(p => p.GetConvexhull2d()).ToList();
            List<Point2> floor = roomlayout.box.polygons[0].points;
            Image<Bgr, byte> shadowimage = layer.Copy();
            foreach (PolyProxy box in boxes)
            {
                Vector2d[] spoly = GetShadowPolygon(box, light);
                currentshadowpolys.Add(spoly.Select(p => new Vector3d(p, 0)).ToArray());
                Vector2d[] imgpoly = spoly.Select(p => cameracalibrator.ComputePointImgPos(new Vector3d(p, 0))).ToArray();
                int xmin = Math.Max(0, (int)imgpoly.Min(p => p.x)), xmax = Math.Min(imgwidth - 1, (int)imgpoly.Max(p => p.x));
                int ymin = Math.Max(0, (int)imgpoly.Min(p => p.y)), ymax = Math.Min(imgheight - 1, (int)imgpoly.Max(p => p.y));
                for (int y = ymin; y <= ymax; y++)
                    for (int x = xmin; x <= xmax; x++)
                    {
                        Vector2d pixel = new Vector2d(x, y);
                        if (!Shape2D.PointInPoly(pixel, imgpoly) || !Shape2D.PointInPoly(pixel, floor) || hulls.Any(h => Shape2D.PointInPoly(pixel, h)))
                            continue;
                        for (int c = 0; c < 3; c++)
                            shadowimage.Data[y, x, c] /= 2;
                    }
            }
            CreateGLTxture(shadowimage, layertxtid);
            Program.OutputText("cast " + boxes.Count + " shadows from light " + light.x + " " + light.y + " " + light.z, true);
        }

        /// <summary>
        /// the user's stroke (AssignShadow mode) is the outline of the shadow cast by the selected proxies
        /// </summary>
        public void AnnotateShadows()
        {
            if (screenStroke == null || screenStroke.Count < 3 || selectedproxies.Count == 0)
            {
                Program.OutputText("select the objects casting the shadow, then click three or more points of its outline", true);
                return;
            }
            Point[] profile = screenStroke.Select(p =>
            {
                Vector2d q = p;
                GetActualGLPoint(ref q);
                return Vector2Point(q);
            }).ToArray();
            shadowprofiles.Add(profile);
            shadowproxies.Add(selectedproxies.ToArray());
            shadowprofilepts3d.Add(cameracalibrator.ComputePointGround3dPos(profile));
            Program.OutputText("shadow " + shadowprofiles.Count + ": " + profile.Length + " outline points", true);
        }

        /// <summary>
        /// estimates the light from the annotated shadows: ShadowNonLinearOptimizer fits the shadow centres from the
        /// default light, then LightPositionOptimizer fits the cast polygons to the outlines from there
        /// </summary>
        public void StartShadowDetection()
        {
            if (shadowprofiles.Count == 0)
            {
                Program.OutputText("no shadow annotated", true);
                return;
            }
            shadowpolyheights.Clear();
            shadowpolybottomcenters.Clear();
            shadowcenters.Clear();
            for (int i = 0; i < shadowprofiles.Count; i++)
            {
                PolyProxy box = shadowproxies[i][0];
                Vector3d bottom = new Vector3d();
                foreach (Point3 p in box.polygons[0].points3)
                    bottom += p.pos;
                bottom /= box.polygons[0].points3.Count;
                Vector3d shadowcenter = new Vector3d();
                foreach (Vector3d p in shadowprofilepts3d[i])
                    shadowcenter += p;
                shadowcenter /= shadowprofilepts3d[i].Length;
                shadowpolyheights.Add(box.polygons[1].points3[0].pos.z);
                shadowpolybottomcenters.Add(new double[] { bottom.x, bottom.y });
                shadowcenters.Add(new double[] { shadowcenter.x, shadowcenter.y });
            }
            ShadowOptimizationData data = new ShadowOptimizationData();
            data.heights = shadowpolyheights.ToArray();
            data.bottomcenters = shadowpolybottomcenters.Select(c => new Vector2d(c[0], c[1])).ToArray();
            data.shadowcenters = shadowcenters.Select(c => new Vector2d(c[0], c[1])).ToArray();
            data.lightpositions = new Vector3d[] { GetLightPosition() };
            Vector3d light = new ShadowNonLinearOptimizer().Optimize(data);

            data.lightpositions = new Vector3d[] { light };
            data.shadowprofiles = shadowprofilepts3d.Select(pts => pts.Select(p => new Vector2d(p.x, p.y)).ToArray()).ToArray();
            data.shadowpolygons = shadowproxies.Select(pxs => GetShadowPolygon(pxs[0], light)).ToArray();
            light = new LightPositionOptimizer().Optimize(data);
            lightpositions.Add(light);
            Program.OutputText("light: " + light.x + " " + light.y + " " + light.z, true);
            if (ShadowOn)
                UpdateShadowStatus();
        }

        /// <summary>
        /// writes the light the shadows are cast from
        /// </summary>
        public void SaveLightFile(string filename)
        {
            Vector3d light = GetLightPosition();
            StreamWriter f_light = new StreamWriter(filename);
            f_light.WriteLine(light.x + " " + light.y + " " + light.z);
            f_light.Close();
            Program.OutputText("Saved light file to: " + filename, true);
        }

        /// <summary>
        /// the last estimated light, else lightpos
        /// </summary>
        private Vector3d GetLightPosition()
        {
            return lightpositions.Count > 0 ? lightpositions[lightpositions.Count - 1] : lightpos;
        }

        /// <summary>
        /// the shadow of a box standing on the floor, as LightPositionOptimizer models it: vertices 0, 4 and 5 are the
        /// bottom corners next to and farthest from the light's foot, 1 to 3 are cast from the top above 0, 5 and 4
        /// </summary>
        private Vector2d[] GetShadowPolygon(PolyProxy box, Vector3d light)
        {
            Vector2d lightxy = new Vector2d(light.x, light.y);
            Vector2d[] bottom = box.polygons[0].points3.Select(p => new Vector2d(p.pos.x, p.pos.y)).ToArray();
            double h = box.polygons[1].points3[0].pos.z;
            int n = bottom.Length, far = 0;
            for (int i = 1; i < n; i++)
                if ((bottom[i] - lightxy).Length() > (bottom[far] - lightxy).Length())
                    far = i;
            Vector2d[] spoly = new Vector2d[6];
            spoly[0] = bottom[(far + 1) % n];
            spoly[4] = bottom[(far + n - 1) % n];
            spoly[5] = bottom[far];
            // similar triangles, as in the optimizers
            spoly[1] = (spoly[0] - lightxy) * h / (light.z - h) + spoly[0];
            spoly[2] = (spoly[5] - lightxy) * h / (light.z - h) + spoly[5];
            spoly[3] = (spoly[4] - lightxy) * h / (light.z - h) + spoly[4];
            return spoly;
        }
        #endregion
    }
}
