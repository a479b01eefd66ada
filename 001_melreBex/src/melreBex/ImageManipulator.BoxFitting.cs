/*
 * Fits quad and box proxies to image lines and vanishing points, keeps proxies' image points in
 * step with their 3D points after deformation, and labels image pixels with proxy faces. Lines and
 * points are homogeneous image coordinates: crossing two points (x, y, 1) gives the line through
 * them, and crossing two lines gives their meeting point, which HomogenousNormalize brings back to
 * z = 1. Fitted corners are lifted to 3D through the camera calibrator and wrapped in a PolyProxy.
 * BindTextures writes face texture indices into imagelabel, choosing among overlapping faces the
 * one with the smallest GLUProject window depth, and then calls ProjectTexture2Proxies.
 */
using System;
using System.Collections.Generic;

using System.Drawing;

using Tao.OpenGl;

using MyGeometry;

using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;

namespace melreBex{
	public partial class ImageManipulator : IDisposable {
		
		/// <summary>
		/// Fits a quad on room face attachindex from the hull's first two lines toward one
		/// vanishing point and first two toward another, the pair chosen per face. Each group needs
		/// at least two lines or the indexing below throws; an attachindex outside 0 to 4 leaves
		/// both groups empty.
		/// </summary>
		public PolyProxy FitAxisAlignedPlanarQuad(Hull hull,int attachindex){
			if(attachindex==-1){
				return null;
			}
			
			List<LineSegment> uv_segs=new List<LineSegment>();
			List<LineSegment> uw_segs=new List<LineSegment>();
			
			//get proper linesegments
			switch(attachindex){
				case 0:
				case 1:
					foreach(LineSegment seg in hull.linesegments){ if(seg.vanishingindex==0){ uv_segs.Add(seg);} }
					foreach(LineSegment seg in hull.linesegments){ if(seg.vanishingindex==1){ uw_segs.Add(seg);} }
					break;
				case 2:
				case 4:
					foreach(LineSegment seg in hull.linesegments){ if(seg.vanishingindex==0){ uv_segs.Add(seg);} }
					foreach(LineSegment seg in hull.linesegments){ if(seg.vanishingindex==2){ uw_segs.Add(seg);} }
					break;
				case 3:
					foreach(LineSegment seg in hull.linesegments){ if(seg.vanishingindex==1){ uv_segs.Add(seg);} }
					foreach(LineSegment seg in hull.linesegments){ if(seg.vanishingindex==2){ uw_segs.Add(seg);} }
					break;
			}
			//line x and y
			LineSegment xline=uv_segs[0];
			LineSegment yline=uv_segs[1];
			//line z and axis
			LineSegment zline=uw_segs[0];
			LineSegment zaxis=uw_segs[1];
			//l1 (x)
			Vector3d l1=new Vector3d(xline.u.pos,1).Cross(new Vector3d(xline.v.pos,1));
			
			//l2 (y)
			Vector3d l2=new Vector3d(yline.u.pos,1).Cross(new Vector3d(yline.v.pos,1));
			
			//l3 (z)
			Vector3d l3=new Vector3d(zline.u.pos,1).Cross(new Vector3d(zline.v.pos,1));
			
			//l4 (axis)
			Vector3d l4=new Vector3d(zaxis.u.pos,1).Cross(new Vector3d(zaxis.v.pos,1));
			
			//the proxy
			Vector3d p1=l1.Cross(l3);p1.HomogenousNormalize();
			Vector3d p2=l1.Cross(l4);p2.HomogenousNormalize();
			Vector3d p3=l2.Cross(l3);p3.HomogenousNormalize();
			Vector3d p4=l2.Cross(l4);p4.HomogenousNormalize();
			
			// The corner order l1∩l3, l1∩l4, l2∩l4, l2∩l3 lets each pair of consecutive corners
			// share a line, so the four run around the quad; parallel lines meet at infinity and
			// give infinite coordinates.
			List<Point2> points=new List<Point2>();
			points.Add(new Point2(p1.ToVector2d()));
			points.Add(new Point2(p2.ToVector2d()));
			points.Add(new Point2(p4.ToVector2d()));
			points.Add(new Point2(p3.ToVector2d()));
			
			List<Point3> points3=new List<Point3>();
			foreach(Point2 p in points){
				// Each corner is lifted onto the 3D room face attachindex, so points and points3
				// stay paired by position.
				Vector3d p3d=ProjectScreenPoint2RoomFace(p.pos,attachindex);
				points3.Add(new Point3(p3d));
			}
			
			PolyProxy res=new PolyProxy(points,points3);
			res.MakePlanarQuad();
			
			return res;
		}
		
		/// <summary>
		/// Builds an eight-corner box from three image lines, with vps the three vanishing points.
		/// z is the edge toward vps[2]; its end with the larger y is usepoint, the base corner, and
		/// the other end is otherpoint. x, toward vps[0], gives the base corner from, and y, toward
		/// vps[1], gives to.
		/// </summary>
		public PolyProxy MakeAlignedBox(LineSegment x, LineSegment y, LineSegment z, Vector2d[] vps){
			Point2 usepoint=(z.u.pos.y>z.v.pos.y)?z.u:z.v;
			Point2 otherpoint=(usepoint==z.u)?z.v:z.u;
			Vector3d vp0=new Vector3d(vps[0],1);
			Vector3d vp1=new Vector3d(vps[1],1);
			Vector3d vp2=new Vector3d(vps[2],1);
			Vector2d from=new Vector2d();//from is above
			Vector2d to=new Vector2d();
			Vector2d center;
			bool findoutfrom=true;
			bool findoutto=true;
			//line x is used to find from point, line y is used to find to point, if either (x,y) fails then use line z

			if(x.u==usepoint){//parallel to line z
				from=x.v.pos;
			}
			else if(x.v==usepoint){//parallel to line z
				from=x.u.pos;
			}
			else if(x.u==otherpoint ||x.v==otherpoint){//not parallel to line z at all
				Point2 another=(x.u==otherpoint)?x.v:x.u;
				Vector3d l1=new Vector3d(vps[0],1).Cross(new Vector3d(usepoint.pos,1));
				Vector3d l2=new Vector3d(vps[2],1).Cross(new Vector3d(another.pos,1));
				Vector3d pt=l1.Cross(l2);
				pt.HomogenousNormalize();
				from=pt.ToVector2d();
			}
			else{
				findoutfrom=false;
			}
			
			// the to point
			if(y.u==usepoint){
				to=y.v.pos;
			}
			else if(y.v==usepoint){
				to=y.u.pos;
			}
			else if(y.u==otherpoint ||y.v==otherpoint){//not parallel to line z at all
				Point2 another=(y.u==otherpoint)?y.v:y.u;
				Vector3d l1=new Vector3d(vps[1],1).Cross(new Vector3d(usepoint.pos,1));
				Vector3d l2=new Vector3d(vps[2],1).Cross(new Vector3d(another.pos,1));
				Vector3d pt=l1.Cross(l2);
				pt.HomogenousNormalize();
				to=pt.ToVector2d();
			}
			else{
				findoutto=false;
			}
			
			// if either (x,y) fail to find "from" or "to", use the shared corner of x and y, usually is the case where the box is like a cube...
			if(!findoutfrom || !findoutto){
				Point2 fromside, toside;
				if(x.u==y.v){ fromside=x.v; toside=y.u; }
				else if(x.u==y.u){ fromside=x.v; toside=y.v; }
				else if(x.v==y.u){ fromside=x.u; toside=y.v; }
				else if(x.v==y.v){ fromside=x.u; toside=y.u; }
				else{
					throw new ArgumentException("z is disconnected with x and y!!");
				}
				
				Vector3d l1_=vp0.Cross(new Vector3d(toside.pos,1));
				Vector3d l2_=vp1.Cross(new Vector3d(fromside.pos,1));
				Vector3d pt_=l1_.Cross(l2_);
				pt_.HomogenousNormalize();
				
				bool pointnotonothers=x.u!=usepoint && x.v!=usepoint && y.u!=usepoint && y.v!=usepoint;
				// If x or y touches usepoint, pt_ is itself the missing corner; otherwise pt_ is
				// carried along the line toward vps[2] onto the line from usepoint toward vps[0]
				// or vps[1].
				if(!pointnotonothers){
					if(!findoutfrom){
						from=pt_.ToVector2d();
					}
					else{
						to=pt_.ToVector2d();
					}
				}
				else{
					if(!findoutfrom){
						Vector3d l1_1=vp0.Cross(new Vector3d(usepoint.pos,1));
						Vector3d l2_1=vp2.Cross(pt_);
						Vector3d pt_1=l1_1.Cross(l2_1);
						pt_1.HomogenousNormalize();
						from=pt_1.ToVector2d();
					}
					else if(!findoutto){
						Vector3d l1_1=vp1.Cross(new Vector3d(usepoint.pos,1));
						Vector3d l2_1=vp2.Cross(pt_);
						Vector3d pt_1=l1_1.Cross(l2_1);
						pt_1.HomogenousNormalize();
						to=pt_1.ToVector2d();
					}
				}
			}
			// center, the base corner opposite usepoint, is where the line from to toward vps[0]
			// meets the line from from toward vps[1].
			Vector3d intersect=vp0.Cross(new Vector3d(to,1)).Cross(vp1.Cross(new Vector3d(from,1)));
			intersect.HomogenousNormalize();
			center=intersect.ToVector2d();
			
			// cc, computed from both ends of z, becomes top corner 5; its z is the height added to
			// base corners b, c_ and d to get the other top corners, which are then projected back
			// into the image.
			Vector3d cc=cameracalibrator.Compute3DCoordinate(otherpoint.pos,usepoint.pos);
			Vector3d pp=new Vector3d(0,0,cc.z);
			
			Vector3d a=cameracalibrator.ComputePointGround3dPos(usepoint.pos);
			Vector3d b=cameracalibrator.ComputePointGround3dPos(from);
			Vector3d c_=cameracalibrator.ComputePointGround3dPos(to);
			Vector3d d=cameracalibrator.ComputePointGround3dPos(center);
			
			Vector3d e=b+pp;
			Vector3d f=c_+pp;
			Vector3d g=d+pp;
			
			Vector2d E=cameracalibrator.ComputePointImgPos(e);
			Vector2d F=cameracalibrator.ComputePointImgPos(f);
			Vector2d G=cameracalibrator.ComputePointImgPos(g);
			Vector2d C=cameracalibrator.ComputePointImgPos(cc);
			
			// Indices 0 to 3 hold the base corners from, usepoint, to and center, and indices 4 to
			// 7 hold the top corners above them in the same order; the image and 3D arrays share
			// this order.
			Point2[] points=new Point2[8];
			points[0]=new Point2(from);
			points[1]=usepoint;
			points[2]=new Point2(to);
			points[3]=new Point2(center);
			points[4]=new Point2(E);
			points[5]=otherpoint;
			points[6]=new Point2(F);
			points[7]=new Point2(G);
			
			Point3[] points3=new Point3[8];
			points3[0]=new Point3(b);
			points3[1]=new Point3(a);
			points3[2]=new Point3(c_);
			points3[3]=new Point3(d);
			points3[4]=new Point3(e);
			points3[5]=new Point3(cc);
			points3[6]=new Point3(f);
			points3[7]=new Point3(g);
			
			PolyProxy prox=new PolyProxy(points,points3);
			prox.MakeBox();
			
			return prox;
		}
		
		/// <summary>
		/// Finds the vertices of poly where a line from pt just touches it. A vertex counts when
		/// every other vertex lies on one side of the line through it and pt, with values within
		/// 0.00001 counting as on the line. Only the first vertex found for each sign is kept. For
		/// the unit square seen from (2, 0.5), the line through (1, 0) has the others on the
		/// positive side and the line through (1, 1) has them on the negative side, so those two
		/// vertices are returned.
		/// </summary>
		public Vector2d[] FindTangentPoints(Vector2d pt, Vector2d[] poly){
			List<Vector2d> lt=new List<Vector2d>();
			List<int> sides=new List<int>();
			int n=poly.Length;
			for(int i=0;i<n;i++){
				// lsg = (a, b, c) is the line a x + b y + c = 0, so poly[j].Dot(normal) + lsg.z is
				// a signed value whose sign tells which side poly[j] is on.
				Vector3d lsg=(new Vector3d(poly[i],1)).Cross(new Vector3d(pt,1));
				Vector2d normal=lsg.ToVector2d();
				bool onsameside=true;
				double v=0;
				for(int j=0;j<n;j++){
					if(j!=i){
						v=poly[j].Dot(normal)+lsg.z;
						break;
					}
				}
				
				double sum=0;
				for(int j=0;j<n;j++){
					if(j!=i){
						double l=poly[j].Dot(normal)+lsg.z;
						sum+=l;
						if(Math.Abs(l)>.00001 && l*v<0){
							onsameside=false;
							break;
						}
					}
				}
				if(onsameside){
					int side=System.Math.Sign(sum);
					if(!sides.Contains(side)){
						lt.Add(poly[i]);
						sides.Add(side);
					}
				}
			}
			if(lt.Count!=2) {
				Program.OutputText("less than 2 tangent pints found!, vp has problems, ",true);
				return null;
			}
			return lt.ToArray();
		}

		/// <summary>
		/// Sums two distances, so it is 0 only when box and contour match. The first part is the
		/// mean over contour segments of the average distance from each segment end to the nearest
		/// polygon edge, with polygons read as quads. The second is each box corner's distance to
		/// the nearest segment, summed and divided by 8 to match an eight-corner box. An empty
		/// contour gives NaN.
		/// </summary>
		public double ComputeFittingError(PolyProxy box, List<LineSegment> contour){
			double res=0;
			foreach(LineSegment s in contour){
				double dist1=double.MaxValue;
				double dist2=double.MaxValue;
				foreach(Polygon p in box.polygons){
					for(int i=0;i<4;i++){
						Vector2d a=p.points[i].pos;
						Vector2d b=p.points[(i+1)%4].pos;
						double d1=Distance2LineSegment(s.u.pos, a, b);
						if(dist1>d1) dist1=d1;
						double d2=Distance2LineSegment(s.v.pos, a, b);
						if(dist2>d2) dist2=d2;
					}
				}
				res+= (dist1+dist2)/2;
			}
			double err=0;
			//sym error
			foreach(Point2 p in box.points){
				double disti=double.MaxValue;
				foreach(LineSegment s in contour){
					double d1=Distance2LineSegment(p.pos, s.u.pos, s.v.pos);
					if(disti>d1) disti=d1;
				}
				err+= disti;
			}
			return err/8+res/contour.Count;
		}
		
		/// <summary>
		/// A polygon among the room box's first five counts if any shape point lies inside it. One
		/// hit returns its index and exactly the pair 2 and 4 returns 2; anything else returns -1,
		/// for which FitAxisAlignedPlanarQuad returns null.
		/// </summary>
		public int FindShape2DAttachIndex(Shape2D shape){
			List<int> attindex=new List<int>();
			//in this order, ground, top, left, right and center
			for(int i=0;i<5;i++){
				Polygon p=roomlayout.box.polygons[i];
				foreach(Point2 pp in shape.points){
					if(Shape2D.PointInPoly(new Vector2d(pp.pos.x,pp.pos.y),p)){
						attindex.Add(i);
						break;
					}
				}
			}
			if(attindex.Count==1){
				return attindex[0];
			}
			else if(attindex.Count==2){
				if((attindex[0]==2 && attindex[1]==4) || (attindex[0]==4 && attindex[1]==2)){
					return 2;
				}
			}
			return -1;
		}
		
		/// <summary>
		/// The casts truncate toward zero and the bounds are inclusive, so x = -0.5 becomes 0 and
		/// passes, and x = imgwidth passes too.
		/// </summary>
		public bool PointInImage(Vector2d p){
			int tol=0;
			if((int)p.x<-tol || (int)p.x>imgwidth+tol || (int)p.y<-tol || (int)p.y>imgheight+tol){
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the viewport from OpenGL on each call but uses the stored glmodelviewmatrix and
		/// glprojectionmatrix, so it needs a current GL context and both fields set.
		/// </summary>
		public Vector3d GLUProject(Vector3d p){
			int[] viewport=new int[4];
			Gl.glGetIntegerv(Gl.GL_VIEWPORT, viewport);
			
			double wx, wy, wz;
			Glu.gluProject(p.x, p.y, p.z,
				glmodelviewmatrix, glprojectionmatrix, viewport,
				out wx, out wy, out wz);
			
			return new Vector3d(wx,wy,wz);
		}
		
		/// <summary>
		/// Fills bbmimage with one vector per pixel, following the boundaries in imgboundry. A
		/// boundary pixel (Blue nonzero) with at least two boundary 4-neighbours gets the unit
		/// direction from its first to its second such neighbour, in (row, column) terms, scaled by
		/// Blue / 255; a horizontal run gives (0, 1). These pixels seed a breadth-first spread.
		/// </summary>
		public void GetImageBBM(){
			//we take a similar strategy of computing boundry map, only consider boundries inside the polygon
			int rows=imgboundry.Rows;
			int cols=imgboundry.Cols;
			
			bbmimage=new Vector2d[rows,cols];
			
			int[] da4={-1,0,0,1};
			int[] db4={0,-1,1,0};
			
			bool[,] visited=new bool[rows,cols];
			Queue<Point> q=new Queue<Point>();
			//the original boundry modle
			int numboundries=0;
			for(int i=0;i<rows;i++){
				for(int j=0;j<cols;j++){
					Bgr bb=imgboundry[i,j];
					if(bb.Blue != 0){
						List<Vector2d> nf=new List<Vector2d>();
						for(int k=0;k<4;k++){
							int ia=i+da4[k];
							int ib=j+db4[k];
							if(ia>=0&&ia<rows&&ib>=0&&ib<cols){
								Bgr boundry=imgboundry[ia,ib];
								if(boundry.Blue!=0){
									nf.Add(new Vector2d(ia,ib));
								}
							}
						}
						if(nf.Count>1){
							double scale=imgboundry[i,j].Blue/255;
						    Vector2d raw=(nf[1]-nf[0]).Normalize();
						    bbmimage[i,j]=raw*scale;
						    visited[i,j]=true;
						    numboundries++;
						    for(int k=0;k<4;k++){
						    	int ia=i+da4[k];
						    	int ib=j+db4[k];
						    	if(ia>=0&&ia<rows&&ib>=0&&ib<cols){
						    		if(imgboundry[ia,ib].Blue==0){
						    			q.Enqueue(new Point(ia,ib));
						    		}
						    	}
						    }
						}
					}
				}
			}
			//we trace backwards
			int loopcount=15*numboundries;
			// Each unvisited pixel taken from the queue gets the mean of its visited neighbours'
			// vectors, and the count is capped at 15 filled pixels per seed; unreached pixels stay
			// zero. A neighbour pointing against the running sum is subtracted, so (0, 1) and (0,
			// -1) sum to (0, 2) and average to (0, 1).
			while(q.Count>0 && loopcount!=0){
				Point k=q.Dequeue();
				int kp0=k.X;
				int kp1=k.Y;
				if(!visited[kp0,kp1]){
					bbmimage[kp0,kp1]=new Vector2d(0,0);
					int numadj=0;
				    for(int i=0;i<4;i++){
				    	int idi=kp0+da4[i];
				    	int idj=kp1+db4[i];
				        if(idi>=0&&idi<rows&&idj>=0&&idj<cols){
				            if(visited[idi,idj]){
				                Vector2d toadd=bbmimage[idi,idj];
				                if(bbmimage[kp0,kp1].Dot(toadd)<0) bbmimage[kp0,kp1]-=toadd;
				                else bbmimage[kp0,kp1]+=toadd;
				                numadj++;
				            }
				            if(!visited[idi,idj]){
				                q.Enqueue(new Point(idi,idj));
				            }
				        }
				    }
				    // numadj is at least 1, because every pixel is queued by a pixel that is
				    // visited, or marked visited, before the queued one is dequeued.
				    bbmimage[kp0,kp1]/=numadj;
				    visited[kp0,kp1]=true;
					loopcount--;
				}
			}
		}
		
		/// <summary>
		/// Replaces the closed outline with a step path through integer points. Between each point
		/// and the next, wrapping to the first, it walks along x at the first point's y and then
		/// along y, leaving out both ends. From (0, 0) to (3, 2) it adds (0, 0), (1, 0), (2, 0) and
		/// (2, 1), and the next pass adds (3, 2).
		/// </summary>
		public void CompleteProfile(ref System.Drawing.Point[] profile){
			
			List<System.Drawing.Point> newprofile=new List<System.Drawing.Point>();
			
			int n=profile.Length;
			for(int i=0;i<n;i++){
				System.Drawing.Point p1=profile[i];
				System.Drawing.Point p2=profile[(i+1)%n];
				newprofile.Add(p1);

				int diffx=Math.Abs(p2.X-p1.X);
				int signx=Math.Sign(p2.X-p1.X);
				for(int k=1;k<diffx;k++){
					System.Drawing.Point p=new System.Drawing.Point(p1.X+signx*k,p1.Y);//the x value
					newprofile.Add(p);
				}
				int latestx=newprofile[newprofile.Count-1].X;
				
				int diffy=Math.Abs(p2.Y-p1.Y);
				int signy=Math.Sign(p2.Y-p1.Y);
				for(int k=1;k<diffy;k++){
					System.Drawing.Point p=new System.Drawing.Point(latestx,p1.Y+signy*k);
					newprofile.Add(p);
				}
			}
			profile=newprofile.ToArray();
		}
		
		/// <summary>
		/// Shows img warped by the homography between src and tar, using cubic interpolation and
		/// black outside. With the inverse-map flag, OpenCV reads the matrix as mapping output
		/// pixels to input pixels.
		/// </summary>
		public void ProjectHomographyImage(Image<Bgr,byte> img, Polygon src, Polygon tar){
			Matrix3d homo=GetHomography(src, tar);
			Matrix<double> homomat = new Matrix<double>(3, 3);
			for(int i=0;i<3;i++){
				for(int j=0;j<3;j++){
					homomat[i, j] = homo[i,j];
				}
			}
			Image<Bgr,byte> transformed=img.WarpPerspective(homomat,INTER.CV_INTER_CUBIC,WARP.CV_WARP_INVERSE_MAP,new Bgr(0,0,0));
			Emgu.CV.UI.ImageViewer viewer2 = new Emgu.CV.UI.ImageViewer(transformed);
			viewer2.Show();
		}
		
		/// <summary>
		/// Points are paired by index, and null is returned when the counts differ;
		/// ComputeHomographyMatrix receives the target points first.
		/// </summary>
		public Matrix3d GetHomography(Shape2D src, Shape2D tar){
			if(src.points.Count!=tar.points.Count){
				return null;
			}
			int cnt=src.points.Count;
			Vector2d[] srcpoints=new Vector2d[cnt];
			Vector2d[] tarpoints=new Vector2d[cnt];
			for(int i=0;i<cnt;i++){
				srcpoints[i]=src.points[i].pos;
				tarpoints[i]=tar.points[i].pos;
			}
			return CameraCalibrator.ComputeHomographyMatrix(tarpoints, srcpoints);
		}
		
		public void CreateNonLocalEditor(){
			editor=new NonLocalEditor(polyproxies, proxygroups, bigbox);
		}
		/// <summary>
		/// The editor is built once from the current proxies, groups and bigbox, and Init runs on
		/// every call.
		/// </summary>
		public void InitEdit(){
			if(editor==null){
				CreateNonLocalEditor();
			}
			editor.Init();
		}
		
		/// <summary>
		/// Nothing happens without an editor or while disablepropatation is set; afterwards
		/// polyproxies is the editor's own list.
		/// </summary>
		public void Propagate(){
			if(editor!=null && !disablepropatation){
				editor.Propagate(selectedproxy, selectedpolyface);
				polyproxies=editor.proxies;
			}
		}
		
		/// <summary>
		/// For each proxy, calls UpdateOldPos on its 3D points, its centre and its freshly created
		/// propagating points, and resets those points' R to identity. It then recomputes points[k]
		/// from points3[k] through the calibrator and redoes the face centres.
		/// </summary>
		public void DeformUpdate(){
			if(selectedproxy==null){
				return;
			}
			previoushandle=selectedproxy;

			foreach(PolyProxy proxy in polyproxies){
				foreach(Point3 p3 in proxy.points3){
					p3.UpdateOldPos();
				}
				proxy.Compute3DInfo();
				//3D center
				proxy.center.UpdateOldPos();
				//all polygons
				foreach(Polygon poly in proxy.polygons){
					poly.CreatePropagatingPoints();
					//center
					poly.center.UpdateOldPos();
					//points
					foreach(Point3 pp in poly.propagatepoints3){
						pp.R=Matrix3d.IdentityMatrix();
						pp.UpdateOldPos();
					}
				}
				//update image points
				int cnt=0;
				foreach(Point3 proxypoint in proxy.points3){
					proxy.points[cnt++].pos=cameracalibrator.ComputePointImgPos(proxypoint.pos);
				}
				foreach(Polygon polyface in proxy.polygons){
					polyface.ComputeCenter();
				}
			}
			
			// When bigbox is selected, copiedproxes are updated through UpdateProxy and only then
			// appended to polyproxies and cleared.
			if(selectedproxy==bigbox){
				//repcontainer is a special case of general proxy
				//we need to update region... 
				UpdateProxy(bigbox,null);
				CreateProxyEditMetaphors(bigbox);
				//we also need to update those widgets containing rep-widgets...
				foreach(PolyProxy proxy in copiedproxes){
					UpdateProxy(proxy,null);
				}
				polyproxies.AddRange(copiedproxes);
				copiedproxes.Clear();
			}
			
			CreateProxyEditMetaphors();
			
			//unselect all faces, and deselect polyface
			selectedpolyface=null;
			selectedfaces.Clear();
		}
		
		//deform update all is typically serveal the mapping function since we don't update the local info
		public void DeformUpdateAll(){
			// Unlike DeformUpdate, this keeps each polygon's existing propagating points,
			// overwrites their positions index by index from points3 and skips polygons that have
			// none; it then reruns the mapping through DoAllMapping.
			foreach(PolyProxy proxy in polyproxies){
				foreach(Point3 p3 in proxy.points3){
					p3.UpdateOldPos();
				}
				proxy.Compute3DInfo();
				//3D center
				proxy.center.UpdateOldPos();
				//update all polygons
				foreach(Polygon poly in proxy.polygons){
					//3D points
					if(poly.propagatepoints3!=null){
						int cnt0=0;
						foreach(Point3 pp in poly.points3){
							poly.propagatepoints3[cnt0++].pos=pp.pos;
						}
						foreach(Point3 pp in poly.propagatepoints3){
							pp.R=Matrix3d.IdentityMatrix();
						}
					}
				}
				//update image points
				int cnt=0;
				foreach(Point3 proxypoint in proxy.points3){
					proxy.points[cnt++].pos=cameracalibrator.ComputePointImgPos(proxypoint.pos);
				}
				foreach(Polygon polyface in proxy.polygons){
					polyface.ComputeCenter();
				}
			}
			CreateProxyEditMetaphors();
			DoAllMapping();
		}
		
		/// <summary>
		/// A second call only logs. Pixels are labelled before ProjectTexture2Proxies runs.
		/// </summary>
		public void BindTextures(){
			if(textbinded){
				Program.OutputText("texture already binded!",true);
				return;
			}
			ProjectPixels2Proxies();
			ProjectTexture2Proxies();
			
			textbinded=true;
		}
		public void FindProxiesDepth(){
			foreach(PolyProxy proxy in polyproxies){
				Vector3d gluc=GLUProject(proxy.center.pos);
				proxy.depth=gluc.z;
			}
		}

		/// <summary>
		/// Copies src into res except pixels labelled from 1 up to, but not including, the texture
		/// index of room box polygon 0; if that index is 5, pixels with labels 1 to 4 are left as
		/// they are in res.
		/// </summary>
		public void CopyImgRoomTxtRegions(Image<Bgr,byte> src,Image<Bgr,byte> res){
			int smallest=1;
			int largest=roomlayout.box.polygons[0].textureindex;
			for(int i=0;i<imgheight;i++){
				for(int j=0;j<imgwidth;j++){
					int index=imagelabel[i,j];
					if(index>=smallest && index<largest){
					
					}
					else{
						res[i,j]=src[i,j];
					}
				}
			}
		}
		
        /// <summary>
        /// This and GetTargetEnclosingTxtQuads compute the same quad from the current image points,
        /// so what each field holds depends only on when it is called.
        /// </summary>
        public void GetSourceEnclosingTxtQuads(){
        	foreach(PolyProxy proxy in polyproxies){
        		proxy.srcenclosingtxtquad=GetPointsEnclosingQuad(proxy.points);
        	}
        }
        
        public void GetTargetEnclosingTxtQuads(){
        	foreach(PolyProxy proxy in polyproxies){
        		proxy.tarenclosingtxtquad=GetPointsEnclosingQuad(proxy.points);
        	}
        }
        
        public void GetProxyTxtQuads(){
        	foreach(PolyProxy proxy in polyproxies){
        		proxy.txtquads=new List<Polygon>();
        		foreach(Polygon poly in proxy.polygons){
        			if(poly.visible){
        				proxy.txtquads.Add(poly);
        			}
        		}
        	}
        }
        
		/// <summary>
		/// Without segments, a pixel with a nonzero label goes to the containing proxy polygon
		/// whose centre has the smallest window depth, and a zero-label pixel goes to such a room
		/// box polygon. Polygons still at -1 get indices counted up from 1 in row-major order of
		/// their first pixel; pixels inside no polygon keep their label.
		/// </summary>
		public void ProjectPixels2Proxies_Direct(){
			int smallest=1;
			int texturecounter=smallest;
			for(int i=0;i<imgheight;i++){
				for(int j=0;j<imgwidth;j++){
					int index=imagelabel[i,j];
					if(index!=0){//important pixels to be mapped
						Vector2d pt=new Vector2d(j,i);
						double dist=double.MaxValue;
						Polygon seleface=null;
						foreach(PolyProxy proxy in polyproxies){
							foreach(Polygon poly in proxy.polygons){
								if(Shape2D.PointInPoly(pt,poly)){
									double d=GLUProject(poly.center.pos).z;
									if(d<dist){
										seleface=poly;
										dist=d;
									}
								}
							}
						}
						if(seleface!=null){
							if(seleface.textureindex==-1){
								seleface.textureindex=texturecounter++;
							}
							imagelabel[i,j]=seleface.textureindex;
						}
					}
					else{//unimportant pixels to be mapped
						Vector2d pt=new Vector2d(j,i);
						double dist=double.MaxValue;
						Polygon seleface=null;
						foreach(Polygon poly in roomlayout.box.polygons){
							if(Shape2D.PointInPoly(pt,poly)){
								double d=GLUProject(poly.center.pos).z;
								if(d<dist){
									seleface=poly;
									dist=d;
								}
							}
						}
						if(seleface!=null){
							if(seleface.textureindex==-1){
								seleface.textureindex=texturecounter++;
							}
							imagelabel[i,j]=seleface.textureindex;
						}
					}
				}
			}
		}

		/// <summary>
		/// Each segment's pixels are matched only against its own shapes: segment 0 against the
		/// room box, segment k against proxies or slicing boxes whose segindex is k. All indices
		/// are reset to -1 first, so the counter starting at 1 gives each textured polygon a fresh
		/// index.
		/// </summary>
		public void ProjectPixels2Proxies(){
			//normal case
			if(segments==null){
				ProjectPixels2Proxies_Direct();
				return;
			}
			//clear
			List<PolyProxy> polyshapes=new List<PolyProxy>();
			polyshapes.Add(roomlayout.box);
			foreach(PolyProxy proxy in polyproxies){
				if(proxy.slicingboxes==null){
					polyshapes.Add(proxy);
				}
				else{
					polyshapes.AddRange(proxy.slicingboxes);
				}
			}
			foreach(PolyProxy sp in polyshapes){
				foreach(Polygon poly in sp.polygons){
					poly.textureindex=-1;
				}
			}
			int smallest=1+0;
			int texturecounter=smallest;
			for(int cnt=0;cnt<segments.Count;cnt++){
				List<Vector2d> subimage=segments[cnt];
				List<PolyProxy> subpolyshapes=new List<PolyProxy>();
				
				//first detemin the polyshapes for consideration
				if(cnt>0){
					foreach(PolyProxy sp in polyshapes){
						if(sp.segindex==cnt){
							subpolyshapes.Add(sp);
						}
					}
				}
				else{
					subpolyshapes.Add(roomlayout.box);
				}
				//do the actual mapping
				if(subpolyshapes.Count<1){
					continue;
				}
				List<Vector2d> unresolvedpoints=new List<Vector2d>();
				int mappedcount=0;
				foreach(Vector2d pt in subimage){
					//foreach point, we need to select the closest point
					List<Polygon> adjpolygons=new List<Polygon>();
					foreach(PolyProxy sp in subpolyshapes){
						foreach(Polygon poly in sp.polygons){
							if(Shape2D.PointInPoly(pt,poly)){
								adjpolygons.Add(poly);
							}
						}
					}
					Polygon seleface=null;
					// Where faces overlap, depth is taken at each face's point under the pixel,
					// not at its centre as in the direct path.
					if(adjpolygons.Count>1){
						double mindist=double.MaxValue;
						foreach(Polygon ap in adjpolygons){
							Vector3d s3d=ProjectScreenPoint2PolyFace(pt,ap);
							double dist=GLUProject(s3d).z;
							if(mindist>dist){
								mindist=dist;
								seleface=ap;
							}
						}
					}
					else if(adjpolygons.Count==1){
						seleface=adjpolygons[0];
					}
					if(seleface!=null){
						if(seleface.textureindex==-1){
							seleface.textureindex=texturecounter++;
						}
						imagelabel[(int)pt.y,(int)pt.x]=seleface.textureindex;
						mappedcount++;
					}
					else{
						unresolvedpoints.Add(pt);
					}
				}
				//boundry resolve for possible unmapped points, this should ONLY apply to the middle layers
				if(cnt!=0){
					foreach(Vector2d pt in unresolvedpoints){
						double mindist=double.MaxValue;
						Polygon seleface=null;
						//the nearby layers should be used
						foreach(PolyProxy sp in subpolyshapes){
							foreach(Polygon p in sp.polygons){
								if(p.textureindex!=-1){
									int v;
									double dist=Shape2D.Point2PolyBoundaryDist(pt,p.points,out v);
									if(dist<mindist) {
										mindist=dist;
										seleface=p;
									}
								}
							}
						}
						if(seleface!=null && seleface.textureindex!=-1){
							imagelabel[(int)pt.y,(int)pt.x]=seleface.textureindex;
							mappedcount++;
						}
					}
					if(mappedcount!=subimage.Count){
						Program.OutputText("@projectPixels2Proxies: has unassigned pixel!",true);
					}
				}
			}
			//create quad meshes
			foreach(PolyProxy proxy in polyshapes){
				proxy.txtquads=new List<Polygon>();
				foreach(Polygon poly in proxy.polygons){
					if(poly.textureindex!=-1){
						proxy.txtquads.Add(poly);
					}
				}
			}
		}
		
		public void FindPolygonSegmentIndex(){
			
		}
		
		/// <summary>
		/// For polyhedron proxies, a polygon without a texture index takes texture and textid from
		/// the first mirror-symmetric polygon that has an index. Only when it has no mirror list
		/// does it take them from its opposite polygon, and then only if that polygon has a
		/// texture.
		/// </summary>
		public void FindAllPolygonTextures(){
			foreach(PolyProxy proxy in polyproxies){
				if(proxy.type==ProxyType.polyhedron){
					foreach(Polygon poly in proxy.polygons){
						if(poly.textureindex==-1){
							if(poly.mirrorsymmetries!=null){
								foreach(Polygon mirr in poly.mirrorsymmetries){
									if(mirr.textureindex!=-1){
										poly.texture=mirr.texture;
										poly.textid=mirr.textid;
										break;
									}
								}
							}
							else if(poly.opposite!=null){
								if(poly.opposite.texture!=null){
									poly.texture=poly.opposite.texture;
									poly.textid=poly.opposite.textid;
								}
							}
						}
					}
				}
			}
		}
	}
}
