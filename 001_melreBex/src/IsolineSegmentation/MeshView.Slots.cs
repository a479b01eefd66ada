/*
 * Builds, saves and loads contact "slots" between the parts of component graphs, along with
 * per-node ground-contact flags, symmetry triplets and whole-graph dumps, all as space-separated
 * text. LocateComponentSlotPoints reloads each node's mesh, flags the parts resting on the lowest
 * level, and for each Underneath or Contact edge picks one bounding-box face. It collects the mesh
 * vertices lying near that face's plane and hangs a Slot holding them on both end nodes. The Save
 * methods write the shared static spatialgraphs list, or the current graph, to fixed paths. The
 * Load methods read files of the same layout from the data folder, find each graph by its mesh
 * file through graphlookupmap and address nodes by their position in g.nodes. Two geometric
 * helpers test whether a point projects inside a rectangular face and whether it lies in a
 * triangle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using Tao.Platform.Windows;
using Tao.OpenGl;
using MyGeometry;
namespace IsolineSegmentation
{
	#region Mesh Rendering
	public partial class MeshView:SimpleOpenGlControl
	{
		#region General Components
		//----------------------------------------------------------------------
		//					components and component groups
		//----------------------------------------------------------------------
		    #region components and component groups

		    public void LocateComponentSlotPoints(ComponentGraph g)
        	{
            	//exit
            	if (spatialgraphs == null)
               		return;
            
        		// IndexOf gives the position of g in spatialgraphs, or -1 if g is not in the list.
        		Program.OutputText("compute contacts points ... "+spatialgraphs.IndexOf(g),true);
            
            	// Components are added in node order, and the edge loop below indexes this list by
            	// componentIndex, so each node's componentIndex must equal its position in
            	// g.nodes.
            	List<CuboidMeshComponent> components = new List<CuboidMeshComponent>();
            
        		//recreate the components
				foreach(ComponentGraphNode node in g.nodes)
        		{
        			// The reader is disposed as soon as the Mesh has been built from it.
        			using(StreamReader sr = new StreamReader(node.meshfile))
        			{
        				Mesh m = new Mesh(sr, false);
        				CuboidMeshComponent component = new CuboidMeshComponent(node,m);
        				components.Add(component);
        			}
        		}
        		
	           	//find touching faces of each component
	            //compute bottom part
	 			double miny = double.MaxValue;
	 			// miny is the lowest face-centre height over every bounding-box face of every
	 			// component, taken as the ground level.
	 			foreach(CuboidMeshComponent component in components)
	 			{
	 				foreach(Polygon f in component.boundingBox.polygons)
	 				{
	 					double y = f.center.pos.y;
	 					if(y<miny)
	 						miny = y;
	 				}
	 			}
	 			
	 			//root nodes
	 			double yeps = 0.015625;
	      		// A component counts as touching the ground when any of its box face centres lies
	      		// within 1/64 of miny; for example, with miny = 0, a centre at y = 0.01 marks it
	      		// and one at y = 0.02 does not. The flag is only ever set to true here, never
	      		// cleared.
	      		foreach(CuboidMeshComponent component in components)
	 			{
	 				foreach(Polygon f in component.boundingBox.polygons)
	 				{
	 					double y = f.center.pos.y;
	 					
	 					if(System.Math.Abs(y-miny)<yeps)
	 					{
	 						component.node.isgroundcontact = true;
	 					}
	 				}
	 			}
	 			
	 		// Slot indices run from 0 in edge order, counting only the edges that get a slot.
	 		int slotIndex = 0;
	        foreach(ComponentGraphEdge edge in g.edges)
	        {
	        	// Only Underneath and Contact edges receive a slot; every other edge type is
	        	// skipped.
	        	if(edge.type==ComponentEdgeType.Underneath || edge.type == ComponentEdgeType.Contact)
	        	{
	        		CuboidMeshComponent c1 = components[edge.start.componentIndex];
	        		CuboidMeshComponent c2 = components[edge.end.componentIndex];
	        		
	        		//compute touching faces
	        		Polygon poly = null;
	        		Mesh poly_mesh = null;
	        		Slot slot;
	        		
	        		Polygon p = null;
	        		Polygon p2 = null;
					double mindist = double.MaxValue;
	        		// First pass: among face pairs that are roughly parallel and where one centre
	        		// projects inside the other face, keep the pair whose centres are closest
	        		// along f1's normal. p and p2 are always set together, so they are either both
	        		// null or both set.
	        		foreach(Polygon f1 in c1.boundingBox.polygons)
	        		{
	        			Vector3d center1 = f1.center.pos;
	        			Vector3d n1 = f1.normal;
	        			
	        			foreach(Polygon f2 in c2.boundingBox.polygons)
	        			{
	        				Vector3d center2 = f2.center.pos;
	        				Vector3d n2 = f2.normal;
	        				
	        				// Pairs with |n1·n2| below 0.3 are skipped, so perpendicular faces
	        				// (dot 0) never pair, while facing opposite faces (dot -1) pass
	        				// because of the absolute value.
	        				if(System.Math.Abs(n1.Dot(n2))<0.3)
	        					continue;
	        				
	        				//coplanar
	        				if(PointProjectionInPolygon(center1,f2)||
	        				   PointProjectionInPolygon(center2,f1))
	        				{
	        					Vector3d dir = (center2-center1);
	        					// Only the offset along n1 counts, so two faces that are coplanar
	        					// but shifted sideways still get distance 0.
	        					double d = System.Math.Abs(dir.Dot(n1));
	        					if(d<mindist)
	        					{
	        						mindist = d;
	        						p = f1;
	        						p2 = f2;
	        					}
	        				}
	        			}
	        		}//for
	        		
	        		//connecting polygons
	        		if(p==null && p2==null)
	        		{
	        			// Fallback when no parallel pair qualified: take the face, on either box,
	        			// whose centre is nearest to any corner of the other box. The second loop
	        			// keeps the same minimum, so it replaces the c1 choice only with a
	        			// strictly closer match.
	        			double minslotlength = double.MaxValue;
	        			
	        			//component1 and component2
		        		foreach(Polygon f1 in c1.boundingBox.polygons)
		        		{
		        			Vector3d center1 = f1.center.pos;
		        			foreach(Point3 p3 in c2.boundingBox.points3)
		        			{
		        				double d = (p3.pos - center1).Length();
		        				if(d<minslotlength)
		        				{
		        					poly_mesh = c1.mesh;
		        					poly = f1;
		        					minslotlength = d;
		        				}
		        			}
		        		}
		        		
		        		//component2 and component1
		        		foreach(Polygon f2 in c2.boundingBox.polygons)
		        		{
		        			Vector3d center2 = f2.center.pos;
		        			foreach(Point3 p3 in c1.boundingBox.points3)
		        			{
		        				double d = (p3.pos - center2).Length();
		        				if(d<minslotlength)
		        				{
		        					poly_mesh = c2.mesh;
		        					poly = f2;
		        					minslotlength = d;
		        				}
		        			}
		        		}
		        		
	        		}
	        		else
	        		{
	        			// Face area is the product of the first two edge lengths, so the box faces
	        			// are treated as rectangles. The smaller face is kept, and ties go to p2;
	        			// for example, a 2×3 face (6) on c1 beats a 4×4 face (16) on c2.
	        			Vector3d o1 = p.points3[1].pos-p.points3[0].pos;	
	        			Vector3d o2 = p.points3[2].pos-p.points3[1].pos;	
	        			double d1 =  o1.Length()*o2.Length();
	        			
	        			o1 = p2.points3[1].pos-p2.points3[0].pos;	
	        			o2 = p2.points3[2].pos-p2.points3[1].pos;	
	        			double d2 =  o1.Length()*o2.Length();
	        			
	        			if(d1<d2)
	        			{
	        				poly = p;
	        				poly_mesh = c1.mesh;
	        			}
						else
						{
							poly = p2;
							poly_mesh = c2.mesh;
						}

	        		}
	        		
	        		
	        		
					//-----------------------------------------------------------------
					//					compute contact points
					//-----------------------------------------------------------------
					List<Vector3d> contactPoints = new List<Vector3d>();
					// Contact points are the mesh vertices within eps of the chosen face's plane.
					// eps starts at 1/64 and doubles until at least one vertex is found; for
					// example, if the nearest vertex lies 0.05 off the plane, the passes use
					// 0.015625, then 0.03125, and find it at 0.0625.
					double eps = 0.015625;
					while(contactPoints.Count==0)
					{
						int i=0;
						int j=0;
						
						// i counts vertices while j steps through VertexPos by 3, reading the
						// positions as packed x, y, z triples.
						while(i<poly_mesh.VertexCount)
						{
							Vector3d p3 = new Vector3d(poly_mesh.VertexPos,j);
							double d =  System.Math.Abs((p3-poly.center.pos).Dot(poly.normal));
							if(d<eps)
							{
								contactPoints.Add(p3);
							}
							
							i++;
							j+=3;
						}
						eps *=2;
					}
					
					
					
				
	        		// A single Slot instance is shared by both end nodes here. LoadComponentSlots
	        		// instead gives each node its own linked copy.
	        		slot = new Slot(edge.start,edge.end,contactPoints,slotIndex++);
					
	        		edge.start.contactSlots.Add(slot);
	        		edge.end.contactSlots.Add(slot);
	        		
	        	}
	        }
	        
	        // The list is cleared before adding, so only the components of the most recent graph
	        // stay in synthesizedCuboidMeshComponents.
	        this.synthesizedCuboidMeshComponents.Clear();
        	this.synthesizedCuboidMeshComponents.Add(components);
	           	
        	Program.OutputText("finished ...",true);
        	
    		}

		/// <summary>
		/// Collapses every slot's current and old contact points to the slot centre. A slot reached
		/// from both of its nodes is simply reset twice, with the same result.
		/// </summary>
		public static void ResetAllContactPoints()
		{
		    //return
            if (spatialgraphs == null)
                return;
            
            foreach (ComponentGraph g in spatialgraphs)
            {
                foreach (ComponentGraphNode node in g.nodes)
                {
                    foreach (Slot slot in node.contactSlots)
                    {
                        slot.contactPoints.Clear();
                        slot.oldContactPoints.Clear();
                        slot.contactPoints.Add(slot.center);
                        slot.oldContactPoints.Add(slot.center);
                    }
                }
            }
            
		}

		/// <summary>
		/// Writes one block per graph: a header "# meshfile count graphindex", then one line per
		/// slot holding its index, both componentIndex values and x y z for each contact point.
		/// LoadComponentSlots reads this layout.
		/// </summary>
		public static void SaveAllComponentSlots()
		{
			//return
            if (spatialgraphs == null)
                return;
            
            string slotfile = "d:\\slotcontacts.txt";
            StreamWriter sw = new StreamWriter(slotfile);
            int indexgraph = 0;
            
            //save
			List<Slot> saveslots;
        	foreach (ComponentGraph g in spatialgraphs)
        	{
        		saveslots = new List<Slot>();
	    		foreach(ComponentGraphNode node in g.nodes)
	    		{
	    			foreach(Slot slot in node.contactSlots)
	    			{
	    				// Skipping slots whose clone is already listed writes each linked pair
	    				// from the loader only once, and superslots are never written.
	    				if(!saveslots.Contains(slot) && !saveslots.Contains(slot.clonned) && !slot.issuperslot)
	    					saveslots.Add(slot);
	    			}
	    		}
	    		
	    		// Header field order is mesh file, slot count, graph index; the loader takes the
	    		// count from the third token and finds the graph by the second.
	    		sw.WriteLine("# "+g.meshfile+" "+saveslots.Count+" "+indexgraph);
	    		foreach(Slot slot in saveslots)
	    		{
	    			sw.Write(slot.index+" "+slot.start.componentIndex+" "+slot.end.componentIndex+" ");
	    			foreach(Vector3d p in slot.contactPoints)
	    				sw.Write(p.x+" "+p.y+" "+p.z+" ");
	    			sw.WriteLine();
	    		}
	    		
	    		indexgraph++;
            }
            
        	sw.Close();
        	Program.OutputText("saved file to "+slotfile,true);
		}

		/// <summary>
		/// Rebuilds slots from the saved file and then pairs slots across symmetric nodes. Nothing
		/// happens if there are no graphs or the file does not exist.
		/// </summary>
		public static void LoadComponentSlots()
		{
            if (spatialgraphs == null)
                return;
            
        	string f = ".\\data\\slotcontacts.txt";
        	if(!File.Exists(f))
        	{
        		return;
        	}
        	
			char []c = {' ','\t'};
        	string s = "";
			using(StreamReader sr = new StreamReader(f))
			{
				while(sr.Peek()>-1)
				{
					s = sr.ReadLine();
					string[] p = s.Split(c);
					if(p[0]=="#")
					{
						// The graph index stored in the file is parsed but then replaced by the
						// lookup on the mesh-file token. A file name missing from graphlookupmap
						// makes the dictionary lookup throw.
						int indexgraph = int.Parse(p[3]);
						indexgraph = graphlookupmap[p[1]];
						ComponentGraph g = spatialgraphs[indexgraph];
		
				  		int slots = int.Parse(p[2]);
				  		List<Slot> slotlist = new List<Slot>();
						// Exactly the declared number of lines following the header are consumed
						// as slot records.
						for(int ii=0;ii<slots;ii++)
						{
							//face index
							s = sr.ReadLine();
							p = s.Split(c);
							int index = int.Parse(p[0]);
							int i1 = int.Parse(p[1]);
							int i2 = int.Parse(p[2]);
						
							ComponentGraphNode n1 = g.nodes[i1];
							ComponentGraphNode n2 = g.nodes[i2];
							List<double> value = new List<double>();
							// Empty tokens are dropped because the writer leaves a trailing space
							// after each point; for example, "0 1 2 0.5 0 1 " yields the values
							// 0.5, 0, 1 and so one point.
							for(int iii=3;iii<p.Length;iii++)
							{
								if(p[iii]!="")
									value.Add(double.Parse(p[iii]));
							}
							List<Vector3d> contactpoint = new List<Vector3d>();
							double[] w = value.ToArray();
							// Values are taken three at a time, so each group of x, y, z becomes
							// one contact point.
							for(int iii =0;iii<w.Length;iii+=3)
							{
								Vector3d pp = new Vector3d(w,iii);
								contactpoint.Add(pp);
							}
						
							// Each end node gets its own Slot with a separate point list, and the
							// two are linked through clonned. Changing one node's list therefore
							// leaves the other node's list unchanged.
							List<Vector3d> contactpoint2 = new List<Vector3d>();
							contactpoint2.AddRange(contactpoint);
							Slot slot = new Slot(n1,n2,contactpoint,index);
							Slot slot2 = new Slot(n1,n2,contactpoint2,index);
							slot.clonned = slot2;
							slot2.clonned = slot;
						
							n1.contactSlots.Add(slot);
							n2.contactSlots.Add(slot2);
						
						}
					
					}

				}
			}
			
			//symmetry
			foreach (ComponentGraph graph in spatialgraphs)
            {
                foreach (ComponentGraphNode node in graph.nodes)
                {
                	// For a node with a symmetric partner, each still-unpaired slot is matched
                	// with the first unpaired slot on the partner whose endpoints correspond. They
                	// correspond when both ends are mirrored, or when one end is mirrored and the
                	// other is shared, in either orientation.
                	if(node.symmetry!=null)
                	{
                		foreach(Slot slot0 in node.contactSlots)
                		{
                			if(slot0.symmetry!=null)
                				continue;
                			
                			foreach(Slot slot0_0 in node.symmetry.contactSlots)
                			{
                				if(slot0_0.symmetry!=null)
                					continue;

                				//symmetry connection
								if((slot0.start.symmetry==slot0_0.start &&slot0.end.symmetry == slot0_0.end) ||
                		  		   (slot0.start.symmetry==slot0_0.start &&slot0.end == slot0_0.end) ||
                		  		   (slot0.start.symmetry==slot0_0.end &&slot0.end.symmetry == slot0_0.start) ||
                		  		   (slot0.start.symmetry==slot0_0.end &&slot0.end == slot0_0.start) ||
                		  		   (slot0.start==slot0_0.start &&slot0.end.symmetry == slot0_0.end) ||
                		  		   (slot0.start==slot0_0.end &&slot0.end.symmetry == slot0_0.start))
                		  		{
                					slot0.symmetry = slot0_0;
                					slot0_0.symmetry = slot0;
	                					
            						// The clones are linked the same way, so the copy held by the
            						// other end node carries the pairing too. The break stops at
            						// the first match.
            						slot0.clonned.symmetry = slot0_0.clonned;
            						slot0_0.clonned.symmetry = slot0.clonned;
            						break;
                		  		}
                		  		
                			}
                			
                		}
                	}
                }
			}
			
            
			
		}

		/// <summary>
		/// Writes one block per graph: a header "# meshfile graphindex nodecount", then one
		/// True/False line per node in node order, matching what LoadGroundContactSlots reads.
		/// </summary>
		public static void SaveAllGroundContactSlots()
		{
			//return
            if (spatialgraphs == null)
                return;
            
            string slotfile = "d:\\slotgroundcontacts.txt";
            StreamWriter sw = new StreamWriter(slotfile);
            int indexgraph = 0;
            
            //save
        	foreach (ComponentGraph g in spatialgraphs)
        	{
	    		sw.WriteLine("# "+g.meshfile+" "+indexgraph+" "+g.nodes.Count);
	    		indexgraph++;
	    		foreach(ComponentGraphNode node in g.nodes)
	    		{
	    			sw.WriteLine(node.isgroundcontact);
	    		}

            }
            
        	sw.Close();
        	Program.OutputText("saved file to "+slotfile,true);
		}

		/// <summary>
		/// Handles the graph currently being edited. It recomputes ground contact from
		/// meshComponents, creates slots for its contact edges, and appends both records to the
		/// same files the static savers write. The graph index used is the current size of
		/// spatialgraphs.
		/// </summary>
		public void SaveCurrGraphSlots()
		{
            if (this.componentGraph == null||this.meshComponents==null)
            {
            	Program.OutputText("cannot save ground slots, no component graph exist!",true);
                return;
            }
        	
	           	//find touching faces of each component
	            //compute bottom part
	 			double miny = double.MaxValue;
	        	foreach(MeshComponent component in this.meshComponents)
	 			{
	 				foreach(Polygon f in component.boundingBox.polygons)
	 				{
	 					double y = f.center.pos.y;
	 					if(y<miny)
	 						miny = y;
	 				}
	 			}
	 			 
				//save root node states
	 			//root nodes
	 			double yeps = 0.015625;
				int componenti=0;
	    	  	foreach(MeshComponent component in this.meshComponents)
	 			{
					// Components and nodes are paired by position, so the graph needs at least as
					// many nodes as there are meshComponents.
					ComponentGraphNode node = this.componentGraph.nodes[componenti++];
	 				foreach(Polygon f in component.boundingBox.polygons)
	 				{
	 					double y = f.center.pos.y;
	 					
	 					if(System.Math.Abs(y-miny)<yeps)
	 					{
	 						node.isgroundcontact = true;
	 					}
	 				}
	 			}
	 			//save node grounding connectivity information
				string slotfile = "d:\\slotgroundcontacts.txt";
				// Opened in append mode, so this block is added after whatever the file already
				// holds.
				StreamWriter sw = new StreamWriter(slotfile,true);
				
	            int indexgraph = spatialgraphs == null ? 0 : spatialgraphs.Count;
	
					ComponentGraph g = this.componentGraph;
					sw.WriteLine("# "+g.meshfile+" "+indexgraph+" "+g.nodes.Count);
					foreach(ComponentGraphNode node in g.nodes)
					{
						sw.WriteLine(node.isgroundcontact);
					}
			
				sw.Close();
				Program.OutputText("saved file to "+slotfile,true);
			
			//-----------------------------------------------------
			//						save component slots
			//-----------------------------------------------------		
				
			int index=0;
			
			List<Slot> saveslots = new List<Slot>();
	 		foreach(ComponentGraphEdge edge in g.edges)
        	{
				if(edge.type==ComponentEdgeType.Underneath || edge.type == ComponentEdgeType.Contact)
	        	{
	        		//ignore the points, because the mesh has not been dumped yet
	        		List<Vector3d> contactPoints = new List<Vector3d>();
	        		// Each slot gets one placeholder point, default(Vector3d), which is then
	        		// written out as its x y z.
	        		contactPoints.Add(default(Vector3d));
					// Every call adds new Slot objects to the edge's end nodes, alongside any
					// slots they already hold.
					Slot slot = new Slot(edge.start,edge.end,contactPoints,index++);
					
	        		edge.start.contactSlots.Add(slot);
	        		edge.end.contactSlots.Add(slot);
					saveslots.Add(slot);
	        	}
			}
			
			string slotcontactfile = "d:\\slotcontacts.txt";
			StreamWriter swslotcontact = new StreamWriter(slotcontactfile,true);
			
			// Same header and record layout as SaveAllComponentSlots, so LoadComponentSlots can
			// read the appended block.
			swslotcontact.WriteLine("# "+g.meshfile+" "+saveslots.Count+" "+indexgraph);
		               
        		foreach (Slot slot in saveslots)
        		{
	    			swslotcontact.Write(slot.index+" "+slot.start.componentIndex+" "+slot.end.componentIndex+" ");
	    			foreach(Vector3d p in slot.contactPoints)
	    				swslotcontact.Write(p.x+" "+p.y+" "+p.z+" ");
	    			swslotcontact.WriteLine();
            	}
			swslotcontact.Close();
			Program.OutputText("saved to "+slotcontactfile,true);
			
		}

		/// <summary>
		/// Writes per graph a header "# meshfile graphindex count", then one line per triplet:
		/// three componentIndex values, functionality, isgroundtouching and topple. Triplets are
		/// computed first if missing.
		/// </summary>
		public static void SaveAllSymmetryTriplets()
		{
            if (spatialgraphs == null)
                return;
            
			string f = "d:\\symmetryTriplets.txt";
        	StreamWriter sw = new StreamWriter(f);
        		
        	foreach(ComponentGraph g in spatialgraphs)
        	{
            	if(g.symmtryTriplets==null)
            		g.GetSymmetryTriplets();
            
        		List<SymmetryTriplet> triplets = new List<SymmetryTriplet>();
        		foreach(SymmetryTriplet triplet in g.symmtryTriplets)
        		{
        			// A triplet is kept only when none of its three nodes has a non-null kids
        			// value.
        			bool haschildren = false;
        			foreach(ComponentGraphNode node in triplet.nodes)
        			{
	        			if(node.kids!=null)
	        			{
	        				haschildren = true;
	        				break;
	        			}
        			}
        			
        			if(!haschildren)
        			{
        				triplets.Add(triplet);
        			}
        				
        		}
        		
        		int indexgraph = spatialgraphs.IndexOf(g);
        	 	sw.WriteLine("# "+g.meshfile+" "+indexgraph+" "+triplets.Count);
            
        		foreach(SymmetryTriplet triplet in triplets)
        		{
        			// Functionality is written through its name, which LoadSymmetryTriplets
        			// matches in lower case.
        			sw.Write(triplet.nodes[0].componentIndex+" "+triplet.nodes[1].componentIndex+" "+triplet.nodes[2].componentIndex+" "+triplet.functionality+" "+triplet.isgroundtouching+" ");
        			sw.WriteLine(triplet.topple);
        		}	
        	}
        	
            sw.Close();
        	Program.OutputText("saved file to "+f,true);
		}

		/// <summary>
		/// Rewrites the whole graph file: for each graph a "# meshfile" line, then "n" lines with
		/// node file, name, index, position and scale, and "e" lines with edge ends, type and
		/// directional flag.
		/// </summary>
		public static void SaveAllGraphs()
		{
			string graphfile = "D:\\spatialGraphs.txt";
			StreamWriter sw = new StreamWriter(graphfile);
			foreach(ComponentGraph graph in spatialgraphs)
			{
				sw.WriteLine("# "+graph.meshfile);
				foreach(ComponentGraphNode node in graph.nodes)
				{
					sw.Write("n "+node.meshfile+" "+node.name+" ");
					sw.Write(node.componentIndex+" "+node.pos.x+" "+node.pos.y+" "+node.pos.z+" "+node.scale.x+" "+node.scale.y+" "+node.scale.z+"\n");
				}
				
				foreach(ComponentGraphEdge edge in graph.edges)
				{
					sw.Write("e ");
					sw.Write(edge.start.componentIndex+" "+edge.end.componentIndex+" "+edge.type.ToString()+" "+edge.directional.ToString()+"\n");
				}

			}
			
			sw.Close();
			Program.OutputText("saved mesh component graph to "+graphfile,true);
		}
		
		/// <summary>
		/// Reads the triplet file written by SaveAllSymmetryTriplets, replacing each listed graph's
		/// symmtryTriplets with a fresh list.
		/// </summary>
		public static void LoadSymmetryTriplets()
		{
            if (spatialgraphs == null)
                return;
            
        	string f = ".\\data\\symmetryTriplets.txt";
        	if(!File.Exists(f))
        	{
        		return;
        	}
        	
			char []c = {' ','\t'};
        	string s = "";
			StreamReader sr = new StreamReader(f);
			while(sr.Peek()>-1)
			{
				s = sr.ReadLine();
				string[] p = s.Split(c);
				if(p[0]=="#")
				{
					// As in the slot loader, the stored graph index is overwritten by the lookup
					// on the mesh-file token; the triplet count is the fourth token.
					int indexgraph = int.Parse(p[2]);
					indexgraph = graphlookupmap[p[1]];
					ComponentGraph g = spatialgraphs[indexgraph];
					g.symmtryTriplets = new List<SymmetryTriplet>();
		
			  		int triplets = int.Parse(p[3]);
					for(int ii=0;ii<triplets;ii++)
					{
						//face index
						s = sr.ReadLine();
						p = s.Split(c);
						int i1 = int.Parse(p[0]);
						int i2 = int.Parse(p[1]);
						int i3 = int.Parse(p[2]);
						
						ComponentGraphNode n1 = g.nodes[i1];
						ComponentGraphNode n2 = g.nodes[i2];
						ComponentGraphNode n3 = g.nodes[i3];
						// Any functionality name other than the three listed stays none.
						Functionality fc = Functionality.none;
						switch(p[3].ToLower())
						{
							case "contacting":
								fc = Functionality.contacting;
								break;
							case "supportive":
								fc = Functionality.supportive;
								break;
							case "anti_supportive":
								fc = Functionality.anti_supportive;
								break;
						}
						
						SymmetryTriplet triplet = new SymmetryTriplet(n1,n2,n3,fc);
						
						// Tokens other than true or false leave isgroundtouching, and below
						// topple, as the constructor set them.
						switch(p[4].ToLower())
						{
							case "true":
								triplet.isgroundtouching = true;
								break;
							case "false":
								triplet.isgroundtouching = false;
								break;
						}
						
						switch(p[5].ToLower())
						{
							case "true":
								triplet.topple = true;
								break;
							case "false":
								triplet.topple = false;
								break;
						}
											
						g.symmtryTriplets.Add(triplet);
					}
					
				}

			}

            sr.Close();
		}
		
		/// <summary>
		/// Ensures each graph has its triplets before computing node functionalities, since the
		/// computation runs right after that check.
		/// </summary>
		public static void ComputeGraphNodeFunctionalities()
		{
            if (spatialgraphs == null)
                return;
            
            foreach (ComponentGraph graph in spatialgraphs)
            {
            	if(graph.symmtryTriplets==null)
            		graph.GetSymmetryTriplets();
            
            	graph.ComputeNodeFunctionalities();
            }
			
		}
		
		/// <summary>
		/// Reads the file written by SaveAllGroundContactSlots, setting the flag of node j from the
		/// j-th line of each block.
		/// </summary>
		public static void LoadGroundContactSlots()
		{
            if (spatialgraphs == null)
                return;
        	
        	string f = ".\\data\\slotgroundcontacts.txt";
        	if(!File.Exists(f))
        	{
        		return;
        	}
        	
        	//load files
			char []c = {' ','\t'};
        	string s = "";
			StreamReader sr = new StreamReader(f);
			while(sr.Peek()>-1)
			{
				s = sr.ReadLine();
				string[] p = s.Split(c);
				if(p[0]=="#")
				{
					int indexgraph = int.Parse(p[2]);
					indexgraph = graphlookupmap[p[1]];
					ComponentGraph g = spatialgraphs[indexgraph];
					int nodes = int.Parse(p[3]);
					for(int j=0;j<nodes;j++)
					{
						ComponentGraphNode node = g.nodes[j];
						s = sr.ReadLine();
						p = s.Split(c);
						// The comparison is in lower case, so the "True"/"False" written by
						// bool.ToString match. Any other text leaves the node's flag unchanged.
						switch(p[0].ToLower())
						{
							case "true":
								node.isgroundcontact = true;
								break;
							case "false":
								node.isgroundcontact = false;
								break;
								
						}
					}
				}

			}

            sr.Close();
		}
		
		/// <summary>
		/// Treats the polygon as a rectangle centred at its centre, with edges from its first three
		/// corners. The point's offset is projected on both edge directions and compared with the
		/// half-lengths; the distance along the normal is ignored. For example, on a 2×4 face,
		/// offsets 0.9 and 1.5 give true, while an offset of exactly 1 gives false.
		/// </summary>
		public static bool PointProjectionInPolygon(Vector3d p, Polygon plg)
		{
			//infinite plane
			Vector3d pc = plg.center.pos;
			
			Vector3d o1 = plg.points3[1].pos-plg.points3[0].pos;
			Vector3d o2 = plg.points3[2].pos-plg.points3[1].pos;
			double w = o1.Length()/2.0;
			double h = o2.Length()/2.0;
			
			Vector3d dir = (p-pc);
			double ww = System.Math.Abs(dir.Dot(o1.Normalize()));
			double hh = System.Math.Abs(dir.Dot(o2.Normalize()));
			
			return ww<w && hh<h;
		}
		
		/// <summary>
		/// Crosses the vectors from p to each pair of corners. For a p in the triangle's plane, all
		/// three products point the same way when p is inside, so all pairwise dots share a sign.
		/// Zero counts for both signs, so points on an edge or corner return true.
		/// </summary>
		public static bool PointInTriangle(Vector3d p, Vector3d a, Vector3d b, Vector3d c)
		{
			Vector3d v0 = p-a;
			Vector3d v1 = p-b;
			Vector3d v2 = p-c;
			
			Vector3d d1 = v0.Cross(v1);
			Vector3d d2 = v1.Cross(v2);
			Vector3d d3 = v2.Cross(v0);
			
			double s1 = d1.Dot(d2);
			double s2 = d2.Dot(d3);
			double s3 = d3.Dot(d1);
			
			return (s1<=0&&s2<=0&&s3<=0) ||(s1>=0&&s2>=0&&s3>=0); 
			
		}
		
		
		
		#endregion
		//----------------------------------------------------------------------
		
		public enum EnumOperationMode
        {
            Viewing,
            CuboidTool,CuboidExtruding,CuboidTranslation,CuboidFaceTranslation,
            Selection,ComponentGrouping,
            Picking,Sketching,
            AddRelationGraphEdge,AddEraseSlotPoints,
            SelectCuboidMeshComponent
        }
        public interface IMeshDisplay
        {
            void Display();
            void SetData();
        }

        /// <summary>
        /// Callback signature for picking, carrying the picked index.
        /// </summary>
        public delegate void OnPickingHandler(object sender, int index);

		
		static MeshView()
		{
		}



        /// <summary>
        /// Moves the mesh to the ground first, then writes each component as its own OBJ file,
        /// named after the mesh file plus "_0", "_1" and so on.
        /// </summary>
        public void SaveComponents()
        {
        	if(this.meshComponents==null)
                return;
            
			
			//shift to 0
			LocateMesh2Ground();
        
			string n = this.meshRecord.Filename;
			int index = n.LastIndexOf('\\');
			// Drops the directory and the last four characters; for example, "C:\m\chair.obj" has
			// its last backslash at 4 and length 14, giving Substring(5, 5) = "chair".
			n = n.Substring(index+1,n.Length-index-5);
			n = "D:\\Model_Mehses\\man_made\\components_base\\"+n;
			
        	int sceneindex = 0;
        	
        	foreach(MeshComponent component in this.meshComponents)
        	{
        		string file = n+"_"+sceneindex+".obj";
				StreamWriter s = new StreamWriter(file);
				//vertex faceindex
				s.WriteLine("#"+component.name);
				
				int vindex = 0;
        		// Maps each global vertex index to its order in component.vertexIndex, which gives
        		// the local numbering; a repeated index would make Add throw.
        		Dictionary<int,int> componentIndex=new Dictionary<int, int>();
        		foreach(int i in component.vertexIndex)
        		{
					componentIndex.Add(i,vindex++);
        		}
        		
        		
        		// Each entry of component.faceIndex is a triangle number, so its three corners sit
        		// at 3f, 3f+1 and 3f+2 in the mesh's FaceIndex and are remapped to local numbers.
        		int []faceIndex = new int[component.faceIndex.Length*3];
        		int index2=0;
        		foreach(int f  in component.faceIndex)
        		{
        			int face = f*3;
        			faceIndex[index2] = componentIndex[this.meshRecord.Mesh.FaceIndex[face]];
        			faceIndex[index2+1] = componentIndex[this.meshRecord.Mesh.FaceIndex[face+1]];
        			faceIndex[index2+2] = componentIndex[this.meshRecord.Mesh.FaceIndex[face+2]];
        			index2 +=3;
        		}
				
				// Vertices are moved so that the bounding-box centre becomes the origin.
				int vertexCount = component.vertexPos.Length/3;
				Vector3d center = component.boundingBox.center.pos;
				int componentvindex=0;
				int componentfindex=0;
				//shift a copy, so the component itself stays in place
				double[] vertexPos = (double[])component.vertexPos.Clone();
				
				for(int j=0;j<vertexCount;j++)
				{
					vertexPos[componentfindex] -= (center.x);
					vertexPos[componentfindex+1] -= (center.y);
					vertexPos[componentfindex+2] -= (center.z);
					componentfindex+=3;
				}

				// findex counts triangles, and each iteration below writes one face line.
				int findex = component.faceIndex.Length;
				
				for(int j=0;j<vertexCount;j++)
				{
					s.Write("v ");
					s.Write(vertexPos[componentvindex]+" ");
					s.Write(vertexPos[componentvindex+1]+" ");
					s.Write(vertexPos[componentvindex+2]);
					s.WriteLine();
					componentvindex+=3;
				}
				
				//recompute faceindex
				componentfindex=0;
				for(int j=0;j<findex;j++)
				{
					s.Write("f ");
					// OBJ indices start at 1, hence the +1, which is added as a number before the
					// string is appended; a local index 0 is written as "1 ".
					s.Write(faceIndex[componentfindex]+1+" ");
					s.Write(faceIndex[componentfindex+1]+1+" ");
					s.Write(faceIndex[componentfindex+2]+1);
					s.WriteLine();
					componentfindex+=3;
				}
		        
				s.Close();
				sceneindex++;
				
				Program.OutputText("saved mesh component to "+file,true);
			}//for
				
	

		}

		/// <summary>
		/// Appends the current graph to the graph file in the same layout as SaveAllGraphs. The
		/// header uses the components folder plus the full file name, extension included, unlike
		/// SaveComponents, which trims the last four characters.
		/// </summary>
		public void SaveComponentsGraph()
		{
            ComponentGraph graph = this.componentGraph;
			if(graph==null)
                return;
			
			string graphfile = "D:\\spatialGraphs.txt";
			StreamWriter sw = new StreamWriter(graphfile,true);
			
			
			string n = this.meshRecord.Filename;
			int index = n.LastIndexOf('\\');
			n = n.Substring(index+1,n.Length-index-1);
			n = "D:\\Model_Mehses\\man_made\\components_base\\"+n;
				
			sw.WriteLine("# "+n);
			
			foreach(ComponentGraphNode node in graph.nodes)
			{
				sw.Write("n "+node.meshfile+" "+node.name+" ");
				sw.Write(node.componentIndex+" "+node.pos.x+" "+node.pos.y+" "+node.pos.z+" "+node.scale.x+" "+node.scale.y+" "+node.scale.z+"\n");
			}
			
			foreach(ComponentGraphEdge edge in graph.edges)
			{
				sw.Write("e ");
				sw.Write(edge.start.componentIndex+" "+edge.end.componentIndex+" "+edge.type.ToString()+" "+edge.directional.ToString()+"\n");
			}
				

			
			sw.Close();
			Program.OutputText("saved mesh component graph to "+graphfile,true);
		}































   	    #endregion
	}


	#endregion
}
