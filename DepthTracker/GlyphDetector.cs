/*
 * Finds square glyph markers in a color camera frame and reports each recognized one as a named
 * rectangle. Glyph patterns are registered first as strings, which are turned into grid bytes for
 * the recognizer's database. Process then turns the frame into a mirrored bitmap and runs the
 * recognizer. It keeps only candidates that matched a registered glyph, each with its bounding box
 * and a percentage confidence.
 */
using System;
using System.Collections.Generic;
using Microsoft.Research.Kinect.Nui;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using AForge.Vision.GlyphRecognition;
using AForge.Math.Geometry;
using AForge;

namespace DepthTracker
{
    public class GlyphDetector
    {
        //////////////////////////////////////////////////////////////////////
        // Private Members
        //////////////////////////////////////////////////////////////////////
        GlyphRecognizer m_Recognizer;


        public GlyphDetector(int size)
        {
            // The recognizer and its database share one grid size, so every glyph added later must
            // describe exactly size×size cells.
            m_Recognizer = new GlyphRecognizer(size);
            m_Recognizer.GlyphDatabase = new GlyphDatabase(size);
        }

        public void AddGlyph(string name, string data)
        {
            Glyph g = new Glyph(name, GlyphDataFromString(data, m_Recognizer.GlyphSize));
            m_Recognizer.GlyphDatabase.Add(g);
        }

        public List<HotZoneSpec> Process(ImageFrame imageFrame) 
        {
            // Convert the PImage Frame to Bitmap
            Bitmap bitmap = PImageToBitmap(imageFrame.Image);
            // The image is mirrored horizontally before recognition, so the returned X coordinates
            // are measured in the flipped image.
            bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        
            // Search for the glyphs in the Bitmap image
            List<ExtractedGlyphData> extractedGlyphs = m_Recognizer.FindGlyphs(bitmap);
            bitmap.Dispose();

            List<HotZoneSpec> resultList = new List<HotZoneSpec>();
            foreach (var g in extractedGlyphs)
            {
                // Candidates whose pattern matched nothing in the database are skipped, so the
                // result can be shorter than extractedGlyphs or empty.
                if (g.RecognizedGlyph == null)
                    continue;   // a square matching no glyph of the database
                // get bounding rectangle of the glyph
                IntPoint min, max;
                PointsCloud.GetBoundingRectangle(g.Quadrilateral, out min, out max);
                HotZoneSpec hotZone = new HotZoneSpec(g.RecognizedGlyph.Name, min.X, min.Y, max.X - min.X, max.Y - min.Y, 0, 0);
                // The recognizer's confidence is scaled to a whole percentage, for example 0.873
                // becomes 87.
                hotZone.Confidence = Math.Round(g.Confidence * 100.0, 0);

                resultList.Add(hotZone); 
            }
            return resultList;
        }


        //////////////////////////////////////////////////////////////////////
        // Implimentation
        //////////////////////////////////////////////////////////////////////
        private Bitmap PImageToBitmap(PlanarImage PImage)
        {
            Bitmap bmap = new Bitmap(
                PImage.Width,
                PImage.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            BitmapData bmapdata = bmap.LockBits(
                new Rectangle(0, 0, PImage.Width, PImage.Height),
                ImageLockMode.WriteOnly,
                bmap.PixelFormat);

            IntPtr ptr = bmapdata.Scan0;

            // Copies Width*BytesPerPixel*Height bytes in one block, for example 640*4*480 =
            // 1,228,800 bytes for a 640x480 frame with 4 bytes per pixel.
            Marshal.Copy(PImage.Bits, 0, ptr, PImage.Width * PImage.BytesPerPixel * PImage.Height);

            bmap.UnlockBits(bmapdata);

            return bmap;
        }

        private byte[,] GlyphDataFromString(string glyphStrData, int glyphSize) 
        {
            byte[,] glyphData = new byte[glyphSize, glyphSize];

            for (int y = 0, i = 0; y < glyphSize; y++)
            {
                for (int x = 0; x < glyphSize; x++, i++)
                {
                    // Reads the string row by row, where '0' gives 0 and any other character gives
                    // 1. A string shorter than glyphSize*glyphSize throws
                    // IndexOutOfRangeException, and extra characters are ignored.
                    glyphData[y, x] = (byte)((glyphStrData[i] == '0') ? 0 : 1);
                }
            }
            return glyphData;
        }
    }
}
