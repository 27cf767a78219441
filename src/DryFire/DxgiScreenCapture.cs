using System;
using System.Runtime.Versioning;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using OpenCvSharp;

namespace DryFire;

/// <summary>
/// Captura del escritorio vía DXGI Desktop Duplication. Copia el frame de la
/// salida principal a una textura de staging legible por CPU y lo entrega en gris.
///
/// Política de estabilidad: cualquier error de la ruta DXGI devuelve false y el
/// llamador puede reintentar con un <see cref="Init"/> nuevo; jamás debe
/// derribar el hilo de trabajo.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DxgiScreenCapture : IDisposable
{
    private readonly Mat _bgra = new();
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _dup;
    private ID3D11Texture2D? _staging;
    private int _width, _height;
    private bool _haveFrame;

    public bool Ready => _dup != null;   // duplicación activa

    public int Width => _width;
    public int Height => _height;

    /// <summary>
    /// Crea el dispositivo D3D11 y la duplicación de la salida principal
    /// (índice 0 del adaptador). Devuelve false si no hay GPU/duplicación
    /// disponible; en ese caso <see cref="Ready"/> queda en false.
    /// </summary>
    public bool Init()
    {
        // Releasing first lets Init run again after a failure without leaking the previous device
        // or duplication.
        ReleaseCom();
        try
        {
            // FL 11.1 con caída a 11.0 (mínimo para la duplicación de escritorio).
            FeatureLevel[] levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
            D3D11.D3D11CreateDevice((IDXGIAdapter?)null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                levels, out _device, out _context).CheckError();

            using IDXGIDevice dxDevice = _device.QueryInterface<IDXGIDevice>();
            using IDXGIAdapter adapter = dxDevice.GetAdapter();
            // Only output 0 of the default hardware adapter is duplicated.
            adapter.EnumOutputs(0, out IDXGIOutput firstOutput).CheckError();
            using IDXGIOutput output = firstOutput;
            using IDXGIOutput1 output1 = output.QueryInterface<IDXGIOutput1>();

            var coords = output.Description.DesktopCoordinates;
            // For example, Left 0 and Right 1920 give a width of 1920. The staging texture takes
            // this size so it matches the duplicated surface for CopyResource.
            _width = coords.Right - coords.Left;
            _height = coords.Bottom - coords.Top;

            _dup = output1.DuplicateOutput(_device);

            // Staging BGRA legible por CPU, del tamaño del escritorio.
            var texDesc = new Texture2DDescription
            {
                Width = (uint)_width,
                Height = (uint)_height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Staging,
                BindFlags = 0,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None
            };
            _staging = _device.CreateTexture2D(texDesc);

            return true;
        }
        catch
        {
            ReleaseCom();
            return false;
        }
    }

    /// <summary>
    /// Captura un frame del escritorio y lo convierte a gris. Si no llega frame
    /// nuevo dentro de <paramref name="timeoutMs"/>, reutiliza el último capturado.
    /// Devuelve false si no hay frame disponible o si la duplicación falló; el
    /// llamador puede reinicializar con <see cref="Init"/>.
    /// </summary>
    public bool TryGetGray(Mat dstGray, int timeoutMs)
    {
        // Fails until Init has succeeded.
        if (_dup == null || _context == null || _staging == null) return false;

        IDXGIResource? resource = null;
        bool acquired = false;
        try
        {
            var r = _dup.AcquireNextFrame((uint)timeoutMs, out _, out resource);
            // Before the first captured frame _haveFrame is false, so a timeout returns false.
            if (r == ResultCode.WaitTimeout)
            {
                // Nada nuevo: se reutiliza el último frame capturado.
                return _haveFrame && ToGray(dstGray);
            }
            if (r.Failure) return false;
            acquired = true;

            using ID3D11Texture2D texture = resource!.QueryInterface<ID3D11Texture2D>();
            _context.CopyResource(_staging, texture);

            var map = _context.Map(_staging, 0, MapMode.Read);
            try
            {
                // RowPitch can exceed width*4 because rows may be padded, so it is passed as the
                // step. CopyTo makes a continuous copy owned by _bgra before Unmap invalidates the
                // pointer.
                using var bgrMat = Mat.FromPixelData(_height, _width, MatType.CV_8UC4, map.DataPointer, map.RowPitch);
                bgrMat.CopyTo(_bgra);
            }
            finally
            {
                _context.Unmap(_staging, 0);
            }

            _haveFrame = true;
            return ToGray(dstGray);
        }
        catch
        {
            // AccessLost / transitorio: el llamador decide si reinicializa.
            return false;
        }
        finally
        {
            resource?.Dispose();
            // ReleaseFrame runs only after a successful acquire, and after the resource is
            // disposed.
            if (acquired)
            {
                try { _dup.ReleaseFrame(); } catch { }
            }
        }
    }

    private bool ToGray(Mat dstGray)
    {
        if (_bgra.Empty()) return false;
        Cv2.CvtColor(_bgra, dstGray, ColorConversionCodes.BGRA2GRAY);
        return true;
    }

    /// <summary>
    /// Dependent objects go before the device. Clearing _haveFrame stops an old image being reused
    /// on timeout after a new Init.
    /// </summary>
    private void ReleaseCom()
    {
        _staging?.Dispose(); _staging = null;
        _dup?.Dispose(); _dup = null;
        _context?.Dispose(); _context = null;
        _device?.Dispose(); _device = null;
        _haveFrame = false;
    }

    public void Dispose()
    {
        ReleaseCom();
        _bgra.Dispose();
    }
}
