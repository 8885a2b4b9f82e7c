/*
 * Checks that k-means quantizing a colour scan keeps its size and type and reduces it to a few
 * colours close to the original.
 */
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

                // Reading pixels as Vec3b relies on ImRead loading a three-channel 8-bit colour
                // image.
                quantized.GetArray(out Vec3b[] pixels);
                Assert.InRange(new HashSet<Vec3b>(pixels).Count, 2, 4);

                // The L1 norm sums absolute differences over every channel value, so this is the
                // mean difference per channel value.
                var meanDifference = Cv2.Norm(scan, quantized, NormTypes.L1) / (scan.Total() * scan.Channels());
                Assert.True(meanDifference < 20, $"mean difference {meanDifference}");
            }
        }
    }
}
