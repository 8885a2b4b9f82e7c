using System;
using System.Drawing.Imaging;
using HaarDetection;

// Cuts the portrait photo out of a scan: Example.exe SCAN OUTPUT.png
// Run it from its output folder, where the build put Resources/ and the native library.
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: mono Example.exe SCAN OUTPUT.png");
            return 2;
        }

        using (var photo = new PhotoCutoutProcessor().GetPhoto(args[0]))
        {
            if (photo == null)
            {
                Console.Error.WriteLine("No photo was found in " + args[0]);
                return 1;
            }

            photo.Save(args[1], ImageFormat.Png);
            Console.WriteLine("{0}x{1}", photo.Width, photo.Height);
            return 0;
        }
    }
}
