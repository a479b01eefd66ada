/*
 * Cuts a foreground object out of an image with an interactive graph cut. The constructor groups
 * pixels into flat-colour regions, or uses single pixels when usepresegments is off. It records
 * which regions touch and their mean colours, then builds one graph node per region, with
 * neighbour edges weighted by colour similarity. Each Segment call reads the brush layer, turns
 * newly painted and newly erased seeds into terminal weight changes on the same graph, reruns max
 * flow and returns a copy of the image with foreground regions tinted. The graph persists between
 * calls, so strokes accumulate, and pixelregionindex maps every pixel to its node.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;

using iGraphCut;

namespace melreBex
{
    public class LazySnapping
    {
        /// <summary>
        /// Brush colours matched exactly against brush-layer pixels in AnalyzeBrushLayer: a pixel
        /// painted fcolor seeds its region as foreground, and one painted bcolor seeds it as
        /// background. Being static, they are shared by every instance.
        /// </summary>
        public static Bgr fcolor = new Bgr(Color.White);
        public static Bgr bcolor = new Bgr(Color.DarkGreen);

        Image<Bgr, byte> image;
        GraphCut gcut;
        int imrows, imcols;
        int numnodes, numedges;
        /// <summary>
        /// Node index for each pixel, indexed [row, column]; several pixels share one index when
        /// regions are used.
        /// </summary>
        int[,] pixelregionindex;
        int[][] adjacencyList;
        Bgr[] meancolors;
        int[,] boundary; bool usepresegments = true;
        //seed
        bool[] isforeground, isbackground;
        /// <summary>
        /// Seed flags sent to the graph by the previous Segment call; comparing them with the new
        /// flags lets Segment add only the difference to the terminal weights.
        /// </summary>
        bool[] prevforeground, prevbackground;
        /// <summary>
        /// Terminal weight for a seeded node. It is far larger than any neighbour edge weight,
        /// which is at most 1, so cutting a seed away from its terminal costs more than cutting
        /// many neighbour edges.
        /// </summary>
        const double abigconst = 1e8;
        public LazySnapping(Image<Bgr, Byte> img)
        {
            image = img;
            imrows = img.Rows;
            imcols = img.Cols;
            if (usepresegments)
                BuildAdjacency();
            else
                BuildAdjacencyFromOriginalImage();

            // BuildGraph reads numnodes, numedges, adjacencyList and meancolors, which either
            // builder sets first.
            BuildGraph();
        }

        public Image<Bgr, Byte> Segment(Image<Bgr, Byte> brushlayer)
        {
            // The brush layer must have the image's size, since its pixel positions index
            // pixelregionindex directly.
            if (!AnalyzeBrushLayer(brushlayer))
                return image;
            // Add links for the new seed
            for (int i = 0; i < numnodes; ++i)
            {
                // Seeds are applied as differences. A node newly painted foreground gains
                // abigconst on its source side, and one no longer painted loses the same amount,
                // so after any sequence of strokes each node carries abigconst only for seeds in
                // the current brush layer. Background works the same way on the sink side.
                if (!prevforeground[i] && isforeground[i])
                    gcut.AddTEdge(i, abigconst, 0);
                else if (prevforeground[i] && !isforeground[i])
                    gcut.AddTEdge(i, -abigconst, 0);

                if (!prevbackground[i] && isbackground[i])
                    gcut.AddTEdge(i, 0, abigconst);
                else if (prevbackground[i] && !isbackground[i])
                    gcut.AddTEdge(i, 0, -abigconst);
            }
            // The copies must be taken before the arrays are overwritten below with the cut
            // result; otherwise the next call would compare against cut labels instead of brush
            // seeds.
            prevforeground = isforeground.Clone() as bool[];
            prevbackground = isbackground.Clone() as bool[];
            // Run the max flow algorithm
            gcut.MaxFlow();
            //estimate new seeds
            // Clear the previous foreground and background
            Array.Clear(isforeground, 0, isforeground.Length);
            Array.Clear(isbackground, 0, isbackground.Length);
            for (int i = 0; i < numnodes; ++i)
            {
                // Segment 1 is taken as background; every other node, including unseeded ones,
                // becomes foreground.
                int segment = gcut.WhatSegment(i);
                if (segment == 1)
                    isbackground[i] = true;
                else
                    isforeground[i] = true;
            }
            Image<Bgr, Byte> boundarylayer = image.CopyBlank();
            Image<Bgr, Byte> foregroundlayer = image.CopyBlank();
            for (int i = 0; i < boundary.GetLength(0); i++)
            {
                boundarylayer[boundary[i, 0], boundary[i, 1]] = new Bgr(255, 0, 0);
            }

            // Pixels of foreground regions are painted (128,0,255) in an otherwise black layer,
            // which later serves both as mask and as tint.
            for (int i = 0; i < foregroundlayer.Rows; i++)
            {
                for (int j = 0; j < foregroundlayer.Cols; j++)
                {
                    if (isforeground[pixelregionindex[i, j]])
                    {
                        foregroundlayer[i, j] = new Bgr(128, 0, 255);
                    }

                }
            }
            var copy = image.Copy();
            var original = copy.Convert<Bgr, double>();
            var blank = image.CopyBlank();
            var factors = blank.Convert<Bgr, double>();
            factors.SetValue(1.0);
            // The layer's gray conversion is nonzero exactly on painted pixels, so those get
            // factor 0.5 and all others keep 1.0.
            var mask = foregroundlayer.Convert<Gray, byte>();
            factors.SetValue(0.5, mask);
            // Foreground pixels become half original plus half tint: an original (B,G,R) of
            // (200,100,50) gives (164,50,152.5) before conversion to bytes. Background pixels stay
            // unchanged because the tint layer is zero there.
            var product = original.Mul(factors);
            var tint = foregroundlayer.Convert<Bgr, double>();
            var halftint = tint * 0.5;
            var blended = (product + halftint);
            var result = blended.Convert<Bgr, byte>();
            // Only result is returned and the caller owns it; every intermediate image is disposed
            // here.
            copy.Dispose();
            blank.Dispose();
            mask.Dispose();
            product.Dispose();
            tint.Dispose();
            halftint.Dispose();
            original.Dispose();
            factors.Dispose();
            boundarylayer.Dispose();
            foregroundlayer.Dispose();
            blended.Dispose();
            return result;
        }

        /// <summary>
        /// Makes every pixel its own node, numbered row*cols+column, with 8-connected neighbours.
        /// Each pair appears in both pixels' lists, so the summed list length is halved to count
        /// each edge once; an odd total makes it return false before halving.
        /// </summary>
        private bool BuildAdjacencyFromOriginalImage()
        {
            int rows = image.Rows, cols = image.Cols;
            pixelregionindex = new int[rows, cols];
            numnodes = rows * cols;
            numedges = 0;
            meancolors = new Bgr[numnodes];
            isforeground = new bool[numnodes];
            isbackground = new bool[numnodes];

            for (int i = 0; i < rows; ++i)
                for (int j = 0; j < cols; ++j)
                {
                    int curr = pixelregionindex[i, j] = i * cols + j;

                    meancolors[curr] = image[i, j];
                }

            adjacencyList = new int[numnodes][];

            int[] di8 = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] dj8 = { -1, 0, 1, -1, 1, -1, 0, 1 };
            for (int i = 0; i < numnodes; i++)
            {
                var linklist = new List<int>();
                // Recovers row and column from the flat index; with cols = 10, node 23 is row 2,
                // column 3.
                int ncorr_i = i / cols;
                int ncorr_j = i % cols;

                for (int k = 0; k < di8.Length; k++)
                {
                    int cor_i = ncorr_i + di8[k];
                    int cor_j = ncorr_j + dj8[k];
                    if (cor_i >= 0 && cor_i < rows && cor_j >= 0 && cor_j < cols)
                        linklist.Add(cor_i * cols + cor_j);
                }
                adjacencyList[i] = linklist.ToArray();
                numedges += adjacencyList[i].Length;
            }
            boundary = new int[0, 2];
            if (numedges % 2 != 0) { return false; } numedges /= 2;
            return true;
        }

        /// <summary>
        /// Groups pixels into regions by breadth-first flood fill over 4-neighbours. A neighbour
        /// joins when its squared colour distance to the pixel it was reached from is at most
        /// threshold (1), so only equal colours or a one-step change in one channel link. Each step
        /// compares with the current pixel rather than the seed, so a gentle gradient can chain
        /// into one region. Labels follow the raster order of each region's first pixel, and
        /// regions[k] holds the pixels of label k.
        /// </summary>
        private void BuildAdjacency()
        {
            var regions = new List<List<Point>>();
            double threshold = 1;
            var visited = new bool[imrows, imcols];
            var indexmap = new Point[imrows, imcols];
            var seglabs = new int[imrows, imcols];
            for (int r = 0; r < imrows; r++)
            {
                for (int c = 0; c < imcols; c++)
                {
                    // Points store (row, column) in X and Y, and image[X, Y] is read as [row,
                    // column].
                    indexmap[r, c] = new Point(r, c);
                }
            }
            int segmentlabel = 0;
            var dx4 = new int[] { -1, 0, 0, 1 };
            var dy4 = new int[] { 0, -1, 1, 0 };
            for (int i = 0; i < imrows; ++i)
            {
                for (int j = 0; j < imcols; ++j)
                {
                    if (visited[i, j] == false)
                    {
                        Queue<Point> Q = new Queue<Point>();
                        var currentlist = new List<Point>();
                        Q.Enqueue(indexmap[i, j]);
                        currentlist.Add(indexmap[i, j]);
                        visited[i, j] = true;
                        while (Q.Count > 0)
                        {
                            Point p = Q.Dequeue();
                            Bgr p_pixel = image[p.X, p.Y];
                            for (int k = 0; k < 4; ++k)
                            {
                                int p_i = p.X + dx4[k], p_j = p.Y + dy4[k];
                                if (p_i >= 0 && p_i < imrows && p_j >= 0 && p_j < imcols && visited[p_i, p_j] == false)
                                {
                                    Bgr q_pixel = image[p_i, p_j];
                                    double pqdist = colordist(p_pixel, q_pixel);
                                    if (pqdist <= threshold)
                                    {
                                        Q.Enqueue(indexmap[p_i, p_j]);
                                        currentlist.Add(indexmap[p_i, p_j]);
                                        visited[p_i, p_j] = true;
                                    }
                                }
                            }
                        }
                        foreach (var item in currentlist)
                        {
                            seglabs[item.X, item.Y] = segmentlabel;
                        }
                        regions.Add(currentlist);
                        segmentlabel++;
                    }
                }
            }
            {
                // Region adjacency: every 4-neighbour with a different label adds that label to
                // the region's set. Adjacent regions list each other, so numedges, summed over all
                // lists, counts each touching pair twice.
                int count = numnodes = regions.Count;
                adjacencyList = new int[count][];
                segmentlabel = 0;
                boundary =new int[0,2];
                numedges = 0;
                foreach (var pixels in regions)
                {
                    var uniqueset = new Set<int>();
                    foreach (var item in pixels)
                    {
                        int curpixlabel = seglabs[item.X, item.Y];
                        for (int k = 0; k < 4; ++k)
                        {
                            int p_i = item.X + dx4[k], p_j = item.Y + dy4[k];
                            if (p_i >= 0 && p_i < imrows && p_j >= 0 && p_j < imcols)
                            {
                                int nexpixlabel = seglabs[p_i, p_j];
                                if (nexpixlabel != curpixlabel)
                                {
                                    uniqueset.Add(nexpixlabel);
                                }
                            }
                        }
                    }
                    // segmentlabel restarts at 0 and walks regions in label order, so
                    // adjacencyList[k] belongs to label k.
                    adjacencyList[segmentlabel++] = uniqueset.ToArray();
                    numedges +=  uniqueset.Count;
                }
                pixelregionindex = seglabs;
                isforeground = new bool[count];
                isbackground = new bool[count];
                meancolors = new Bgr[count];
                {
                    for (int i = 0; i < count; i++)
                    {
                        Bgr meancol = new Bgr(0,0,0);
                        foreach (var pix in regions[i])
                        {
                            var col = image[pix.X,pix.Y];
                            meancol.Blue += col.Blue;
                            meancol.Green += col.Green;
                            meancol.Red += col.Red;
                        }
                        // pixelcount is at least 1, since every region holds its seed pixel.
                        int pixelcount = regions[i].Count;
                        meancol.Blue /= pixelcount;
                        meancol.Green /= pixelcount;
                        meancol.Red /= pixelcount;
                        meancolors[i] = meancol;
                    }
                    // Logs the pixel count against the region count.
                    Program.OutputText("from "+ pixelregionindex.Length+" to " + count, true);
                }
            }
        }

        /// <summary>
        /// Creates one node per region or pixel and one undirected edge per adjacent pair, with
        /// equal capacity both ways.
        /// </summary>
        private void BuildGraph()
        {
            // Create the graph
            gcut = new GraphCut();
            gcut.CreateGraph(numnodes, numedges);

            // Add nodes
            for (int i = 0; i < numnodes; ++i)
                gcut.AddNode();

            // Add edges
            for (int i = 0; i < numnodes; ++i)
            {
                for (int j = 0; j < adjacencyList[i].Length; j++)
                {
                    int p = i, q = adjacencyList[i][j];
                    // Lists are symmetric, so skipping p > q adds each pair once, from its lower
                    // index.
                    if (p > q) continue;

                    // Create the two edges from p to q and from q to p
                    // Set the weights using the color distance equation
                    double dist = colordist(meancolors[p], meancolors[q]);
                    // Weight falls with the squared mean-colour distance. Identical colours give
                    // 1, and a difference of 1 in each channel (distance 3) gives 0.25, so the cut
                    // prefers to pass between dissimilar regions.
                    double weights = (1 / (1 + dist)) * 1;
                    gcut.AddEdge(p, q, weights, weights);
                }
            }

            // Initialize the foreground and background
            prevforeground = new bool[numnodes];
            // All-false previous seeds make the first Segment call add terminal weight for every
            // painted node.
            prevbackground = new bool[numnodes];
        }

        // Analyzes the brush layer and automatically sets the appropriate mask in the right global variable
        private bool AnalyzeBrushLayer(Image<Bgr, Byte> layer)
        {
            // Flags are rebuilt from scratch on each call. A region is seeded if any of its pixels
            // carries the exact brush colour, and it can end up flagged both ways if both colours
            // touch it.
            Array.Clear(isforeground, 0, isforeground.Length);
            Array.Clear(isbackground, 0, isbackground.Length);
            // Find the pixels that changed into the foreground and background
            for (int i = 0; i < layer.Rows; ++i)
            {
                for (int j = 0; j < layer.Cols; ++j)
                {
                    Bgr layerpix = layer[i, j];
                    if (layerpix.Equals(fcolor))  // Add to foreground
                        isforeground[pixelregionindex[i, j]] = true;
                    else if (layer[i, j].Equals(bcolor))  // Add to background
                        isbackground[pixelregionindex[i, j]] = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Squared Euclidean distance in BGR space, with no square root; (10,20,30) and (11,20,30)
        /// give 1.
        /// </summary>
        public static double colordist(Bgr p, Bgr q)
        {
            double blue = p.Blue - q.Blue;
            double green = p.Green - q.Green;
            double red = p.Red - q.Red;
            return blue * blue + green * green + red * red;
        }
    }


}
