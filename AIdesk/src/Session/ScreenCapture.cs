/*
 * Captures the primary screen as top-down BGRA arrays of width*height*4 bytes with no row padding.
 * Open tries Direct3D 11 desktop duplication and falls back to GDI when forceGdi is set or when
 * that constructor throws. The caller calls Grab repeatedly; after a failure it disposes the
 * capture and opens a new one. Duplication copies each new desktop frame into a CPU-readable
 * staging texture and hands back the previous picture when nothing changed, while GDI blits the
 * whole screen into a DIB section on every call.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace AIdesk.Session;

/// <summary>The primary screen as BGRA pixels: DXGI desktop duplication, else GDI.</summary>
internal abstract class ScreenCapture : IDisposable
{
    public static ScreenCapture Open(bool forceGdi)
    {
        // Any exception from the duplication constructor selects GDI.
        if (!forceGdi) try { return new DxgiCapture(); } catch { }   // لا يتوفر النسخ (جلسة بعيدة، تعريف قديم…)
        return new GdiCapture();
    }

    /// <summary>The current picture, or null when there is none yet.</summary>
    public abstract (byte[] Bgra, int W, int H)? Grab();

    public abstract void Dispose();
}

internal sealed class DxgiCapture : ScreenCapture
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGIOutputDuplication _dup;
    private readonly ID3D11Texture2D _staging;
    private readonly int _w, _h;
    /// <summary>
    /// The last frame copied out, returned again on a timeout. It stays null until the first frame
    /// arrives, so early Grab calls can return null.
    /// </summary>
    private byte[]? _last;

    public DxgiCapture()
    {
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0, FeatureLevel.Level_10_0], out _device!, out _context!).CheckError();
        using var dxgi = _device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgi.GetAdapter();
        adapter.EnumOutputs(0, out var output).CheckError();   // أول مخرج للمحوّل الافتراضي = الشاشة الرئيسية
        using (output)
        using (var output1 = output.QueryInterface<IDXGIOutput1>())
        {
            var r = output.Description.DesktopCoordinates;
            (_w, _h) = (r.Right - r.Left, r.Bottom - r.Top);
            _dup = output1.DuplicateOutput(_device);
        }
        // A single-mip staging texture the size of the output. Duplicated frames live on the GPU
        // and must be copied here before Map can read them on the CPU.
        _staging = _device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)_w, (uint)_h, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
    }

    public override (byte[] Bgra, int W, int H)? Grab()
    {
        // Waits at most 100 ms for the desktop to change.
        var result = _dup.AcquireNextFrame(100, out _, out var resource);
        // No change on the screen within the wait: the last picture still stands.
        if (result == Vortice.DXGI.ResultCode.WaitTimeout) return _last == null ? null : (_last, _w, _h);
        // Any other result throws, for example when access to the duplication is lost, and the
        // caller then reopens the capture.
        result.CheckError();
        try
        {
            using (resource)
            using (var texture = resource.QueryInterface<ID3D11Texture2D>()) _context.CopyResource(_staging, texture);
        }
        finally { _dup.ReleaseFrame(); }
        var map = _context.Map(_staging, 0, MapMode.Read);
        try
        {
            var px = new byte[_w * _h * 4];
            // RowPitch can be larger than _w*4, so rows are copied one by one and the padding is
            // dropped. With a pitch of 7680 and _w of 1920, row y starts at y*7680 in the map and
            // at y*7680 in px; a wider pitch would only shift the source.
            for (int y = 0; y < _h; y++) Marshal.Copy(map.DataPointer + y * (int)map.RowPitch, px, y * _w * 4, _w * 4);
            // A new array is made each frame, so a picture already handed out is never overwritten
            // by a later grab.
            _last = px;
            return (px, _w, _h);
        }
        finally { _context.Unmap(_staging, 0); }
    }

    public override void Dispose()
    {
        _staging.Dispose();
        _dup.Dispose();
        _context.Dispose();
        _device.Dispose();
    }
}

internal sealed class GdiCapture : ScreenCapture
{
    /// <summary>
    /// Field initializers run before the constructor body, so the size is known when the DIB
    /// section is created.
    /// </summary>
    private readonly int _w = GetSystemMetrics(0), _h = GetSystemMetrics(1);   // SM_CXSCREEN, SM_CYSCREEN: الشاشة الرئيسية
    private readonly IntPtr _screen, _mem, _bmp, _bits;

    public GdiCapture()
    {
        _screen = GetDC(IntPtr.Zero);
        _mem = CreateCompatibleDC(_screen);
        // A negative height makes the rows run top-down. At 32 bits per pixel no row needs
        // padding, which lets Grab copy the bits in one block.
        var header = new BitmapInfoHeader { Size = 40, Width = _w, Height = -_h, Planes = 1, BitCount = 32 };   // top-down BGRA
        _bmp = CreateDIBSection(_screen, ref header, 0, out _bits, IntPtr.Zero, 0);
        SelectObject(_mem, _bmp);
    }

    public override (byte[] Bgra, int W, int H)? Grab()
    {
        // CAPTUREBLT also picks up layered windows drawn over the desktop.
        BitBlt(_mem, 0, 0, _w, _h, _screen, 0, 0, 0x00CC0020 | 0x40000000);   // SRCCOPY | CAPTUREBLT
        // Makes sure the blit has finished before the bits are read through the raw pointer.
        GdiFlush();
        var px = new byte[_w * _h * 4];
        Marshal.Copy(_bits, px, 0, px.Length);
        return (px, _w, _h);
    }

    public override void Dispose()
    {
        DeleteDC(_mem);
        DeleteObject(_bmp);
        ReleaseDC(IntPtr.Zero, _screen);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
