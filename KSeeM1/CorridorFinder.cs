using System;
using System.Linq;
using Microsoft.Research.Kinect.Nui;

namespace KSeeM1
{
    public class CorridorFinder
    {

        /// Called when Depth map is scanned; useful to track what was hit as it is happening
        public delegate void ScanHandler(ScanResult result);
        public event ScanHandler Scan;

        private HotZoneSpec m_Corridor;

        public struct ScanResult
        {
            public double X, Y;
            public double ImageFrameWidth, ImageFrameHeight;
            public bool Hit;
            public double Distance { get; set; }
        }

        #region Class Methods

        public CorridorFinder(double y, double width, double height, double minZ, double maxZ)
        {

            // X is fixed at 0 here; Process only borrows the width, Y, height and depth range.
            m_Corridor = new HotZoneSpec("Corridor", 0, y, width, height, minZ, maxZ);

        }

        public double? Process(ImageFrame imageFrame)
        {

            // Used for tracing data as it is scanned by Process methods (read so we can write aggregate status)
            if ( Scan != null )
                CallbackAllDepthData(imageFrame);

            double HalfWidth = m_Corridor.Rectangle.Width/2;
            // Centres the band on column 40. Example: width 20 gives HalfWidth 10 and X 30, so the
            // band covers 30..50 and the returned centre is 40.
            double X = 40.0 - HalfWidth;
            
            double XLeft = X - 5;
            double XRight = X + 5;
            // Number of left/right pairs to try, 5 columns apart. For X = 30 that is 6 passes, the
            // last with XLeft at 0. A fractional value adds one more pass.
            double Loops = X /5;

            // Check Center
            HotZoneSpec Center = new HotZoneSpec("Center", X, m_Corridor.Rectangle.Y, m_Corridor.Rectangle.Width , m_Corridor.Rectangle.Height, m_Corridor.MinZ, m_Corridor.MaxZ);
            // Zero hits means clear; the centre of the band is returned, not its left edge.
            if (CheckCorridor(Center, imageFrame)==0)
                return X + HalfWidth;

            // At each offset the left candidate is tried before the right, so ties go left.
            while (Loops-- > 0)
            {
                // Check Left
                HotZoneSpec Left = new HotZoneSpec("Left", XLeft, m_Corridor.Rectangle.Y, m_Corridor.Rectangle.Width, m_Corridor.Rectangle.Height, m_Corridor.MinZ, m_Corridor.MaxZ);
                if (CheckCorridor(Left, imageFrame) == 0)
                    return XLeft + HalfWidth;

                // Check Right
                HotZoneSpec Right = new HotZoneSpec("Right", XRight, m_Corridor.Rectangle.Y, m_Corridor.Rectangle.Width , m_Corridor.Rectangle.Height, m_Corridor.MinZ, m_Corridor.MaxZ);
                if (CheckCorridor(Right, imageFrame) == 0)
                    return XRight + HalfWidth;

                XLeft -= 5;
                XRight += 5;
            }
            
            return null;    // No clear corridor found

        }

        public HotZoneSpec Corridor
        {
            get { return m_Corridor; }
        }

        private double CheckCorridor(HotZoneSpec corridor, ImageFrame imageFrame)
        {

            // Get image frame dimensions
            int depthHeight = imageFrame.Image.Height;
            int depthWidth = imageFrame.Image.Width;

            // Grab entire depth frame
            byte[] depthFrame = imageFrame.Image.Bits;
            int frameCounter = 0;

            // Loop through all depth data
            for (int depthY = 0; depthY < depthHeight; depthY++)
            {

                for (int depthX = 0; depthX < depthWidth; depthX++)
                {
                    
                    // Calculate depth info from two bytes
                    int depthInfo = GetDistance(depthFrame[frameCounter], depthFrame[frameCounter + 1]);

                    bool hit = false;
                    if (corridor.Contains(depthX, depthY, depthInfo))
                        hit = true;

                    // Grabs data as it is process
                    if (Scan != null && hit==true)
                        Scan(new ScanResult() { X = depthX, Y = depthY, Distance = depthInfo, Hit = hit,
                                                ImageFrameWidth = imageFrame.Image.Width, ImageFrameHeight = imageFrame.Image.Height });


                    // Needs Bits to hold at least 2 * width * height bytes.
                    frameCounter+=2;
                }
            }

            // Read after every pixel has gone through Contains; Process treats 0 as a clear
            // corridor.
            return corridor.HitPercent;

        }

        private void CallbackAllDepthData(ImageFrame imageFrame)
        {

            // Get image frame dimensions
            int depthHeight = imageFrame.Image.Height;
            int depthWidth = imageFrame.Image.Width;

            // Grab entire depth frame
            byte[] depthFrame = imageFrame.Image.Bits;
            int frameCounter = 0;

            // Loop through all depth data
            for (int depthY = 0; depthY < depthHeight; depthY++)
            {

                for (int depthX = 0; depthX < depthWidth; depthX++)
                {
                    
                    // Calculate depth info from two bytes
                    int depthInfo = GetDistance(depthFrame[frameCounter], depthFrame[frameCounter + 1]);

                    // Grabs data as it is process
                    Scan(new ScanResult() { X = depthX, Y = depthY, Distance = depthInfo, Hit = false,
                                            ImageFrameWidth = imageFrame.Image.Width, ImageFrameHeight = imageFrame.Image.Height });

                    frameCounter+=2;
                }
            }

        }
        #endregion

        #region Utility

        /// Grabs actual distance from this raw value
        private int GetDistance(byte firstFrame, byte secondFrame)
        {
            // Two bytes per pixel with the low byte first. Shift binds tighter than OR. Example:
            // 0x10, 0x02 gives 0x0210 = 528.
            int realDepth = (firstFrame | secondFrame << 8);
            return realDepth;
        }

        #endregion

    }
}
