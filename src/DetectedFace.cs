/*
 * Holds one detected face rectangle, the eye rectangles found in it, a larger photo rectangle
 * around it and orientation flags. All of these are stored in the coordinates of the image scale
 * given as ScaleFactor. Getters convert stored rectangles to another scale by multiplying by
 * scale/ScaleFactor, and setters convert incoming ones by the inverse. A negative scale, which is
 * the default, or a scale equal to ScaleFactor means no conversion.
 */
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace HaarDetection
{
    class DetectedFace
    {
        private readonly Rect _faceRect;
        private Rect[] _eyesRects;
        private Rect _photoRect;
        public readonly double ScaleFactor;

        public int EyesCount => _eyesRects.Length;
        public bool IsUpsideDown { get; private set; }
        public bool Is90Rotated { get; private set; }

        public DetectedFace(Rect faceRect, double scaleFactor = 1)
        {
            ScaleFactor = scaleFactor;
            _faceRect = faceRect;

            // The photo rectangle starts 20% wider and 37% taller on each side: a 100x100 face
            // gives deltas of 20 and 37 and a 140x174 photo rectangle.
            int deltaW = (int) System.Math.Round(_faceRect.Width * 1.2 - _faceRect.Width);
            int deltaH = (int) System.Math.Round(_faceRect.Height * 1.37 - _faceRect.Height);

            _photoRect = Rect.Inflate(_faceRect, deltaW, deltaH);
    
            _eyesRects = new Rect[0];
            IsUpsideDown = false;
        }

        public void AddEyes(IEnumerable<Rect> eyesRects, double scale = -1)
        {
           // Null leaves the current eyes unchanged; any non-null sequence replaces them entirely.
           if (eyesRects == null) return;

            if (scale < 0 || scale.Equals(ScaleFactor))
            {
                _eyesRects = eyesRects.ToArray();
                return;
            }
            var scaleDiff = ScaleFactor / scale;
            // Example: with a ScaleFactor of 0.25 and eyes given at scale 0.5, every coordinate
            // and size is halved and ends as whole pixels.
            _eyesRects = eyesRects.Select(r => new Rect(r.Location * scaleDiff, new Size(r.Width * scaleDiff, r.Height * scaleDiff))).ToArray();
        }

        public Rect GetFaceRect(double scale=-1.0)
        {
            if (scale < 0 || scale.Equals(ScaleFactor))
            {
                return _faceRect;
            }

            // Example: a rectangle stored at a ScaleFactor of 0.25 and requested at 0.2 is
            // multiplied by 0.8.
            var scaleDiff = scale / ScaleFactor;
            return new Rect(_faceRect.Location * scaleDiff, new Size(_faceRect.Width * scaleDiff, _faceRect.Height * scaleDiff));
        }

        public Rect GetPhotoRect(double scale = -1.0)
        {
            if (scale < 0 || scale.Equals(ScaleFactor))
            {
                return _photoRect;
            }

            var scaleDiff = scale / ScaleFactor;
            return new Rect(_photoRect.Location * scaleDiff, new Size(_photoRect.Width * scaleDiff, _photoRect.Height * scaleDiff));
        }

        public Rect[] GetEyesRects(double scale = -1.0)
        {
            if (scale < 0 || scale.Equals(ScaleFactor))
            {
                // Returns a copy, so callers cannot alter the stored array.
                return _eyesRects.ToArray();
            }
            var scaleDiff = scale / ScaleFactor;
            return _eyesRects.Select(r => new Rect(r.Location*scaleDiff, new Size(r.Width*scaleDiff, r.Height*scaleDiff)))
                .ToArray();
        }

        public void MarkAsUpsideDown()
        {
            IsUpsideDown = true;
        }

        public void MarkAs90Rotated()
        {
            Is90Rotated = true;
        }

        public void UpdatePhotoRect(Rect newPhotoRect, double scale = -1)
        {
            if (scale < 0 || scale.Equals(ScaleFactor))
            {
                _photoRect = newPhotoRect;
                return;
            }

            // Same inverse conversion as AddEyes: the incoming rectangle is brought from the given
            // scale to ScaleFactor.
            var scaleDiff = ScaleFactor/scale;
            _photoRect = new Rect(newPhotoRect.Location * scaleDiff, new Size(newPhotoRect.Width *scaleDiff, newPhotoRect.Height*scaleDiff));
        }

       
    }
}
