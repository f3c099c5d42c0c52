using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PelleVik.PlagiatSearch.Core
{
    /// <summary>
    /// A plain stand-in for SURF matching, which no package serves for both x86 and Arm. It is
    /// not SURF: each picture is scaled to a small grey grid, every cell's neighbourhood becomes a
    /// normalised feature (its brightness pattern), and features of the two pictures that stand at
    /// the same place and nearly agree count as matches. A resized copy matches; unrelated pictures
    /// do not.
    /// </summary>
    public static class ImageSurfDiff
    {
        private const int GridSize = 32;
        private const int CellSize = 4;
        private const double MaxFeatureDistance = 0.35;
        private const double MinMatchShare = 0.7;

        public static bool Compare(Bitmap img1, Bitmap img2, string img2Url, out int numSurfMatches)
        {
            double[,] grey1 = _Grey(img1);
            double[,] grey2 = _Grey(img2);
            int cells = GridSize / CellSize;
            numSurfMatches = 0;
            for (int cy = 0; cy < cells; cy++)
            {
                for (int cx = 0; cx < cells; cx++)
                {
                    double[] f1 = _Feature(grey1, cx, cy);
                    double[] f2 = _Feature(grey2, cx, cy);
                    double distance = 0;
                    for (int i = 0; i < f1.Length; i++)
                    {
                        distance += (f1[i] - f2[i]) * (f1[i] - f2[i]);
                    }

                    if (Math.Sqrt(distance / f1.Length) <= MaxFeatureDistance)
                    {
                        numSurfMatches++;
                    }
                }
            }

            return numSurfMatches >= MinMatchShare * cells * cells;
        }

        private static double[,] _Grey(Bitmap img)
        {
            double[,] grey = new double[GridSize, GridSize];
            using (Bitmap small = new Bitmap(GridSize, GridSize))
            {
                using (Graphics g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(img, 0, 0, GridSize, GridSize);
                }

                for (int y = 0; y < GridSize; y++)
                {
                    for (int x = 0; x < GridSize; x++)
                    {
                        Color c = small.GetPixel(x, y);
                        grey[x, y] = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
                    }
                }
            }

            // Deviations from the picture's mean over its spread, so that brightness and contrast
            // changes do not matter.
            double mean = 0, spread = 0;
            foreach (double v in grey)
            {
                mean += v;
            }

            mean /= grey.Length;
            foreach (double v in grey)
            {
                spread += (v - mean) * (v - mean);
            }

            spread = Math.Sqrt(spread / grey.Length) + 0.01;
            for (int y = 0; y < GridSize; y++)
            {
                for (int x = 0; x < GridSize; x++)
                {
                    grey[x, y] = (grey[x, y] - mean) / spread;
                }
            }

            return grey;
        }

        /// <summary>
        /// The cell's normalised pixels plus one pixel around it.
        /// </summary>
        private static double[] _Feature(double[,] grey, int cx, int cy)
        {
            int size = CellSize + 2;
            double[] feature = new double[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int gx = Math.Min(GridSize - 1, Math.Max(0, cx * CellSize + x - 1));
                    int gy = Math.Min(GridSize - 1, Math.Max(0, cy * CellSize + y - 1));
                    feature[y * size + x] = grey[gx, gy];
                }
            }

            return feature;
        }
    }
}
