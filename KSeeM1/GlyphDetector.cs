/*
 * Finds known square glyphs in a color camera frame and turns each recognized one into a
 * HotZoneSpec holding its bounding box, a rounded confidence percentage, a bearing from the image
 * center and, when a depth frame is given, a raw depth reading at its center. AddGlyph must fill
 * the recognizer's database before LocateAllGlyphs can name anything. LocateAllGlyphs mirrors the
 * frame, runs recognition and derives bearings from the constructor's field of view.
 */
using System;
using System.Collections.Generic;

using Microsoft.Research.Kinect.Nui;

using AForge.Vision.GlyphRecognition;
using System.Runtime.InteropServices;
using AForge;

namespace KSeeM1 {
	public class GlyphDetector {
		GlyphRecognizer m_Recognizer;
		double m_FOV;
		double m_RobotOffset;

		public GlyphDetector(int glyphSize, int FieldOfView, int CameraScanWidth) {
			m_Recognizer = new GlyphRecognizer(glyphSize);
			m_Recognizer.GlyphDatabase = new GlyphDatabase(glyphSize);

			m_FOV = FieldOfView;
			// Integer division: a scan width of 181 gives 90, not 90.5.
			m_RobotOffset = CameraScanWidth / 2;
		}

		/// <summary>
		/// glyphData needs at least glyphSize squared characters, read row by row; '0' gives 0 and
		/// any other character gives 1.
		/// </summary>
		public void AddGlyph(String glyphName, String glyphData) {
			Glyph glyph = new Glyph(glyphName, GlyphDataFromString(glyphData, m_Recognizer.GlyphSize));
			m_Recognizer.GlyphDatabase.Add(glyph);
		}

		/// <summary>
		/// Searches an already computed list rather than a frame, returning the first exact name
		/// match or null.
		/// </summary>
		public HotZoneSpec? LocateGlyph(String glyphName, List<HotZoneSpec> glyphHotzones) {
			foreach (HotZoneSpec glyphHotzone in glyphHotzones) {
				if (glyphHotzone.Name == glyphName) {
					return glyphHotzone;
				}
			}

			return null;
		}

		public HotZoneSpec? LocateGlyph(String glyphName, ImageFrame imageColor, ImageFrame imageDepth, double positionCamera) {
			List<HotZoneSpec> glyphs = LocateAllGlyphs(imageColor, imageDepth, positionCamera);

			foreach (HotZoneSpec hz in glyphs) {
				if (hz.Name == glyphName) {
					return hz;
				}
			}

			return null;
		}

		public List<HotZoneSpec> LocateAllGlyphs(ImageFrame imageColor, ImageFrame imageDepth, double positionCamera) {
			// Convert PImage to Bitmap
			System.Drawing.Bitmap videoBitmap = PImageToBitmap(imageColor.Image);
			// Mirrors the frame horizontally before recognition, so every rectangle, center and
			// bearing below is in mirrored coordinates.
			videoBitmap.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);


			List<ExtractedGlyphData> glyphsData = m_Recognizer.FindGlyphs(videoBitmap);
			videoBitmap.Dispose();
			List<HotZoneSpec> glyphs = new List<HotZoneSpec>();
			foreach (ExtractedGlyphData glyphData in glyphsData) {
				IntPoint minXY, maxXY;

				AForge.Math.Geometry.PointsCloud.GetBoundingRectangle(glyphData.Quadrilateral, out minXY, out maxXY);
				if (glyphData.RecognizedGlyph != null) {
					HotZoneSpec hz = new HotZoneSpec(glyphData.RecognizedGlyph.Name, minXY.X, minXY.Y,
						maxXY.X - minXY.X, maxXY.Y - minXY.Y, 0, 0);
					// Scales the recognizer confidence to a whole percentage, e.g. 0.874 becomes
					// 87.
					hz.Confidence = Math.Round(glyphData.Confidence * 100, 0);
					hz.CameraBearing = ComputeCameraBearing(hz, imageColor.Image.Width);

					// Example: an offset of 90, a camera position of 90 and a camera bearing of 14
					// give 90 - 104 = -14.
					hz.RobotBearing = m_RobotOffset - (positionCamera + hz.CameraBearing);
					if (imageDepth != null)
						hz.Distance = GetHotzoneDepth(hz, imageColor, imageDepth);
					glyphs.Add(hz);
				}
			}

			return glyphs;
		}

		private double GetHotzoneDepth(HotZoneSpec hz, ImageFrame imageColor, ImageFrame imageDepth) {

			// Ratio of color to depth resolution, e.g. 640 / 320 = 2, used to scale color
			// coordinates down to depth pixels.
			int pixelStep = imageColor.Image.Width / imageDepth.Image.Width;

			int x = (imageColor.Image.Width - 1 - (int)hz.Center.X) / pixelStep;    // hz is in the mirrored picture, the depth frame is not
			int y = ((int)hz.Center.Y) / pixelStep;

			// Grab Depth Value
			int heightOffset = (y * imageDepth.Image.Width);
			// Each depth pixel takes two bytes, so the byte offset is twice the pixel index.
			int offset = ((x + heightOffset) * 2);

			return GetDistance(imageDepth.Image.Bits[offset], imageDepth.Image.Bits[offset + 1]);
		}

		private int GetDistance(byte firstFrame, byte secondFrame) {
#pragma warning disable 675
			// Shift binds tighter than OR, so the second byte is the high byte: 0x34 and 0x12 give
			// 0x1234.
			int distance = firstFrame | secondFrame << 8;
#pragma warning restore 675
			return distance;
		}

		private double ComputeCameraBearing(HotZoneSpec hz, int imageFrameWidth) {
			double hzCenterX = hz.Rectangle.X + (hz.Rectangle.Width / 2);
			double imageCenterX = imageFrameWidth / 2;

			// Scales the offset from center to half the field of view: width 640, center 480 and
			// FOV 57 give 28.5 * (160 / 320) = 14.25, rounded to 14.
			return Math.Round((m_FOV / 2) * ((hzCenterX - imageCenterX) / imageCenterX), 0);
		}

		private System.Drawing.Bitmap PImageToBitmap(PlanarImage PImage) {
			System.Drawing.Bitmap bmap = new System.Drawing.Bitmap(
				PImage.Width,
				PImage.Height,
				System.Drawing.Imaging.PixelFormat.Format32bppRgb
			);
			System.Drawing.Imaging.BitmapData bmapdata = bmap.LockBits(
				new System.Drawing.Rectangle(0, 0, PImage.Width, PImage.Height),
				System.Drawing.Imaging.ImageLockMode.WriteOnly,
				bmap.PixelFormat
			);
			IntPtr ptr = bmapdata.Scan0;
			Marshal.Copy(PImage.Bits, 0, ptr, PImage.Width * PImage.BytesPerPixel * PImage.Height);
			bmap.UnlockBits(bmapdata);

			return bmap;
		}

		private byte[,] GlyphDataFromString(String glyphStrData, int glyphSize) {
			// Convert glyph String to BW glyphData
			byte[,] glyphData = new byte[glyphSize, glyphSize];

			for (int y = 0, i = 0; y < glyphSize; y++) {
				for (int x = 0; x < glyphSize; x++, i++) {
					glyphData[y, x] = glyphStrData[i] == '0' ? (byte)0x00 : (byte)0x01;
				}
			}

			return glyphData;
		}
	}
}
