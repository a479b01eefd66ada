/*
 * Turns mouse drags and handle moves into transforms of the proxies, ends edits, and draws the
 * image layer and the calibrated 3D view with OpenGL. A drag starts with InitialDragging, which
 * fixes draggingpos. DragSelected then hands the mouse to DragLineSegment, DragPlanarProxy or
 * DragProxy; each builds a matrix from draggingpos to the mouse point projected on a plane and
 * passes it to the Deform methods. Those methods move points from their old positions, so each
 * call gives the whole motion since the drag began. UpdateProxy and DeformUpdatePolygon then copy
 * the current positions into the old ones. RenderSense draws the image layer first, then the 3D
 * scene, then the highlights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using MyGeometry;
using iGraphCut;
using Tao.OpenGl;
namespace melreBex
{
	public partial class ImageManipulator : IDisposable
	{
		/// <summary>
		/// move the selected proxy, the proxies sharing its segindex, its joint proxy and the
		/// objects on it by the arrow's transform; the bigbox is never moved here
		/// </summary>
		public void TranslateSelectedProxy()
		{
			if(	selectedmetaphor == null || selectedmetaphor.start == null || selectedmetaphor.end == null)
				return;
			// the arrow needs both ends, which SelectMetaphorTranslatePoint or
			// SelectMetaphorEndingPoint set, before GetTransformation can give a matrix
			if( selectedproxy != bigbox )
			{
				Transform tansform = selectedmetaphor.GetTransformation();
				List<PolyProxy> affectedproxies = GetAllBroProxies(selectedproxy);
				if( selectedproxy.onobjects != null )
					affectedproxies.AddRange(selectedproxy.onobjects);
				// DeformProxy starts from old positions, so calling this on every mouse move
				// replaces the last step instead of adding to it
				foreach( PolyProxy proxy in affectedproxies)
					DeformProxy(proxy, tansform.T);
			}
		}

		public void TranslateSingleSelectedProxy()
		{
			if(	selectedmetaphor == null || selectedmetaphor.start == null || selectedmetaphor.end == null)
				return;
			if( selectedproxy != bigbox )
			{
				Transform tansform = selectedmetaphor.GetTransformation();
				DeformProxy(selectedproxy, tansform.T);
			}
		}

		/// <summary>
		/// move only the selected face along its arrow; the faces beside it follow through their
		/// shared points. A jointed proxy, or a disabled propagation, leaves everything still
		/// </summary>
		public void TranslateSelectedFace()
		{
			if(	selectedmetaphor == null || selectedmetaphor.start == null || selectedmetaphor.end == null)
				return;
			if( this.disablepropatation )
				return;
			if( selectedproxy.jointproxy != null)
				return;
			
			if( selectedproxy != bigbox)
			{
				Transform tansform = selectedmetaphor.GetTransformation();
				// a single-face proxy with a picked edge moves just that edge's two end points
				if( selectedproxy.polygons.Count == 1 && selectedlinesegment != null )
				{
					DeformSelectedLineSegment(tansform.T);
					return;
				}
				DeformPolygon(selectedpolyface, tansform.T);
			}
			else
			{
				// whether the drag runs along the arrow's axis or against it decides how
				// bigbox.Move grows the box; copiedproxes is refilled from it for
				// HighlightElements3D to draw
				bool positive = (selectedmetaphor.end.pos - selectedmetaphor.start.pos).Dot(selectedmetaphor.axis) > 0;
				this.bigbox.Move(selectedmetaphor.start.pos, selectedmetaphor.end.pos, positive);
				copiedproxes = this.bigbox.GetBoxes();
				Transform mirrortransform = selectedmetaphor.GetTransformation();
				DeformPolygon(selectedpolyface, mirrortransform.T);
			}
		}

		/// <summary>
		/// mousepos is turned into GL image coordinates once here; DragPlanarProxy uses it as it
		/// arrives, so it must be reached only through this method
		/// </summary>
		public void DragSelected(Vector2d mousepos)
		{
			if(selectedproxy == null)
				return;
			GetActualGLPoint(ref mousepos);
			if( this.selectedlinesegment!=null )
			{
				DragLineSegment(mousepos);
				return ;
			}
			
			if(selectedproxy.polygons.Count == 1 && selectedproxy.jointproxy == null )
			{
				DragPlanarProxy(mousepos);
				return;
			}
			else
			{
				DragProxy(mousepos);
			}
		}

		/// <summary>
		/// the plane follows the same rule as in InitialDragging for a picked edge: the room face
		/// the proxy was attached to, if any, else the proxy's own face
		/// </summary>
		public void DragLineSegment(Vector2d mousepos)
		{
			GetActualGLPoint(ref mousepos);

			Polygon plg = selectedproxy.polygons[0];
			int prevface = selectedproxy.prevattachindex;
			if( prevface != -1)
				plg = roomlayout.box.polygons[prevface];

			Vector3d dragacross = ProjectScreenPoint2PolyFace(mousepos, plg);
			Vector3d draggingvec = dragacross - this.draggingpos;
			Matrix4d transform = Matrix4d.TranslationMatrix(draggingvec);
			DeformSelectedLineSegment(transform);
		}

		/// <summary>
		/// with an arrow picked, the arrow's point nearest the mouse becomes its end and the
		/// arrow's transform is used about the arrow's centre; otherwise the box slides on its base
		/// plane, or on a room face with index above 1, and moves about the origin
		/// </summary>
		public void DragProxy(Vector2d mousepos)
		{
			GetActualGLPoint(ref mousepos);
			Matrix4d transform = null;


			Vector3d translationcenter;

			if(selectedmetaphor != null )
			{
				double dis;
				SelectMetaphorPoint(mousepos, selectedmetaphor, out translationcenter, out dis);
				selectedmetaphor.end = new Point3(translationcenter);
				Transform metrans = selectedmetaphor.GetTransformation();
				transform = metrans.T;
			}
			else//drag proxy
			{
				// fewer than 8 image points means the proxy is not a box, and it is left where it
				// is
				if( selectedproxy == null || selectedproxy.points.Count < 8)
					return;

				Polygon plg = selectedproxy.polygons[0];

				int prevface = selectedproxy.prevattachindex;
				if( prevface > 1)
					plg = roomlayout.box.polygons[prevface];

				Vector3d dragacross = ProjectScreenPoint2PolyFace(mousepos, plg);
				Vector3d draggingvec = dragacross - this.draggingpos;
				transform = Matrix4d.TranslationMatrix(draggingvec);
			}

			

			// the pivot only matters to the scaling or rotating that an arrow can give; a pure
			// translation gives the same result about any centre
			translationcenter = selectedmetaphor != null ? selectedmetaphor.center.pos : new Vector3d();

			List<PolyProxy> affectedproxies = GetAllCoupledProxies(this.selectedproxy);

			foreach( PolyProxy proxy in affectedproxies )
				DeformProxy(proxy, transform, translationcenter);
			if( selectedproxy.isjointhoster )
			{
				DeformProxy(selectedproxy.jointproxy, transform, translationcenter);
			}
		}

		/// <summary>
		/// each proxy with the same segindex, with the proxies standing on it. A proxy can be
		/// listed twice, which is harmless here, as DeformProxy sets every point from its old
		/// position each time
		/// </summary>
		List<PolyProxy> GetAllCoupledProxies(PolyProxy proxy)
		{
			int segindex = proxy.segindex;
			List<PolyProxy> affectedproxies = new List<PolyProxy>();
			foreach( PolyProxy pp in polyproxies)
			{
				if (pp.segindex == segindex)
				{
					affectedproxies.Add(pp);
					if( pp.onobjects != null )
						affectedproxies.AddRange(pp.onobjects);
				}
			}
			return affectedproxies;
		}

		/// <summary>
		/// the proxies with the same segindex, the given one included, and its joint proxy, added
		/// once; unlike GetAllCoupledProxies the objects on them are left out
		/// </summary>
		List<PolyProxy> GetAllBroProxies(PolyProxy proxy)
		{
			int segindex = proxy.segindex;
			List<PolyProxy> affectedproxies = new List<PolyProxy>();
			foreach( PolyProxy pp in polyproxies)
			{
				if (pp.segindex == segindex)
				{
					affectedproxies.Add(pp);
				}
			}
			if( proxy.jointproxy != null && !affectedproxies.Contains(proxy.jointproxy))
				affectedproxies.Add(proxy.jointproxy);
			return affectedproxies;
		}

		/// <summary>
		/// slide a one-face proxy over the room face it is attached to; once the mouse leaves that
		/// face in the image, it jumps to the first other room face of 0 to 4 under the mouse and
		/// turns to face the same way
		/// </summary>
		public void DragPlanarProxy(Vector2d mousepos)
		{
			Polygon plg = selectedproxy.polygons[0];
			int prevface = selectedproxy.prevattachindex;
			if( prevface != -1)
				plg = roomlayout.box.polygons[prevface];

			Vector3d draggingacross = new Vector3d();

			bool rotating = false;
			int newface = 0;
			// a search that finds no face leaves newface at 5; attachindex is then used instead
			if( prevface != -1 && selectedlinesegment == null && !Shape2D.PointInPoly(mousepos, plg)) 
			{
				while( newface < 5)
				{
					if( newface != prevface && Shape2D.PointInPoly(mousepos, roomlayout.box.polygons[newface]))
						break;
					newface ++;
				}
				newface = newface < 5 ? newface : selectedproxy.attachindex;
				draggingacross = ProjectScreenPoint2RoomFace(mousepos, newface);
				// after a jump the move is measured from the proxy's centre, so the centre lands
				// on the mouse point on the new face
				this.draggingpos = selectedproxy.center.oldpos;
				rotating = true;
			}
			else
			{
				draggingacross = ProjectScreenPoint2PolyFace(mousepos, plg);
			}
			Vector3d draggingvec = draggingacross - draggingpos;

			Matrix4d translate = Matrix4d.TranslationMatrix(draggingvec);
			
			if( rotating)
			{
				Vector3d u = roomlayout.box.polygons[prevface].normal;
				Vector3d v = roomlayout.box.polygons[newface].normal;
				// the cross product of the two face normals is the edge line both faces turn about
				Vector3d axis = u.Cross(v);
				Matrix4d rotateface = Matrix4d.RotationMatrix(axis, 0, 1);
				// TransformPoint multiplies the matrix by a column vector, so the rotation is done
				// first and the translation after it
				translate = translate*rotateface;
				selectedproxy.attachindex = newface;
			}
			else
				selectedproxy.attachindex = selectedproxy.prevattachindex;
			DeformSelectedProxy(translate, TransformStyle.Translation);
		}

		/// <summary>
		/// push the box into the room: each point is measured along three room edges from corner 1,
		/// and the most negative reading on each axis is undone. Example: a lowest point at -0.3
		/// along vec100 and none below zero elsewhere gives a shift of +0.3 along vec100
		/// </summary>
		public void AlignBoxInRoom(PolyProxy box)
		{
			Vector3d room000 = roomlayout.box.points3[0].pos;
			Vector3d room010 = roomlayout.box.points3[1].pos;
			Vector3d room020 = roomlayout.box.points3[2].pos;
			Vector3d room001 = roomlayout.box.points3[5].pos;

			Vector3d vec100 = (room000-room010).Normalize();
			Vector3d vec010 = (room020-room010).Normalize();
			Vector3d vec001 = (room001-room010).Normalize();

			// starting at 0, so points already inside the room never pull the box further in
			double mindx = 0, mindy = 0, mindz = 0;

			foreach(Point3 p in box.points3)	
			{
				Vector3d v = p.pos - room010;

				double dx = v.Dot(vec100);
				double dy = v.Dot(vec010);
				double dz = v.Dot(vec001);

				if(dx< mindx)
					mindx = dx;
				if(dy< mindy)
					mindy = dy;
				if(dz< mindz)
					mindz = dz;			
			}

			if(mindx != 0 || mindy != 0 || mindz != 0 )
			{
				Matrix4d transform = Matrix4d.TranslationMatrix(-(vec100*mindx + vec010*mindy + vec001*mindz));
				DeformSelectedProxy(transform, TransformStyle.Translation);
			}
		}

		/// <summary>
		/// after a deform of the selected proxy: normals and centres again, new handles, and T's
		/// rotation part stored on the propagation points; the picked edge is cleared
		/// </summary>
		public void DeformUpdateSelected(Matrix4d T)
		{
			if(selectedproxy == null)
				return;
						
			selectedproxy.Compute3DInfo();			

			CreateProxyEditMetaphors(selectedproxy);
			
			foreach(Polygon plg in this.selectedproxy.polygons)
			{
				if(T!=null)
					foreach(Point3 p in plg.propagatepoints3)
						p.R = T.ToMatrix3d();
			}
			selectedlinesegment = null;
			previoushandle = this.selectedproxy;
		}

		/// <summary>
		/// end an edit of the proxy: its current positions become the old ones the next deform
		/// starts from, and prevattachindex takes the new attach index, which the next drag uses to
		/// choose its plane
		/// </summary>
		public void UpdateProxy(PolyProxy proxy, Matrix4d T)
		{
			if( proxy != null )
			{
				foreach(Point3 p in proxy.points3)
					p.UpdateOldPos();

				proxy.Compute3DInfo();
				proxy.center.UpdateOldPos();

				foreach(Polygon plg in proxy.polygons)
				{
					plg.CreatePropagatingPoints();
					if( T!=null )
						foreach(Point3 p in plg.propagatepoints3)
							p.R = T.ToMatrix3d();
				}
				this.UpdateProxy2DInfo(proxy);
				this.UpdateProxyAttachingIndex(proxy);
				// DragPlanarProxy changes attachindex while dragging; copying it only here keeps
				// the drag's plane fixed until the edit ends
				proxy.prevattachindex = proxy.attachindex;			
			}
		}

		/// <summary>
		/// project each 3D point into the image with the calibrated camera; points and points3 must
		/// be index-aligned and of equal length
		/// </summary>
		public void UpdateProxy2DInfo(PolyProxy proxy)
		{
			int i = 0;

			foreach(Point3 p in proxy.points3)
			{
				proxy.points[i].pos = this.cameracalibrator.ComputePointImgPos(p.pos);
				proxy.points[i++].UpdateOldPos();
			}

			foreach(Polygon plg in proxy.polygons)
				plg.ComputeCenter();
		}

		/// <summary>
		/// keep attachindex only if every point of the proxy's first face lies on that room plane
		/// within 1e-6: 0 is z = 0, 1 is z at room point 4, 2 is y = 0, 3 is x = 0, 4 is y at room
		/// point 2; otherwise it becomes -1. Any other index is kept as it is
		/// </summary>
		public void UpdateProxyAttachingIndex(PolyProxy proxy)
		{
			Polygon proxyplg = proxy.polygons[0];
			
			int fi = proxy.attachindex;
			
			double roomheight = roomlayout.box.points3[4].pos.z;
			double roomwidth = roomlayout.box.points3[2].pos.y;

			switch(fi)
			{
				case 0:
					foreach(Point3 p in proxyplg.points3)
					{
						if(Math.Abs(p.pos.z)>1e-6)
						{
							fi = -1;
							// this break only leaves the foreach; the break after it leaves the
							// switch
							break;
						}
					}
					break;
				case 1:
					foreach(Point3 p in proxyplg.points3)
					{
						if(Math.Abs(p.pos.z - roomheight)>1e-6)
						{
							fi = -1;
							break;
						}
					}
					break;
				case 2:
					foreach(Point3 p in proxyplg.points3)
					{
						if(Math.Abs(p.pos.y)>1e-6)
						{
							fi = -1;
							break;
						}
					}
					break;
				case 3:
					foreach(Point3 p in proxyplg.points3)
					{
						if(Math.Abs(p.pos.x)>1e-6)
						{
							fi = -1; 
							break;
						}
					}
					break;
				case 4:
					foreach(Point3 p in proxyplg.points3)
					{
						if(Math.Abs(p.pos.y - roomwidth)>1e-6)
						{
							fi = -1;
							break;
						}
					}
					break;
			}
			proxy.attachindex = fi;
		}
		
		/// <summary>
		/// the metaphor point whose screen projection lies nearest to the mouse, with its distance
		/// in pixels; with no points it gives the zero vector and double.MaxValue, which never wins
		/// a dis &lt; mindis test
		/// </summary>
		public void SelectMetaphorPoint(Vector2d mousepos, Metaphor metaphor, out Vector3d point, out double dis)
		{
			double mindis = double.MaxValue;
			point = new Vector3d();

			// the mouse has y down, GLUProject y up, so y is flipped against the view height
			mousepos.y = parentview.Height - mousepos.y;
			foreach( Vector3d p in metaphor.points )
			{
				Vector2d sp = GLUProject(p).ToVector2d();
				double d = (mousepos - sp).Length();
				if( d < mindis)
				{
					mindis = d;
					point = p;
				}
			}
			dis = mindis;
		}

		public void SelectProxyPoint(Vector2d mousepos, PolyProxy proxy, out Vector3d point, out double dis)
		{
			double mindis = double.MaxValue;
			point = new Vector3d();
			mousepos.y = parentview.Height - mousepos.y;

			foreach( Point3 p in proxy.points3)
			{
				Vector2d sp = GLUProject(p.pos).ToVector2d();
				double d = (mousepos - sp).Length();
				if( d < mindis)
				{
					mindis = d;
					point = p.pos;
				}
			}
			dis = mindis;
		}

		/// <summary>
		/// propagation points are spaced at a tenth of the shortest edge of all proxies; example: a
		/// shortest edge of 0.5 gives 0.05. The density is a static field shared by every polygon
		/// </summary>
		public void CreatePropagationPoints()
		{
			double mindis = double.MaxValue;
			foreach( var pp in this.polyproxies)
				foreach(var plg in pp.polygons)
					foreach( var seg in plg.linesegments)
					{
						double d = (seg.u3.pos - seg.v3.pos).Length();
						if( d < mindis) mindis = d;
					}

			Polygon.propagationpointdensity = mindis/10;
			foreach(var pp in this.polyproxies)
				foreach(var plg in pp.polygons)
					plg.CreatePropagatingPoints();
		}

		/// <summary>
		/// same as above over the given proxies only; it still sets the shared static density,
		/// which the next CreatePropagatingPoints call on any polygon will use
		/// </summary>
		public void CreatePropagationPoints(List<PolyProxy> proxies)
		{
			double mindis = double.MaxValue;
			foreach( var pp in proxies)
				foreach(var plg in pp.polygons)
					foreach( var seg in plg.linesegments)
					{
						double d = (seg.u3.pos - seg.v3.pos).Length();
						if( d < mindis) mindis = d;
					}

			Polygon.propagationpointdensity = mindis/10;
			foreach(var pp in proxies)
				foreach(var plg in pp.polygons)
					plg.CreatePropagatingPoints();
		}

		/// <summary>
		/// end an edit of one face: its current 3D and image positions become the old ones
		/// </summary>
		public void DeformUpdatePolygon(Polygon plg)
		{
			foreach (Point3 p in plg.points3)
				p.UpdateOldPos();
			foreach (Point2 p in plg.points)
				p.UpdateOldPos();
			plg.Compute();
		}


		/// <summary>
		/// the order sets the layering: the photo first, then the 3D proxies over it, then the
		/// selection marks
		/// </summary>
		public void RenderSense()
		{
			Render2dScene();
			Render3dScene();
			HighLightSelection();
		}

		public void Render2dScene()
		{
			Gl.glPushMatrix();
			SetImageProjection();


			Gl.glColor3f(1.0f, 1.0f,1.0f);

			//render backgrond image and all the polygons
			if(this.renderLayerImage)
			{
				this.RenderVanishingLines();
			}

			// GL_REPLACE draws the photo with its own colours, whatever colour is current; the
			// texture corners 0 to 1 span the whole image size
			if(this.renderLayerImage)
			{
				Gl.glEnable(Gl.GL_TEXTURE_2D);

				Gl.glTexEnvi(Gl.GL_TEXTURE_ENV, Gl.GL_TEXTURE_ENV_MODE,Gl.GL_REPLACE);
				Gl.glBindTexture(Gl.GL_TEXTURE_2D, this.layertxtid[0]);

				Gl.glBegin(Gl.GL_QUADS);

				Gl.glTexCoord2d(0.0,0.0);
				Gl.glVertex2d(0.0,	0.0);
				Gl.glTexCoord2d(1.0,0.0);
				Gl.glVertex2d(imgwidth, 0.0);
				Gl.glTexCoord2d(1.0,1.0);
				Gl.glVertex2d(imgwidth, imgheight);
				Gl.glTexCoord2d(0.0,1.0);
				Gl.glVertex2d(0.0,imgheight);

				Gl.glEnd();

				Gl.glDisable(Gl.GL_TEXTURE_2D);
			}
			//render user sketching
			this.RenderUserSketchingShapes();

			if(parentview.isCalibrateVanishingPoints)
				this.RenderGeoCalibratingElements();

			if( this.suggestedroomlayout != null )
				this.RenderRoomLayout(suggestedroomlayout, Color.White);

			if( usersketchingsegment != null )
				RenderCalibratingSegment(usersketchingsegment.u, usersketchingsegment.v, this.BoxSelectColor);

			Gl.glColor3ub(0, 255, 255);
			Gl.glBegin(Gl.GL_POINTS);
			foreach ( Vector2d p in this.testpoints )
				Gl.glVertex2d(p.x, p.y);
			Gl.glEnd();

			Gl.glPopMatrix();
			
			Gl.glPopMatrix();
		}
		
		
		/// <summary>
		/// nothing is drawn before the camera is calibrated and glprojectionmatrix is set
		/// </summary>
		public void Render3dScene()
		{
			if( this.glprojectionmatrix == null)
				return ;
			
			// GL viewports start at the bottom left, so Height minus glviewporth places the view
			// at the top left of the window
			Gl.glViewport(0, parentview.Size.Height-glviewporth, glviewportw, glviewporth);
			
			Matrix4d trans = this.parentview.GetTransMatrix();

			// the view's transform is applied in the room's frame: roomtrans_inv takes points into
			// it and roomtrans brings them back
			trans = roomtrans*trans*roomtrans_inv;

			Gl.glPushMatrix();

			Gl.glMatrixMode(Gl.GL_PROJECTION);
			Gl.glLoadIdentity();
		
			Gl.glLoadMatrixd(glprojectionmatrix);
			
			Gl.glMatrixMode(Gl.GL_MODELVIEW);
			Gl.glLoadIdentity();


			Gl.glLoadMatrixd(glmodelviewmatrix);
			
			InitLighting();

			Gl.glPushMatrix();
			// OpenGL reads the 16 values column by column, hence the transpose
			Gl.glMultMatrixd(trans.Transpose().ToArray());
			if(RenderBoxWithTexutreMap)
				RenderTextured3DScene();
			
			RenderPolyProxies3D(polyproxies, ProxyColor);
			HighlightElements3D();
			
			
			Gl.glPopMatrix();
			
			DisableLighting();

			Gl.glPopMatrix();
		}

		/// <summary>
		/// draw each textured face as a fan of its first four points with lighting, blending and
		/// alpha test on; all of these states are set back at the end, culling included
		/// </summary>
		void RenderTextured3DScene()
		{

			Gl.glShadeModel(Gl.GL_SMOOTH);
			Gl.glPolygonMode(Gl.GL_FRONT, Gl.GL_FILL);
			Gl.glEnable(Gl.GL_LIGHTING);
			Gl.glEnable(Gl.GL_LIGHT0);
			Gl.glDisable(Gl.GL_CULL_FACE);
			Gl.glEnable(Gl.GL_DEPTH_TEST);
			
			Gl.glEnable(Gl.GL_BLEND);
	        Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
			// texels with alpha 0.4 or less are not drawn
			Gl.glEnable(Gl.GL_ALPHA_TEST);
			Gl.glAlphaFunc(Gl.GL_GREATER, 0.4f);
			
			uint texid;
			

			foreach (var proxy in polyproxies)
				foreach (var plg in proxy.polygons)
				{
					// faces with no texture index are skipped unless TextureAllPolygons is set,
					// and faces with no texture id always are
					if(!TextureAllPolygons && plg.textureindex == -1)
						continue;
					if(plg.textid == null) continue;
					// either the whole photo with each image point's texcoord, or the face's own
					// texture with its assignedtextures corners
					if(usegltexturemapping)
						texid = layertxtid[0];
					else
						texid = plg.textid[0];

					Gl.glEnable(Gl.GL_TEXTURE_2D);

					Gl.glTexEnvi(Gl.GL_TEXTURE_ENV, Gl.GL_TEXTURE_ENV_MODE,Gl.GL_REPLACE);
					Gl.glBindTexture(Gl.GL_TEXTURE_2D, texid);
					Gl.glColor3ub(255,255,255);
					
					
					Gl.glBegin(Gl.GL_TRIANGLE_FAN);
					
					Vector2d texcoord = plg.assignedtextures[0];
					if(usegltexturemapping)
						Gl.glTexCoord2d(plg.points[0].texcoord.x, plg.points[0].texcoord.y);
					else
						Gl.glTexCoord2d(texcoord.x, texcoord.y);
					
					Vector3d vert = plg.points3[0].pos;
					Vector3d normalin = plg.points3[0].normal;
					Gl.glNormal3d(normalin.x, normalin.y, normalin.z);
					Gl.glVertex3d(vert.x, vert.y, vert.z);
				
					texcoord = plg.assignedtextures[1];
					if(usegltexturemapping)
						Gl.glTexCoord2d(plg.points[1].texcoord.x, plg.points[1].texcoord.y);
					else
						Gl.glTexCoord2d(texcoord.x, texcoord.y);


					vert = plg.points3[1].pos;
					normalin = plg.points3[1].normal;
					Gl.glNormal3d(normalin.x, normalin.y, normalin.z);
					Gl.glVertex3d(vert.x, vert.y, vert.z);
					
					texcoord = plg.assignedtextures[2];
					if(usegltexturemapping)
						Gl.glTexCoord2d(plg.points[2].texcoord.x, plg.points[2].texcoord.y);
					else
						Gl.glTexCoord2d(texcoord.x, texcoord.y);
					
					vert = plg.points3[2].pos;
					normalin = plg.points3[2].normal;
					Gl.glNormal3d(normalin.x, normalin.y, normalin.z);
					Gl.glVertex3d(vert.x, vert.y, vert.z);
					

					texcoord = plg.assignedtextures[3];

					if(usegltexturemapping)
						Gl.glTexCoord2d(plg.points[3].texcoord.x, plg.points[3].texcoord.y);
					else
						Gl.glTexCoord2d(texcoord.x, texcoord.y);
					
					vert = plg.points3[3].pos;
					normalin = plg.points3[3].normal;
					Gl.glNormal3d(normalin.x, normalin.y, normalin.z);
					Gl.glVertex3d(vert.x, vert.y, vert.z);
					
					
					Gl.glEnd();
					
					Gl.glDisable(Gl.GL_TEXTURE_2D);
				}
			Gl.glDisable(Gl.GL_ALPHA_TEST);
			Gl.glDisable(Gl.GL_BLEND);
			Gl.glDisable(Gl.GL_DEPTH_TEST);
			Gl.glEnable(Gl.GL_CULL_FACE);
			Gl.glDisable(Gl.GL_LIGHTING);
			Gl.glDisable(Gl.GL_LIGHT0);
		}

		void RenderLineSegment(LineSegment s, int colorid)
		{	
			Gl.glEnable(Gl.GL_LINE_SMOOTH);
			
			switch(colorid)
			{
			case 0:
				Gl.glColor3ub(255, 0, 0);
				break;
			case 1:
				Gl.glColor3ub(0, 255, 0);
				break;
			case 2:
				Gl.glColor3ub(0, 0,255);
				break;
			case 3:
				Gl.glColor3ub(255, 255, 255);
				break;
			default:
				Gl.glColor3ub(255, 20, 147);
				break;
			}
			Vector2d p = s.u.pos;
			Vector2d q = s.v.pos;
			Vector2d dir = q - p;
			double len = dir.Length();
			// a dashed line of about 10-pixel pieces, every other one drawn; example: length 55
			// gives n = 5 and step 0.2, drawing 0-0.2, 0.4-0.6 and 0.8-1. Under 10 pixels n is 0,
			// the loop does not run and only the end points are shown
			int density = (int)(len/10);
			
			int n = density;
			double step = 1.0/n;
			
			Gl.glLineWidth(1.0f);
			Gl.glBegin(Gl.GL_LINES);
			for(int i = 0; i < n; i += 2)
			{
				double a = step*i;
				double b = step*(i+1);
				Vector2d w = p*(1.0-a) + q*a;
				Vector2d wl = p*(1.0-b) + q*b;
				Gl.glVertex2d(w.x, w.y);
				Gl.glVertex2d(wl.x, wl.y);
			}
			Gl.glEnd();
			
			Gl.glColor3ub(255,255,255);
			Gl.glPointSize(2.0f);
			Gl.glBegin(Gl.GL_POINTS);
			Gl.glVertex2d(s.u.pos.x, s.u.pos.y);
			Gl.glVertex2d(s.v.pos.x, s.v.pos.y);
			Gl.glEnd();
		}

		/// <summary>
		/// the point size is set back to 1 afterwards so later points are not drawn large
		/// </summary>
		void RenderPoint(Point2 p, float size, System.Drawing.Color c)
		{
			Gl.glColor3ub(c.R, c.G, c.B);
			Gl.glPointSize(size);
			Gl.glBegin(Gl.GL_POINTS);
			Gl.glVertex2d(p.pos.x, p.pos.y);
			Gl.glEnd();
			Gl.glPointSize(1.0f);
		}
		/// <summary>
		/// a square of half-width size around the point with a thicker cross through it
		/// </summary>
		void RenderCalibrateNode(Point2 p, float size, Color c)
		{
			double x = p.pos.x;
			double y = p.pos.y;
			Gl.glColor3ub(c.R, c.G, c.B);
			Gl.glLineWidth(1.0f);
			Gl.glBegin(Gl.GL_LINES);
			Gl.glVertex2d(x - size, y - size);
			Gl.glVertex2d(x + size, y - size);

			Gl.glVertex2d(x + size, y - size);
			Gl.glVertex2d(x + size, y + size);

			Gl.glVertex2d(x + size, y + size);
			Gl.glVertex2d(x - size, y + size);

			Gl.glVertex2d(x - size, y + size);
			Gl.glVertex2d(x - size, y - size);
			Gl.glEnd();

			Gl.glLineWidth(2.0f);
			Gl.glBegin(Gl.GL_LINES);
			Gl.glVertex2d(x - size, y - size);
			Gl.glVertex2d(x + size, y + size);

			Gl.glVertex2d(x - size, y + size);
			Gl.glVertex2d(x + size, y - size);
			Gl.glEnd();
			Gl.glPointSize(1.0f);
		}

		void HighlightElements2D()
		{
			if( selectionstartpoint != null && selectionendpoint != null )
			{
				Gl.glColor3ub(0, 192, 0);
				Gl.glRectd(selectionstartpoint.pos.x, selectionstartpoint.pos.y,
						selectionendpoint.pos.x, selectionendpoint.pos.y);
			}
			if( parentview.CurrentMode == ImageView.EnumOperationMode.Calibrating && parentview.isCalibrateVanishingPoints)
				if( calibratingpoint!= null)
					RenderCalibrateNode(calibratingpoint, CalibratingNodeSize, BoxSelectColor);

			if( this.suggestingpoint != null)
				HighlightPoint(suggestingpoint.pos, Color.Tomato, 8.0f);

			if( this.polygonsuggestingpoint != null)
				HighlightPoint(polygonsuggestingpoint.pos, Color.Yellow, 8.0f);
			
			if(selectedpolyface != null)
				RenderShape2D(selectedpolyface, 1.0f, System.Drawing.Color.Red, true);
			
			foreach( Point2 p in currhexagonpoints)
				RenderCalibrateNode(p, CalibratingNodeSize, System.Drawing.Color.Blue);
			
			if( selectedpoint != null)
				RenderCalibrateNode(selectedpoint, CalibratingNodeSize, System.Drawing.Color.Lime); 

			RenderUserStroke(screenStroke, this.colorMall[1]);
			RenderUserStroke(arrangeStroke, Color.Green);
		}

		/// <summary>
		/// the selected proxies are drawn pink and then again in BoxSelectColor with their mirror
		/// copies, so the later colour shows; the selected face is drawn last to stay on top
		/// </summary>
		void HighlightElements3D()
		{
			foreach(PolyProxy proxy in selectedproxies)
				RenderPolyProxy3D(proxy, Color.Pink, FlatProxyLineWidth);

			int colorid = 1;
			// each selected face takes the next colour of colorMall, from index 1 on
			foreach( Polygon plg in selectedfaces)
				RenderPolygon3D(plg, this.colorMall[colorid++], true);

			if( userquadslices != null )
				foreach(Polygon plg in userquadslices)
					this.RenderPolygon3D(plg, System.Drawing.Color.Blue, false);

			if(this.currquadslice!=null)
				this.RenderPolygon3D(currquadslice, System.Drawing.Color.White, false);
			foreach (var s in currsuggestslices)
				RenderPolygon3D(s, Color.White, false);

			foreach(PolyProxy proxy in selectedproxies)
			{
				RenderPolyProxy3D(proxy, this.BoxSelectColor, FlatProxyLineWidth);
				foreach(var p in proxy.mirrorsymmetry)
					RenderPolyProxy3D(p, this.BoxSelectColor,FlatProxyLineWidth);
			}

			foreach(PolyProxy proxy in this.copiedproxes)
				RenderProxySolidOutLine(proxy, Color.Pink);

			if( bigbox != null )
				RenderProxySolidOutLine(bigbox, Color.Lime);

			Render3DBalls(userballs);

			ShowUnRemovableBoxes();

			if (selectedbendingmetaphor != null)
				RenderBendingMetaphor(selectedbendingmetaphor);
			if (rigidmetaphor != null)
				RenderRigidMetaphor(rigidmetaphor);

			// the edit handles are shown only for a selected proxy without bending handles; the
			// bending handles and slicing boxes of all proxies are shown only while some proxy is
			// selected
			if( selectedproxy != null)
			{
				if( selectedproxy.bendingmetaphors.Count == 0)
					RenderProxyEditingMetaphor(selectedproxy);
				foreach ( var pxy in this.polyproxies)
				{
					if (pxy.bendingmetaphors.Count > 0)
						foreach (var metp in pxy.bendingmetaphors)
						{
							Render3DBall(metp.center.pos, Color.DodgerBlue);
							RenderBendingMetaphor(metp);
						}
					if( pxy.slicingboxes != null )
						foreach(var slicingbox in pxy.slicingboxes)
							RenderPolyProxy3D(slicingbox, Color.Lime, FlatProxyLineWidth);
				}
			}

			if( selectedpolyface != null)
				RenderPolygon3D(selectedpolyface, System.Drawing.Color.Red, false);
		}

	}//end class
}//end namespace
