/*
 * Draws the launcher's full-window front screen with ImGui and manages the mod settings shown on
 * it. FrontScreen picks between a home menu, a mods page and an about page using two flags. When
 * Play or Exit is pressed, it disposes the mod list, closes itself and publishes the choice
 * through a volatile field. Building, Status and Error swap the menu for progress or failure text.
 * FrontMods is created on the first visit to the mods page; it lists every mod.json under the mods
 * folder and compiles a mod's C# sources only once that mod is enabled. VerifyFrames and Verify
 * run the same paths without a window and throw on the first failure.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using ImGuiNET;
using RecompOne.Runtime.Host;
using RecompOne.Runtime.Host.Window;
using RecompOne.Runtime.Modding;

namespace NightmareCreaturesLauncher;

// Mod list and settings drawn from each mod's own IMod instances.
sealed class FrontMods : IDisposable
{
    /// <summary>
    /// Per-mod state. Instances is empty and Error is null until the first LoadSettings, and Unload
    /// returns the item to that state.
    /// </summary>
    private sealed class Item
    {
        public string Id, Name, Description, Path, Error;
        public IMod[] Instances = [];
        public bool Enabled;
    }

    /// <summary>
    /// Filled once in the constructor, in sorted path order, which Draw and Verify both follow.
    /// </summary>
    private readonly List<Item> items = [];

    public FrontMods()
    {
        Assembly.Load("System.IO.Compression");
        Assembly.Load("System.IO.Compression.ZipFile");
        // Sorting gives a stable list order regardless of file system enumeration. With no mods
        // folder the list stays empty.
        foreach (string module in (Directory.Exists("mods") ? Directory.GetFiles("mods", "mod.json", SearchOption.AllDirectories) : []).Order())
        {
            // A malformed mod.json, or one missing id, name or description, skips only that mod.
            try
            {
                // Only JSON and missing-property errors are caught here; a failing file read
                // propagates out of the constructor.
                using var document = JsonDocument.Parse(File.ReadAllText(module));
                var root = document.RootElement;
                string id = root.GetProperty("id").GetString()!;
                // This id is left out of the list, so it can be neither shown nor toggled here.
                if (id == "nightmare-custom-music") continue;
                // Enabled starts from the saved setting "mods.<id>.enabled", which defaults to
                // off.
                items.Add(new Item
                {
                    Id = id,
                    Name = root.GetProperty("name").GetString()!,
                    Description = root.GetProperty("description").GetString()!,
                    Path = Path.GetDirectoryName(module)!,
                    Enabled = RecompOne.Runtime.Runtime.View.GetBool("mods." + id + ".enabled", false)
                });
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Compiles the .cs files directly in the mod folder (not subfolders) into one assembly,
    /// creates one instance of each concrete IMod type and calls OnLoad on each. It returns early
    /// once instances or an error exist. Any failure, from compiling, a constructor or OnLoad, is
    /// kept in Error and shown in place of the settings.
    /// </summary>
    private void LoadSettings(Item item)
    {
        if (item.Instances.Length != 0 || item.Error is not null) return;
        try
        {
            var files = Directory.GetFiles(item.Path, "*.cs").Select(f => (f, File.ReadAllText(f))).ToArray();
            // A null result from ModCompiler.Compile becomes an exception, so it ends up in Error
            // like any other failure.
            var assembly = Assembly.Load(ModCompiler.Compile(item.Id + "-settings", files)
                ?? throw new InvalidOperationException("Unable to compile settings. See launcher log."));
            // Activator needs a parameterless constructor; if any type lacks one, the exception
            // leaves Instances empty and marks the mod failed.
            item.Instances = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(IMod).IsAssignableFrom(t))
                .Select(t => (IMod)Activator.CreateInstance(t)!).ToArray();
            foreach (var mod in item.Instances) mod.OnLoad();
        }
        catch (Exception exception) { item.Error = exception.Message; }
    }

    public void Draw()
    {
        foreach (var item in items)
        {
            // Scopes ImGui IDs by mod id so equal labels in different mods do not clash; it must
            // stay paired with the PopID below.
            ImGui.PushID(item.Id);
            // Checkbox returns true only on the frame the user toggles it, and the new value is
            // saved at once.
            if (ImGui.Checkbox(item.Name, ref item.Enabled))
            {
                RecompOne.Runtime.Runtime.View.SetBool("mods." + item.Id + ".enabled", item.Enabled);
                RecompOne.Runtime.Runtime.SaveView();
                // Turning a mod off calls OnUnload and clears any error, so turning it on again
                // recompiles.
                if (!item.Enabled) Unload(item);
            }
            ImGui.TextWrapped(item.Description);
            if (item.Enabled)
            {
                // Runs on the first frame a mod is enabled, so compile time is spent only on mods
                // the user turns on.
                LoadSettings(item);
                ImGui.Indent();
                if (item.Error is not null) ImGui.TextWrapped(item.Error);
                else foreach (var mod in item.Instances) mod.DrawSettings();
                ImGui.Unindent();
            }
            ImGui.Spacing();
            ImGui.Separator();
            ImGui.Spacing();
            ImGui.PopID();
        }
    }

    // Compiles and loads every mod's settings, failing on the first error.
    public void Verify()
    {
        foreach (var item in items)
        {
            LoadSettings(item);
            if (item.Error is not null) throw new InvalidOperationException(item.Id + ": " + item.Error);
            // Marks each mod enabled in memory only; the saved setting is left unchanged.
            item.Enabled = true;
            Console.WriteLine($"[launcher] settings OK: {item.Name} ({item.Instances.Length} instance)");
        }
    }

    /// <summary>
    /// Leaves the item ready for a fresh LoadSettings.
    /// </summary>
    private static void Unload(Item item)
    {
        foreach (var mod in item.Instances) mod.OnUnload();
        item.Instances = [];
        item.Error = null;
    }

    /// <summary>
    /// Called from FrontScreen.Close, so every loaded mod gets OnUnload before the screen closes.
    /// </summary>
    public void Dispose() { foreach (var item in items) Unload(item); }
}

/// <summary>
/// Draw checks mods, then about; with neither set, the home page is shown.
/// </summary>
sealed class FrontScreen : IFloatingPanel
{
    private static readonly Vector4 Accent = new(0.76f, 0.27f, 0.21f, 1f);
    public bool IsOpen { get; set; } = true;
    /// <summary>
    /// These volatile fields may be written and read on different threads; Close sets Choice after
    /// clearing IsOpen.
    /// </summary>
    public volatile FrontChoice Choice;
    public volatile bool Building;
    /// <summary>
    /// Displayed only while Building is true.
    /// </summary>
    public volatile string Status = "Preparing your game";
    /// <summary>
    /// A non-null Error replaces the menu with the message and an Exit button; Building, if set,
    /// takes precedence over it.
    /// </summary>
    public volatile string Error;
    private bool mods;
    private bool about;
    /// <summary>
    /// Requests window focus for the next frame only. It is set again on return from a sub-page, so
    /// navigation lands back in this window.
    /// </summary>
    private bool focus = true;
    /// <summary>
    /// Null until the Mods button or a verification frame creates it.
    /// </summary>
    private FrontMods modSettings;
    /// <summary>
    /// Starts when the screen is constructed; it drives the elapsed build time and all background
    /// animation.
    /// </summary>
    private readonly Stopwatch timer = Stopwatch.StartNew();

    public string Name => "Nightmare Creatures Launcher";
    /// <summary>
    /// Packs a colour into the 32-bit form that draw-list calls take.
    /// </summary>
    private static uint Color(float r, float g, float b, float a = 1) => ImGui.GetColorU32(new Vector4(r, g, b, a));

    public void Draw()
    {
        var viewport = ImGui.GetMainViewport();
        // The window covers the viewport work area every frame, and no position or size is saved.
        ImGui.SetNextWindowPos(viewport.WorkPos);
        ImGui.SetNextWindowSize(viewport.WorkSize);
        if (focus) { ImGui.SetNextWindowFocus(); focus = false; }
        ImGui.PushStyleColor(ImGuiCol.WindowBg, new Vector4(0.025f, 0.032f, 0.038f, 1));
        ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(0.91f, 0.87f, 0.79f, 1f));
        ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(0.13f, 0.12f, 0.115f, 1f));
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new Vector4(0.29f, 0.14f, 0.12f, 1f));
        ImGui.PushStyleColor(ImGuiCol.ButtonActive, Accent);
        ImGui.PushStyleColor(ImGuiCol.NavCursor, Accent);
        ImGui.PushStyleVar(ImGuiStyleVar.FrameRounding, 2);
        // End and the style pops below run whatever Begin returns, keeping ImGui's stacks balanced
        // each frame.
        if (ImGui.Begin("##nightmare-front", ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoResize
            | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoCollapse
            | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoDocking))
        {
            Background(viewport.WorkPos, viewport.WorkSize);
            // The font is optional; the pop below checks the same property, so push and pop stay
            // paired.
            if (HostFonts.Ui is { } font) ImGui.PushFont(font);
            if (mods) DrawMods();
            else if (about) DrawAbout();
            else DrawHome();
            if (HostFonts.Ui is not null) ImGui.PopFont();
        }
        ImGui.End();
        ImGui.PopStyleVar();
        // This count must match the six PushStyleColor calls above.
        ImGui.PopStyleColor(6);
    }

    // Draws every state of the screen in headless frames, failing on the first one that throws or
    // draws nothing.
    public static void VerifyFrames()
    {
        // Each state gets a fresh screen; the mods state needs FrontMods created here because
        // DrawMods assumes it exists.
        VerifyFrame("home", new FrontScreen().Draw);
        VerifyFrame("mods", new FrontScreen { mods = true, modSettings = new FrontMods() }.Draw);
        VerifyFrame("about", new FrontScreen { about = true }.Draw);
        VerifyFrame("building", new FrontScreen { Building = true, Status = "Building the game" }.Draw);
        // Building is left unset so the error branch is reached.
        VerifyFrame("error", new FrontScreen { Error = "Disc is missing PSX2.EXE" }.Draw);
    }

    /// <summary>One frame on the current context at 1280x720, with the font atlas built.</summary>
    internal static void VerifyFrame(string state, Action draw)
    {
        // Runs on whatever ImGui context the caller made current.
        var io = ImGui.GetIO();
        io.DisplaySize = new Vector2(1280, 720);
        io.DeltaTime = 1f / 60;
        // The font atlas has to be built before NewFrame can run without a renderer.
        io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
        ImGui.NewFrame();
        draw();
        ImGui.Render();
        int vertices = ImGui.GetDrawData().TotalVtxCount;
        // Zero vertices after Render means the state produced no geometry.
        if (vertices == 0) throw new InvalidOperationException(state + " drew nothing");
        Console.WriteLine($"[launcher] screen OK: {state} ({vertices} vertices)");
    }

    private void DrawHome()
    {
        float width = ImGui.GetContentRegionAvail().X;
        // The top gap is 10% of the free height and at least 12 pixels.
        ImGui.Dummy(new Vector2(0, Math.Max(12, ImGui.GetContentRegionAvail().Y * 0.10f)));
        Title("NIGHTMARE", HostFonts.Title, width);
        Title("CREATURES", HostFonts.Subtitle, width);
        ImGui.Spacing();
        Center("R E C O M P I L A T I O N", width);
        ImGui.Dummy(new Vector2(0, 25));
        // While building, no buttons are shown, so the screen cannot be left from here.
        if (Building)
        {
            Center(Status, width);
            ImGui.Spacing();
            // Elapsed is time since construction, shown as minutes:seconds.
            Center($"Elapsed {timer.Elapsed:mm\\:ss} - First build takes longer", width);
            return;
        }
        if (Error is not null)
        {
            ImGui.TextWrapped("The game could not be prepared. " + Error);
            if (Button("Exit", width)) Close(FrontChoice.Exit);
            return;
        }
        if (Button("Play", width)) Close(FrontChoice.Play);
        // Makes Play the first navigation target when the window appears.
        ImGui.SetItemDefaultFocus();
        if (Button("Mods", width))
        {
            mods = true;
            // Created once and reused, so loaded mod instances stay alive between visits until
            // Close.
            modSettings ??= new FrontMods();
        }
        // Opens a popup over this screen without changing the page flags.
        if (Button("Settings", width)) PopupManager.Open<SettingsPopup>();
        if (Button("About", width)) about = true;
        if (Button("Exit", width)) Close(FrontChoice.Exit);
        ImGui.Dummy(new Vector2(0, 16));
        Center("Nightmare Creatures (USA) - v0.1.0", width);
        Center("Uses your own disc. Original disc music included during play.", width);
    }

    private void DrawMods()
    {
        Center("MODS", ImGui.GetContentRegionAvail().X);
        Center("Choose your mods and configure them before playing.", ImGui.GetContentRegionAvail().X);
        ImGui.Separator();
        // The body is at most 800 pixels wide and leaves at least 12 pixels of margin on each
        // side.
        float bodyWidth = Math.Min(800, ImGui.GetContentRegionAvail().X - 24);
        ImGui.SetCursorPosX(Math.Max(12, (ImGui.GetContentRegionAvail().X - bodyWidth) / 2));
        // Leaves 58 pixels below for the 40-pixel Back button and spacing, and is never shorter
        // than 80 pixels.
        if (ImGui.BeginChild("##front-mods", new Vector2(bodyWidth,
            Math.Max(80, ImGui.GetContentRegionAvail().Y - 58)), ImGuiChildFlags.Borders))
        {
            ImGui.PushItemWidth(Math.Min(360, bodyWidth * 0.55f));
            // Safe to dereference because mods is only set together with creating modSettings.
            modSettings!.Draw();
            ImGui.PopItemWidth();
        }
        ImGui.EndChild();
        if (Button("Back", ImGui.GetContentRegionAvail().X))
        {
            mods = false;
            focus = true;
        }
    }

    private void DrawAbout()
    {
        Center("ABOUT", ImGui.GetContentRegionAvail().X);
        ImGui.Separator();
        ImGui.BeginChild("##about-body", new Vector2(0, Math.Max(80, ImGui.GetContentRegionAvail().Y - 58)));
        ImGui.TextWrapped(
            "Nightmare Creatures Recompilation v0.1.0\n\n" +
            "Original game by Kalisto Entertainment, published by Activision. All original game rights remain with their respective owners. " +
            "This unofficial launcher recompiles your own USA disc locally. No disc, BIOS or translated game code is distributed.\n\n" +
            "Built on RecompOne by RenteVia and contributors (MIT), using a private fork; Dear ImGui, Silk.NET, .NET / Roslyn and MonoMod. Component licenses are included with the package.\n\n" +
            "Controls offers Elden Souls and Dark Rings. Camera, scenery distance, fog, widescreen and night sky can be configured under Mods. " +
            "Custom music is deferred; original disc music plays normally.\n\n" +
            "The background is drawn by the launcher. The nebula panorama was supplied for this project. Optional display fonts and replacement game menu artwork are user supplied.\n\n" +
            "This is a preview. Final visual checks include cutscene camera return distance and fog/ground clipping at extended draw distances.");
        ImGui.EndChild();
        ImGui.Spacing();
        if (Button("Back", ImGui.GetContentRegionAvail().X))
        {
            about = false;
            focus = true;
        }
    }

    private void Close(FrontChoice choice)
    {
        // Unloads every loaded mod before the choice is published.
        modSettings?.Dispose();
        IsOpen = false;
        Choice = choice;
    }

    private static void Title(string text, ImFontPtr? font, float width)
    {
        // With a null font, the current font is used.
        if (font is { } value) ImGui.PushFont(value);
        Center(text, width);
        if (font is not null) ImGui.PopFont();
    }

    private static void Center(string text, float width)
    {
        var size = ImGui.CalcTextSize(text);
        // The offset is half the spare width, clamped at zero, so text wider than the region
        // starts at its left edge; 200-pixel text in a 1280-pixel region starts 540 pixels in.
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() + Math.Max(0, (width - size.X) / 2));
        ImGui.TextUnformatted(text);
    }

    private static bool Button(string text, float width)
    {
        // Buttons are at most 300 pixels wide and 24 pixels narrower than the region; at 1280
        // wide, the button starts 490 pixels in.
        var size = new Vector2(Math.Min(300, width - 24), 40);
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() + Math.Max(0, (width - size.X) / 2));
        bool pressed = ImGui.Button(text, size);
        ImGui.Spacing();
        return pressed;
    }

    private void Background(Vector2 pos, Vector2 size)
    {
        var dl = ImGui.GetWindowDrawList();
        // Vertical gradient: the two top corners share one colour and the two bottom corners
        // another.
        dl.AddRectFilledMultiColor(pos, pos + size,
            Color(0.025f, 0.035f, 0.048f), Color(0.025f, 0.035f, 0.048f),
            Color(0.11f, 0.075f, 0.075f), Color(0.11f, 0.075f, 0.075f));
        DrawWatchingEyes(dl, pos, size, timer.Elapsed.TotalSeconds);
        // A baseline at 83% of the height anchors the spires and the waves.
        float baseline = pos.Y + size.Y * 0.83f;
        foreach (float side in new[] { 0f, 1f })
        {
            // Two groups of seven spires, 7.5% of the width in from each side.
            float center = pos.X + (side == 0 ? size.X * 0.075f : size.X * 0.925f);
            for (int col = -3; col <= 3; col++)
            {
                float x = center + col * size.X * 0.022f;
                // The middle column is tallest: column 0 rises 40.5% of the height above the
                // baseline, and columns ±3 rise 30%.
                float top = baseline - size.Y * (0.30f + 0.035f * (3 - Math.Abs(col)));
                var glass = Color(0.012f, 0.016f, 0.022f);
                dl.AddLine(new Vector2(x, baseline + size.Y * 0.17f), new Vector2(x, top), glass, 3);
                dl.AddTriangleFilled(new Vector2(x - 5, top + 5), new Vector2(x, top - 12), new Vector2(x + 5, top + 5), glass);
            }
            // A crossbar 19% of the height above the baseline, spanning 15% of the width.
            dl.AddLine(new Vector2(center - size.X * 0.075f, baseline - size.Y * 0.19f),
                new Vector2(center + size.X * 0.075f, baseline - size.Y * 0.19f), Color(0.012f, 0.016f, 0.022f), 4);
        }
        for (int wave = 0; wave < 18; wave++)
        {
            // Lines start four steps above the baseline and go downward, 1.8% of the height apart.
            float y = baseline + (wave - 4) * size.Y * 0.018f;
            // Each line's phase is one radian ahead of the last, so lines sway out of step by up
            // to 3.5% of the width.
            float drift = (float)Math.Sin(timer.Elapsed.TotalSeconds * 0.14 + wave) * size.X * 0.035f;
            dl.AddLine(new Vector2(pos.X + drift, y), new Vector2(pos.X + size.X + drift, y), Color(0.4f, 0.45f, 0.48f, 0.018f), size.Y * 0.012f);
        }
    }

    private static void DrawWatchingEyes(ImDrawListPtr dl, Vector2 pos, Vector2 size, double seconds)
    {
        (float x, float y, float scale, float phase)[] eyes =
        [
            (0.20f, 0.31f, 1.00f, 0f),
            (0.80f, 0.43f, 0.86f, 4.8f),
            (0.16f, 0.68f, 0.68f, 8.2f),
            (0.85f, 0.76f, 0.76f, 11f),
        ];
        // Scale relative to 1280x720, clamped to 0.55–1.8; at 1920x1080 it is 1.5.
        float arena = Math.Clamp(Math.Min(size.X / 1280, size.Y / 720), 0.55f, 1.8f);
        foreach (var eye in eyes)
        {
            const double interval = 16, blink = 7.5;
            // Each pair runs a 16-second cycle, and the phase offsets stagger when the pairs
            // appear.
            double local = (seconds + eye.phase + 2) % interval;
            // Hidden for 8.5 of every 16 seconds.
            if (local >= blink) continue;
            // Half a sine period per appearance; the eye stays hidden for the rest of the interval.
            float visible = MathF.Pow(MathF.Sin((float)(local / blink * Math.PI)), 1.8f);
            // Brightness varies by at most 5%.
            float flicker = 0.95f + 0.05f * MathF.Sin((float)seconds * 1.7f + eye.phase);
            var center = pos + new Vector2(size.X * eye.x, size.Y * eye.y);
            // A slow vertical bob of ±1.5 pixels times arena.
            center.Y += MathF.Sin((float)seconds * 0.23f + eye.phase) * 1.5f * arena;
            float scale = arena * eye.scale;
            foreach (float sign in (float[])[-1, 1])
            {
                // The two eyes of a pair sit 24 scaled pixels either side of center, and sign
                // mirrors their shapes.
                var c = center + new Vector2(sign * 24 * scale, 0);
                // The largest, faintest halo is drawn first, so smaller ones layer on top; alpha
                // runs from 0.0075 to about 0.024 times visible.
                for (int glow = 16; glow >= 1; glow--)
                {
                    float t = glow / 16f;
                    Ellipse(dl, c, new Vector2(15 + t * 27, 4 + t * 16) * scale, Color(0.85f, 0.025f, 0.008f, visible * (1 - t * 0.7f) * 0.025f));
                }
                Vector2[] wings = new[]
                {
                    new Vector2(-1, 0.15f), new Vector2(-0.6f, -0.22f), new Vector2(0.12f, -0.52f), new Vector2(0.78f, -0.72f),
                    new Vector2(1, -0.18f), new Vector2(0.55f, 0.47f), new Vector2(-0.18f, 0.6f)
                };
                dl.PathClear();
                // Unit wing points are scaled to 16 by 9, with X mirrored by sign so the two eyes
                // are mirror images.
                foreach (var wing in wings) dl.PathLineTo(c + new Vector2(wing.X * sign * 16, wing.Y * 9) * scale);
                dl.PathFillConvex(Color(1f, 0.16f, 0.025f, visible * 0.90f * flicker));
                // Iris ellipse, shifted one scaled pixel down.
                Ellipse(dl, c + new Vector2(0, scale), new Vector2(6.5f, 2.8f) * scale, Color(1, 0.58f, 0.12f, visible * 0.9f));
                Ellipse(dl, c, new Vector2(1.25f, 4.1f) * scale, Color(0.025f, 0.003f, 0, visible));
                // Small highlight, mirrored by sign like the wings.
                dl.AddCircleFilled(c + new Vector2(sign * 3, -1) * scale, 1.2f * scale, Color(1, 0.85f, 0.45f, visible * 0.85f), 8);
            }
        }
    }

    private static void Ellipse(ImDrawListPtr dl, Vector2 center, Vector2 radius, uint color)
    {
        dl.PathClear();
        // A 32-segment outline, filled as a convex shape.
        for (int i = 0; i < 32; i++)
        {
            float angle = i * 2 * MathF.PI / 32;
            dl.PathLineTo(center + new Vector2(MathF.Cos(angle) * radius.X, MathF.Sin(angle) * radius.Y));
        }
        dl.PathFillConvex(color);
    }
}
