/*
 * Loads an image file in color, asks HaarDetector for the photo region, crops it and turns the
 * crop upright, returning a Bitmap. An empty path or no accepted face gives null, as does any
 * exception inside the try block.
 */
using System.Drawing;

namespace HaarDetection
{
    using OpenCvSharp;
    using OpenCvSharp.Extensions;

    public class PhotoCutoutProcessor
    {
        public Bitmap GetPhoto(string inputFile)
        {
            if (string.IsNullOrEmpty(inputFile))
            {
                return null;
            }

            var haarDetector = new HaarDetector();
            using (var mainMat = new Mat(inputFile, ImreadModes.Color))
            {
                try
                {
                    var detectedPhoto = haarDetector.Detect(inputImageMat: mainMat);
                    if (detectedPhoto == null)
                    {
                        return null;
                    }

                    var r = new Rect(detectedPhoto.PhotoRectangle.X, detectedPhoto.PhotoRectangle.Y, detectedPhoto.PhotoRectangle.Width, detectedPhoto.PhotoRectangle.Height);
                    // The crop is a separate copy, so the turns below leave mainMat alone.
                    // Transpose plus horizontal flip undoes the sideways lie, and flipping both
                    // axes undoes the upside-down one.
                    using (var rotatedMat = mainMat.Clone(r))
                    {
                        if (detectedPhoto.Is90Rotated)
                        {
                            Cv2.Transpose(rotatedMat, rotatedMat);
                            Cv2.Flip(rotatedMat, rotatedMat, FlipMode.Y);
                        }
                        if (detectedPhoto.IsUpsideDown)
                        {
                            Cv2.Flip(rotatedMat, rotatedMat, FlipMode.XY);
                        }

                        return rotatedMat.ToBitmap();
                    }
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
