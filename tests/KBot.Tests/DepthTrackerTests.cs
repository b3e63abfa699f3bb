using System.Collections.Generic;
using System.Linq;
using DepthTracker;
using Microsoft.Research.Kinect.Nui;
using Xunit;

namespace KBot.Tests
{
    /// <summary>DepthTracker's detectors, set up as its MainWindow sets them up.</summary>
    public class DepthTrackerTests
    {
        // MainWindow.SetupCorridorFinder, Using zoom off.
        private static CorridorFinder NewCorridorFinder()
        {
            // These are the arguments MainWindow uses with zoom off, and the expected columns
            // depend on all five.
            return new CorridorFinder(20, 30, 40, 800, 850);
        }

        // MainWindow.SetupObstacleDetector.
        private static ObstacleDetector NewObstacleDetector()
        {
            ObstacleDetector detector = new ObstacleDetector();
            // The arguments are name, left, top, width, height and a depth band. Area bounds are
            // inclusive, so Left covers columns 0..15 and rows 25..45.
            detector.AddHotZone("Left", 0, 25, 15, 20, 900, 1400);
            detector.AddHotZone("CenterLeft", 15, 25, 25, 25, 800, 1000);
            detector.AddHotZone("CenterRight", 40, 25, 25, 25, 800, 1000);
            detector.AddHotZone("Right", 65, 25, 15, 20, 900, 1400);
            return detector;
        }

        [Theory]
        [InlineData(-1, 40)]   // nothing in the way: the middle
        [InlineData(50, 30)]   // obstacle right of the middle: found to the left
        [InlineData(35, 55)]   // obstacle left of the middle: found to the right
        public void CorridorFinder_ReturnsCentreColumnOfTheClearCorridor(int obstacleColumn, double expected)
        {
            // The background is 2000 mm, and obstacles are single pixels at 820 mm on row 30.
            ImageFrame frame = Frames.Depth(2000);
            if (obstacleColumn >= 0)
                Frames.SetDepth(frame, obstacleColumn, 30, 820);

            // With nothing in the way, the 80-column frame gives column 40. One obstacle pixel
            // moves the centre to 30 or 55.
            Assert.Equal(expected, NewCorridorFinder().Process(frame));
        }

        [Fact]
        public void CorridorFinder_NoClearCorridor_ReturnsMinusOneAndReportsTheHits()
        {
            ImageFrame frame = Frames.Depth(2000);
            // A wall across all 80 columns of row 30 leaves no clear corridor.
            for (int x = 0; x < 80; x++)
                Frames.SetDepth(frame, x, 30, 820);
            // A zero reading on another row is reported with Distance 0 but never as a hit.
            Frames.SetDepth(frame, 10, 50, 0);
            CorridorFinder finder = NewCorridorFinder();
            List<ObstacleDetector.ScanResult> scans = new List<ObstacleDetector.ScanResult>();
            finder.Scan += scans.Add;

            Assert.Equal(-1, finder.Process(frame));

            // Every pixel is reported once as it is read, then each hit inside a corridor tried.
            Assert.Equal(80 * 60, scans.Count(s => !s.Hit));
            Assert.Equal(0, scans.Single(s => s.X == 10 && s.Y == 50).Distance);
            Assert.Contains(scans, s => s.Hit);
            Assert.All(scans.Where(s => s.Hit), s => Assert.Equal(30, s.Y));
            Assert.All(scans.Where(s => s.Hit), s => Assert.Equal(820, s.Distance));
        }

        [Fact]
        public void ObstacleDetector_ReturnsExactlyTheZonesHit()
        {
            ImageFrame frame = Frames.Depth(2000);
            Frames.SetDepth(frame, 5, 30, 1000);    // Left only (900..1400)
            Frames.SetDepth(frame, 6, 30, 1000);
            // Column 40 lies in both CenterLeft (15..40) and CenterRight (40..65). It is one Scan
            // hit but is counted in both zones.
            Frames.SetDepth(frame, 40, 30, 900);    // CenterLeft and CenterRight share column 40 (800..1000)
            ObstacleDetector detector = NewObstacleDetector();
            detector.Process(frame);                // the counts start again with each frame
            List<ObstacleDetector.ScanResult> hits = new List<ObstacleDetector.ScanResult>();
            detector.Scan += r => { if (r.Hit) hits.Add(r); };

            List<HotZoneSpec> zones = detector.Process(frame);

            // Only zones with hits come back, in the order they were added.
            Assert.Equal(new[] { "Left", "CenterLeft", "CenterRight" }, zones.Select(z => z.Name));
            Assert.Equal(new[] { 5.0, 6.0, 40.0 }, hits.Select(h => h.X));
            // hits over the zone's area, (15 + 1) x (20 + 1) and (25 + 1) x (25 + 1)
            double[] percents = { 2.0 / 336 * 100, 1.0 / 676 * 100, 1.0 / 676 * 100, 0 };
            Assert.Equal(percents.Take(3), zones.Select(z => z.HitPercent));
            // HotZones keeps every zone, including Right at 0 percent.
            Assert.Equal(percents, detector.HotZones.Select(z => z.HitPercent));
        }

        [Fact]
        public void ObstacleDetector_NoReadingOrOutOfRange_IsNoHit()
        {
            // 0 everywhere means no reading, which never counts as a hit.
            ImageFrame frame = Frames.Depth(0);
            // A depth counts only strictly between a zone's two bounds.
            Frames.SetDepth(frame, 5, 30, 1400);    // Left's upper bound is not inside
            Frames.SetDepth(frame, 20, 30, 800);    // CenterLeft's lower bound is not inside
            Frames.SetDepth(frame, 70, 30, 3000);   // beyond Right
            ObstacleDetector detector = NewObstacleDetector();
            int hits = 0;
            detector.Scan += r => { if (r.Hit) hits++; };

            Assert.Empty(detector.Process(frame));
            Assert.Equal(0, hits);
        }
    }
}
