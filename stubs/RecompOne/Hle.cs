// Stand-in for RecompOne's high-level GPU interface: the backend chain that draws reach, its vertex and
// state structs, and the display aspect. The stand-in renderer behind it draws nothing.
using Silk.NET.OpenGL;

namespace RecompOne.Runtime.Hle
{
    public struct HleVertex
    {
        public float X, Y, Z, U, V;
        public byte R, G, B;
        /// <summary>Distance tagged by a fix; -1 marks a screen overlay.</summary>
        public float Depth;
        public int Transform;
        public bool HasGteZ, IgnoreDepth, Native;
    }

    public struct HleRect
    {
        public int X, Y, W, H, U, V;
        public byte R, G, B;
    }

    public struct PrimFlags
    {
        public bool Textured, SemiTrans, UseImage, QuantizedAlpha;
        public int TPage, Clut, Image;
    }

    public struct HleDrawEnv
    {
        public int ClipX0, ClipY0, ClipX1, ClipY1, TwMaskX, TwMaskY, TwOffX, TwOffY;
    }

    public struct HleDispEnv;

    public interface IGpuBackend
    {
        bool Ready { get; }
        void SetDrawEnv(in HleDrawEnv env);
        void DrawTri(in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f);
        void DrawRect(in HleRect r, in PrimFlags f);
        void DrawLine(in HleVertex a, in HleVertex b, in PrimFlags f);
        void FillRect(int x, int y, int w, int h, ushort color);
        void FillDisplayMargins(int x, int y, int w, int h, ushort color);
        void CopyVram(int sx, int sy, int dx, int dy, int w, int h);
        void WriteVram(int x, int y, int w, int h, ReadOnlySpan<ushort> px);
        void ReadVram(int x, int y, int w, int h, Span<ushort> px);
        int RegisterImage(ReadOnlySpan<byte> rgba, int w, int h);
        void BeginScene();
        void Flush();
        void Present(in HleDispEnv disp);
    }

    public static class GpuHle
    {
        public static IGpuBackend? Backend { get; set; }
    }

    public static class Display
    {
        /// <summary>Width over height of the output; 0 (off: 4:3) unless widescreen is chosen.</summary>
        public static float WideAspect { get; set; }
    }
}

namespace RecompOne.Runtime.Interp
{
    using RecompOne.Runtime.Hle;

    /// <summary>The GL target the renderer draws into; this stand-in renderer has none.</summary>
    public static class GpuGlAccess
    {
        public static bool Available => false;
        public static GL Gl => throw new InvalidOperationException("No GL renderer in the RecompOne stand-in");
        public static int Scale => 1;
        public static int TargetWidth => 0;
        public static int TargetHeight => 0;
        public static int TargetOriginX => 0;
        public static int TargetOriginY => 0;
        public static int TargetMargin => 0;
        public static uint TargetFbo => 0;
    }

    public interface IGlVram
    {
        uint Texture { get; }
    }

    /// <summary>The GL renderer: images get handles and every draw is dropped.</summary>
    public sealed class GlCore(GL? gl) : IGpuBackend
    {
        private sealed class Vram(uint texture) : IGlVram { public uint Texture => texture; }
        private readonly IGlVram _vram = new Vram(gl?.GenTexture() ?? 0);
        private int images;
        public bool Ready => true;
        public void SetDrawEnv(in HleDrawEnv env) { }
        public void DrawTri(in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f) { }
        public void DrawRect(in HleRect r, in PrimFlags f) { }
        public void DrawLine(in HleVertex a, in HleVertex b, in PrimFlags f) { }
        public void FillRect(int x, int y, int w, int h, ushort color) { }
        public void FillDisplayMargins(int x, int y, int w, int h, ushort color) { }
        public void CopyVram(int sx, int sy, int dx, int dy, int w, int h) { }
        public void WriteVram(int x, int y, int w, int h, ReadOnlySpan<ushort> px) { }
        public void ReadVram(int x, int y, int w, int h, Span<ushort> px) => px.Clear();
        public int RegisterImage(ReadOnlySpan<byte> rgba, int w, int h) => Interlocked.Increment(ref images);
        public void BeginScene() { }
        public void Flush() { }
        public void Present(in HleDispEnv disp) { }
    }

    /// <summary>The frame recorder at the head of the chain; it hands every call to its inner backend.</summary>
    public sealed class InterpBackend(IGpuBackend inner) : IGpuBackend
    {
        private IGpuBackend _inner = inner;
        public bool Ready => _inner.Ready;
        public void SetDrawEnv(in HleDrawEnv env) => _inner.SetDrawEnv(env);
        public void DrawTri(in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f) => _inner.DrawTri(a, b, c, f);
        public void DrawRect(in HleRect r, in PrimFlags f) => _inner.DrawRect(r, f);
        public void DrawLine(in HleVertex a, in HleVertex b, in PrimFlags f) => _inner.DrawLine(a, b, f);
        public void FillRect(int x, int y, int w, int h, ushort color) => _inner.FillRect(x, y, w, h, color);
        public void FillDisplayMargins(int x, int y, int w, int h, ushort color) => _inner.FillDisplayMargins(x, y, w, h, color);
        public void CopyVram(int sx, int sy, int dx, int dy, int w, int h) => _inner.CopyVram(sx, sy, dx, dy, w, h);
        public void WriteVram(int x, int y, int w, int h, ReadOnlySpan<ushort> px) => _inner.WriteVram(x, y, w, h, px);
        public void ReadVram(int x, int y, int w, int h, Span<ushort> px) => _inner.ReadVram(x, y, w, h, px);
        public int RegisterImage(ReadOnlySpan<byte> rgba, int w, int h) => _inner.RegisterImage(rgba, w, h);
        public void BeginScene() => _inner.BeginScene();
        public void Flush() => _inner.Flush();
        public void Present(in HleDispEnv disp) => _inner.Present(disp);
    }
}
