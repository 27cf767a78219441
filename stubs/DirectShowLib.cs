// Stand-in for DirectShowLib (DirectShow and the camera are Windows' and a device; the package is not
// served here): a camera that plays the video file named by the environment variable
// DRYFIRE_CAMERA_VIDEO. It offers three modes built from the video (uncompressed W×H@F, MJPG W×H@F/2
// and MJPG W/2×H/2@F), and once the graph runs it hands each frame, resized to the chosen mode and
// encoded as JPEG, to the SampleGrabber's callback at the mode's rate, starting again at the video's end.
// Its exposure and gain make the frames darker or brighter.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using OpenCvSharp;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new("FB6C4281-0353-11D1-905F-0000C0CC16BA");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid MJPG = new("47504A4D-0000-0010-8000-00AA00389B71");
        public static readonly Guid RGB24 = new("E436EB7D-524F-11CE-9F53-0020AF0BA770");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
    }

    public enum CameraControlProperty
    {
        Exposure = 4,
    }

    [Flags]
    public enum CameraControlFlags
    {
        Auto = 1,
        Manual = 2,
    }

    public enum VideoProcAmpProperty
    {
        Gain = 9,
    }

    [Flags]
    public enum VideoProcAmpFlags
    {
        Auto = 1,
        Manual = 2,
    }

    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Width;
        public int Height;
    }

    /// <summary>
    /// These two types carry only the frame rate, width and height. DirectShow's VIDEOINFOHEADER
    /// and BITMAPINFOHEADER begin with source and target rectangles, bit rates and a header size,
    /// so the block this stub marshals has a different layout from a real format block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType.formatPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(mediaType.formatPtr);
            mediaType.formatPtr = IntPtr.Zero;
            mediaType.formatSize = 0;
        }
    }

    public sealed class DsDevice
    {
        public const string VideoVariable = "DRYFIRE_CAMERA_VIDEO";
        private const int RtldNow = 2, RtldDeepBind = 8;

        // The camera's frames are JPEG. On Mono, libgdiplus puts the system libjpeg in the global symbol
        // scope, and OpenCV's native library, which carries its own libjpeg, would then call into that one
        // and fail on every JPEG; so OpenCV's library is loaded here first, bound to its own symbols.
        static DsDevice()
        {
            string native = Path.Combine(Path.GetDirectoryName(typeof(DsDevice).Assembly.Location), "libOpenCvSharpExtern.so");
            if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(native)) dlopen(native, RtldNow | RtldDeepBind);
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        private DsDevice(string name, string moniker)
        {
            Name = name;
            Mon = moniker;
        }

        public string Name { get; }

        // The device's moniker: here, the path of the video that the camera plays.
        public string Mon { get; }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            string? path = Environment.GetEnvironmentVariable(VideoVariable);
            if (category != FilterCategory.VideoInputDevice || string.IsNullOrEmpty(path)) return new DsDevice[0];
            using var video = new VideoCapture(path);
            return video.IsOpened() ? new[] { new DsDevice("Cámara de prueba (" + Path.GetFileName(path) + ")", path!) } : new DsDevice[0];
        }
    }

    public interface IBaseFilter
    {
    }

    public interface IMediaSample
    {
    }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter filter, string name);
    }

    public interface IGraphBuilder : IFilterGraph
    {
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
        int AddSourceFilterForMoniker(string moniker, object? bindContext, string name, out IBaseFilter? filter);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder graph);
        int FindInterface(Guid category, Guid type, IBaseFilter filter, Guid riid, out object found);
        int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer);
    }

    public interface IAMStreamConfig
    {
        int GetNumberOfCapabilities(out int count, out int size);
        int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr streamConfigCaps);
        int SetFormat(AMMediaType mediaType);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double sampleTime, IMediaSample sample);
        int BufferCB(double sampleTime, IntPtr buffer, int bufferLength);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType mediaType);
        int SetBufferSamples(bool bufferThem);
        int SetOneShot(bool oneShot);
        int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback);
    }

    public interface IAMCameraControl
    {
        int Set(CameraControlProperty property, int value, CameraControlFlags flags);
        int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags capsFlags);
    }

    public interface IAMVideoProcAmp
    {
        int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags);
    }

    internal static class HResult
    {
        public const int Ok = 0;
        public const int Fail = unchecked((int)0x80004005);
        public const int NoInterface = unchecked((int)0x80004002);
        public const int CannotConnect = unchecked((int)0x80040217);
        public const int NotFound = unchecked((int)0x80070490);
    }

    public sealed class FilterGraph : IFilterGraph2, IMediaControl
    {
        private readonly List<IBaseFilter> _filters = new();

        public int AddFilter(IBaseFilter filter, string name)
        {
            _filters.Add(filter);
            return HResult.Ok;
        }

        public int AddSourceFilterForMoniker(string moniker, object? bindContext, string name, out IBaseFilter? filter)
        {
            filter = null;
            using (var video = new VideoCapture(moniker))
            {
                if (!video.IsOpened()) return HResult.NotFound;
                filter = new StandInCamera(moniker, video.FrameWidth, video.FrameHeight, video.Fps > 0 ? video.Fps : 30);
            }
            return AddFilter(filter, name);
        }

        public int Run()
        {
            foreach (IBaseFilter filter in _filters)
            {
                if (filter is StandInCamera camera && !camera.Start()) return HResult.Fail;
            }
            return HResult.Ok;
        }

        public int Stop()
        {
            foreach (IBaseFilter filter in _filters)
            {
                (filter as StandInCamera)?.Stop();
            }
            return HResult.Ok;
        }
    }

    public sealed class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        public int SetFiltergraph(IGraphBuilder graph) => HResult.Ok;

        // The capture pin's stream configuration is the camera's own.
        public int FindInterface(Guid category, Guid type, IBaseFilter filter, Guid riid, out object found)
        {
            found = filter;
            return category == PinCategory.Capture && type == MediaType.Video && riid == typeof(IAMStreamConfig).GUID && filter is IAMStreamConfig
                ? HResult.Ok
                : HResult.NoInterface;
        }

        public int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer)
        {
            if (source is not StandInCamera camera || compressor is not SampleGrabber grabber) return HResult.CannotConnect;
            if (grabber.SubType != camera.SubType) return HResult.CannotConnect;
            camera.Output = grabber;
            return HResult.Ok;
        }
    }

    public sealed class SampleGrabber : ISampleGrabber, IBaseFilter
    {
        private ISampleGrabberCB? _callback;
        private int _callbackMethod;

        internal Guid SubType { get; private set; }

        public int SetMediaType(AMMediaType mediaType)
        {
            SubType = mediaType.subType;
            return HResult.Ok;
        }

        /// <summary>
        /// Buffering and one-shot mode are accepted and ignored here; DirectShow's Sample Grabber
        /// honours them, and in one-shot mode it stops after the first sample.
        /// </summary>
        public int SetBufferSamples(bool bufferThem) => HResult.Ok;

        public int SetOneShot(bool oneShot) => HResult.Ok;

        public int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback)
        {
            _callback = callback;
            _callbackMethod = whichMethodToCallback;
            return HResult.Ok;
        }

        /// <summary>
        /// Only BufferCB (method 1) is ever called; with method 0, where DirectShow's grabber calls
        /// SampleCB, this stub delivers nothing.
        /// </summary>
        internal void Deliver(double sampleTime, IntPtr buffer, int length)
        {
            if (_callbackMethod == 1) _callback?.BufferCB(sampleTime, buffer, length);
        }
    }

    public sealed class NullRenderer : IBaseFilter
    {
    }

    internal sealed class StandInCamera : IBaseFilter, IAMStreamConfig, IAMCameraControl, IAMVideoProcAmp
    {
        private const int ExposureMin = -13, ExposureMax = -1, ExposureDefault = -6;

        private readonly string _path;
        private readonly (Guid SubType, int Width, int Height, double Fps)[] _modes;
        private (Guid SubType, int Width, int Height, double Fps) _mode;
        private double _exposureFactor = 1.0, _gainFactor = 1.0;
        private Thread? _thread;
        private volatile bool _running;

        public StandInCamera(string path, int width, int height, double fps)
        {
            _path = path;
            _modes = new[]
            {
                (MediaSubType.RGB24, width, height, fps),
                (MediaSubType.MJPG, width, height, fps / 2),
                (MediaSubType.MJPG, width / 2, height / 2, fps),
            };
            _mode = _modes[0];
        }

        public Guid SubType => _mode.SubType;

        public SampleGrabber? Output { get; set; }

        public int GetNumberOfCapabilities(out int count, out int size)
        {
            count = _modes.Length;
            size = 128;
            return HResult.Ok;
        }

        /// <summary>
        /// The caps structure pointer is never written, whereas a real stream configuration fills
        /// it; an index outside the three modes throws here instead of returning an error code.
        /// </summary>
        public int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr streamConfigCaps)
        {
            var mode = _modes[index];
            var header = new VideoInfoHeader
            {
                AvgTimePerFrame = (long)(10000000.0 / mode.Fps),
                BmiHeader = new BitmapInfoHeader { Width = mode.Width, Height = mode.Height },
            };
            int size = Marshal.SizeOf<VideoInfoHeader>();
            mediaType = new AMMediaType
            {
                majorType = MediaType.Video,
                subType = mode.SubType,
                formatType = FormatType.VideoInfo,
                formatSize = size,
                formatPtr = Marshal.AllocCoTaskMem(size),
            };
            Marshal.StructureToPtr(header, mediaType.formatPtr, false);
            return HResult.Ok;
        }

        public int SetFormat(AMMediaType mediaType)
        {
            // Any width, height and rate in a VideoInfo block is accepted here, even outside the
            // offered modes, whereas a real camera rejects formats it does not list.
            if (mediaType.formatType != FormatType.VideoInfo || mediaType.formatPtr == IntPtr.Zero) return HResult.Fail;
            VideoInfoHeader header = Marshal.PtrToStructure<VideoInfoHeader>(mediaType.formatPtr);
            _mode = (mediaType.subType, header.BmiHeader.Width, Math.Abs(header.BmiHeader.Height), 10000000.0 / header.AvgTimePerFrame);
            return HResult.Ok;
        }

        public int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags capsFlags)
        {
            (min, max, steppingDelta, defaultValue, capsFlags) = (ExposureMin, ExposureMax, 1, ExposureDefault, CameraControlFlags.Auto | CameraControlFlags.Manual);
            return property == CameraControlProperty.Exposure ? HResult.Ok : HResult.NotFound;
        }

        // Exposure is in powers of two: each step above the default doubles the light.
        public int Set(CameraControlProperty property, int value, CameraControlFlags flags)
        {
            if (property != CameraControlProperty.Exposure) return HResult.NotFound;
            if (flags == CameraControlFlags.Manual && (value < ExposureMin || value > ExposureMax)) return HResult.Fail;
            _exposureFactor = flags == CameraControlFlags.Manual ? Math.Pow(2, value - ExposureDefault) : 1.0;
            return HResult.Ok;
        }

        public int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags)
        {
            if (property != VideoProcAmpProperty.Gain) return HResult.NotFound;
            _gainFactor = flags == VideoProcAmpFlags.Manual ? 1.0 + value / 64.0 : 1.0;
            return HResult.Ok;
        }

        public bool Start()
        {
            if (Output == null) return false;
            if (_running) return true;
            _running = true;
            _thread = new Thread(Stream) { IsBackground = true, Name = "StandInCamera" };
            _thread.Start();
            return true;
        }

        public void Stop()
        {
            _running = false;
            _thread?.Join();
            _thread = null;
        }

        private void Stream()
        {
            using var video = new VideoCapture(_path);
            using var frame = new Mat();
            using var sized = new Mat();
            var clock = Stopwatch.StartNew();
            for (long count = 0; _running; count++)
            {
                if (!video.Read(frame) || frame.Empty())
                {
                    // A camera never ends: the video starts again.
                    video.Set(VideoCaptureProperties.PosFrames, 0);
                    if (!video.Read(frame) || frame.Empty()) return;
                }
                Cv2.Resize(frame, sized, new Size(_mode.Width, _mode.Height));
                double factor = _exposureFactor * _gainFactor;
                if (factor != 1.0) sized.ConvertTo(sized, -1, factor);
                // Every mode, the RGB24 one included, delivers JPEG bytes here, while a real
                // camera in RGB24 sends uncompressed bottom-up BGR rows.
                Cv2.ImEncode(".jpg", sized, out byte[] jpeg);
                IntPtr buffer = Marshal.AllocHGlobal(jpeg.Length);
                try
                {
                    Marshal.Copy(jpeg, 0, buffer, jpeg.Length);
                    Output!.Deliver(count / _mode.Fps, buffer, jpeg.Length);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
                int wait = (int)((count + 1) * 1000.0 / _mode.Fps - clock.Elapsed.TotalMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }
    }
}
