using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

namespace KBotController
{
    /// <summary>
    /// This class handles all the COM port communication with the RoboKinect controller
    /// It contains all the methods required to command it as well as properties reporting status and telemetry
    /// </summary>
    public class Controller : IDisposable
    {
        /// <summary>
        /// UpdateStatus casts controller integers to these members. Their order fixes the wire
        /// values, so reordering them breaks decoding.
        /// </summary>
        public enum Direction 
        {
            Halt,
            Forward,
            Reverse,
            SpinCW,
            SpinCCW
        }
        #region    Private Variables

        private SerialPort m_Port;

        // Status members
        private int m_KinectPos;
        private bool m_DrivePower;
        private int m_Speed;
        private Direction m_Direction;
        private int m_WheelPosLeft;
        private int m_WheelPosRight;
        private bool m_HasArrived;

        // IR / Ping members
        private int m_IRLeft;
        private int m_IRRight;
        private int m_PingLeft;
        private int m_PingCenter;
        private int m_PingRight;

        // Cleanup variable
        private bool m_Disposed = false;

        #endregion

        #region    Construction / Destruction

        /// <summary>
        /// Create a new Controller object
        /// </summary>
        /// <param name="portName">Name of the COM port (eg: COM3)</param>
        public Controller(string portName)
        {
            SetComPort(portName);
        }

        /// <summary>
        /// Close down the COM port when the object when out of scope
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if(!m_Disposed)
            {
                if(disposing)
                {
                    m_Port.Close();
                }
            }
            // A second Dispose does nothing, because the flag stays set.
            m_Disposed = true;
        }

        #endregion

        #region    Public Command Methods

        /// <summary>
        /// Sets the drive power status
        /// </summary>
        /// <param name="IsOn"> True: Power is on</param>
        public void SetPower(bool IsOn)
        {
            // Upper-case P switches drive power on and lower-case p switches it off, so the case
            // of the letter matters.
            if(IsOn)
                SendCommand("P1");
            else
                SendCommand("p1");
        }

        /// <summary>
        /// Sets the current drive speed
        /// </summary>
        /// <param name="speed">Speed value where 0 is stopped and 100 is max</param>
        public void SetSpeed(int speed)
        {
            SendCommand("S" + speed.ToString());
        }

        /// <summary>
        /// Start driving forward (Using current speed)
        /// </summary>
        public void MoveForward()
        {
            SendCommand("FW");
        }

        /// <summary>
        /// Drive forward for a fixed distance (Uses current speed)
        /// </summary>
        /// <param name="distance">Distance (cm)</param>
        public void MoveForward(int distance)
        {
            SendCommand("FX" + distance.ToString());
        }

        /// <summary>
        /// Drive forward for a fixed distance (sets speed first)
        /// </summary>
        /// <param name="speed">Drive Speed</param>
        /// <param name="distance">Distance (cm)</param>
        public void MoveForward(int speed, int distance)
        {
            // Speed is sent first so that the fixed-distance move runs at the new speed.
            SetSpeed(speed);
            MoveForward(distance);
        }

        /// <summary>
        /// Start driving in reverse (Current speed)
        /// </summary>
        public void MoveReverse()
        {
            SendCommand("BK");
        }   

        /// <summary>
        /// Start driving in reverse (Set speed first)
        /// </summary>
        /// <param name="speed">Drive Speed</param>
        public void MoveReverse(int speed)
        {
            // Speed is sent before the reverse command so that the robot starts at the new speed.
            SetSpeed(speed);
            MoveReverse();
        }

        /// <summary>
        /// Halt the robot
        /// </summary>
        public void Halt()
        {
            SendCommand("HL");
        }

        /// <summary>
        /// Halt the robot (no deceleration - emergency only)
        /// </summary>
        public void EmergencyHalt()
        {
            SendCommand("EH");
        }

        /// <summary>
        /// Turning left (axis turn) (current bias)
        /// </summary>
        /// <param name="bias">Turning strength (90: Axis rotation. 0: Single wheel to pivot on)</param>
        public void TurnLeft(int bias)
        {
            SendCommand("LX" + bias.ToString());
        }

        /// <summary>
        /// Turning right (axis turn) (current bias)
        /// </summary>
        /// <param name="bias">Turning strength (90: Axis rotation. 0: Single wheel to pivot on)</param>
        public void TurnRight(int bias)
        {
            SendCommand("RX" + bias.ToString());
        }

        /// <summary>
        /// Sets the position of the Kinect
        /// </summary>
        /// <param name="pos">0: Forward 100: Backward</param>
        public void SetKinectPosition(int pos)
        {
            SendCommand("KX" + pos.ToString());
        }
        #endregion

        #region    Public Telemetric Method

        /// <summary>
        /// Updates all sensor data
        /// </summary>
        /// <returns>True if got response OK</returns>
        public bool UpdateSensorData()
        {
            List<string> response = GetTelemetry("1");
            // The reply must hold exactly five fields: IR left, IR right, then the left, center
            // and right ping sensors. Any other count leaves every previous value unchanged.
            if(response != null && response.Count == 5)
            {
                m_IRLeft = int.Parse(response[0]);
                m_IRRight = int.Parse(response[1]);
                m_PingLeft = int.Parse(response[2]);
                m_PingCenter = int.Parse(response[3]);
                m_PingRight = int.Parse(response[4]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Update all robot status data.  ** MUST CALL this function if you want to use "Has Arrived"
        /// </summary>
        /// <returns>True if got response OK</returns>
        public bool UpdateStatus()
        {
            List<string> response = GetTelemetry("2");
            // The reply must hold exactly seven fields, in this order: Kinect position, power,
            // speed, direction, left wheel, right wheel, arrived. A non-numeric field makes
            // int.Parse throw to the caller.
            if (response != null && response.Count == 7)
            {
                m_KinectPos = int.Parse(response[0]);
                m_DrivePower = (int.Parse(response[1]) == 1);
                m_Speed = int.Parse(response[2]);
                // The wire value is cast straight to Direction. 0 means Halt, 3 means SpinCW, and
                // so on. A value outside 0 to 4 still casts, but it matches no named member.
                m_Direction = (Direction)int.Parse(response[3]);
                m_WheelPosLeft = int.Parse(response[4]);
                m_WheelPosRight = int.Parse(response[5]);
                // This copies the flag as it was read. It only changes on the next successful
                // UpdateStatus.
                m_HasArrived = (int.Parse(response[6]) == 1);
                return true;
            }
            return false;
        }
        #endregion

        #region    Public Telemetric Properties
        
        /// <summary>
        /// Last known value form Left IR Sensor
        /// </summary>
        public int IRLeft { get { return m_IRLeft; } }
        /// <summary>
        /// Last known value from the Right IR Sensor
        /// </summary>
        public int IRRight { get { return m_IRRight; } }
        /// <summary>
        /// Last known value from the left PING sensor
        /// </summary>
        public int PingLeft { get { return m_PingLeft; } }
        /// <summary>
        /// Last known value from the Center PING sensor
        /// </summary>
        public int PingCenter { get { return m_PingCenter; } }
        /// <summary>
        /// Last known value from the Right PING sensor
        /// </summary>
        public int PingRight { get { return m_PingRight; } }

        /// <summary>
        /// Last know Kinect position: Range is 0 to 100
        /// </summary>
        public int KinectPosition { get { return m_KinectPos; } }

        /// <summary>
        /// True: drive motors are on
        /// </summary>
        public bool DrivePower { get { return m_DrivePower; } }

        /// <summary>
        /// Last known speed setting
        /// </summary>
        public int CurrentSpeed { get { return m_Speed; } }

        /// <summary>
        /// Last know direction the robot is moving
        /// </summary>
        public Direction CurrentDirection { get { return m_Direction; } }

        /// <summary>
        /// Last known wheel tick count on left wheel
        /// </summary>
        public int WheelPositionLeft { get { return m_WheelPosLeft; } }

        /// <summary>
        /// Last known wheel tick count on right wheel
        /// </summary>
        public int WheelPositionRight { get { return m_WheelPosRight; } }

        /// <summary>
        /// True: when robot has just completed an auto-movement.
        /// 
        /// Clears after use. ** You must use UpdateStatus() before using this method
        /// </summary>
        public bool HasArrived { get { return m_HasArrived; } }
        #endregion

        #region    Support Members
        private void SetComPort(string portName)
        {
            // A port that is already open is closed before its replacement opens the same or
            // another name.
            if(m_Port != null)
                m_Port.Close();

            // 19200 baud with 8 data bits, no parity, one stop bit and no handshake. The
            // controller end must use the same settings.
            m_Port = new SerialPort(portName, 19200);
            m_Port.DataBits = 8;
            m_Port.StopBits = StopBits.One;
            m_Port.Parity = Parity.None;
            m_Port.Handshake = Handshake.None;
            m_Port.WriteTimeout = 500;
            m_Port.ReadTimeout = 1000;
            // WriteLine and ReadLine both use this terminator. Commands go out CR-terminated, and
            // replies must end in CR.
            m_Port.NewLine = "\r";
            m_Port.Open();
        }

        private void SendCommand(string cmd)
        {
            // When the port is closed, the command is dropped with no error or return value.
            if (m_Port.IsOpen)
            {
                // Every command gets the ">RK" prefix. For example, SetSpeed(50) sends ">RKS50\r".
                string outputLine = ">RK" + cmd;
                m_Port.WriteLine(outputLine);
            }
        }

        private List<string> GetTelemetry(string frame)
        {
            // Frame "1" is sent as ">RKT1\r". The reply is read straight after on the same port,
            // so calls must not overlap.
            SendCommand("T" + frame);
            
            string lineIn = "";
            // ReadLine throws a TimeoutException after ReadTimeout (1000 ms) with no CR-terminated
            // line. The empty catch swallows it and leaves lineIn empty.
            try
            {
                lineIn = m_Port.ReadLine(); 
            }
            catch {}
            
            // A reply must start with "<RK". An empty line from a timeout fails this test, so the
            // method returns null. Callers treat null as "no data".
            if (lineIn.StartsWith("<RK"))
            {
                // Strips the three-character "<RK" prefix and splits the rest on commas. For
                // example, "<RK12,40,80,33,95" becomes the five strings "12", "40", "80", "33" and
                // "95".
                string content = lineIn.Substring(3);
                string[] dataValues = content.Split(',');
                return dataValues.ToList<string>();
            }
            return null;
        }
        #endregion
    }
}
