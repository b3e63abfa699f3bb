/*
 * Draws one white colour frame with two registered glyphs and one unregistered glyph, then checks
 * that both glyph detectors return only the registered two, left one first, with their boxes. The
 * KSeeM1 tests also pass a camera angle and an optional depth frame, checking bearings from the
 * camera and from the robot, and the distance read at each glyph's centre.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Research.Kinect.Nui;
using Xunit;

namespace KBot.Tests
{
    /// <summary>The glyph detectors of DepthTracker and KSeeM1, set up as their windows set them up.</summary>
    public class GlyphTests
    {
        /// <summary>
        /// Each pattern is 25 characters read row by row as a 5 by 5 grid, '0' a dark cell; Unknown
        /// is never registered, so it must not be reported.
        /// </summary>
        private const string U = "0000001110010000111000000";
        private const string T = "0000001110001000010000000";
        private const string Unknown = "0000001010001000101000000";

        /// <summary>U left of centre, T right of centre and an unknown glyph, as the detector sees them.</summary>
        private static ImageFrame ThreeGlyphs()
        {
            // Each glyph is 100 pixels square in 20-pixel cells; U and T share the row at top 190
            // and the unknown glyph sits above, at top 20.
            ImageFrame frame = Frames.Colour();
            Frames.DrawGlyph(frame, U, 110, 190);
            Frames.DrawGlyph(frame, T, 430, 190);
            Frames.DrawGlyph(frame, Unknown, 270, 20);
            return frame;
        }

        private static KSeeM1.GlyphDetector NewKSeeM1Detector()
        {
            // KSeeM1's MainWindow.SetupGlyphDetector
            KSeeM1.GlyphDetector detector = new KSeeM1.GlyphDetector(5, 60, 180);
            detector.AddGlyph("U", U);
            detector.AddGlyph("T", T);
            return detector;
        }

        [Fact]
        public void DepthTracker_Process_FindsTheKnownGlyphsOnly()
        {
            // DepthTracker's MainWindow.SetupGlyphDetector
            DepthTracker.GlyphDetector detector = new DepthTracker.GlyphDetector(5);
            detector.AddGlyph("U", U);
            detector.AddGlyph("T", T);

            List<DepthTracker.HotZoneSpec> glyphs = detector.Process(ThreeGlyphs());

            Assert.Equal(new[] { "U", "T" }, glyphs.Select(g => g.Name));
            // A 100-pixel glyph drawn at 110 comes back with width and height 99.
            Assert.Equal(new Rect(110, 190, 99, 99), glyphs[0].Rectangle);
            Assert.Equal(new Rect(430, 190, 99, 99), glyphs[1].Rectangle);
            // The drawn cells match the registered pattern exactly, giving confidence 100.
            Assert.Equal(100, glyphs[0].Confidence);
            // A plain white frame yields an empty list, not null.
            Assert.Empty(detector.Process(Frames.Colour()));
        }

        [Fact]
        public void KSeeM1_LocateAllGlyphs_FindsTheKnownGlyphsOnly()
        {
            KSeeM1.GlyphDetector detector = NewKSeeM1Detector();

            // A null depth frame is accepted; camera angle 90 is the centred case.
            List<KSeeM1.HotZoneSpec> glyphs = detector.LocateAllGlyphs(ThreeGlyphs(), null, 90);

            Assert.Equal(new[] { "U", "T" }, glyphs.Select(g => g.Name));
            Assert.Equal(new Rect(110, 190, 99, 99), glyphs[0].Rectangle);
            Assert.Equal(new Rect(430, 190, 99, 99), glyphs[1].Rectangle);
            Assert.Empty(detector.LocateAllGlyphs(Frames.Colour(), null, 90));
        }

        [Theory]
        [InlineData(90, 15, -15)]
        [InlineData(60, 45, 15)]
        public void KSeeM1_Bearings_FollowTheGlyphAndTheCamera(double camera, double robotU, double robotT)
        {
            // The camera bearings stay -15 and 15 at any camera angle; the robot bearing is 90
            // minus the camera angle minus the camera bearing, so at 60 U gives 30 + 15 = 45 and T
            // gives 30 - 15 = 15.
            List<KSeeM1.HotZoneSpec> glyphs = NewKSeeM1Detector().LocateAllGlyphs(ThreeGlyphs(), null, camera);

            Assert.Equal(new[] { -15.0, 15.0 }, glyphs.Select(g => g.CameraBearing));
            Assert.Equal(new[] { robotU, robotT }, glyphs.Select(g => g.RobotBearing));
        }

        [Fact]
        public void KSeeM1_Distance_IsTheDepthAtTheGlyphCentre()
        {
            ImageFrame depth = Frames.Depth(2000);
            // U's centre (159.5, 239.5) in the mirrored picture is (480, 239) in the camera's, (60, 29) in the 80x60 frame
            Frames.SetDepth(depth, 60, 29, 1234);
            KSeeM1.GlyphDetector detector = NewKSeeM1Detector();

            List<KSeeM1.HotZoneSpec> glyphs = detector.LocateAllGlyphs(ThreeGlyphs(), depth, 90);

            // T's centre keeps the fill depth 2000; without a depth frame every distance is 0.
            Assert.Equal(new[] { 1234.0, 2000.0 }, glyphs.Select(g => g.Distance));
            Assert.All(detector.LocateAllGlyphs(ThreeGlyphs(), null, 90), g => Assert.Equal(0, g.Distance));
        }

        [Fact]
        public void KSeeM1_LocateGlyph_ByName()
        {
            KSeeM1.GlyphDetector detector = NewKSeeM1Detector();
            List<KSeeM1.HotZoneSpec> glyphs = detector.LocateAllGlyphs(ThreeGlyphs(), null, 90);

            // One overload searches a list already found and the other runs detection on a frame;
            // each returns null when the name is absent, including a name never registered.
            Assert.Equal(430, detector.LocateGlyph("T", glyphs).Value.Rectangle.X);
            Assert.Null(detector.LocateGlyph("T", detector.LocateAllGlyphs(Frames.Colour(), null, 90)));
            Assert.Equal(110, detector.LocateGlyph("U", ThreeGlyphs(), null, 90).Value.Rectangle.X);
            Assert.Null(detector.LocateGlyph("X", ThreeGlyphs(), null, 90));
        }
    }
}
