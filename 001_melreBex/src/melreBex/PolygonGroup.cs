/*
 * Two plain containers that pair a list of polygons or of proxies with an integer id and a visited
 * flag for graph walks; each constructor stores the list it is given, not a copy.
 */
using System.Collections.Generic;

namespace melreBex
{
    public class PolygonGroup
    {
        public List<Polygon> polygons;
        public int index = -1;
        public bool visited;

        public MutualRelation groupstyle = MutualRelation.NONE;
        public PolygonGroup(List<Polygon> polys, int id)
        {
            this.polygons = polys;
            this.index = id;
        }

    }
    public class ProxyGroup
    {
        public List<ProxyGroup> reps;
        public List<PolyProxy> proxies;
        public int groupindex = -1;
        public bool visited;
        public ProxyGroup(List<PolyProxy> pxs, int id)
        {
            this.groupindex = id;
            this.proxies = pxs;
        }
    }
}
