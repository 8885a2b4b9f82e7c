using System.Collections.Generic;
using OpenCvSharp;
using Xunit;

namespace HaarDetection.Tests
{
    public class KMeanQuantizingTests
    {
        [Fact]
        public void QuantizeTo_KeepsSizeAndTypeWithAtMostKColoursCloseToTheSource()
        {
            using (var scan = Cv2.ImRead("data/scan.jpg"))
            using (var quantized = scan.QuantizeTo(4))
            {
                Assert.Equal(scan.Size(), quantized.Size());
                Assert.Equal(scan.Type(), quantized.Type());

                var colours = new HashSet<Vec3b>();
                var indexer = quantized.GetGenericIndexer<Vec3b>();
                for (int y = 0; y < quantized.Rows; y++)
                    for (int x = 0; x < quantized.Cols; x++)
                        colours.Add(indexer[y, x]);
                Assert.InRange(colours.Count, 2, 4);

                var meanDifference = Cv2.Norm(scan, quantized, NormTypes.L1) / (scan.Total() * scan.Channels());
                Assert.True(meanDifference < 20, $"mean difference {meanDifference}");
            }
        }
    }
}
