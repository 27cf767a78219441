// Stand-in for Vortice.Direct3D11 and Vortice.DXGI (the served 3.8.3 needs net8 or later; this
// program is net48): a machine with no Direct3D device. D3D11CreateDevice fails, so no device,
// output or duplication ever exists; the other members are only the shapes that callers compile against.
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D
{
    public enum FeatureLevel
    {
        Level_11_0 = 0xb000,
        Level_11_1 = 0xb100,
    }

    public enum DriverType
    {
        Hardware = 1,
    }
}

namespace Vortice.DXGI
{
    public readonly struct Result : IEquatable<Result>
    {
        public Result(int code) => Code = code;

        public int Code { get; }

        public bool Failure => Code < 0;

        /// <summary>
        /// Here a failure throws COMException carrying the code, whereas Vortice's own
        /// Result.CheckError throws SharpGenException.
        /// </summary>
        public void CheckError()
        {
            if (Failure) throw new COMException("Error de DirectX 0x" + Code.ToString("X8"), Code);
        }

        public bool Equals(Result other) => Code == other.Code;
        public override bool Equals(object? obj) => obj is Result other && Equals(other);
        public override int GetHashCode() => Code;
        public static bool operator ==(Result left, Result right) => left.Equals(right);
        public static bool operator !=(Result left, Result right) => !left.Equals(right);
    }

    public static class ResultCode
    {
        public static readonly Result WaitTimeout = new(unchecked((int)0x887A0027));
        public static readonly Result Unsupported = new(unchecked((int)0x887A0004));
    }

    public enum Format
    {
        B8G8R8A8_UNorm = 87,
    }

    public struct SampleDescription
    {
        public uint Count;
        public uint Quality;
    }

    public struct RawRect
    {
        public int Left, Top, Right, Bottom;
    }

    public struct OutputDescription
    {
        public RawRect DesktopCoordinates;
    }

    public struct OutduplFrameInfo
    {
    }

    public interface IComObject : IDisposable
    {
        T QueryInterface<T>() where T : class;
    }

    public interface IDXGIAdapter : IComObject
    {
        Result EnumOutputs(uint output, out IDXGIOutput outputResult);
    }

    public interface IDXGIDevice : IComObject
    {
        IDXGIAdapter GetAdapter();
    }

    public interface IDXGIOutput : IComObject
    {
        OutputDescription Description { get; }
    }

    public interface IDXGIOutput1 : IDXGIOutput
    {
        IDXGIOutputDuplication DuplicateOutput(IComObject device);
    }

    public interface IDXGIOutputDuplication : IComObject
    {
        Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource desktopResource);
        void ReleaseFrame();
    }

    public interface IDXGIResource : IComObject
    {
    }
}

namespace Vortice.Direct3D11
{
    [Flags]
    public enum DeviceCreationFlags
    {
        None = 0,
        BgraSupport = 0x20,
    }

    public enum ResourceUsage
    {
        Staging = 3,
    }

    [Flags]
    public enum BindFlags
    {
        None = 0,
    }

    [Flags]
    public enum CpuAccessFlags
    {
        None = 0,
        Read = 0x20000,
    }

    [Flags]
    public enum ResourceOptionFlags
    {
        None = 0,
    }

    public enum MapMode
    {
        Read = 1,
    }

    public struct Texture2DDescription
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public uint MipLevels { get; set; }
        public uint ArraySize { get; set; }
        public Format Format { get; set; }
        public SampleDescription SampleDescription { get; set; }
        public ResourceUsage Usage { get; set; }
        public BindFlags BindFlags { get; set; }
        public CpuAccessFlags CPUAccessFlags { get; set; }
        public ResourceOptionFlags MiscFlags { get; set; }
    }

    public struct MappedSubresource
    {
        public IntPtr DataPointer;
        public uint RowPitch;
    }

    public interface ID3D11Texture2D : IComObject
    {
    }

    public interface ID3D11Device : IComObject
    {
        ID3D11Texture2D CreateTexture2D(Texture2DDescription description);
    }

    public interface ID3D11DeviceContext : IComObject
    {
        void CopyResource(ID3D11Texture2D destination, ID3D11Texture2D source);
        MappedSubresource Map(ID3D11Texture2D resource, uint subresource, MapMode mode);
        void Unmap(ID3D11Texture2D resource, uint subresource);
    }

    public static class D3D11
    {
        // No Direct3D device on this machine: the call fails as DXGI does where there is none.
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device? device, out ID3D11DeviceContext? immediateContext)
        {
            device = null;
            immediateContext = null;
            return ResultCode.Unsupported;
        }
    }
}
