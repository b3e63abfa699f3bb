// Replacement for the two Coding4Fun.Kinect.Wpf extensions the K-Bot programs call:
// ImageFrame.ToBitmapSource() and Joint.ScaleTo(width, height, maxX, maxY).
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Research.Kinect.Nui;

namespace Coding4Fun.Kinect.Wpf
{
    public static class ImageFrameExtensions
    {
        /// <summary>A Bgr32 bitmap of the frame's pixels (a colour frame, 4 bytes a pixel).</summary>
        public static BitmapSource ToBitmapSource(this ImageFrame image)
        {
            PlanarImage p = image.Image;
            return BitmapSource.Create(p.Width, p.Height, 96, 96, PixelFormats.Bgr32, null, p.Bits, p.Width * p.BytesPerPixel);
        }
    }

    public static class SkeletalExtensions
    {
        /// <summary>
        /// Maps the joint from skeleton metres to pixels: x from -maxSkeletonX..maxSkeletonX onto 0..width,
        /// y from maxSkeletonY (top) .. -maxSkeletonY onto 0..height, kept inside the picture.
        /// </summary>
        public static Joint ScaleTo(this Joint joint, int width, int height, float maxSkeletonX, float maxSkeletonY)
        {
            Vector position = joint.Position;
            position.X = Scale(width, maxSkeletonX, position.X);
            position.Y = Scale(height, maxSkeletonY, -position.Y);
            joint.Position = position;
            return joint;
        }

        private static float Scale(int size, float maxSkeleton, float value)
        {
            float scaled = (value + maxSkeleton) / (2 * maxSkeleton) * size;
            return Math.Max(0, Math.Min(scaled, size));
        }
    }
}
