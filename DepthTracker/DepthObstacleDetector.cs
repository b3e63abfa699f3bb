/*
 * Tests every pixel of a depth frame against a set of named rectangular zones, each with a depth
 * range, and reports which zones got at least one in-range pixel. ObstacleDetector owns the zone
 * list. Each Process call resets the zones' counters, scans the frame row by row and raises Scan
 * for every pixel. HotZoneSpec does the per-pixel test and keeps the hit and missing counts, from
 * which its percentages are read after Process returns.
 */
using System;

using System.Collections.Generic;

using System.Linq;


using System.Windows;



using Microsoft.Research.Kinect.Nui;





namespace DepthTracker {
    public class ObstacleDetector {



        /// <summary>
        /// Per-pixel event payload; Hit is true when the pixel fell inside any zone's rectangle and
        /// depth range.
        /// </summary>
        public struct ScanResult {

            public double X;

            public double Y;

            public double ImageFrameWidth;

            public double ImageFrameHeight;

            public bool Hit;

            public double Distance { get; set; }

        }

        public delegate void ScanHandler(ScanResult result);

        public event ScanHandler Scan;



        List<HotZoneSpec> m_HotZones;



        public ObstacleDetector() {

            m_HotZones = new List<HotZoneSpec>();

        }



        /// <summary>
        /// Names are not checked for uniqueness, so several zones may share one.
        /// </summary>
        public HotZoneSpec AddHotZone(string name, double x, double y, double width, double height, double minZ, double maxZ) {

            HotZoneSpec hotZoneSpec = new HotZoneSpec(name, x, y, width, height, minZ, maxZ);

            m_HotZones.Add(hotZoneSpec);



            return hotZoneSpec;

        }



        /// <summary>
        /// Removes every zone with that name, not just the first.
        /// </summary>
        public void RemoveHotZone(string name) {



            m_HotZones.RemoveAll(hotZoneSpec => hotZoneSpec.Name == name);



        }



        /// <summary>
        /// Returns each zone with at least one hit, once, in order of its first hit pixel; zone
        /// counters stay readable until the next call.
        /// </summary>
        public List<HotZoneSpec> Process(ImageFrame imageFrame) {



            List<HotZoneSpec> hotZoneSpec = new List<HotZoneSpec>();



            // Needed because Contains adds to the counters on every call; without the reset,
            // percentages would pile up across frames.
            foreach (HotZoneSpec zone in m_HotZones)

                zone.ResetCounters();



            int height = imageFrame.Image.Height;

            int width = imageFrame.Image.Width;

            byte[] bits = imageFrame.Image.Bits;



            int dataIndex = 0;



            for (int y = 0; y < height; y++) {

                for (int x = 0; x < width; x++) {

                    int distance = GetDistance(bits[dataIndex], bits[dataIndex + 1]);



                    bool hit = false;



                    // Every zone is tested even after an earlier zone hits, so each zone's
                    // counters see all pixels in its rectangle.
                    foreach (HotZoneSpec zone in m_HotZones) {

                        if (zone.Contains(x, y, distance)) {

                            hit = true;

                            // This compares by reference, since HotZoneSpec defines no equality of
                            // its own.
                            if (!hotZoneSpec.Contains(zone))

                                hotZoneSpec.Add(zone);

                        }

                    }



                    if (Scan != null) {

                        ScanResult scanResult = new ScanResult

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



            return hotZoneSpec; // return the hot zones that produced a positive result

        }



        public List<HotZoneSpec> HotZones {

            get { return m_HotZones; }

        }



        private int GetDistance(byte firstFrame, byte secondFrame) {

            int distance = firstFrame | secondFrame << 8;



            return distance;

        }



    }



    public class HotZoneSpec {



        string m_Name;

        Rect m_Rectangle;

        double m_MinZ;

        double m_MaxZ;

        double m_Area;

        double m_HitCount;

        double m_MissingCount;

        double m_Confidence;



        public HotZoneSpec(string name, double x, double y, double width, double height, double minZ, double maxZ) {

            m_Name = name;

            m_Rectangle = new Rect(x, y, width, height);

            m_MinZ = minZ;

            m_MaxZ = maxZ;



            // Rect.Contains includes its edges, so width 20 and height 10 cover 21 by 11 integer
            // pixels, an area of 231.
            m_Area = (width + 1) * (height + 1); // +1 because the screen width is 320 but data indexes at 0 so last pixel is 319

            m_HitCount = 0;

            m_MissingCount = 0;

            // Only stored and exposed; nothing in this class reads it.
            m_Confidence = 1;

        }



        /// <summary>
        /// Counts as a side effect. A pixel in the rectangle with depth 0 adds to the missing
        /// count. One strictly between MinZ and MaxZ adds a hit. A pixel at either bound is not
        /// counted.
        /// </summary>
        public bool Contains(double x, double y, double depth) {

            if (m_Rectangle.Contains(x, y)) {

                if (depth == 0) {

                    m_MissingCount++;

                    return false;

                }



                if (depth > m_MinZ && depth < m_MaxZ) {

                    m_HitCount++;

                    return true;

                }

            }



            return false;

        }



        public void ResetCounters() {

            m_HitCount = 0;

            m_MissingCount = 0;

        }





        public string Name {

            get { return m_Name; }

        }



        /// <summary>
        /// With 33 hits in an area of 231 this gives about 14.3.
        /// </summary>
        public double HitPercent {

            get { return (m_HitCount / m_Area) * 100; }

        }



        public double MissingPercent {

            get { return (m_MissingCount / m_Area) * 100; }

        }



        public double Confidence {

            get { return m_Confidence; }

            set { m_Confidence = value; }

        }



        public Rect Rectangle {

            get { return m_Rectangle; }

        }

        public double MinZ {

            get { return m_MinZ; }

        }

        public double MaxZ {

            get { return m_MaxZ; }

        }



    }



}
