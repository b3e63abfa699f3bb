/*
 * Drives a serial-connected robot that uses a Kinect to find named glyphs and steer toward them,
 * from a WPF window. A background task grabs depth and color frames, locates every glyph and the
 * bearing of the current target, and can pan the Kinect to keep the target centred. It publishes
 * its results under m_GlyphLock. A 40 ms DispatcherTimer on the UI thread polls the robot's
 * sensors, redraws the selected tab and runs the behavior stack for the current mode, where the
 * first sub-behavior to return true ends that tick. Window_Loaded must finish for the tracker and
 * timer to exist, and SaveMotionParameters must succeed before a mode starts, because it builds
 * the route and speed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Research.Kinect.Nui;
using Coding4Fun.Kinect.Wpf;
using System.Windows.Shapes;
using System.Threading;
using System.Threading.Tasks;

namespace KSeeM1
{
    // *****************************************************************************************
    //  Robot behaviors:  
    //      NavRoute:  Follows a predefined set of glyph locations autonomously
    // *****************************************************************************************

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // *** private data members ***
        private enum RobotMode { Inactive, NavigateRoute, FollowMe }
        /// <summary>
        /// Only the status line in ProcessBehaviors reads these values: the last sub-behavior
        /// entered and what it did.
        /// </summary>
        private enum RobotBehavior { Inactive, SeeGlyph, Blocked, Move, Avoid, Navigator }
        private enum RobotAction { NoAction, Stopped, MovForward, AvoidLeft, AvoidRight, Navigate }
        /// <summary>
        /// Copied into the controller once the serial link answers, and read back from it as the
        /// progress-bar maxima in DisplayTelemetryGraphic.
        /// </summary>
        const int m_MaxDistanceIR = 80;
        const int m_MaxDistancePing = 255;


        // Kinect
        const float MinDepthDistance = 800;
        /// <summary>
        /// The depth display maps distances between these two bounds to brightness, which makes the
        /// span 3200.
        /// </summary>
        const float MaxDepthDistance = 4000;
        const float MaxDepthDistanceOffset = MaxDepthDistance - MinDepthDistance;
        /// <summary>
        /// Set to null when runtime setup fails. Window_Loaded then returns before it creates the
        /// tracking task or the behavior timer.
        /// </summary>
        private Runtime m_NUI;

        // Robot controller
        private RobotController m_KSeeController;

        // PID controllers
        private PID m_PidAvoid = new PID(2, 0, 0.2, 0, 100, 60, 100);
        /// <summary>
        /// The avoidance PID is given side distances in Avoid, and this one is given the target's
        /// RobotBearing in GotoGlyph. For this one the sign of the output chooses the turn
        /// direction.
        /// </summary>
        private PID m_PidGotoGlyph = new PID(1, 0, 0.1, -100, 100, 0, 100);

        // Timer
        private DispatcherTimer m_timerBehaviors;

        // Task threads
        private Task m_TrackingTask;
        /// <summary>
        /// The tracking loop checks this token at the top of each pass, and Window_Closing cancels
        /// it.
        /// </summary>
        private CancellationTokenSource m_TrackingTaskCancel;

        /// <summary>
        /// The mode buttons and function keys write this, and each timer tick reads it. Any mode
        /// other than the two active ones powers the robot down on every tick.
        /// </summary>
        private RobotMode m_Mode = RobotMode.Inactive;
        /// <summary>
        /// Parsed from txtSpeedSelect by SaveMotionParameters and passed to MoveForward.
        /// </summary>
        private int m_Speed = 1;
        /// <summary>
        /// Name of the glyph the tracker looks for. SetActiveGlyph writes it under the write lock,
        /// and the tracker reads it inside its own locked section. The starting value matches a
        /// glyph registered in SetupGlyphDetector.
        /// </summary>
        private string m_CurrentGlyphName = "U";
        private GlyphDetector m_GlyphDetector;
        /// <summary>
        /// Cast to a Ping value for each telemetry poll. The first tick uses 0, and later ticks
        /// alternate 1, 2, 1, 2, because the value resets to 1 once it passes 2.
        /// </summary>
        private int m_PingNo = 0;
        /// <summary>
        /// When true and the target is seen, the tracker turns the Kinect toward it.
        /// </summary>
        private bool m_ActiveTracking = false;

        /// <summary>
        /// Guards the frames, hot zones, bearing, target name and tracking flag shared with the
        /// tracking task. The tracker holds the write lock for a whole capture-and-locate pass, so
        /// UI reads wait for that pass to end.
        /// </summary>
        private ReaderWriterLockSlim m_GlyphLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Null whenever the latest processed color frame did not contain the current target glyph.
        /// </summary>
        private HotZoneSpec? m_GlyphBearing = null;
        /// <summary>
        /// Counts consecutive timer ticks, not frames, without a target bearing. SeeGlyph resets it
        /// to zero.
        /// </summary>
        private int m_LostGlyphCount = 0;
        /// <summary>
        /// The tracker replaces the latest depth frame on each pass, even with null when the 100 ms
        /// wait times out.
        /// </summary>
        private ImageFrame m_ImageDepth;
        /// <summary>
        /// The latest color frame. Glyph location only runs when this is not null.
        /// </summary>
        private ImageFrame m_ImageColor;
        /// <summary>
        /// All glyphs found in the last processed color frame. The video tab draws them.
        /// </summary>
        private List<HotZoneSpec> m_GlyphHotzones;

        /// <summary>
        /// Index in m_Route of the next instruction to execute. It wraps to 0 after the last entry.
        /// </summary>
        private int m_NICounter = 0;
        struct NavInstruction
        {
            /// <summary>
            /// Glyph to target once this instruction is executed.
            /// </summary>
            public string GlyphName { get; set; }
            /// <summary>
            /// Signed turn applied on arrival: a negative value spins counter-clockwise by its
            /// absolute value, and zero or a positive value spins clockwise.
            /// </summary>
            public int Spin { get; set; }
        }
        /// <summary>
        /// Rebuilt from txtNavRoute each time SaveMotionParameters runs.
        /// </summary>
        private List<NavInstruction> m_Route;
        private RobotBehavior m_LastBehavior;
        private RobotAction m_LastAction;
        /// <summary>
        /// UI tick counters. DisplayFrameRates turns them into a per-second rate.
        /// </summary>
        private int m_TotalFrames = 0;
        private int m_LastFrames = 0;
        /// <summary>
        /// Starting at MaxValue makes the elapsed time negative, so no rate is reported until
        /// Window_Loaded sets it to the current time.
        /// </summary>
        private DateTime m_LastTime = DateTime.MaxValue;
        /// <summary>
        /// Counterparts for the tracking loop, updated on the tracker thread.
        /// </summary>
        private int m_TrackingTotalFrames = 0;
        private int m_TrackingLastFrames = 0;
        private DateTime m_TrackingLastTime = DateTime.MaxValue;
        /// <summary>
        /// Written by the tracker thread and shown by the UI next to the display rate.
        /// </summary>
        private int m_TrackingFrameRate;

        //***********************************************************************************
        public MainWindow()
        {
            // Must run first so the controls exist before the saved bounds are applied.
            InitializeComponent();

            // If reading or applying the saved rectangle throws, the window keeps the size and
            // position from XAML.
            try
            {
                Rect rect = Properties.Settings.Default.WinPosition;
                Top = rect.Top;
                Left = rect.Left;
                Height = rect.Height;
                Width = rect.Width;
            }
            catch {}
        }

        //***********************************************************************************
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Setup UI items from previous session
            txtNavRoute.Text = Properties.Settings.Default.Route;
            // The speed is restored as text and only becomes m_Speed once SaveMotionParameters
            // parses it.
            txtSpeedSelect.Text = Properties.Settings.Default.Speed.ToString();
            cbActiveTracking.IsChecked = true;

            // Get available serial ports
            try
            {
                // Adding the ports and then selecting one raises SelectionChanged, which opens a
                // robot controller on that port.
                List<string> ports = SerialPort.GetPortNames().ToList();
                foreach (string c in ports)
                    cbComPort.Items.Add(c);
                // The saved port is only used when there is at least one port. Otherwise the first
                // listed port is selected when none was saved.
                if (ports.Count > 0)
                {
                    if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.ComPort))
                        cbComPort.SelectedItem = Properties.Settings.Default.ComPort;
                    else
                        cbComPort.SelectedIndex = 0;
                }
                else
                {
                    // With no ports nothing is selected, so no controller is created and the
                    // tracker never grabs frames.
                    MessageBox.Show("No serial ports available", "Com Port", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any failure while listing ports is only reported. Kinect setup still goes ahead.
                MessageBox.Show(ex.Message, "Com Port", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Setup Kinect NUI
            try
            {
                // If no sensor is present, indexing throws and the catch below handles it.
                m_NUI = Runtime.Kinects[0];    // just use first one.
                m_NUI.Initialize(RuntimeOptions.UseDepth | RuntimeOptions.UseColor);
            }
            catch (Exception exception)
            {
                // Returning here means no tracker and no timer, so no behavior ever runs in this
                // session.
                m_NUI = null;
                MessageBox.Show("Runtime initialization failed.\n" + exception.Message, "Kinect", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // Color at 640x480 and depth at 80x60, each with a pool of two frames.
                // DisplayColorFrame's 0.5 scale and BuildColorDepthFrame's buffer sizes follow
                // from these sizes.
                m_NUI.VideoStream.Open(ImageStreamType.Video, 2, ImageResolution.Resolution640x480, ImageType.Color);
                m_NUI.DepthStream.Open(ImageStreamType.Depth, 2, ImageResolution.Resolution80x60, ImageType.Depth);
            }
            catch (Exception exception)
            {
                // The runtime stays assigned, but the early return again skips the tracker and the
                // timer.
                MessageBox.Show("Failed to open data stream.\n" + exception.Message, "Kinect", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setup Kinect Camera
            slTilt.Value = Properties.Settings.Default.CameraAngle;
            // Applies the saved tilt to the hardware at startup.
            m_NUI.NuiCamera.ElevationAngle = (int)slTilt.Value;

            // Setup Glyph Detector class
            SetupGlyphDetector();

            // Setup tracking task
            m_LastTime = m_TrackingLastTime = DateTime.Now;
            // The tracker is started before the timer, so frames can already be flowing when the
            // first behavior tick runs.
            m_TrackingTaskCancel = new CancellationTokenSource();
            m_TrackingTask = new Task(GlyphTracker, m_TrackingTaskCancel.Token);
            m_TrackingTask.Start();

            // Setup timer for behaviors
            m_timerBehaviors = new DispatcherTimer();
            // 40 ms is about 25 ticks per second. Any tick that sleeps in a sub-behavior delays
            // the following ticks, because the timer runs on the UI thread.
            m_timerBehaviors.Interval = TimeSpan.FromMilliseconds(40);
            m_timerBehaviors.Tick += new EventHandler(ProcessBehaviors);
            m_timerBehaviors.Start();
        }

        //***********************************************************************************
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save setting prior to exiting
            Properties.Settings.Default.ComPort = (string)cbComPort.SelectedItem;
            // RestoreBounds keeps the normal-state bounds even when the window is maximized.
            Properties.Settings.Default.WinPosition = this.RestoreBounds;
            Properties.Settings.Default.Save();

            // Stop worker threads, and disconnect from Kinect and Robot
            if (m_TrackingTaskCancel != null)
                m_TrackingTaskCancel.Cancel();
            // PowerDown halts and removes drive power before the serial connection is disposed.
            // The tracker is only asked to stop, not waited on.
            if (m_KSeeController != null)
            {
                PowerDown();
                m_KSeeController.Dispose();
            }
        }

        //***********************************************************************************
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        //***********************************************************************************
        // *** Main Window Controls
        private void cbComPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Create new Robot Controller
            if (m_KSeeController != null)
                m_KSeeController.Dispose();
            // The previous controller is disposed first so that its port is released before the
            // new one opens. The new controller is kept even if the first sensor read fails.
            m_KSeeController = new RobotController((string)cbComPort.SelectedItem);
            if (m_KSeeController.UpdateSensorData(RobotController.Ping.Center))
            {
                // Sensor limits and Kinect centring are applied only once a sensor read over the
                // link succeeds.
                m_KSeeController.MaxDistanceIR = m_MaxDistanceIR;
                m_KSeeController.MaxDistancePing = m_MaxDistancePing;
                // 90 is the centre pan position. FindGlyph sweeps 30 to 150 around it, and other
                // code returns to it after a search or a turn.
                m_KSeeController.SetKinectPosition(90);
            }
            else
            {
                MessageBox.Show("No serial communication with robot.", "Telemetry", MessageBoxButton.OK, MessageBoxImage.Error);
            }           
        }
        //***********************************************************************************
        private void cbUsingZoom_Click(object sender, RoutedEventArgs e)
        {
        }
        //***********************************************************************************
        private void btnTilt_Click(object sender, RoutedEventArgs e)
        {
            // The tilt is saved even when no Kinect is available to apply it to.
            if (m_NUI != null)
                m_NUI.NuiCamera.ElevationAngle = (int)slTilt.Value;
            Properties.Settings.Default.CameraAngle = slTilt.Value;
            Properties.Settings.Default.Save();
        }
        //***********************************************************************************
        // *** Behavior Controls Controls
        private void btnInactive_Click(object sender, RoutedEventArgs e)
        {
            // The next timer tick sees Inactive and powers the robot down.
            txtStatus.Text = "Stopped";
            btnInactive.Focus();
            btnNavRoute.IsChecked = false;
            btnFollowMe.IsChecked = false;
            m_Mode = RobotMode.Inactive;
        }
        //***********************************************************************************
        private void btnNavRoute_Click(object sender, RoutedEventArgs e)
        {
            // The mode changes only with a controller and valid speed and route text. Otherwise
            // the previous mode stays.
            if(m_KSeeController != null && SaveMotionParameters())
            {
                btnNavRoute.Focus();
                btnFollowMe.IsChecked = false;
                m_Mode = RobotMode.NavigateRoute;
                // With startup set, the first route instruction's glyph becomes the target without
                // spinning, and the counter moves to the second entry.
                ExecuteNavInstruction(true);
            }
        }
        //***********************************************************************************
        private void btnFollowMe_Click(object sender, RoutedEventArgs e)
        {
            if(m_KSeeController != null && SaveMotionParameters())
            {
                // Follow mode keeps whatever glyph is currently targeted.
                btnNavRoute.IsChecked = false;
                btnFollowMe.Focus();
                m_Mode = RobotMode.FollowMe;
            }
        }
        //***********************************************************************************
        private void cbActiveTracking_Checked(object sender, RoutedEventArgs e)
        {
            SetActiveTracking(true);
        }
        //***********************************************************************************
        private void cbActiveTracking_Unchecked(object sender, RoutedEventArgs e)
        {
            // Recentres the Kinect so the bearings that follow are measured from straight ahead.
            if(m_KSeeController != null)
                m_KSeeController.SetKinectPosition(90);     // reset kinect position when tracking off
            SetActiveTracking(false);
        }

        //***********************************************************************************
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // quick keys for behavior selection and close
            if (e.Key == Key.Space || e.Key == Key.F1)
            {
                // The click handlers ignore their arguments, so nulls can be passed.
                btnInactive_Click(null, null);
            }
            if (e.Key == Key.F2)
            {
                btnNavRoute_Click(null, null);
                // The key path does not toggle the button, so it is checked explicitly.
                btnNavRoute.IsChecked = true;
            }
            if (e.Key == Key.F3)
            {
                btnFollowMe_Click(null, null);
                btnFollowMe.IsChecked = true;
            }
            if (e.Key == Key.F12)
            {
                Close();
            }
        }
        //***********************************************************************************
        // *** Behavior worker task

        private void ProcessBehaviors(object sender, EventArgs e)
        {
            // check surroundings
            GetTelemetry((RobotController.Ping)m_PingNo);
            // Advances the ping selector after the poll.
            m_PingNo++;
            if (m_PingNo > 2)
                m_PingNo = 1;

            // display telemetry information
            if (((TabItem)tabControl.SelectedItem).Name == "tiTelemetryData")
            {
                // Only the visible tab is refreshed, which keeps each tick's UI work small.
                DisplayTelemetryData();
            }
            else if (((TabItem)tabControl.SelectedItem).Name == "tiTelemetryGraphic")
            {
                DisplayTelemetryGraphic();
            }
            else if (((TabItem)tabControl.SelectedItem).Name == "tiTracking")
            {
                // Holding the read lock stops the tracker from replacing the frames or hot-zone
                // list while they are drawn.
                m_GlyphLock.EnterReadLock();

                // create depth image for display
                if (m_ImageDepth != null)
                    DisplayDepthFrame(m_ImageDepth);

                // create color image for display
                if (m_ImageColor != null)
                    DisplayColorFrame(m_ImageColor, m_ImageDepth);

                // Released before the behaviors run, because some of them need the write lock
                // through SetActiveTracking or SetActiveGlyph.
                m_GlyphLock.ExitReadLock();
            }


            // debug info
            txtStatus.Text = m_LastBehavior.ToString() + ", " + m_LastAction.ToString();

            // process behaviors based on mode
            switch (m_Mode)
            {
                // Called on every tick, so this stack runs about 25 times a second while no
                // sub-behavior sleeps.
                case RobotMode.NavigateRoute:
                    NavigateStack();
                    break;
                case RobotMode.FollowMe:
                    FollowStack();
                    break;
                default:
                    // Runs on every inactive tick and sends an emergency halt and power-off each
                    // time.
                    PowerDown();
                    break;
            }

            // Counts UI ticks and shows them alongside the tracker's rate.
            DisplayFrameRates();
        }

        //***********************************************************************************
        private void NavigateStack()
        {
            // The priority is: lost-target search, obstacle stop with reverse, start moving,
            // avoid, then route steering. Move never returns true, so Avoid and NavRoute are
            // reached unless the target is lost or the robot is blocked.
            if (SeeGlyph())
                return;

            // True asks Blocked to reverse before turning away.
            if (Blocked(true))
                return;

            if (Move())
                return;

            if(Avoid())
                return;

            // The return value is not used. This is the last step of the stack.
            NavRoute();

        }

        //***********************************************************************************
        private void FollowStack()
        {
            // Uses the same stack as route mode, but Blocked does not reverse and there are no
            // route instructions.
            if (SeeGlyph())
                return;

            // False means a blocked robot turns in place without backing up first.
            if (Blocked(false))
                return;

            // glyph close: stop and wait for it to move on
            HotZoneSpec? glyph = GetGlyphBearing();
            // The bearing is read once and used for the rest of this tick. For example, a target
            // at Distance 850 halts the robot, while one at 950 goes on to Move and Avoid.
            if (glyph.HasValue && glyph.Value.Distance < 900)
            {
                m_KSeeController.Halt();
                return;
            }

            if (Move())
                return;

            if (Avoid())
                return;

            // Steering happens only when the target was seen and neither Move nor Avoid claimed
            // the tick.
            if (glyph.HasValue)
                GotoGlyph(glyph.Value);
        }

        // *******************************************************************
        //  Sub-Behaviors
        private bool SeeGlyph()
        {
            // is glyph visible?
            m_LastBehavior = RobotBehavior.SeeGlyph;
            // Each sub-behavior overwrites these two fields, so the status shows the last one that
            // ran this tick.
            m_LastAction = RobotAction.NoAction;
            // The count goes 1, 2, 3 while returning false, and only the fourth consecutive miss
            // triggers a search.
            if (!GetGlyphBearing().HasValue)
            {
                // Is tracking lost for 3 consecutive glyph frames?
                m_LostGlyphCount++;
                // If the robot is still moving, it is halted and a search runs. If it is already
                // halted, this returns true on every tick until the target reappears, which stops
                // the rest of the stack.
                if (m_LostGlyphCount > 3)
                {
                    // determine if we are likely to re-target glyph
                    m_KSeeController.UpdateStatus();
                    // The current direction decides whether a search happens, which is why the
                    // status is refreshed first.
                    if (m_KSeeController.CurrentDirection != RobotController.Direction.Halt)
                    {
                        m_KSeeController.Halt();
                        // Blocks the UI thread for a second while the tracker keeps capturing
                        // frames.
                        Thread.Sleep(1000);
                        m_KSeeController.SoftReset();
                        // FindGlyph is given the current target name. On success the count
                        // restarts and the lower behaviors run this tick.
                        if (FindGlyph(m_CurrentGlyphName))
                        {
                            m_LostGlyphCount = 0;
                            return false;
                        }
                    }
                    // A failed search, or a robot that was already halted, reports Stopped and
                    // ends the tick.
                    m_LastAction = RobotAction.Stopped;
                    return true;
                }
                return false;
            }
            else
            {
                m_LostGlyphCount = 0;
                return false;
            }
        }

        //***********************************************************************************
        private bool Blocked(bool backup)
        {

            // if obstruction, stop, back up, turn, stop
            m_LastBehavior = RobotBehavior.Blocked;
            m_LastAction = RobotAction.NoAction;

            // Blocked when both side pings are under 25 or the centre IR is under 20. For example,
            // PingLeft 20, PingRight 30 and IRCenter 40 does not count as blocked.
            if ((m_KSeeController.PingLeft < 25 && m_KSeeController.PingRight < 25) || m_KSeeController.IRCenter < 20)
            {
                // Stops at once. The reverse and spin calls pass true, and Halt is not sent after
                // them.
                m_KSeeController.EmergencyHalt();
                if (backup)
                    m_KSeeController.MoveReverse(12, true);
                // The spin direction follows where the Kinect is panned: CW when it points past
                // the 90 centre, otherwise CCW.
                if (m_KSeeController.KinectPosition > 90)
                    m_KSeeController.SpinCW(30, true);
                else
                    m_KSeeController.SpinCCW(30, true);
                // Recentres the camera and pauses a second on the UI thread before the next tick
                // reads the sensors.
                m_KSeeController.SetKinectPosition(90);
                Thread.Sleep(1000);
                m_LastAction = RobotAction.Stopped;
                return true;
            }
            return false;
        }

        //***********************************************************************************
        private bool Move()
        {
            // move robot forward a bit
            m_LastBehavior = RobotBehavior.Move;
            m_LastAction = RobotAction.MovForward;
            // Drive power is switched on lazily by the first Move after a PowerDown.
            if (!m_KSeeController.DrivePower)
            {
                m_KSeeController.SetPower(true);  // power on needs to wait for arduino servo hi-lo init to occur
                Thread.Sleep(2500);
                // Refreshes the status so DrivePower and CurrentDirection reflect the power-on.
                m_KSeeController.UpdateStatus();
            }
            // If robot not moving, then begin move
            m_KSeeController.UpdateStatus();
            // Forward is only commanded when the robot is halted, so ticks that follow do not
            // resend the command while it is moving.
            if (m_KSeeController.CurrentDirection == RobotController.Direction.Halt)
                m_KSeeController.MoveForward(m_Speed, 2000, false);
            // Always false, so Avoid and the steering step still run on every tick.
            return false;
        }

        //***********************************************************************************
        private bool Avoid()
        {
            // Take evasive action when phyically near obstruction or when glyph is close
            m_LastBehavior = RobotBehavior.Avoid;
            m_LastAction = RobotAction.NoAction;

            // if nav route and glyph is close, then don't avoid
            HotZoneSpec? glyph = GetGlyphBearing();
            // A target closer than 1000 turns off avoidance. Between 900 and 1000, steering is
            // left to GotoGlyph, and below 900 the callers stop or advance the route.
            if (glyph.HasValue)
            {
                if (glyph.Value.Distance < 1000)
                    return false;
            }

            // get worst case distance to left or right
            int left = Math.Min(m_KSeeController.PingLeft, m_KSeeController.IRLeft);
            int right = Math.Min(m_KSeeController.PingRight, m_KSeeController.IRRight);

            // if closely to left, then go right; otherwise, if closeness to right, then go left 
            if (left <= 60 && left < right)
            {
                double? angle = m_PidAvoid.Compute(left);
                // A null output or one below 1 means no turn, and the tick goes on to route
                // steering.
                if (angle != null && angle >= 1)
                {
                    // Rounded to the nearest whole value using Math.Round's default midpoint rule,
                    // so 12.6 becomes 13 and 2.5 becomes 2.
                    int spin = Convert.ToInt32(Math.Round((double)angle, 0));
                    m_KSeeController.TurnRight(spin);
                    m_LastAction = RobotAction.AvoidRight;
                    return true;
                }
            }
            else if (right <= 60)
            {
                double? angle = m_PidAvoid.Compute(right);
                if (angle != null && angle >= 1)
                {
                    int spin = Convert.ToInt32(Math.Round((double)angle, 0));
                    m_KSeeController.TurnLeft(spin);
                    m_LastAction = RobotAction.AvoidLeft;
                    return true;
                }
            }
            return false;
        }
        //***********************************************************************************
        private bool NavRoute()
        {
            // Navigate previously defined route
            m_LastBehavior = RobotBehavior.Navigator;
            m_LastAction = RobotAction.Navigate;
            // Reads the bearing under the lock, the same way GetGlyphBearing does.
            m_GlyphLock.EnterReadLock();
            HotZoneSpec? glyph = m_GlyphBearing;
            m_GlyphLock.ExitReadLock();
            if (glyph.HasValue)
            {
                m_LastAction = RobotAction.Navigate;
                // Arriving is treated as Distance under 900: a small right turn, a halt, a
                // one-second pause, and then the next instruction.
                if (glyph.Value.Distance < 900)
                {
                    m_KSeeController.TurnRight(1);
                    m_KSeeController.Halt();
                    Thread.Sleep(1000);
                    // The startup call already consumed entry 0. For route "U,90,T,-90", U is
                    // targeted first. Reaching U executes entry 1, which targets T and spins CCW
                    // by 90. Reaching T executes entry 0, which targets U and spins CW by 90.
                    ExecuteNavInstruction(false);
                }
                else
                {
                    // Farther away, the robot only steers toward the target while Move keeps it
                    // going forward.
                    GotoGlyph(glyph.Value); // navigate glyph, otherwise continue to move closer
                }
            }
            // Always false, and the caller does not use the result.
            return false;
        }

        

        // *******************************************************************
        //  Utility Routines
        private HotZoneSpec? GetGlyphBearing()
        {
            // Copies the nullable bearing under the read lock so callers get one consistent value.
            m_GlyphLock.EnterReadLock();
            HotZoneSpec? glyphBearing = m_GlyphBearing;
            m_GlyphLock.ExitReadLock();
            return glyphBearing;
        }

        //***********************************************************************************
        /* Find and memorize name glyph as future target. */
        private bool FindGlyph(string nameGlyph)
        {
            // Turn off kinectk tracking so we can move kinect around without robot reacting to changes
            bool initialTracking = m_ActiveTracking;
            // Turns auto-panning off so the tracker does not fight the sweep below. The earlier
            // setting is restored on every exit path.
            SetActiveTracking(false);
            // Gives the tracker time to process frames from the current Kinect position before
            // checking.
            Thread.Sleep(1000);

            // reacquire glyph, if possible
            if (m_GlyphBearing != null)
            {
                // The target is already visible again, so no sweep is needed.
                SetActiveTracking(initialTracking);
                return true;
            }

            // see if glyph nearby by panning the kinect
            int[] positions = new int[] { 30, 60, 90, 120, 150 };
            // Sweeps from 30 to 150 in steps of 30, waiting a second at each step, and stops at
            // the first position where the target is seen. The Kinect stays pointed there.
            foreach (int position in positions)
            {
                m_KSeeController.SetKinectPosition(position);
                Thread.Sleep(1000);
                if (m_GlyphBearing != null)
                {
                    SetActiveTracking(initialTracking);
                    return true;
                }
            }
            // Nothing was found, so the Kinect goes back to centre.
            m_KSeeController.SetKinectPosition(90);
            SetActiveTracking(initialTracking);
            return false;
        }

        //***********************************************************************************
        private void ExecuteNavInstruction(bool startup)
        {
            // SaveMotionParameters only succeeds with at least one full name/spin pair, so index 0
            // exists once a mode has started.
            if (startup)
                m_NICounter = 0;
            NavInstruction navInstruction = m_Route[m_NICounter];
            SetActiveGlyph(navInstruction.GlyphName);
            // The spin is skipped at startup so the robot first heads for the first glyph without
            // turning.
            if (!startup)
            {
                if (navInstruction.Spin < 0)
                    m_KSeeController.SpinCCW(Math.Abs(navInstruction.Spin), true);
                else
                    m_KSeeController.SpinCW(navInstruction.Spin, true);
            }
            // Centres the Kinect after the spin so the new target is searched for straight ahead.
            m_KSeeController.SetKinectPosition(90);
            Thread.Sleep(1000);
            // Wraps after the last entry, so the route repeats indefinitely.
            m_NICounter++;
            if (m_NICounter == m_Route.Count)
                m_NICounter = 0;
        }

        //***********************************************************************************
        private void SetActiveGlyph(string nameGlyph)
        {
            // The write lock matches the tracker, which reads the name while it holds the write
            // lock.
            m_GlyphLock.EnterWriteLock();
            m_CurrentGlyphName = nameGlyph;
            m_GlyphLock.ExitWriteLock();
            // Updates a control, so this must be called on the UI thread.
            txtActiveGlyph.Text = nameGlyph;
        }


        //***********************************************************************************
        private void SetupGlyphDetector()
        {
            // The detector can only locate the glyphs registered here, by name and pattern. The
            // names are what route entries and m_CurrentGlyphName refer to.
            m_GlyphDetector = new GlyphDetector(5, 60, 180);
            m_GlyphDetector.AddGlyph("U", "0000001110010000111000000");
            m_GlyphDetector.AddGlyph("T", "0000001110001000010000000");
        }

        
        //***********************************************************************************
        private bool GotoGlyph(HotZoneSpec glyphBearing)
        {
            // A null PID output means no turn is sent.
            double? spin = m_PidGotoGlyph.Compute(glyphBearing.RobotBearing);
            if (spin != null)
            {
                // The magnitude sets the turn amount and the sign sets the side. For example, -7.4
                // becomes TurnLeft(7), and an exact 0 still sends TurnRight(1).
                int actSpin = Convert.ToInt32(Math.Round(Math.Abs((double)spin), 0));
                if (spin < 0)
                    m_KSeeController.TurnLeft(actSpin);
                else if (spin > 0)
                    m_KSeeController.TurnRight(actSpin);
                else
                    m_KSeeController.TurnRight(1);
                return true;
            }
            return false;
        }

        //***********************************************************************************
        private void GlyphTracker()
        {
            // Runs on the task's thread pool thread until the token is cancelled.
            while (true)
            {
                if (m_TrackingTaskCancel.Token.IsCancellationRequested)
                    return;

                // Frames are not grabbed until a controller exists, because locating glyphs needs
                // its KinectPosition.
                if (m_KSeeController != null)
                {
                    // The whole capture, locate and pan sequence runs under the write lock, so UI
                    // readers never see a half-updated set.
                    m_GlyphLock.EnterWriteLock();

                    // Loop while data is valid from Kinect
                    m_ImageDepth = m_NUI.DepthStream.GetNextFrame(100);
                    m_ImageColor = m_NUI.VideoStream.GetNextFrame(100);
                    if (m_ImageColor != null)
                    {
                        // process the glyphs for the next iteration
                        m_GlyphHotzones = m_GlyphDetector.LocateAllGlyphs(m_ImageColor, m_ImageDepth, m_KSeeController.KinectPosition);
                        // Picks the current target out of all the glyphs found, or null if it is
                        // not among them.
                        m_GlyphBearing = m_GlyphDetector.LocateGlyph(m_CurrentGlyphName, m_GlyphHotzones);
                        if(m_ActiveTracking && m_GlyphBearing != null)
                        {
                            // Pans only when the camera bearing rounds to more than 10. For
                            // example, 14.6 rounds to 15 and moves the Kinect from 90 to 105,
                            // while -8 leaves it alone.
                            int degrees = (int)Math.Round(m_GlyphBearing.Value.CameraBearing, 0);
                            int absDegrees = Math.Abs(degrees);
                            if(absDegrees > 10)
                            {
                                int newPosition = m_KSeeController.KinectPosition + degrees;
                                m_KSeeController.SetKinectPosition(newPosition);
                                // Waits for the servo to move and then discards two frame pairs,
                                // so the next pass does not use images taken during the movement.
                                Thread.Sleep(200);
                                for(int i = 0; i < 2; i++)
                                {
                                    m_NUI.DepthStream.GetNextFrame(100);
                                    m_NUI.VideoStream.GetNextFrame(100);
                                }
                            }

                        }
                    }
                    // Releasing before the sleep gives the UI thread a chance to take the read
                    // lock between passes.
                    m_GlyphLock.ExitWriteLock();
                    Thread.Sleep(20); // allow time for abort request
                }
                // Counts every loop pass, including those that skip capture because there is no
                // controller yet.
                CalcTrackingFrameRate();
            }
        }

        //***********************************************************************************
        private void SetActiveTracking(bool isOn)
        {
            // Taken as a write lock because the tracker reads this flag while it holds the lock.
            m_GlyphLock.EnterWriteLock();
            m_ActiveTracking = isOn;
            m_GlyphLock.ExitWriteLock();
        }

        //***********************************************************************************
        private bool SaveMotionParameters()
        {
            // The speed is stored before the route is checked, so a bad route still leaves the new
            // speed in place.
            int speed;
            if (int.TryParse(txtSpeedSelect.Text, out speed))
            {
                m_Speed = speed;
                Properties.Settings.Default.Speed = speed;
            }
            else
            {
                MessageBox.Show("Invalid Speed.", "Invalid Motion Parameters", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            // Route text is comma-separated name,spin pairs. For example, "U, 90, T, -90" gives
            // (U,90) then (T,-90). An odd count or a non-integer spin throws and is reported as
            // invalid.
            m_Route = new List<NavInstruction>();
            try
            {
                string[] items = txtNavRoute.Text.Split(',');
                for (int i = 0; i < items.Length; i += 2)
                {
                    NavInstruction ni = new NavInstruction { GlyphName = items[i].Trim(), Spin = int.Parse(items[i + 1].Trim()) };
                    m_Route.Add(ni);
                }
                // Only updates the in-memory setting. Save is called at close or when the tilt
                // changes.
                Properties.Settings.Default.Route = txtNavRoute.Text;
            }
            catch (Exception)
            {
                MessageBox.Show("Invalid Route.", "Invalid Motion Parameters", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }
        //***********************************************************************************
        private void PowerDown()
        {
            // completely inactive
            if (m_KSeeController == null)
                return;
            // Halts before cutting drive power. With no controller this does nothing.
            m_KSeeController.EmergencyHalt();
            m_KSeeController.SetPower(false);
        }

        //***********************************************************************************
        private void GetTelemetry(RobotController.Ping ping)
        {
            // Sends the selected ping and then refreshes the status fields that the behaviors and
            // displays read later in the tick.
            if(m_KSeeController != null)
            {
                m_KSeeController.UpdateSensorData(ping);
                m_KSeeController.UpdateStatus();
            }
        }
        //***********************************************************************************
        private void DisplayTelemetryData()
        {
            // The bearing is shown as robot bearing and distance, or as a placeholder when the
            // target is not seen.
            HotZoneSpec? glyphBearing = GetGlyphBearing();
            if (glyphBearing != null)
                txtGlyphBearing.Text = ((HotZoneSpec)glyphBearing).RobotBearing.ToString() + ", " + ((HotZoneSpec)glyphBearing).Distance.ToString();
            else
                txtGlyphBearing.Text = "No Glyph";
            if(m_KSeeController != null)
            {
                txtLeft.Text = m_KSeeController.IRLeft.ToString() + "/" + m_KSeeController.PingLeft.ToString();
                txtCenter.Text = m_KSeeController.IRCenter.ToString();
                txtRight.Text = m_KSeeController.IRRight.ToString() + "/" + m_KSeeController.PingRight.ToString();
                txtDrivePower.Text = m_KSeeController.DrivePower ? "On" : "Off";
                txtSpeed.Text = m_KSeeController.CurrentSpeed.ToString();
                txtDirection.Text = m_KSeeController.CurrentDirection.ToString();
                txtWheelPosLeft.Text = m_KSeeController.WheelPositionLeft.ToString();
                txtWheelPosRight.Text = m_KSeeController.WheelPositionRight.ToString();
                txtHasArrived.Text = m_KSeeController.HasArrived ? "Yes" : "No";
            }
         }
        //***********************************************************************************
        private void DisplayTelemetryGraphic()
        {
            if (m_KSeeController != null)
            {
                HotZoneSpec? glyphBearing = GetGlyphBearing();
                // White text on red marks a missing target, and black on lime marks a target in
                // view.
                if(glyphBearing == null)
                    SetThumbData(slBearing, Brushes.White, Brushes.Red, glyphBearing);
                else
                    SetThumbData(slBearing, Brushes.Black, Brushes.Lime, glyphBearing);
                // The maxima come from the controller, which was given the limits when the serial
                // link first answered.
                pbLeftIR.Maximum = m_KSeeController.MaxDistanceIR;
                pbLeftPing.Maximum = m_KSeeController.MaxDistancePing;
                pbCenterIR.Maximum = m_KSeeController.MaxDistanceIR;
                pbRightPing.Maximum = m_KSeeController.MaxDistancePing;
                pbRightIR.Maximum = m_KSeeController.MaxDistanceIR;
                txtLeftIR.Text = m_KSeeController.IRLeft.ToString();
                txtLeftPing.Text = m_KSeeController.PingLeft.ToString();
                txtCenterIR.Text = m_KSeeController.IRCenter.ToString();
                txtRightPing.Text = m_KSeeController.PingRight.ToString();
                txtRightIR.Text = m_KSeeController.IRRight.ToString();
                pbLeftIR.Value = m_KSeeController.IRLeft;
                // Any reading under 30 turns its bar yellow as a proximity warning.
                pbLeftIR.Foreground = m_KSeeController.IRLeft < 30 ? Brushes.Yellow : Brushes.Lime;
                pbLeftPing.Value = m_KSeeController.PingLeft;
                pbLeftPing.Foreground = m_KSeeController.PingLeft < 30 ? Brushes.Yellow : Brushes.Lime;
                pbCenterIR.Value = m_KSeeController.IRCenter;
                pbCenterIR.Foreground = m_KSeeController.IRCenter < 30 ? Brushes.Yellow : Brushes.Lime;
                pbRightPing.Value = m_KSeeController.PingRight;
                pbRightPing.Foreground = m_KSeeController.PingRight < 30 ? Brushes.Yellow : Brushes.Lime;
                pbRightIR.Value = m_KSeeController.IRRight;
                pbRightIR.Foreground = m_KSeeController.IRRight < 30 ? Brushes.Yellow : Brushes.Lime;
            }
        }
        // *** Utility routines
        //***********************************************************************************
        private void DisplayDepthFrame(ImageFrame imageDepth)
        {
            // build and display depth image
            byte[] convertedDepthBits = BuildColorDepthFrame(imageDepth);
            // Bgr32 uses 4 bytes per pixel, so the 80x60 depth image has a stride of 320 bytes and
            // a buffer of 19200 bytes.
            PlanarImage image = imageDepth.Image;
            this.imgDepth.Source = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Bgr32, null, convertedDepthBits, image.Width * PixelFormats.Bgr32.BitsPerPixel / 8);
        }
        // *** Utility routines
        //***********************************************************************************
        private void DisplayColorFrame(ImageFrame imageColor, ImageFrame imageDepth)
        {
            // Converts with the Coding4Fun extension and then redraws the hot-zone overlay from an
            // empty canvas.
            imgVideo.Source = imageColor.ToBitmapSource();
            ClearCanvas(cvsVideo);
            // The caller holds the read lock. A scale of 0.5 maps the 640x480 frame onto half-size
            // overlay coordinates, so a zone at x=200 is drawn at 100.
            foreach (HotZoneSpec hz in m_GlyphHotzones)
            {
                DrawHotZone(cvsVideo, 0.5, Brushes.Yellow, hz);
                DrawBearing(cvsVideo, 0.5, Brushes.Lime, hz);
            }
        }

        //***********************************************************************************
        //  convert the depth frame array to a color array to make it viewable in color
        private byte[] BuildColorDepthFrame(ImageFrame imageFrame)
        {
            // convert depth to monochrome
            int height = imageFrame.Image.Height;
            // The output uses 4 bytes per pixel while the input uses 2 bytes per depth sample.
            int width = imageFrame.Image.Width;
            byte[] depthFrame32 = new byte[height * width * 4];
            int dataIndex = 0;
            for (int i = 0; i < height; i++)    // height
            {
                int baseIndex = i * width;
                for (int j = 0; j < width; j++)     // width
                {
                    // Output offset for this pixel. The fourth byte stays 0, and Bgr32 ignores it.
                    int index32 = (j + baseIndex) * 4;
                    // Each depth sample is two bytes with the low byte first.
                    int distance = GetDistance(imageFrame.Image.Bits[dataIndex], imageFrame.Image.Bits[dataIndex + 1]);
                    // A zero reading has no depth and is drawn dark blue so it stands apart from
                    // the grey scale.
                    if (distance == 0)  // depth unknown
                    {
                        depthFrame32[index32] = 64; // blue
                        depthFrame32[index32 + 1] = 0;  // green
                        depthFrame32[index32 + 2] = 0;  // red
                    }
                    else
                    {
                        // intensity = 255 - 255*clamp(d-800, 0, 3200)/3200. So d=800 gives 255,
                        // d=2400 gives 127 after truncation, and d of 4000 or more gives 0.
                        byte intensity = CalcIntensityFromDepth(distance);
                        depthFrame32[index32] = intensity;  // blue
                        depthFrame32[index32 + 1] = intensity;  // green
                        depthFrame32[index32 + 2] = intensity;  // red
                    }
                    // Moves to the next two-byte sample.
                    dataIndex += 2;
                }
            }
            return depthFrame32;
        }


        //***********************************************************************************
        public void DrawHotZone(Canvas canvas, double scale, Brush stroke, HotZoneSpec hz)
        {
            // outline hot zone
            var rect = new Rectangle();
            // The outline rectangle is scaled in size and position by the same factor.
            rect.Stroke = stroke;
            rect.Width = hz.Rectangle.Width * scale;
            rect.Height = hz.Rectangle.Height * scale;
            Canvas.SetLeft(rect, hz.Rectangle.Left * scale);
            Canvas.SetTop(rect, hz.Rectangle.Top * scale);
            canvas.Children.Add(rect);

            // display hot zone name
            var text = new TextBlock { Text = hz.Name, Foreground = stroke, Width = rect.Width, Height = 44, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center};
            Canvas.SetLeft(text, hz.Rectangle.Left * scale);
            // Centres the 44-high label vertically in the box. A 100-high box puts it 28 below the
            // top.
            Canvas.SetTop(text, hz.Rectangle.Top * scale + (rect.Height - text.Height) / 2);
            canvas.Children.Add(text);
            
        }
        //***********************************************************************************
        public void DrawBearing(Canvas canvas, double scale, Brush stroke, HotZoneSpec hz)
        {
            // draw line on bearing
            var line = new Line();
            line.Stroke = stroke;
            // The bearing line is placed at the horizontal centre of the hot zone.
            double xCenter = hz.Rectangle.X + hz.Rectangle.Width/2.0;
            // A 240-tall vertical line matches the 480-row frame at the 0.5 scale used by the
            // caller.
            line.X1 = 1; line.X2 = 1; line.Y1 = 1;  line.Y2 = 240;
            line.HorizontalAlignment = HorizontalAlignment.Left;
            line.VerticalAlignment = VerticalAlignment.Center;
            line.StrokeThickness = 1;
            Canvas.SetLeft(line, xCenter * scale);
            Canvas.SetTop(line, 0);
            canvas.Children.Add(line);

            // write label
            var text = new TextBlock { Text = hz.RobotBearing + ", " + hz.Distance.ToString(), Foreground = stroke, Width = 60, Height = 44, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            Canvas.SetLeft(text, xCenter * scale);
            // The label sits near the foot of the line at a fixed position. It does not depend on
            // scale.
            Canvas.SetTop(text, 220);
            canvas.Children.Add(text);
        }
        //***********************************************************************************
        // Clears the canvas on video
        private void ClearCanvas(Canvas canvas)
        {
            // Removes the previous frame's shapes before redrawing.
            canvas.Children.Clear();
        }

        //***********************************************************************************
        // Shows both the display frame rate, tracking frame rate (unlikely less than display)
        private void DisplayFrameRates()
        {
            // calc frame rate
            m_TotalFrames++;
            // The display updates only after more than a second has passed. For example, 23 ticks
            // in that window with a tracker rate of 28 shows "23/28".
            DateTime currentTime = DateTime.Now;
            if (currentTime.Subtract(m_LastTime) > TimeSpan.FromSeconds(1))
            {
                int frames = m_TotalFrames - m_LastFrames;
                m_LastFrames = m_TotalFrames;
                m_LastTime = currentTime;
                txtFrameRate.Text = frames.ToString() + "/" + m_TrackingFrameRate.ToString();
            }
        }

        //***********************************************************************************
        private void CalcTrackingFrameRate()
        {
            // Same windowing as the display rate, run on the tracker thread. The result is only
            // stored for the UI to show.
            m_TrackingTotalFrames++;
            DateTime currentTime = DateTime.Now;
            if (currentTime.Subtract(m_TrackingLastTime) > TimeSpan.FromSeconds(1))
            {
                int frames = m_TrackingTotalFrames - m_TrackingLastFrames;
                m_TrackingLastFrames = m_TrackingTotalFrames;
                m_TrackingLastTime = currentTime;
                m_TrackingFrameRate = frames;
            }
        }
        //***********************************************************************************
        // This method gets the color and background brushes
        // to be used when drawing the Slider's Thumb
        private void SetThumbData(Slider slider, Brush foreground, Brush background, HotZoneSpec? bearing)
        {
            // get relevant info: value, text
            if (bearing != null)
                slider.Value = ((HotZoneSpec)bearing).RobotBearing;
            else
                slider.Value = 0;
            // Relies on the slider and thumb templates containing parts named PART_Track, Ellipse
            // and Text. If a part is missing, its lookup returns null and the next use throws.
            Track track = slider.Template.FindName("PART_Track", slider) as Track;
            Thumb thumb = track.Thumb;
            Ellipse ellipse = thumb.Template.FindName("Ellipse", thumb) as Ellipse;
            ellipse.Fill = background;
            TextBlock text = thumb.Template.FindName("Text", thumb) as TextBlock;
            if (bearing != null)
            {
                text.Text = ((HotZoneSpec)bearing).RobotBearing.ToString();
                // Shows bearing, distance and glyph name together under the slider.
                txtBearing.Text = ((HotZoneSpec)bearing).RobotBearing.ToString() + ", " + ((HotZoneSpec)bearing).Distance + ", " + ((HotZoneSpec)bearing).Name;
            }
            else
            {
                text.Text = "?";
                txtBearing.Text = "No Glyph";
            }
            text.Foreground = foreground;
            text.Background = background;
        }
        //***********************************************************************************
        //  Convert two depth values to distance in mm
        private int GetDistance(byte firstFrame, byte secondFrame)
        {
            // Low byte first: bytes 0x20, 0x03 give 0x0320, which is 800.
            int distance = firstFrame | (secondFrame << 8);
            return distance;
        }

        //***********************************************************************************
        // Converts the depth in a pixel to an intensity level which can be
        // displayed in the window.
        private byte CalcIntensityFromDepth(double distance)
        {
            // normalize range and convert to intensity
            if (distance == 0)
                return 0;
            else
                return (byte)(255 - (255 * Math.Min(Math.Max(distance - MinDepthDistance, 0), MaxDepthDistanceOffset) / MaxDepthDistanceOffset));
        }
        //***********************************************************************************
        // Converts nullable double to string
        private string DoubleToString(double? number)
        {
            // A null value is shown as "NA".
            if (number != null)
                return number.ToString();
            else
                return "NA";
        }

    }
}
