/*
 * Opens a DirectShow video capture device, picks one of its stream modes and keeps the most recent
 * decoded frame for callers to poll. Open builds a graph of camera, SampleGrabber and
 * NullRenderer, sets the mode chosen by SelectBestMode, and starts a background decode thread
 * before running the graph. On the graph's thread, BufferCB copies each raw sample into one shared
 * pending buffer and signals the decode thread. DecodeLoop decodes it with OpenCV into _latest and
 * updates MeasuredFps. TryGetFrame hands out each decoded frame at most once, and Dispose stops
 * the thread, then the graph, then releases the COM objects.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using OpenCvSharp;
using DirectShowLib;
using FormatType = DirectShowLib.FormatType;

namespace DryFire;

/// <summary>
/// Captura NATIVA Windows usando la API clasica DirectShow: negociacion del
/// mejor modo de la camara (MJPEG preferente, luego FPS, luego resolucion) y
/// controles de exposicion/ganancia.
///
/// Topologia del grafo: Camara (filtro fuente) -> SampleGrabber -> NullRenderer.
///  - El SampleGrabber recibe MJPEG en el modo elegido por SelectBestMode.
///  - Sin renderer de video auxiliar.
///  - Un hilo de decodificacion desacopla la entrega de muestras de la decodificacion
///    JPEG, evitando back-pressure en el grafo.
/// </summary>
public sealed class DirectShowCapture : IDisposable, ISampleGrabberCB
{
    private IFilterGraph2? _graph;
    private ICaptureGraphBuilder2? _capBuilder;
    private IBaseFilter? _cam;
    private ISampleGrabber? _sg;
    private IBaseFilter? _sgFilter;
    private IBaseFilter? _nullRenderer;
    /// <summary>
    /// Set to the graph itself cast to IMediaControl; Run starts streaming and Dispose calls Stop
    /// before the COM objects are released.
    /// </summary>
    private IMediaControl? _mediaControl;
    private IAMCameraControl? _camControl;
    private IAMVideoProcAmp? _procAmp;
    private Thread? _decodeThread;
    /// <summary>
    /// Written by Open and Dispose and read by the decode thread; volatile so the loop sees the
    /// false that Dispose writes.
    /// </summary>
    private volatile bool _running;

    public string ModeInfo { get; private set; } = "";
    public int Width { get; private set; }
    public int Height { get; private set; }

    // Captura comprimida: escribimos la trama MJPEG cruda (byte[]) y un hilo de
    // decodificacion la decodifica fuera del grafo, con un "latest frame" de 1
    // sola entrada — asi un decodificador lento jamas hace back-pressure al grafo.
    // El buffer inicial es de 8 MB y crece si llega una trama mayor.
    private readonly object _pendLock = new();
    private byte[] _pending = new byte[8 * 1024 * 1024];
    /// <summary>
    /// _pendingLen is how many bytes of _pending belong to the current frame, because the buffer
    /// may be larger; _hasPending is true from a BufferCB write until the decode thread takes the
    /// frame.
    /// </summary>
    private int _pendingLen;
    private bool _hasPending;
    /// <summary>
    /// Auto-reset: several Set calls before one wait wake the decode thread once, which is enough
    /// because only the newest pending frame is kept.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly object _frameLock = new();
    private Mat? _latest;
    /// <summary>
    /// _frameSeq counts decoded frames and _deliveredSeq records its value at the last successful
    /// TryGetFrame; equal values mean there is nothing new to hand out.
    /// </summary>
    private long _frameSeq, _deliveredSeq;
    public double MeasuredFps { get; private set; }

    public bool Open(int deviceIndex)
    {
        try
        {
            // If the index is out of range, device 0 is used instead, so asking for index 5 with
            // two cameras opens the first one.
            DsDevice[] devs = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            if (devs.Length == 0) return false;
            if (deviceIndex < 0 || deviceIndex >= devs.Length) deviceIndex = 0;
            DsDevice dev = devs[deviceIndex];

            _graph = (IFilterGraph2)new FilterGraph();
            _capBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
            // The builder must be bound to this graph before FindInterface and RenderStream can
            // work on its filters.
            _capBuilder.SetFiltergraph(_graph);

            if (_graph.AddSourceFilterForMoniker(dev.Mon, null, dev.Name, out _cam) < 0 || _cam == null)
                return false;

            // Looks up IAMStreamConfig on the camera's capture pin, which is needed to list the
            // supported modes and to set one of them.
            if (_capBuilder.FindInterface(PinCategory.Capture, MediaType.Video, _cam,
                typeof(IAMStreamConfig).GUID, out object pinColl) < 0 ||
                pinColl is not IAMStreamConfig sc)
                return false;

            // The mode is set here, before RenderStream connects the pins, so the connection is
            // made in the chosen format.
            if (!SelectBestMode(sc)) return false;

            _sg = (ISampleGrabber)new SampleGrabber();
            _sgFilter = (IBaseFilter)_sg;
            // Forzamos MJPEG en el grabber: la camara entrega el modo elegido en
            // SelectBestMode y el SampleGrabber muestrea sin renderer de video auxiliar.
            AMMediaType wantVid = new AMMediaType
            {
                majorType = MediaType.Video,
                subType = MediaSubType.MJPG,
                formatType = FormatType.VideoInfo
            };
            _sg.SetMediaType(wantVid);
            DsUtils.FreeAMMediaType(wantVid);
            // With buffering off and callback mode 1 below, the grabber passes each sample's bytes
            // to BufferCB instead of keeping its own copy.
            _sg.SetBufferSamples(false);
            _sg.SetOneShot(false);
            _sg.SetCallback(this, 1);
            _graph.AddFilter(_sgFilter, "Grabber");

            // The null renderer gives the stream a sink that discards samples after the grabber,
            // so no video window is created.
            _nullRenderer = (IBaseFilter)new NullRenderer();
            _graph.AddFilter(_nullRenderer, "Null");

            if (_capBuilder.RenderStream(PinCategory.Capture, MediaType.Video, _cam, _sgFilter, _nullRenderer) < 0)
                return false;

            // These are null when the camera does not expose the interface; the exposure and gain
            // methods then do nothing.
            _camControl = _cam as IAMCameraControl;
            _procAmp = _cam as IAMVideoProcAmp;

            // Hilo dedicado de decodificacion (fuera del grafo).
            _running = true;
            _decodeThread = new Thread(DecodeLoop) { IsBackground = true, Name = "DShowDecode" };
            _decodeThread.Start();

            _mediaControl = (IMediaControl)_graph;
            // A negative HRESULT from Run means the graph could not start, and Open reports
            // failure.
            if (_mediaControl.Run() < 0) return false;

            return true;
        }
        catch
        {
            // Any COM or interop exception while building the graph makes Open return false.
            return false;
        }
    }

    private bool SelectBestMode(IAMStreamConfig sc)
    {
        // sz is the size of the capability structure that GetStreamCaps fills; one CoTaskMem
        // buffer of that size is reused for every index.
        sc.GetNumberOfCapabilities(out int count, out int sz);
        IntPtr capsPtr = Marshal.AllocCoTaskMem(sz);
        AMMediaType? best = null;
        double bestScore = -1;
        int bestW = 0, bestH = 0;
        double bestFps = 0;
        bool bestMjpeg = false;
        try
        {
            for (int i = 0; i < count; i++)
            {
                // Indexes whose query fails are skipped. Each returned media type must be freed
                // unless it becomes the current best.
                if (sc.GetStreamCaps(i, out AMMediaType mt, capsPtr) != 0) continue;
                bool keep = false;
                if (mt.formatType == FormatType.VideoInfo && mt.formatPtr != IntPtr.Zero)
                {
                    VideoInfoHeader vih = Marshal.PtrToStructure<VideoInfoHeader>(mt.formatPtr);
                    int w = vih.BmiHeader.Width;
                    // Abs because the bitmap header stores a negative height for top-down images.
                    int h = Math.Abs(vih.BmiHeader.Height);
                    // AvgTimePerFrame is in 100 ns units, so 333333 gives 10000000 / 333333 = 30.0
                    // fps; a zero value gives 0 fps.
                    double fps = vih.AvgTimePerFrame > 0 ? 10000000.0 / vih.AvgTimePerFrame : 0;
                    bool isMjpg = mt.subType == MediaSubType.MJPG;
                    // Prioridad: MJPEG primero, luego FPS, luego resolucion mayor.
                    double score = (isMjpg ? 1_000_000.0 : 0.0)
                                 + fps * 1000.0
                                 + w * h / 1000.0;
                    // Example: MJPEG 1920x1080 at 30 fps scores 1,000,000 + 30,000 + 2,073.6 =
                    // 1,032,073.6, and MJPEG 1280x720 at 30 fps scores 1,030,921.6, so the larger
                    // mode wins. Because the comparison is strict, a tie keeps the earlier mode.
                    // The best so far is freed when it is replaced.
                    if (score > bestScore)
                    {
                        bestScore = score; bestW = w; bestH = h; bestFps = fps; bestMjpeg = isMjpg;
                        if (best != null) DsUtils.FreeAMMediaType(best);
                        best = mt;
                        keep = true;
                    }
                }
                if (!keep) DsUtils.FreeAMMediaType(mt);
            }
            if (best == null) return false;
            // The chosen media type is applied here and freed in the finally block afterwards.
            sc.SetFormat(best);
            Width = bestW; Height = bestH;
            // For example, "1280x720@30 MJPG"; modes that are not MJPEG show as "raw".
            ModeInfo = $"{bestW}x{bestH}@{bestFps:F0} {(bestMjpeg ? "MJPG" : "raw")}";
            return true;
        }
        finally
        {
            if (best != null) DsUtils.FreeAMMediaType(best);
            Marshal.FreeCoTaskMem(capsPtr);
        }
    }

    // SampleGrabber ejecuta en MTA: escribe la trama MJPEG cruda y señaliza al hilo
    // de decodificacion. Sobrescribe la trama pendiente; no retiene el buffer, asi
    // el SampleGrabber reutiliza las muestras y nunca se estanca.
    int ISampleGrabberCB.SampleCB(double t, IMediaSample s)
    {
        // With callback mode 1 the grabber delivers data through BufferCB; this method only
        // releases the sample it is given and returns success.
        Marshal.ReleaseComObject(s);
        return 0;
    }

    int ISampleGrabberCB.BufferCB(double sampleTime, IntPtr buffer, int len)
    {
        // Empty or null buffers are ignored, and no signal is sent for them.
        if (len <= 0 || buffer == IntPtr.Zero) return 0;
        lock (_pendLock)
        {
            // The buffer grows to fit a larger frame and never shrinks. Copying under the lock
            // keeps the decode thread from reading a half-written frame.
            if (len > _pending.Length) _pending = new byte[len];
            Marshal.Copy(buffer, _pending, 0, len);
            _pendingLen = len;
            _hasPending = true;
        }
        // Signalled after the lock is released, so the woken thread can take the lock right away.
        _wake.Set();
        return 0;
    }

    private void DecodeLoop()
    {
        // A separate work buffer lets decoding run without holding _pendLock, so BufferCB can
        // overwrite _pending during a slow decode.
        byte[] work = new byte[_pending.Length];
        while (_running)
        {
            // The 200 ms timeout lets the loop check _running again even when no frames arrive.
            _wake.WaitOne(200);
            if (!_running) break;
            int n;
            lock (_pendLock)
            {
                // Reached after a timeout or when the frame was already taken; continue leaves the
                // lock block, which releases the lock.
                if (!_hasPending) continue;
                if (work.Length < _pendingLen) work = new byte[_pendingLen];
                Array.Copy(_pending, work, _pendingLen);
                n = _pendingLen;
                _hasPending = false;
            }
            try
            {
                // Only the first n bytes are decoded, because the rest of work may still hold data
                // from an earlier, larger frame.
                Mat m = Cv2.ImDecode(new ReadOnlySpan<byte>(work, 0, n), ImreadModes.Color);
                // A frame that fails to decode is skipped; the previous _latest stays in place.
                if (m == null || m.Empty()) { m?.Dispose(); continue; }
                // Replaces and disposes the previous frame even if TryGetFrame never took it, and
                // bumps the sequence number so callers see a new frame.
                lock (_frameLock)
                { _latest?.Dispose(); _latest = m; _frameSeq++; }

                // FPS is counted over windows of at least one second and smoothed. For example, a
                // first window of 30 frames in 1.0 s sets 30; a following 20 fps window gives 30 ×
                // 0.6 + 20 × 0.4 = 26.
                long now = DateTime.UtcNow.Ticks;
                if (_fpsWinStart == 0) _fpsWinStart = now;
                _fpsCount++;
                double elapsed = (now - _fpsWinStart) / 1e7;
                if (elapsed >= 1.0)
                {
                    double inst = _fpsCount / elapsed;
                    MeasuredFps = MeasuredFps <= 0 ? inst : MeasuredFps * 0.6 + inst * 0.4;
                    _fpsCount = 0;
                    _fpsWinStart = now;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Used only by the decode thread, so they need no lock.
    /// </summary>
    private long _fpsWinStart;
    private int _fpsCount;

    public bool TryGetFrame(Mat dst)
    {
        lock (_frameLock)
        {
            // Returns false when no frame has been decoded yet or when the newest one was already
            // delivered.
            if (_latest == null || _frameSeq == _deliveredSeq) return false;
            // The copy into the caller's Mat happens under the lock, so the decode thread cannot
            // dispose _latest during the copy.
            _latest.CopyTo(dst);
            _deliveredSeq = _frameSeq;
            return true;
        }
    }

    // ---------------- Controles de camara (IAMCameraControl / IAMVideoProcAmp) ----------------

    public void SetExposureManual(int value)
    {
        // The value is in the driver's own exposure units, which GetExposureRange reports.
        // Exceptions and a missing control are ignored.
        try { _camControl?.Set(CameraControlProperty.Exposure, value, CameraControlFlags.Manual); }
        catch { }
    }

    public void SetGain(int value)
    {
        try { _procAmp?.Set(VideoProcAmpProperty.Gain, value, VideoProcAmpFlags.Manual); }
        catch { }
    }

    public void SetExposureAuto()
    {
        // Switches exposure back to the driver's automatic mode; errors are ignored as in the
        // other setters.
        try { _camControl?.Set(CameraControlProperty.Exposure, 0, CameraControlFlags.Auto); }
        catch { }
    }

    public bool GetExposureRange(out int min, out int max, out int step, out int def)
    {
        // Outputs are zeroed first, so they hold 0 when there is no control or the call throws.
        min = max = step = def = 0;
        try
        {
            _camControl?.GetRange(CameraControlProperty.Exposure,
                out min, out max, out step, out def, out _);
            // True whenever the camera exposes IAMCameraControl and GetRange did not throw.
            return _camControl != null;
        }
        catch { return false; }
    }

    // ---------------- Limpieza ----------------

    public void Dispose()
    {
        // Order matters: clearing _running and signalling _wake lets the decode thread exit
        // without waiting out its 200 ms timeout. The graph is then stopped, and only after that
        // are the frame and COM objects released.
        _running = false;
        _wake.Set();
        // The join is bounded to 500 ms, so a decode thread stuck in ImDecode cannot block Dispose
        // indefinitely.
        try { _decodeThread?.Join(500); } catch { }
        try { _mediaControl?.Stop(); } catch { }
        // Takes the frame lock so disposing _latest cannot overlap a TryGetFrame copy.
        lock (_frameLock)
        {
            _latest?.Dispose();
            _latest = null;
        }
        // _sgFilter is the same COM object as _sg, so it is released only once, through _sg.
        SafeRelease(_sg);
        SafeRelease(_nullRenderer);
        SafeRelease(_cam);
        SafeRelease(_capBuilder);
        SafeRelease(_graph);
        _sg = null; _sgFilter = null; _nullRenderer = null; _cam = null;
        _camControl = null; _procAmp = null; _capBuilder = null; _graph = null;
        _mediaControl = null;
        _wake.Dispose();
    }

    private static void SafeRelease(object? o)
    {
        // Null and non-COM references are skipped, and release errors are swallowed so cleanup
        // continues.
        try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
        catch { }
    }
}
