// Stand-in for RecompOne's host window: a GLFW window (Debian's libglfw3) with GL through Silk.NET.OpenGL,
// Dear ImGui panels and popups drawn from their draw lists, and mouse, wheel, text and navigation keys
// fed to ImGui. The PlayStation picture itself is not drawn: the renderer behind GpuHle is plain.
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using RecompOne.Runtime.Config;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Host.Window;
using RecompOne.Runtime.Interp;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace RecompOne.Runtime.Host
{
    /// <summary>Work for the render thread; inline when called there or when no window runs.</summary>
    public static class GpuJobs
    {
        private static readonly BlockingCollection<(Action Job, ManualResetEventSlim Done)> Queue = [];
        internal static Thread? RenderThread;

        public static void Run(Action job)
        {
            var render = RenderThread;
            if (render is null || render == Thread.CurrentThread) { job(); return; }
            using var done = new ManualResetEventSlim();
            Queue.Add((job, done));
            while (!done.Wait(50))
                if (RenderThread is null) { RunPending(); break; }
        }

        internal static void RunPending()
        {
            while (Queue.TryTake(out var item))
            {
                try { item.Job(); }
                catch (Exception e) { Console.Error.WriteLine("[host] job failed: " + e); }
                finally { item.Done.Set(); }
            }
        }
    }

    public sealed class HostWindow : IWindow
    {
        private const string Glfw = "libglfw.so.3";
        [DllImport(Glfw)] private static extern int glfwInit();
        [DllImport(Glfw)] private static extern void glfwWindowHint(int hint, int value);
        [DllImport(Glfw)] private static extern nint glfwCreateWindow(int width, int height, string title, nint monitor, nint share);
        [DllImport(Glfw)] private static extern void glfwMakeContextCurrent(nint window);
        [DllImport(Glfw)] private static extern nint glfwGetProcAddress(string name);
        [DllImport(Glfw)] private static extern void glfwSwapInterval(int interval);
        [DllImport(Glfw)] private static extern int glfwWindowShouldClose(nint window);
        [DllImport(Glfw)] private static extern void glfwPollEvents();
        [DllImport(Glfw)] private static extern void glfwSwapBuffers(nint window);
        [DllImport(Glfw)] private static extern void glfwGetFramebufferSize(nint window, out int width, out int height);
        [DllImport(Glfw)] private static extern void glfwGetWindowSize(nint window, out int width, out int height);
        [DllImport(Glfw)] private static extern void glfwGetCursorPos(nint window, out double x, out double y);
        [DllImport(Glfw)] private static extern int glfwGetMouseButton(nint window, int button);
        [DllImport(Glfw)] private static extern void glfwSetWindowTitle(nint window, string title);
        [DllImport(Glfw)] private static extern nint glfwSetScrollCallback(nint window, ScrollCallback callback);
        [DllImport(Glfw)] private static extern nint glfwSetCharCallback(nint window, CharCallback callback);
        [DllImport(Glfw)] private static extern nint glfwSetKeyCallback(nint window, KeyCallback callback);
        [DllImport(Glfw)] private static extern void glfwDestroyWindow(nint window);
        [DllImport(Glfw)] private static extern void glfwTerminate();
        private delegate void ScrollCallback(nint window, double x, double y);
        private delegate void CharCallback(nint window, uint codepoint);
        private delegate void KeyCallback(nint window, int key, int scancode, int action, int mods);

        private static readonly Dictionary<int, ImGuiKey> Keys = new()
        {
            [256] = ImGuiKey.Escape, [257] = ImGuiKey.Enter, [258] = ImGuiKey.Tab, [259] = ImGuiKey.Backspace,
            [261] = ImGuiKey.Delete, [262] = ImGuiKey.RightArrow, [263] = ImGuiKey.LeftArrow, [264] = ImGuiKey.DownArrow,
            [265] = ImGuiKey.UpArrow, [266] = ImGuiKey.PageUp, [267] = ImGuiKey.PageDown, [268] = ImGuiKey.Home,
            [269] = ImGuiKey.End, [32] = ImGuiKey.Space, [335] = ImGuiKey.KeypadEnter,
        };

        private static IWindow? _window;
        private static HostWindow? open;
        private static string title = "RecompOne";
        private readonly nint handle;
        private readonly GL gl;
        private readonly ScrollCallback scroll;
        private readonly CharCallback text;
        private readonly KeyCallback key;
        private uint program, vao, vbo, ebo, fontTexture;
        private System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public event Action<double>? Render;

        public static string Title
        {
            get => title;
            set { title = value; GpuJobs.Run(() => { if (open is { } w) glfwSetWindowTitle(w.handle, value); }); }
        }

        private HostWindow()
        {
            if (glfwInit() == 0) throw new InvalidOperationException("GLFW could not start; is a display set?");
            glfwWindowHint(0x00022002, 3); // context version major
            glfwWindowHint(0x00022003, 3); // context version minor
            glfwWindowHint(0x00022008, 0x00032001); // core profile
            handle = glfwCreateWindow(1280, 720, title, 0, 0);
            if (handle == 0) throw new InvalidOperationException("GLFW could not open a window");
            glfwMakeContextCurrent(handle);
            glfwSwapInterval(1);
            gl = GL.GetApi(name => glfwGetProcAddress(name));
            scroll = (_, x, y) => ImGui.GetIO().AddMouseWheelEvent((float)x, (float)y);
            text = (_, c) => ImGui.GetIO().AddInputCharacter(c);
            key = (_, k, _, action, _) => { if (Keys.TryGetValue(k, out var imKey)) ImGui.GetIO().AddKeyEvent(imKey, action != 0); };
            glfwSetScrollCallback(handle, scroll);
            glfwSetCharCallback(handle, text);
            glfwSetKeyCallback(handle, key);
        }

        /// <summary>Opens the window with an ImGui context and the display fonts; GpuHle gets its renderer.</summary>
        public static HostWindow Open(string windowTitle)
        {
            title = windowTitle;
            var window = new HostWindow();
            if (ImGui.GetCurrentContext() == 0) ImGui.CreateContext();
            var io = ImGui.GetIO();
            io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset;
            io.Fonts.AddFontDefault();
            HostFonts.Load(io);
            window.CreateDeviceObjects();
            GpuHle.Backend = new InterpBackend(new GlCore(window.gl));
            window.Render += OnRender;
            open = window;
            _window = window;
            GpuJobs.RenderThread = Thread.CurrentThread;
            return window;
        }

        /// <summary>Renders frames until the window closes or done says so.</summary>
        public void Loop(Func<bool> done)
        {
            double last = clock.Elapsed.TotalSeconds;
            try
            {
                while (glfwWindowShouldClose(handle) == 0 && !done())
                {
                    glfwPollEvents();
                    GpuJobs.RunPending();
                    double now = clock.Elapsed.TotalSeconds;
                    Render?.Invoke(Math.Max(now - last, 1e-4));
                    last = now;
                    glfwSwapBuffers(handle);
                }
            }
            finally
            {
                GpuJobs.RenderThread = null;
                GpuJobs.RunPending();
                _window = null;
                open = null;
                glfwDestroyWindow(handle);
                glfwTerminate();
            }
        }

        private static void OnRender(double dt) => open?.Frame((float)dt);

        private void Frame(float dt)
        {
            var io = ImGui.GetIO();
            glfwGetWindowSize(handle, out int width, out int height);
            glfwGetFramebufferSize(handle, out int fbWidth, out int fbHeight);
            io.DisplaySize = new Vector2(width, height);
            io.DisplayFramebufferScale = width > 0 ? new Vector2((float)fbWidth / width, (float)fbHeight / height) : Vector2.One;
            io.DeltaTime = dt;
            io.ConfigFlags = HostNav.UiNavigation ? io.ConfigFlags | ImGuiConfigFlags.NavEnableKeyboard : io.ConfigFlags & ~ImGuiConfigFlags.NavEnableKeyboard;
            glfwGetCursorPos(handle, out double x, out double y);
            io.AddMousePosEvent((float)x, (float)y);
            for (int button = 0; button < 3; button++) io.AddMouseButtonEvent(button, glfwGetMouseButton(handle, button) != 0);

            ImGui.NewFrame();
            PanelManager.DrawAll();
            ImGui.Render();

            gl.Viewport(0, 0, (uint)fbWidth, (uint)fbHeight);
            gl.ClearColor(0, 0, 0, 1);
            gl.Clear(ClearBufferMask.ColorBufferBit);
            Draw(ImGui.GetDrawData(), fbWidth, fbHeight);
        }

        private const string VertexShader = """
            #version 330 core
            layout(location=0)in vec2 pos;layout(location=1)in vec2 uv;layout(location=2)in vec4 col;
            uniform mat4 projection;out vec2 fuv;out vec4 fcol;
            void main(){fuv=uv;fcol=col;gl_Position=projection*vec4(pos,0,1);}
            """;
        private const string FragmentShader = """
            #version 330 core
            in vec2 fuv;in vec4 fcol;uniform sampler2D tex;out vec4 color;
            void main(){color=fcol*texture(tex,fuv);}
            """;

        private unsafe void CreateDeviceObjects()
        {
            uint Shader(ShaderType type, string source)
            {
                uint shader = gl.CreateShader(type);
                gl.ShaderSource(shader, source);
                gl.CompileShader(shader);
                return shader;
            }
            program = gl.CreateProgram();
            uint vs = Shader(ShaderType.VertexShader, VertexShader), fs = Shader(ShaderType.FragmentShader, FragmentShader);
            gl.AttachShader(program, vs);
            gl.AttachShader(program, fs);
            gl.LinkProgram(program);
            if (gl.GetProgram(program, ProgramPropertyARB.LinkStatus) == 0) throw new InvalidOperationException(gl.GetProgramInfoLog(program));
            vao = gl.GenVertexArray();
            vbo = gl.GenBuffer();
            ebo = gl.GenBuffer();
            gl.BindVertexArray(vao);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
            gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, ebo);
            uint stride = (uint)sizeof(ImDrawVert);
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, stride, (void*)0);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, stride, (void*)8);
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribPointer(2, 4, VertexAttribPointerType.UnsignedByte, true, stride, (void*)16);

            var fonts = ImGui.GetIO().Fonts;
            fonts.GetTexDataAsRGBA32(out byte* pixels, out int width, out int height);
            fontTexture = gl.GenTexture();
            gl.BindTexture(TextureTarget.Texture2D, fontTexture);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba, (uint)width, (uint)height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            fonts.SetTexID((nint)fontTexture);
        }

        private unsafe void Draw(ImDrawDataPtr data, int width, int height)
        {
            gl.Enable(EnableCap.Blend);
            gl.BlendEquation(BlendEquationModeEXT.FuncAdd);
            gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
            gl.Disable(EnableCap.CullFace);
            gl.Disable(EnableCap.DepthTest);
            gl.Enable(EnableCap.ScissorTest);
            gl.UseProgram(program);
            var pos = data.DisplayPos;
            var size = data.DisplaySize;
            var projection = Matrix4x4.CreateOrthographicOffCenter(pos.X, pos.X + size.X, pos.Y + size.Y, pos.Y, -1, 1);
            gl.UniformMatrix4(gl.GetUniformLocation(program, "projection"), 1, false, (float*)&projection);
            gl.Uniform1(gl.GetUniformLocation(program, "tex"), 0);
            gl.BindVertexArray(vao);
            gl.ActiveTexture(TextureUnit.Texture0);
            var scale = data.FramebufferScale;
            for (int n = 0; n < data.CmdListsCount; n++)
            {
                var list = data.CmdLists[n];
                gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(list.VtxBuffer.Size * sizeof(ImDrawVert)), (void*)list.VtxBuffer.Data, BufferUsageARB.StreamDraw);
                gl.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(list.IdxBuffer.Size * sizeof(ushort)), (void*)list.IdxBuffer.Data, BufferUsageARB.StreamDraw);
                for (int i = 0; i < list.CmdBuffer.Size; i++)
                {
                    var cmd = list.CmdBuffer[i];
                    var clip = (cmd.ClipRect - new Vector4(pos, pos.X, pos.Y)) * new Vector4(scale, scale.X, scale.Y);
                    if (clip.Z <= clip.X || clip.W <= clip.Y) continue;
                    gl.Scissor((int)clip.X, (int)(height - clip.W), (uint)(clip.Z - clip.X), (uint)(clip.W - clip.Y));
                    gl.BindTexture(TextureTarget.Texture2D, (uint)cmd.TextureId);
                    gl.DrawElementsBaseVertex(PrimitiveType.Triangles, cmd.ElemCount, DrawElementsType.UnsignedShort,
                        (void*)(cmd.IdxOffset * sizeof(ushort)), (int)cmd.VtxOffset);
                }
            }
            gl.Disable(EnableCap.ScissorTest);
        }
    }
}

namespace RecompOne.Runtime.Host.Window
{
    public interface IFloatingPanel
    {
        string Name { get; }
        bool IsOpen { get; set; }
        void Draw();
    }

    /// <summary>The display font at the title, subtitle and interface sizes; null where no font file is set.</summary>
    public static class HostFonts
    {
        public static string? DisplayFontPath { get; set; }
        public static float TitleSize { get; set; } = 48f;
        public static float SubtitleSize { get; set; } = 32f;
        public static float UiSize { get; set; } = 18f;
        public static ImFontPtr? Title { get; private set; }
        public static ImFontPtr? Subtitle { get; private set; }
        public static ImFontPtr? Ui { get; private set; }

        internal static void Load(ImGuiIOPtr io)
        {
            if (DisplayFontPath is null || !File.Exists(DisplayFontPath)) return;
            Title = io.Fonts.AddFontFromFileTTF(DisplayFontPath, TitleSize);
            Subtitle = io.Fonts.AddFontFromFileTTF(DisplayFontPath, SubtitleSize);
            Ui = io.Fonts.AddFontFromFileTTF(DisplayFontPath, UiSize);
        }
    }

    public static class HostNav
    {
        /// <summary>Keyboard navigation of ImGui widgets while a launcher screen is up.</summary>
        public static volatile bool UiNavigation;
    }

    /// <summary>Panels drawn every frame until they close; runs on the render thread.</summary>
    public static class PanelManager
    {
        private static readonly List<IFloatingPanel> Panels = [];

        public static void Register(IFloatingPanel panel)
        {
            if (!Panels.Contains(panel)) Panels.Add(panel);
        }

        internal static void DrawAll()
        {
            Panels.RemoveAll(p => !p.IsOpen);
            foreach (var panel in Panels.ToArray()) panel.Draw();
            PopupManager.DrawAll();
        }
    }

    public abstract class Popup : IFloatingPanel
    {
        public abstract string Name { get; }
        public bool IsOpen { get; set; }
        public void Close() => IsOpen = false;

        public void Draw()
        {
            var viewport = ImGui.GetMainViewport();
            ImGui.SetNextWindowPos(viewport.WorkPos + viewport.WorkSize / 2, ImGuiCond.Appearing, new Vector2(0.5f));
            ImGui.SetNextWindowSize(new Vector2(640, 0), ImGuiCond.Appearing);
            bool open = IsOpen;
            if (ImGui.Begin(Name, ref open, ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings)) DrawBody();
            ImGui.End();
            if (!open) Close();
        }

        protected abstract void DrawBody();
    }

    public static class PopupManager
    {
        private static readonly List<Popup> Popups = [];

        public static T? Get<T>() where T : Popup => Popups.OfType<T>().FirstOrDefault();

        public static T Open<T>() where T : Popup, new()
        {
            var popup = Get<T>() ?? new T();
            if (!Popups.Contains(popup)) Popups.Add(popup);
            popup.IsOpen = true;
            return popup;
        }

        internal static void DrawAll()
        {
            foreach (var popup in Popups.Where(p => p.IsOpen).ToArray()) popup.Draw();
        }
    }

    /// <summary>Asks for another disc when the saved one is unusable; saves the new path.</summary>
    public sealed class DiscPickerPopup : Popup
    {
        private string path = ConfigManager.Game.CdPath;
        public string Message { get; set; } = "";
        public override string Name => "Choose your disc";

        protected override void DrawBody()
        {
            ImGui.TextWrapped(Message);
            ImGui.InputText("Disc (.cue, .chd)", ref path, 4096);
            if (ImGui.Button("Use this disc"))
            {
                ConfigManager.Game.CdPath = Path.GetFullPath(path.Trim());
                ConfigManager.SaveGame();
                Close();
            }
        }
    }

    /// <summary>The host settings: the game paths in use.</summary>
    public sealed class SettingsPopup : Popup
    {
        public override string Name => "Settings";

        protected override void DrawBody()
        {
            var game = ConfigManager.Game;
            ImGui.TextWrapped("Disc: " + game.CdPath);
            ImGui.TextWrapped("Saves: " + game.SavePath);
            ImGui.TextWrapped("Memory card 1: " + game.CardAPath);
            ImGui.TextWrapped("Memory card 2: " + game.CardBPath);
            if (ImGui.Button("Close")) Close();
        }
    }
}
