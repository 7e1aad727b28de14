/*
 * End-to-end tests for the Nightmare Creatures launcher against a generated test disc. Some tests
 * start the launcher as a separate process with its user folder redirected, and others call
 * GameBuilder, SourcePatcher and CddaPlayback directly. The audio tests read XaAudio's static
 * queue, which lives for the whole process, so they wait for it to drain before each check.
 */
using System.Diagnostics;
using System.Reflection;
using NightmareCreaturesLauncher;
using RecompOne.Runtime;
using RecompOne.Runtime.Cdrom;
using RecompOne.Runtime.Memory;
using Xunit;

namespace NightmareCreatures.Tests;

/// <summary>
/// Each test makes its own TestFolder and writes a fresh disc into it, so runs share no files.
/// </summary>
public class DiscTests
{
    /// <summary>Runs the launcher as a user would, with its user folder under home.</summary>
    internal static (int Code, string Output) Launcher(string home, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NightmareCreatures.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = home;
        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and block the child. The returned text is stdout followed by stderr.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void BuildOnlyCompilesTheDiscThenHitsTheCache()
    {
        using var folder = new TestFolder();
        var cue = TestDisc.Write(folder.Path);
        var (code, output) = Launcher(folder.Path, "--build-only", cue);
        Assert.True(code == 0, output);
        Assert.Contains("[launcher] built", output);
        // The built game lands under home/NightmareCreatures/game, because XDG_DATA_HOME was set
        // to the folder.
        var game = Path.Combine(folder.Path, "NightmareCreatures", "game");
        Assert.True(File.Exists(Path.Combine(game, "NightmareCreatures.dll")) && File.Exists(Path.Combine(game, "stamp")));
        // A second identical run must reuse the stamp and the dll, while --rebuild forces a fresh
        // build.
        Assert.Contains("[launcher] cache hit", Launcher(folder.Path, "--build-only", cue).Output);
        Assert.Contains("[launcher] built", Launcher(folder.Path, "--build-only", cue, "--rebuild").Output);
    }

    [Fact]
    public void BuiltGameRunsItsEntry()
    {
        using var folder = new TestFolder();
        var cue = TestDisc.Write(folder.Path);
        var statuses = new List<string>();
        var bytes = GameBuilder.Build(cue, "", folder["game"], statuses.Add);
        // The status callback must see these four stages in exactly this order.
        Assert.Equal(["Recompiling your disc", "Applying game fixes", "Building the game", "Ready"], statuses);
        var entry = Assembly.Load(bytes).GetType("Recompiled.Entry")!.GetMethod("Run")!;
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // Run takes memory, the cue path and a title. Console.Out is restored in finally so a
        // throwing entry does not leave later tests writing into the StringWriter.
        try { entry.Invoke(null, [new PSMemory(8u * 1024 * 1024), cue, "test"]); }
        finally { Console.SetOut(console); }
        Assert.Contains("[game] test ran from NC.cue", output.ToString());
    }

    [Fact]
    public void PatchOnlyInjectsTheHooks()
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder["Entry.cs"], TestDisc.Entry);
        using (var disc = DiscFs.Open(TestDisc.Write(folder.Path)))
            RecompOne.Recompiler.CodeGen.OverlayWriter.Write(RecompOne.Recompiler.Config.ConfigLoader.Load(
                Path.Combine(AppContext.BaseDirectory, "assets/config.json")), disc, folder["lift"]);
        var (code, output) = Launcher(folder.Path, "--patch-only", folder["lift"]);
        Assert.True(code == 0, output);
        Assert.Contains("using var musicPlayback = new global::CddaPlayback(cd);", File.ReadAllText(folder["lift/Entry.cs"]));
        var psx2 = File.ReadAllText(folder["lift/psx2.cs"]);
        Assert.Contains("DrawDistanceHack.AllocatePacketBuffer(mem, c.S0, quad: false)", psx2);
        Assert.Contains("DrawDistanceHack.AllocatePacketBuffer(mem, c.S0, quad: true)", psx2);
        Assert.Contains("NightmareCreatures.OrderingTableHack.BeforeClear(c, mem);", psx2);
        Assert.Contains("NightmareCreatures.OrderingTableHack.DepthIndex(c.V0, nativeOrderingBase)", psx2);
        Assert.Contains("if ((c.V0 & 0x7FFu) == 0u) System.Threading.Thread.Sleep(2);", File.ReadAllText(folder["lift/stream1.cs"]));
    }

    [Fact]
    public void ChangedLiftFailsTheBuildWithoutACache()
    {
        using var folder = new TestFolder();
        // Changing one expected line in PSX2 must make the build refuse the lift. The message
        // starts with the unmatched line, and the game folder must stay empty.
        var cue = TestDisc.Write(folder.Path, psx2: TestDisc.Psx2.Replace("c.S0 = c.S0 + 0x28u;", "c.S0 = c.S0 + 0x30u;"));
        var error = Assert.Throws<InvalidDataException>(() => GameBuilder.Build(cue, "", folder["game"], _ => { }));
        Assert.StartsWith("Lift changed:         c.S0 = c.S0 + 0x28u;", error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(folder["game"]));

        // Renaming the function the patcher looks for checks the other failure, a function that
        // cannot be found. SourcePatcher is called directly on a hand-built lift folder.
        var missing = TestDisc.Psx2.Replace("public static void func_8002AE78(", "public static void func_8002AE79(");
        Directory.CreateDirectory(folder["lift"]);
        File.WriteAllText(folder["lift/Entry.cs"], TestDisc.Entry);
        File.Copy(folder["files/STREAM1.EXE"], folder["lift/stream1.cs"], true);
        File.WriteAllText(folder["lift/psx2.cs"], missing);
        Assert.Equal("Missing lift function func_8002AE78",
            Assert.Throws<InvalidDataException>(() => SourcePatcher.Apply(folder["lift"])).Message);
    }

    [Fact]
    public void ValidateNamesWhatIsWrongWithTheDisc()
    {
        using var folder = new TestFolder();
        // Each case gets its own subfolder so the discs do not overwrite each other. A good disc
        // gives null, and each bad one gives the message the picker would show.
        Assert.Null(GameBuilder.Validate(TestDisc.Write(Directory.CreateDirectory(folder["good"]).FullName)));
        Assert.Equal("Please select Nightmare Creatures (USA). Found SLES_001.23; expected SLUS_005.82.",
            GameBuilder.Validate(TestDisc.Write(Directory.CreateDirectory(folder["other"]).FullName, boot: "SLES_001.23")));
        Assert.Equal("Disc is missing PSX2.EXE",
            GameBuilder.Validate(TestDisc.Write(Directory.CreateDirectory(folder["partial"]).FullName, withPsx2: false)));
        Assert.StartsWith("Cannot read this disc: ", GameBuilder.Validate(folder["none.cue"]));
    }

    static int[] Queued()
    {
        // Reads XaAudio's private queue by reflection and locks the same object XaAudio locks, so
        // the copy never sees a half-done push.
        var queue = (Queue<int>)typeof(XaAudio).GetField("_frames", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        lock (queue) return queue.ToArray();
    }

    /// <summary>The track sectors in the queue, in order, each counted once.</summary>
    static List<int> QueuedSectors()
    {
        var sectors = new List<int>();
        foreach (var frame in Queued())
            if (sectors.Count == 0 || sectors[^1] != (short)frame) sectors.Add((short)frame);
        return sectors;
    }

    [Fact]
    public void CdMusicStreamsTheAudioTrackAndLoops()
    {
        using var folder = new TestFolder();
        using var disc = DiscFs.Open(TestDisc.Write(folder.Path));
        var track = disc.Tracks.Single(t => t.Kind == DiscTrackKind.Audio);
        using var music = new CddaPlayback(new CdController(disc, new PSMemory(0x1000)));
        while (XaAudio.BufferedSamples > 0) Thread.Sleep(10);

        music.Pump(true, track.StartLba);
        var sectors = QueuedSectors();
        Assert.Equal(Enumerable.Range(sectors[0], sectors.Count), sectors);
        // Playback may begin on sector 0 or 1, but it must then be contiguous.
        Assert.InRange(sectors[0], 0, 1);
        // The last frame carries 587 in its high half, the right sample, and the last sector in
        // its low half.
        Assert.Equal((587 << 16) | sectors[^1], Queued()[^1]);

        while (XaAudio.BufferedSamples > 0) Thread.Sleep(10);
        // Starting two sectors before the end, the sequence 18, 19, 0 shows the read wrapping from
        // the track's last sector back to its first.
        music.Pump(true, track.StartLba + TestDisc.AudioSectors - 2);
        Assert.Equal([18, 19, 0, 1, 2], QueuedSectors().SkipWhile(s => s != 18).Take(5));
    }
}
