/*
 * Finds a face-bearing photo region in an image and reports how it is turned. Detect first guesses
 * from text-like line shapes whether the image lies on its side, and turns it upright if so. It
 * then gathers face candidates from the image and its 180-degree flip, and retries on the turned
 * image when the guess is undecided and nothing was found. The candidates are filtered by position
 * and ranked. The winner's photo rectangle is clipped and mapped back to the input's coordinates,
 * and returned with flags for the turn and the flip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HaarDetection
{
    using OpenCvSharp;

    internal class HaarDetector 
    {
        /// <summary>
        /// Example: imgHeight 100 and r at X 10, Y 20, width 30, height 40 (right 40, bottom 60)
        /// give bottom 90 and top 60, so the result spans left 20, top 60, right 60, bottom 90.
        /// Detect passes the turned image's width, which equals the input's height.
        /// </summary>
        private Rect RotateCounterClockwise(Rect r, int imgHeight)
        {
            // Mapping a rectangle from the turned image back to the original: a column x in the
            // turned image becomes row imgHeight - x - 1 in the original, so the original's left
            // and top come from the turned image's top and right edges; an exclusive edge e
            // becomes imgHeight - e.
            var bottom = imgHeight - r.X;
            var top = imgHeight - r.Right;

            return Rect.FromLTRB(r.Y, top, r.Bottom, bottom);
        }

        /// <summary>
        /// Drops candidates that IsWellPlaced rejects, then prefers more detected eyes, breaking
        /// ties by the larger face rectangle; returns null when no candidate survives, including on
        /// empty input.
        /// </summary>
        private DetectedFace GetMostConfidentFace(IEnumerable<DetectedFace> detectedFaces, Size imageSize)
        {
            return detectedFaces
                .Where(f => IsWellPlaced(f, imageSize))
                .OrderByDescending(f => f.EyesCount)
                .ThenByDescending(f => f.GetFaceRect().Area())
                .FirstOrDefault();
        }

        /// <summary>
        /// A face counts as well placed only when the center of its GetPhotoRect(1) rectangle lies
        /// outside every zone built below; a center inside any zone rejects it.
        /// </summary>
        private bool IsWellPlaced(DetectedFace detectedFace, Size srcImageSize)
        {
            var r = detectedFace.GetPhotoRect(1);
            var photoCenter = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);

            Rect[] placementZone;
            // Wide image: the excluded zone is the central vertical fifth; for width 1000 that is
            // columns 400 to 600 over the full height. Integer division runs before the multiply,
            // so width 1002 also gives 400 to 600.
            if (srcImageSize.Width > srcImageSize.Height)
            {
                placementZone = new[]
                {
                    Rect.FromLTRB(
                        left: srcImageSize.Width / 5 * 2,
                        top: 0,
                        right: srcImageSize.Width / 5 * 3,
                        bottom: srcImageSize.Height),
                };
            }
            else
            {
                // Square or tall image: the central vertical third is excluded, plus the lower
                // half for upright faces or the upper half for faces found in the flipped image.
                var middleRect = Rect.FromLTRB(
                        left: srcImageSize.Width / 3,
                        top: 0,
                        right: srcImageSize.Width / 3 * 2,
                        bottom: srcImageSize.Height);

                if (!detectedFace.IsUpsideDown)
                {
                    var bottomRect = Rect.FromLTRB(0, srcImageSize.Height / 2, srcImageSize.Width, srcImageSize.Height);
                    placementZone = new[] { middleRect, bottomRect, };
                }
                else
                {
                    var topRect = Rect.FromLTRB(0, 0, srcImageSize.Width, srcImageSize.Height / 2);
                    placementZone = new[] { middleRect, topRect, };
                }
            }

            return !placementZone.Any(rr => rr.Contains(photoCenter));
        }

        /// <summary>
        /// Two or more certain hits on the image as given end the search here, so the flipped image
        /// is examined only otherwise.
        /// </summary>
        private DetectedFace[] GetProbableFaces(Mat srcImage)
        {
            var frontalFaces = new FaceDetector().Detect(srcImage);
            if (frontalFaces.HaveCertain(2))
            {
                return frontalFaces;
            }

            using (var downUpImage = srcImage.EmptyClone())
            {
                // Flipping both axes turns the image 180 degrees; each hit is mapped back with
                // FlipXy into unflipped coordinates and marked upside down so later steps and the
                // result know its orientation.
                Cv2.Flip(srcImage, downUpImage, FlipMode.XY);

                var downUpFaces = new FaceDetector().Detect(downUpImage);
                for (int i = 0; i < downUpFaces.Length; i++)
                {
                    downUpFaces[i] = downUpFaces[i].FlipXy(downUpImage.Width, downUpImage.Height);
                    downUpFaces[i].MarkAsUpsideDown();
                }

                // Flipped results win outright when one is certain, or when the upright pass found
                // nothing, in which case the returned array may be empty.
                if (downUpFaces.HaveCertain(1) ||  !frontalFaces.Any())
                {
                    return downUpFaces;
                }

                if (frontalFaces.Any() && downUpFaces.Any())
                {
                    var multipleDetected = new List<DetectedFace>();
                    // Compares every upright/flipped pair whose face rectangles overlap, using
                    // intersection over union; an overlap of 90 in a union of 100 gives 0.9, above
                    // 0.85, so the upright face is taken and that pair is settled.
                    for (int i = 0; i < frontalFaces.Length; i++)
                    {
                        for (int j = 0; j < downUpFaces.Length; j++)
                        {
                            var r1 = frontalFaces[i].GetFaceRect();
                            var r2 = downUpFaces[j].GetFaceRect();
                            if (r1.IntersectsWith(r2))
                            {
                                var intersectionArea = (r1 & r2).Area();
                                var unionArea = (r1 | r2).Area();

                                float iou = (float)intersectionArea / unionArea; 
                                if (iou > 0.85)
                                {
                                    multipleDetected.Add(frontalFaces[i]);
                                    continue;
                                }

                                // Looser match: IoU above 0.6 and similar areas. Math.Round of the
                                // area ratio is 1 only for ratios strictly between 0.5 and 1.5
                                // (0.5 rounds to 0, 1.5 to 2), for example 1.4. The candidate
                                // whose computed position is closer to middle is kept; a tie keeps
                                // the upright one.
                                var allowedDiff = 0.6;
                                if (iou > allowedDiff && (int)Math.Round((double)r1.Area() / r2.Area()) == 1)
                                {
                                    var middle = downUpImage.Height * downUpFaces[j].ScaleFactor * 0.5;
                                    var d1 = Math.Abs(middle - (r1.X + r1.Height / 2));
                                    var d2 = Math.Abs(middle - (r2.X + r2.Height / 2));
                                    if (d1 > d2)
                                        multipleDetected.Add(downUpFaces[j]);
                                    else
                                        multipleDetected.Add(frontalFaces[i]);
                                }
                            }
                        }
                    }

                    if (multipleDetected.Any())
                    {
                        return multipleDetected.ToArray();
                    }

                    // Overlapping candidates exist but no pair met the thresholds, so both sets
                    // are returned, merged by Union, which drops equal entries.
                    return frontalFaces.Union(downUpFaces).ToArray();
                }

                // Reached only with upright hits and no flipped hits.
                return frontalFaces;
            }
        }

        const int TextSearchLongerSide = 600;

        /// <summary>
        /// Guesses the turn from text-like strokes: true when tall narrow regions outnumber wide
        /// flat ones by at least two, false for the reverse, null when the counts differ by less
        /// than two. textRects receives the regions that decided the answer, or both sets when
        /// undecided.
        /// </summary>
        private bool? Is90Rotated(Mat srcMat, out List<Rect> textRects)
        {
            // Scales so the longer side becomes 600 pixels, keeping the aspect ratio; a 1200x800
            // input becomes 600x400, which makes the pixel sizes below independent of input
            // resolution.
            var factor = (double)TextSearchLongerSide / Math.Max(srcMat.Width, srcMat.Height);
            var newSize = new Size(srcMat.Width * factor, srcMat.Height * factor);

            using (var lines = new Mat(newSize, srcMat.Type()))
            {
                Cv2.Resize(srcMat, lines, newSize);
                // BGRA2GRAY also accepts the three-channel image that ImreadModes.Color gives.
                Cv2.CvtColor(lines, lines, ColorConversionCodes.BGRA2GRAY);
                Cv2.GaussianBlur(lines, lines, new Size(3, 3), 1, borderType: BorderTypes.Default);

                var strel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(10, 10));
                // Black-hat with a 10x10 ellipse keeps dark details smaller than the element
                // against a lighter background. Min-max stretching spreads them over 0..255 before
                // Otsu picks the threshold itself, so the 127 passed in is not used.
                Cv2.MorphologyEx(lines, lines, MorphTypes.BlackHat, strel);
                Cv2.Normalize(lines, lines, 0, 255, NormTypes.MinMax);
                Cv2.Threshold(lines, lines, 127, 255, ThresholdTypes.Otsu);

                // Segments at least 60 pixels long, with gaps up to 8, are redrawn 3 pixels thick
                // so neighbouring strokes merge into one blob before closing and eroding.
                var linesSegments = Cv2.HoughLinesP(lines, 3, 1 * Math.PI / 180, 40, 60, 8);
                foreach (var lineSegment in linesSegments)
                {
                    Cv2.Line(lines, lineSegment.P1, lineSegment.P2, Scalar.White, thickness: 3);
                }

                strel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
                Cv2.MorphologyEx(lines, lines, MorphTypes.Close, strel);

                strel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
                Cv2.MorphologyEx(lines, lines, MorphTypes.Erode, strel);

                var contours = Cv2.FindContoursAsArray(lines, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

                var vContours = new List<Point[]>();
                var hContours = new List<Point[]>();

                var vRects = new List<Rect>();
                var hRects = new List<Rect>();

                const double ratio = 4;
                // Bounding boxes need a longer side of at least 40 and a shorter side of at least
                // 10. An aspect of 4 or more counts as horizontal (80x15 gives 5.3), and 0.25 or
                // less as vertical; anything in between is ignored.
                foreach (var contour in contours)
                {
                    var r = Cv2.BoundingRect(contour);
                    if (Math.Max(r.Width, r.Height) < 40)
                        continue;
                    if (Math.Min(r.Width, r.Height) < 10)
                        continue;

                    var regionRatio = (double)r.Width / r.Height;
                    if (regionRatio >= ratio)
                    {
                        hContours.Add(contour);
                        hRects.Add(r);
                        continue;
                    }

                    if (regionRatio <= 1 / ratio)
                    {
                        vContours.Add(contour);
                        vRects.Add(r);
                        continue;
                    }
                }

                if (Math.Abs(hContours.Count - vContours.Count) < 2)
                {
                    textRects = hRects.Union(vRects).ToList();
                    return null;
                }

                if (vContours.Count > hContours.Count)
                {
                    textRects = vRects;
                    return true;
                }

                textRects = hRects;

                return false;
            }
        }

        public DetectedPhoto Detect(Mat inputImageMat)
        {
            // Works on a clone so the turns below never alter the caller's Mat, whose coordinates
            // the result refers to.
            using (var image = inputImageMat.Clone())
            {
                bool? is90Rotated;
                List<Rect> textRects;
                is90Rotated = Is90Rotated(image, out textRects);

                if (is90Rotated == true)
                {
                    // Transpose then horizontal flip turns the image 90 degrees clockwise,
                    // swapping its width and height.
                    Cv2.Transpose(image, image);
                    Cv2.Flip(image, image, FlipMode.Y);
                }
                
                var detectedFaces = GetProbableFaces(image);

                // An undecided text test with no faces gets one more try on the turned image, and
                // that attempt's results are used whatever they are.
                if (is90Rotated == null && detectedFaces.Length == 0)
                {
                    is90Rotated = true;

                    Cv2.Transpose(image, image);
                    Cv2.Flip(image, image, FlipMode.Y);

                    detectedFaces = GetProbableFaces(image);
                }

                // The flag is set on every face before ranking, so the chosen face carries it into
                // the result.
                foreach (var detectedFace in detectedFaces)
                {
                    if (is90Rotated == true)
                    {
                        detectedFace.MarkAs90Rotated();
                    }
                }

                var mostConfidentFace = GetMostConfidentFace(detectedFaces, image.Size());
                if (mostConfidentFace == null)
                    return null;

                // CutoutUpdater runs on the chosen face before its photo rectangle is read.
                new CutoutUpdater().UpdateCutoutRegion(image, mostConfidentFace);

                // Clipping to the working image keeps the rectangle inside its bounds; when the
                // image was turned, it is then mapped back to the input's coordinates, where the
                // caller crops it.
                var photoRectangle = mostConfidentFace.GetPhotoRect(1).Intersect(new Rect(0, 0, image.Width, image.Height));

                if (is90Rotated == true)
                {
                    photoRectangle = RotateCounterClockwise(photoRectangle, image.Width);
                }
                
                return new DetectedPhoto
                {
                    IsUpsideDown = mostConfidentFace.IsUpsideDown,
                    Is90Rotated = mostConfidentFace.Is90Rotated,
                    PhotoRectangle = System.Drawing.Rectangle.FromLTRB(photoRectangle.Left, photoRectangle.Top, photoRectangle.Right, photoRectangle.Bottom),
                };
            }
        }
    }
}
