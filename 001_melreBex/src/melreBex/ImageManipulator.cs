/*
 * Builds axis-aligned 3D bounding boxes for groups of proxies, thins out redundant candidate
 * boxes, and reads and writes room configurations, texture coordinates and exported geometry.
 * RedundancyBoxRemover stores the old box, its candidate replacements, a per-pixel label map and
 * void regions in fields. It then runs FindLabelPolygons, ComputeNodesProperties,
 * ComputeNodesAdjacency and Proceed in that order, because each step reads the shared index arrays
 * (polygonexist, labelpolygons, startx/starty) set by the step before. GetFinalBoxes reads the
 * result. The room-configuration writer and reader share one text layout: the room box comes
 * first, then the other proxies, then on-object and joint lines that refer to boxes by position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.UI;
using Emgu.CV.CvEnum;

using MyGeometry;


namespace melreBex
{
	public partial class ImageManipulator
	{
		/// <summary>
		/// Returns the eight corners of one box enclosing every points3 position of all the
		/// proxies, or null for an empty list. The box is axis-aligned in the first proxy's
		/// coordinate frame, so it is oriented with that frame in world space.
		/// </summary>
		public static MyGeometry.Vector3d[] GetBoundingBoxPoints(List<PolyProxy> proxies)
		{
			if (proxies.Count < 1)
				return null;
			// Every proxy's points are measured in this single frame, so the result is only tight
			// when the proxies share its orientation.
			CoordinateFrame pframe = proxies[0].frame;
			// Extremes start at the opposite ends of the double range so that the first point sets
			// both bounds on each axis.
			double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
			foreach (PolyProxy p in proxies)
			{
				foreach (Point3 pp in p.points3)
				{
					Vector3d op = pframe.GetPointLocalCoord(pp.pos);
					if (minX > op.x) minX = op.x;
					if (maxX < op.x) maxX = op.x;
					if (minY > op.y) minY = op.y;
					if (maxY < op.y) maxY = op.y;
					if (minZ > op.z) minZ = op.z;
					if (maxZ < op.z) maxZ = op.z;
				}
			}
			// Corners 0 to 3 lie on the minZ face in the order (maxX,minY), (maxX,maxY),
			// (minX,maxY), (minX,minY), and corners 4 to 7 repeat that order on the maxZ face, so
			// corner i and corner i+4 share x and y.
			return new Vector3d[]{
				pframe.GetPointSpaceCoord(new Vector3d(maxX,minY,minZ)),
				pframe.GetPointSpaceCoord(new Vector3d(maxX,maxY,minZ)),
				pframe.GetPointSpaceCoord(new Vector3d(minX,maxY,minZ)),
				pframe.GetPointSpaceCoord(new Vector3d(minX,minY,minZ)),
				pframe.GetPointSpaceCoord(new Vector3d(maxX,minY,maxZ)),
				pframe.GetPointSpaceCoord(new Vector3d(maxX,maxY,maxZ)),
				pframe.GetPointSpaceCoord(new Vector3d(minX,maxY,maxZ)),
				pframe.GetPointSpaceCoord(new Vector3d(minX,minY,maxZ))
			};
		}

		/// <summary>
		/// Returns a two-element array holding the world-space center of the same box as
		/// GetBoundingBoxPoints and its extent along each local axis. Returns null for an empty
		/// list.
		/// </summary>
		public static Vector3d[] GetBoundingBoxCenterAndScale(List<PolyProxy> proxies)
		{
			if (proxies.Count < 1)
				return null;
			// Uses the first proxy that has a frame instead of proxies[0], so proxies without a
			// frame can appear anywhere in the list.
			CoordinateFrame pframe = null;
			foreach (PolyProxy p in proxies)
			{
				if (p.frame != null)
				{
					pframe = p.frame;
					break;
				}
			}
			if (pframe == null)
			{
				// With no frame to measure in, two default-constructed vectors are returned
				// instead of a box.
				return new Vector3d[]{new Vector3d(),new Vector3d()};
			}

			double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
			foreach (PolyProxy p in proxies)
			{
				foreach (Point3 pp in p.points3)
				{
					Vector3d op = pframe.GetPointLocalCoord(pp.pos);
					if (minX > op.x) minX = op.x;
					if (maxX < op.x) maxX = op.x;
					if (minY > op.y) minY = op.y;
					if (maxY < op.y) maxY = op.y;
					if (minZ > op.z) minZ = op.z;
					if (maxZ < op.z) maxZ = op.z;
				}
			}
			// Extents are lengths in the frame's local units: local x values spanning 1 to 3 give
			// a scale.x of 2.
			Vector3d scales = new Vector3d(maxX - minX, maxY - minY, maxZ - minZ);
			Vector3d[] bbox = new Vector3d[]{
					pframe.GetPointSpaceCoord(new Vector3d(maxX,minY,minZ)),
					pframe.GetPointSpaceCoord(new Vector3d(maxX,maxY,minZ)),
					pframe.GetPointSpaceCoord(new Vector3d(minX,maxY,minZ)),
					pframe.GetPointSpaceCoord(new Vector3d(minX,minY,minZ)),
					pframe.GetPointSpaceCoord(new Vector3d(maxX,minY,maxZ)),
					pframe.GetPointSpaceCoord(new Vector3d(maxX,maxY,maxZ)),
					pframe.GetPointSpaceCoord(new Vector3d(minX,maxY,maxZ)),
					pframe.GetPointSpaceCoord(new Vector3d(minX,minY,maxZ))
				};
			// Averaging the eight world-space corners gives the box center: each coordinate of a
			// corner is a min or a max, and each min and each max appears in four corners.
			Vector3d center = new Vector3d();
			for (int i = 0; i < 8; ++i)
				center += bbox[i];
			center /= 8;
			return new Vector3d[] { center, scales };
		}

		#region boxremover
		/// <summary>
		/// Entry point of the redundancy pass, which fills finalnodes with the candidate boxes that
		/// are kept. The called steps must run in this order: indices and pixel lists come first,
		/// per-node scores rely on them, and Proceed relies on the scores.
		/// </summary>
		public void RedundancyBoxRemover(PolyProxy oldbox, List<PolyProxy> newboxes, int[,] imglabels, List<Shape2D> voidregions)
		{
			this.oldbox = oldbox;
			nodes = new List<BoxNode>();
			foreach (PolyProxy box in newboxes)
				nodes.Add(new BoxNode(box));
			this.voidregions = voidregions;
			labels = imglabels;
			FindLabelPolygons();
			ComputeNodesProperties(nodes);
			ComputeNodesAdjacency();
			Proceed();
		}

		/// <summary>
		/// Returns null until Proceed has filled finalnodes, and again after Release.
		/// </summary>
		public List<PolyProxy> GetFinalBoxes()
		{
			if (finalnodes == null)
				return null;
			List<PolyProxy> boxes = new List<PolyProxy>();
			foreach (BoxNode node in finalnodes)
				boxes.Add(node.box);
			return boxes;
		}

		/// <summary>
		/// Drops the references held by the redundancy pass and then forces a collection, so the
		/// label map and node lists can be reclaimed right away.
		/// </summary>
		public void Release()
		{
			oldbox = null;
			finalnodes = null;
			labels = null;
			nodes = null;
			GC.Collect();
		}

		/// <summary>
		/// Builds labelpolygons, a per-pixel table over the old box's 2D extent. Each entry lists
		/// the indices of all candidate polygons covering that pixel. Entries are only filled for
		/// pixels whose label belongs to one of the old box's texture quads and that lie in no void
		/// region.
		/// </summary>
		void FindLabelPolygons()
		{
			List<int> labellist = new List<int>();
			foreach (Polygon p in oldbox.txtquads)
				labellist.Add(p.textureindex);
			
			{
				// Gives every polygon of every candidate box a consecutive index starting at 0, so
				// that polygonexist can record one flag per polygon. All polygons start out as
				// present.
				int k = 0;
				foreach (BoxNode node in nodes)
				{
					foreach (Polygon p in node.box.polygons)
						p.index = k++;
				}
				polygonexist = new bool[k];
				for (int i = 0; i < k; i++)
					polygonexist[i] = true;
			}
			
			{
				// Corner 0 and corner 2 of the enclosing quad are taken as the minimum and maximum
				// pixel corners. startx and starty store the offset that maps image pixels into
				// labelpolygons.
				Quad boxquad = GetPointsEnclosingQuad(oldbox.points);
				int x1 = (int)boxquad.points[0].pos.x;
				int x2 = (int)boxquad.points[2].pos.x;
				int y1 = (int)boxquad.points[0].pos.y;
				int y2 = (int)boxquad.points[2].pos.y;

				startx = x1;
				starty = y1;

				// Entries that are skipped below stay null, and ComputeNodesProperties treats null
				// as a pixel with no covering polygons.
				labelpolygons = new int[x2 - x1, y2 - y1][];
				
				for (int x = x1; x < x2; x++)
				{
					for (int y = y1; y < y2; y++)
					{
						if (x < 0 || y < 0 || x >= imgwidth || y >= imgheight)
							continue;
						// The label map is indexed row first, as [y, x], matching its
						// height-by-width allocation in ReadImage.
						int label = labels[y, x];
						if (!labellist.Contains(label))
							continue;
						Vector2d p = new Vector2d(x, y);
						bool isinvoid = false;
						foreach (Polygon void_region in voidregions)
						{
							if (Shape2D.PointInPoly(p, void_region))
							{
								isinvoid = true;
								break;
							}
						}
						if (isinvoid)
							continue;
						List<int> poly_list = new List<int>();
						foreach (BoxNode node in nodes)
						{
							foreach (Polygon poly in node.box.polygons)
							{
								if (Shape2D.PointInPoly(p, poly))
									poly_list.Add(poly.index);
							}
						}
						// An empty array is stored when the pixel qualifies but no candidate
						// polygon covers it.
						labelpolygons[x - x1, y - y1] = poly_list.ToArray();
					}
				}
			}

		}

		/// <summary>
		/// Scores each node by scanning the pixels inside its box's polygons. Labels not among the
		/// old box's texture labels count as removed. Qualifying labels count as visible only when
		/// no other still-present polygon covers that pixel.
		/// </summary>
		void ComputeNodesProperties(List<BoxNode> boxnodes)
		{
			List<int> labellist = new List<int>();
			foreach (Polygon p in oldbox.txtquads)
				labellist.Add(p.textureindex);
			foreach (BoxNode node in boxnodes)
			{
				int num_removedlabels = 0;
				int num_visiblelabels = 0;
				PolyProxy box = node.box;
				Quad boxquad = GetPointsEnclosingQuad(box.points);
				int x1 = (int)boxquad.points[0].pos.x;
				int x2 = (int)boxquad.points[2].pos.x;
				int y1 = (int)boxquad.points[0].pos.y;
				int y2 = (int)boxquad.points[2].pos.y;
				foreach (Polygon poly in box.polygons)
					polygonexist[poly.index] = false;

				int width = labels.GetLength(1);
				int height = labels.GetLength(0);

				for (int x = x1; x < x2; x++)
				{
					for (int y = y1; y < y2; y++)
					{
						if (x < 0 || y < 0 || x >= width || y >= height)
							continue;
						Vector2d p = new Vector2d(x, y);
						bool isinbox = false;
						foreach (Polygon poly in box.polygons)
						{
							if (Shape2D.PointInPoly(p, poly))
							{
								isinbox = true; break;
							}
						}
						if (!isinbox)
							continue;
						int label = labels[y, x];
						// Labelled pixels of the old box are checked for coverage by other boxes.
						// Any other label counts toward num_removedlabels.
						if (labellist.Contains(label))
						{
							// Pixels that were filtered out in FindLabelPolygons, such as those in
							// void regions, count as neither visible nor removed.
							if (null == labelpolygons[x - startx, y - starty])
								continue;
							// Set when some other existing polygon also covers the pixel, so this
							// box is not the only one explaining it.
							bool invisible = false;
							foreach (int polyindex in labelpolygons[x - startx, y - starty])
							{
								if (polygonexist[polyindex])
								{
									invisible = true; break;
								}
							}
							if (!invisible)
								num_visiblelabels++;
						}
						else
							num_removedlabels++;
					}
				}
				foreach (Polygon poly in box.polygons)
					polygonexist[poly.index] = true;
				// Stored negated, so a box that covers more pixels foreign to the old box gets a
				// smaller value.
				node.nemptytexels = -num_removedlabels;
				node.removable = false;
				// A node is removable only with fewer than 100 visible pixels, more than 100
				// removed pixels and a ratio under 0.2. For example, 15 visible against 200
				// removed gives 0.075, which is removable; 50 against 200 gives 0.25, which is
				// not.
				if (num_visiblelabels < 100 && num_removedlabels > 100)
				{
					if ((double)num_visiblelabels / (double)num_removedlabels < 0.2)
						node.removable = true;
				}
			}
		}

		/// <summary>
		/// Links two nodes when all points of some polygon of the first box are found in the second
		/// box's points, meaning they share a whole face. Links are added in both directions.
		/// </summary>
		void ComputeNodesAdjacency()
		{
			int num_box = nodes.Count;
			for (int i = 0; i < num_box - 1; i++)
			{
				PolyProxy box1 = nodes[i].box;
				for (int j = i + 1; j < num_box; j++)
				{
					PolyProxy box2 = nodes[j].box;
					foreach (Polygon qi in box1.polygons)
					{
						// Despite its name, this stays true only if every point of the polygon is
						// contained in box2.
						bool includeAtLeastOne = true;
						foreach (Point2 p in qi.points)
						{
							if (!box2.points.Contains(p))
							{
								includeAtLeastOne = false; break;
							}
						}
						if (includeAtLeastOne)
						{
							nodes[i].adjnodes.Add(nodes[j]);
							nodes[j].adjnodes.Add(nodes[i]);
							// Stops after the first shared face so that each pair is linked at
							// most once.
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Keeps every node that is not removable. Removable nodes go into a queue and are popped
		/// one at a time. After each removal, all remaining nodes are rescored, so a node queued as
		/// removable may have become necessary by the time it is popped.
		/// </summary>
		void Proceed()
		{
			List<BoxNode> unremovables = new List<BoxNode>();
			PriorityQueue removables = new PriorityQueue();
			foreach (BoxNode node in nodes)
			{
				if (!node.removable)
				{
					unremovables.Add(node); continue;
				}
				removables.Insert(node);
			}
			Program.OutputText(unremovables.Count + " unremovable boxes ", true);
			while (!removables.IsEmpty())
			{
				BoxNode node = removables.DeleteMin() as BoxNode;
				// The flag is read again here because ComputeNodesProperties may have changed it
				// after the node was queued.
				if (!node.removable)
				{
					unremovables.Add(node); continue;
				}
				RemoveNode(node);
				// Removing a box marks its polygons absent, which can raise the visible counts of
				// the remaining boxes. The scores are therefore refreshed before the next pop.
				ComputeNodesProperties(nodes);
			}
			// Removed nodes never enter unremovables, so finalnodes holds exactly the kept boxes.
			finalnodes = unremovables;
		}

		/// <summary>
		/// Marks the node's polygons as absent in polygonexist, so later visibility checks no
		/// longer count them as covering any pixel.
		/// </summary>
		void RemoveNode(BoxNode node)
		{
			if (nodes == null)
				return;
			nodes.Remove(node);
			foreach (Polygon poly in node.box.polygons)
				polygonexist[poly.index] = false;
		}

		/// <summary>
		/// Draws in red every node currently flagged removable.
		/// </summary>
		void ShowUnRemovableBoxes()
		{
			if (nodes == null)
				return;
			foreach (BoxNode node in nodes)
			{
				if (node.removable)
					RenderPolyProxy3D_Solid(node.box, Color.Red, 30, false);
			}
		}

		void ShowLines(List<LineSegment> lines)
		{
			// Debug view: draws each segment in lime on a copy of the image, so the source image
			// is left unchanged.
			Image<Bgr, Byte> clone = image.Copy();
			Emgu.CV.Structure.Bgr c = new Bgr(Color.Lime);
			foreach (LineSegment l in lines)
			{
				LineSegment2D linesegment = new LineSegment2D(new Point((int)l.u.pos.x, (int)l.u.pos.y), new Point((int)l.v.pos.x, (int)l.v.pos.y));
				clone.Draw(linesegment, c, 2);
			}
			ImageViewer view = new ImageViewer(clone, "lines 2");
			view.Show();
		}

		void ShowPoints(List<Vector2d>[] points)
		{
			Image<Bgr, Byte> clone = image.Copy();
			int k = 0;
			foreach (List<Vector2d> pl in points)
			{
				// Each list of points gets its own entry of colorMall, in list order.
				Bgr p_color = new Bgr(colorMall[k++]);
				foreach (Vector2d p in pl)
					clone.Draw(new CircleF(new PointF((float)p.x, (float)p.y), 2f), p_color, 2);
			}
			ImageViewer view = new ImageViewer(clone, "lines 2");
			view.Show();
		}

		void ShowPoints(Vector2d[] points, Bgr c)
		{
			Image<Bgr, Byte> clone = image.Copy();
			foreach (Vector2d p in points)
				clone.Draw(new CircleF(new PointF((float)p.x, (float)p.y), 2f), c, 2);
			ImageViewer view = new ImageViewer(clone, "lines 2");
			view.Show();
		}

		void ShowPoints(Point2[] points, Bgr c)
		{
			Image<Bgr, Byte> clone = image.Copy();
			foreach (Point2 p in points)
				clone.Draw(new CircleF(new PointF((float)p.pos.x, (float)p.pos.y), 2f), c, 2);
			ImageViewer view = new ImageViewer(clone, "lines 2");
			view.Show();
		}

		void ShowLines2(List<LineSegment> lines)
		{
			// Draws on a blank image of the same size, so only the segments are visible, coloured
			// by cycling through colorMall with the modulo.
			Image<Bgr, Byte> clone = image.CopyBlank();
			int k = 0;
			foreach (LineSegment l in lines)
			{
				Bgr c = new Bgr(colorMall[(k++) % colorMall.Length]);
				LineSegment2D linesegment = new LineSegment2D(new Point((int)l.u.pos.x, (int)l.u.pos.y), new Point((int)l.v.pos.x, (int)l.v.pos.y));
				CvInvoke.cvLine(clone.Ptr, new Point((int)l.u.pos.x, (int)l.u.pos.y), new Point((int)l.v.pos.x, (int)l.v.pos.y),
					c.MCvScalar, 2, LINE_TYPE.CV_AA, 0);
			}
			ImageViewer view = new ImageViewer(clone, "lines 2");
			view.Show();
		}
		#endregion


		#region room configuration

		/// <summary>
		/// Returns false without side effects when the file is missing. Otherwise it loads the
		/// boundary image and then derives data from it through GetImageBBM.
		/// </summary>
		public bool ReadBoundaryFile(string filename)
		{
			if (false == System.IO.File.Exists(filename))
				return false;
			imgboundry = new Image<Bgr, Byte>(filename);
			GetImageBBM();
			return true;
		}

		/// <summary>
		/// Writes the format read by ReadRoomConfiguration. The first line is the finalized flag.
		/// Each box then has a line with its point count, depth and segindex, a line of 2D x y
		/// pairs and a line of 3D x y z triples. The room box is written first, then the proxies,
		/// and on-object and joint lines follow.
		/// </summary>
		public void SaveRoomConfiguration(string filename)
		{
			if (roomlayout == null)
				return;
			System.IO.StreamWriter f_room = new System.IO.StreamWriter(filename);
			PolyProxy roombox = roomlayout.box;
			List<PolyProxy> allboxes = new List<PolyProxy>();
			allboxes.Add(roombox);
			allboxes.AddRange(polyproxies);
			f_room.WriteLine(finalized ? "true" : "false");
			foreach (PolyProxy pr in allboxes)
			{
				int num_p = pr.points.Count;
				// Point count, depth and segment index, separated by spaces.
				f_room.WriteLine(num_p.ToString() + " " + pr.depth + " " + pr.segindex);
				foreach (Point2 p2 in pr.points)
					f_room.Write(p2.pos.x + " " + p2.pos.y + " ");
				f_room.Write("\n");
				foreach (Point3 p3 in pr.points3)
					f_room.Write(p3.pos.x + " " + p3.pos.y + " " + p3.pos.z + " ");
				f_room.Write("\n");
			}
			//write on-object information
			{
				int proxyindex = 0;
				foreach (PolyProxy pr in allboxes)
				{
					if (pr.onobjects != null)
					{
						// Format: "#", the number of supported objects, this box's position in
						// allboxes, then each object's position in allboxes, where 0 is the room
						// box.
						f_room.Write("# " + pr.onobjects.Count + " " + proxyindex);
						foreach (PolyProxy onp in pr.onobjects)
							f_room.Write(" " + allboxes.IndexOf(onp));
						f_room.Write("\n");
					}
					proxyindex++;
				}
				//write joint infomation
				proxyindex = 0;
				foreach (PolyProxy pr in allboxes)
				{
					// Only the hosting side of a joint writes a line, so each joint pair appears
					// once. The proxy indices are shifted down by one to index polyproxies without
					// the room box.
					if (pr.jointproxy != null && pr.isjointhoster)
					{
						LineSegment jointline1 = pr.jointline;
						int polyindex1 = -1, linesegindex1 = -1;
						int polyindexp = 0;
						foreach (Polygon poly in pr.polygons)
						{
							// Finds which polygon and which edge within it hold the joint line.
							// The last match wins, and -1 is kept when nothing matches.
							int v1 = poly.linesegments.IndexOf(jointline1);
							if (v1 != -1)
							{
								polyindex1 = polyindexp;
								linesegindex1 = v1;
							}
							polyindexp++;
						}

						LineSegment jointline2 = pr.jointproxy.jointline;
						int polyindex2 = -1, linesegindex2 = -1;
						polyindexp = 0;
						foreach (Polygon poly in pr.jointproxy.polygons)
						{
							int v2 = poly.linesegments.IndexOf(jointline2);
							if (v2 != -1)
							{
								polyindex2 = polyindexp;
								linesegindex2 = v2;
							}
							polyindexp++;
						}
						//write joint
						f_room.WriteLine("Joint " + (proxyindex - 1) + " " + (allboxes.IndexOf(pr.jointproxy) - 1) + " " +
							polyindex1 + " " + linesegindex1 + " " + polyindex2 + " " + linesegindex2);
					}
					proxyindex++;
				}
			}

			f_room.Close();
			Program.OutputText("Saved room configuration file to: " + filename, true);
		}

		/// <summary>
		/// Rebuilds the room box and proxies from a file written by SaveRoomConfiguration. imgwidth
		/// and imgheight must already be set, because they become the room layout's viewport.
		/// </summary>
		public bool ReadRoomConfiguration(string filename)
		{
			if (false == System.IO.File.Exists(filename))
			{
				Program.OutputText("Failed to read room configuration file, not exist...", true);
				return false;
			}
			using (System.IO.StreamReader f_room = new System.IO.StreamReader(filename))
			{
				char[] deli = { ' ', '\t' };
				string line = "";
				string[] tokens;
				int proxyindex = 0;
				int index = -1;
				line = f_room.ReadLine();
				tokens = line.Split(deli);
				bool peeked = false;
				// A first line with one token is the finalized flag. Otherwise peeked stays false
				// and that line is handled as the first box header inside the loop.
				if (tokens.Length == 1)
				{
					peeked = true;
					finalized = tokens[0] == "true";
				}
				while (f_room.Peek() > -1)
				{
					// peeked is false only on the first pass when the header line is already
					// tokenized. Every other pass reads a fresh line.
					if (peeked)
					{
						line = f_room.ReadLine();
						tokens = line.Split(deli);
					}
					else
						peeked = true;

					if (tokens[0] == "#")
					{
						int num_objects = int.Parse(tokens[1]);
						int pindex = int.Parse(tokens[2]);
						List<PolyProxy> objectslist = new List<PolyProxy>();
						for (int i = 0; i < num_objects; i++)
						{
							int indexinfile = int.Parse(tokens[3 + i]);
							// Positions in "#" lines count the room box as 0, so one is subtracted
							// to index polyproxies.
							objectslist.Add(polyproxies[indexinfile - 1]);
						}
						polyproxies[pindex - 1].onobjects = objectslist;
					}
					else if (tokens[0] == "Joint")
					{
						int proxy1index = int.Parse(tokens[1]);
						int proxy2index = int.Parse(tokens[2]);
						int polyindex1 = int.Parse(tokens[3]);
						int linesegindex1 = int.Parse(tokens[4]);
						int polyindex2 = int.Parse(tokens[5]);
						int linesegindex2 = int.Parse(tokens[6]);
						// Joint indices were already shifted down when saved, so they index
						// polyproxies directly.
						PolyProxy proxy1 = polyproxies[proxy1index], proxy2 = polyproxies[proxy2index];
						proxy1.jointproxy = proxy2;
						proxy2.jointproxy = proxy1;
						proxy1.isjointhoster = true;
						proxy2.isjointhoster = false;
						proxy1.jointline = proxy1.polygons[polyindex1].linesegments[linesegindex1];
						proxy2.jointline = proxy2.polygons[polyindex2].linesegments[linesegindex2];
						proxy2.type = proxy1.type = ProxyType.JOINTBOX;
					}
					else
					{
						int num_p = int.Parse(tokens[0]);
						double depth = 0;
						if (tokens.Length > 1)
							depth = double.Parse(tokens[1]);
						// A header without a third token keeps the previous box's segindex, which
						// starts at -1.
						if (tokens.Length > 2)
							index = int.Parse(tokens[2]);
						List<Point2> points = new List<Point2>();
						List<Point3> points3 = new List<Point3>();
						line = f_room.ReadLine();
						tokens = line.Split(deli);
						for (int i = 0, j = 0; i < num_p; i++, j += 2)
						{
							double x = double.Parse(tokens[j]);
							double y = double.Parse(tokens[j + 1]);
							Point2 p = new Point2(new Vector2d(x, y));
							points.Add(p);
						}
						line = f_room.ReadLine();
						tokens = line.Split(deli);
						for (int i = 0, j = 0; i < num_p; i++, j += 3)
						{
							double x = double.Parse(tokens[j]);
							double y = double.Parse(tokens[j + 1]);
							double z = double.Parse(tokens[j + 2]);
							Point3 p = new Point3(new Vector3d(x, y, z));
							points3.Add(p);
						}
						PolyProxy box = new PolyProxy(points, points3);
						box.depth = depth;
						box.segindex = index;
						// The points are tried as a box first and as a planar quad second. A
						// message is printed if neither shape fits.
						if (!box.MakeBox())
						{
							if (!box.MakePlanarQuad())
								Program.OutputText("@ReadRoomConf::unknow proxy type!", true);
						}
						// Only the first box record becomes the room layout. Every later record is
						// appended to polyproxies, so the indices in the file match only if the
						// list started empty.
						if (proxyindex == 0)
						{
							roomlayout = new RoomLayout(box);
							roomlayout.viewportheight = imgheight;
							roomlayout.viewportwidth = imgwidth;
							roomlayout.CreateCalibratingLines();
						}
						else
							polyproxies.Add(box);

					}

					proxyindex++;
				}
				// Runs once all records are loaded, so proxy indices reflect the final list.
				AssignProxyIndex();
				has3dobjects = (polyproxies.Count > 0);
				RenderSolidProxies = false;
			}
			return true;
		}

		#endregion

		#region reading/writing files
		public bool LoadLayeringImage(string file)
		{
			if (false == System.IO.File.Exists(file))
				return false;
			imlayer = new Image<Bgr, Byte>(file);
			return true;
		}

		/// <summary>
		/// Exports each room polygon and each visible proxy polygon as a .ply file plus a warped
		/// texture .png. The name is built from the full image file name including its extension:
		/// "dir\\room.jpg" gives "dir\\room.jpg_room_0.ply" and "dir\\room.jpg_proxy_0.png".
		/// </summary>
		public void SaveObjectsAndTextures()
		{
			string filename = imagename;
			int fn = filename.LastIndexOf("\\");
			int ln = filename.Length - fn - 1;
			string shortfilename = filename.Substring(fn + 1, ln);
			string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filename), shortfilename);
			string roomfilename = dir + "_room_";
			string proxyfilename = dir + "_proxy_";
			int i = 0;

			// Room textures are warped from imlayer, so LoadLayeringImage must have succeeded
			// first. Proxy textures below come from image.
			foreach (Polygon p in roomlayout.box.polygons)
			{
				string proxyfilename1 = roomfilename + i + ".ply";
				string proxyfilename2 = roomfilename + i + ".png";
				Image<Bgr, Byte> warpedimg = WarpPolygonRegion2Texture(imlayer, p);
				warpedimg.Save(proxyfilename2);
				SavePly(proxyfilename1, p);
				i++;		
			}

			i = 0;
			foreach (PolyProxy proxy in polyproxies)
			{
				foreach (Polygon p in proxy.polygons)
				{
					// Hidden polygons are skipped without using up a number, so the proxy file
					// numbers stay consecutive.
					if (!p.visible)
						continue;
					string proxyfilename1 = proxyfilename + i + ".ply";
					string proxyfilename2 = proxyfilename + i + ".png";
					Image<Bgr, Byte> warpedimg = WarpPolygonRegion2Texture(image, p);
					warpedimg.Save(proxyfilename2);
					SavePly(proxyfilename1, p);
					i++;
				}
			}
			Program.OutputText("Saved obj and texture files successfully!", true);
		}

		/// <summary>
		/// Loads the image and sizes the dependent state from it: the label map is height-by-width.
		/// The GL texture, feature lines, view bounds and viewport are then set up from the same
		/// image.
		/// </summary>
		public void ReadImage(string filename)
		{
			image = new Image<Bgr, Byte>(filename);
			imgwidth = image.Width;
			imgheight = image.Height;
			imageview = new ImageViewer();
			imagelabel = new int[imgheight, imgwidth];
			extendimage = ExtendImage(image);

			CreateGLTxture(image, layertxtid);
			ComputeImgFeatureLines();
			parentview.SetBallBounds(imgwidth, imgheight);
			SetGLViewPort(imgwidth, imgheight);

		}

		public void SaveImage(string filename)
		{
			image.Save(filename);
		}

		/// <summary>
		/// Writes a PostScript drawing of the image frame, every proxy's edges and its points as
		/// filled circles of radius 5. Nothing is written when there are no proxies.
		/// </summary>
		public void SaveProxies2PS(string filename)
		{
			if (polyproxies.Count < 1)
				return;
			System.IO.StreamWriter f_line = new System.IO.StreamWriter(filename);
			f_line.WriteLine("newpath");
			f_line.WriteLine("0 0 1 setrgbcolor");
			f_line.WriteLine("0 0 0 setrgbcolor");
			f_line.WriteLine(".5 setlinewidth");

			double w = imgwidth, h = imgheight;
			Vector2d p1 = new Vector2d(0, 0), p2 = new Vector2d(w, 0), p3 = new Vector2d(w, h), p4 = new Vector2d(0, h);
			f_line.WriteLine(p1.x + " " + p1.y + " moveto " + p2.x + " " + p2.y + " lineto stroke");
			f_line.WriteLine(p2.x + " " + p2.y + " moveto " + p3.x + " " + p3.y + " lineto stroke");
			f_line.WriteLine(p3.x + " " + p3.y + " moveto " + p4.x + " " + p4.y + " lineto stroke");
			f_line.WriteLine(p4.x + " " + p4.y + " moveto " + p1.x + " " + p1.y + " lineto stroke");

			foreach (PolyProxy p in polyproxies)
			{
				List<LineSegment> lines = new List<LineSegment>();
				lines.AddRange(p.polygons[0].linesegments);
				lines.AddRange(p.polygons[1].linesegments);
				// Adds the four edges joining corner i of polygon 0 to corner i of polygon 1. This
				// relies on both polygons having at least four points in matching order.
				for (int i = 0; i < 4; ++i)
					lines.Add(new LineSegment(p.polygons[0].points[i], p.polygons[1].points[i]));
				foreach (LineSegment l in lines)
				{
					Vector2d u = l.u.pos, v = l.v.pos;
					// y is flipped as h - y because PostScript puts its origin at the bottom left,
					// while image rows grow downward.
					f_line.WriteLine(u.x + " " + (h - u.y) + " moveto " + v.x + " " + (h - v.y) + " lineto stroke");
				}
			}
			double r = 5;
			// Each proxy point is drawn as a filled circle, with y flipped the same way as the
			// edges.
			foreach (PolyProxy p in polyproxies)
			{
				foreach (Point2 pp in p.points)
					f_line.WriteLine("newpath " + pp.pos.x + " " + (h - pp.pos.y) + " " + r + " 0 360 arc closepath fill");
			}
			f_line.WriteLine("showpage");
			f_line.Close();
			Program.OutputText("Saved ps file to: " + filename, true);
		}

		/// <summary>
		/// Writes one line per box, room box first, listing the texcoord x y pair of each point in
		/// the same order as SaveRoomConfiguration.
		/// </summary>
		public void SaveProxiesTextureCoords(string filename)
		{
			if (roomlayout == null)
				return;
			System.IO.StreamWriter f_out = new System.IO.StreamWriter(filename);
			PolyProxy roombox = roomlayout.box;
			List<PolyProxy> allboxes = new List<PolyProxy>();
			allboxes.Add(roombox);
			allboxes.AddRange(polyproxies);
			foreach (PolyProxy pr in allboxes)
			{
				int num_p = pr.points.Count;
				foreach (Point2 p2 in pr.points)
					f_out.Write(p2.texcoord.x + " " + p2.texcoord.y + " ");
				f_out.Write("\n");
			}
			f_out.Close();
			Program.OutputText("Saved texture coordinates file to: " + filename, true);
		}

		/// <summary>
		/// Line k of the file sets the texture coordinates of the room box when k is 0 and of
		/// polyproxies[k-1] otherwise. The boxes must already be loaded in file order, since each
		/// line is read as pr.points.Count pairs.
		/// </summary>
		public bool ReadObjectsTexutreCoords(string filename)
		{
			if (false == System.IO.File.Exists(filename))
			{
				Program.OutputText("- failed to read texture coordinates file, not exist...", true);
				return false;
			}
			using (System.IO.StreamReader f_in = new System.IO.StreamReader(filename))
			{
				char[] deli = { ' ', '\t' };
				string line = "";
				string[] tokens;
				int proxyindex = 0;
				while (f_in.Peek() > -1)
				{
					List<Point2> points = new List<Point2>();
					List<Point3> points3 = new List<Point3>();
					line = f_in.ReadLine();
					tokens = line.Split(deli);
					PolyProxy pr=null;
					// The first line belongs to the room box, matching the order in which
					// SaveProxiesTextureCoords writes.
					if (proxyindex == 0)
						pr = roomlayout.box;
					else
						pr = polyproxies[proxyindex - 1];
					int num_p = pr.points.Count;
					for (int i = 0, j = 0; i < num_p; i++, j += 2)
					{
						double xcoord = double.Parse(tokens[j]);
						double ycoord = double.Parse(tokens[j + 1]);
						pr.points[i].texcoord = new Vector2d(xcoord, ycoord);
					}
					proxyindex++;
				}
			}
			return true;
		}

		/// <summary>
		/// Looks for mattes in a "trimap" folder beside the image. The base matte "name_a" is
		/// required; after it, "name_a1", "name_a2" and so on are loaded until one fails.
		/// </summary>
		public bool ReadAlphaMattingAll()
		{
			string path = System.IO.Path.GetDirectoryName(imagename);
			string name = System.IO.Path.GetFileNameWithoutExtension(imagename);
			path = System.IO.Path.Combine(path, "trimap");
			name = System.IO.Path.Combine(path, name);
			if (!System.IO.Directory.Exists(path))
				return false;
			string f = name + "_a";
			if (!ReadAlphaMatting(f))
				return false;
			int i = 1;
			// Stops at the first numbered matte that cannot be read. The result is still true,
			// because the base matte succeeded.
			while (true)
			{
				f = name + "_a" + i.ToString();
				if (!ReadAlphaMatting(f))
					break;
				i++;
			}
			return true;
		}
		#endregion
	}
}
