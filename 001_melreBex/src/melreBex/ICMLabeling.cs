/*
 * Finds a minimum-energy binary labeling by exhaustive search rather than iterative updates.
 * SetConstraints must supply the groups before Process runs. Process asks FindAllCombs for every
 * way of picking one node from each group. It marks the picked nodes with label 1 and all others
 * with 0, then scores each labeling with ComputeEnergy. The cost arrays passed to the constructor
 * are shared, not copied.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace melreBex
{
    public class ICMLabeling
    {
        int numnodes;
        int numlabels;
        int numpairs;
        int[] pairs;
        double[] unarycost;
        double[] dist;
        double[] wcost;

        /// <summary>
        /// Each inner array lists candidate node indices; exactly one entry per group is chosen in
        /// every combination.
        /// </summary>
        int[][] groups = null;    // specify possible links for each group

        public ICMLabeling(int _numnodes, int _numlabels, double[] _unarycost, int _numpairs, int[] _pairs, double[] _dist, double[] _wcost, int[] labels)
        {
            numnodes = _numnodes;
            numlabels = _numlabels;
            numpairs = _numpairs;
            unarycost = _unarycost;
            wcost = _wcost;
            dist = _dist;
            pairs = _pairs;
        }

        public void SetConstraints(int[][] _groups)
        {
            groups = _groups;
        }

        public int[] Process()
        {
            List<int[]> allcombs = new List<int[]>();
            List<int> current = new List<int>();
            FindAllCombs(allcombs, current, groups);

            double minE = double.MaxValue;
            int[] bestlabel = null;
            // The number of combinations is the product of the group sizes. For example,
            // {{2,5},{7}} yields [2,7] and [5,7]. If any group is empty, no combination exists and
            // Process returns null.
            foreach (var comb in allcombs)
            {
                int[] lables = new int[numnodes];
                foreach (var c in comb)
                    lables[c] = 1;

                double E = ComputeEnergy(lables);
                // The comparison is strict, so among equal energies the first combination found is
                // kept.
                if (E < minE)
                {
                    minE = E;
                    bestlabel = lables;
                }
            }


            Program.OutputText("- minimum error = " + minE, true);
            return bestlabel;
        }

        /// <summary>
        /// The unary table is laid out node-major: node 3 with label 1 and numlabels 2 reads
        /// unarycost[7]. Pair j uses nodes pairs[2j] and pairs[2j+1]. Its cost is wcost[j] times
        /// the label-to-label entry in dist.
        /// </summary>
        double ComputeEnergy(int[] labels)
        {      
            double E = 0;
            int i=0;
            foreach (var l in labels)
                E += unarycost[i++ * numlabels+l];
            int k = 0;
            for (int j = 0; j < numpairs; j++)
            {
                int n1 = pairs[k];
                int n2 = pairs[k + 1];
                double cost = wcost[j]*dist[labels[n1]*numlabels+labels[n2]];

                E += cost ;
                k += 2;
            }

            return E;
        }


        /// <summary>
        /// Depth-first backtracking builds the combinations. Each call removes the element its
        /// caller just added before returning, so current is back to its earlier length when the
        /// loop moves to the next choice. The leaf stores a copy through ToArray, so later edits to
        /// current don't affect stored results.
        /// </summary>
        static void FindAllCombs(List<int[]> allcombs, List<int> current, int[][] groups)
        {
            if (current.Count == groups.Length)
            {
                allcombs.Add(current.ToArray());
                current.RemoveAt(current.Count - 1);
                return;
            }

            int k = current.Count;
            for (int i = 0; i < groups[k].Length; i++)
            {
                int v = groups[k][i];
                current.Add(v);
                FindAllCombs(allcombs, current, groups);
            }
            if (current.Count > 0)
                current.RemoveAt(current.Count - 1);
        }
    }
}
