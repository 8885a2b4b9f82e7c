/*
 * Checks that a detected face stores its face, eye and photo rectangles at its own scale factor
 * and converts them to any requested scale. It also checks that flipping mirrors the face within
 * the image and the eyes within the face, and that a set of faces is certain only when one face
 * has enough eyes.
 */
using OpenCvSharp;
using Xunit;

namespace HaarDetection.Tests
{
    public class DetectedFaceTests
    {
        [Fact]
        public void RectanglesAreStoredAtTheFaceScaleAndConvertedToAnyOther()
        {
            var face = new DetectedFace(new Rect(10, 20, 30, 40), 0.5);
            Assert.Equal(new Rect(10, 20, 30, 40), face.GetFaceRect());
            // Going from the stored scale 0.5 to scale 1 doubles every value.
            Assert.Equal(new Rect(20, 40, 60, 80), face.GetFaceRect(1));

            face.AddEyes(new[] { new Rect(8, 8, 20, 12) }, 1);
            // Eyes given at scale 1 are halved to the face's 0.5 scale when stored.
            Assert.Equal(new[] { new Rect(4, 4, 10, 6) }, face.GetEyesRects());
            Assert.Equal(new[] { new Rect(8, 8, 20, 12) }, face.GetEyesRects(1));

            face.UpdatePhotoRect(new Rect(0, 0, 100, 140), 1);
            Assert.Equal(new Rect(0, 0, 50, 70), face.GetPhotoRect());
            // Scale 2 is four times the stored 0.5, so 50x70 becomes 200x280.
            Assert.Equal(new Rect(0, 0, 200, 280), face.GetPhotoRect(2));
        }

        [Fact]
        public void FlipXy_MirrorsTheFaceInTheImageAndTheEyesInTheFace()
        {
            // Stored at scale 0.5, so the 200x160 image is 100x80 for this face.
            var face = new DetectedFace(new Rect(10, 20, 30, 40), 0.5);
            face.AddEyes(new[] { new Rect(2, 3, 8, 6) });

            var flipped = face.FlipXy(200, 160);
            Assert.Equal(0.5, flipped.ScaleFactor);
            // Mirrored on both axes: 100 - 10 - 30 = 60, and 80 - 20 - 40 = 20, which happens to
            // equal the original y.
            Assert.Equal(new Rect(60, 20, 30, 40), flipped.GetFaceRect());
            // Eyes mirror inside the 30x40 face: 30 - 2 - 8 = 20 and 40 - 3 - 6 = 31.
            Assert.Equal(new[] { new Rect(20, 31, 8, 6) }, flipped.GetEyesRects());

            var back = flipped.FlipXy(200, 160);
            Assert.Equal(face.GetFaceRect(), back.GetFaceRect());
            Assert.Equal(face.GetEyesRects(), back.GetEyesRects());
        }

        [Fact]
        public void HaveCertain_NeedsOneFaceWithAtLeastThatManyEyes()
        {
            var oneEye = new DetectedFace(new Rect(0, 0, 10, 10));
            oneEye.AddEyes(new[] { new Rect(1, 1, 3, 3) });
            // Only the second face has an eye, so one qualifying face is enough, and an empty set
            // fails.
            var faces = new[] { new DetectedFace(new Rect(20, 20, 10, 10)), oneEye };

            Assert.True(faces.HaveCertain(1));
            Assert.False(faces.HaveCertain(2));
            Assert.False(new DetectedFace[0].HaveCertain(1));
        }
    }
}
