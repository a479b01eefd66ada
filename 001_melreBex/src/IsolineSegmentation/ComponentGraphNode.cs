/*
 * Models a part in a component graph. A node is either a leaf made from a component index or a
 * merged node built from two child nodes. A node carries its position, scale, ground-contact flag,
 * edges, contact slots and functionalities. The merge constructor loads each child's mesh file
 * through CuboidMeshComponent, which also points each child back at its new component. It then
 * takes the combined position and scale from the two loaded components. getSymmetry and
 * TransformSlots read state that other code must already have filled in, namely edges and
 * contactSlots.
 */
using System;
using System.Collections.Generic;
using MyGeometry;


namespace IsolineSegmentation
{
    public class ComponentGraphNode
    {
        public ComponentGraphNode(int index)
        {
            this.componentIndex = index;
        }

        /// <summary>
        /// Only this constructor creates kids, so leaf nodes keep a null kids list. The merged node
        /// takes its ground flag and name from node1 only. Its own meshfile stays empty and its
        /// cuboidMeshComponent stays null.
        /// </summary>
        public ComponentGraphNode(ComponentGraphNode node1, ComponentGraphNode node2)
        {
            this.kids = new List<ComponentGraphNode>();
            this.kids.Add(node1);
            this.kids.Add(node2);
            this.isgroundcontact = node1.isgroundcontact;
            this.name = node1.name;
            // Each child's mesh is read from disk again and moved by that child's pos. This
            // replaces any cuboidMeshComponent the child already had.
            CuboidMeshComponent c1 = new CuboidMeshComponent(node1, node1.meshfile);
            CuboidMeshComponent c2 = new CuboidMeshComponent(node2, node2.meshfile);
            List<CuboidMeshComponent> cs = new List<CuboidMeshComponent>();
            cs.Add(c1);
            cs.Add(c2);
            // Element 0 of the result becomes pos and element 1 becomes scale.
            var vs = MeshView.GetBoundingBoxCenterAndScale(cs);
            this.pos = vs[0];
            this.scale = vs[1];
        }

        /// <summary>
        /// Scans every edge, so if several Symmetry edges exist the last one wins. With none,
        /// symmetry keeps its previous value. The partner is whichever endpoint is not this node.
        /// </summary>
        public void getSymmetry()
        {
            foreach (var e in this.edges)
            {
                if (e.type == ComponentEdgeType.Symmetry)
                {
                    this.symmetry = e.start == this ? e.end : e.start;
                }
            }
        }

        /// <summary>
        /// Keeps functionalities free of duplicates, so adding the same value twice leaves one
        /// entry.
        /// </summary>
        public void AddFunctionality(Functionality f)
        {
            if (!this.functionalities.Contains(f))
            {
                this.functionalities.Add(f);
            }
        }

        /// <summary>
        /// Changes each slot's contact points in place and recomputes their centers. The saved
        /// originals that Reset restores stay as they were.
        /// </summary>
        public void TransformSlots(Matrix4d T)
        {
            foreach(Slot s in this.contactSlots)
            {
                s.Transform(T);
            }
        }

        public bool isgroundcontact;
        public bool tag;
        public Vector3d pos;
        public Vector3d scale;
        public string meshfile = "";
        public List<ComponentGraphNode> kids;
        public ComponentGraphNode symmetry;
        public ComponentGraphNode parent;
        public ComponentGraphNode replace;
        public List<Slot> contactSlots = new List<Slot>();
        public CuboidMeshComponent cuboidMeshComponent;
        public string name = "";
        public int componentIndex = -1;
        public List<ComponentGraphEdge> edges = new List<ComponentGraphEdge>();
        public List<ComponentGraphNode> compatibleNodes = new List<ComponentGraphNode>();
        public List<Functionality> functionalities = new List<Functionality>();

        
    }
}
