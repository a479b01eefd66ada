/*
 * Edits a scene of polygon boxes (proxies) non-locally: after a handle proxy is moved, its change
 * spreads to the other polygons in order of distance, keeping detected geometric relations. The
 * constructor builds the proxy list and calls FindRelations to group polygons as container
 * (concentric), coplanar or parallel, with each polygon's groupindex pointing into polygroups.
 * Propagate first marks fixed proxies and the handle as visited, then spreads the edit through the
 * handle's proxy group, then through relation groups and the nearest proxy groups, and finally
 * copies the result onto repeated groups. UpdateSinglePolygon moves each new polygon rigidly from
 * its nearest already-handled points, and the Optimize overloads re-planarize polygons and rebuild
 * boxes. Per-object visited flags decide what counts as handled, so Init must clear them before a
 * new pass.
 */
using System;
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.Structure;
using MyGeometry;

namespace melreBex
{
	public class NonLocalEditor
	{
		/// <summary>
		/// Sum of group sizes computed in FindRelations; a polygon in several groups is counted
		/// once per group.
		/// </summary>
		public int numpolygons = 0;

		/// <summary>
		/// Working proxy list; a container's inner objects are replaced by the container itself,
		/// and CopyRepetition replaces entries with clones.
		/// </summary>
		public List<PolyProxy> proxies;
		/// <summary>
		/// Set by HandleFixedProxies (proxies flagged isfixed plus the handle) and read by the
		/// PropagateGroup variants to skip box optimization on those proxies, so HandleFixedProxies
		/// must run before them.
		/// </summary>
		public List<PolyProxy> fixedproxies;

		/// <summary>
		/// box groups
		/// </summary>
		public List<ProxyGroup> proxygroups;

		/// <summary>
		/// Set by Propagate and read by HandleFixedProxies and HandleRepetitions.
		/// </summary>
		private PolyProxy handleproxy;

		/// <summary>
		/// polygon groups
		/// </summary>
		public List<PolygonGroup> polygroups = new List<PolygonGroup>();

		/// <summary>
		/// Polygons moved during the last propagation, in the order they were handled; cleared at
		/// the start of each pass.
		/// </summary>
		public List<Polygon> propagatingpolygons = new List<Polygon>();
		/// <summary>
		/// Before/after clones from each UpdateSinglePolygon call, two entries per call; this class
		/// only appends to it, so it grows across passes.
		/// </summary>
		public List<Polygon> propagatingtracingpolygons = new List<Polygon>();

		/// <summary>
		/// About 0.9962; a dot product of unit vectors above this means the angle between them is
		/// under 5 degrees.
		/// </summary>
		public static double cos5 = Math.Cos(5.0 * Math.PI / 180);
		/// <summary>
		/// About 0.9986, the 3 degree tolerance used for coplanar and height-preserve tests.
		/// </summary>
		public static double cos3 = Math.Cos(3.0 * Math.PI / 180);

		/// <summary>
		/// Builds the working proxy list, then detects polygon relations and resets the rotations
		/// carried by propagation points.
		/// </summary>
		public NonLocalEditor(List<PolyProxy> prxs, List<ProxyGroup> pxgrups, RepContainer bigbox)
		{
			proxygroups = pxgrups;
			proxies = new List<PolyProxy>();
			proxies.AddRange(prxs);
			// The container stands in for the objects inside it, so they are removed and are not
			// grouped or propagated separately.
			if (bigbox != null) {                        // add bigbox to proxies
				proxies.Add(bigbox);
				foreach (PolyProxy px in bigbox.inobjects) {
					proxies.Remove(px);
				}
			}

			// FindRelations leaves every polygon's visited flag set, so Init must be called before
			// propagating.
			FindRelations();
			PreparePropagation();
		}

		/// <summary>
		/// Wraps the index modulo the list size, e.g. with 4 traced polygons index 9 returns entry
		/// 1; a negative index gives null.
		/// </summary>
		public Polygon GetPropagatingPolygon(int index)
		{
			if (index < 0) return null;
			int count = propagatingtracingpolygons.Count;
			return propagatingtracingpolygons[index % count];
		}

		/// <summary>
		/// Same wrapping rule as GetPropagatingPolygon, over polygroups.
		/// </summary>
		public PolygonGroup GetPolygonGroup(int index)
		{
			if (index < 0) return null;
			int count = polygroups.Count;
			return polygroups[index % count];
		}

		/// <summary>
		/// The new group's index equals its position in polygroups, which is how groupindex entries
		/// are resolved; the polygons are copied into a fresh list so later changes to plgs do not
		/// alter the group.
		/// </summary>
		public void AddHeightPreserveGroup(List<Polygon> plgs)
		{
			int index = polygroups.Count;
			List<Polygon> groupedplgs = new List<Polygon>();
			groupedplgs.AddRange(plgs);
			PolygonGroup g = new PolygonGroup(groupedplgs, index);
			foreach (Polygon plg in plgs) {
				plg.groupindex.Add(index);
			}
			// FindRelations never creates HEIGHTPRESERVE groups, so this is the only way they are
			// added.
			g.groupstyle = MutualRelation.HEIGHTPRESERVE;
			polygroups.Add(g);
		}

		/// <summary>
		/// Same indexing scheme as AddHeightPreserveGroup, with the group tagged COPLANAR.
		/// </summary>
		public void AddCoplanarGroup(List<Polygon> plgs)
		{
			int index = polygroups.Count;
			List<Polygon> groupedplgs = new List<Polygon>();
			groupedplgs.AddRange(plgs);
			PolygonGroup g = new PolygonGroup(groupedplgs, index);
			foreach (Polygon plg in plgs) {
				plg.groupindex.Add(index);
			}
			g.groupstyle = MutualRelation.COPLANAR;
			polygroups.Add(g);
		}

		/// <summary>
		/// Clears the visited flags on polygons, polygon groups and proxy groups; every propagation
		/// method treats visited as already handled, so stale flags would stop polygons from
		/// moving.
		/// </summary>
		public void Init()
		{
			foreach (PolyProxy px in proxies) {
				foreach (Polygon p in px.polygons) {
					p.visited = false;
				}
			}
			foreach (PolygonGroup g in polygroups) {
				g.visited = false;
			}
			foreach (ProxyGroup pg in proxygroups) {
				pg.visited = false;
			}

		}

		/// <summary>
		/// Group-driven propagation: starting from fixed proxies and the handle, it repeatedly
		/// picks the unvisited polygon group nearest to the handled polygons, propagates its
		/// polygons nearest first, then optimizes every non-fixed box.
		/// </summary>
		public void EditPropagateIWires(PolyProxy handle, Polygon handlepolygon)
		{
			if (handle == null) return;
			propagatingpolygons.Clear();

			// A local list, separate from the fixedproxies field, used only within this method.
			List<PolyProxy> fixedproxies = new List<PolyProxy>();
			foreach (PolyProxy prxy in proxies) {
				if (prxy.isfixed) fixedproxies.Add(prxy);
			}
			fixedproxies.Add(handle);

			List<Polygon> context = new List<Polygon>();                    // prepare context
			foreach (PolyProxy px in fixedproxies) {
				context.AddRange(px.polygons);
				foreach (Polygon p in px.polygons) {
					p.UpdatePropagatingPoints();
					p.visited = true;
				}
			}
					
			// Candidates whose groups are scanned for the next group; the handle polygon goes
			// first so its mirror symmetries are resolved before the others.
			List<Polygon> handledpolygons = new List<Polygon>();				// handled polygons
			handledpolygons.AddRange(context);
			
			if (handlepolygon != null) {
				handledpolygons.Remove(handlepolygon);
				handledpolygons.Insert(0, handlepolygon);
			}

			List<Polygon> mirressed = new List<Polygon>();
			foreach (Polygon p in handledpolygons) {
				if (UpdateSymmetry(p)) {
					p.UpdatePropagatingPoints();
					mirressed.AddRange(p.mirrorsymmetries);
					foreach (Polygon m in p.mirrorsymmetries) m.visited = true;
				}
			}

			handledpolygons.AddRange(mirressed);
			double mindist;                                                 // find the closest unhandled group
			PolygonGroup mingroup;
			bool addflag;

			// Each round visits one group, so the loop ends after at most polygroups.Count rounds.
			while (true) {
				mindist = double.MaxValue;
				mingroup = null;
				// Only groups reachable through groupindex of already handled polygons are
				// candidates, so propagation spreads along relations rather than by raw distance.
				foreach (Polygon pplg in handledpolygons) {
					foreach (int gidx in pplg.groupindex) {
						PolygonGroup pg = polygroups[gidx];
						if (pg.visited) continue;
						double dst = FindGroupDist(pg, context);            // find the distance between the group and the context
						if (dst < mindist) {
							mindist = dst;
							mingroup = pg;
						}
					}
				}

				if (mingroup == null) break;                                // if no unhandled group is found, then break

				addflag = false;                                            // used to indicate whether the group should be optimized together;
																			// if description is added, then addflag = true, i.e. alignments exist
				int numpg = mingroup.polygons.Count;
				// Inside the chosen group, the unvisited polygon closest to the current context is
				// moved first, and each moved polygon joins the context for the next pick.
				while (true) {
					double mindistt = double.MaxValue;
					Polygon mp = null;
					foreach (Polygon pg in mingroup.polygons) {                     // find a plg with min dist amoung the group
						if (pg.visited) continue;
						double distt = FindDistance(pg, context);
						if (distt < mindistt) {
							mp = pg;
							mindistt = distt;
						}
					}
					if (mp == null) break;                              // if all polygons has been handled

					UpdateSinglePolygon(mp, context);

					propagatingpolygons.Add(mp);

					if (UpdateSymmetry(mp)) {
						propagatingpolygons.AddRange(mp.mirrorsymmetries);
						handledpolygons.AddRange(mp.mirrorsymmetries);
						foreach (Polygon m in mp.mirrorsymmetries) m.visited = true;
					}

					context.Add(mp);
					handledpolygons.Add(mp);
					mp.visited = true;
					addflag = true;
				}

				// GroupOptimization has an empty body, so this call leaves the group unchanged.
				if (addflag) GroupOptimization(mingroup);

				mingroup.visited = true;

				// remove the polygons, which are going to be not used
				List<Polygon> useless = new List<Polygon>();
				// A handled polygon whose groups are all visited can no longer lead to a new
				// group, so it is dropped to shorten the scan in the next round.
				foreach (Polygon pplg in handledpolygons) {
					bool needadd = false;
					foreach (int gidx in pplg.groupindex) {
						PolygonGroup pg = polygroups[gidx];
						if (pg.visited) continue;						// still useful
						needadd = true;
						break;
					}
					if (!needadd) useless.Add(pplg);
				}
				foreach (Polygon pplg in useless) {
					handledpolygons.Remove(pplg);
				}
			}

			foreach (PolyProxy prxy in proxies) {
				if (!fixedproxies.Contains(prxy)) Optimize(prxy);
			}
		}

		/// <summary>
		/// Propagates from the handle onto each proxy in its onobjects list, using only the
		/// handle's polygons as reference, then rebuilds each of those boxes; visited flags are not
		/// changed.
		/// </summary>
		private void UpdateHandleOnObjects(PolyProxy handle)
		{
			if (handle == null || handle.onobjects == null) return;
			List<Polygon> handledplgs = new List<Polygon>();
			handledplgs.AddRange(handle.polygons);
			foreach (PolyProxy box in handle.onobjects) {
				foreach (Polygon plg in box.polygons) {
					UpdateSinglePolygon(plg, handledplgs);
				}
				Optimize(box);
			}
		}

		/// <summary>
		/// Builds a transform from g1's ground pose to g2's and applies it to clones of g1's
		/// proxies, which then replace g2's proxies in the same positions of the proxies list.
		/// </summary>
		private void CopyRepetition(ProxyGroup g1, ProxyGroup g2)          // transform g1 to g2		
		{
			// find tranlation and rotation matrix
			Vector3d p1, axis1;
			Vector3d p2, axis2;
			FindGroupGroundOrentationInfo(g1, out p1, out axis1);
			FindGroupGroundOrentationInfo(g2, out p2, out axis2);
			// Records both ground centers in ImageManipulator.userballs.
			ImageManipulator.userballs.Add(p1); ImageManipulator.userballs.Add(p2);

			Vector3d dt = p2 - p1;
			// Example: axis1 (1,0,0) and axis2 (0,1,0) give rotation axis (0,0,1) and angle
			// acos(0) = 90 degrees; the absolute value keeps the angle between 0 and 90 degrees.
			axis1 = axis1.Normalize(); axis2 = axis2.Normalize();
			Vector3d rotaxis = axis1.Cross(axis2).Normalize();
			// When the normalized cross product is NaN, the z axis is used instead.
			if (Double.IsNaN(rotaxis.x)) rotaxis = new Vector3d(0, 0, 1);
			double tmp = Math.Abs(axis1.Dot(axis2));
			// Clamped so rounding above 1 cannot make Acos return NaN.
			if (tmp > 1) tmp = 1;
			double ang = Math.Acos(tmp);

			Matrix4d T = Matrix4d.TranslationMatrix(dt);
			Matrix4d M = Matrix4d.RotationMatrix(rotaxis, ang);
			Matrix4d X = T * M;

			List<PolyProxy> newprxys = new List<PolyProxy>();
			foreach (PolyProxy px in g1.proxies) {
				PolyProxy newpx = px.Clone() as PolyProxy;
				ImageManipulator.TruelyDeformProxy(newpx, X, p1, 1);
				newprxys.Add(newpx);
			}

			// The cloned polygons are refreshed after deformation.
			foreach (PolyProxy prx in newprxys) {
				foreach (Polygon plg in prx.polygons) {
					plg.PropagationUpdate();
				}
			}

			// insert into proxes
			int start = proxies.IndexOf(g2.proxies[0]);
			// Replaces a run of g2.proxies.Count entries starting at g2's first member. Example:
			// proxies [A,B,C,D,E] with g2 = [C,D] gives [A,B,C',D',E]; this relies on g2's members
			// being contiguous in proxies.
			List<PolyProxy> pxs = new List<PolyProxy>();
			for (int i = 0; i < start; i++) pxs.Add(proxies[i]);            // copy the head
			pxs.AddRange(newprxys);
			for (int i = start + g2.proxies.Count; i < proxies.Count; i++) pxs.Add(proxies[i]);     // copy the tail

			g2.proxies = newprxys;
			proxies = pxs;
		}

		/// <summary>
		/// Returns the x axis of the first member's frame and the midpoint of the first and seventh
		/// bounding points of the group, dropped to the ground plane z = 0.
		/// </summary>
		private void FindGroupGroundOrentationInfo(ProxyGroup g, out Vector3d center, out Vector3d axis)
		{
			CoordinateFrame frame = g.proxies[0].frame;		// assume all members' reference frames are the same 
			axis = frame.x;
			Vector3d[] boundings = ImageManipulator.GetBoundingBoxPoints(g.proxies);
			center = (boundings[0] + boundings[6]) / 2;
			center.z = 0;
		}

		/// <summary>
		/// Entry point for an edit. The order matters: fixed proxies and the handle must be marked
		/// visited and the fixedproxies field filled before the handle group propagates, then the
		/// rest of the scene follows, and repetitions are copied last.
		/// </summary>
		public void Propagate(PolyProxy handle, Polygon handlepolygon)
		{
			if (handle == null) return;
			if (!Check()) {
				Program.OutputText("@Propagation failed. ", true);
				return;
			}

			handleproxy = handle;
			propagatingpolygons.Clear();

			HandleFixedProxies();
			InterObjectPropagation(handle, handlepolygon);
			IntraObjectPropagation();
			HandleRepetitions();
		}

		/// <summary>
		/// Every polygon needs propagating points, because UpdateSinglePolygon uses them as
		/// references; one empty list aborts the whole propagation.
		/// </summary>
		private bool Check()
		{
			foreach (PolyProxy px in proxies) {
				foreach (Polygon p in px.polygons) {
					if (p.propagatepoints3.Count == 0) {
						Program.OutputText("@Propagation Check: polygon has null propagating points", true);
						return false;
					}
				}
			}			
			return true;
		}

		/// <summary>
		/// Rebuilds the fixedproxies field and marks every polygon of the fixed proxies and the
		/// handle as visited, which makes them the seeds of propagation.
		/// </summary>
		private void HandleFixedProxies()
		{
			fixedproxies = new List<PolyProxy>();
			foreach (PolyProxy prxy in proxies) {
				if (prxy.isfixed) fixedproxies.Add(prxy);
			}
			fixedproxies.Add(handleproxy);

			foreach (PolyProxy px in fixedproxies) {
				foreach (Polygon p in px.polygons) {
					p.PropagationUpdate();
					p.visited = true;
				}
			}
		}

		/// <summary>
		/// handle.groupindex indexes proxygroups; all member proxies are marked visited and the
		/// edit spreads inside that group, starting from the handle polygon.
		/// </summary>
		private void InterObjectPropagation(PolyProxy handle, Polygon handlepolygon)
		{
			ProxyGroup g = proxygroups[handle.groupindex];
			foreach (PolyProxy px in g.proxies) px.visited = true;
			PropagateGroup(g, handlepolygon);
		}

		/// <summary>
		/// Spreads the edit beyond the handle group: first along coplanar and height-preserve
		/// groups from already visited polygons, then to whole proxy groups in order of distance.
		/// </summary>
		private void IntraObjectPropagation()
		{
			// check whether all polygon are visited
			foreach (PolygonGroup g in polygroups) {
				// Only clears a group's flag when it has an unvisited polygon; groups already
				// flagged as visited stay flagged.
				foreach (Polygon p in g.polygons) {
					if (!p.visited) {
						g.visited = false;
						break;
					}
				}
			}

			// prepare the context
			List<Polygon> context = new List<Polygon>();
			foreach (PolyProxy px in proxies) {
				foreach (Polygon p in px.polygons) {
					if (p.visited) context.Add(p);
				}
			}

			// propagate by iwires
			PolygonGroup g1, g2;
			// The context is fixed before this loop, so polygons visited inside it do not seed
			// further groups in this pass.
			foreach (Polygon p in context) {
				foreach (int i in p.groupindex) {
					g1 = polygroups[i];
					if (g1.groupstyle != MutualRelation.COPLANAR && g1.groupstyle != MutualRelation.HEIGHTPRESERVE) continue;
					foreach (Polygon pp in g1.polygons) {
						if (pp.visited) continue;
						// Each unvisited member is aligned to the first visited member in group
						// order, not the nearest one.
						foreach (Polygon q in g1.polygons) {
							if (!q.visited) continue;
							Align(pp, q, g1.groupstyle);
							break;
						}

						pp.PropagationUpdate();
						propagatingpolygons.Add(pp);
						pp.visited = true;
					}
				}
			}

			// propagate by proxes
			List<ProxyGroup> handledpxgrps = new List<ProxyGroup>();
			foreach (ProxyGroup p in proxygroups) {
				if (p.visited) handledpxgrps.Add(p);
			}

			ProxyGroup g3;
			// PropagateGroup marks g3 visited, and that is what ends this loop; it also returns
			// early when no handled group exists.
			while (true) {
				g3 = FindClosestUnhandledProxyGroup(handledpxgrps);
				if (g3 == null) return;
				PropagateGroup(g3, null);
				handledpxgrps.Add(g3);
			}
		}

		/// <summary>
		/// If the handle's proxy group has repetitions, each one is rebuilt as a transformed copy,
		/// and relations are recomputed because the proxy list now holds new clones.
		/// </summary>
		private void HandleRepetitions()
		{

			ProxyGroup g = null;
			foreach (ProxyGroup pg in proxygroups) {
				if (pg.proxies.Contains(handleproxy)) {
					g = pg;
					break;
				}
			}
			if (g != null && g.reps != null) {
				foreach (ProxyGroup pg in g.reps)
					CopyRepetition(g, pg);
				FindRelations();
			}
		}

		/// <summary>
		/// Group-by-group version of PropagateGroup: it clears every polygon group's flag, then
		/// handles the nearest unvisited group at a time, moving only polygons that belong to this
		/// proxy group.
		/// </summary>
		private void PropagateGroup2(ProxyGroup pxgrup, Polygon handlepolygon)
		{
			pxgrup.visited = true;
			foreach (PolygonGroup g in polygroups) g.visited = false;

			List<Polygon> context = new List<Polygon>();
			foreach (PolyProxy px in pxgrup.proxies) {
				foreach (Polygon plg in px.polygons) {
					if (plg.visited) context.Add(plg);
				}
			}
			// Without a visited polygon in the group there is nothing to propagate from.
			if (context.Count == 0) return;
			List<PolyProxy> pxs = pxgrup.proxies;
			List<Polygon> handledpolygons = new List<Polygon>();                    // visited polygon group state
			foreach (PolyProxy ppx in pxs) handledpolygons.AddRange(ppx.polygons);
			Program.OutputText("@PropagatingGroup: polygons to handle = " + handledpolygons.Count, true);
			List<Polygon> test = new List<Polygon>();
			test.AddRange(context);
			if (handlepolygon != null) {
				test.Remove(handlepolygon);
				test.Insert(0, handlepolygon);
			}

			// Mirror partners of the seed polygons are placed and marked visited first, so they
			// also serve as references.
			List<Polygon> mirrored = new List<Polygon>();
			foreach (Polygon p in test) {
				if (!UpdateSymmetry(p)) continue;
				foreach (Polygon plg in p.mirrorsymmetries) {
					plg.PropagationUpdate();
					plg.visited = true;
				}
				mirrored.AddRange(p.mirrorsymmetries);
				foreach (Polygon plg in p.mirrorsymmetries) plg.visited = true;
			}
			test.AddRange(mirrored);
			mirrored.Clear();

			double mindist;
			PolygonGroup mingroup;
			bool addflag;

			while (true) {
				mindist = double.MaxValue;
				mingroup = null;
				foreach (PolygonGroup g in polygroups) {
					if (g.visited) continue;
					double dst = FindGroupDist(g, test);
					if (dst < mindist) {
						mindist = dst;
						mingroup = g;
					}
				}

				if (mingroup == null) break;

				addflag = false;

				int numpg = mingroup.polygons.Count;
				while (true) {
					double mindistt = double.MaxValue;
					Polygon mp = null;
					foreach (Polygon pg in mingroup.polygons) {                     // find a plg with min dist amoung the group
						if (pg.visited) continue;
						// Polygons from other proxy groups are skipped; the group is still marked
						// visited below.
						if (!handledpolygons.Contains(pg)) continue;
						double distt = FindDistance(pg, test);
						if (distt < mindistt) {
							mp = pg;
							mindistt = distt;
						}
					}
					if (mp == null) break;                              // if all polygons has been handled

					UpdateSinglePolygon(mp, test);

					propagatingpolygons.Add(mp);

					mp.PropagationUpdate();

					if (UpdateSymmetry(mp)) {
						propagatingpolygons.AddRange(mp.mirrorsymmetries);
						test.AddRange(mp.mirrorsymmetries);
						foreach (Polygon m in mp.mirrorsymmetries) {
							m.PropagationUpdate();
							m.visited = true;
						}
					}

					mp.visited = true;
					test.Add(mp);
					addflag = true;
				}

				if (addflag) GroupOptimization(mingroup);

				mingroup.visited = true;
			}

			foreach (PolyProxy prx in pxs) {
				if (fixedproxies.Contains(prx)) continue;
				Optimize(prx);
			}

			// Counts unvisited polygons over all proxies, not just this group, for the log
			// message.
			int cnt = 0;                                                    // used to check how many polygons are not hanlded
			foreach (PolyProxy px in proxies) {
				foreach (Polygon plg in px.polygons) {
					if (!plg.visited) cnt++;
				}
			}
			Program.OutputText("no of rest polygons = " + cnt, true);
		}

		/// <summary>
		/// Propagates within one proxy group polygon by polygon: each step moves the unvisited
		/// member polygon whose center is nearest to any handled polygon, then adds it and its
		/// mirror partners to the reference set.
		/// </summary>
		private void PropagateGroup(ProxyGroup pxgrup, Polygon handlepolygon)
		{
			// prepare context			
			pxgrup.visited = true;

			List<Polygon> context = new List<Polygon>();
			foreach (PolyProxy px in pxgrup.proxies) {
				foreach (Polygon plg in px.polygons) {
					if (plg.visited) context.Add(plg);
				}
			}
			// Returns before the group's boxes are optimized when none of its polygons is visited,
			// though the group is already flagged visited.
			if (context.Count == 0) return;

			List<PolyProxy> pxs = pxgrup.proxies;
			List<Polygon> handledpolygons = new List<Polygon>();                    // visited polygon group state
			foreach (PolyProxy ppx in pxs) handledpolygons.AddRange(ppx.polygons);
			Program.OutputText("@PropagatingGroup: polygons to handle = " + handledpolygons.Count, true);

			List<Polygon> test = new List<Polygon>();
			test.AddRange(context);
			if (handlepolygon != null) {
				test.Remove(handlepolygon);
				test.Insert(0, handlepolygon);
			}
			List<Polygon> mirrored = new List<Polygon>();
			foreach (Polygon p in test) {
				if (!UpdateSymmetry(p)) continue;
				foreach (Polygon plg in p.mirrorsymmetries) {
					plg.PropagationUpdate();
					plg.visited = true;
				}
				mirrored.AddRange(p.mirrorsymmetries);
				foreach (Polygon plg in p.mirrorsymmetries) plg.visited = true;
			}
			test.AddRange(mirrored);
			mirrored.Clear();

			// find the closest unhandled polygon
			double mindist;
			Polygon mp;
			double fdist;
			// Each iteration marks one polygon visited, so the loop runs at most once per member
			// polygon.
			while (true) {
				mindist = double.MaxValue;
				mp = null;
				foreach (Polygon plg in handledpolygons) {
					if (plg.visited) continue;
					fdist = FindDist(plg, test);
					if (fdist < mindist) {
						mindist = fdist;
						mp = plg;
					}
				}

				if (mp == null) break;

				UpdateSinglePolygon(mp, test);

				propagatingpolygons.Add(mp);

				mp.PropagationUpdate();

				if (UpdateSymmetry(mp)) {
					propagatingpolygons.AddRange(mp.mirrorsymmetries);
					test.AddRange(mp.mirrorsymmetries);
					foreach (Polygon m in mp.mirrorsymmetries) {
						m.PropagationUpdate();
						m.visited = true;
					}
				}

				test.Add(mp);
				mp.visited = true;
			}

			// Boxes are rebuilt from their updated faces, except fixed proxies and the handle.
			foreach (PolyProxy prx in pxs) {
				if (fixedproxies.Contains(prx)) continue;
				Optimize(prx);
			}

			int cnt = 0;
			foreach (PolyProxy px in proxies) {
				foreach (Polygon plg in px.polygons) {
					if (!plg.visited) cnt++;
				}
			}
			Program.OutputText("no of rest polygons = " + cnt, true);
		}

		/// <summary>
		/// Smallest center-to-center distance from plg to any reference polygon; an empty list
		/// gives double.MaxValue.
		/// </summary>
		public double FindDist(Polygon plg, List<Polygon> refpolys)
		{
			double mindist = double.MaxValue;
			double dist;
			foreach (Polygon p in refpolys) {
				dist = (p.center.pos - plg.center.pos).Length();
				if (dist < mindist) mindist = dist;
			}
			return mindist;
		}

		/// <summary>
		/// Picks the unvisited proxy group with the smallest FindGroupDistance to any handled
		/// group; returns null when all are visited or handledgroups is empty.
		/// </summary>
		private ProxyGroup FindClosestUnhandledProxyGroup(List<ProxyGroup> handledgroups)
			// handle group by group
		{
			ProxyGroup res = null;
			double mindist = double.MaxValue;
			foreach (ProxyGroup g in proxygroups) {
				if (g.visited) continue;
				double dist1;
				foreach (ProxyGroup hg in handledgroups) {
					dist1 = FindGroupDistance(g, hg);
					if (dist1 < mindist) {
						mindist = dist1;
						res = g;
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Smallest proxy-center distance between any member of g1 and any member of g2, capped at
		/// 1e8.
		/// </summary>
		private double FindGroupDistance(ProxyGroup g1, ProxyGroup g2)
		{
			// for each proxy in g1, find the distance to g2,
			// then take the smallest
			double meddist = 100000000;
			double meddist1, dist1, dist2;
			foreach (PolyProxy px1 in g1.proxies) {
				meddist1 = double.MaxValue;             // find a closest membe (proxy) in g2
				foreach (PolyProxy px2 in g2.proxies) {
					dist1 = FindDistance(px1, px2);
					if (dist1 < meddist1) meddist1 = dist1;
				}
				if (meddist > meddist1) meddist = meddist1;
			}
			return meddist;
		}

		/// <summary>
		/// Proxy-level variant: instead of single polygons it propagates every unvisited polygon of
		/// a host proxy at once, first for proxies holding seed polygons and then for the proxy of
		/// the nearest unvisited polygon.
		/// </summary>
		private void PropagateGroup3(ProxyGroup pxgrup, Polygon handlepolygon)
		{
			// prepare context			
			pxgrup.visited = true;

			List<Polygon> context = new List<Polygon>();
			foreach (PolyProxy px in pxgrup.proxies) {
				foreach (Polygon plg in px.polygons) {
					if (plg.visited) context.Add(plg);
				}
			}
			if (context.Count == 0) return;

			List<PolyProxy> pxs = pxgrup.proxies;
			List<Polygon> handledpolygons = new List<Polygon>();                    // visited polygon group state
			foreach (PolyProxy ppx in pxs) handledpolygons.AddRange(ppx.polygons);
			Program.OutputText("@PropagatingGroup: polygons to handle = " + handledpolygons.Count, true);

			List<Polygon> test = new List<Polygon>();
			test.AddRange(context);
			if (handlepolygon != null) {
				test.Remove(handlepolygon);
				test.Insert(0, handlepolygon);
			}

			// find the closest group, propagate by proxy
			List<PolyProxy> unhandledproxies = new List<PolyProxy>();
			// One entry per seed polygon, so a proxy can repeat; PropagateProxy skips visited
			// polygons, so repeats change nothing.
			foreach (Polygon p in test) {
				unhandledproxies.Add(p.hostproxy);
			}

			foreach (PolyProxy px in unhandledproxies) {
				PropagateProxy(px, test);

				foreach (Polygon plg in px.polygons) {
					if (!test.Contains(plg)) test.Add(plg);
				}
			}

			// find the closest unhandled polygon
			double mindist;
			Polygon mp;
			double fdist;
			while (true) {
				mindist = double.MaxValue;
				mp = null;
				foreach (Polygon plg in handledpolygons) {
					if (plg.visited) continue;
					fdist = FindDist(plg, test);
					if (fdist < mindist) {
						mindist = fdist;
						mp = plg;
					}
				}
				if (mp == null) break;
				
				PropagateProxy(mp.hostproxy, test);
				foreach (Polygon plg in mp.hostproxy.polygons) {
					if (!test.Contains(plg)) test.Add(plg);
				}
			}

			foreach (PolyProxy prx in pxs) {
				if (fixedproxies.Contains(prx)) continue;
				Optimize(prx);
			}

			int cnt = 0;
			foreach (PolyProxy px in proxies) {
				foreach (Polygon plg in px.polygons) {
					if (!plg.visited) cnt++;
				}
			}

			Program.OutputText("no of rest polygons = " + cnt, true);
		}

		/// <summary>
		/// Moves each unvisited polygon of the proxy from the reference polygons and marks it
		/// visited, in the proxy's polygon order.
		/// </summary>
		private void PropagateProxy(PolyProxy px, List<Polygon> refplgs)
		{
			foreach (Polygon p in px.polygons) {
				if (!p.visited) {
					UpdateSinglePolygon(p, refplgs);
					p.visited = true;
					p.PropagationUpdate();
				}
			}
		}

		#region Group & Preparation

		/// <summary>
		/// Rebuilds polygroups in three greedy passes (concentric, coplanar, parallel). Each pass
		/// takes the first unassigned polygon as a seed and collects every unassigned polygon
		/// related to that seed, not to the other members. Indices run across passes, so
		/// group.index equals its position in polygroups, and a polygon can be in one group of each
		/// kind.
		/// </summary>
		private void FindRelations()
		{
			numpolygons = 0;
			polygroups = new List<PolygonGroup>();
			foreach (PolyProxy px in proxies) {
				foreach (Polygon p in px.polygons) {
					p.groupindex.Clear();
				}
			}

			// find all polygons
			List<Polygon> allplgs = new List<Polygon>();
			foreach (PolyProxy px in proxies) {
				allplgs.AddRange(px.polygons);
			}
			
			// find concentric polygons
			List<Polygon> groupedpolys;
			int idxx = 0;
			foreach (Polygon p in allplgs) {
				p.visited = false;
			}
			foreach (Polygon p in allplgs) {
				groupedpolys = new List<Polygon>();
				groupedpolys.Add(p);
				if (p.visited) continue;
				p.visited = true;
				foreach (Polygon pp in allplgs) {
					if (pp == p) continue;
					if (pp.visited) continue;
					if (IsConcentric(p, pp)) {
						groupedpolys.Add(pp);
						pp.visited = true;
					}
				}
				// A concentric group needs at least three polygons; coplanar and parallel groups
				// need two.
				if (groupedpolys.Count > 2) {
					PolygonGroup group = new PolygonGroup(groupedpolys, idxx);
					group.groupstyle = MutualRelation.CONTAINER;
					idxx++;
					polygroups.Add(group);
				}
			}
			
			// find coplanar polygons
			foreach (Polygon p in allplgs) {
				p.visited = false;
			}
			foreach (Polygon p in allplgs) {
				groupedpolys = new List<Polygon>();
				if (p.visited) continue;
				groupedpolys.Add(p);
				p.visited = true;
				foreach (Polygon pp in allplgs) {
					if (pp == p) continue;
					if (pp.visited) continue;
					if (IsCoplanar(p, pp)) {
						groupedpolys.Add(pp);
						pp.visited = true;
					}
				}
				if (groupedpolys.Count > 1) {
					PolygonGroup group = new PolygonGroup(groupedpolys, idxx);
					group.groupstyle = MutualRelation.COPLANAR;
					idxx++;
					polygroups.Add(group);
				}
			}
			
			// find parallel groups
			foreach (Polygon p in allplgs) {
				p.visited = false;
			}
			foreach (Polygon p in allplgs) {
				groupedpolys = new List<Polygon>();
				if (p.visited) continue;
				groupedpolys.Add(p);
				p.visited = true;
				foreach (Polygon pp in allplgs) {
					if (pp == p) continue;
					if (pp.visited) continue;
					if (IsParallel(p, pp)) {
						groupedpolys.Add(pp);
						pp.visited = true;
					}
				}
				if (groupedpolys.Count > 1) {
					PolygonGroup group = new PolygonGroup(groupedpolys, idxx);
					group.groupstyle = MutualRelation.PARALLEL;
					idxx++;
					polygroups.Add(group);
				}
			}
							
			foreach (PolygonGroup group in polygroups) {
				foreach (Polygon p in group.polygons) p.groupindex.Add(group.index);
				numpolygons += group.polygons.Count;
			}
		}

		/// <summary>
		/// Starts every propagation point with an identity rotation, so the first propagation step
		/// from these points is a pure translation.
		/// </summary>
		private void PreparePropagation()
		{
			foreach (PolyProxy px in proxies) {
				foreach (Polygon p in px.polygons) {
					foreach (Point3 p3 in p.propagatepoints3) {
						p3.R = Matrix3d.IdentityMatrix();
					}
				}
			}
		}

		#endregion

		#region Single Optimization

		/// <summary>
		/// Moves p rigidly piecewise: each vertex follows its nearest reference point (by old
		/// positions), keeping its old offset rotated by that point's R. Example: reference oldpos
		/// (0,0,0), pos (1,0,0), R identity, vertex oldpos (0,2,0) gives pos (1,2,0).
		/// </summary>
		private void UpdateSinglePolygon(Polygon p, List<Polygon> polys)
		{
			propagatingtracingpolygons.Add(p.Clone() as Polygon);

			List<Point3> refpoints = new List<Point3>();
			foreach (Polygon plg in polys) {
				// Points from p's own box are excluded so a box is not propagated from itself; if
				// every reference is in the same box, all are used.
				if (plg.hostproxy != p.hostproxy) refpoints.AddRange(plg.propagatepoints3);
			}
			if (refpoints.Count == 0) {
				foreach (Polygon plg in polys) refpoints.AddRange(plg.propagatepoints3);
			}

			double mindist;
			Point3 mp;
			double dist;
			foreach (Point3 pnt3 in p.points3) {
				mindist = 100000000;
				mp = null;
				foreach (Point3 pnt in refpoints) {
					dist = (pnt.oldpos - pnt3.oldpos).Length();
					if (dist < mindist) {
						mindist = dist; mp = pnt;
					}
				}
				if (mp != null) {
					pnt3.pos = mp.pos + mp.R * (pnt3.oldpos - mp.oldpos);
					// The rotation is passed on so polygons propagated later from this one keep
					// the same orientation change.
					pnt3.R = mp.R;
				}
			}

			// Re-planarizes the moved polygon and aligns it to its groups.
			Optimize(p);

			propagatingtracingpolygons.Add(p.Clone() as Polygon);
		}

		/// <summary>
		/// For each unvisited mirror partner, the mirror image of p's current points is written to
		/// the matching symmpoints slot; the index i follows mirrorsymmetries and symmelements
		/// together, so visited partners still advance it. Returns true whenever p has a mirror
		/// list.
		/// </summary>
		private bool UpdateSymmetry(Polygon p)                          // check symmetries for p and generate corresponding points
		{
			if (p.mirrorsymmetries == null) return false;
			List<Symmetry> syms = p.symmelements;
			int i = 0;
			foreach (Polygon plg in p.mirrorsymmetries) {
				if (plg.visited) { i++; continue; }
				Symmetry s = syms[i];
				foreach (Point3 pnt in p.points3) {
					pnt.symmpoints[i].pos = ImageManipulator.GetMirrorSymmetryPoint(pnt.pos, s.axis, s.center);
				}
				i++;
			}
			foreach (Polygon mp in p.mirrorsymmetries) Optimize(mp);
			return true;
		}


		/// <summary>
		/// Empty body: group-level optimization does nothing.
		/// </summary>
		private void GroupOptimization(PolygonGroup g)
		{
		}

		/// <summary>
		/// Rebuilds a box's eight corners from its six face centers and normals. Faces pair as
		/// (2,4), (3,5) and (0,1); each pair gives an axis (the pair's averaged normal, pointing
		/// along the center difference), a center coordinate and a half extent.
		/// </summary>
		private void Optimize(PolyProxy box)
		{
			if (box.polygons.Count < 2) return;

			Vector3d pos13 = box.polygons[2].center.pos;                // face 2 & 4
			Vector3d pos24 = box.polygons[4].center.pos;
			Vector3d pos35 = box.polygons[3].center.pos;                // face 3 & 5
			Vector3d pos46 = box.polygons[5].center.pos;
			Vector3d pos51 = box.polygons[0].center.pos;                // face 1 & 6
			Vector3d pos62 = box.polygons[1].center.pos;

			Vector3d x1 = pos13 - pos24;
			Vector3d x2 = pos35 - pos46;
			Vector3d x3 = pos62 - pos51;

			// Flips the second normal when the pair's normals point in opposite directions, so the
			// sum does not cancel.
			int sign = (box.polygons[2].normal.Dot(box.polygons[4].normal) < 0) ? -1 : 1;
			Vector3d xd = box.polygons[2].normal + box.polygons[4].normal * sign;
			Vector3d x = xd.Normalize();
			if (x.Dot(x1) < 0) x = -x;

			sign = (box.polygons[3].normal.Dot(box.polygons[5].normal) < 0) ? -1 : 1;
			Vector3d yd = box.polygons[3].normal + box.polygons[5].normal * sign;
			Vector3d y = yd.Normalize();
			if (y.Dot(x2) < 0) y = -y;

			sign = (box.polygons[1].normal.Dot(box.polygons[0].normal) < 0) ? -1 : 1;
			Vector3d zd = box.polygons[1].normal + box.polygons[0].normal * sign;
			Vector3d z = zd.Normalize();
			if (z.Dot(x3) < 0) z = -z;

			// Average projection of the pair's centers onto the axis; d*x + e*y + f*z recovers the
			// center exactly only when the axes are orthonormal.
			double d = (pos13.Dot(x) + pos24.Dot(x)) / 2;
			double e = (pos35.Dot(y) + pos46.Dot(y)) / 2;
			double f = (pos51.Dot(z) + pos62.Dot(z)) / 2;
			Vector3d coordinateforcenter = d * x + e * y + f * z;

			// Half extents. Example: faces 2 and 4 at 3 and 1 along x give center coordinate 2 and
			// half extent 1.
			d = Math.Abs(x1.Dot(x)) / 2;
			e = Math.Abs(x2.Dot(y)) / 2;
			f = Math.Abs(x3.Dot(z)) / 2;

			Matrix3d R = new Matrix3d(x, y, z);
			// Corners 0 to 3 lie on the -f side and 4 to 7 on the +f side, going around the same
			// way.
			box.points3[0].pos = coordinateforcenter + R * new Vector3d(d, -e, -f);
			box.points3[1].pos = coordinateforcenter + R * new Vector3d(d, e, -f);
			box.points3[2].pos = coordinateforcenter + R * new Vector3d(-d, e, -f);
			box.points3[3].pos = coordinateforcenter + R * new Vector3d(-d, -e, -f);
			box.points3[4].pos = coordinateforcenter + R * new Vector3d(d, -e, f);
			box.points3[5].pos = coordinateforcenter + R * new Vector3d(d, e, f);
			box.points3[6].pos = coordinateforcenter + R * new Vector3d(-d, e, f);
			box.points3[7].pos = coordinateforcenter + R * new Vector3d(-d, -e, f);
		}

		/// <summary>
		/// Fits a plane: the center is the vertex mean and the normal is the normalized sum of the
		/// fan triangle normals from vertex 0; after Align may change center and normal, every
		/// vertex is projected onto the resulting plane.
		/// </summary>
		private void Optimize(Polygon p)
		{
			List<Point3> p3s = p.points3;
			int cnt = p3s.Count;
			Vector3d cent = new Vector3d();
			foreach (Point3 p3 in p3s) cent += p3.pos;
			cent /= cnt;

			Vector3d t, n = new Vector3d();
			Vector3d v1 = p3s[0].pos, v2, v3;
			for (int i = 1; i < cnt - 1; i++) {
				v2 = p3s[i].pos; v3 = p3s[i + 1].pos;
				// Each triangle normal is normalized before summing, so large and small triangles
				// weigh equally.
				t = (v2 - v1).Cross(v3 - v2).Normalize();
				n += t;
			}
			n = n.Normalize();

			// adjust normal, also the position!
			p.center.pos = cent;
			p.normal = n;
			Align(p);

			// adjust all positions
			Vector3d proj;
			foreach (Point3 p3 in p3s) {
				proj = p3.pos - p.center.pos;
				p3.pos = p3.pos - proj.Dot(p.normal) * p.normal;
			}
		}

		/// <summary>
		/// For each group p belongs to, aligns p to the nearest visited group member in another
		/// box; when several groups apply, the one later in groupindex wins for the values it sets.
		/// Returns whether any alignment happened.
		/// </summary>
		private bool Align(Polygon p)
		{
			bool ad = false;

			// find align group			
			foreach (int i in p.groupindex) {
				List<Polygon> handledplgs = new List<Polygon>();
				PolygonGroup g = polygroups[i];
				foreach (Polygon pp in g.polygons) {                    // find handled plgs
					if (!pp.visited) continue;
					handledplgs.Add(pp);
				}

				double mindist = double.MaxValue;
				Polygon alignplg = null;
				foreach (Polygon pp in handledplgs) {                   // find the closest plg, but cannot be in the same box
					if (pp.hostproxy == p.hostproxy) continue;
					double dist = (p.center.pos - pp.center.pos).Length();
					if (dist < mindist) {
						alignplg = pp; mindist = dist;
					}
				}

				if (alignplg != null) {
					Align(p, alignplg, g.groupstyle);
					ad = true;
				}
			}
			return ad;
		}

		/// <summary>
		/// CONTAINER puts p's center on q's axis line. Example: q center (0,0,0) with normal
		/// (0,0,1) and p center (1,2,5) gives (0,0,5); only the center moves, not the points.
		/// PARALLEL changes nothing.
		/// </summary>
		private void Align(Polygon p, Polygon q, MutualRelation r)
		{
			Vector3d ctr = q.center.pos;
			Vector3d n = q.normal;
			switch (r) {
				case MutualRelation.COPLANAR:
					AlignCoplanar(p, q);
					return;
				case MutualRelation.HEIGHTPRESERVE:
					AlignHeightPreserve(p, q);
					return;
				case MutualRelation.CONTAINER:
					p.normal = n;
					p.center.pos = ctr + (p.center.pos - ctr).Dot(n) * n;
					return;
				case MutualRelation.PARALLEL:
					return;
			}
		}

		/// <summary>
		/// Moves p rigidly along q's normal by its signed distance to q's plane and takes q's
		/// normal. Example: q at z = 3, p at z = 1 with normal z gives a translate of (0,0,2).
		/// </summary>
		public void AlignCoplanar(Polygon p, Polygon q)
		{
			Vector3d ctr = q.center.pos;
			Vector3d n = q.normal;

			Vector3d translate = (ctr - p.center.pos).Dot(n) * n;
			p.center.pos += translate;
			p.normal = n;
			foreach (Point3 pnt in p.points3) {                   // move rigidly
				pnt.pos += translate;
			}
		}

		/// <summary>
		/// Resets p to its old positions plus q's vertical change. Example: q's center moved from z
		/// = 2 to z = 5, so every point of p becomes oldpos + (0,0,3).
		/// </summary>
		private void AlignHeightPreserve(Polygon p, Polygon q)
		{
			Vector3d z = Vector3d.Zaxis;
			Vector3d dis = new Vector3d(0, 0, q.center.pos.z - q.center.oldpos.z);
			p.center.pos = p.center.oldpos + dis;
			foreach (Point3 pnt in p.points3) {
				pnt.pos = pnt.oldpos + dis;
			}
		}

		/// <summary>
		/// True when normals are within 3 degrees and the center offset lies in p's plane (|cos|
		/// &lt; 0.001); identical centers count as coplanar.
		/// </summary>
		private bool IsCoplanar(Polygon p, Polygon q)
			// used to check whether p and q are coplanar and are legalised to have rigid transformations
		{
			// Across boxes with different segindex, p's normal must be within 60 degrees of the z
			// axis (|dot| >= 0.5).
			if ((p.hostproxy != q.hostproxy) && (p.hostproxy.segindex != q.hostproxy.segindex)) {               // if in the same box, then can use rigidity constraint
				if (Math.Abs(p.normal.Dot(Vector3d.Zaxis)) < 0.5) return false;						// only apply to building-like buildings
			}

			if (Math.Abs(p.normal.Dot(q.normal)) < cos3) return false;

			Vector3d v1 = (p.center.pos - q.center.pos).Normalize();
			if (Double.IsNaN(v1.x)) return true;
			double c = v1.Dot(p.normal);
			return (Math.Abs(c) < 0.001);
		}

		/// <summary>
		/// True when normals are within 5 degrees and the line between the centers is within 5
		/// degrees of p's normal, i.e. the polygons are stacked along a shared axis.
		/// </summary>
		private bool IsConcentric(Polygon p, Polygon q)
		{
			if (Math.Abs(p.normal.Dot(q.normal)) < cos5) return false;
			Vector3d v1 = p.center.pos - q.center.pos;
			double cosangle = v1.Normalize().Dot(p.normal);
			return Math.Abs(cosangle) > cos5;
		}

		private bool IsParallel(Polygon p, Polygon q)
		{
			return Math.Abs(p.normal.Dot(q.normal)) > cos5;
		}

		/// <summary>
		/// check whether two polygons from different boxes are used to preserve height constraint
		/// </summary>
		/// <param name="p"></param>
		/// <param name="q"></param>
		/// <returns></returns>
		private bool IsHeightPreserve(Polygon p, Polygon q)
		{
			// Both polygons must come from different boxes and different segments.
			if (p.hostproxy == q.hostproxy) return false;
			if (p.hostproxy.segindex == q.hostproxy.segindex) return false;
			// 0.8 keeps normals within about 37 degrees of the z axis.
			if (Math.Abs(p.normal.Dot(Vector3d.Zaxis)) < 0.8) return false;					// only apply to roofs
			if (Math.Abs(q.normal.Dot(Vector3d.Zaxis)) < 0.8) return false;
			if (Math.Abs(p.normal.Dot(q.normal)) < cos3) return false;
			Vector3d v1 = (p.center.pos - q.center.pos).Normalize();
			if (Double.IsNaN(v1.x)) return true;
			double c = v1.Dot(p.normal);
			return (Math.Abs(c) < 0.01);
		}

		/// <summary>
		/// Mean over the group's polygons of each one's nearest center distance to polys. Example:
		/// nearest distances 2 and 4 give 3.
		/// </summary>
		private double FindGroupDist(PolygonGroup g, List<Polygon> polys)
		{
			double dist = 0;
			double dist1, dist2 = 0;
			foreach (Polygon plg in g.polygons) {
				dist1 = double.MaxValue;
				foreach (Polygon pp in polys) {
					dist2 = (pp.center.pos - plg.center.pos).Length();
					if (dist2 < dist1) {
						dist1 = dist2;
					}
				}
				dist += dist1;
			}
			return dist / g.polygons.Count;
		}

		/// <summary>
		/// Same computation as FindDist: the minimum center distance, double.MaxValue for an empty
		/// list.
		/// </summary>
		private double FindDistance(Polygon p, List<Polygon> polys)
		{
			double mindistance = double.MaxValue;
			double dist;
			foreach (Polygon plg in polys) {
				dist = (plg.center.pos - p.center.pos).Length();
				if (dist < mindistance) mindistance = dist;
			}
			return mindistance;
		}

		/// <summary>
		/// Distance between box centers, used by FindGroupDistance.
		/// </summary>
		private double FindDistance(PolyProxy p, PolyProxy q)
		{
			return (p.center.pos - q.center.pos).Length();
		}

		#endregion
	}
}
