/*
 * Reduces a color image to a given number of colors by k-means clustering of its pixels. Pixels
 * become a list of float BGR samples, which are clustered. Each output pixel takes its cluster's
 * center color, and the caller owns the returned Mat.
 */
namespace HaarDetection
{
    using OpenCvSharp;

    public static class KMeanQuantizing
    {
        public static Mat QuantizeTo(this Mat src, int colors)
        {
            using (var flattenedBgr = src.Reshape(3, src.Rows * src.Cols))
            using (var flattenedBgr32f = new Mat())
            using (var labels = new Mat())
            using (var centers = new Mat())
            {
                flattenedBgr.ConvertTo(flattenedBgr32f, MatType.CV_32FC3);
                // Stops after 10 iterations or when centers move less than 1. It runs 3 attempts
                // with k-means++ seeding, and centers holds one row of three floats per cluster.
                Cv2.Kmeans(flattenedBgr32f, colors, labels, new TermCriteria(CriteriaTypes.MaxIter | CriteriaTypes.Eps, 10, 1), 3, KMeansFlags.PpCenters, centers);
                
                var dst = src.EmptyClone();

                using (var dstMat = new Mat<Vec3b>(dst))
                using (var labelsMat = new Mat<int>(labels))
                using (var centersMat = new Mat<float>(centers))
                {
                    var dstIndexer = dstMat.GetIndexer();
                    var labelsIndexer = labelsMat.GetIndexer();
                    var centersIndexer = centersMat.GetIndexer();

                    for (int i = 0; i < src.Rows; i++)
                    {
                        for (int j = 0; j < src.Cols; j++)
                        {
                            // Labels follow row-major pixel order, so in a 4-column image pixel
                            // (2,1) reads entry 9; casting each float center to byte drops its
                            // fraction.
                            var label = labelsIndexer[0, src.Cols * i + j];

                            var color = new Vec3b
                            {
                                Item0 = (byte)centersIndexer[label, 0],
                                Item1 = (byte)centersIndexer[label, 1],
                                Item2 = (byte)centersIndexer[label, 2],
                            };

                            dstIndexer[i, j] = color;
                        }
                    }

                    dstMat.CopyTo(dst);
                    return dst;
                }
            }
        }
    }
}
