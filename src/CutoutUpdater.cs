/*
 * Finds rectangular regions around a detected face and, when one is larger than the face's current
 * photo rectangle, stores it as the new photo rectangle. UpdateCutoutRegion shrinks the image so
 * its longer side is 200 pixels and cuts out an area around the face. It then runs three
 * independent contour searches on that area: colour quantization, long straight lines, and
 * simplified outer outlines. Each search reports bounding boxes in whole-resized-image
 * coordinates, which FindCutoutCandidates filters by size, shape and position against the face.
 * The largest surviving box is converted back to the face's own scale.
 */
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace HaarDetection
{
    class CutoutUpdater
    {
        /// <summary>
        /// Keeps bounding boxes that could enclose the face: at least as wide and as tall as the
        /// face, strictly between 1 and 4.5 times its area, and strictly between 1 and 1.4 times as
        /// tall as wide. Example: a 40x40 face (area 1600) and a 50x60 box give an area ratio of
        /// 1.875 and a height/width of 1.2, so both tests pass. The boxes and faceRect must share
        /// one coordinate system.
        /// </summary>
        private List<Rect> FindCutoutCandidates(Point[][] contours, Rect faceRect, bool isUpsideDown)
        {
            var faceArea = faceRect.Area();
            var faceCenter = new Point(faceRect.X + faceRect.Width / 2, faceRect.Y + faceRect.Height / 2);
            var result = new List<Rect>();
            foreach (var contour in contours)
            {
                var contRect = Cv2.BoundingRect(contour);
                if (contRect.Width < faceRect.Width || contRect.Height < faceRect.Height)
                    continue;
                double areaRatio = (double) contRect.Area() / faceArea;
                if (areaRatio <= 1 || areaRatio >= 4.5)
                    continue;

                double wh = (double) contRect.Height / contRect.Width;
                if (wh <= 1 || wh >= 1.4)
                    continue;

                var contCenter = new Point(contRect.X + contRect.Width / 2, contRect.Y + contRect.Height / 2);
                // Y grows downward, so an upright face may sit at most 5% of its height below the
                // box centre; for an upside-down face the rule is mirrored. With a 40-pixel face
                // that margin is 2 pixels.
                if (!isUpsideDown && faceCenter.Y > contCenter.Y + faceRect.Height * 0.05
                    || isUpsideDown && faceCenter.Y < contCenter.Y - faceRect.Height * 0.05)
                    continue;

                // The centres must also be close. For a 40x40 face they must be under 8 pixels
                // apart horizontally and under 14 pixels vertically.
                if (System.Math.Abs(faceCenter.X - contCenter.X) >= faceRect.Width * 0.2 ||
                    System.Math.Abs(faceCenter.Y - contCenter.Y) >= faceRect.Height * 0.35)
                    continue;

                result.Add(contRect);
            }
            return result;
        }

        private Rect[] GetPlausibleCutoutsByColours(Mat roiOnMat, Rect faceRect, bool isUpsideDown)
        {
            Point offset;
            Size wholeSize;
            // The offset of this ROI within the resized image is passed to contour search, so
            // boxes come back in whole-image coordinates and match faceRect.
            roiOnMat.LocateROI(out wholeSize, out offset);

            using (var work = roiOnMat.Clone())
            {
                using (var gs = new Mat(work.Size(), work.Type(), Scalar.Gray))
                {
                    // Adds a constant gray to every pixel, clipping at the type's maximum, to lift
                    // dark tones before blurring.
                    Cv2.Add(gs, work, work);
                }

                Cv2.GaussianBlur(work, work, new Size(9, 9), 1.0, 0.0, BorderTypes.Reflect101);

                using (var quantized = KMeanQuantizing.QuantizeTo(work, 4))
                {
                    // Stretches the quantized levels to the full 0-255 range so that thresholding
                    // sees the widest contrast.
                    Cv2.Normalize(quantized, quantized, 0, 255, NormTypes.MinMax);

                    var element = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
                    // Dilating with a 3x3 square grows bright regions by one pixel, which closes
                    // thin dark gaps between them.
                    Cv2.MorphologyEx(quantized, quantized, MorphTypes.Dilate, element);

                    // The quantized image has three channels, which BGRA2GRAY also accepts.
                    Cv2.CvtColor(quantized, quantized, ColorConversionCodes.BGRA2GRAY);

                    // With the Otsu flag the 127 is ignored and the threshold is chosen from the
                    // histogram; the output is binary.
                    Cv2.Threshold(quantized, quantized, 127, 255, ThresholdTypes.Otsu);
                    var contours = quantized.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple,
                    offset);

                    return FindCutoutCandidates(contours, faceRect, isUpsideDown).ToArray();
                }
            }
        }

        private Rect[] GetPlausibleCutoutsByLines(Mat roiOnMat, Rect faceRect, bool isUpsideDown)
        {
            Point offset;
            Size wholeSize;
            roiOnMat.LocateROI(out wholeSize, out offset);

            using (var work = roiOnMat.Clone())
            {
                var closingKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
                // After the resize the image is at most 200 pixels on its longer side. Eroding
                // with these 85-pixel kernels keeps only white runs at least 85 pixels long, that
                // is, long horizontal or vertical strokes.
                var horizontalKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(85, 1));
                var verticalKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, 85));

                Cv2.CvtColor(work, work, ColorConversionCodes.BGRA2GRAY);
                Cv2.Normalize(work, work, 0, 255, NormTypes.MinMax);

                using (var thresh = work.Clone())
                {
                    Cv2.Threshold(thresh, thresh, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu );
                    // Closing with a 5x5 square fills small dark holes, so lines broken by a few
                    // pixels stay continuous through the erosion.
                    Cv2.MorphologyEx(thresh, thresh, MorphTypes.Close, closingKernel);

                    // The closed mask is cloned so that the horizontal and vertical erosions both
                    // start from the same input. Eroding thresh first would leave the vertical
                    // pass nothing to work on.
                    using (var verticalLines = thresh.Clone())
                    {
                        Cv2.Erode(thresh, thresh, horizontalKernel);
                        Cv2.Erode(verticalLines, verticalLines, verticalKernel);

                        // The union holds both line directions, and the regions they enclose
                        // become contours.
                        Cv2.BitwiseOr(thresh, verticalLines, thresh);
                    }

                    var contours = thresh.FindContoursAsArray(RetrievalModes.CComp, ContourApproximationModes.ApproxSimple,
                        offset);

                    return FindCutoutCandidates(contours, faceRect, isUpsideDown).ToArray();
                } 
            }
        }

        private Rect[] GetPlausibleCutoutsByOutlines(Mat roiOnMat, Rect faceRect, bool isUpsideDown)
        {
            Point offset;
            Size wholeSize;
            roiOnMat.LocateROI(out wholeSize, out offset);

            using (var work = roiOnMat.Clone())
            {
                using (var gs = new Mat(work.Size(), work.Type(), Scalar.Gray))
                {
                    Cv2.Add(gs, work, work);
                }

                Cv2.GaussianBlur(work, work, new Size(9, 9), 1.0, 0.0, BorderTypes.Reflect101);

                using (var quantized = KMeanQuantizing.QuantizeTo(work, 4))
                {
                    // Only the third channel of the quantized image is kept as a single-channel
                    // input for thresholding, and the split channels are disposed right after.
                    var channels = quantized.Split();
                    channels[2].CopyTo(quantized);
                    foreach (var mat in channels)
                    {
                        mat?.Dispose();
                    }

                    Cv2.Normalize(quantized, quantized, 0, 255, NormTypes.MinMax);
                    Cv2.Threshold(quantized, quantized, 127, 255, ThresholdTypes.Otsu);

                    // Only outer contours are taken, with every point kept, so the polygon
                    // simplification below works on the full outline.
                    var contours = quantized.FindContoursAsArray(RetrievalModes.External, ContourApproximationModes.ApproxNone,
                        offset);

                    var resCont = new List<Point[]>();
                    foreach (var contour in contours)
                    {
                        // An epsilon of 7.5% of the perimeter collapses a roughly rectangular
                        // outline to a few corners; a 200-pixel perimeter gives a 15-pixel
                        // tolerance.
                        var epsilon = Cv2.ArcLength(contour, true) * 0.075;
                        resCont.Add(Cv2.ApproxPolyDP(contour, epsilon, true));
                    }

                    return FindCutoutCandidates(resCont.ToArray(), faceRect, isUpsideDown).ToArray();
                }
            }
        }

        public void UpdateCutoutRegion(Mat srcMat, DetectedFace face)
        {
            var newWidth = 200.0;
            // Scales so the longer side becomes 200 pixels: a 1000x800 image gives a scale of 0.2
            // and a 200x160 working image.
            double scale = newWidth / System.Math.Max(srcMat.Width, srcMat.Height);

            var newSize = new Size(srcMat.Width * scale, srcMat.Height * scale);

            var faceRect = face.GetFaceRect(scale);
            // Inflate grows each side, so a 40x40 face yields a search area 100 pixels wide and
            // 116 tall, which is then clipped to the image.
            var area = Rect.Inflate(faceRect, (int)(faceRect.Width * 0.75), (int)(faceRect.Height * 0.95));

            area = area.Intersect(new Rect(0, 0, newSize.Width, newSize.Height));
            using (var work = new Mat(newSize, srcMat.Type()))
            {
                Cv2.Resize(srcMat, work, newSize, 0.0, 0.0, InterpolationFlags.Linear);

                using (var roiOnMat = work.SubMat(area))
                {
                    // Each search clones the ROI, so their order does not matter and none of them
                    // sees another's changes.
                    var byColours = GetPlausibleCutoutsByColours(roiOnMat, faceRect, face.IsUpsideDown);
                    var byLines = GetPlausibleCutoutsByLines(roiOnMat, faceRect, face.IsUpsideDown);
                    var byOutlines = GetPlausibleCutoutsByOutlines(roiOnMat, faceRect, face.IsUpsideDown);

                    // The current photo rectangle is always a candidate, so a found box replaces
                    // it only when it has a larger area.
                    var rectList = new List<Rect> { face.GetPhotoRect(scale) };
                    rectList.AddRange(byColours);
                    rectList.AddRange(byLines);
                    rectList.AddRange(byOutlines);

                    foreach (var r in rectList)
                    {
                        // Drawing happens only on the resized copy and after all searches, so the
                        // outlines never feed into detection and srcMat is unchanged.
                        Cv2.Rectangle(roiOnMat, r, Scalar.Coral, 1, LineTypes.Link8, 0);
                    }

                    // The largest area wins. OrderByDescending is stable, so on a tie the current
                    // photo rectangle, being first, is kept.
                    var resRect = rectList.OrderByDescending(r => r.Area()).FirstOrDefault();
                    if (resRect != default(Rect))
                    {
                        // Converts the box from the 200-pixel working scale back to the face's own
                        // scale.
                        face.UpdatePhotoRect(resRect, scale);
                    }
                }
            }
        }
    }
}
