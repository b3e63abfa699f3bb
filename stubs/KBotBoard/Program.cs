// Stand-in for the K-Bot's controller board (a device): opens the serial port given and answers the
// ">RK<code>\r" commands of the three K-Bot programs from the state those commands set.
//   KBotBoard <port> <IR left> <IR center> <IR right> <ping left> <ping center> <ping right>
// Commands: P1/p1 power, S<n> speed, FW forward, BK reverse, FX<cm>/BX<cm> move a distance (10 ms a cm;
// the wheel counts move and the arrived flag rises when it ends), LX<n>/RX<n> spin n degrees left/right
// (10 ms a degree; the wheel counts stay, the arrived flag rises when it ends), HL/EH halt (cuts a move or
// spin short), KX<n> Kinect position, M1/m1 sensor scan on/off (off: distances read 0).
// Telemetry: T1 -> IR left, IR right, ping left, ping center, ping right;
//            T2 -> Kinect, power, speed, direction, wheel left, wheel right, arrived;
//            TS -> as T2 with the right wheel first; TC/TL/TR/TN -> IR left, IR center, IR right, that ping
//            (TN: none read, 0). The arrived flag clears once reported.
using System;
using System.IO.Ports;
using System.Linq;

namespace KBotBoard
{
    internal class Board
    {
        private enum Direction { Halt, Forward, Reverse, SpinCW, SpinCCW }

        private readonly int[] m_Distances;   // IR left, IR center, IR right, ping left, ping center, ping right
        private bool m_Power;
        private int m_Speed;
        private Direction m_Direction;
        private int m_KinectPos = 90;
        private int m_WheelLeft;
        private int m_WheelRight;
        private bool m_Arrived;
        private bool m_SensorScan = true;
        private bool m_Moving;                 // a move or spin of set length is under way
        private int m_MoveDistance;            // signed cm the wheels turn in it (0 for a spin)
        private DateTime m_MoveEnds;

        public Board(int[] distances)
        {
            m_Distances = distances;
        }

        /// <summary>Carries out one command line; returns the reply, or null when it has none.</summary>
        public string Execute(string line)
        {
            EndMove(false);
            if (!line.StartsWith(">RK") || line.Length < 5)
                return null;
            string code = line.Substring(3, 2);
            int value;
            int.TryParse(line.Substring(5), out value);

            switch (code)
            {
                case "P1": m_Power = true; break;
                case "p1": m_Power = false; break;
                case "FW": Drive(Direction.Forward, 0, 0); break;
                case "BK": Drive(Direction.Reverse, 0, 0); break;
                case "FX": Drive(Direction.Forward, value, value); break;
                case "BX": Drive(Direction.Reverse, -value, value); break;
                case "HL":
                case "EH": Drive(Direction.Halt, 0, 0); break;
                case "LX": Drive(Direction.SpinCCW, 0, value); break;
                case "RX": Drive(Direction.SpinCW, 0, value); break;
                case "KX": m_KinectPos = value; break;
                case "M1": m_SensorScan = true; break;
                case "m1": m_SensorScan = false; break;
                case "T1": return Reply(Read(0), Read(2), Read(3), Read(4), Read(5));
                case "T2": return Reply(m_KinectPos, m_Power ? 1 : 0, m_Speed, (int)m_Direction, m_WheelLeft, m_WheelRight, TakeArrived());
                case "TS": return Reply(m_KinectPos, m_Power ? 1 : 0, m_Speed, (int)m_Direction, m_WheelRight, m_WheelLeft, TakeArrived());
                case "TC": return Reply(Read(0), Read(1), Read(2), Read(4));
                case "TL": return Reply(Read(0), Read(1), Read(2), Read(3));
                case "TR": return Reply(Read(0), Read(1), Read(2), Read(5));
                case "TN": return Reply(Read(0), Read(1), Read(2), 0);
                default:
                    if (code[0] == 'S')
                        m_Speed = int.Parse(line.Substring(4));
                    break;
            }
            return null;
        }

        /// <summary>Starts driving for length cm or degrees (10 ms each); 0 drives on until the next drive command.</summary>
        private void Drive(Direction direction, int distance, int length)
        {
            EndMove(true);
            m_Direction = direction;
            m_Moving = length > 0;
            m_MoveDistance = distance;
            m_MoveEnds = DateTime.Now.AddMilliseconds(length * 10);
        }

        /// <summary>Ends the move under way once its time is up, or at once when cut short.</summary>
        private void EndMove(bool cutShort)
        {
            if (!m_Moving || (!cutShort && DateTime.Now < m_MoveEnds))
                return;
            if (!cutShort)
            {
                m_WheelLeft += m_MoveDistance;
                m_WheelRight += m_MoveDistance;
                m_Arrived = true;
                m_Direction = Direction.Halt;
            }
            m_Moving = false;
        }

        private int TakeArrived()
        {
            bool arrived = m_Arrived;
            m_Arrived = false;
            return arrived ? 1 : 0;
        }

        private int Read(int sensor)
        {
            return m_SensorScan ? m_Distances[sensor] : 0;
        }

        private static string Reply(params int[] values)
        {
            return "<RK" + string.Join(",", values);
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.Error.WriteLine("usage: KBotBoard <port> <IR left> <IR center> <IR right> <ping left> <ping center> <ping right>");
                return 2;
            }
            Board board = new Board(args.Skip(1).Select(int.Parse).ToArray());
            using (SerialPort port = new SerialPort(args[0], 19200))
            {
                port.NewLine = "\r";
                port.Open();
                while (true)
                {
                    string reply = board.Execute(port.ReadLine());
                    if (reply != null)
                        port.WriteLine(reply);
                }
            }
        }
    }
}
