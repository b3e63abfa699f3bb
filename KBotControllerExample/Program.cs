using System;
using System.Threading;
using KBotController;

namespace KBotControllerExample
{
    /// <summary>
    /// Drives the K-Bot through the Controller: power, speed, a forward move, a turn, the Kinect,
    /// and prints the board's telemetry.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one argument, the port name. Anything else exits with 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: KBotControllerExample <port>");
                return 2;
            }

            // The using block disposes the controller on every exit path, including exceptions.
            using (Controller bot = new Controller(args[0]))
            {
                bot.SetPower(true);
                bot.SetSpeed(60);
                bot.MoveForward(50);
                Console.WriteLine("Forward 50 cm at speed 60...");
                // Polls every 100 ms until the move is reported done, or until UpdateStatus
                // returns false.
                while (bot.UpdateStatus() && !bot.HasArrived)
                    Thread.Sleep(100);
                bot.UpdateSensorData();
                PrintTelemetry(bot);

                bot.TurnLeft(90);
                bot.SetKinectPosition(120);
                Console.WriteLine("Turning left, Kinect to 120...");
                // There is no wait here, so the telemetry below is read right after the turn and
                // Kinect commands.
                bot.UpdateStatus();
                bot.UpdateSensorData();
                PrintTelemetry(bot);

                bot.Halt();
                bot.UpdateStatus();
                Console.WriteLine("Halted: CurrentDirection " + bot.CurrentDirection);
            }
            return 0;
        }

        private static void PrintTelemetry(Controller bot)
        {
            Console.WriteLine("  KinectPosition " + bot.KinectPosition + ", DrivePower " + bot.DrivePower +
                ", CurrentSpeed " + bot.CurrentSpeed + ", CurrentDirection " + bot.CurrentDirection);
            Console.WriteLine("  WheelPositionLeft " + bot.WheelPositionLeft + ", WheelPositionRight " + bot.WheelPositionRight +
                ", HasArrived " + bot.HasArrived);
            Console.WriteLine("  IRLeft " + bot.IRLeft + ", IRRight " + bot.IRRight + ", PingLeft " + bot.PingLeft +
                ", PingCenter " + bot.PingCenter + ", PingRight " + bot.PingRight);
        }
    }
}
