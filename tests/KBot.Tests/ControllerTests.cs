/*
 * Runs the same command and telemetry checks against both controller classes through dynamic
 * dispatch, each on a fresh PtyBoard whose near end the controller opens. The command tests
 * compare the exact lines the board records, in order. The telemetry tests first register canned
 * replies for the two request lines, then call the update methods and read twelve properties back
 * into one array to compare with Answered.
 */
using System.Linq;
using Xunit;

namespace KBot.Tests
{
    /// <summary>The two controllers of the first dialect: KBotController.Controller and KBotTracker.Controller.</summary>
    public class ControllerTests
    {
        /// <summary>
        /// Any name other than KBotController opens the tracker's controller; returning dynamic
        /// lets one test body call the members both classes share without a common type.
        /// </summary>
        private static dynamic Open(string part, PtyBoard board)
        {
            if (part == "KBotController")
                return new KBotController.Controller(board.PortName);
            return new KBotTracker.Controller(board.PortName);
        }

        /// <summary>
        /// Booleans become 0 or 1 and the direction enum becomes its integer, so one array
        /// comparison covers both replies in reply order.
        /// </summary>
        private static int[] Telemetry(dynamic bot)
        {
            return new int[]
            {
                bot.IRLeft, bot.IRRight, bot.PingLeft, bot.PingCenter, bot.PingRight,
                bot.KinectPosition, bot.DrivePower ? 1 : 0, bot.CurrentSpeed, (int)bot.CurrentDirection,
                bot.WheelPositionLeft, bot.WheelPositionRight, bot.HasArrived ? 1 : 0
            };
        }

        /// <summary>
        /// The first five values come from the T1 reply and the last seven from T2, in field order;
        /// direction 3 is the value the telemetry test expects to print as SpinCW.
        /// </summary>
        private static readonly int[] Answered = { 10, 20, 30, 40, 50, 120, 1, 60, 3, 500, 510, 1 };

        /// <summary>
        /// The board answers on its reader thread as each request line arrives, so replies must be
        /// registered before the update calls.
        /// </summary>
        private static void Answer(PtyBoard board)
        {
            board.Reply(">RKT1\r", "<RK10,20,30,40,50");
            board.Reply(">RKT2\r", "<RK120,1,60,3,500,510,1");
        }

        [Theory]
        [InlineData("KBotController")]
        [InlineData("KBotTracker")]
        public void Commands_WriteTheirLines(string part)
        {
            using (PtyBoard board = new PtyBoard())
            using (dynamic bot = Open(part, board))
            {
                bot.SetPower(true);
                bot.SetPower(false);
                bot.SetSpeed(60);
                bot.MoveForward();
                bot.MoveForward(50);
                bot.MoveForward(40, 30);
                bot.MoveReverse();
                bot.MoveReverse(20);
                bot.Halt();
                bot.EmergencyHalt();
                bot.TurnLeft(90);
                bot.TurnRight(45);
                bot.SetKinectPosition(120);

                // Thirteen calls give fifteen lines because MoveForward(40, 30) and
                // MoveReverse(20) each write a speed line first; a line missing within three
                // seconds reads null and fails the comparison.
                Assert.Equal(new[]
                {
                    ">RKP1\r", ">RKp1\r", ">RKS60\r", ">RKFW\r", ">RKFX50\r", ">RKS40\r", ">RKFX30\r", ">RKBK\r",
                    ">RKS20\r", ">RKBK\r", ">RKHL\r", ">RKEH\r", ">RKLX90\r", ">RKRX45\r", ">RKKX120\r"
                }, board.Take(15));
            }
        }

        [Fact]
        public void KBotTracker_SetSensorScan_WritesItsLines()
        {
            using (PtyBoard board = new PtyBoard())
            using (KBotTracker.Controller bot = new KBotTracker.Controller(board.PortName))
            {
                bot.SetSensorScan(true);
                bot.SetSensorScan(false);

                // Turning the scan off writes the same command with a lower-case letter, as
                // SetPower(false) does.
                Assert.Equal(new[] { ">RKM1\r", ">RKm1\r" }, board.Take(2));
            }
        }

        [Theory]
        [InlineData("KBotController")]
        [InlineData("KBotTracker")]
        public void Telemetry_FillsTheProperties(string part)
        {
            using (PtyBoard board = new PtyBoard())
            using (dynamic bot = Open(part, board))
            {
                Answer(board);

                // Each update returns true only after its reply was parsed into the properties.
                Assert.True(bot.UpdateSensorData());
                Assert.True(bot.UpdateStatus());
                Assert.Equal(Answered, Telemetry(bot));
                Assert.Equal("SpinCW", bot.CurrentDirection.ToString());
            }
        }

        [Theory]
        [InlineData("KBotController")]
        [InlineData("KBotTracker")]
        public void Telemetry_NoOrBadReply_ReturnsFalseAndKeepsTheValues(string part)
        {
            using (PtyBoard board = new PtyBoard())
            using (dynamic bot = Open(part, board))
            {
                // The values are filled once first, so the final comparison shows that failed
                // updates left them unchanged.
                Answer(board);
                bot.UpdateSensorData();
                bot.UpdateStatus();

                // A null reply removes the registered answer, so the request goes unanswered; the
                // others lack the leading '<' or carry four values instead of five.
                foreach (string reply in new[] { null, "RK1,2,3,4,5", "<RK1,2,3,4" })
                {
                    board.Reply(">RKT1\r", reply);
                    Assert.False(bot.UpdateSensorData());
                }
                // These failures are no answer, a wrong two-letter prefix, and eight values where
                // seven are expected.
                foreach (string reply in new[] { null, "<XX1,1,1,1,1,1,1", "<RK1,1,1,1,1,1,1,1" })
                {
                    board.Reply(">RKT2\r", reply);
                    Assert.False(bot.UpdateStatus());
                }
                Assert.Equal(Answered, Telemetry(bot));
            }
        }
    }
}
