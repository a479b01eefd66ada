/*
 * What the light position optimizers take: per object (same index in each array) its height, its
 * shadow's profile and polygon, and the image centres of its bottom and of its shadow; and the
 * light positions to start from.
 */
using MyGeometry;

namespace melreBex
{
    public class ShadowOptimizationData
    {
        public double[] heights;
        public Vector3d[] lightpositions;
        public Vector2d[][] shadowprofiles;
        public Vector2d[][] shadowpolygons;
        public Vector2d[] bottomcenters;
        public Vector2d[] shadowcenters;
    }
}
