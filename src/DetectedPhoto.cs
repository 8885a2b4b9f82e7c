/*
 * Carries a photo's rectangle and orientation flags as settable properties.
 */
using System.Drawing;

namespace HaarDetection
{
    public class DetectedPhoto
    {
        public Rectangle PhotoRectangle { get; set; }
        public bool IsUpsideDown { get; set; }
        public bool Is90Rotated { get; set; }
    }
}
