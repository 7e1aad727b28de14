/*
 * Replaces the game's night-sky background by wrapping the active GPU backend in a SkyBackend that
 * forwards every call to the wrapped backend and adds sky drawing around clears and full-screen
 * draws. Enable installs the wrapper once the backend reports Ready. PrepareScene arms a one-shot
 * pending sky. Disable puts the wrapped backend back only if the wrapper is still the installed
 * one. CreatePanorama builds the RGBA sky image, either resampled from a PNG or generated in code;
 * both are 512 rows tall and have each row laid out twice side by side.
 */
using System;
using System.IO;
using StbImageSharp;
using RecompOne.Runtime;
using RecompOne.Runtime.Context;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Memory;

namespace NightmareCreatures;

/// <summary>Native-only presentation hack: replace the 320x240 night-sky clear/quad with a seamless sky.</summary>
public static partial class NightSkyHack
{
    private const uint GameplayMode = 0x800D_7C28, CameraYaw = 0x800D_763A, CameraPitch = 0x800D_7638, CameraRoll = 0x800D_763C;
    /// <summary>
    /// TileWidth is the width of the generated tile, which is laid out twice to fill Width; Height
    /// is the row count of every panorama CreatePanorama returns.
    /// </summary>
    private const int TileWidth = 1024, Width = 2048, Height = 512;
    private static SkyBackend? _wrapper;
    private static object? _registeredBackend;
    private static float _panoramaYawOffset;
    private static int _image = -1;

    public static bool Enabled { get; private set; }
    public static void Enable() { Enabled = true; EnsureBackend(); }
    public static void Disable()
    {
        Enabled = false;
        // Unhook only while GpuHle.Backend is still this wrapper; if something else has replaced
        // it since, that backend stays in place and only the reference is dropped.
        if (_wrapper != null && ReferenceEquals(GpuHle.Backend, _wrapper))
            GpuHle.Backend = _wrapper.Inner;
        _wrapper = null;
    }

    public static void EnsureBackend()
    {
        // Does nothing until the hack is on and a backend exists and reports Ready, so it can be
        // called every scene and the wrapper appears as soon as the backend is up.
        if (!Enabled || GpuHle.Backend is not { Ready: true } inner) return;
        // An already-installed wrapper is adopted instead of being wrapped again, which would
        // stack a second SkyBackend on top of it.
        if (inner is SkyBackend existing) { _wrapper = existing; return; }
        _wrapper = new SkyBackend(inner);
        GpuHle.Backend = _wrapper;
    }

    public static void PrepareScene()
    {
        EnsureBackend();
        // Arms a one-shot sky draw; SkyBackend clears the flag the first time it sees a full
        // 320x240 clip, so each call yields at most one sky.
        if (_wrapper != null) _wrapper.SkyPending = true;
    }

    private static byte[] CreatePanorama(out int imageWidth)
    {
        // NC_SKY_PANORAMA overrides the image path; blank or unset falls back to the bundled PNG,
        // and the literal value procedural skips the file branch entirely.
        string? configured = Environment.GetEnvironmentVariable("NC_SKY_PANORAMA");
        string path = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(AppContext.BaseDirectory, "assets", "sky", "MoonlitNebulaPanorama.png")
            : configured;
        if (configured != "procedural" && File.Exists(path))
        {
            ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
            int sourceWidth = image.Width;
            // The output is twice the source width: each row is resampled into the left half, then
            // copied into the right half by the BlockCopy at the end of the row loop.
            imageWidth = sourceWidth * 2;
            byte[] output = new byte[imageWidth * Height * 4];
            // For this one file name the image is taken to span a full turn of yaw across its
            // width at the same angular scale vertically, with the horizon at 66% of its height;
            // any other image is read as a quarter turn of elevation ending at its bottom row.
            bool fullSphere = Path.GetFileName(path).Equals("MoonlitSkybox-panorama.png", StringComparison.OrdinalIgnoreCase);
            float horizonRow = (image.Height - 1) * (fullSphere ? 0.66f : 1f);
            float rowsPerRadian = fullSphere ? image.Width / MathF.Tau : (image.Height - 1) / (MathF.PI / 2f);

            // Average colour of the source's top row, used to fade rows that map above the image's
            // top edge.
            Span<float> topColor = stackalloc float[3];
            topColor.Clear();
            for (int x = 0; x < image.Width; x++)
                for (int ch = 0; ch < 3; ch++)
                    topColor[ch] += (float)image.Data[x * 4 + ch] / image.Width;

            for (int y = 0; y < Height; y++)
            {
                // Elevation grows with y and is zero at about y 281 (0.55 of 511); one radian
                // spans 0.28 of the height, so y 0 maps to about -1.96 and y 511 to about 1.61.
                float elevation = (y / 511f - 0.55f) / 0.28f;
                // Example: a 512x257 quarter-turn image has horizonRow 256 and about 163 rows per
                // radian, so y 511 gives sourceRow 256 - 1.607 * 163, about -6, clamped to row 0.
                float sourceRow = horizonRow - elevation * rowsPerRadian;
                int row = Math.Clamp((int)MathF.Round(sourceRow), 0, image.Height - 1);
                // Rows mapped above the top edge blend toward topColor and reach it 32 rows out;
                // sourceRow -6 gives a blend of about 0.19. Rows below the horizon repeat the
                // clamped last row.
                float blend = Math.Clamp(-sourceRow / 32f, 0f, 1f);
                for (int x = 0; x < sourceWidth; x++)
                {
                    int from = (row * sourceWidth + x) * 4, to = (y * imageWidth + x) * 4;
                    for (int ch = 0; ch < 3; ch++)
                        output[to + ch] = (byte)MathF.Round(image.Data[from + ch] * (1f - blend) + topColor[ch] * blend);
                    output[to + 3] = 255;
                }
                Buffer.BlockCopy(output, y * imageWidth * 4, output, (y * imageWidth + sourceWidth) * 4, sourceWidth * 4);
            }
            // The file-based panorama is recorded with a half-turn yaw offset, the generated one
            // with none.
            _panoramaYawOffset = MathF.PI;
            Console.Error.WriteLine($"[NightSky] panorama {path} ({image.Width}x{image.Height}), horizon row {horizonRow:F1}");
            return output;
        }

        _panoramaYawOffset = 0f;
        imageWidth = Width;
        byte[] tile = new byte[TileWidth * Height * 4];
        for (int y = 0; y < Height; y++)
        {
            float t = y / 511f;
            // Smoothstep of t: rows with t below 0.44 (y below about 225) stay black and full
            // brightness is reached at t 0.62 (about y 317), so the sky fills the higher-y rows.
            float fade = Math.Clamp((t - 0.44f) / 0.18f, 0f, 1f);
            fade = fade * fade * (3f - 2f * fade);
            float gradient = MathF.Pow(t, 2f);
            for (int x = 0; x < TileWidth; x++)
            {
                // The moon is centred at (55, 326) in the tile; the halo is a Gaussian in distance
                // that falls to about 1/e at 57 pixels.
                float dx = x - 55f, dy = y - 326f;
                float moonDistance = MathF.Sqrt(dx * dx + dy * dy);
                float halo = MathF.Exp(-moonDistance * moonDistance / 3200f);
                int i = (y * TileWidth + x) * 4;
                tile[i] = (byte)Math.Clamp(fade * (5f + gradient * 6f + halo * 17f), 0f, 255f);
                tile[i + 1] = (byte)Math.Clamp(fade * (9f + gradient * 7f + halo * 21f), 0f, 255f);
                tile[i + 2] = (byte)Math.Clamp(fade * (25f + gradient * 9f + halo * 30f), 0f, 255f);
                tile[i + 3] = 255;
                // Inside radius 22 the halo colour is replaced by the moon disc, with a sine
                // pattern for surface detail and brightness scaled to zero over the last 1.7
                // pixels for a soft rim.
                if (moonDistance <= 22f)
                {
                    float edge = Math.Clamp((22f - moonDistance) / 1.7f, 0f, 1f);
                    float surface = 7f * MathF.Sin(x * 0.33f) * MathF.Cos(y * 0.28f) + 5f * MathF.Sin(x * 0.71f + y * 0.46f);
                    tile[i] = (byte)Math.Clamp((210f + surface) * edge, 0f, 255f);
                    tile[i + 1] = (byte)Math.Clamp((218f + surface) * edge, 0f, 255f);
                    tile[i + 2] = (byte)Math.Clamp((226f + surface) * edge, 0f, 255f);
                }
            }
        }

        // The fixed seed makes the star field identical on every run; stars land in rows 300 to
        // 503 and skip a 32-pixel radius around the moon so the disc and its rim stay clear.
        var random = new Random(1313035083);
        for (int star = 0; star < 1200; star++)
        {
            int x = random.Next(TileWidth), y = random.Next(300, 504);
            if (MathF.Sqrt((x - 55f) * (x - 55f) + (y - 326f) * (y - 326f)) < 32f) continue;
            byte brightness = (byte)random.Next(205, 256);
            int i = (y * TileWidth + x) * 4;
            tile[i] = brightness;
            tile[i + 1] = (byte)Math.Min(255, brightness + 9);
            tile[i + 2] = (byte)Math.Min(255, brightness + 21);
            // Every third star gets a dimmer, bluer right neighbour; the x + 1 check keeps it from
            // spilling into the next row.
            if (star % 3 == 0 && x + 1 < TileWidth)
            {
                tile[i + 4] = (byte)(brightness * 3 / 4);
                tile[i + 5] = (byte)(brightness * 3 / 4);
                tile[i + 6] = brightness;
            }
            // Every seventeenth star gets a half-brightness plus-shaped glow on its four
            // neighbours; rows 299 to 504 all exist, so the vertical offsets stay inside the
            // buffer.
            if (star % 17 == 0)
            {
                foreach (int offset in new[] { -1, 1, -TileWidth, TileWidth })
                {
                    int j = i + offset * 4;
                    tile[j] = (byte)(brightness / 2);
                    tile[j + 1] = (byte)(brightness / 2);
                    tile[j + 2] = (byte)(brightness / 2 + 10);
                }
            }
        }

        byte[] panorama = new byte[Width * Height * 4];
        // Each tile row is copied twice into the 2048-wide row, so the generated sky repeats every
        // 1024 pixels.
        for (int y = 0; y < Height; y++)
        {
            int from = y * TileWidth * 4, to = y * Width * 4;
            Buffer.BlockCopy(tile, from, panorama, to, TileWidth * 4);
            Buffer.BlockCopy(tile, from, panorama, to + TileWidth * 4, TileWidth * 4);
        }
        return panorama;
    }

    private readonly record struct SkyPoint(HleVertex Vertex, float Up);

    private sealed partial class SkyBackend : IGpuBackend, IFogBackendChain
    {
        /// <summary>
        /// Inner is the wrapped backend; every IGpuBackend call ends up forwarded to it, with sky
        /// drawing added around draws and clears.
        /// </summary>
        public IGpuBackend Inner { get; set; } = null!;
        public bool Ready => Inner.Ready;
        /// <summary>
        /// Latest draw environment the game set, cached so the sky check can read its clip
        /// rectangle and so it can be sent again after the sky is drawn.
        /// </summary>
        private HleDrawEnv _env;
        public bool SkyPending;

        public void SetDrawEnv(in HleDrawEnv env) { _env = env; Inner.SetDrawEnv(env); }
        private void DrawPendingSky()
        {
            // The sky is drawn only while armed and only when the clip is exactly 320x240 at x 0
            // with y 0 or 256, one of two full-screen areas; any other clip leaves the flag armed
            // for a later primitive.
            if (!SkyPending || _env.ClipX0 != 0 || (_env.ClipY0 is not (0 or 256)) ||
                _env.ClipX1 != 319 || _env.ClipY1 != _env.ClipY0 + 239) return;
            // The flag is cleared before drawing so each PrepareScene produces the sky once.
            SkyPending = false;
            NightSkyHack.AfterClear(0, _env.ClipY0, 320, 240, Inner);
            // The game's draw environment is sent to Inner again so primitives after the sky use
            // the game's clip and offsets, whatever state AfterClear left.
            Inner.SetDrawEnv(_env);
        }
        public void DrawTri(in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f) { DrawPendingSky(); Inner.DrawTri(a, b, c, f); }
        public void DrawLine(in HleVertex a, in HleVertex b, in PrimFlags f) { DrawPendingSky(); Inner.DrawLine(a, b, f); }
        public void DrawRect(in HleRect r, in PrimFlags f)
        {
            // An untextured, opaque rectangle that IsFrameClear accepts is itself the clear and
            // does not trigger the sky first; every other rectangle draws any pending sky before
            // itself.
            if (!(!f.Textured && !f.SemiTrans && IsFrameClear(r.X, r.Y, r.W, r.H)))
                DrawPendingSky();
            Inner.DrawRect(r, f);
            // After any untextured opaque rectangle has been drawn, AfterClear is handed its area
            // and the wrapped backend.
            if (!f.Textured && !f.SemiTrans) NightSkyHack.AfterClear((int)r.X, (int)r.Y, r.W, r.H, Inner);
        }
        public void FillRect(int x, int y, int w, int h, ushort color15)
        {
            // With NC_RENDER_TRACE=1, fills, copies and uploads are logged with the CPU return
            // address, which points at the game code that issued them.
            if (Environment.GetEnvironmentVariable("NC_RENDER_TRACE") == "1")
                Console.Error.WriteLine($"[gpu-fill] {x},{y} {w}x{h} color={color15:X4} ra={Runtime.Cpu?.RA:X8} sp={Runtime.Cpu?.SP:X8}");
            Inner.FillRect(x, y, w, h, color15); NightSkyHack.AfterClear(x, y, w, h, Inner);
        }
        public void FillDisplayMargins(int x, int y, int w, int h, ushort color15)
        {
            Inner.FillDisplayMargins(x, y, w, h, color15);
            // Display margins are passed to AfterClear only when Display.WideAspect is positive.
            if (Display.WideAspect > 0f) NightSkyHack.AfterClear(x, y, w, h, Inner);
        }
        public void CopyVram(int sx, int sy, int dx, int dy, int w, int h)
        {
            if (Environment.GetEnvironmentVariable("NC_RENDER_TRACE") == "1")
                Console.Error.WriteLine($"[gpu-copy] {sx},{sy} -> {dx},{dy} {w}x{h} ra={Runtime.Cpu?.RA:X8}");
            Inner.CopyVram(sx, sy, dx, dy, w, h);
        }
        public void WriteVram(int x, int y, int w, int h, ReadOnlySpan<ushort> px)
        {
            if (Environment.GetEnvironmentVariable("NC_RENDER_TRACE") == "1")
                Console.Error.WriteLine($"[gpu-load] {x},{y} {w}x{h} first={(px.IsEmpty ? 0 : px[0]):X4} ra={Runtime.Cpu?.RA:X8}");
            Inner.WriteVram(x, y, w, h, px);
        }
        public void ReadVram(int x, int y, int w, int h, Span<ushort> px) => Inner.ReadVram(x, y, w, h, px);
        public int RegisterImage(ReadOnlySpan<byte> rgba, int width, int height) => Inner.RegisterImage(rgba, width, height);
        public void BeginScene() => Inner.BeginScene();
        public void Flush() => Inner.Flush();
        public void Present(in HleDispEnv disp) => Inner.Present(disp);
        /// <summary>
        /// Explicit interface members route to the public methods above, so calls through
        /// IGpuBackend and direct calls get the same sky handling.
        /// </summary>
        void IGpuBackend.SetDrawEnv(in HleDrawEnv env) => SetDrawEnv(env);
        void IGpuBackend.DrawTri(in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f) => DrawTri(a, b, c, f);
        void IGpuBackend.DrawRect(in HleRect r, in PrimFlags f) => DrawRect(r, f);
        void IGpuBackend.DrawLine(in HleVertex a, in HleVertex b, in PrimFlags f) => DrawLine(a, b, f);
        void IGpuBackend.Present(in HleDispEnv disp) => Present(disp);
    }
}
