/*
 * A triangle mesh: three coordinates a vertex in VertexPos and three vertex indices a face in
 * FaceIndex. MeshRecord shows its vertex and face counts.
 */
using System.Collections.Generic;

namespace MyGeometry
{
    public class Mesh
    {
        public double[] VertexPos;
        public int[] FaceIndex;

        public Mesh(List<double> vertexPos, List<int> faceIndex)
        {
            VertexPos = vertexPos.ToArray();
            FaceIndex = faceIndex.ToArray();
        }

        public int VertexCount
        {
            get { return VertexPos.Length / 3; }
        }

        public int FaceCount
        {
            get { return FaceIndex.Length / 3; }
        }
    }
}
