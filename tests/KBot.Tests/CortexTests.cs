/*
 * Drives a real Cortex against a PtyBoard and the Kinect classes, catching its VisualTrack and
 * AudioTrack events in two blocking queues. Start registers telemetry replies, builds the Cortex
 * and waits until its servo command, its telemetry polling and its audio source have all begun.
 * WithCortex wraps each test so the Cortex is disposed, and its tracking task seen to end, even
 * when an assertion throws. Skeleton frames and beam angles go in through static HandIn hooks on
 * the Kinect classes, and Track drains stale results before waiting for the next one of the wanted
 * status.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using KBotTracker;
using Microsoft.Research.Kinect.Audio;
using Microsoft.Research.Kinect.Nui;
using Xunit;

namespace KBot.Tests
{
    /// <summary>
    /// KBotTracker's Cortex, made as its window makes it, on a pty board that answers T1/T2 and on the
    /// Kinect stand-in (one sensor for the whole process: these tests run one after the other).
    /// </summary>
    public class CortexTests
    {
        /// <summary>
        /// Events are raised on Cortex's own threads; the blocking queues let the test thread wait
        /// for them with a timeout.
        /// </summary>
        private readonly BlockingCollection<Cortex.TrackingResult> m_Visual = new BlockingCollection<Cortex.TrackingResult>();
        private readonly BlockingCollection<Cortex.TrackingResult> m_Audio = new BlockingCollection<Cortex.TrackingResult>();

        private Cortex Start(PtyBoard board)
        {
            board.Reply(">RKT1\r", "<RK10,20,30,40,50");
            board.Reply(">RKT2\r", "<RK120,1,60,3,500,510,1");
            // The 5 is the camera angle the CameraTilt test later reads back as the sensor's
            // elevation.
            Cortex cortex = new Cortex(board.PortName, 5);
            cortex.VisualTrack += m_Visual.Add;
            cortex.AudioTrack += m_Audio.Add;
            // The first servo command centres it at 90, the position the visual bearing numbers
            // start from.
            Assert.True(board.WaitFor(">RKKX90\r"));
            Assert.True(board.WaitFor(">RKT2\r"));          // the visual tracking loop runs
            // Polls up to 500 times at 10 ms, about five seconds, using HandIn(0, 0) as the
            // readiness probe; a timeout here is not asserted, so a slow start shows up later as a
            // missing audio result.
            for (int i = 0; i < 500 && !KinectAudioSource.HandIn(0, 0); i++)
                Thread.Sleep(10);                            // the audio thread has started its source
            return cortex;
        }

        /// <summary>Runs the body on a started Cortex, then disposes it and waits for its tracking task to end.</summary>
        private void WithCortex(Action<PtyBoard, Cortex> body)
        {
            using (PtyBoard board = new PtyBoard())
            {
                Cortex cortex = Start(board);
                try
                {
                    body(board, cortex);
                }
                finally
                {
                    cortex.Dispose();
                    // Waiting inside finally makes a hung tracking task fail this test instead of
                    // running on into the next, which shares the one sensor.
                    Assert.True(TrackingTask(cortex).Wait(5000));
                }
            }
        }

        private static Task TrackingTask(Cortex cortex)
        {
            // If the private field is renamed, GetField returns null and every test throws here.
            return (Task)typeof(Cortex).GetField("m_TrackingTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cortex);
        }

        private static SkeletonFrame Person(float shoulderX, float distance, bool personTracked = true, bool shoulderTracked = true)
        {
            // The body and the shoulder joint carry the same X and Z; TrackingID 7 and the quality
            // are read back from the results to show they come from this skeleton.
            SkeletonData person = new SkeletonData
            {
                TrackingState = personTracked ? SkeletonTrackingState.Tracked : SkeletonTrackingState.NotTracked,
                Position = new Vector { X = shoulderX, Z = distance },
                Quality = SkeletonQuality.ClippedBottom,
                TrackingID = 7
            };
            person.Joints[JointID.ShoulderCenter] = new Joint
            {
                ID = JointID.ShoulderCenter,
                Position = new Vector { X = shoulderX, Y = 0.2f, Z = distance },
                TrackingState = shoulderTracked ? JointTrackingState.Tracked : JointTrackingState.NotTracked
            };
            // The frame's first skeleton is untracked, so a result for this person shows Cortex
            // looked past that slot.
            return new SkeletonFrame(new SkeletonData { TrackingState = SkeletonTrackingState.NotTracked }, person);
        }

        /// <summary>Hands the frame in (if any) and returns the next visual result of that status.</summary>
        private Cortex.TrackingResult Track(SkeletonFrame frame, Cortex.TrackStatus status)
        {
            Cortex.TrackingResult result;
            // Drains results left from earlier frames so the wait below cannot return a stale one.
            while (m_Visual.TryTake(out result)) { }
            // A null frame hands nothing in, for the NoFrame case that Cortex reports on its own.
            if (frame != null)
                Runtime.Kinects[0].SkeletonEngine.HandIn(frame);
            // Results of other statuses are skipped; each wait lasts up to five seconds and a full
            // timeout throws.
            while (m_Visual.TryTake(out result, 5000))
            {
                if (result.Status == status)
                    return result;
            }
            throw new Xunit.Sdk.XunitException("no " + status + " result");
        }

        [Fact]
        public void Visual_TrackedShoulder_GivesBearingAndDistance()
        {
            WithCortex((board, cortex) =>
            {
                cortex.CurrentTrackingMode = Cortex.TrackingMode.Visual;

                Cortex.TrackingResult result = Track(Person(-0.25f, 2.0f), Cortex.TrackStatus.Tracking);
                Assert.Equal(Cortex.TrackingMode.Visual, result.ResultType);
                Assert.Equal(105, result.Bearing);            // 15 of 60 off centre, servo at 90
                // Z of 2.0 reads back as distance 200.
                Assert.Equal(200, result.Distance);
                Assert.Equal(7, result.TrackingID);
                Assert.Equal(SkeletonQuality.ClippedBottom, result.Quality);

                // With zoom on, the same frame gives distance 150 instead of 200.
                cortex.UsingZoom = true;
                Assert.Equal(150, Track(Person(-0.25f, 2.0f), Cortex.TrackStatus.Tracking).Distance);
            });
        }

        [Fact]
        public void Visual_ActiveTracking_PansTheServoWhenMoreThan20OffCentre()
        {
            WithCortex((board, cortex) =>
            {
                cortex.CurrentTrackingMode = Cortex.TrackingMode.Visual;
                cortex.ActiveTracking = true;

                Track(Person(-0.25f, 2.0f), Cortex.TrackStatus.Tracking);
                // At X -0.25 the person is 15 off centre, inside the 20 margin, so the servo stays
                // at 90.
                Assert.Equal(90, cortex.CurrentServoPos);
                // X -0.5 is 30 off centre each time, so each frame adds 30 as the servo follows:
                // 120, 150, 180, then 210, whose command is capped at 180.
                foreach (int expected in new[] { 120, 150, 180, 210 })
                {
                    Assert.Equal(expected, Track(Person(-0.5f, 2.0f), Cortex.TrackStatus.Tracking).Bearing);
                    Assert.True(board.WaitFor(">RKKX" + System.Math.Min(expected, 180) + "\r"));
                }
                Assert.Equal(180, cortex.CurrentServoPos);
            });
        }

        [Fact]
        public void Visual_LostTrack_KeepsTheLastBearing()
        {
            WithCortex((board, cortex) =>
            {
                cortex.CurrentTrackingMode = Cortex.TrackingMode.Visual;
                // One tracked frame sets the last bearing to 105; each of the three failure
                // statuses that follow reports it unchanged.
                Track(Person(-0.25f, 2.0f), Cortex.TrackStatus.Tracking);

                Assert.Equal(105, Track(Person(-0.25f, 2.0f, personTracked: false), Cortex.TrackStatus.NoPerson).Bearing);
                // Only the shoulder joint is untracked here, giving NoJoint although the person is
                // tracked, and X 0.25 is on the other side, so an updated bearing would differ.
                Assert.Equal(105, Track(Person(0.25f, 2.0f, shoulderTracked: false), Cortex.TrackStatus.NoJoint).Bearing);
                // Nothing is handed in, so this waits for Cortex to report NoFrame by itself
                // within five seconds.
                Assert.Equal(105, Track(null, Cortex.TrackStatus.NoFrame).Bearing);
            });
        }

        [Fact]
        public void Audio_BeamAngle_GivesTheBearing_ActiveTrackingPans_OtherModesIgnoreIt()
        {
            WithCortex((board, cortex) =>
            {
                cortex.CurrentTrackingMode = Cortex.TrackingMode.Audio;

                // Angles go in as radians; -30 degrees gives bearing 120 and 20 degrees gives 70,
                // that is 90 minus the beam angle in degrees.
                Assert.True(KinectAudioSource.HandIn(-30 / 57.29577951308232, 1));
                Assert.Equal(120, cortex.LastAudioTrack.Bearing);
                Assert.Equal(120, m_Audio.Take().Bearing);
                KinectAudioSource.HandIn(20 / 57.29577951308232, 1);
                Assert.Equal(70, cortex.LastAudioTrack.Bearing);
                Assert.Equal(Cortex.TrackingMode.Audio, m_Audio.Take().ResultType);

                // With active tracking the beam at -30 degrees also pans the servo to 120.
                cortex.ActiveTracking = true;
                KinectAudioSource.HandIn(-30 / 57.29577951308232, 1);
                Assert.True(board.WaitFor(">RKKX120\r"));
                Assert.Equal(120, cortex.CurrentServoPos);

                // The result of the last beam is taken first so the queue is empty; in Visual mode
                // a new beam raises no audio event and LastAudioTrack stays at 120.
                cortex.CurrentTrackingMode = Cortex.TrackingMode.Visual;
                m_Audio.Take();
                KinectAudioSource.HandIn(20 / 57.29577951308232, 1);
                Assert.Empty(m_Audio);
                Assert.Equal(120, cortex.LastAudioTrack.Bearing);
            });
        }

        [Fact]
        public void Telemetry_ShowsWhatTheBoardLastAnswered()
        {
            WithCortex((board, cortex) =>
            {
                board.Reply(">RKT1\r", "<RK11,21,31,41,51");
                board.Reply(">RKT2\r", "<RK90,0,30,2,5,6,0");
                board.Take(100, 0);                          // lines that may have had the old replies
                // Waiting for T1, T2 and then T1 again makes sure a full poll cycle ran after the
                // new replies were registered.
                Assert.True(board.WaitFor(">RKT1\r"));
                Assert.True(board.WaitFor(">RKT2\r"));
                Assert.True(board.WaitFor(">RKT1\r"));

                // KinectPosition is left out of this list, so the 90 that opens the T2 reply is
                // not checked; the sixth value compared is DrivePower.
                Assert.Equal(new[] { 11, 21, 31, 41, 51, 0, 30, 2, 5, 6, 0 }, new[]
                {
                    cortex.IRLeft, cortex.IRRight, cortex.PingLeft, cortex.PingCenter, cortex.PingRight,
                    cortex.DrivePower ? 1 : 0, cortex.CurrentSpeed, (int)cortex.CurrentDirection,
                    cortex.WheelPositionLeft, cortex.WheelPositionRight, cortex.HasArrived ? 1 : 0
                });
            });
        }

        [Fact]
        public void CameraTilt_StartsAtTheWindowsAngle_SetCameraAngleTilts()
        {
            WithCortex((board, cortex) =>
            {
                // The elevation starts at the angle passed to the constructor in Start, and
                // SetCameraAngle changes it.
                Assert.Equal(5, Runtime.Kinects[0].NuiCamera.ElevationAngle);
                cortex.SetCameraAngle(-10);
                Assert.Equal(-10, Runtime.Kinects[0].NuiCamera.ElevationAngle);
            });
        }

        [Fact]
        public void Dispose_EndsTheTrackingAndClosesThePort()
        {
            WithCortex((board, cortex) =>
            {
                cortex.CurrentTrackingMode = Cortex.TrackingMode.Visual;      // the task waits for skeleton frames
                // WithCortex then calls Dispose a second time, so this test also covers a repeated
                // Dispose.
                cortex.Dispose();

                Assert.True(TrackingTask(cortex).IsCompleted);                // Dispose waited for the tracking task
                Assert.False(KinectAudioSource.HandIn(0, 0));                  // the audio thread stopped its source
                Assert.Equal(KinectStatus.Disconnected, Runtime.Kinects[0].Status);
                // Drops lines already received; SetPower is expected to return without throwing
                // once the port is closed, and nothing arrives within one second.
                board.Take(100, 0);
                cortex.SetPower(true);
                Assert.Null(board.Take(1, 1000)[0]);                           // the port is closed
            });
        }
    }
}
