using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;


namespace KBotTracker
{
    public class Controller : IDisposable
    {
        // Communications
        SerialPort m_Port;

        // Accepted Motor Commands:
        // FW   Forward
        // BK   Backward
        // EH   Emergency Stop

        public enum Direction
        {
            /// <summary>
            /// These numbers must match the direction codes the unit reports in status field 3.
            /// </summary>
            Halt        = 0,
            Forward     = 1,
            Reverse     = 2,
            SpinCW      = 3,
            SpinCCW     = 4,
        }

        #region Member Variables
        // Status from the Arduino
        int     m_KinectPos;
        bool    m_DrivePower;
        int     m_Speed;
        Direction m_Direction;
        int     m_WheelPosLeft;
        int     m_WheelPosRight;
        bool    m_HasArrived;

        // Sensor data
        int     m_IRLeft;
        int     m_IRRight;
        int     m_PingLeft;
        int     m_PingCenter;
        int     m_PingRight;
        #endregion

        //==============================================================================
        /// <summary>
        ///     Create the controller class using a specific COM port name
        /// </summary>
        public Controller(string portName)
        {
            SetComPort(portName);
        }

        #region Resource Management
        //==========================================================================
        // IDisposable Code
        //
        bool m_Disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                if (disposing)
                {
                    m_Port.Close();
                }
            }
            // The flag is set even on the finalizer path, so later calls never close the port
            // again.
            m_Disposed = true;
        }
        #endregion

        //==============================================================================
        #region Motor Control Commands
        /// <summary>
        ///   Enable/disable sensor scan (on by default)
        /// </summary>
        public void SetSensorScan(bool IsOn)
        {
            // An uppercase code turns the feature on and a lowercase code turns it off. SetPower
            // follows the same rule.
            SendCommand(IsOn ? "M1" : "m1");  // sensor scan ON/OFF
        }   

        /// <summary>
        ///  Enable/disable power to motors (on by default)
        /// </summary>
        public void SetPower(bool IsOn)
        {
            SendCommand(IsOn ? "P1" : "p1");
        }

        public void SetSpeed(int speed)
        {
            SendCommand("S" + speed.ToString());
        }

        /// <summary>
        ///     Command the unit to move forward at the current speed.
        /// </summary>
        public void MoveForward()
        {
            SendCommand("FW");
        }

        /// <summary>
        ///     Forward command that uses ENCODERS to travel a specific distance.
        /// </summary>
        /// <param name="distance"></param>
        public void MoveForward(int distance)
        {
            SendCommand("FX"+distance.ToString());
        }

        /// <summary>
        ///     Forward command that uses ENCODERDS to travel a specific distance.
        /// </summary>
        /// <param name="speed"></param>
        /// <param name="distance"></param>
        public void MoveForward(int speed, int distance)
        {
            // The speed is sent before the distance move so that the move runs at the new speed.
            SetSpeed(speed);
            MoveForward(distance);
        }

        /// <summary>
        ///     Command the unit to move in reverse at the current speed until sensed non-conformance
        /// </summary>
        public void MoveReverse()
        {
            SendCommand("BK");
        }

        /// <summary>
        ///     Command the unit to move in reverse at a given speed until sensed non-conformance
        /// </summary>
        /// <param name="speed"></param>
        public void MoveReverse(int speed)
        {
            SetSpeed(speed);
            MoveReverse();
        }

        public void Halt()
        {
            SendCommand("HL");
        }

        public void EmergencyHalt()
        {
            SendCommand("EH");
        }
        //==============================================================================
        public void TurnLeft(int bias)
        {
            SendCommand("LX"+bias.ToString());
        }

        public void TurnRight(int bias)
        {
            SendCommand("RX"+bias.ToString());
        }

        //==============================================================================
        public void SetKinectPosition(int pos)
        {
            SendCommand("KX" + pos.ToString());
        }
        #endregion

        #region Telemetry Data Accessors
        //==============================================================================
        /// <summary>
        ///   Pull new data from the unit if frame available
        /// </summary>
        /// <returns>true if the telemetry successfully updated</returns>
        /// 
        public bool UpdateSensorData()
        {
            List<string> frame = GetTelemetry("1");
            // Frames with any field count other than 5 are rejected and the previous readings
            // stay. A non-numeric field makes int.Parse throw out of this method after the earlier
            // fields have already been updated.
            if ((frame != null) && (frame.Count == 5))
            {
                m_IRLeft = int.Parse(frame[0]);
                m_IRRight = int.Parse(frame[1]);
                m_PingLeft = int.Parse(frame[2]);
                m_PingCenter = int.Parse(frame[3]);
                m_PingRight = int.Parse(frame[4]);
                return true;
            }
            return false;
        }

        /// <summary>
        ///   Pull new data from the unit if frame available
        /// </summary>
        /// <returns>true if the telemetry successfully updated</returns>
        /// 
        public bool UpdateStatus()
        {
            List<string> frame = GetTelemetry("2");
            // Status frames must carry exactly 7 fields, in the order assigned below.
            if ((frame != null) && (frame.Count == 7))
            {
                m_KinectPos     = int.Parse(frame[0]);
                // Only the value 1 means true; 0 or any other number gives false. The same rule
                // applies to the arrival flag.
                m_DrivePower    = int.Parse(frame[1]) == 1 ? true : false;
                m_Speed         = int.Parse(frame[2]);
                // The cast is not range-checked, so a reported number outside 0-4 yields a
                // Direction value with no name.
                m_Direction     = (Direction)int.Parse(frame[3]);
                m_WheelPosLeft  = int.Parse(frame[4]);
                m_WheelPosRight = int.Parse(frame[5]);
                m_HasArrived    = int.Parse(frame[6]) == 1 ? true : false;
                return true;
            }
            return false;
        }

        // Sensor data
        public int IRLeft       { get { return m_IRLeft; } }
        public int IRRight      { get { return m_IRRight; } }
        public int PingLeft     { get { return m_PingLeft; } }
        public int PingCenter   { get { return m_PingCenter; } }
        public int PingRight    { get { return m_PingRight; } }

        // System status
        public int KinectPosition   { get { return m_KinectPos; } }
        public bool DrivePower      { get { return m_DrivePower; } }
        public int CurrentSpeed     { get { return m_Speed; } }
        public Direction CurrentDirection   { get { return m_Direction; } }
        public int WheelPositionLeft    { get { return m_WheelPosLeft; } }
        public int WheelPositionRight   { get { return m_WheelPosRight; } }
        public bool HasArrived          { get { return m_HasArrived; } }
        #endregion

        #region Serial Interface
        //==============================================================================
        private void SetComPort(string portName)
        {
            if (m_Port != null) m_Port.Close();

            // The link runs at 19200 baud, 8 data bits, no parity, one stop bit, with no
            // handshake.
            m_Port = new SerialPort(portName, 19200);

            m_Port.DataBits     = 8;
            m_Port.StopBits     = StopBits.One;
            m_Port.Parity       = Parity.None;
            m_Port.Handshake    = Handshake.None;

            m_Port.WriteTimeout = 500;
            m_Port.ReadTimeout  = 1000;
            // A carriage return ends both outgoing commands and the incoming telemetry lines.
            m_Port.NewLine      = "\r";

            // Open throws if the port is missing or in use, so the constructor fails with it.
            m_Port.Open();
        }

        //==============================================================================
        private void SendCommand(string cmd)
        {
            // If the port is closed, the command is dropped without any error.
            if (m_Port.IsOpen)
            {
                // Every command is framed as ">RK" + cmd and terminated by NewLine, so
                // SetSpeed(120) writes ">RKS120\r".
                string frame = ">RK" + cmd;
                m_Port.WriteLine(frame);
            }
        }

        //==============================================================================
        private List<string>GetTelemetry(string frame)
        {
            // The request goes out first, then exactly one CR-terminated line is read as its
            // reply.
            SendCommand("T" + frame);
            string rawLine = "";

            // A read timeout (1000 ms) or other read error is swallowed, leaving rawLine empty so
            // the method returns null.
            try { rawLine = m_Port.ReadLine(); }
            catch {}

            // Only lines starting with "<RK" are accepted. The prefix is dropped and the rest
            // split on commas, so "<RK12,34,5,6,7" gives the five tokens "12", "34", "5", "6",
            // "7".
            if (rawLine.StartsWith("<RK"))
            {
                string[] tokens = rawLine.Substring(3).Split(',');
                return tokens.ToList();
            }
            return null;
        }
        #endregion
    }
}
