/*
 * Runs the window that builds a Cortex robot controller for the chosen serial port and shows its
 * telemetry and tracking results. Window placement, port and camera angle are restored from
 * application settings and saved again on close or tilt. A 500 ms dispatcher timer copies the
 * controller's sensor and status values into text boxes while auto-polling is checked. Tracking
 * events from Cortex are queued onto the UI thread, where TrackHandlerDisplay fills text fields
 * and colours slider thumbs. Handlers check m_KBot for null because no controller exists until a
 * port is selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO.Ports;
using System.ComponentModel;
using KBotTracker.Properties;
using System.Collections.Generic;
using System.Linq;
using Coding4Fun.Kinect.Wpf;

namespace KBotTracker
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        Cortex m_KBot;                  // The overall control class for the K-BOT
        DispatcherTimer m_timerTrack;   // timer to poll for new telemetry data
        Cortex.TrackingResult m_Result; // visual tracking result

        public MainWindow()
        {
            InitializeComponent();
            // Any exception while reading or applying the saved bounds is swallowed, so the window
            // then keeps the size and position given in its XAML.
            try 
            { 
                Rect r = Settings.Default.WinPosition;    
                Top = r.Top; 
                Left = r.Left; 
                Height = r.Height; 
                Width = r.Width; 
            }
            catch {}	        
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Find any serial ports
            slTilt.Value = Settings.Default.CameraAngle;
            // Ports are listed only once, at load, so a port that appears later is not offered
            // until the window is opened again.
            List<string> names = SerialPort.GetPortNames().ToList();
            foreach (var name in names)
                cbComPort.Items.Add(name);
            // The slider gets the saved angle first because selecting the saved port raises
            // SelectionChanged, which builds the Cortex from slTilt.Value; if the saved port is
            // not in the list, nothing is selected and no controller is created.
            cbComPort.SelectedItem = Settings.Default.ComPort;

            // The DispatcherTimer is created on the UI thread, so its Tick handler may touch
            // controls directly.
            m_timerTrack = new DispatcherTimer();
            m_timerTrack.Interval = TimeSpan.FromMilliseconds(500);
            m_timerTrack.Tick += new EventHandler(TrackTimerHandler);
            m_timerTrack.Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save off well-known settings:
            Settings.Default.ComPort = (string)cbComPort.SelectedItem;
            // RestoreBounds keeps the normal-state bounds even when the window closes maximized or
            // minimized.
            Settings.Default.WinPosition = this.RestoreBounds;
            Settings.Default.Save();
            if (m_KBot != null) m_KBot.Dispose();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {           
            Close();
        }

        private void cbComPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The previous controller is disposed and its event handlers stay on it; only the new
            // instance gets the tracking handlers and the current tilt value.
            if (m_KBot != null) m_KBot.Dispose();
            m_KBot = new Cortex((string)cbComPort.SelectedItem, (int)slTilt.Value);
            m_KBot.VisualTrack += VisualTrackHandler;
            m_KBot.AudioTrack += AudioTrackHandler;
            // Checking this box makes the next timer tick start refreshing the telemetry fields.
            cbAutoReqTel.IsChecked = true; // auto-poll for telemetry
        }

        private void cbSensorScan_Click(object sender, RoutedEventArgs e)
        {
            if (m_KBot != null) m_KBot.SetSensorScan(cbSensorScan.IsChecked.Value);
        }   

        private void btnGetTel_Click(object sender, RoutedEventArgs e)
        {
            GetTelemetry();
        }

        private void rbTrackVisual_Checked(object sender, RoutedEventArgs e)
        {
            if (m_KBot != null) m_KBot.CurrentTrackingMode = Cortex.TrackingMode.Visual;
        }

        private void rbTrackAudio_Checked(object sender, RoutedEventArgs e)
        {
            if (m_KBot != null) m_KBot.CurrentTrackingMode = Cortex.TrackingMode.Audio;
        }

        private void rbTrackNone_Checked(object sender, RoutedEventArgs e)
        {
            if (m_KBot != null) m_KBot.CurrentTrackingMode = Cortex.TrackingMode.None;
        }

        private void cbActiveTracking_Click(object sender, RoutedEventArgs e)
        {
            if (m_KBot != null) m_KBot.ActiveTracking = cbActiveTracking.IsChecked.Value;
        }

        private void btnTilt_Click(object sender, RoutedEventArgs e)
        {
            if (m_KBot != null)
            {
                m_KBot.SetCameraAngle((int)slTilt.Value);
                // The angle is persisted only when a controller exists to receive it.
                Settings.Default.CameraAngle = slTilt.Value; 
                Settings.Default.Save();
            }
        }

        private void cbUsingZoom_Click(object sender, RoutedEventArgs e)
        {
            if (m_KBot != null) m_KBot.UsingZoom = cbUsingZoom.IsChecked.Value;
        }

        private void TrackTimerHandler(object sender, EventArgs e)
        {
            if (cbAutoReqTel.IsChecked.Value)
            {
                GetTelemetry();
            }
        }

        private void VisualTrackHandler(Cortex.TrackingResult result)
        {
            // BeginInvoke queues the display update without waiting, so the event source is not
            // blocked by UI work.
            Dispatcher.BeginInvoke(new Action<Cortex.TrackingResult>(TrackHandlerDisplay), result);
        }

        private void AudioTrackHandler(Cortex.TrackingResult result)
        {
            Dispatcher.BeginInvoke(new Action<Cortex.TrackingResult>(TrackHandlerDisplay), result);
        }

        private void TrackHandlerDisplay(Cortex.TrackingResult result)
        {
            m_Result = result;  // handed over to the UI thread, which alone reads it
            // Update display
            if (m_Result.ResultType == Cortex.TrackingMode.Visual)
            {
                txtTrackStatus.Text  = m_Result.Status.ToString() + ", " + 
                                       m_Result.Quality.ToString() + 
                                       " (ID=" + m_Result.TrackingID.ToString() + ") ";
                txtTrackBearing.Text = m_Result.Bearing.ToString() + "/" + m_Result.Distance.ToString();
            }
            else if (m_Result.ResultType == Cortex.TrackingMode.Audio)
            {
                txtAudioTrack.Text = m_KBot.LastAudioTrack.Bearing.ToString();       
            }

            // Any status other than Tracking gives a yellow background, and that same brush is
            // reused below for both slider thumbs.
            if (m_Result.Status != Cortex.TrackStatus.Tracking)
                txtTrackStatus.Background = Brushes.Yellow;
            else
                txtTrackStatus.Background = Brushes.White;

            // Thumbs are redrawn only while the tab at index 1 is selected.
            if (tabControl.SelectedIndex == 1)
            {
                SetThumbData(slBearing, Brushes.Black, txtTrackStatus.Background, m_Result.Bearing);
                SetThumbData(slServoPos, Brushes.Black, txtTrackStatus.Background, m_KBot.CurrentServoPos);
            }
        }

        /// <summary>
        /// After moving the slider, this looks up PART_Track in the slider template and then
        /// elements named Ellipse and Text in the thumb template, so those named parts must exist
        /// in the styles.
        /// </summary>
        private void SetThumbData(Slider slider, Brush foreground, Brush background, int value)
        {
            slider.Value = value;
            Track track = slider.Template.FindName("PART_Track", slider) as Track;
            Thumb  thumb = track.Thumb;
            Ellipse ellipse  = thumb.Template.FindName("Ellipse", thumb) as Ellipse;
            ellipse.Fill = background;
            TextBlock txtbox = thumb.Template.FindName("Text", thumb) as TextBlock;
            txtbox.Text = value.ToString();
            txtbox.Foreground = foreground;
            txtbox.Background = background;
        }

        /// <summary>
        /// Copies the values m_KBot currently holds into the display; both the Get button and the
        /// timer use it, and with no controller it simply returns.
        /// </summary>
        private void GetTelemetry()
        {
            if (m_KBot == null) return;
            txtIRLeft.Text = m_KBot.IRLeft.ToString();
            txtIRRight.Text = m_KBot.IRRight.ToString();
            txtPingLeft.Text = m_KBot.PingLeft.ToString();
            txtPingCenter.Text = m_KBot.PingCenter.ToString();
            txtPingRight.Text = m_KBot.PingRight.ToString();
            txtDrivePower.Text = m_KBot.DrivePower ? "On" : "Off";
            txtSpeed.Text = m_KBot.CurrentSpeed.ToString();
            txtDirection.Text = m_KBot.CurrentDirection.ToString();
            txtWheelPosLeft.Text = m_KBot.WheelPositionLeft.ToString();
            txtWheelPosRight.Text = m_KBot.WheelPositionRight.ToString();
            txtHasArrived.Text = m_KBot.HasArrived ? "Yes" : "No";
        }
    }
}
