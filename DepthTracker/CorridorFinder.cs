/*
 * Searches a depth frame for a window with no pixel inside the corridor's depth range, and returns
 * the x at the middle of the first such window. Process makes fresh zones with the stored
 * corridor's shape. The first is centered at x = 40, and later ones alternate left and right in
 * steps of 5. CheckCorridor gives each zone's hit percentage. Scan subscribers first get every
 * pixel with Hit false, then the in-range pixels of each zone tried.
 */
using System;


using System.Linq;


using System.Windows;



using Microsoft.Research.Kinect.Nui;



namespace DepthTracker {
    public class CorridorFinder {



        /// <summary>
        /// Template for every candidate: only its width, height, y and depth range are reused; its
        /// x of 0 and its counters are not.
        /// </summary>
        HotZoneSpec m_Corridor;



        public delegate void ScanHandler(ObstacleDetector.ScanResult result);

        public event ScanHandler Scan;





        public CorridorFinder(double y, double width, double height, double minZ, double maxZ) {

            m_Corridor = new HotZoneSpec("Corridor", 0, y, width, height, minZ, maxZ); 

        }





        /// <summary>
        /// Returns the center x of the first empty candidate, or -1 if none is empty. With a width
        /// of 20, half is 10 and the center zone starts at 30, giving 40 if it is empty. Next come
        /// starts 25 and 35 (giving 35 or 45), then 20 and 40, and so on. There are six rounds,
        /// since offsetDelta is 30 / 5 = 6, and the last left start is 0.
        /// </summary>
        public double Process(ImageFrame imageFrame) {

            //Call CallbackAllDepthData optionally

            if (Scan != null) {

                CallbackAllDepthData(imageFrame);

            }



            double halfCorridorZoneWidth = m_Corridor.Rectangle.Width / 2;

            double firstPos = 40 - halfCorridorZoneWidth;

            double leftPos = firstPos - 5;

            double rightPos = firstPos + 5;

            // Counts rounds: a fractional value such as 6.4 gives seven rounds, and the last left
            // start falls below 0.
            double offsetDelta = firstPos / 5;





            HotZoneSpec centerZone;

            HotZoneSpec leftZone;

            HotZoneSpec rightZone;



            // Each candidate is new so its counters start at zero; Contains adds to them, so a
            // reused zone would carry counts over.
            centerZone = new HotZoneSpec("Center", firstPos, m_Corridor.Rectangle.Y, m_Corridor.Rectangle.Width, m_Corridor.Rectangle.Height, m_Corridor.MinZ, m_Corridor.MaxZ);

            // Only an exact zero counts as free; pixels with depth 0 are counted as missing, not
            // hits, so they never block a candidate.
            if (CheckCorridor(centerZone, imageFrame) == 0) {

                return firstPos + halfCorridorZoneWidth;

            }



            while (offsetDelta > 0) {



                //left

                leftZone = new HotZoneSpec("Left", leftPos, m_Corridor.Rectangle.Y, m_Corridor.Rectangle.Width, m_Corridor.Rectangle.Height, m_Corridor.MinZ, m_Corridor.MaxZ);

                if (CheckCorridor(leftZone, imageFrame) == 0) {

                    return leftPos + halfCorridorZoneWidth;

                }



                //right

                rightZone = new HotZoneSpec("Right", rightPos, m_Corridor.Rectangle.Y, m_Corridor.Rectangle.Width, m_Corridor.Rectangle.Height, m_Corridor.MinZ, m_Corridor.MaxZ);

                if (CheckCorridor(rightZone, imageFrame) == 0) {

                    return rightPos + halfCorridorZoneWidth;

                }



                leftPos -= 5;

                rightPos += 5;

                offsetDelta--;

            }



            return -1;



        }



        public HotZoneSpec Corridor {

            get { return m_Corridor; }

        }







        /// <summary>
        /// Passes every pixel, row by row at two bytes each, to the zone's Contains so its counters
        /// fill, then reads HitPercent.
        /// </summary>
        private double CheckCorridor(HotZoneSpec corridor, ImageFrame imageFrame) {

            int height = imageFrame.Image.Height;

            int width = imageFrame.Image.Width;

            byte[] bits = imageFrame.Image.Bits;



            int dataIndex = 0;



            for (int y = 0; y < height; y++) {

                for (int x = 0; x < width; x++) {

                    int distance = GetDistance(bits[dataIndex], bits[dataIndex + 1]);



                    bool hit = false;



                    if (corridor.Contains(x, y, distance)) {

                        hit = true;

                    }



                    if (Scan != null && hit) {

                        ObstacleDetector.ScanResult scanResult = new ObstacleDetector.ScanResult

                        {

                            X = x,

                            Y = y,

                            Distance = distance,

                            Hit = hit,

                            ImageFrameWidth = imageFrame.Image.Width,

                            ImageFrameHeight = imageFrame.Image.Height

                        };



                        Scan(scanResult);

                    }



                    dataIndex += 2;



                }



            }



            return corridor.HitPercent;



        }







        /// <summary>
        /// Invokes Scan without a null check, so it relies on Process calling it only when there is
        /// a subscriber.
        /// </summary>
        private void CallbackAllDepthData(ImageFrame imageFrame) {

            int height = imageFrame.Image.Height;

            int width = imageFrame.Image.Width;

            byte[] bits = imageFrame.Image.Bits;



            int dataIndex = 0;



            for (int y = 0; y < height; y++) {

                for (int x = 0; x < width; x++) {

                    int distance = GetDistance(bits[dataIndex], bits[dataIndex + 1]);



                    bool hit = false;



                    ObstacleDetector.ScanResult scanResult = new ObstacleDetector.ScanResult

                    {

                        X = x,

                        Y = y,

                        Distance = distance,

                        Hit = hit,

                        ImageFrameWidth = imageFrame.Image.Width,

                        ImageFrameHeight = imageFrame.Image.Height

                    };



                    Scan(scanResult);





                    dataIndex += 2;



                }



            }



        }





        /// <summary>
        /// &lt;&lt; binds tighter than |, so the second byte is the high one: bytes 0x10 and 0x02
        /// give 0x0210 = 528.
        /// </summary>
        private int GetDistance(byte firstFrame, byte secondFrame) {

            int distance = firstFrame | secondFrame << 8;



            return distance;

        }





    }



}
