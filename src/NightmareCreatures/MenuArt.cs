/*
 * Swaps the main menu's low-resolution logo and lettering for high-resolution images by wrapping
 * the active GPU backend in a decorator. Start waits on a background thread for the host window,
 * then hooks its Render event so each frame calls EnsureAttached. EnsureAttached puts a
 * MenuBackend around the current backend unless one is already in the wrapper chain. MenuBackend
 * checks each textured primitive against fixed texture-page, CLUT and UV rules and the same guest
 * halfword that MovementHack reads as its gameplay mode. Matching logo primitives are redrawn from
 * an HD logo image, and matching glyph quads from an HD font atlas; every other call passes
 * through to Inner unchanged.
 */
using RecompOne;
using RecompOne.Runtime.Hle;
using System.Text.Json;

namespace NightmareCreatures;

public static class MenuArt
{
    public static void Start()
    {
        // Polls up to 1200 times at 100 ms intervals (about two minutes), then gives up quietly;
        // as a background thread it never keeps the process alive.
        new Thread(() =>
        {
            var hostWindow = typeof(RecompOne.Runtime.Host.HostWindow);
            for (var attempt = 0; attempt < 1200; attempt++)
            {
                // The private static field is read by reflection and stays null until the host
                // creates its window, so the loop retries until it holds an IWindow.
                var field = hostWindow.GetField("_window", System.Reflection.BindingFlags.Static |
                                                           System.Reflection.BindingFlags.NonPublic);
                if (field?.GetValue(null) is Silk.NET.Windowing.IWindow window)
                {
                    // The handler runs every frame, so if something later replaces GpuHle.Backend
                    // without keeping this wrapper in its chain, the next frame wraps it again.
                    window.Render += _ => EnsureAttached();
                    return;
                }

                Thread.Sleep(100);
            }
        })
        { IsBackground = true, Name = "menu-art" }.Start();
    }

    private static void EnsureAttached()
    {
        var current = GpuHle.Backend;
        // Wrapping is put off until the backend reports Ready, because Load later registers images
        // through it.
        if (current is null || !current.Ready)
        {
            return;
        }

        object? walk = current;
        // Follows decorators through a public Inner property, an Inner field or a private _inner
        // field, at most 16 levels deep, and stops early at the first MenuBackend, so the wrapper
        // is never stacked twice.
        for (var depth = 0; depth < 16 && walk != null; depth++)
        {
            if (walk is MenuBackend)
            {
                return;
            }

            var type = walk.GetType();
            walk = type.GetProperty("Inner")?.GetValue(walk) ??
                   type.GetField("Inner",
                       System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                       System.Reflection.BindingFlags.NonPublic)?.GetValue(walk) ??
                   type.GetField("_inner", System.Reflection.BindingFlags.Instance |
                                           System.Reflection.BindingFlags.NonPublic)?.GetValue(walk);
        }

        GpuHle.Backend = new MenuBackend(current);
        Console.Error.WriteLine("[menu-art] HD frontend artwork attached");
    }

    /// <summary>
    /// The public settable Inner property is the link that EnsureAttached's chain walk reads.
    /// </summary>
    private sealed class MenuBackend(IGpuBackend inner) : IGpuBackend, IFogBackendChain
    {
        /// <summary>
        /// u, v, w and h give a glyph's source rectangle in the original texture; x0..x1 and y0..y1
        /// give the matching pixel rectangle in the HD font image.
        /// </summary>
        private sealed record Glyph(string character, int u, int v, int w, int h, int x0, int y0, int x1, int y1);

        /// <summary>
        /// -1 means no image is registered yet; Load sets these from RegisterImage.
        /// </summary>
        private int logo = -1;
        private int font = -1;
        private Glyph[] glyphs = [];
        private bool fontReported;
        private bool attempted;
        private bool reported;

        public IGpuBackend Inner { get; set; } = inner;
        public bool Ready => Inner.Ready;

        private bool Match(PrimFlags f, float u0, float v0, float u1, float v1)
        {
            // Needs mode value 3, a CLUT-textured primitive on the wanted page, and a UV box
            // inside u 0..192, v 64..128.
            return RecompOne.Runtime.Runtime.Mem?.ReadU16(0x800D7C28) == 3 &&
                   f.Textured && !f.UseImage && (f.TPage & 0x19F) == 0x0B && f.Clut == 0x28 &&
                   u0 >= 0 && u1 <= 192 && v0 >= 64 && v1 <= 128;
        }

        private bool Load()
        {
            // Loading happens at most once: after the first try, even a failed one, this returns
            // the cached result without touching the disk again.
            if (attempted)
            {
                return logo >= 0;
            }

            attempted = true;
            var logoPath = Path.Combine(AppContext.BaseDirectory, "assets/menu/main-menu-logo-hd.png");
            var fontPath = Path.Combine(AppContext.BaseDirectory, "assets/menu/main-menu-font-hd.png");
            var mapPath = Path.Combine(AppContext.BaseDirectory, "assets/menu/main-menu-font-map.json");
            // With no logo file, both replacements stay off for the whole session, because every
            // caller needs this to return true.
            if (!File.Exists(logoPath))
            {
                Console.Error.WriteLine($"[menu-art] missing {logoPath}; keeping original");
                return false;
            }

            try
            {
                var image = StbImageSharp
                    .ImageResult.FromMemory(File.ReadAllBytes(logoPath),
                        StbImageSharp.ColorComponents
                            .RedGreenBlueAlpha);
                RecompOne.Runtime.Host.GpuJobs.Run(() =>
                    logo = Inner.RegisterImage(image.Data, image.Width, image.Height));
                var fontImage = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(fontPath),
                    StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                // A JSON null gives an empty array, so no glyph ever matches and lettering falls
                // through unchanged.
                glyphs = JsonSerializer.Deserialize<Glyph[]>(File.ReadAllText(mapPath)) ?? [];
                RecompOne.Runtime.Host.GpuJobs.Run(() =>
                    font = Inner.RegisterImage(fontImage.Data, fontImage.Width, fontImage.Height));
                Console.Error.WriteLine(
                    $"[menu-art] loaded HD logo {image.Width}x{image.Height}, font {fontImage.Width}x{fontImage.Height}, {glyphs.Length} mapped glyphs");
            }
            catch (Exception exception)
            {
                // A failure after the logo is registered, such as a missing font file, leaves logo
                // valid and font at -1, so only the logo is replaced.
                Console.Error.WriteLine("[menu-art] keeping original: " + exception.Message);
            }

            return logo >= 0;
        }

        private PrimFlags Flags(PrimFlags f)
        {
            f.UseImage = true;
            f.Image = logo;
            f.QuantizedAlpha = false;
            // Logs once, on the first replaced logo primitive.
            if (!reported)
            {
                reported = true;
                Console.Error.WriteLine("[menu-art] original menu logo replaced with HD artwork");
            }

            return f;
        }

        private static HleVertex Map(HleVertex v)
        {
            // Maps original texels to normalized HD coordinates: U 0 gives 17/2172 ≈ 0.0078 and U
            // 186 gives 2158/2172 ≈ 0.9936; V 64 gives 7/724 and V 113 gives 708/724.
            v.U = (17 + v.U / 186 * 2141) / 2172;
            v.V = (7 + (v.V - 64) / 49 * 701) / 724;
            return v;
        }

        public void DrawTri(in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f)
        {
            // The triangle's UV bounding box drives both the match tests and the inclusive edge
            // handling below.
            float u0 = Math.Min(a.U, Math.Min(b.U, c.U)), v0 = Math.Min(a.V, Math.Min(b.V, c.V));
            float u1 = Math.Max(a.U, Math.Max(b.U, c.U)), v1 = Math.Max(a.V, Math.Max(b.V, c.V));
            if (Match(f, u0, v0, u1, v1) && Load())
            {
                // A vertex on the maximum U or V edge is moved out by one texel so the inclusive
                // source rectangle maps fully: with u0 = 0 and u1 = 185, the right edge is treated
                // as 186.
                HleVertex MapInclusive(HleVertex v)
                {
                    if (v.U == u1)
                    {
                        v.U++;
                    }

                    if (v.V == v1)
                    {
                        v.V++;
                    }

                    return Map(v);
                }

                var ma = MapInclusive(a);
                var mb = MapInclusive(b);
                var mc = MapInclusive(c);
                var flags = Flags(f);
                Inner.DrawTri(in ma, in mb, in mc, in flags);
                return;
            }

            // Lettering needs the same mode and page as the logo but CLUT 0xCEA and V inside
            // 146..182; Load must have succeeded and the font must be registered.
            if (RecompOne.Runtime.Runtime.Mem?.ReadU16(0x800D7C28) == 3 && f.Textured && !f.UseImage &&
                (f.TPage & 0x19F) == 0x0B && f.Clut == 0xCEA && v0 >= 146 && v1 <= 182 && Load() && font >= 0)
            {
                bool Exact(Glyph g)
                {
                    // A glyph matches only when its rectangle equals the triangle's inclusive UV
                    // box exactly, so w is u1 - u0 + 1.
                    return g.u == u0 && g.v == v0 && g.w == u1 - u0 + 1 && g.h == v1 - v0 + 1;
                }

                var glyph = Array.Find(glyphs, Exact);
                if (glyph is not null)
                {
                    HleVertex Map(HleVertex v)
                    {
                        // Rescales the source rectangle onto the glyph's HD rectangle: a vertex at
                        // u0 lands on x0/1774, and one at u1, counted as u0 + w, lands on x1/1774.
                        v.U = (glyph.x0 +
                               (v.U - u0 + (v.U == u1 ? 1 : 0)) / glyph.w * (glyph.x1 - glyph.x0)) /
                              1774f;
                        v.V = (glyph.y0 +
                               (v.V - v0 + (v.V == v1 ? 1 : 0)) / glyph.h * (glyph.y1 - glyph.y0)) /
                              887f;
                        return v;
                    }

                    var ma = Map(a);
                    var mb = Map(b);
                    var mc = Map(c);
                    var flags = f;
                    flags.UseImage = true;
                    flags.Image = font;
                    flags.QuantizedAlpha = false;
                    Inner.DrawTri(in ma, in mb, in mc, in flags);
                    if (!fontReported)
                    {
                        fontReported = true;
                        Console.Error.WriteLine("[menu-art] original menu lettering replaced with HD glyphs");
                    }

                    return;
                }
            }

            // Anything unmatched, including lettering with no exact glyph entry, is drawn
            // unchanged.
            Inner.DrawTri(in a, in b, in c, in f);
        }

        public void DrawRect(in HleRect r, in PrimFlags f)
        {
            // A rect's UV end (U + W, V + H) already lies past its last texel, so no inclusive
            // adjustment is applied here, unlike DrawTri.
            if (!Match(f, r.U, r.V, r.U + r.W, r.V + r.H) || !Load())
            {
                Inner.DrawRect(in r, in f);
                return;
            }

            // The corners are a top-left, b top-right, c bottom-left and d bottom-right; their
            // color comes from the rect.
            var a = Map(new HleVertex { X = r.X, Y = r.Y, U = r.U, V = r.V, R = r.R, G = r.G, B = r.B });
            var b = Map(new HleVertex { X = r.X + r.W, Y = r.Y, U = r.U + r.W, V = r.V, R = r.R, G = r.G, B = r.B });
            var c = Map(new HleVertex { X = r.X, Y = r.Y + r.H, U = r.U, V = r.V + r.H, R = r.R, G = r.G, B = r.B });
            var d = Map(new HleVertex
                { X = r.X + r.W, Y = r.Y + r.H, U = r.U + r.W, V = r.V + r.H, R = r.R, G = r.G, B = r.B });
            var flags = Flags(f);
            // The rect is drawn as two triangles, a-b-c and b-d-c, because the HD image is only
            // drawn through DrawTri.
            Inner.DrawTri(in a, in b, in c, in flags);
            Inner.DrawTri(in b, in d, in c, in flags);
        }

        /// <summary>
        /// The remaining members forward to Inner unchanged.
        /// </summary>
        public void SetDrawEnv(in HleDrawEnv e) => Inner.SetDrawEnv(in e);

        public void DrawLine(in HleVertex a, in HleVertex b, in PrimFlags f) =>
            Inner.DrawLine(in a, in b, in f);

        public void FillRect(int x, int y, int w, int h, ushort color) => Inner.FillRect(x, y, w, h, color);

        public void FillDisplayMargins(int x, int y, int w, int h, ushort color) =>
            Inner.FillDisplayMargins(x, y, w, h, color);

        public void CopyVram(int sx, int sy, int dx, int dy, int w, int h) =>
            Inner.CopyVram(sx, sy, dx, dy, w, h);

        public void WriteVram(int x, int y, int w, int h, ReadOnlySpan<ushort> px) =>
            Inner.WriteVram(x, y, w, h, px);

        public void ReadVram(int x, int y, int w, int h, Span<ushort> px) => Inner.ReadVram(x, y, w, h, px);

        public int RegisterImage(ReadOnlySpan<byte> rgba, int w, int h) => Inner.RegisterImage(rgba, w, h);

        public void BeginScene() => Inner.BeginScene();

        public void Flush() => Inner.Flush();

        public void Present(in HleDispEnv e) => Inner.Present(in e);

        /// <summary>
        /// The explicit interface members route to the public methods, so calls made through
        /// IGpuBackend still reach the replacement logic.
        /// </summary>
        void IGpuBackend.SetDrawEnv(in HleDrawEnv env) => SetDrawEnv(in env);

        void IGpuBackend.DrawTri(in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f) =>
            DrawTri(a, b, c, f);

        void IGpuBackend.DrawRect(in HleRect r, in PrimFlags f) => DrawRect(r, f);

        void IGpuBackend.DrawLine(in HleVertex a, in HleVertex b, in PrimFlags f) => DrawLine(a, b, f);

        void IGpuBackend.Present(in HleDispEnv disp) => Present(in disp);
    }
}
