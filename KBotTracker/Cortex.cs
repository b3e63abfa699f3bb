using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Research.Kinect.Nui;
using Microsoft.Research.Kinect.Audio;
using Coding4Fun.Kinect.Wpf;
using Microsoft.Speech.Recognition;
using System.Threading.Tasks;

namespace KBotTracker
{
    /// <summary>
    /// Management class for the KBot Kinect telepresence robot.
    /// </summary>
    internal class Cortex
    {
        /// <summary>Manager for the KBot serial connection.</summary>
        private Controller m_KBot;

        /// <summary>Manager for the Kinect NUI features.</summary>
        private Runtime m_NUI;

        /// <summary>
        /// Delegate function (post) for visual tracking events.
        /// </summary>
        public delegate void TrackingHandler(TrackingResult result);

        /// <summary>
        /// Data structure that expresses the degree/type of tracking.
        /// </summary>
        public enum TrackingMode
        {
            /// <summary>The "Visual" tracking mode.</summary>
            Visual,

            /// <summary>The "Audio" tracking mode.</summary>
            Audio,

            /// <summary>Not tracking.</summary>
            None
        };

        /// <summary>
        /// Data structure describing the status of the tracking system.
        /// </summary>
        public enum TrackStatus
        {
            /// <summary>A skeleton is detected and tracking occurs.</summary>
            Tracking,

            /// <summary>No frame data from the Kinect sensor.</summary>
            NoFrame,

            /// <summary>No person detected.</summary>
            NoPerson,

            /// <summary>No joint detected.</summary>
            NoJoint
        };

        /// <summary>
        /// Data structure for conveying the results of a tracking event.
        /// </summary>
        public struct TrackingResult
        {
            /// <summary>The type of tracking data returned</summary>
            public TrackingMode ResultType { get; set; }

            /// <summary>The status code of the tracking event.</summary>
            public TrackStatus Status { get; set; }

            /// <summary>The bearing to the object being tracked.</summary>
            public int Bearing { get; set; }

            /// <summary>The distance, in cm, to the object being tracked.</summary>
            public double Distance { get; set; }

            /// <summary>The quality associated with the skeleton tracking (visual tracking).</summary>
            public SkeletonQuality Quality { get; set; }

            /// <summary>The tracking id associated with the skeleton tracking (visual tracking).</summary>
            public int TrackingID { get; set; }
        };

        /// <summary>
        /// m_StopAudioTracking is set only by Dispose, and it ends the audio thread's loop.
        /// </summary>
        private TrackingMode m_TrackingMode = TrackingMode.None;
        private bool m_ActiveTracking = false;
        private bool m_StopAudioTracking = false;
        private string m_PortName;
        private int m_CameraAngle;
        private bool m_UsingZoom = false;
        /// <summary>
        /// Last commanded servo position, not a reading. It starts at 0.
        /// </summary>
        private int m_CurrentKinectPos;
        private TrackingResult m_LastVisualTrack;
        private TrackingResult m_LastAudioTrack;
        /// <summary>
        /// Id of the speech recognizer that AudioTrackingWithSR looks for.
        /// </summary>
        private const string RecognizerId = "SR_MS_en-US_Kinect_10.0";
        private Task m_TrackingTask;
        private System.Threading.CancellationTokenSource m_TrackingTaskCancel;
        private Thread m_AudioTrackThread;
        private bool m_Disposed = false;

        #region Constructor and Dispose
        
        /// <summary>
        /// Constructor function.
        /// </summary>
        /// <param name="portName">Name of the communications port to use connecting to KBot.</param>
        /// <param name="cameraAngle">Specifies the inital angle/positioning of the Kinect sensor camera.</param>
        public Cortex(string portName, int cameraAngle)
        {
            m_PortName = portName;
            m_CameraAngle = cameraAngle;

            // The controller must exist before SetKinectPosition below, which sends through it.
            m_KBot = new Controller(m_PortName);

            // Start the task that handles visual tracking.
            SetKinectPosition(90);
            // The centring call above sleeps 270 ms, from the starting position 0 to 90. m_NUI is
            // set inside the task, so it stays null until the task has run InitializeNui.
            m_TrackingTaskCancel = new System.Threading.CancellationTokenSource();
            m_TrackingTask = new Task(VisualTracking, m_TrackingTaskCancel.Token);
            m_TrackingTask.Start();

            /*
             * Start the thread to do audio tracking.
             */
            m_AudioTrackThread = new System.Threading.Thread(AudioTracking);
            // The audio source is created on this thread, so its apartment is set before Start.
            m_AudioTrackThread.SetApartmentState(System.Threading.ApartmentState.MTA);
            m_AudioTrackThread.Start();
        }

        /// <summary>
        /// Public dispose method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Method containing the disposal logic.
        /// </summary>
        /// <param name="disposing">Boolean value that controls graceful disposal of resources.</param>
        private void Dispose(bool disposing)
        {
            // A second call does nothing.
            if (!m_Disposed)
            {
                if (disposing)
                {
                    // Stop the visual tracking task.
                    m_TrackingTaskCancel.Cancel();
                    Task.WaitAny(m_TrackingTask);   // let it end before what it uses goes (WaitAny does not rethrow its failure)
                    
                    // Stop the audio tracking thread.
                    m_StopAudioTracking = true;
                    // The audio loop reads the flag, stops its source and returns; Join waits for
                    // that.
                    m_AudioTrackThread.Join();

                    // Dispose of the KBot controller.
                    m_KBot.Dispose();

                    // Dispose of the Kinect NUI, if the tracking task got it.
                    if (m_NUI != null)
                        m_NUI.Uninitialize();
                }
            }
            m_Disposed = true;
        }
        #endregion Constructor and Dispose

        #region Controller Methods
        
        /// <summary>
        /// The controller methods below forward directly, with no checks in this class.
        /// </summary>
        public void SetSensorScan(bool IsOn)
        {
            m_KBot.SetSensorScan(IsOn);
        }
        
        public void SetPower(bool IsOn)
        {
            m_KBot.SetPower(IsOn);
        }

        public void SetSpeed(int speed)
        {
            m_KBot.SetSpeed(speed);
        }

        public void MoveForward()
        {
            m_KBot.MoveForward();
        }

        public void MoveForward(int distance)
        {
            m_KBot.MoveForward(distance);
        }

        public void MoveForward(int speed, int distance)
        {
            m_KBot.MoveForward(speed, distance);
        }

        public void MoveReverse()
        {
            m_KBot.MoveReverse();
        }

        public void MoveReverse(int speed)
        {
            m_KBot.MoveReverse(speed);
        }

        public void Halt()
        {
            m_KBot.Halt();
        }

        public void EmergencyHalt()
        {
            m_KBot.EmergencyHalt();
        }
        
        public void TurnLeft(int bias)
        {
            m_KBot.TurnLeft(bias);
        }
        
        public void TurnRight(int bias)
        {
            m_KBot.TurnRight(bias);
        }

        public void SetCameraAngle(int tilt)
        {
            if (m_NUI != null)      // null until the tracking task has got the sensor, and when there is none
                m_NUI.NuiCamera.ElevationAngle = tilt;
        }
        #endregion Controller Methods

        #region Public Properties
        /// <summary>
        /// Get the last visual tracking result.
        /// </summary>
        public TrackingResult LastVisualTrack
        {
            get { return m_LastVisualTrack; }
        }
        
        /// <summary>
        /// Get the last audio tracking results.
        /// </summary>
        public TrackingResult LastAudioTrack
        {
            get { return m_LastAudioTrack; }
        }

        /// <summary>
        /// These read the controller's latest values, which the tracking task refreshes on every
        /// pass of its loop.
        /// </summary>
        public int IRLeft
        {
            get { return m_KBot.IRLeft; }
        }

        public int IRRight
        {
            get { return m_KBot.IRRight; }
        }

        public int PingLeft
        {
            get { return m_KBot.PingLeft; }
        }

        public int PingCenter
        {
            get { return m_KBot.PingCenter; }
        }

        public int PingRight
        {
            get { return m_KBot.PingRight; }
        }

        public bool DrivePower
        {
            get { return m_KBot.DrivePower; }
        }

        public int CurrentSpeed
        {
            get { return m_KBot.CurrentSpeed; }
        }

        public Controller.Direction CurrentDirection
        {
            get { return m_KBot.CurrentDirection; }
        }

        public int WheelPositionLeft
        {
            get { return m_KBot.WheelPositionLeft; }
        }

        public int WheelPositionRight
        {
            get { return m_KBot.WheelPositionRight; }
        }

        public bool HasArrived
        {
            get { return m_KBot.HasArrived; }
        }

        public TrackingMode CurrentTrackingMode
        {
            get { return m_TrackingMode; }
            set { m_TrackingMode = value; }
        }

        public bool ActiveTracking
        {
            get { return m_ActiveTracking; }
            set 
            {
                m_ActiveTracking = value;
                // Turning tracking off recentres the sensor at 90 and blocks the caller for the
                // move time.
                if (!m_ActiveTracking)
                    SetKinectPosition(90);
            }
        }

        public bool UsingZoom
        {
            get { return this.m_UsingZoom; }
            set { this.m_UsingZoom = value; }
        }

        public int CurrentServoPos
        {
            get { return m_CurrentKinectPos; }
        }
        #endregion Public Properties

        #region KBot Peripheral Management
        /// <summary>
        /// Initializes the Kinect NUI.
        /// </summary>
        private void InitializeNui()
        {
            // Skeletal tracking only; no colour or depth stream is opened here.
            m_NUI = Runtime.Kinects[0];

            m_NUI.Initialize(RuntimeOptions.UseSkeletalTracking);

            m_NUI.SkeletonEngine.TransformSmooth = true;
            
            // Smoothing 0.75 with no correction or prediction. The radii are in metres.
            var parameters = new TransformSmoothParameters
            {
                Smoothing = 0.75f,
                Correction = 0.0f,
                Prediction = 0.0f,
                JitterRadius = 0.05f,
                MaxDeviationRadius = 0.04f
            };
            m_NUI.SkeletonEngine.SmoothParameters = parameters;

            m_NUI.SkeletonEngine.IsEnabled = true;
        }

        /// <summary>
        /// Handles movement of the Kinect sensor.
        /// </summary>
        /// <param name="pos">Specifies the new position/direction/bearing of the Kinect Sensor.</param>
        private void SetKinectPosition(int pos)
        {
            int bearing = Math.Max(0, Math.Min(pos, 180)); // clamp to 0 to 180
            int timeToSleep = Math.Abs(m_CurrentKinectPos - bearing) * 3;   // 3 ms per degree of rotation.
            // The target is recorded before the command, so the next call measures its wait from
            // this position.
            m_CurrentKinectPos = bearing;

            m_KBot.SetKinectPosition(bearing);
            // From 90 to 150 this sleeps 180 ms. It blocks whichever thread calls: the tracking
            // task or the beam-change handler.
            System.Threading.Thread.Sleep(timeToSleep);
        }

        /// <summary>
        /// Method that performs visual tracking tasks.
        /// </summary>
        private void VisualTracking()
        {
            // First setup the depth/rgb tracking system for visual tracking.
            InitializeNui();

            // Physically point the camera to the desired inital height.
            m_NUI.NuiCamera.ElevationAngle = m_CameraAngle;

            // Go into message loop.
            while (true)
            {
                // Find out if tracking has been cancelled, and if so break out of the
                // while loop to allow the task to end gracefully.
                if (m_TrackingTaskCancel.Token.IsCancellationRequested)
                    break;

                // Update KBot sensor data, including IR sensors, range calculations, motor status,
                // and determine if data has changed in comparison to previous data. Raises events
                // to connected windows when new data is found.
                m_KBot.UpdateSensorData();
                // Update KBot operational data, including drive power, speed, direction,
                // wheels positions/encoders, and status of movement (if arrived, etc.) and 
                // determine if data has changed in comparison to previous data. Raises events to 
                // connected windows when new data is found.
                m_KBot.UpdateStatus();
                
                // The controller is polled on every pass; skeleton frames are read only in Visual
                // mode. GetNextFrame waits up to 1000 ms and gives null when no frame arrives.
                if (m_TrackingMode == TrackingMode.Visual)
                {
                    var frame = m_NUI.SkeletonEngine.GetNextFrame(1000);

                    if (frame != null)
                    {
                        // Only the first fully tracked skeleton is followed.
                        var data = frame.Skeletons.Where(s => s.TrackingState == SkeletonTrackingState.Tracked).FirstOrDefault();

                        if (data != null)
                        {
                            var joint = data.Joints[JointID.ShoulderCenter];

                            if (joint.TrackingState == JointTrackingState.Tracked)
                            {
                                // Maps the joint onto a 60 by 60 grid, so 30 is straight ahead.
                                var pJoint = joint.ScaleTo(60, 60, .5f, .5f);

                                // a change in joint at position 30 (160) represents 0, so we'll use difference 
                                // as a power of rotation to adjust the servos

                                var difference = Convert.ToInt32(30 - Math.Round(pJoint.Position.X, 0));
                                // X 5 gives difference 25 and newPos = current + 25. X 12 gives
                                // 18, which does not exceed 20, so the sensor stays put.
                                int newPos = m_CurrentKinectPos + difference;

                                // The recorded Bearing below is newPos whether or not this block
                                // moves the sensor.
                                if (m_TrackingMode == TrackingMode.Visual && m_ActiveTracking == true)
                                {
                                    // Only reposition if the change is greater than 20 degrees.
                                    if (Math.Abs(difference) > 20)
                                    {
                                        // Move kinect position
                                        SetKinectPosition(newPos);

                                        // Wait for the move...
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                }

                                // Record the results...
                                m_LastVisualTrack = new TrackingResult
                                {
                                    Status = TrackStatus.Tracking,
                                    Bearing = newPos,
                                    Distance = Meters2Centimeters(data.Position.Z, 0, m_UsingZoom),
                                    Quality = data.Quality,
                                    TrackingID = data.TrackingID
                                };
                            }
                            else
                            {
                                // Keeps the previous bearing, distance, quality and id, and only
                                // changes the status.
                                m_LastVisualTrack = new TrackingResult
                                {
                                    Status = TrackStatus.NoJoint,
                                    Bearing = m_LastVisualTrack.Bearing,
                                    Distance = m_LastVisualTrack.Distance,
                                    Quality = m_LastVisualTrack.Quality,
                                    TrackingID = m_LastVisualTrack.TrackingID
                                };
                            }
                        }
                        else
                        {
                            m_LastVisualTrack = new TrackingResult
                            {
                                Status = TrackStatus.NoPerson,
                                Bearing = m_LastVisualTrack.Bearing,
                                Distance = m_LastVisualTrack.Distance,
                                Quality = m_LastVisualTrack.Quality,
                                TrackingID = m_LastVisualTrack.TrackingID
                            };
                        }
                    }
                    else
                    {
                        m_LastVisualTrack = new TrackingResult
                        {
                            Status = TrackStatus.NoFrame,
                            Bearing = m_LastVisualTrack.Bearing,
                            Distance = m_LastVisualTrack.Distance,
                            Quality = m_LastVisualTrack.Quality,
                            TrackingID = m_LastVisualTrack.TrackingID
                        };
                    }

                    // Signal event handler with visual tracking results.
                    // If there are any event subscribers...
                    if (VisualTrack != null)
                    {
                        // Set just before raising, so subscribers always see Visual.
                        m_LastVisualTrack.ResultType = TrackingMode.Visual;
                        VisualTrack(m_LastVisualTrack);
                    }
                }
            }
        }

        /// <summary>
        /// Method that performs audio tracking tasks in the audio task thread based on the Microsoft Speech API.
        /// </summary>
        private void AudioTrackingWithSR()
        {
            /*
             * http://www.microsoft.com/download/en/details.aspx?displaylang=en&id=29476
             */

            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            using (var source = new KinectAudioSource())
            {
                // To pick the best sensor for speech recognition
                source.FeatureMode = true;
                source.AutomaticGainControl = false;

                // SystemMode mode should be Optibeam or SingleChannel AEC only
                source.SystemMode = SystemMode.OptibeamArrayOnly;

                // The recognizer must be installed. With none matching, FirstOrDefault yields null
                // and the using statement below throws.
                var recognizerInfo = SpeechRecognitionEngine.InstalledRecognizers().Where(r => r.Id == RecognizerId).FirstOrDefault();
                source.BeamChanged += new System.EventHandler<BeamChangedEventArgs>(source_BeamChanged);
                using (var sre = new SpeechRecognitionEngine(recognizerInfo.Id))
                {
                    var speechChoices = new Choices();
                    speechChoices.Add("red");
                    speechChoices.Add("blue");
                    speechChoices.Add("green");

                    var builder = new GrammarBuilder { Culture = recognizerInfo.Culture };
                    builder.Append(speechChoices);

                    var completed = new Grammar(builder);
                    sre.LoadGrammar(completed);
                    sre.SpeechRecognized += new System.EventHandler<SpeechRecognizedEventArgs>(SreSpeechRecognized);
                    sre.SpeechHypothesized += new System.EventHandler<SpeechHypothesizedEventArgs>(SreSpeechHypothesized);
                    sre.SpeechRecognitionRejected += new System.EventHandler<SpeechRecognitionRejectedEventArgs>(SreSpeechRecognitionRejected);

                    using (Stream s = source.Start())
                    {
                        // PCM at 16000 samples per second, 16 bits, one channel: 16000 * 2 = 32000
                        // bytes per second in 2-byte blocks.
                        sre.SetInputToAudioStream(s, new Microsoft.Speech.AudioFormat.SpeechAudioFormatInfo(Microsoft.Speech.AudioFormat.EncodingFormat.Pcm, 16000, 16, 1, 32000, 2, null));
                        sre.RecognizeAsync(RecognizeMode.Multiple);
                        // Runs until Dispose sets the flag; recognition results arrive through the
                        // events meanwhile.
                        while (!m_StopAudioTracking)
                        {
                            if (source.SoundSourcePositionConfidence > 0.9)
                            {
                                var temp = source.SoundSourcePosition * 57.29577951308232;
                            }
                        }
                        sre.RecognizeAsyncCancel();
                        source.Stop();
                    }
                }
            }
        }

        private void AudioTracking()
        {
            /*
             * http://www.microsoft.com/download/en/details.aspx?displaylang=en&id=29476
             */

            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            using (var source = new KinectAudioSource())
            {
                // SystemMode mode should be Optibeam or SingleChannel AEC only
                source.SystemMode = SystemMode.OptibeamArrayOnly;
                
                source.BeamChanged += new System.EventHandler<BeamChangedEventArgs>(source_BeamChanged);

                // The source stays started until Dispose sets m_StopAudioTracking. Beam changes
                // are handled meanwhile in source_BeamChanged.
                using (source.Start())
                {
                    while (!m_StopAudioTracking)
                    {
                        if (source.SoundSourcePositionConfidence > 0.9)
                        {
                            var temp = source.SoundSourcePosition * 57.29577951308232;
                        }
                    }
                    source.Stop();
                }
            }
        }
        #endregion KBot Peripheral Management

        #region Additional Event Handlers

        /// <summary>
        /// Acts only in Audio mode; other modes ignore beam changes.
        /// </summary>
        void source_BeamChanged(object sender, BeamChangedEventArgs e)
        {
            if (m_TrackingMode == TrackingMode.Audio)
            {
                // Audio converstion math:
                // 1 radian = 57.29577951308232 degrees
                // 1 degree = 0.01745329251994329 radians
                double Degrees = e.Angle * 57.29577951308232;
                // e.Angle is in radians: 0.35 gives 20.05, rounded to 20.
                int iDegrees = Convert.ToInt32(Math.Round(Degrees,0));
                if (m_ActiveTracking)
                {
                    // The sensor turns against the beam's sign: at 90 a beam of 20 moves it to 70.
                    // The fixed 1000 ms wait below then adds to the move time on the thread that
                    // raised the event.
                    int newPos = m_CurrentKinectPos - iDegrees;

                    // Move kinect position
                    SetKinectPosition(newPos);

                    // Wait for the move...
                    System.Threading.Thread.Sleep(1000);
                }
                // The reported bearing is centred on 90: -20 gives 110, 20 gives 70, 0 gives 90.
                if (iDegrees < 0)
                    iDegrees = Math.Abs(iDegrees) + 90; // when negative the audio
                else                                    // direction is backwards.
                    iDegrees = 90 - iDegrees;
                // Distance, quality and id stay at their defaults in audio results.
                m_LastAudioTrack = new TrackingResult
                {
                    ResultType = TrackingMode.Audio,
                    Bearing = iDegrees,
                    Status = TrackStatus.Tracking
                };
                if (AudioTrack != null)
                    AudioTrack(m_LastAudioTrack);
            }
        }

        void SreSpeechRecognitionRejected(object sender, SpeechRecognitionRejectedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("Speech Rejected");
        }

        void SreSpeechHypothesized(object sender, SpeechHypothesizedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("Speech Hypothesized: " + e.Result.Text);
        }

        void SreSpeechRecognized(object sender, SpeechRecognizedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("Speech Recognized: " + e.Result.Text);
        }
        #endregion

        #region Conversion Functions
        /// <summary>
        /// digits goes to Math.Round. VisualTracking passes 0, giving whole centimetres.
        /// </summary>
        private double Meters2Centimeters(float meters, int digits, bool usingZoom)
        {
            double cm = meters * 100;
            // With zoom the value is cut by a quarter: 2.0 m gives 200 cm, or 150 with zoom.
            if (usingZoom)
                return Math.Round(cm - (cm * .25), digits); // zoom scale factor.
            else return Math.Round(cm, digits);
        }

        private double Meters2Inches(float meters, int digits, bool usingZoom)
        {
            // 1 m = 39.37 in
            double inches = meters * 39.37;
            // 2.0 m gives 78.74 in, or 59.055 before rounding with zoom.
            if (usingZoom)
                return Math.Round(inches - (inches * .25), digits); // zoom scale factor.
            else return Math.Round(inches, digits);
        }

        #endregion

        #region Events
        /// <summary>
        /// Event signalled by visual tracking.
        /// </summary>
        public event TrackingHandler VisualTrack;
        /// <summary>
        /// Event signalled by audio tracking.
        /// </summary>
        public event TrackingHandler AudioTrack;
        #endregion
    }
}
