/*
 * Tests for the fixes that wrap the GPU backend chain: night sky, menu art and fog.
 * RecordingBackend sits at the bottom of each chain and keeps the triangles and images that reach
 * it. TestWindow takes the host window's place, so fixes that hook frame rendering can be run one
 * frame at a time. Each test sets GpuHle.Backend, plus the mode word through Gameplay where it
 * needs one. It then draws through whatever backend the fix installed and checks what arrives at
 * the bottom.
 */
using System.Reflection;
using System.Text;
using RecompOne.Runtime;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Host;
using RecompOne.Runtime.Interp;
using RecompOne.Runtime.Memory;
using Silk.NET.Windowing;
using Xunit;

namespace NightmareCreatures.Tests;

/// <summary>The innermost backend of a chain: keeps what reaches it.</summary>
sealed class RecordingBackend : IGpuBackend
{
    /// <summary>
    /// Triangles are kept in arrival order with their flags, so tests can check image ids and
    /// corner positions.
    /// </summary>
    public readonly List<(HleVertex A, HleVertex B, HleVertex C, PrimFlags Flags)> Triangles = [];
    public readonly List<(int Width, int Height)> Images = [];
    public bool Ready => true;
    public void SetDrawEnv(in HleDrawEnv env) { }
    public void DrawTri(in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f) => Triangles.Add((a, b, c, f));
    public void DrawRect(in HleRect r, in PrimFlags f) { }
    public void DrawLine(in HleVertex a, in HleVertex b, in PrimFlags f) { }
    public void FillRect(int x, int y, int w, int h, ushort color) { }
    public void FillDisplayMargins(int x, int y, int w, int h, ushort color) { }
    public void CopyVram(int sx, int sy, int dx, int dy, int w, int h) { }
    public void WriteVram(int x, int y, int w, int h, ReadOnlySpan<ushort> px) { }
    public void ReadVram(int x, int y, int w, int h, Span<ushort> px) { }
    /// <summary>
    /// Ids count from 101 for the first registered image, the value the tests expect in
    /// PrimFlags.Image.
    /// </summary>
    public int RegisterImage(ReadOnlySpan<byte> rgba, int w, int h) { Images.Add((w, h)); return 100 + Images.Count; }
    public void BeginScene() { }
    public void Flush() { }
    public void Present(in HleDispEnv disp) { }
}

/// <summary>Stands in the host window's place, as the fixes find it, and renders a frame on request.</summary>
sealed class TestWindow : IWindow
{
    /// <summary>
    /// Installed once per process, on first use: the initialiser writes the instance into
    /// HostWindow's private static _window field by reflection.
    /// </summary>
    public static readonly TestWindow Instance = Install();
    public event Action<double>? Render;
    /// <summary>
    /// Number of subscribed render handlers; the menu art test waits on it to know the fix has
    /// hooked the window.
    /// </summary>
    public int Handlers => Render?.GetInvocationList().Length ?? 0;
    /// <summary>
    /// Invokes every handler once with a delta of 1/60 s.
    /// </summary>
    public void Frame() => Render?.Invoke(1 / 60.0);

    static TestWindow Install()
    {
        var window = new TestWindow();
        typeof(HostWindow).GetField("_window", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, window);
        return window;
    }
}

public class RenderTests
{
    static PSMemory Gameplay(ushort mode = 1)
    {
        var memory = new PSMemory(8u * 1024 * 1024);
        memory.WriteU16(0x800D7C28, mode);
        // Runtime.Mem is pointed at the same memory, so code that reads the global sees this mode
        // word.
        Runtime.Mem = memory;
        return memory;
    }

    [Fact]
    public void NightSkyDrawsThePanoramaOverAFullFrameClear()
    {
        var memory = Gameplay();
        var recorder = new RecordingBackend();
        GpuHle.Backend = recorder;
        NightSkyHack.Enable();
        try
        {
            // A 320×240 clear at the origin counts as a frame clear. The 2048×512 panorama is
            // registered as image 101 and drawn as two triangles covering the screen.
            GpuHle.Backend!.FillRect(0, 0, 320, 240, 0);
            Assert.Equal([(2048, 512)], recorder.Images);
            Assert.Equal(2, recorder.Triangles.Count);
            var (a, b, c, flags) = recorder.Triangles[0];
            Assert.True(flags.UseImage);
            Assert.Equal(101, flags.Image);
            Assert.Equal((0f, 0f, 320f, 0f, 0f, 240f), (a.X, a.Y, b.X, b.Y, c.X, c.Y));
            Assert.Equal((320f, 240f), (recorder.Triangles[1].B.X, recorder.Triangles[1].B.Y));

            // A HUD bar, a fill in off-screen VRAM and the margins with wide aspect off are no frame clear.
            GpuHle.Backend.DrawRect(new HleRect { X = 10, Y = 200, W = 60, H = 8 }, default);
            GpuHle.Backend.FillRect(640, 0, 64, 64, 0);
            GpuHle.Backend.FillDisplayMargins(0, 0, 320, 240, 0);
            Assert.Equal(2, recorder.Triangles.Count);

            // A yaw of 0x400 at Camera+10 moves U by 0.125 and reuses the image already
            // registered.
            memory.WriteU16(0x800D763A, 0x400);
            GpuHle.Backend.FillRect(0, 0, 320, 240, 0);
            Assert.Single(recorder.Images);
            Assert.Equal(a.U + 0.125f, recorder.Triangles[2].A.U, 4);

            // In mode 3 the sky is drawn as well, adding two more triangles.
            memory.WriteU16(0x800D7C28, 3);
            GpuHle.Backend.FillRect(0, 0, 320, 240, 0);
            Assert.Equal(4, recorder.Triangles.Count);
        }
        finally { NightSkyHack.Disable(); }
        // Disable removes the wrapper, leaving the recorder as the backend.
        Assert.Same(recorder, GpuHle.Backend);
    }

    [Fact]
    public void NightSkyDisableLeavesAnotherWrapperInPlace()
    {
        Gameplay();
        var recorder = new RecordingBackend();
        GpuHle.Backend = recorder;
        NightSkyHack.Enable();
        // outer wraps the sky wrapper, so Disable must leave outer in place. A clear sent through
        // outer afterwards is expected to bring no triangles to the recorder.
        var outer = new InterpBackend(GpuHle.Backend!);
        GpuHle.Backend = outer;
        NightSkyHack.Disable();
        Assert.Same(outer, GpuHle.Backend);
        outer.FillRect(0, 0, 320, 240, 0);
        Assert.Empty(recorder.Triangles);
    }

    /// <summary>An uncompressed 32-bit TGA, which the image loader reads whatever the file is called.</summary>
    static byte[] Image(int width, int height)
    {
        // Header fields sit at their TGA offsets: image type 2, 16-bit width at 12 and height at
        // 14, 32 bits per pixel at 16. Every pixel byte is 0xFF.
        var header = new byte[18];
        header[2] = 2;
        BitConverter.GetBytes((short)width).CopyTo(header, 12);
        BitConverter.GetBytes((short)height).CopyTo(header, 14);
        header[16] = 32;
        header[17] = 0x28;
        return [.. header, .. Enumerable.Repeat((byte)0xFF, width * height * 4)];
    }

    [Fact]
    public void MenuArtReplacesTheMenuLogoWhenTheArtIsThere()
    {
        Gameplay(3);
        var window = TestWindow.Instance;
        MenuArt.Start();
        // Polls for up to 100 × 50 ms = 5 s until MenuArt has subscribed to the window's render
        // event.
        for (int i = 0; i < 100 && window.Handlers == 0; i++) Thread.Sleep(50);
        var menu = Path.Combine(AppContext.BaseDirectory, "assets", "menu");
        var logoFlags = new PrimFlags { Textured = true, TPage = 0x0B, Clut = 0x28 };
        HleVertex At(float u, float v) => new() { X = u, Y = v, U = u, V = v };
        RecordingBackend Attach()
        {
            var recorder = new RecordingBackend();
            GpuHle.Backend = recorder;
            // A frame lets the fix wrap the new backend. The logo triangle is then drawn through
            // the wrapper, with UVs equal to its positions.
            window.Frame();
            Assert.NotSame(recorder, GpuHle.Backend);
            GpuHle.Backend!.DrawTri(At(0, 64), At(186, 64), At(0, 113), logoFlags);
            return recorder;
        }

        // Without art files the logo triangle reaches the recorder unchanged.
        var original = Attach().Triangles.Single();
        Assert.Equal((false, 0f, 64f), (original.Flags.UseImage, original.A.U, original.A.V));

        Directory.CreateDirectory(menu);
        try
        {
            File.WriteAllBytes(Path.Combine(menu, "main-menu-logo-hd.png"), Image(8, 4));
            File.WriteAllBytes(Path.Combine(menu, "main-menu-font-hd.png"), Image(4, 4));
            File.WriteAllText(Path.Combine(menu, "main-menu-font-map.json"),
                """[{ "character": "A", "u": 10, "v": 150, "w": 8, "h": 8, "x0": 100, "y0": 0, "x1": 132, "y1": 32 }]""");
            var recorder = Attach();
            // The logo is registered before the font, so the logo gets id 101.
            Assert.Equal([(8, 4), (4, 4)], recorder.Images);
            var (a, _, c, flags) = recorder.Triangles.Single();
            Assert.Equal((true, 101), (flags.UseImage, flags.Image));
            Assert.Equal(17f / 2172, a.U, 5);
            Assert.Equal(7f / 724, a.V, 5);
            Assert.Equal((7 + 50f / 49 * 701) / 724, c.V, 5);
        }
        finally { Directory.Delete(menu, true); }
    }

    [Fact]
    public void FogAttachesBelowTheFrameRecorderOnce()
    {
        _ = TestWindow.Instance;
        var recorder = new InterpBackend(new GlCore(null));
        GpuHle.Backend = recorder;
        FogHack.Enabled = true;
        try
        {
            FogRenderer.EnsureAttached();
            // Attaching twice must still leave one tagger above the recorder and one FogRenderer
            // below it, in the recorder's private _inner field.
            FogRenderer.EnsureAttached();
            var tagger = Assert.IsType<FogPlayerTagger>(GpuHle.Backend);
            Assert.Same(recorder, tagger.Inner);
            Assert.IsType<FogRenderer>(typeof(InterpBackend).GetField("_inner", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(recorder));
        }
        finally { FogHack.Enabled = false; }
    }

    [Fact]
    public void FogTagsModelVerticesWithTheirPacketDepth()
    {
        var memory = Gameplay();
        FogHack.Enabled = true;
        try
        {
            // A flat triangle packet: header, command word and three screen points; the source
            // points hold x, y and a 16-bit depth.
            uint Packet(uint at, uint command, int x)
            {
                memory.WriteU32(at + 4, command);
                for (uint i = 0; i < 3; i++)
                {
                    // Screen points pack y in the high half and x in the low half: (40, 20), (50,
                    // 20) and (60, 20) for x = 40.
                    memory.WriteU32(at + 8 + i * 4, (uint)(20 << 16 | x + (int)i * 10));
                    memory.WriteU32(at + 0x100 + i * 8, (uint)(20 << 16 | x + (int)i * 10));
                    // The source depths 100, 101 and 102 follow each source point's x, y word.
                    memory.WriteU16(at + 0x104 + i * 8, (ushort)(100 + i));
                }
                FogHack.RecordModelPacket(memory, at, at + 0x100, at + 0x108, at + 0x110);
                // The address of the command word identifies the packet when vertices are tagged.
                return at + 4;
            }
            var world = Packet(0x80100000, 0x20808080, 40);
            // The expected depth is the middle point's 101 times 16; a vertex well away, at (90,
            // 90), gets 0.
            var near = FogHack.TagModelVertex(world, memory, new HleVertex { X = 51, Y = 21 }, 0, 0);
            Assert.Equal(101 * 16, near.Depth);
            Assert.Equal(0, FogHack.TagModelVertex(world, memory, new HleVertex { X = 90, Y = 90 }, 0, 0).Depth);

            FogHack.BeginHud();
            var hud = Packet(0x80101000, 0x20404040, 200);
            FogHack.EndHud();
            // Packets recorded between BeginHud and EndHud tag as -1, even at one of their own
            // screen points.
            Assert.Equal(-1, FogHack.TagModelVertex(hud, memory, new HleVertex { X = 200, Y = 20 }, 0, 0).Depth);

            // Gouraud-shaded packets are told apart too, so a world one keeps its own depth
            // after a screen one.
            var shaded = Packet(0x80102000, 0x30808080, 40);
            FogHack.BeginHud();
            Packet(0x80103000, 0x30404040, 200);
            FogHack.EndHud();
            Assert.Equal(101 * 16, FogHack.TagModelVertex(shaded, memory, new HleVertex { X = 51, Y = 21 }, 0, 0).Depth);
        }
        finally { FogHack.Enabled = false; }
    }
}
