/*
 * Stand-in for iGraphCut.GraphCut, a max-flow/min-cut library that can't be had here: only the members
 * that LazySnapping calls. Nodes carry terminal weights to the source and the sink, edges a capacity each
 * way; MaxFlow runs Dinic's algorithm on the graph as it stands, so it may be called again after more
 * AddTEdge calls, and WhatSegment tells the side of the minimum cut.
 */
using System;
using System.Collections.Generic;

namespace iGraphCut
{
    public class GraphCut
    {
        // Edge e goes to head[e] with capacity cap[e]; e ^ 1 is its reverse. next[e] chains the edges leaving a node.
        List<int> head, next;
        List<double> cap;
        List<int> first;
        // Source weight less sink weight of each node, summed over the AddTEdge calls, and the part of both that
        // flows straight from source to sink.
        List<double> tweight, tboth;
        bool[] sinkside;

        public void CreateGraph(int nodeHint, int edgeHint)
        {
            head = new List<int>(2 * edgeHint);
            next = new List<int>(2 * edgeHint);
            cap = new List<double>(2 * edgeHint);
            first = new List<int>(nodeHint);
            tweight = new List<double>(nodeHint);
            tboth = new List<double>(nodeHint);
            sinkside = null;
        }

        /// <summary>Adds a node with no edges; the nodes are numbered 0, 1, ... in order.</summary>
        public int AddNode()
        {
            first.Add(-1);
            tweight.Add(0);
            tboth.Add(0);
            return first.Count - 1;
        }

        /// <summary>Edge p to q with capacity cap, and q to p with capacity revCap.</summary>
        public void AddEdge(int p, int q, double cap, double revCap)
        {
            Link(p, q, cap);
            Link(q, p, revCap);
        }

        void Link(int from, int to, double c)
        {
            head.Add(to);
            cap.Add(c);
            next.Add(first[from]);
            first[from] = head.Count - 1;
        }

        /// <summary>
        /// Adds capSource to node i's link from the source and capSink to its link to the sink. Weights add up
        /// over calls, and a negative one takes back an earlier one.
        /// </summary>
        public void AddTEdge(int i, double capSource, double capSink)
        {
            double source = Math.Max(tweight[i], 0) + tboth[i] + capSource;
            double sink = Math.Max(-tweight[i], 0) + tboth[i] + capSink;
            tboth[i] = Math.Min(source, sink);
            tweight[i] = source - sink;
        }

        /// <summary>The maximum flow from source to sink; after it WhatSegment tells the cut.</summary>
        public double MaxFlow()
        {
            int n = first.Count, s = n, t = n + 1;
            // The residual graph: the edges, plus each node's link from the source or to the sink.
            var rhead = new List<int>(head);
            var rnext = new List<int>(next);
            var rcaps = new List<double>(cap);
            var rfirst = new int[n + 2];
            first.CopyTo(rfirst);
            rfirst[s] = rfirst[t] = -1;
            double flow = 0;
            for (int i = 0; i < n; i++)
            {
                flow += tboth[i];
                if (tweight[i] > 0)
                    Link(rhead, rnext, rcaps, rfirst, s, i, tweight[i]);
                else if (tweight[i] < 0)
                    Link(rhead, rnext, rcaps, rfirst, i, t, -tweight[i]);
            }
            int[] to = rhead.ToArray(), link = rnext.ToArray();
            double[] rcap = rcaps.ToArray();

            var level = new int[n + 2];
            var current = new int[n + 2];
            var path = new int[n + 2];
            var queue = new Queue<int>();
            while (true)
            {
                // Levels by breadth-first search from the source over edges with capacity left.
                for (int v = 0; v < n + 2; v++)
                    level[v] = -1;
                level[s] = 0;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int v = queue.Dequeue();
                    for (int e = rfirst[v]; e >= 0; e = link[e])
                        if (rcap[e] > 0 && level[to[e]] < 0)
                        {
                            level[to[e]] = level[v] + 1;
                            queue.Enqueue(to[e]);
                        }
                }
                if (level[t] < 0)
                    break;
                // Blocking flow: augmenting paths along rising levels, found depth first without recursion.
                Array.Copy(rfirst, current, n + 2);
                int depth = 0, u = s;
                while (true)
                {
                    if (u == t)
                    {
                        double push = double.MaxValue;
                        for (int k = 0; k < depth; k++)
                            push = Math.Min(push, rcap[path[k]]);
                        for (int k = 0; k < depth; k++)
                        {
                            rcap[path[k]] -= push;
                            rcap[path[k] ^ 1] += push;
                        }
                        flow += push;
                        // Back to the tail of the first edge that is now full.
                        int full = 0;
                        while (rcap[path[full]] > 0)
                            full++;
                        depth = full;
                        u = depth == 0 ? s : to[path[depth - 1]];
                        continue;
                    }
                    int e = current[u];
                    while (e >= 0 && !(rcap[e] > 0 && level[to[e]] == level[u] + 1))
                        e = link[e];
                    current[u] = e;
                    if (e >= 0)
                    {
                        path[depth++] = e;
                        u = to[e];
                    }
                    else
                    {
                        // A dead end: no path to the sink goes on from u in this phase.
                        if (u == s)
                            break;
                        level[u] = -1;
                        depth--;
                        u = to[path[depth] ^ 1];
                        current[u] = link[current[u]];
                    }
                }
            }

            // The sink's side: the nodes from which the sink can still be reached through edges with capacity left.
            sinkside = new bool[n + 2];
            sinkside[t] = true;
            queue.Enqueue(t);
            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                for (int e = rfirst[v]; e >= 0; e = link[e])
                    if (rcap[e ^ 1] > 0 && !sinkside[to[e]])
                    {
                        sinkside[to[e]] = true;
                        queue.Enqueue(to[e]);
                    }
            }
            return flow;
        }

        static void Link(List<int> head, List<int> next, List<double> cap, int[] first, int from, int to, double c)
        {
            head.Add(to);
            cap.Add(c);
            next.Add(first[from]);
            first[from] = head.Count - 1;
            head.Add(from);
            cap.Add(0);
            next.Add(first[to]);
            first[to] = head.Count - 1;
        }

        /// <summary>0 when node i is on the source's side of the cut, 1 when on the sink's.</summary>
        public int WhatSegment(int i)
        {
            return sinkside[i] ? 1 : 0;
        }
    }
}
