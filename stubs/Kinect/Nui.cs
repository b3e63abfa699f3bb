// Stand-in for Microsoft.Research.Kinect.Nui (Kinect for Windows SDK beta): the Kinect is a device,
// so this sensor sees nothing by itself. It carries only what it is handed, one way in for each input:
//   Runtime.Kinects[0].DepthStream.HandIn(frame)   depth frame (80x60, 2 bytes a pixel, mm)
//   Runtime.Kinects[0].VideoStream.HandIn(frame)   colour frame (640x480, 4 bytes a pixel, BGRX)
//       raised as DepthFrameReady / VideoFrameReady while a handler is attached, else kept for GetNextFrame
//   Runtime.Kinects[0].SkeletonEngine.HandIn(frame) skeleton frame, kept for SkeletonEngine.GetNextFrame
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Microsoft.Research.Kinect.Nui
{
    [Flags]
    public enum RuntimeOptions
    {
        UseColor = 1,
        UseDepth = 2,
        UseSkeletalTracking = 4
    }

    public enum KinectStatus
    {
        Disconnected,
        Connected
    }

    public enum ImageStreamType
    {
        Depth,
        Video
    }

    public enum ImageResolution
    {
        Resolution80x60,
        Resolution640x480
    }

    public enum ImageType
    {
        Color,
        Depth
    }

    public class Runtime
    {
        private static readonly IList<Runtime> s_Kinects = new List<Runtime> { new Runtime() }.AsReadOnly();

        private Runtime()
        {
            NuiCamera = new Camera();
            DepthStream = new ImageStream(this, () => DepthFrameReady);
            VideoStream = new ImageStream(this, () => VideoFrameReady);
            SkeletonEngine = new SkeletonEngine();
        }

        /// <summary>The sensors plugged in: one stand-in sensor.</summary>
        public static IList<Runtime> Kinects
        {
            get { return s_Kinects; }
        }

        public event EventHandler<ImageFrameReadyEventArgs> DepthFrameReady;
        public event EventHandler<ImageFrameReadyEventArgs> VideoFrameReady;

        public KinectStatus Status { get; private set; }
        public Camera NuiCamera { get; private set; }
        public ImageStream DepthStream { get; private set; }
        public ImageStream VideoStream { get; private set; }
        public SkeletonEngine SkeletonEngine { get; private set; }

        public void Initialize(RuntimeOptions options)
        {
            Status = KinectStatus.Connected;
        }

        /// <summary>Shuts the sensor down: frames not yet taken are dropped.</summary>
        public void Uninitialize()
        {
            Status = KinectStatus.Disconnected;
            DepthStream.Clear();
            VideoStream.Clear();
            SkeletonEngine.Clear();
        }
    }

    public class Camera
    {
        /// <summary>Tilt of the sensor in degrees.</summary>
        public int ElevationAngle { get; set; }
    }

    public class ImageStream
    {
        private readonly BlockingCollection<ImageFrame> m_Frames = new BlockingCollection<ImageFrame>();
        private readonly Runtime m_Runtime;
        private readonly Func<EventHandler<ImageFrameReadyEventArgs>> m_FrameReady;

        internal ImageStream(Runtime runtime, Func<EventHandler<ImageFrameReadyEventArgs>> frameReady)
        {
            m_Runtime = runtime;
            m_FrameReady = frameReady;
        }

        public void Open(ImageStreamType streamType, int poolSize, ImageResolution resolution, ImageType image)
        {
        }

        /// <summary>The next frame handed in, waiting up to millisecondsWait for one; null when none came.</summary>
        public ImageFrame GetNextFrame(int millisecondsWait)
        {
            ImageFrame frame;
            return m_Frames.TryTake(out frame, millisecondsWait) ? frame : null;
        }

        /// <summary>Way in: a frame from the sensor.</summary>
        public void HandIn(ImageFrame frame)
        {
            EventHandler<ImageFrameReadyEventArgs> handler = m_FrameReady();
            if (handler != null)
                handler(m_Runtime, new ImageFrameReadyEventArgs(frame));
            else
                m_Frames.Add(frame);
        }

        internal void Clear()
        {
            ImageFrame frame;
            while (m_Frames.TryTake(out frame)) { }
        }
    }

    public class ImageFrame
    {
        public ImageFrame(PlanarImage image)
        {
            Image = image;
        }

        public PlanarImage Image { get; private set; }
    }

    public struct PlanarImage
    {
        public PlanarImage(int width, int height, int bytesPerPixel, byte[] bits)
        {
            Width = width;
            Height = height;
            BytesPerPixel = bytesPerPixel;
            Bits = bits;
        }

        public int Width;
        public int Height;
        public int BytesPerPixel;
        public byte[] Bits;
    }

    public class ImageFrameReadyEventArgs : EventArgs
    {
        public ImageFrameReadyEventArgs(ImageFrame frame)
        {
            ImageFrame = frame;
        }

        public ImageFrame ImageFrame { get; private set; }
    }

    public class SkeletonEngine
    {
        private readonly BlockingCollection<SkeletonFrame> m_Frames = new BlockingCollection<SkeletonFrame>();

        public bool TransformSmooth { get; set; }
        public TransformSmoothParameters SmoothParameters { get; set; }
        public bool IsEnabled { get; set; }

        /// <summary>The next skeleton frame handed in, waiting up to millisecondsWait for one; null when none came.</summary>
        public SkeletonFrame GetNextFrame(int millisecondsWait)
        {
            SkeletonFrame frame;
            return m_Frames.TryTake(out frame, millisecondsWait) ? frame : null;
        }

        /// <summary>Way in: a skeleton frame from the sensor.</summary>
        public void HandIn(SkeletonFrame frame)
        {
            m_Frames.Add(frame);
        }

        internal void Clear()
        {
            SkeletonFrame frame;
            while (m_Frames.TryTake(out frame)) { }
        }
    }

    public struct TransformSmoothParameters
    {
        public float Smoothing { get; set; }
        public float Correction { get; set; }
        public float Prediction { get; set; }
        public float JitterRadius { get; set; }
        public float MaxDeviationRadius { get; set; }
    }

    public class SkeletonFrame
    {
        public SkeletonFrame(params SkeletonData[] skeletons)
        {
            Skeletons = skeletons;
        }

        public SkeletonData[] Skeletons { get; private set; }
    }

    public class SkeletonData
    {
        public SkeletonData()
        {
            Joints = new JointsCollection();
        }

        public SkeletonTrackingState TrackingState { get; set; }
        public JointsCollection Joints { get; private set; }
        public Vector Position { get; set; }
        public SkeletonQuality Quality { get; set; }
        public int TrackingID { get; set; }
    }

    public class JointsCollection
    {
        private readonly Dictionary<JointID, Joint> m_Joints = new Dictionary<JointID, Joint>();

        /// <summary>The joint by its ID; a joint never set is not tracked.</summary>
        public Joint this[JointID id]
        {
            get
            {
                Joint joint;
                return m_Joints.TryGetValue(id, out joint) ? joint : new Joint { ID = id };
            }
            set { m_Joints[id] = value; }
        }
    }

    public enum SkeletonTrackingState
    {
        NotTracked,
        Tracked
    }

    [Flags]
    public enum SkeletonQuality
    {
        ClippedRight = 1,
        ClippedLeft = 2,
        ClippedTop = 4,
        ClippedBottom = 8
    }

    public enum JointID
    {
        ShoulderCenter
    }

    public enum JointTrackingState
    {
        NotTracked,
        Tracked
    }

    public struct Joint
    {
        public JointID ID { get; set; }
        public Vector Position { get; set; }
        public JointTrackingState TrackingState { get; set; }
    }

    public struct Vector
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
