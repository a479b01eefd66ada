/*
 * A candidate box of the redundancy remover: whether it may be removed, its adjacent boxes, and its
 * key in the PriorityQueue, nemptytexels (set to minus the number of its texels whose label is
 * not the box's own, so the box with the most of them comes out first).
 */
using System;
using System.Collections.Generic;

namespace melreBex
{
    public class BoxNode : IComparable
    {
        public PolyProxy box;
        public bool removable;
        public int nemptytexels;
        public List<BoxNode> adjnodes = new List<BoxNode>();

        public BoxNode(PolyProxy box)
        {
            this.box = box;
        }

        public int CompareTo(object obj)
        {
            return nemptytexels.CompareTo(((BoxNode)obj).nemptytexels);
        }
    }
}
