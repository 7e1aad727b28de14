/*
 * Starts the launcher. It roots relative paths in the user data folder and handles the build-only,
 * patch-only and verify command-line modes. Otherwise it syncs bundled mods and sets up fonts,
 * then hands a callback to Runtime.Run. That callback runs a large-stack thread that shows setup
 * if needed, waits for a valid disc, shows the front screen, builds the recompiled game assembly
 * and invokes its Recompiled.Entry.Run. The launched flag and the loaded assembly live outside the
 * callback, so a repeat call skips the menus and reuses the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using NightmareCreaturesLauncher;
using RecompOne.Runtime;
using RecompOne.Runtime.Config;
using RecompOne.Runtime.Host;
using RecompOne.Runtime.Host.Window;
using RecompOne.Runtime.Memory;
using RecompOne.Runtime.Storage;

class Program
{
    static int Main(string[] args)
    {
        UserData.AppId = "NightmareCreatures";
        Directory.SetCurrentDirectory(UserData.Dir);
        // Builds into the game folder with an empty BIOS path and progress on the console;
        // --rebuild anywhere in the arguments is passed through.
        if (args.Length >= 2 && args[0] == "--build-only")
        {
            GameBuilder.Build(Path.GetFullPath(args[1]), "",
                Path.Combine(UserData.Dir, "game"), Console.WriteLine,
                args.Contains("--rebuild"));
            return 0;
        }
        if (args.Length == 2 && args[0] == "--patch-only")
        {
            SourcePatcher.Apply(args[1]);
            return 0;
        }
        // Mirrors bundled mods into the user folder. Any path with a segment starting with a dot
        // is skipped, and a file is copied only when it is missing or its bytes differ. Files that
        // exist only in the destination are left alone.
        foreach (var source in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "mods"), "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "mods"), source);
            if (relative.Split(Path.DirectorySeparatorChar).Any(p => p.StartsWith('.'))) continue;
            var destination = Path.Combine(UserData.Dir, "mods", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (!File.Exists(destination) || !File.ReadAllBytes(source).AsSpan().SequenceEqual(File.ReadAllBytes(destination)))
                File.Copy(source, destination, true);
        }
        // Only one check runs, chosen in order: setup, then front UI, then mod settings. The ImGui
        // context is destroyed even if the check throws.
        if (args.Contains("--verify-mod-settings") || args.Contains("--verify-front-ui") || args.Contains("--verify-setup"))
        {
            var ctx = ImGuiNET.ImGui.CreateContext();
            try
            {
                ConfigManager.Load();
                if (args.Contains("--verify-setup")) StartupSetup.Verify();
                else if (args.Contains("--verify-front-ui")) FrontScreen.VerifyFrames();
                else using (var mods = new FrontMods()) mods.Verify();
            }
            finally { ImGuiNET.ImGui.DestroyContext(ctx); }
            return 0;
        }

        // The first font file that exists wins; if none exists, DisplayFontPath keeps its previous
        // value.
        foreach (var font in new[]
        {
            Path.Combine(UserData.Dir, "display.ttf"),
            "/usr/share/fonts/TTF/DejaVuSerif-Bold.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSerif-Bold.ttf"
        })
            if (File.Exists(font)) { HostFonts.DisplayFontPath = font; break; }
        HostFonts.TitleSize = 76f;
        HostFonts.SubtitleSize = 48f;
        HostFonts.UiSize = 22f;
        Runtime.DiscValidator = GameBuilder.Validate;
        // Defaults the variable to 1 but keeps any value already set in the environment.
        Environment.SetEnvironmentVariable("NC_FORCE_OUTPUT_LAYOUT",
            Environment.GetEnvironmentVariable("NC_FORCE_OUTPUT_LAYOUT") ?? "1");
        NightmareCreatures.MenuArt.Start();
        int resultCode = 0;
        bool launched = false;
        Assembly? gameAssembly = null;
        Runtime.Run(() =>
        {
            Exception? failure = null;
            var worker = new Thread(() =>
            {
                try
                {
                    Runtime.Initialize("Nightmare Creatures Recompilation v0.1.0");
                    // UI panels are registered through GpuJobs while this thread polls every 16
                    // ms. UiNavigation is reset in finally, so a throw cannot leave it on.
                    // Cancelling returns with resultCode still 0.
                    if (!launched && (args.Contains("--setup") ||
                        StartupSetup.Needed))
                    {
                        var setup = new StartupSetup();
                        GpuJobs.Run(() =>
                        {
                            PopupManager.Get<DiscPickerPopup>()?.Close();
                            PanelManager.Register(setup);
                        });
                        HostNav.UiNavigation = true;
                        try { while (!setup.Done) Thread.Sleep(16); }
                        finally { HostNav.UiNavigation = false; }
                        if (setup.Cancelled) return;
                    }
                    Runtime.WaitForValidDisc();
                    if (!launched)
                    {
                        var front = new FrontScreen();
                        GpuJobs.Run(() => PanelManager.Register(front));
                        HostNav.UiNavigation = true;
                        try { while (front.Choice == FrontChoice.None) Thread.Sleep(16); }
                        finally { HostNav.UiNavigation = false; }
                        if (front.Choice == FrontChoice.Exit) return;
                    }

                    string cd = ConfigManager.Game.CdPath;
                    var progress = new FrontScreen { Building = true };
                    GpuJobs.Run(() => PanelManager.Register(progress));
                    HostNav.UiNavigation = true;
                    byte[] game;
                    try
                    {
                        game = GameBuilder.Build(cd, ConfigManager.Game.BiosPath,
                        Path.Combine(UserData.Dir, "game"),
                        status => progress.Status = status);
                    }
                    catch (Exception e)
                    {
                        // A build failure shows its message and waits for the user to choose
                        // before logging it and returning 1. The finally closes the progress panel
                        // on both the success and failure paths.
                        progress.Error = e.Message;
                        progress.Building = false;
                        while (progress.Choice == FrontChoice.None) Thread.Sleep(16);
                        Console.Error.WriteLine(e);
                        resultCode = 1;
                        return;
                    }
                    finally
                    {
                        progress.IsOpen = false;
                        HostNav.UiNavigation = false;
                    }
                    // Set only after a successful build. The ??= loads the assembly bytes once
                    // across callback calls.
                    launched = true;
                    var entry = (gameAssembly ??= Assembly.Load(game))
                        .GetType("Recompiled.Entry")!
                        .GetMethod("Run", BindingFlags.Public | BindingFlags.Static)!;
                    // Entry.Run receives a fresh 8 MiB memory, the disc path and the title.
                    // Unwrapping TargetInvocationException rethrows the game's own exception with
                    // its stack intact.
                    try { entry.Invoke(null, new object?[] { new PSMemory(8u * 1024 * 1024), cd, "Nightmare Creatures Recompilation v0.1.0" }); }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                }
                catch (Exception e) { failure = e; }
            },
            // Warping scenery with Max Draw Distance can enter generated
            // decoder stages too deeply for the default 1 MiB host stack.
            64 * 1024 * 1024)
            {
                Name = "nightmare-launcher"
            };
            worker.Start();
            // The Runtime.Run callback blocks until the worker ends. Any exception the worker
            // caught is then rethrown here with its original stack.
            worker.Join();
            if (failure is not null)
            {
                // Propagate unexpected failures to the runtime for reporting,
                // but never turn a user-requested restart into a bug dialog.
                if (failure is not HardResetSignal) resultCode = 1;
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        });
        return resultCode;
    }
}
