/*
 * Shows a Kinect sensor's color and depth streams and draws navigation overlays on each. Loading
 * the window opens the sensor and selects corridor mode, which builds the corridor finder and
 * glyph detector, and only then subscribes the frame handlers. Each depth frame gets a fresh BGR
 * buffer that the Scan callback of the obstacle detector or corridor finder paints pixel by pixel
 * before it is shown. Each color frame is searched for glyphs, which are drawn with a bearing
 * line. Window bounds and camera tilt persist in application settings, and the frame rate of the
 * selected tab is counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Research.Kinect.Nui;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Diagnostics;

using Coding4Fun.Kinect.Wpf;

namespace DepthTracker
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //////////////////////////////////////////////////////////////////////
        // Private Types
        //////////////////////////////////////////////////////////////////////
        private enum ScanMode
        {
            None,
            Obstacle,
            Corridor
        }

        //////////////////////////////////////////////////////////////////////
        // Private Constants
        //////////////////////////////////////////////////////////////////////
        private const float MinDepthDistance = 800;
        /// <summary>
        /// Depths from 800 to 4000 map to grey levels, so the offset range is 3200.
        /// </summary>
        private const float MaxDepthDistance = 4000;
        private const float MaxDepthDistanceOffset = MaxDepthDistance - MinDepthDistance;
 
        //////////////////////////////////////////////////////////////////////
        // Private Members
        //////////////////////////////////////////////////////////////////////
        private Runtime m_NUI;
        /// <summary>
        /// Selects the longer corridor distance the next time the corridor finder is built.
        /// </summary>
        private bool m_UsingZoom = false;
        private ObstacleDetector m_ObstacleDetector;
        private CorridorFinder m_CorridorFinder;
        private GlyphDetector m_GlyphDetector;
        private ScanMode m_Mode = ScanMode.Corridor;
        private int totalFrames = 0;
        private int lastFrames = 0;
        /// <summary>
        /// MaxValue keeps DisplayFrameRate from reporting until Window_Loaded sets a real start
        /// time, because until then the elapsed span is negative.
        /// </summary>
        private DateTime lastTime = DateTime.MaxValue;
        /// <summary>
        /// Bgr32 pixel buffer for the depth image, reallocated on every depth frame and written by
        /// ObstacleDetectorCallback.
        /// </summary>
        private byte[] m_ColorFrame;

        public MainWindow()
        {
            InitializeComponent();
            // Saved bounds are restored when present, and any failure is swallowed so the XAML
            // size is kept.
            try
            {
                Rect r = Properties.Settings.Default.WinPosition;
                this.Top = r.Top;
                this.Left = r.Left;
                this.Height = r.Height;
                this.Width = r.Width;
            }
            catch
            {
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                m_NUI = Runtime.Kinects[0];
                // Only the first attached sensor is used. If it is missing or fails, m_NUI stays
                // null and no handler is attached.
                m_NUI.Initialize(RuntimeOptions.UseColor | RuntimeOptions.UseDepth);
            }
            catch (InvalidOperationException)
            {
                m_NUI = null;
                System.Windows.MessageBox.Show("Runtime initialization failed. Please make sure Kinect device is plugged in.");
                return;
            }

            try
            {
                m_NUI.VideoStream.Open(ImageStreamType.Video, 2, ImageResolution.Resolution640x480, ImageType.Color);
                // The depth stream is 80x60, which is the coordinate space of the hot zones, of
                // the corridor column and of the /80 canvas scale.
                m_NUI.DepthStream.Open(ImageStreamType.Depth, 2, ImageResolution.Resolution80x60, ImageType.Depth);
            }
            catch (InvalidOperationException)
            {
                System.Windows.MessageBox.Show("Failed to open stream. Please make sure to specify a supported image type and resolution.");
                return;
            }

            // Checking the radio button runs rbCorridor_Checked, which builds the corridor finder
            // and glyph detector. This must happen before the handlers below are attached, because
            // both handlers use them.
            rbCorridor.IsChecked = true;

            lastTime = DateTime.Now;

            m_NUI.DepthFrameReady += new EventHandler<ImageFrameReadyEventArgs>(nui_DepthFrameReady);
            m_NUI.VideoFrameReady += new EventHandler<ImageFrameReadyEventArgs>(nui_ColorFrameReady);
            txtStatus.Text = m_NUI.Status.ToString();

            slTilt.Value = Properties.Settings.Default.CameraAngle;
            m_NUI.NuiCamera.ElevationAngle = (int)slTilt.Value;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // RestoreBounds holds the normal-state bounds even when the window is closed maximized
            // or minimized.
            Properties.Settings.Default.WinPosition = this.RestoreBounds;
            Properties.Settings.Default.Save();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnTilt_Click(object sender, RoutedEventArgs e)
        {
            // The tilt is applied only when a sensor is open, but the slider value is saved either
            // way.
            if (m_NUI != null)
                m_NUI.NuiCamera.ElevationAngle = (int)slTilt.Value;

            Properties.Settings.Default.CameraAngle = slTilt.Value;
            Properties.Settings.Default.Save();
        }

        private void cbUsingZoom_Click(object sender, RoutedEventArgs e)
        {
            m_UsingZoom = cbUsingZoom.IsChecked.Value;
            // The flag is read only in SetupCorridorFinder, so the finder is rebuilt to apply it
            // at once. In obstacle mode it takes effect on the next switch to corridor.
            if (m_Mode == ScanMode.Corridor)
                this.SetupCorridorFinder();
        }

        private void rbCorridor_Checked(object sender, RoutedEventArgs e)
        {
            this.SetupCorridorFinder();
        }

        private void rbObstacle_Checked(object sender, RoutedEventArgs e)
        {
            this.SetupObstacleDetector();
            m_Mode = ScanMode.Obstacle;
        }

        void nui_ColorFrameReady(object sender, ImageFrameReadyEventArgs e)
        {
            imgVideo.Source = e.ImageFrame.ToBitmapSource();

            List<HotZoneSpec> glyphZones = m_GlyphDetector.Process(e.ImageFrame); 

            this.ClearCanvas(cvsVideo);

            foreach (var z in glyphZones)
            {
                // Glyph zones are in 640x480 video pixels and are drawn at half scale.
                DrawHotZone(cvsVideo, .5f, Brushes.Yellow, z);

                double X = z.Rectangle.X + (z.Rectangle.Width / 2);

                // Maps the glyph's center column onto -30..+30. For example, X = 480 gives
                // 30*(160/320) = 15, and X = 320 gives 0.
                double bearing = Math.Round(30.0 * ((X - (640 / 2)) / (640 / 2)), 0);
                DrawBearing(cvsVideo, 0.5, Brushes.Lime, X, bearing.ToString());
            }

            if (tabControl.SelectedIndex == 1)
                DisplayFrameRate();
        }

        void nui_DepthFrameReady(object sender, ImageFrameReadyEventArgs e)
        {
            Debug.WriteLine(System.Threading.Thread.CurrentThread.Name);
        
            // A fresh zeroed buffer is made each frame, 80*60*4 = 19200 bytes at this resolution,
            // so pixels the Scan callback does not write show black.
            m_ColorFrame = new byte[e.ImageFrame.Image.Height * e.ImageFrame.Image.Width * 4];

            switch (m_Mode)
            {
                case ScanMode.None:
                    // Returns before the image is refreshed, so in None mode the last depth
                    // picture stays on screen.
                    return;

                case ScanMode.Obstacle:
                    m_ObstacleDetector.Process(e.ImageFrame);
                    break;

                case ScanMode.Corridor:
                    double x = m_CorridorFinder.Process(e.ImageFrame);
                    // The finder returns -1 when no corridor is found, and the overlay is then
                    // removed. Otherwise x is a depth column, and the scale maps 80 columns onto
                    // the canvas width.
                    if (x == -1)
                        this.ClearCanvas(cvsDepth);
                    else
                        this.DrawCorridor(cvsDepth, cvsDepth.Width / 80, Brushes.White, x);
                    break;
            }

            PlanarImage image = e.ImageFrame.Image;

            imgDepth.Source = BitmapSource.Create(
                image.Width,
                image.Height,
                96,
                96,
                PixelFormats.Bgr32,
                null,
                m_ColorFrame,
                image.Width * PixelFormats.Bgr32.BitsPerPixel / 8);

            if (tabControl.SelectedIndex == 0)
                DisplayFrameRate();
        }

        /// <summary>
        /// Handles the Scan Event from the Obstacle Detector and the Corridor Finder
        /// </summary>
        /// <param name="result">The result to be handled</param>
        private void ObstacleDetectorCallback(ObstacleDetector.ScanResult result)
        {
            // Calculate pixel under test.
            double index = result.Y * result.ImageFrameWidth;
            // Byte offset of the pixel in the Bgr32 buffer is (Y*width + X)*4. For example, X=10,
            // Y=2, width 80 gives (10+160)*4 = 680. Bytes are blue, green, red, and the fourth is
            // left at 0.
            int pixelLocation = (int)((result.X + index) * 4);

            // A zero distance is treated as a noise reading and drawn dark blue.
            if (result.Distance == 0)
            {
                // Display noise reading.
                m_ColorFrame[pixelLocation] = 64;
                m_ColorFrame[pixelLocation + 1] = 0;
                m_ColorFrame[pixelLocation + 2] = 0;
            }
            else if (result.Hit)
            {
                // Display obstacle reading in RED.
                m_ColorFrame[pixelLocation] = 0;
                m_ColorFrame[pixelLocation + 1] = 0;
                m_ColorFrame[pixelLocation + 2] = 255;
            }
            else
            {
                // Get the intensity
                byte intensity = CalculateIntensityFromDepth(result.Distance);

                // Store the calculated values.
                m_ColorFrame[pixelLocation] = intensity;
                m_ColorFrame[pixelLocation + 1] = intensity;
                m_ColorFrame[pixelLocation + 2] = intensity;
            }
        }

        private int GetDistance(byte firstFrame, byte secondFrame)
        {
            // Shift binds tighter than OR, so firstFrame is the low byte and secondFrame the high
            // byte. For example, 0x20 and 0x03 give 0x0320 = 800.
            int distance = firstFrame | secondFrame << 8;
            return distance;
        }

        public byte CalculateIntensityFromDepth(double distance)
        {
            // Nearer is brighter. A distance at or below 800 gives 255, and one at or above 4000
            // gives 0. A distance of 2400 gives 255 - 127.5, which the byte cast makes 127.
            // Exactly 0 gives 0.
            return distance == 0 ? (byte)0 : (byte)(255 - (255 * Math.Min(Math.Max(distance - MinDepthDistance, 0), MaxDepthDistanceOffset) / (MaxDepthDistanceOffset)));
        }

        private void SetupObstacleDetector()
        {
            m_Mode = ScanMode.Obstacle;
            // A new detector is built on each switch to obstacle mode, and the shared callback is
            // subscribed so it paints that detector's results into the depth buffer.
            m_ObstacleDetector = new ObstacleDetector();
            m_ObstacleDetector.Scan += this.ObstacleDetectorCallback;

            // Initialise the HotZones (Bounding Boxes that we want to analyze)
            m_ObstacleDetector.AddHotZone("Left", 0, 25, 15, 20, 900, 1400);
            m_ObstacleDetector.AddHotZone("CenterLeft", 15, 25, 25, 25, 800, 1000);
            m_ObstacleDetector.AddHotZone("CenterRight", 40, 25, 25, 25, 800, 1000);
            m_ObstacleDetector.AddHotZone("Right", 65, 25, 15, 20, 900, 1400);
            
            // Display the Hot Zones
            cvsDepth.Children.Clear();
            foreach (var z in m_ObstacleDetector.HotZones)
            {
                DrawHotZone(cvsDepth, cvsDepth.Width / 80, Brushes.White, z);
            }

        }

        private void SetupCorridorFinder()
        {
            m_Mode = ScanMode.Corridor;

            double distance = 850;
            if (m_UsingZoom)
                distance = 1200;

            // The last argument follows m_UsingZoom: 1200 with zoom, 850 without.
            m_CorridorFinder = new CorridorFinder(20, 30, 40, 800, distance);
            m_CorridorFinder.Scan += this.ObstacleDetectorCallback;

            // The glyph detector is rebuilt along with the corridor finder, so it exists once
            // corridor mode is selected at load.
            this.SetupGlyphDetector();
        }

        private void SetupGlyphDetector()
        {
            // The grid size is 5, so each pattern string must hold at least 25 characters.
            m_GlyphDetector = new GlyphDetector(5);

            m_GlyphDetector.AddGlyph("U", "0000001110010000111000000");
            m_GlyphDetector.AddGlyph("T", "0000001110001000010000000");
        }



        public void DrawHotZone(Canvas canvas, double scale, Brush stroke, HotZoneSpec hz)
        {
            // Create a rectangle to emphasise the HotZone
            Rectangle rectangle = new Rectangle();
            rectangle.Stroke = stroke;
            rectangle.Width = hz.Rectangle.Width * scale;
            rectangle.Height = hz.Rectangle.Height * scale;

            Canvas.SetLeft(rectangle, hz.Rectangle.Left * scale);
            Canvas.SetTop(rectangle, hz.Rectangle.Top * scale);
            canvas.Children.Add(rectangle);

            TextBlock t = new TextBlock();
            t.Text = hz.Name;
            t.Foreground = stroke;
            t.Width = rectangle.Width;
            t.Height = 44;
            t.TextWrapping = TextWrapping.Wrap;
            t.TextAlignment = TextAlignment.Center;
            Canvas.SetLeft(t, hz.Rectangle.Left * scale);
            // Centers the 44-unit label vertically in the rectangle. For example, a 20-high zone
            // at scale 4 is 80 high, giving an offset of (80-44)/2 = 18.
            Canvas.SetTop(t, hz.Rectangle.Top * scale + (rectangle.Height - t.Height) / 2);
            canvas.Children.Add(t);
        }

        public void DrawBearing(Canvas canvas, double scale, Brush stroke, double X, string text)
        {
            // Create a line to mark the bearing
            Line l = new Line();
            l.Stroke = stroke;
            // Draws a vertical line from y=1 to 240 at the scaled column, with its label near the
            // bottom at 220.
            l.X1 = 1;
            l.X2 = 1;
            l.Y1 = 1;
            l.Y2 = 240;
            l.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            l.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            l.StrokeThickness = 1;

            Canvas.SetLeft(l, X * scale);
            Canvas.SetTop(l, 0);
            canvas.Children.Add(l);

            TextBlock t = new TextBlock();
            t.Text = text;
            t.Foreground = stroke;
            t.Width = 30;
            t.Height = 44;
            t.TextWrapping = TextWrapping.Wrap;
            t.TextAlignment = TextAlignment.Center;
            Canvas.SetLeft(t, X * scale);
            Canvas.SetTop(t, 220);
            canvas.Children.Add(t);
        }

        private void DrawCorridor(Canvas canvas, double scale, Brush stroke, double X)
        {
            // Everything is cleared first, so only the current corridor is shown.
            canvas.Children.Clear();

            // Create a rectangle to emphasise the HotZone
            Rectangle rectangle = new Rectangle();
            rectangle.Stroke = stroke;
            rectangle.Width = m_CorridorFinder.Corridor.Rectangle.Width * scale;
            rectangle.Height = m_CorridorFinder.Corridor.Rectangle.Height * scale;
            double centerWidth = m_CorridorFinder.Corridor.Rectangle.Width / 2;

            // The rectangle is centered on column X: its left edge is X minus half the corridor
            // width, then scaled.
            Canvas.SetLeft(rectangle, (X - centerWidth) * scale);
            Canvas.SetTop(rectangle, m_CorridorFinder.Corridor.Rectangle.Y * scale);
            canvas.Children.Add(rectangle);

            // Same mapping as for glyphs, but over 80 depth columns and without rounding. For
            // example, X = 60 gives 30*(20/40) = 15.
            double bearing = 30.0 * ((X - (80 / 2)) / (80 / 2));

            TextBlock t = new TextBlock();
            t.Text = bearing.ToString();
            t.Foreground = stroke;
            t.Width = rectangle.Width;
            t.Height = 44;
            t.TextWrapping = TextWrapping.Wrap;
            t.TextAlignment = TextAlignment.Center;
            Canvas.SetLeft(t, (X - centerWidth) * scale);
            Canvas.SetTop(t, m_CorridorFinder.Corridor.Rectangle.Y * scale + (rectangle.Height - t.Height) / 2);
            canvas.Children.Add(t);
        }


        private void ClearCanvas(Canvas canvas)
        {
            canvas.Children.Clear();
        }

        private void DisplayFrameRate()
        {
            totalFrames++;
            DateTime checkTime = DateTime.Now;
            // Once more than one second has passed, the frames counted since the last report are
            // shown as fps. Both handlers share these counters, but only the handler for the
            // selected tab calls this method.
            if (checkTime.Subtract(lastTime) > TimeSpan.FromSeconds(1))
            {
                int frameRate = totalFrames - lastFrames;
                lastFrames = totalFrames;
                lastTime = checkTime;

                // Display framerate onscreen
                this.txtFrameRate.Text = frameRate.ToString() + " fps";
            }
        }
    }
}
