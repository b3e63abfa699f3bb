using System;
using System.Collections.Generic;
using System.Linq;

namespace KSeeM1
{
    public class PID
    {
        private const long TicksPerMillisecond = 10000L;

        private double m_Kp;        // (P)roportional Tuning Parameter
        private double m_Ki;        // (I)ntegral Tuning Parameter
        private double m_Kd;        // (D)erivative Tuning Parameter
        private double m_SetPoint;  // The one the PID is attempting to maintain
        private PID.Direction m_ControllerDirection;   // Forward or Reverse control

        private long m_LastTime;
        private double m_ITerm;
        private double? m_LastInput;   // null until the first computation
        private long m_SampleTime;
        private double m_OutMin;
        private double m_OutMax;

        public enum Direction : int { 
            Direct = 0, 
            Reverse = 1
        };




        // Commonly used functions **************************************************************************

        // * constructor.  links the PID to the Input, Output, and 
        //   Setpoint.  Initial tuning parameters are also set here
        public PID(double Kp, double Ki, double Kd, double MinLimit, double MaxLimit, double SetPoint, long sampleTime)
        {
            m_SetPoint = SetPoint;
            // The sample time is given in milliseconds and kept in 100 ns ticks. For example, 100
            // ms becomes 1,000,000 ticks.
            m_SampleTime = sampleTime * TicksPerMillisecond;

            // This must come after m_SampleTime is set, because SetTunings scales Ki and Kd by the
            // sample time.
            SetTunings(Kp, Ki, Kd);
            SetOutputLimits(MinLimit, MaxLimit);
            // m_ControllerDirection starts as Direct, so this call leaves the gains as they are.
            // Reverse must be set afterwards through SetControllerDirection.
            SetControllerDirection(PID.Direction.Direct);

            // Backdating by one sample period lets the first Compute call produce an output
            // immediately instead of returning null.
            m_LastTime = DateTime.Now.Ticks - m_SampleTime;
        }

        /* Compute() **********************************************************************
         *     This, as they say, is where the magic happens.  this function should be called
         *   regularly.  the function will decide for itself whether a new
         *   pid Output needs to be computed.  returns the output when it is computed,
         *   null when nothing has been done.
         **********************************************************************************/
        public double? Compute(double input)
        {

            long now = DateTime.Now.Ticks;
            long timeChange = (now - m_LastTime);
            // Calls made before a full period has elapsed return null and leave all state
            // untouched.
            if (timeChange >= m_SampleTime)
            {

                // Compute all the working error variables
                double error = m_SetPoint - input;
                // m_Ki already includes the sample time. For example, Ki 2 at 100 ms gives 0.2, so
                // an error of 5 adds 1.0 per sample.
                m_ITerm += (m_Ki * error);
                // The integral is held inside the output limits, so a long error cannot wind it up
                // past what the output can use.
                if (m_ITerm > m_OutMax) m_ITerm = m_OutMax;
                else if (m_ITerm < m_OutMin) m_ITerm = m_OutMin;

                // The derivative acts on the input rather than the error, so a setpoint change
                // causes no jump. On the first call, dInput is 0.
                double dInput = (input - (m_LastInput ?? input));

                // Compute PID output
                double output = m_Kp * error + m_ITerm - m_Kd * dInput;

                if (output > m_OutMax) output = m_OutMax;
                else if (output < m_OutMin) output = m_OutMin;

                // Remember some variables for next time
                m_LastInput = input;
                // The next sample is timed from this call, so late calls push the schedule back.
                m_LastTime = now;

                return output;
            }
            else return null;
        }


        /* SetOutputLimits(Min,Max) ************************************************
        *     Clamps the output (and the integral term) to the given range.
        **************************************************************************/
        public void SetOutputLimits(double Min, double Max)
        {
            // Min must be strictly below Max; otherwise the call is ignored and the old limits
            // stay. If the constructor is given such limits, both remain 0.
            if (Min >= Max) return;
            m_OutMin = Min;
            m_OutMax = Max;

            // The integral is clamped again so that a narrowed range takes effect on the next
            // Compute.
            if (m_ITerm > m_OutMax) m_ITerm = m_OutMax;
            else if (m_ITerm < m_OutMin) m_ITerm = m_OutMin;
        }


        /* SetTunings(Kp, Ki, Kd) ***********************************************
         * This function allows the controller's dynamic performance to be adjusted.
         * it's called automatically from the constructor, but tunings can also
         * be adjusted on the fly during normal operation
         ******************************************************************************/
        public void SetTunings(double Kp, double Ki, double Kd)
        {
            // Negative gains are rejected and the previous gains kept. Sign reversal comes only
            // from the controller direction.
            if (Kp < 0 || Ki<0 || Kd < 0) return;

            double SampleTimeInSec = ((double)m_SampleTime) / TimeSpan.TicksPerSecond;
            m_Kp = Kp;
            // Gains are stored per sample, so Compute never divides by elapsed time. For example,
            // Kd 0.5 at 0.1 s is stored as 5.
            m_Ki = Ki * SampleTimeInSec;
            m_Kd = Kd / SampleTimeInSec;

            if (m_ControllerDirection == PID.Direction.Reverse)
            {
                m_Kp = (0 - m_Kp);
                m_Ki = (0 - m_Ki);
                m_Kd = (0 - m_Kd);
            }
        }

        /* SetSampleTime(...) *********************************************************
         * sets the period, in Milliseconds, at which the calculation is performed	
         ******************************************************************************/
        public void SetSampleTime(long NewSampleTime)
        {
            if (NewSampleTime > 0)
            {
                // The stored gains are rescaled by new/old. For example, going from 100 ms to 50
                // ms gives ratio 0.5, so Ki halves and Kd doubles while the sign is kept.
                double ratio = (double)(NewSampleTime * TicksPerMillisecond)
                                / m_SampleTime;
                m_Ki *= ratio;
                m_Kd /= ratio;
                m_SampleTime = NewSampleTime * TicksPerMillisecond;
            }
        }

        /* SetControllerDirection(...)*************************************************
         * The PID will either be connected to a DIRECT acting process (+Output leads 
         * to +Input) or a REVERSE acting process(+Output leads to -Input.)  we need to
         * know which one, because otherwise we may increase the output when we should
         * be decreasing.  This is called from the constructor.
         ******************************************************************************/
        public void SetControllerDirection(PID.Direction dir)
        {
            // Gains are negated only when the direction actually changes, so repeating the same
            // direction does not flip them back.
            if (dir != m_ControllerDirection)
            {
                m_Kp = (0 - m_Kp);
                m_Ki = (0 - m_Ki);
                m_Kd = (0 - m_Kd);
            }
            m_ControllerDirection = dir;
        }

    }

    /// <summary>
    /// Commands go over the serial port with the "&gt;RK" prefix. State fields change only from
    /// telemetry replies, except the Kinect position.
    /// </summary>
    public class RobotController:IDisposable
    {

#region Definitions
        public enum Direction : int
        {
            Halt, Forward, Reverse, SpinCW, SpinCCW
        };
        public enum Ping : int
        {
            Center, Left, Right, None
        };
        #endregion

        // This is the serial protocal

        /*  DifferentialDrive Commands (RoboKontrolr Serial Protocol)

        >RKFW<cr>         // Forward, until interrupted
        >RKBK<cr>         // Back, until interrupted
        >RKLF<cr>         // Left 90 degrees
        >RKRT<cr>         // Right 90 degrees

        >RKFX<distance><cr>   // Forward x distance in cm  (the X is literal in this case)
        >RKBX<distance><cr>   // Back x distance in cm
        >RKLX<bias><cr>       // Spin Left, bias = value between 0-255 where 0=Left, 255=Right, 127=Center/Zero
        >RKRX<bias><cr>       // Spin Right, bias = value between 0-255 where 0=Left, 255=Right, 127=Center/Zero

        >RKP1<cr>           // Power On
        >RKp1<cr>           // Power Off

        >RKHL<cr>           // Halt, but keep power stepper on

        >RKEH<cr>           // Hard Stop, turn power off for stepper drive what to hardware reset step counters

        >RKS<speed><cr>     // Speed set between 0-255. 0 = Slower, 255 = Faster, 128 = Medium (Default is 128)

        >RKKX<pos><cr>      // Kinect position between 0-180

        >RKT<code><cr>    // Request telemetry data
                      Code  = "S" - Status, "C" - Ping center, "L" - Ping Left, "R" - Ping Right, or "N" - Ping not read
       Request: >RKTS


       Response: <RK<Kinect pos>,<0 or 1(stepper status)>,<speed>,<direction>,<Right Wheel pos>,<Left Wheel pos>,<0 or 1 arrived status><cr>

       Request: (Asks for center ping sensor reading)

       >RKTC

       Response: 

       <RK<IR-left distance>,<IR-center distance>,<IR-right distance>,<Ping Sensor Reading><cr>

     */

#region Class Data Members
        private System.IO.Ports.SerialPort m_Port;

        // These state variables updated from Robot telemetry
        private int m_KinectPos;
        private bool m_DrivePower;
        private int m_Speed;
        private Direction m_Direction;
        private int m_WheelPosLeft;
        private int m_WheelPosRight;
        private bool m_HasArrived;
        private int m_IRLeft;
        private int m_IRCenter;
        private int m_IRRight;
        private int m_PingLeft;
        private int m_PingCenter;
        private int m_PingRight;

        // These values map to specific hardware/vision system and must
        // be queried and potentially adapted
        private int m_MaxDistanceIR = 80;
        private int m_MaxDistancePing = 255;

        private bool m_Disposed=false;
#endregion

#region Class Methods
        public RobotController(string portName)
        {
            SetComPort(portName);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The port is closed only through Dispose(). Later calls do nothing more.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                if (disposing)
                {
                    // Dispose of any managed objects
                    // in the managed resource pool.
                    m_Port.Close();
                }
            }
            m_Disposed = true;
        }

        public void SetPower(bool IsOn)
        {
            if (IsOn) SendCommand("P1"); else SendCommand("p1");
        }

        public void SetSpeed(int speed)
        {
            SendCommand("S" + speed.ToString());
        }

        public void MoveForward()
        {
            SendCommand("FW");
        }

        public void MoveForward(int distance, bool wait)
        {
            SendCommand("FX" + distance.ToString());
            if (wait) WaitArrived();
        }

        public void MoveForward(int speed, int distance, bool wait)
        {
            SetSpeed(speed);
            MoveForward(distance, wait);
        }


        public void MoveReverse()
        {
            SendCommand("BK");
        }

        public void MoveReverse(int distance, bool wait)
        {
            SendCommand("BX" + distance.ToString());
            if (wait) WaitArrived();
        }

        public void MoveReverse(int speed, int distance, bool wait)
        {
            SetSpeed(speed);
            MoveReverse(distance, wait);
        }

        public void Halt()
        {
            SendCommand("HL");
        }

        public void EmergencyHalt()
        {
            SendCommand("EH");
        }

        public void SoftReset()
        {
            EmergencyHalt();
        }

        public void TurnLeft(int bias)
        {
            SendCommand("LX" + bias.ToString());
        }

        public void TurnRight(int bias)
        {
            SendCommand("RX" + bias.ToString());
        }

        public void SpinCW()
        {
            SendCommand("RT");
        }

        public void SpinCW(int degrees, bool wait)
        {
            SendCommand("RX"+degrees.ToString());
            if(wait) WaitArrived();
        }

        public void SpinCCW()
        {
            SendCommand("LF");
        }

        public void SpinCCW(int degrees, bool wait)
        {
            SendCommand("LX" + degrees.ToString());
            if (wait) WaitArrived();
        }

        public void SetKinectPosition(int pos)
        {
            // Values outside 0..180 are ignored, and nothing is sent. The cached position changes
            // only after a command is sent.
            if ((pos >= 0) && (pos <= 180))    // Valid range depends on hardware position
            {
                SendCommand("KX" + pos.ToString());
                m_KinectPos = pos;
            }
        }

        public bool UpdateSensorData(Ping ping)
        {

            string p;
            switch (ping)
            { 
                case Ping.Center:
                    p = "C";
                    break;

                case Ping.Left :
                    p = "L";
                    break;
                
                case Ping.Right:
                    p = "R";
                    break;
                
                default:
                    p = "N";
                    break;

            }

            List<string> telemetry = GetTelemetry(p);
            // Any other field count returns false and keeps the previous readings. int.Parse
            // throws on a non-numeric field.
            if (telemetry!=null && telemetry.Count==4)
            {
                m_IRLeft = int.Parse(telemetry[0]);
                m_IRCenter = int.Parse(telemetry[1]);
                m_IRRight = int.Parse(telemetry[2]);

                switch (ping)
                {
                    case Ping.Center:
                        m_PingCenter = int.Parse(telemetry[3]);
                        break;

                    case Ping.Left:
                        m_PingLeft = int.Parse(telemetry[3]);
                        break;

                    case Ping.Right:
                        m_PingRight = int.Parse(telemetry[3]);
                        break;

                    default:        // True values are not known, set to max so these fusion to IR readings
                        m_PingCenter = m_MaxDistancePing;
                        m_PingLeft = m_MaxDistancePing;
                        m_PingRight = m_MaxDistancePing;
                        break;

                }

                return true;

            }

            return false;
        
        }

        public bool UpdateStatus()
        {
            List<string> telemetry = GetTelemetry("S");
            if (telemetry != null && telemetry.Count == 7)
            {

                m_KinectPos = int.Parse(telemetry[0]);
                m_DrivePower = (int.Parse(telemetry[1]) == 1) ? true : false;
                m_Speed = int.Parse(telemetry[2]);
                // The number maps by enum order: 0 Halt, 1 Forward, 2 Reverse, 3 SpinCW, 4
                // SpinCCW. Reordering the enum changes how replies are read.
                m_Direction = (Direction)int.Parse(telemetry[3]);
                m_WheelPosRight = int.Parse(telemetry[4]);
                m_WheelPosLeft = int.Parse(telemetry[5]);
                m_HasArrived = (int.Parse(telemetry[6]) == 1) ? true : false;

                return true;

            }

            return false;

        }

        public void WaitArrived()
        {
            // The flag is cleared first so that an arrival reported earlier cannot end this wait
            // at once.
            m_HasArrived = false;
            System.Threading.Thread.Sleep(500);    // Need to wait to make sure Robot physically started moving

            DateTime lastReply = DateTime.Now;
            // The wait ends on arrival or after 5 s without a valid reply. While replies keep
            // coming, there is no overall limit.
            while (!m_HasArrived)
            {
                if (UpdateStatus())
                    lastReply = DateTime.Now;
                else if (DateTime.Now - lastReply > TimeSpan.FromSeconds(5))
                    return;     // Robot no longer answers: stop waiting, HasArrived stays false
                System.Threading.Thread.Sleep(50);
            }

        }
#endregion

#region Properties

        public int IRLeft
        {
            get { return FuseReading(m_IRLeft, 0, m_MaxDistanceIR); }
        }

        public int IRCenter
        {
            get { return FuseReading(m_IRCenter, 0, m_MaxDistanceIR); }
        }
        
        public int IRRight
        {
            get { return FuseReading(m_IRRight, 0, m_MaxDistanceIR); }
        }

        public int PingLeft
        {
            // The IR argument is 0, so only the ping reading and the maximum count here.
            get { return FuseReading(0, m_PingLeft, m_MaxDistancePing); }
        }
        
        public int PingCenter
        {
            get { return FuseReading(0, m_PingCenter, m_MaxDistancePing); }
        }
        
        public int PingRight
        {
            get { return FuseReading(0, m_PingRight, m_MaxDistancePing); }
        }

        public int KinectPosition
        {
            get { return m_KinectPos; }
        }

        public bool DrivePower
        {
            get { return m_DrivePower; }
        }

        public int CurrentSpeed
        {
            get { return m_Speed; }
        }

        public Direction CurrentDirection
        {
            get { return m_Direction; }
        }

        public int WheelPositionLeft
        {
            get { return m_WheelPosLeft; }
        }

        public int WheelPositionRight
        {
            get { return m_WheelPosRight; }
        }

        public bool HasArrived
        {
            get { return m_HasArrived; }
        }

        public int MaxDistanceIR
        {
            get { return m_MaxDistanceIR; }
            set { m_MaxDistanceIR = value; }
        }
        public int MaxDistancePing
        {
            get { return m_MaxDistancePing; }
            set { m_MaxDistancePing = value; }
        }

#endregion

#region Utility Functions
      
        private void SetComPort(string portName)
        {
            if (m_Port != null)
                m_Port.Close();

            // This is 19200 baud, 8 data bits, no parity, one stop bit and no handshake.
            m_Port = new System.IO.Ports.SerialPort(portName, 19200);
            m_Port.DataBits = 8;
            m_Port.StopBits = System.IO.Ports.StopBits.One;
            m_Port.Parity = System.IO.Ports.Parity.None;
            m_Port.Handshake = System.IO.Ports.Handshake.None;
            m_Port.WriteTimeout = 500;
            m_Port.ReadTimeout = 500;
            // "\r" matches the <cr> terminator of the protocol for both WriteLine and ReadLine.
            m_Port.NewLine = "\r";

            m_Port.Open();

        }
        private void SendCommand(string cmd)
        {
            // Commands are dropped without error while the port is closed.
            if (m_Port.IsOpen)
            {
                string command = ">RK" + cmd;
                m_Port.WriteLine(command);
            }

        }
        private List<string> GetTelemetry(string frame)
        {
            SendCommand("T" + frame);

            string response = "";
            try
            {
                // ReadLine waits up to ReadTimeout. A failed read leaves response empty, so null
                // is returned.
                response = m_Port.ReadLine();
            }
            catch {}

            if (response.StartsWith("<RK"))
            {
                // The "<RK" prefix is removed and the rest is split on commas. For example,
                // "<RK90,1,128,1,10,12,0" gives seven fields.
                string data = response.Substring(3);
                string[] telemetry = data.Split(new char[] { ',' });
                return telemetry.ToList();
            }

            return null;

        }

        /// <summary>
        /// A positive IR value wins, then a positive ping value, each capped at maxDistance. Zero
        /// or negative readings fall back to maxDistance. For example, IR 0 and ping 300 with max
        /// 255 give 255.
        /// </summary>
        private int FuseReading(int valueIR, int valuePing, int maxDistance)
        {
            if (valueIR > 0)
            {
                return Math.Min(valueIR, maxDistance);
            }
            else
            {
                if (valuePing > 0)
                    return Math.Min(valuePing, maxDistance);
                else
                    return maxDistance;
            }
        }
#endregion

    }
}
