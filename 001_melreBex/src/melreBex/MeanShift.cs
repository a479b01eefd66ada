/*
 * Mean shift clustering of points: from each point, climbs to the Gaussian-weighted mean of the
 * points around it (bandwidth H) until it stays put. The places reached are the modes; ends closer
 * than H / 2 to a mode found before count as that mode. ModeBasins[k] lists the indices of the
 * points that climbed to Modes[k].
 */
using System;
using System.Collections.Generic;

namespace melreBex
{
    public class MeanShift
    {
        private VectorN[] points;
        public double H = 1;
        public VectorN[] Modes;
        public List<int>[] ModeBasins;

        public MeanShift(VectorN[] points)
        {
            this.points = points;
        }

        public void FindModes()
        {
            List<VectorN> modes = new List<VectorN>();
            List<List<int>> basins = new List<List<int>>();
            for (int i = 0; i < points.Length; i++)
            {
                VectorN x = Climb(points[i]);
                int k = modes.FindIndex(mode => (mode - x).Length() < H / 2);
                if (k < 0)
                {
                    k = modes.Count;
                    modes.Add(x);
                    basins.Add(new List<int>());
                }
                basins[k].Add(i);
            }
            Modes = modes.ToArray();
            ModeBasins = basins.ToArray();
        }

        private VectorN Climb(VectorN x)
        {
            for (int iter = 0; iter < 100; iter++)
            {
                VectorN sum = new VectorN(x.Dim);
                double weights = 0;
                foreach (VectorN p in points)
                {
                    double w = Math.Exp(-(p - x).LengthSquare() / (H * H));
                    sum += p * w;
                    weights += w;
                }
                VectorN next = sum / weights;
                bool still = (next - x).Length() < 1e-4 * H;
                x = next;
                if (still)
                    break;
            }
            return x;
        }
    }
}
