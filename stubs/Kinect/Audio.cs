// Stand-in for Microsoft.Research.Kinect.Audio (Kinect for Windows SDK beta): the Kinect's microphone
// array is a device, so this source hears nothing by itself. One way in:
//   KinectAudioSource.HandIn(angle, confidence)   a beam angle (radians) and its confidence (0 to 1):
//       every started source raises BeamChanged with it, and reports it as SoundSourcePosition /
//       SoundSourcePositionConfidence. HandIn tells whether a started source heard it.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Research.Kinect.Audio
{
    public enum SystemMode
    {
        OptibeamArrayOnly
    }

    public class BeamChangedEventArgs : EventArgs
    {
        public BeamChangedEventArgs(double angle)
        {
            Angle = angle;
        }

        /// <summary>Beam angle in radians.</summary>
        public double Angle { get; private set; }
    }

    public class KinectAudioSource : IDisposable
    {
        private static readonly List<KinectAudioSource> s_Started = new List<KinectAudioSource>();

        public event EventHandler<BeamChangedEventArgs> BeamChanged;

        public bool FeatureMode { get; set; }
        public bool AutomaticGainControl { get; set; }
        public SystemMode SystemMode { get; set; }
        private readonly object m_Lock = new object();
        private double m_Position;
        private double m_Confidence;

        /// <summary>Angle (radians) of the last beam handed in.</summary>
        public double SoundSourcePosition
        {
            get { lock (m_Lock) return m_Position; }
        }

        /// <summary>Confidence (0 to 1) of the last beam handed in.</summary>
        public double SoundSourcePositionConfidence
        {
            get { lock (m_Lock) return m_Confidence; }
        }

        /// <summary>Starts capture: the stream carries no sound, the beam comes through HandIn.</summary>
        public Stream Start()
        {
            lock (s_Started)
                s_Started.Add(this);
            return Stream.Null;
        }

        public void Stop()
        {
            lock (s_Started)
                s_Started.Remove(this);
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Way in: the beam turned to angle (radians) with the given confidence.</summary>
        public static bool HandIn(double angle, double confidence)
        {
            KinectAudioSource[] started;
            lock (s_Started)
                started = s_Started.ToArray();
            foreach (KinectAudioSource source in started)
            {
                lock (source.m_Lock)
                {
                    source.m_Position = angle;
                    source.m_Confidence = confidence;
                }
                EventHandler<BeamChangedEventArgs> handler = source.BeamChanged;
                if (handler != null)
                    handler(source, new BeamChangedEventArgs(angle));
            }
            return started.Length > 0;
        }
    }
}
