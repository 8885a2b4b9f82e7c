/*
 * Extension helpers for rotating a face 180 degrees within an image, checking whether any face has
 * enough eyes, and computing rectangle area.
 */
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace HaarDetection
{
    static class ExtensionsHaarDetector
    {
        public static DetectedFace FlipXy(this DetectedFace face, int refWidth, int refHeight)
        {        
            // refWidth and refHeight arrive in unscaled pixels and are brought to the face's
            // scale. For example, 1000 wide at 0.3 gives 300, so a face spanning 50 to 90 becomes
            // 210 to 250.
            refWidth = (int)System.Math.Round(refWidth * face.ScaleFactor);
            refHeight = (int)System.Math.Round(refHeight * face.ScaleFactor);
            var fr = face.GetFaceRect();
            DetectedFace flippedFace = new DetectedFace(Rect.FromLTRB(refWidth - fr.Right, refHeight - fr.Bottom, refWidth - fr.Left, refHeight - fr.Top), face.ScaleFactor);
            // Eyes are mirrored within the face rectangle's own width and height, not within the
            // image.
            var flippedFaceEyes = face.GetEyesRects().Select(er => Rect.FromLTRB(fr.Width - er.Right, fr.Height - er.Bottom, fr.Width - er.Left, fr.Height - er.Top));
            flippedFace.AddEyes(flippedFaceEyes);
            return flippedFace;
        }

        public static bool HaveCertain(this IEnumerable<DetectedFace> faces, int eyesCount = 2)
        {
            // True when at least one face has eyesCount or more eyes.
            return faces.Count(df => df.EyesCount >= eyesCount) > 0;
        }

        public static int Area(this Rect rect) => rect.Width * rect.Height;
    }
}
