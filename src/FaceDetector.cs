/*
 * Detects faces in two passes over grayscale copies of the input. First, the image is resized so
 * its longer side is 300 pixels, equalized, and searched with the alt_tree frontal-face cascade.
 * The alt cascade is used as a fallback only when that search finds nothing, and faces are kept
 * only if their width lies strictly between 30 and 105 pixels at that scale. Second, at a longer
 * side of 600 pixels, each face region is cropped, equalized on its own and searched for eyes,
 * with a horizontally mirrored retry when none are found. Cascade files are loaded from a
 * Resources folder under the current working directory on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;

namespace HaarDetection
{
    class FaceDetector
    {
        private const int StepOneLongerSide = 300;
        private const int StepTwoLongerSide = 600;

        public DetectedFace[] Detect(Mat inputMat)
        {
            string workingDirectory = Environment.CurrentDirectory;
            using (var srcMat = inputMat.Clone()) 
            {
                List<DetectedFace> faces;
                //шаг первый. Определяем лица
                using (var grayMat = srcMat.EmptyClone())
                {
                    // A 1200x900 input gives a scale of 0.25 and a 300x225 search image.
                    double stepOneScale = (double)StepOneLongerSide / System.Math.Max(srcMat.Width, srcMat.Height);
                    
                    Cv2.CvtColor(srcMat, grayMat, ColorConversionCodes.BGRA2GRAY);
                    Cv2.EqualizeHist(grayMat, grayMat);
                    Cv2.Resize(grayMat, grayMat, new Size(grayMat.Width*stepOneScale, grayMat.Height*stepOneScale), 0, 0,
                        InterpolationFlags.Area);

                    CascadeClassifier faceCascade = new CascadeClassifier(Path.Combine(workingDirectory, "Resources/haarcascade_frontalface_alt.xml"));
                    CascadeClassifier faceTreeCascade = new CascadeClassifier(Path.Combine(workingDirectory, "Resources/haarcascade_frontalface_alt_tree.xml"));
                    var obtainedFaces = faceTreeCascade.DetectMultiScale(grayMat, 1.01, 3, 0, new Size(40, 40));
                    if (obtainedFaces.Length == 0)
                    {
                        obtainedFaces = faceCascade.DetectMultiScale(grayMat, 1.025, 3, 0, new Size(40, 40));
                    }
                    faces = obtainedFaces.Where(r=> r.Width < 105f && r.Width > 30f).Select(f=>new DetectedFace(f, stepOneScale)).ToList();
                }

                //шаг второй. Определяем на лицах глаза
                using (var grayMat = srcMat.EmptyClone())
                {
                    var stepTwoScale = (double)StepTwoLongerSide/System.Math.Max(srcMat.Width, srcMat.Height);
                    Cv2.CvtColor(srcMat, grayMat, ColorConversionCodes.BGRA2GRAY);
                    Cv2.Resize(grayMat, grayMat, new Size(grayMat.Width*stepTwoScale, grayMat.Height*stepTwoScale), 0, 0,
                        InterpolationFlags.Area);

                    CascadeClassifier eyesTreeCascade = new CascadeClassifier(Path.Combine(workingDirectory, "Resources/haarcascade_eye_tree_eyeglasses.xml"));

                    var scaleFactor = 1.02;
                    var minNeighbours = 3;
                    var minSize = new Size(20, 20);

                    //проходим по всем обнаруженным лицам и их происки глаза
                    foreach (var face in faces)
                    {
                        // The face rectangle, stored at the step-one scale, is converted to this
                        // scale so the crop matches; since 600/300 is 2, its coordinates double.
                        using (var grayFace = grayMat.Clone(face.GetFaceRect(stepTwoScale)))
                        {
                            // Equalizing only the crop stretches contrast over the face itself
                            // rather than the whole image.
                            Cv2.EqualizeHist(grayFace, grayFace);
                            var eyesFound = eyesTreeCascade.DetectMultiScale(grayFace, scaleFactor, minNeighbours, 0,
                                minSize);
                            if (eyesFound.Length == 0)
                            {
                                Cv2.Flip(grayFace, grayFace, FlipMode.Y);
                                eyesFound = eyesTreeCascade.DetectMultiScale(grayFace, scaleFactor, minNeighbours, 0,
                                    minSize);

                                //Если глаз найден после отражения, то проводим дополнительные вычисления, для последующего
                                //пребразования в нужную систему координат
                                var imgW = grayFace.Width;
                                // Maps boxes back from the mirrored crop: with a 100-pixel-wide
                                // crop, a box spanning 10 to 30 becomes 70 to 90.
                                eyesFound = eyesFound.Select(r => Rect.FromLTRB(imgW - r.Right, r.Top, imgW - r.Left, r.Bottom)).ToArray();
                            }
                            // Eye boxes stay relative to the crop, and AddEyes rescales them from
                            // stepTwoScale to the face's stepOneScale, which halves them.
                            face.AddEyes(eyesFound, stepTwoScale);
                        }
                    }
                }
                return faces.ToArray();
            }
        }
    }
}
