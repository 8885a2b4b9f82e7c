using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using OpenCvSharp;
using Xunit;

namespace HaarDetection.Tests
{
    public class PhotoCutoutProcessorTests
    {
        private const string ScanPath = "data/scan.jpg";
        // Where the photo lies in the upright scan (see data/README.md).
        private static readonly Rect PhotoBox = new Rect(40, 96, 256, 318);

        private static Mat ToMat(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return Cv2.ImDecode(stream.ToArray(), ImreadModes.Color);
            }
        }

        /// <summary>Writes the page, turned, to a temporary file and cuts the photo out of it.</summary>
        private static Bitmap GetPhoto(Mat page, RotateFlags? turn)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            try
            {
                using (var turned = new Mat())
                {
                    if (turn == null)
                        page.CopyTo(turned);
                    else
                        Cv2.Rotate(page, turned, turn.Value);
                    Cv2.ImWrite(path, turned);
                }
                return new PhotoCutoutProcessor().GetPhoto(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData(RotateFlags.Rotate180)]
        [InlineData(RotateFlags.Rotate90Clockwise)]
        [InlineData(RotateFlags.Rotate90Counterclockwise)]
        public void GetPhoto_ReturnsTheUprightPhotoOfAScanInAnyTurn(RotateFlags? turn)
        {
            using (var scan = Cv2.ImRead(ScanPath))
            using (var bitmap = turn == null ? new PhotoCutoutProcessor().GetPhoto(ScanPath) : GetPhoto(scan, turn))
            {
                var found = FindUprightIn(scan, bitmap);
                Assert.True(PhotoBox.Contains(found), $"match at {found}");
            }
        }

        /// <summary>Asserts that the photo is a large upright piece of the page and gives where it lies.</summary>
        private static Rect FindUprightIn(Mat page, Bitmap bitmap)
        {
            Assert.NotNull(bitmap);
            using (var photo = ToMat(bitmap))
            using (var match = new Mat())
            {
                Assert.True(photo.Width >= 100 && photo.Height >= 100, $"photo is only {photo.Width}x{photo.Height}");
                Cv2.MatchTemplate(page, photo, match, TemplateMatchModes.CCoeffNormed);
                Cv2.MinMaxLoc(match, out _, out double best, out _, out OpenCvSharp.Point at);
                Assert.True(best > 0.9, $"best match {best}");
                return new Rect(at, photo.Size());
            }
        }

        /// <summary>
        /// The photo of a page turned 90 degrees counterclockwise may reach the turned image's edge:
        /// mapping it back must not leave the page.
        /// </summary>
        [Fact]
        public void GetPhoto_ReturnsThePhotoThatReachesTheEdgeOfAPageTurnedCounterclockwise()
        {
            using (var scan = Cv2.ImRead(ScanPath))
            using (var page = scan.Flip(FlipMode.Y)[new Rect(0, 0, 720, scan.Height)].Clone())
            using (var bitmap = GetPhoto(page, RotateFlags.Rotate90Counterclockwise))
            {
                FindUprightIn(page, bitmap);
            }
        }

        /// <summary>
        /// On a portrait page the photo must lie in the upper half of the upright page: one in the
        /// lower half is not taken, upside down too.
        /// </summary>
        [Theory]
        [InlineData(0, null, true)]
        [InlineData(440, null, false)]
        [InlineData(0, RotateFlags.Rotate180, true)]
        [InlineData(440, RotateFlags.Rotate180, false)]
        public void GetPhoto_TakesOnlyAPhotoInTheUpperHalfOfAPortraitPage(int top, RotateFlags? turn, bool taken)
        {
            using (var scan = Cv2.ImRead(ScanPath))
            using (var page = new Mat(1000, scan.Width, scan.Type(), Scalar.White))
            {
                scan.CopyTo(page[new Rect(0, top, scan.Width, scan.Height)]);
                using (var bitmap = GetPhoto(page, turn))
                {
                    Assert.Equal(taken, bitmap != null);
                }
            }
        }

        [Fact]
        public void GetPhoto_GivesNullForAnEmptyPathAMissingFileOrAPageWithNoFace()
        {
            var processor = new PhotoCutoutProcessor();
            Assert.Null(processor.GetPhoto(""));
            Assert.Null(processor.GetPhoto("data/no-such-scan.jpg"));

            // The scan's right part holds only its text.
            using (var scan = Cv2.ImRead(ScanPath))
            using (var textOnly = scan[new Rect(400, 0, 400, scan.Height)].Clone())
            {
                Assert.Null(GetPhoto(textOnly, null));
            }
        }

        /// <summary>
        /// A photo cut close around the face, in a dark frame, is found whole rather than as the
        /// region around the face; upside down too.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData(RotateFlags.Rotate180)]
        public void GetPhoto_FindsTheFrameOfAPhotoCutCloseAroundTheFace(RotateFlags? turn)
        {
            var framed = new Rect(60, 100, 220, 290);
            using (var scan = Cv2.ImRead(ScanPath))
            using (var page = scan.Clone())
            {
                page[new Rect(30, 86, 276, 338)].SetTo(Scalar.White);
                scan[new Rect(60, 110, framed.Width, framed.Height)].CopyTo(page[framed]);
                Cv2.Rectangle(page, new Rect(framed.X - 3, framed.Y - 3, framed.Width + 6, framed.Height + 6), Scalar.Black, 8);

                using (var bitmap = GetPhoto(page, turn))
                {
                    Assert.NotNull(bitmap);
                    Assert.InRange(bitmap.Width, framed.Width - 10, framed.Width + 10);
                    Assert.InRange(bitmap.Height, framed.Height - 10, framed.Height + 10);
                }
            }
        }
    }
}
