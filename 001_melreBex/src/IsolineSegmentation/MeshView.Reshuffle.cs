/*
 * Recombines one component graph's symmetry triplets with compatible triplets from a second graph,
 * one node per step, and also holds the text-file loaders and geometry helpers this needs.
 * PrepareGraphReshuffle matches and filters triplets, fixes the parts that stay, and lists every
 * index combination in _perms and _perms_triplets. FindCurrentIterationNodes2Replace turns the
 * current combination into a queue of nodes and a node-to-target map, and
 * StepTripletsGraphReshuffle replaces one queued node per call. These methods share the node
 * tag/replace flags, _cmcsdynamic and the index counters, so preparation must run before stepping.
 * LocateComponentSlotPoints reads the graphs that LoadSpatialGraphs built and attaches contact
 * slots to their nodes.
 */
using System;
using System.Collections.Generic;
using Tao.Platform.Windows;
using Tao.OpenGl;
using MyGeometry;
using System.IO;

namespace IsolineSegmentation
{
    public partial class MeshView : SimpleOpenGlControl
    {
        /// <summary>
        /// Builds all state for the current permutation: it matches g1 triplets to g2 triplets,
        /// drops unusable ones, fixes the nodes that stay, enumerates the index combinations,
        /// resets flags and slots, and then queues the nodes to swap. It returns early, leaving
        /// prepared false, when either graph is null or no triplet survives matching or filtering.
        /// </summary>
        public void PrepareGraphReshuffle(ComponentGraph g1, ComponentGraph g2)
        {
            if (g1 == null || g2 == null)
            {
                Program.OutputText("graph not exist ... ", true);
                return;
            }

            Program.OutputText("--------------------------------------------", true);
            Program.OutputText("performing triplets reshuffle ... ", true);

            // Triplets are computed lazily and reused on later calls, because a null list is the
            // only thing that triggers the computation.
            if (g1.symmtryTriplets == null)
            {
                g1.GetSymmetryTriplets();
            }

            if (g2.symmtryTriplets == null)
            {
                g2.GetSymmetryTriplets();
            }

            // Runs before the pairwise IsCompatible test below, which is applied to every (t1, t2)
            // pair, so g1 with a triplets and g2 with b triplets costs a*b checks.
            FindSymmetryNodesCompatible(g1, g2);

            #region find compatible triplets

            foreach (SymmetryTriplet t1 in g1.symmtryTriplets)
            {
                // The list is cleared first so that repeated preparations do not pile up matches
                // from earlier calls.
                t1.compatibleTriplets.Clear();
                foreach (SymmetryTriplet t2 in g2.symmtryTriplets)
                {
                    if (IsCompatible(t1, t2))
                    {
                        t1.compatibleTriplets.Add(t2);
                    }
                }
            }
            #endregion

            #region bgtouching and find 2 replace
            // Keeps only triplets with at least one match, and puts ground-touching ones first
            // while each group keeps its original order. This order becomes the index order of
            // _perms, so position k of every permutation refers to symmetryTriplets[k].
            List<SymmetryTriplet> symmetryTriplets = new List<SymmetryTriplet>();
            {
                List<SymmetryTriplet> otherTriplets = new List<SymmetryTriplet>();
                foreach (SymmetryTriplet t in g1.symmtryTriplets)
                {
                    if (t.compatibleTriplets.Count != 0)
                    {
                        if (t.isgroundtouching)
                        {
                            symmetryTriplets.Add(t);
                        }
                        else
                        {
                            otherTriplets.Add(t);
                        }
                    }
                }
                symmetryTriplets.AddRange(otherTriplets);
            }

            #endregion

            #region remove redundent replacements group replacements
            {
                // A triplet with a non-null kidsTriplets list counts as a head when every kid has
                // a match, and it is then removed so that its kids are swapped in its place. An
                // empty kid list also makes it a head, because the loop never sets isheads to
                // false.
                List<SymmetryTriplet> heads = new List<SymmetryTriplet>();
                foreach (SymmetryTriplet t1 in symmetryTriplets)
                {
                    if (t1.kidsTriplets != null)
                    {
                        bool isheads = true;
                        foreach (SymmetryTriplet sk1 in t1.kidsTriplets)
                        {
                            if (sk1.compatibleTriplets.Count == 0)
                            {
                                isheads = false;
                                break;
                            }
                        }
                        if (isheads)
                        {
                            heads.Add(t1);
                        }
                    }
                }

                foreach (SymmetryTriplet h in heads)
                {
                    symmetryTriplets.Remove(h);
                }
            }

            int n = symmetryTriplets.Count;

            {
                if (n == 0)
                {
                    Program.OutputText("not compatible", true);
                    return;
                }
            }

            #endregion

            #region fitler the restricted match triplets
            // Keeps only matches whose ComputeCompatibility score is below 30, so a lower score
            // means a closer match. A triplet left with no match is removed, and the i-- keeps the
            // loop from skipping the element that slides into slot i.
            double sig = 30;
            for (int i = 0; i < symmetryTriplets.Count; i++)
            {
                SymmetryTriplet t1 = symmetryTriplets[i];
                List<SymmetryTriplet> filteredmatch = new List<SymmetryTriplet>();
                foreach (SymmetryTriplet t2 in t1.compatibleTriplets)
                {
                    double c = ComputeCompatibility(t1, t2);
                    Program.OutputText("compatibility = " + c, true);
                    if (c < sig)
                    {
                        filteredmatch.Add(t2);
                    }
                }
                t1.compatibleTriplets = filteredmatch;
                if (filteredmatch.Count == 0)
                {
                    symmetryTriplets.RemoveAt(i--);
                }
            }
            // Counted again because the filter can empty the list, for example when all scores are
            // 30 or more.
            n = symmetryTriplets.Count;
            if (n == 0)
            {
                Program.OutputText("not compatible", true);
                return;
            }
            #endregion

            #region prepare permuatation indexes
            {

                _nodesstatic = new List<ComponentGraphNode>();
                _nodes2replace = new List<ComponentGraphNode>();
                _cmcsstatic = new List<CuboidMeshComponent>();

                #region for recompose previews
                // A node shared by several triplets is listed only once, thanks to the Contains
                // check.
                foreach (SymmetryTriplet t1 in symmetryTriplets)
                {
                    foreach (ComponentGraphNode n1 in t1.nodes)
                    {
                        if (!_nodes2replace.Contains(n1))
                        {
                            _nodes2replace.Add(n1);
                        }
                    }
                }

                //save the static nodes's cuboid mesh components
                //static regions
                foreach (ComponentGraphNode n1 in g1.nodes)
                {
                    // Each g1 node outside every triplet is static: it gets a component built from
                    // its own mesh file, is tagged as done, and replaces itself, so later steps
                    // never queue it.
                    if (!_nodes2replace.Contains(n1))
                    {
                        CuboidMeshComponent c = new CuboidMeshComponent(n1, n1.meshfile);
                        n1.tag = true;
                        n1.replace = n1;

                        _cmcsstatic.Add(c);
                    }
                }
                #endregion

                // One entry per way of choosing a match for every triplet, with position k in the
                // range 0 to compatibleTriplets.Count-1. For example, counts {2,3} give 6 arrays,
                // from {0,0} to {1,2}.
                _perms = new List<int[]>();
                int[] max_nums = new int[n];
                for (int k = 0; k < n; k++)
                {
                    max_nums[k] = symmetryTriplets[k].compatibleTriplets.Count;
                }

                int[] tmp = new int[n];
                Perms(tmp, max_nums, n, 0, _perms);

                #region compute all the permuted triplet indexes
                _perms_triplets = new List<int[]>();
                max_nums = new int[n];
                tmp = new int[n];
                for (int k = 0; k < n; k++)
                {
                    // Each triplet gets a mode from 0 to 3, which
                    // FindCurrentIterationNodes2Replace reads as which of its nodes to keep. With
                    // n triplets this gives 4^n arrays, for example 16 when n is 2.
                    max_nums[k] = 4;
                }
                Perms(tmp, max_nums, n, 0, _perms_triplets);
                #endregion

                Program.OutputText("total meshes to generat: " + _perms.Count, true);
                Program.OutputText("--------------------------------------------", true);

                //save this two collections and make it static
                _replaceableTriplets = symmetryTriplets;
                _cmcsdynamic = new List<CuboidMeshComponent>();
                // The dynamic list starts as a copy of the static components, and kept or replaced
                // parts are appended to it as stepping goes on.
                _cmcsdynamic.AddRange(_cmcsstatic);

                #region reset nodes
                // Clears every g2 node and every node to replace, so stale tags from an earlier
                // permutation cannot make a node look already handled. The static g1 nodes tagged
                // above are not in _nodes2replace and keep their tags. Slots are reset on both
                // graphs.
                foreach (ComponentGraphNode node in g2.nodes)
                {
                    node.tag = false;
                    node.replace = null;
                    node.cuboidMeshComponent = null;
                    foreach (Slot s in node.contactSlots)
                    {
                        s.Reset();
                    }
                }
                foreach (ComponentGraphNode node in _nodes2replace)
                {
                    node.tag = false;
                    node.replace = null;
                    node.cuboidMeshComponent = null;
                }
                foreach (ComponentGraphNode node in g1.nodes)
                {
                    foreach (Slot s in node.contactSlots)
                    {
                        s.Reset();
                    }
                }
                #endregion

            }
            #endregion


            #region replace the nodes
            {
                // Reads _currPermIndex before FindCurrentIterationNodes2Replace wraps it, so the
                // index must already be below _perms.Count; StepTripletsGraphReshuffle makes sure
                // of this.
                int[] indexes = _perms[_currPermIndex];
                int index = 0;
                foreach (SymmetryTriplet t1 in _replaceableTriplets)
                {
                    SymmetryTriplet t2 = t1.compatibleTriplets[indexes[index++]];
                    // Compares the three nodes position by position and assumes each triplet has
                    // at least three. A node that fails either the node test or the slot test
                    // keeps its own mesh and is tagged, which takes it out of the replacement
                    // queue.
                    for (int j = 0; j < 3; j++)
                    {
                        if (!IsNodesFunctionalCompatible(t1.nodes[j], t2.nodes[j]) || !IsNodesSlotsFunctionalCompatible(t1.nodes[j], t2.nodes[j], t1, t2))
                        {
                            ComponentGraphNode n1 = t1.nodes[j];
                            CuboidMeshComponent c = new CuboidMeshComponent(n1, n1.meshfile);
                            _cmcsdynamic.Add(c);
                            n1.tag = true;
                            n1.replace = n1;
                        }
                    }
                }

                FindCurrentIterationNodes2Replace();

                prepared = true;
            }
            #endregion
        }

        /// <summary>
        /// Builds the queue for the current pair of indexes: indexes picks the match t2 for each
        /// triplet, and tripletIndexes picks which nodes of t1 keep their own mesh. Every untagged
        /// node left over is mapped to the node at the same position in t2 and queued once, and the
        /// queue is then put in replace order.
        /// </summary>
        public void FindCurrentIterationNodes2Replace()
        {
            // Wraps the match index into range, for example 5 becomes 1 when there are 4
            // permutations. The triplet-mode index is used as it stands.
            _currPermIndex %= _perms.Count;
            int[] indexes = _perms[_currPermIndex];
            int[] tripletIndexes = _perms_triplets[_curr_perm_triplet_index];

            _currNodes2Replace = new List<ComponentGraphNode>();
            _currNodesMap = new Dictionary<ComponentGraphNode, ComponentGraphNode>();

            int i = 0;
            foreach (SymmetryTriplet t1 in _replaceableTriplets)
            {
                SymmetryTriplet t2 = t1.compatibleTriplets[indexes[i]];

                List<ComponentGraphNode> need2reconstruct = new List<ComponentGraphNode>();
                int tripletIndex = tripletIndexes[i];

                // Mode 1 keeps nodes 0 and 1, mode 2 keeps node 2, mode 3 keeps all three, and
                // mode 0 keeps none, so every node of the triplet is a candidate for replacement.
                switch (tripletIndex)
                {
                    case 1:
                        need2reconstruct.Add(t1.nodes[0]);
                        need2reconstruct.Add(t1.nodes[1]);
                        break;
                    case 2:
                        need2reconstruct.Add(t1.nodes[2]);
                        break;
                    case 3:
                        need2reconstruct.AddRange(t1.nodes);
                        break;
                    default:
                        break;
                }

                foreach (ComponentGraphNode n in need2reconstruct)
                {
                    // Skips nodes that are already tagged, whether static or kept earlier, and
                    // nodes already mapped by an earlier triplet, so a node shared between
                    // triplets is never both kept and queued.
                    if (!n.tag)
                    {
                        if (!_currNodesMap.ContainsKey(n))
                        {
                            CuboidMeshComponent c = new CuboidMeshComponent(n, n.meshfile);
                            _cmcsdynamic.Add(c);
                            n.tag = true;
                            n.replace = n;
                        }

                    }
                }
                int j = 0;
                foreach (ComponentGraphNode n in t1.nodes)
                {
                    if (!n.tag)
                    {
                        // Dictionary.Add would throw on a duplicate key, so the ContainsKey check
                        // also guards a node that appears in two triplets. The first triplet to
                        // reach it decides its target.
                        if (!_currNodesMap.ContainsKey(n))
                        {
                            _currNodes2Replace.Add(n);
                            _currNodesMap.Add(n, t2.nodes[j]);
                        }

                    }
                    j++;
                }
                i++;
            }

            SortNodesWithReplaceOrder(ref _currNodes2Replace);
        }

        /// <summary>
        /// Each call does one unit of work. If nothing is prepared, it prepares and returns.
        /// Otherwise it replaces the first untagged queued node and appends the components that
        /// ReplaceNode returns. Once every queued node is tagged, it advances to the next
        /// combination and clears prepared, so the next call rebuilds the state for it.
        /// </summary>
        public void StepTripletsGraphReshuffle(ComponentGraph g, ComponentGraph targetgraph)
        {
            if (!prepared)
            {
                PrepareGraphReshuffle(g, targetgraph);
                this.Refresh();
                return;
            }

            ComponentGraphNode n1 = null;
            foreach (ComponentGraphNode n in _currNodes2Replace)
            {
                if (!n.tag)
                {
                    n1 = n;
                    break;
                }
            }

            if (n1 != null)
            {
                List<CuboidMeshComponent> list1;
                List<CuboidMeshComponent> list2;

                //generation
                list1 = null;
                list2 = null;
                testPoints.Clear();
                // The target comes from _currNodesMap, which holds every queued node, so the
                // lookup cannot miss for n1.
                ReplaceNode(n1, _currNodesMap[n1], out list1, out list2);

                if (list1 != null)
                {
                    _cmcsdynamic.AddRange(list1);
                }

                if (list2 != null)
                {
                    _cmcsdynamic.AddRange(list2);
                }
            }

            {
                bool nextPerm = true;
                foreach (ComponentGraphNode n in _currNodes2Replace)
                {
                    if (!n.tag)
                    {
                        nextPerm = false;
                        break;
                    }
                }
                // The triplet-mode index moves fastest: after all 4^n modes it wraps to 0 and the
                // match permutation moves on by one, going back to 0 after the last. For example,
                // with 2 matches and 1 triplet the order is (0,0),(0,1),(0,2),(0,3),(1,0) and so
                // on.
                if (nextPerm)
                {
                    //next permutation
                    _curr_replacenode_index = 0;
                    _curr_perm_triplet_index++;

                    if (_curr_perm_triplet_index == _perms_triplets.Count)
                    {
                        _curr_replacenode_index = 0;
                        _curr_perm_triplet_index = 0;
                        _currPermIndex++;
                        if (_currPermIndex == _perms.Count)
                        {
                            _currPermIndex = 0;
                        }
                    }

                    //find current replacements
                    prepared = false;
                }
            }
            Program.OutputText("perm = " + _currPermIndex + ", perm_triplet = " + _curr_perm_triplet_index, true);

            this.Refresh();
        }

        /// <summary>
        /// Builds two parallel preview lists: one component per graph node from its own mesh file,
        /// and one for each node that has a replace set. The replacer list therefore only lines up
        /// with original for nodes that have a replacement.
        /// </summary>
        public void LoadComponentsPreview(ComponentGraph g)
        {
            original = new List<CuboidMeshComponent>();
            replacer = new List<CuboidMeshComponent>();
            foreach (ComponentGraphNode n in g.nodes)
            {
                CuboidMeshComponent c = new CuboidMeshComponent(n, n.meshfile);
                original.Add(c);

                if (n.replace != null)
                {
                    CuboidMeshComponent c1 = new CuboidMeshComponent(n.replace, n.replace.meshfile);
                    replacer.Add(c1);
                }
            }

            ResetNodesSlots();

            this.Refresh();
        }

        /// <summary>
        /// Pairs each synthesized result with the target name at the same position, so
        /// synthesisTargetsFiles needs at least as many entries as there are results.
        /// </summary>
        public void SaveCurrentSynthesizedMeshes()
        {
            int i = 0;
            foreach (List<CuboidMeshComponent> result in synthesizedCuboidMeshComponents)
            {
                SaveCuboidComponents2Mesh(result, synthesisTargetsFiles[i++]);
            }
        }

        /// <summary>
        /// Merges all components into one mesh and writes it as a new .obj file. A null list does
        /// nothing and still returns true, while an empty list fails at mesh[0]. It returns false
        /// only when the NaN check finds an invalid coordinate.
        /// </summary>
        public bool SaveCuboidComponents2Mesh(List<CuboidMeshComponent> mesh,string targetMeshFile)
        {
            if (mesh != null)
            {
                List<double> vertices = new List<double>();
                List<int> faces = new List<int>();

                int vertexOffset = 0;
                foreach (CuboidMeshComponent cmc in mesh)
                {
                    vertices.AddRange(cmc.mesh.VertexPos);
                    foreach (int index in cmc.mesh.FaceIndex)
                    {
                        // Face indices are shifted by the number of vertices already added. For
                        // example, if the first component has 8 vertices, the second component's
                        // vertex 0 becomes index 8.
                        faces.Add(index + vertexOffset);
                    }
                    vertexOffset += cmc.mesh.VertexCount;

                }

                // Only every 100th coordinate is tested (k = 0, 100, 200 and so on), so a NaN at
                // any other position passes.
                for (int k = 0; k < vertices.Count; k += 100)
                {
                    if (Double.IsNaN(vertices[k]))
                    {
                        Program.OutputText("invalid mesh", true);
                        return false;
                    }
                }

                Mesh mesh1 = new Mesh(vertices, faces);

                string filename = mesh[0].node.meshfile;

                {
                    // Takes the part of the first component's mesh file name from the last
                    // backslash through the last underscore and places it under a fixed result
                    // folder. For example, ...\chair_3.obj gives \chair_, which then gets a
                    // counter and the target name appended.
                    int a = filename.LastIndexOf('_');
                    int b = filename.LastIndexOf('\\');
                    filename = "D:\\Model_Mehses\\man_made\\res" +
                       filename.Substring(b, a - b + 1);

                    {
                        int i_label = 0;
                        string file = "";
                        // Counts up from 0 until the name is not taken, so earlier results are
                        // never overwritten: a second save with the same stem and target gets 1, a
                        // third gets 2.
                        do
                        {
                            file = filename + (i_label++) + "_res_" + targetMeshFile + ".obj";
                        }
                        while (File.Exists(file));
                            

                        StreamWriter sw = new StreamWriter(file);
                        mesh1.Write(sw);
                        sw.Close();

                        Program.OutputText("saved file to " + file, true);
                    }

                }

            }
            

            return true;
        }

        /// <summary>
        /// Clears the results and their target names together so they stay paired by position, and
        /// resets the display index so it does not point past the now empty list.
        /// </summary>
        public void ClearCurrentSynthesizedMeshes()
        {
            synthesizedCuboidMeshComponents.Clear();
            synthesisTargetsFiles.Clear();
            _curr_mesh_displayindex = 0;
        }

        /// <summary>
        /// Reads every node's mesh from disk, in node order, into a single component list, which
        /// becomes the only entry of the synthesized results. It also makes g the current graph.
        /// </summary>
        public void LoadComponentGraph2Mesh(ComponentGraph g)
        {
            List<CuboidMeshComponent> currentMeshComponents = new List<CuboidMeshComponent>();


            foreach (ComponentGraphNode n in g.nodes)
            {
                StreamReader sr = new StreamReader(n.meshfile);
                Mesh mesh = new Mesh(sr, false);
                CuboidMeshComponent cmc = new CuboidMeshComponent(n, mesh);
                currentMeshComponents.Add(cmc);
                sr.Close();
            }


            synthesizedCuboidMeshComponents.Clear();
            synthesizedCuboidMeshComponents.Add(currentMeshComponents);
            currgraph = g;
        }

        /// <summary>
        /// Uses the first two selected components: it takes each one's vertex centroid and the unit
        /// direction between them. If that direction points away from the vector z, which is
        /// (1,0,0), it is flipped, and the whole record mesh is then rotated by the angle between
        /// them about their cross product. Fewer than two selections do nothing.
        /// </summary>
        public void RectifyModel()
        {
            if (selectedMeshComponents.Count < 2) return;
            MeshComponent c1 = selectedMeshComponents[0];
            MeshComponent c2 = selectedMeshComponents[1];

            double cx = 0, cy = 0, cz = 0;
            for (int i = 0, j = 0; i < c1.vertexCount; ++i, j += 3)
            {
                cx += c1.vertexPos[j];
                cy += c1.vertexPos[j + 1];
                cz += c1.vertexPos[j + 2];
            }
            cx /= c1.vertexCount;
            cy /= c1.vertexCount;
            cz /= c1.vertexCount;

            Vector3d p1 = new Vector3d(cx, cy, cz);

            cx = 0; cy = 0; cz = 0;
            for (int i = 0, j = 0; i < c2.vertexCount; ++i, j += 3)
            {
                cx += c2.vertexPos[j];
                cy += c2.vertexPos[j + 1];
                cz += c2.vertexPos[j + 2];
            }
            cx /= c2.vertexCount;
            cy /= c2.vertexCount;
            cz /= c2.vertexCount;

            Vector3d p2 = new Vector3d(cx, cy, cz);

            Vector3d diff = p2 - p1;
            Vector3d n = diff.Normalize();

            Vector3d z = new Vector3d(1, 0, 0);
            if (n.Dot(z) < 0)
            {
                // Flipping keeps the dot product at zero or above, so the angle from Acos lies
                // between 0 and π/2. For example, n=(0,1,0) gives an angle of π/2 about the axis
                // (0,0,-1).
                n = default(Vector3d) - n;
            }

            double cosValue = n.Dot(z);
            double angle = Math.Acos(cosValue);
            Vector3d axis = n.Cross(z);

            Matrix4d T = Matrix4d.RotationMatrix(axis, angle);

            meshRecord.Mesh.Transform(T);

            this.Refresh();
        }

        /// <summary>
        /// Prints every index combination for three positions that each range from 0 to 2, which is
        /// 3*3*3 = 27 lines, and then the total.
        /// </summary>
        public void Test()
        {
            int n = 3;
            int[] perm = new int[n];
            int[] max_nums = new int[] { 3, 3, 3 };
            List<int[]> allposs = new List<int[]>();

            Perms(perm, max_nums, n, 0, allposs);

            foreach (int[] indexes in allposs)
            {
                foreach (int i in indexes)
                {
                    Program.OutputText(i + " ", false);
                }
                Program.OutputText("", true);
            }

            Program.OutputText("total permutations = " + allposs.Count, true);

        }

        /// <summary> 
        /// 对字符串全排序 
        /// </summary> 
        /// <param name="lsArray">字符串数组</param> 
        /// <param name="begin">起始位置</param> 
        /// <param name="end">结束位置</param> 
        private static void PrintPermutations(List<string> lsArray, int begin, int end)
        {
            // When begin reaches end, the full current order is printed. Otherwise each element is
            // swapped into position begin, the rest is permuted, and the swap is undone, so the
            // list is back in its starting order after each call and n items print n! lines.
            if (begin == end)
            {
                for (int i = 0; i <= end; i++)
                {
                    Program.OutputText(lsArray[i] + " ", false);
                }
                Program.OutputText("", true);
            }
            for (int i = begin; i <= end; i++)
            {
                Swap(lsArray, begin, i);
                PrintPermutations(lsArray, begin + 1, end);
                Swap(lsArray, begin, i);
            }
        }

        /// <summary> 
        /// 交换函数 
        /// </summary> 
        /// <param name="lsArray">字符串数组</param> 
        /// <param name="x">位置</param> 
        /// <param name="y">位置</param> 
        private static void Swap(List<string> lsArray, int x, int y)
        {
            String tmp = lsArray[x];
            lsArray[x] = lsArray[y];
            lsArray[y] = tmp;
        }


        /// <summary>
        /// Appends every array whose position k ranges over 0 to bArray[k]-1, in lexicographic
        /// order, so the count is the product of bArray. Each level recurses first and then
        /// advances a[temp], which wraps back to 0 after its last value. That leaves a all zero on
        /// return, and it must be all zero on entry. A zero bound adds nothing, and n = 0 adds one
        /// empty array.
        /// </summary>
        public static void Perms(int[] a, int[] bArray, int n, int temp, List<int[]> perms)
        {
            if (temp >= n)
            {
                perms.Add(a.Clone() as int[]);
            }
            else
            {
                for (int i = 0; i < bArray[temp]; i++)
                {
                    Perms(a, bArray, n, temp + 1, perms);
                    a[temp] = (i + 1);
                    if (a[temp] == bArray[temp])
                    {
                        a[temp] = 0;
                    }
                }
            }
        }

        public static void LoadVocabulary()
        {
            string file = @"d:\vocabulary.txt";
            char[] splitter = { ' ', '\t' };
            string line = "";
            List<int[]> res = new List<int[]>();
            index2imgfilelookupmap = new Dictionary<int, string>();
            objfile2vocindexlookupmap = new Dictionary<string, int>();
            StreamReader sr = new StreamReader(file);

            int lineno = 0;
            while (sr.Peek() > -1)
            {
                line = sr.ReadLine();
                // Each line gives an image file name first, then integers. The last token is not
                // parsed, so a line with m tokens yields m-2 values, and the line number is the
                // vocabulary index.
                string[] wordsInStr = line.Split(splitter);
                index2imgfilelookupmap.Add(lineno, wordsInStr[0]);
                // The .obj name is the image name up to its last underscore plus ".obj", and only
                // the first line for each .obj is stored. For example, two lines for images of the
                // same model both map to that model's first line number.
                string objfile = wordsInStr[0].Substring(0, wordsInStr[0].LastIndexOf('_')) + ".obj";
                if (!objfile2vocindexlookupmap.ContainsKey(objfile))
                {
                    objfile2vocindexlookupmap.Add(objfile, lineno);
                }
                lineno++;
                int[] record = new int[wordsInStr.Length - 2];
                for (int i = 1; i < wordsInStr.Length - 1; ++i)
                {
                    record[i - 1] = int.Parse(wordsInStr[i]);
                }
                res.Add(record);
            }

            vocabulary = res.ToArray();

            sr.Close();
        }

        public static void LoadKMeansCenters()
        {
            string file = @"d:\featurecenters.txt";
            char[] splitter = { ' ', '\t' };
            string line = "";
            List<float[]> res = new List<float[]>();
            StreamReader sr = new StreamReader(file);
            while (sr.Peek() > -1)
            {
                line = sr.ReadLine();
                string[] wordsInStr = line.Split(splitter);
                // Each line becomes one center made of all tokens but the last, parsed as floats.
                float[] row = new float[wordsInStr.Length - 1];
                for (int i = 0; i < wordsInStr.Length - 1; ++i)
                {
                    row[i] = float.Parse(wordsInStr[i]);
                }
                res.Add(row);
            }
            kmeanscntrs = res.ToArray();

            sr.Close();
        }

        /// <summary>
        /// Reads a text file made of '#' lines, which start a graph named by its mesh file, 'n'
        /// lines, which add a node, and 'e' lines, which add an edge between node indices local to
        /// the current graph. If the file is absent, the method returns and leaves the previous
        /// tables untouched. Node and edge lines must follow a '#' line, because they add to the
        /// current graph g.
        /// </summary>
        public static void LoadSpatialGraphs()
        {
            string file = @".\data\spatialGraphs.txt";
            ComponentGraph g = null;

            if (File.Exists(file) == false)
            {
                return;
            }

            char[] splitter = { ' ', '\t' };
            string line = "";
            spatialgraphs = new List<ComponentGraph>();
            graphlookupmap = new Dictionary<string, int>();
            graphnodelookupmap = new Dictionary<string, ComponentGraphNode>();

            StreamReader sr = new StreamReader(file);

            int j = 0;
            int index = 0;

            while (sr.Peek() > -1)
            {
                line = sr.ReadLine();
                string[] words = line.Split(splitter);
                switch (words[0].ToLower())
                {
                    case "#":
                        graphlookupmap.Add(words[1], j++);
                        // A new '#' line finishes the previous graph. Underneath and Upon edges
                        // are attached only to their start node, and every other edge to both
                        // ends. The class name comes from the first node, so each finished graph
                        // needs at least one node.
                        if (g != null)
                        {
                            foreach (ComponentGraphEdge edge in g.edges)
                            {
                                if (edge.type == ComponentEdgeType.Underneath || edge.type == ComponentEdgeType.Upon)
                                {
                                    edge.start.edges.Add(edge);
                                }
                                else
                                {
                                    edge.start.edges.Add(edge);
                                    edge.end.edges.Add(edge);
                                }
                            }

                            g.classname = g.nodes[0].name;
                            spatialgraphs.Add(g);
                        }
                            g = new ComponentGraph();
                            g.meshfile = words[1];
                            index = 0;
                        break;
                    case "n":
                        // Node indexes restart at 0 for every graph, so edge lines refer to nodes
                        // by the order of their 'n' lines. The mesh file is the key in a table
                        // shared by all graphs, and Dictionary.Add throws if the same file appears
                        // twice.
                        ComponentGraphNode n1 = new ComponentGraphNode(index++);
                        n1.meshfile = words[1];
                        graphnodelookupmap.Add(n1.meshfile, n1);
                        n1.name = words[2];
                        n1.componentIndex = int.Parse(words[3]);
                        n1.pos = new Vector3d(
                            double.Parse(words[4]),
                            double.Parse(words[5]),
                            double.Parse(words[6])
                            );

                        n1.scale = new Vector3d(
                            double.Parse(words[7]),
                            double.Parse(words[8]),
                            double.Parse(words[9])
                            );
                        g.nodes.Add(n1);

                        break;
                    case "e":
                        int n_indexInFile = int.Parse(words[1]);
                        int n2_indexInFile = int.Parse(words[2]);
                        bool directional = bool.Parse(words[4]);
                        ComponentGraphEdge e = new ComponentGraphEdge(
                            g.nodes[n_indexInFile],
                            g.nodes[n2_indexInFile],
                            directional);
                        // Any type word other than the four listed leaves the edge type at
                        // whatever the edge constructor set.
                        switch (words[3])
                        {
                            case "Contact":
                                e.type = ComponentEdgeType.Contact;
                                break;
                            case "Symmetry":
                                e.type = ComponentEdgeType.Symmetry;
                                break;
                            case "Underneath":
                                e.type = ComponentEdgeType.Underneath;
                                break;
                            case "Upon":
                                e.type = ComponentEdgeType.Upon;
                                break;
                            default:
                                break;
                        }

                        g.edges.Add(e);
                        break;
                    default:
                        break;
                }
            }

            // The last graph has no '#' line after it, so it is finished here in the same way.
            if (g != null)
            {
                foreach (ComponentGraphEdge e in g.edges)
                {
                    if (e.type == ComponentEdgeType.Underneath || e.type == ComponentEdgeType.Upon)
                    {
                        e.start.edges.Add(e);
                    }
                    else
                    {
                        e.start.edges.Add(e);
                        e.end.edges.Add(e);
                    }
                }
                g.classname = g.nodes[0].name;

                spatialgraphs.Add(g);
            }

            foreach (ComponentGraph g1 in spatialgraphs)
            {
                foreach (ComponentGraphNode n1 in g1.nodes)
                {
                    // Symmetry is computed only after all graphs and edges exist, because the
                    // nodes' edge lists are filled during finishing.
                    n1.getSymmetry();
                }
            }

            sr.Close();
        }

        /// <summary>
        /// For each loaded graph, it loads every node's mesh and marks as ground contact the nodes
        /// whose bounding-box face centers lie near the lowest such center. It then creates one
        /// contact slot for each Contact or Underneath edge, made of mesh vertices near a chosen
        /// bounding-box face, and adds it to both endpoint nodes.
        /// </summary>
        public static void LocateComponentSlotPoints()
        {
            if (spatialgraphs == null) return;
            Program.OutputText("compute contacts points ...", true);

            foreach (ComponentGraph g in spatialgraphs)
            {
                List<CuboidMeshComponent> oldCuboidMeshComponents = new List<CuboidMeshComponent>();
                foreach (ComponentGraphNode n in g.nodes)
                {
                    StreamReader sr = new StreamReader(n.meshfile);
                    Mesh mesh = new Mesh(sr, false);
                    CuboidMeshComponent cmc = new CuboidMeshComponent(n, mesh);
                    oldCuboidMeshComponents.Add(cmc);
                    sr.Close();
                }

                double ground_height = Double.MaxValue;
                foreach (CuboidMeshComponent c in oldCuboidMeshComponents)
                {
                    foreach (Polygon p in c.boundingBox.polygons)
                    {
                        double cy = p.center.pos.y;
                        if (cy < ground_height)
                        {
                            ground_height = cy;
                        }
                    }
                }

                // A face counts as touching the ground when its center is within 1/64 of the
                // lowest face center in y. For example, with a ground height of 0.0, a face center
                // at 0.01 counts and one at 0.02 does not.
                double heightThre = (1.0 / 64.0);
                foreach (CuboidMeshComponent c in oldCuboidMeshComponents)
                {
                    foreach (Polygon p in c.boundingBox.polygons)
                    {
                        double cy = p.center.pos.y;
                        if (Math.Abs(cy - ground_height) < heightThre)
                        {
                            c.node.isgroundcontact = true;
                        }
                    }
                }

                int slotnum = 0;
                foreach (ComponentGraphEdge e in g.edges)
                {
                    if (e.type == ComponentEdgeType.Underneath || e.type == ComponentEdgeType.Contact)
                    {
                        // Components are looked up by componentIndex, so each node's
                        // componentIndex must equal its position in g.nodes.
                        CuboidMeshComponent c1 = oldCuboidMeshComponents[e.start.componentIndex];
                        CuboidMeshComponent c2 = oldCuboidMeshComponents[e.end.componentIndex];

                        Polygon bbpolygon = null;
                        Mesh bbmesh = null;

                        Polygon underpoly = null;
                        Polygon toppoly = null;
                        double crossDotProduct = Double.MaxValue;
                        foreach (Polygon p1 in c1.boundingBox.polygons)
                        {
                            Vector3d p1pos = p1.center.pos;
                            Vector3d n1 = p1.normal;
                            foreach (Polygon p2 in c2.boundingBox.polygons)
                            {
                                Vector3d p2pos = p2.center.pos;
                                Vector3d n2 = p2.normal;

                                // Face pairs that are far from parallel, with |n1·n2| below 0.3,
                                // are skipped. Among the rest, a pair counts only if one center
                                // projects inside the other face, and the pair with the smallest
                                // offset along n1 wins.
                                if (Math.Abs(n1.Dot(n2)) < 0.3)
                                    continue;

                                bool projectionValid = (PointProjectionInPolygon(p1pos, p2) ||
                                    PointProjectionInPolygon(p2pos, p1));

                                if (projectionValid)
                                {
                                    Vector3d diff = p2pos - p1pos;
                                    double dprod = Math.Abs(diff.Dot(n1));
                                    if (dprod < crossDotProduct)
                                    {
                                        crossDotProduct = dprod;
                                        underpoly = p1;
                                        toppoly = p2;
                                    }
                                }
                            }
                        }

                        // When no face pair qualifies, the method takes the face whose center is
                        // nearest to any corner of the other box, searching both ways, and samples
                        // that face's own mesh.
                        if (underpoly == null && toppoly == null)
                        {
                            double dist = Double.MaxValue;
                            foreach (Polygon p1 in c1.boundingBox.polygons)
                            {
                                Vector3d p1pos = p1.center.pos;
                                foreach (Point3 p2 in c2.boundingBox.points3)
                                {
                                    double dist1 = (p2.pos - p1pos).Length();
                                    if (dist1 < dist)
                                    {
                                        bbmesh = c1.mesh;
                                        bbpolygon = p1;
                                        dist = dist1;
                                    }
                                }
                            }

                            foreach (Polygon p1 in c2.boundingBox.polygons)
                            {
                                Vector3d p1pos = p1.center.pos;
                                foreach (Point3 p2 in c1.boundingBox.points3)
                                {
                                    Vector3d diff = p2.pos - p1pos;
                                    double dist2 = diff.Length();
                                    if (dist2 < dist)
                                    {
                                        bbmesh = c2.mesh;
                                        bbpolygon = p1;
                                        dist = dist2;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The area is the product of two consecutive edge lengths, which
                            // treats each face as a rectangle through points 0, 1 and 2. The
                            // smaller face is used because the contact should lie within it.
                            Vector3d s1 = (underpoly.points3[1].pos - underpoly.points3[0].pos);
                            double length1 = s1.Length();
                            s1 = underpoly.points3[2].pos - underpoly.points3[1].pos;
                            double area1 = length1 * s1.Length();

                            Vector3d s2 = (toppoly.points3[1].pos - toppoly.points3[0].pos);
                            double length2 = s2.Length();
                            s2 = toppoly.points3[2].pos - toppoly.points3[1].pos;
                            double area2 = length2 * s2.Length();

                            if (area1 < area2)
                            {
                                bbpolygon = underpoly;
                                bbmesh = c1.mesh;
                            }
                            else
                            {
                                bbpolygon = toppoly;
                                bbmesh = c2.mesh;
                            }

                        }
                        double thre = (1.0 / 64.0);
                        List<Vector3d> pnts = new List<Vector3d>();
                        // Collects mesh vertices whose distance from the face plane, measured
                        // along its normal, is below the threshold. The threshold doubles (1/64,
                        // 1/32, 1/16 and so on) until at least one vertex is found.
                        while (pnts.Count == 0)
                        {
                            for (int k = 0, j = 0; k < bbmesh.VertexCount; k++, j += 3)
                            {
                                Vector3d pnt = new Vector3d(bbmesh.VertexPos, j);
                                Vector3d diff = pnt - bbpolygon.center.pos;
                                double crossVal = Math.Abs(diff.Dot(bbpolygon.normal));
                                if (crossVal < thre)
                                {
                                    pnts.Add(pnt);
                                }
                            }

                            thre *= 2;
                        }

                        //store all points
                        Slot slot = new Slot(e.start, e.end, pnts, slotnum++);
                        e.start.contactSlots.Add(slot);
                        e.end.contactSlots.Add(slot);
                    }
                }

                GC.Collect();
            }

            Program.OutputText("finished ...", true);
        }


    }
}
