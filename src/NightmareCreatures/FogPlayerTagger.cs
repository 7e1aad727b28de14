/*
 * A GPU backend wrapper that hands every call to the inner backend unchanged, except untextured
 * triangles while FogHack is enabled in mode 2. For those, each vertex is replaced by the result
 * of FogHack.TagModelVertex, which is given the runtime memory, the GPU draw offset and, when
 * FifoBase is zero, the GPU's private fifo array read through reflection. HUD-transform vertices
 * then get depth -1, and player-transform vertices get IgnoreDepth set. The fifo array is cached
 * per Gpu instance. The explicit interface members route to the public ones.
 */
using System;

namespace NightmareCreatures;

internal sealed class FogPlayerTagger(RecompOne.Runtime.Hle.IGpuBackend backend) : RecompOne.Runtime.Hle.IGpuBackend
{
    /// <summary>
    /// Resolved once for the type; DrawTri reads the array out of each Gpu instance through it.
    /// </summary>
    private static readonly System.Reflection.FieldInfo fifoField = typeof(RecompOne.Runtime.Gpu)
        .GetField("_fifo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
    /// <summary>
    /// Cache key for the fifo array: the reflection read is repeated only when the runtime's Gpu
    /// object changes.
    /// </summary>
    private RecompOne.Runtime.Gpu? lastGpu;
    private uint[]? fifo;

    public RecompOne.Runtime.Hle.IGpuBackend Inner { get; } = backend;
    public bool Ready => Inner.Ready;

    public void SetDrawEnv(in RecompOne.Runtime.Hle.HleDrawEnv e)
    {
        Inner.SetDrawEnv(in e);
    }
    public void DrawTri(in RecompOne.Runtime.Hle.HleVertex a, in RecompOne.Runtime.Hle.HleVertex b,
        in RecompOne.Runtime.Hle.HleVertex c, in RecompOne.Runtime.Hle.PrimFlags f)
    {
        var memoryInstance = RecompOne.Runtime.Runtime.Mem;
        // With no Gpu present this is 0, but the branch below also requires a Gpu, so the value
        // only matters when one exists.
        var fifoBase = RecompOne.Runtime.Runtime.Gpu?.FifoBase ?? 0u;
        // Textured triangles (UseImage), other fog modes and a missing memory or Gpu all take the
        // plain pass-through in the else branch.
        if (FogHack.Enabled && FogHack.Mode == 2 && !f.UseImage && memoryInstance is not null && RecompOne.Runtime.Runtime.Gpu is { } gpu)
        {
            if (!ReferenceEquals(gpu, lastGpu)) { lastGpu = gpu; fifo = (uint[])fifoField.GetValue(gpu)!; }
            // The cached array is handed to TagModelVertex only when FifoBase is zero; otherwise
            // null is passed.
            var pc = fifoBase == 0 ? fifo : null;
            var ta = FogHack.TagModelVertex(fifoBase, memoryInstance, a, gpu.DrawOffsetX, gpu.DrawOffsetY, pc);
            var tb = FogHack.TagModelVertex(fifoBase, memoryInstance, b, gpu.DrawOffsetX, gpu.DrawOffsetY, pc);
            var tc = FogHack.TagModelVertex(fifoBase, memoryInstance, c, gpu.DrawOffsetX, gpu.DrawOffsetY, pc);
            // HUD vertices are forced to depth -1 after tagging, overriding whatever depth
            // TagModelVertex computed.
            if (FogHack.IsHudTransform(ta.Transform)) ta.Depth = -1f;
            if (FogHack.IsHudTransform(tb.Transform)) tb.Depth = -1f;
            if (FogHack.IsHudTransform(tc.Transform)) tc.Depth = -1f;
            // OR-ing keeps an IgnoreDepth already set by TagModelVertex and only adds it for
            // player-transform vertices.
            ta.IgnoreDepth |= FogHack.IsPlayerTransform(ta.Transform);
            tb.IgnoreDepth |= FogHack.IsPlayerTransform(tb.Transform);
            tc.IgnoreDepth |= FogHack.IsPlayerTransform(tc.Transform);
            // The tagged copies are drawn; the caller's vertices, passed by in, are left
            // untouched.
            Inner.DrawTri(in ta, in tb, in tc, in f);
        }
        else
        {
            Inner.DrawTri(in a, in b, in c, in f);
        }
    }
    public void DrawRect(in RecompOne.Runtime.Hle.HleRect r, in RecompOne.Runtime.Hle.PrimFlags f)
    {
        Inner.DrawRect(in r, in f);
    }
    public void DrawLine(in RecompOne.Runtime.Hle.HleVertex a, in RecompOne.Runtime.Hle.HleVertex b, in RecompOne.Runtime.Hle.PrimFlags f)
    {
        Inner.DrawLine(in a, in b, in f);
    }
    public void FillRect(int x, int y, int w, int h, ushort color)
    {
        Inner.FillRect(x, y, w, h, color);
    }
    public void FillDisplayMargins(int x, int y, int w, int h, ushort color)
    {
        Inner.FillDisplayMargins(x, y, w, h, color);
    }
    public void CopyVram(int sx, int sy, int dx, int dy, int w, int h)
    {
        Inner.CopyVram(sx, sy, dx, dy, w, h);
    }
    public void WriteVram(int x, int y, int w, int h, ReadOnlySpan<ushort> px)
    {
        Inner.WriteVram(x, y, w, h, px);
    }
    public void ReadVram(int x, int y, int w, int h, Span<ushort> px)
    {
        Inner.ReadVram(x, y, w, h, px);
    }
    public int RegisterImage(ReadOnlySpan<byte> rgba, int w, int h)
    {
        return Inner.RegisterImage(rgba, w, h);
    }
    public void BeginScene()
    {
        Inner.BeginScene();
    }
    public void Flush()
    {
        Inner.Flush();
    }
    public void Present(in RecompOne.Runtime.Hle.HleDispEnv e)
    {
        Inner.Present(in e);
    }
    /// <summary>
    /// Calls made through the interface land here and reach the same public methods, so both routes
    /// behave identically.
    /// </summary>
    void RecompOne.Runtime.Hle.IGpuBackend.SetDrawEnv(in RecompOne.Runtime.Hle.HleDrawEnv env)
    {
        SetDrawEnv(in env);
    }
    void RecompOne.Runtime.Hle.IGpuBackend.DrawTri(in RecompOne.Runtime.Hle.HleVertex a, in RecompOne.Runtime.Hle.HleVertex b,
        in RecompOne.Runtime.Hle.HleVertex c, in RecompOne.Runtime.Hle.PrimFlags f)
    {
        DrawTri(in a, in b, in c, in f);
    }
    void RecompOne.Runtime.Hle.IGpuBackend.DrawRect(in RecompOne.Runtime.Hle.HleRect r, in RecompOne.Runtime.Hle.PrimFlags f)
    {
        DrawRect(in r, in f);
    }
    void RecompOne.Runtime.Hle.IGpuBackend.DrawLine(in RecompOne.Runtime.Hle.HleVertex a, in RecompOne.Runtime.Hle.HleVertex b, in RecompOne.Runtime.Hle.PrimFlags f)
    {
        DrawLine(in a, in b, in f);
    }
    void RecompOne.Runtime.Hle.IGpuBackend.Present(in RecompOne.Runtime.Hle.HleDispEnv disp)
    {
        Present(in disp);
    }
}
