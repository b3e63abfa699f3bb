/*
 * Exercises a serial robot controller against a pseudo-terminal board that records each line the
 * controller writes and answers chosen command lines with canned replies. Every test opens the
 * board and controller the same way, then checks either the exact command lines written or the
 * properties parsed from a reply. Replies are registered with Reply before the call that sends the
 * matching command. The move test relies on the controller polling the status command until the
 * board reports arrival or stops answering.
 */
using System.Threading.Tasks;
using KSeeM1;
using Xunit;

namespace KBot.Tests
{
    /// <summary>KSeeM1's RobotController (the TS / TC TL TR TN dialect).</summary>
    public class RobotControllerTests
    {
        // As KSeeM1's MainWindow sets it up once the board answers.
        private static RobotController Open(PtyBoard board)
        {
            // The two maximums set below are what the reading tests expect over-range values to be
            // clipped to, and what zero infrared or unasked ping readings come back as.
            RobotController robot = new RobotController(board.PortName);
            robot.MaxDistanceIR = 80;
            robot.MaxDistancePing = 255;
            return robot;
        }

        /// <summary>
        /// The calls below should yield 22 lines; the expected list ends in null, so Take must find
        /// no 23rd line within its wait, which shows the out-of-range Kinect calls wrote nothing.
        /// </summary>
        [Fact]
        public void Commands_WriteTheirLines_KinectOnlyFrom0To180()
        {
            using (PtyBoard board = new PtyBoard())
            using (RobotController robot = Open(board))
            {
                robot.SetPower(true);
                robot.SetPower(false);
                robot.SetSpeed(60);
                robot.MoveForward();
                robot.MoveForward(50, false);
                // Speed comes first: MoveForward(40, 30, false) writes the speed line RKS40 and
                // then the distance move RKFX30, so it takes two entries in the expected list.
                robot.MoveForward(40, 30, false);
                robot.MoveReverse();
                robot.MoveReverse(20, false);
                robot.MoveReverse(40, 20, false);
                robot.Halt();
                robot.EmergencyHalt();
                // SoftReset writes the same RKEH line as EmergencyHalt, which is why RKEH appears
                // twice in a row.
                robot.SoftReset();
                robot.TurnLeft(90);
                robot.TurnRight(45);
                // Clockwise spins use the right-turn codes (RKRT, RKRX) and counterclockwise ones
                // the left codes (RKLF, RKLX).
                robot.SpinCW();
                robot.SpinCW(30, false);
                robot.SpinCCW();
                robot.SpinCCW(30, false);
                // -1 and 181 lie outside 0 to 180 and send nothing; 0 and 180 send RKKX0 and
                // RKKX180.
                robot.SetKinectPosition(-1);
                robot.SetKinectPosition(0);
                robot.SetKinectPosition(180);
                robot.SetKinectPosition(181);
                Assert.Equal(180, robot.KinectPosition);            // the last position sent

                Assert.Equal(new[]
                {
                    ">RKP1\r", ">RKp1\r", ">RKS60\r", ">RKFW\r", ">RKFX50\r", ">RKS40\r", ">RKFX30\r", ">RKBK\r",
                    ">RKBX20\r", ">RKS40\r", ">RKBX20\r", ">RKHL\r", ">RKEH\r", ">RKEH\r", ">RKLX90\r", ">RKRX45\r",
                    ">RKRT\r", ">RKRX30\r", ">RKLF\r", ">RKLX30\r", ">RKKX0\r", ">RKKX180\r", null
                }, board.Take(23, 500));
            }
        }

        [Fact]
        public void UpdateSensorData_StoresThePingAskedFor_NoneSetsAllToTheMaximum()
        {
            using (PtyBoard board = new PtyBoard())
            using (RobotController robot = Open(board))
            {
                // Each reply carries three infrared values and one ping; the command letter (L, C,
                // R, N) picks which ping property the fourth value lands in.
                board.Reply(">RKTL\r", "<RK11,22,33,44");
                board.Reply(">RKTC\r", "<RK11,22,33,55");
                board.Reply(">RKTR\r", "<RK11,22,33,66");
                board.Reply(">RKTN\r", "<RK11,22,33,0");

                Assert.True(robot.UpdateSensorData(RobotController.Ping.Left));
                Assert.True(robot.UpdateSensorData(RobotController.Ping.Center));
                Assert.True(robot.UpdateSensorData(RobotController.Ping.Right));
                Assert.Equal(new[] { 11, 22, 33, 44, 55, 66 },
                    new[] { robot.IRLeft, robot.IRCenter, robot.IRRight, robot.PingLeft, robot.PingCenter, robot.PingRight });

                // With Ping.None the fourth value, 0 here, is not stored as a distance; all three
                // ping properties read the 255 maximum.
                Assert.True(robot.UpdateSensorData(RobotController.Ping.None));
                Assert.Equal(new[] { 255, 255, 255 }, new[] { robot.PingLeft, robot.PingCenter, robot.PingRight });
            }
        }

        [Fact]
        public void Readings_AreCappedAtTheMaximum_TheMaximumWhenZero()
        {
            using (PtyBoard board = new PtyBoard())
            using (RobotController robot = Open(board))
            {
                // Worked through: 90 is clipped to 80, the zero center reading becomes 80, 30
                // passes unchanged, and the ping value 300 is above the 255 maximum.
                board.Reply(">RKTL\r", "<RK90,0,30,300");

                Assert.True(robot.UpdateSensorData(RobotController.Ping.Left));
                Assert.Equal(new[] { 80, 80, 30 }, new[] { robot.IRLeft, robot.IRCenter, robot.IRRight });
                Assert.Equal(new[] { 255, 255, 255 }, new[] { robot.PingLeft, robot.PingCenter, robot.PingRight });
            }
        }

        [Fact]
        public void UpdateStatus_FillsTheProperties_RightWheelFirst()
        {
            using (PtyBoard board = new PtyBoard())
            using (RobotController robot = Open(board))
            {
                // Field order is Kinect, power, speed, direction code, right wheel, left wheel,
                // arrived; code 3 maps to Direction.SpinCW and 1 to true.
                board.Reply(">RKTS\r", "<RK120,1,60,3,500,510,1");

                Assert.True(robot.UpdateStatus());
                Assert.Equal(120, robot.KinectPosition);
                Assert.True(robot.DrivePower);
                Assert.Equal(60, robot.CurrentSpeed);
                Assert.Equal(RobotController.Direction.SpinCW, robot.CurrentDirection);
                Assert.Equal(500, robot.WheelPositionRight);
                Assert.Equal(510, robot.WheelPositionLeft);
                Assert.True(robot.HasArrived);
            }
        }

        [Fact]
        public void Telemetry_NoOrBadReply_ReturnsFalseAndKeepsTheValues()
        {
            using (PtyBoard board = new PtyBoard())
            using (RobotController robot = Open(board))
            {
                board.Reply(">RKTC\r", "<RK11,22,33,44");
                board.Reply(">RKTS\r", "<RK120,1,60,3,500,510,1");
                robot.UpdateSensorData(RobotController.Ping.Center);
                robot.UpdateStatus();

                // Three failures for the sensor command: no reply, a reply without the leading
                // "<", and one with three values instead of four.
                foreach (string reply in new[] { null, "RK1,1,1,1", "<RK1,1,1" })
                {
                    board.Reply(">RKTC\r", reply);
                    Assert.False(robot.UpdateSensorData(RobotController.Ping.Center));
                }
                // Three failures for status: no reply, an "XX" tag instead of "RK", and six fields
                // instead of seven.
                foreach (string reply in new[] { null, "<XX1,0,1,1,1,1,0", "<RK1,0,1,1,1,1" })
                {
                    board.Reply(">RKTS\r", reply);
                    Assert.False(robot.UpdateStatus());
                }
                // The values from the good replies above are still in place after all six failed
                // calls.
                Assert.Equal(new[] { 11, 22, 33, 44, 120, 60, 500, 510 }, new[]
                {
                    robot.IRLeft, robot.IRCenter, robot.IRRight, robot.PingCenter,
                    robot.KinectPosition, robot.CurrentSpeed, robot.WheelPositionRight, robot.WheelPositionLeft
                });
            }
        }

        [Fact]
        public async Task MoveWithWait_ReturnsOnceTheStatusReportsArrived()
        {
            using (PtyBoard board = new PtyBoard())
            using (RobotController robot = Open(board))
            {
                // A last field of 0 means not yet arrived, so the waiting move keeps polling.
                board.Reply(">RKTS\r", "<RK90,1,60,1,0,0,0");
                Task move = Task.Run(() => robot.MoveForward(50, true));

                // Two status requests after the move line show the wait polls repeatedly rather
                // than checking once.
                Assert.True(board.WaitFor(">RKFX50\r"));
                Assert.True(board.WaitFor(">RKTS\r"));
                Assert.True(board.WaitFor(">RKTS\r"));
                Assert.False(move.IsCompleted);

                // Swapping in a reply with arrived set lets the pending move finish; the 3000 ms
                // delay bounds how long the test waits for it.
                board.Reply(">RKTS\r", "<RK90,1,60,0,50,50,1");
                Assert.Same(move, await Task.WhenAny(move, Task.Delay(3000)));
                Assert.True(robot.HasArrived);

                // a board that stops answering ends the wait, not arrived
                board.Reply(">RKTS\r", null);
                // With no reply at all, the waiting move must still return within the 10000 ms
                // bound.
                move = Task.Run(() => robot.MoveForward(50, true));
                Assert.Same(move, await Task.WhenAny(move, Task.Delay(10000)));
                Assert.False(robot.HasArrived);
            }
        }
    }
}
