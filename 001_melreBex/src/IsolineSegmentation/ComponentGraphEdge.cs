/*
 * Holds one link between two component graph nodes, plus a direction flag and a kind that defaults
 * to contact.
 */
namespace IsolineSegmentation
{
    public class ComponentGraphEdge
    {
        public ComponentGraphEdge(ComponentGraphNode s, ComponentGraphNode t, bool direct)
        {
            start = s;
            end = t;
            directional = direct;
        } 

        public ComponentGraphNode start;
        public ComponentGraphNode end;
        public bool directional;
        public ComponentEdgeType type=ComponentEdgeType.Contact;
    }
}
