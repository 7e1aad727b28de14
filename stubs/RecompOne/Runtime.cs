// Stand-in for RecompOne's runtime: the host loop, the machine parts the project reads (memory, CPU,
// GPU, GTE), the audio device and the key-value view settings. No PlayStation emulation is done here.
using System.Diagnostics;
using System.Text.Json;
using RecompOne.Runtime.Config;
using RecompOne.Runtime.Context;
using RecompOne.Runtime.Host;
using RecompOne.Runtime.Host.Window;
using RecompOne.Runtime.Memory;

namespace RecompOne.Runtime;

/// <summary>Thrown by a game to ask the host to run its callback again.</summary>
public sealed class HardResetSignal : Exception;

public static class Runtime
{
    public static PSMemory? Mem { get; set; }
    public static Gpu? Gpu { get; set; }
    public static CpuContext? Cpu { get; set; }
    /// <summary>Null for a usable disc path, else the message to show.</summary>
    public static Func<string, string?>? DiscValidator { get; set; }
    public static SettingsView View { get; } = SettingsView.Load("view.json");
    public static void SaveView() => View.Save("view.json");

    /// <summary>Opens the host window and renders on this thread while the callback runs on its own.</summary>
    public static void Run(Action callback)
    {
        var window = HostWindow.Open("RecompOne");
        var worker = new Thread(() =>
        {
            while (true)
            {
                try { callback(); break; }
                catch (HardResetSignal) { }
                catch (Exception e) { Console.Error.WriteLine(e); break; }
            }
        }) { Name = "recompone-game", IsBackground = true };
        worker.Start();
        window.Loop(() => !worker.IsAlive);
        // A window closed by the player ends the program, whatever the game thread waits for.
        if (!worker.Join(1000)) Environment.Exit(0);
    }

    public static void Initialize(string title)
    {
        ConfigManager.Load();
        HostWindow.Title = title;
    }

    /// <summary>Shows the disc picker with the validator's message until the saved disc path is usable.</summary>
    public static void WaitForValidDisc()
    {
        while (DiscValidator?.Invoke(ConfigManager.Game.CdPath) is { } message)
        {
            DiscPickerPopup? popup = null;
            GpuJobs.Run(() => { popup = PopupManager.Open<DiscPickerPopup>(); popup.Message = message; });
            while (popup!.IsOpen) Thread.Sleep(16);
        }
    }
}

/// <summary>Key-value settings saved as JSON.</summary>
public sealed class SettingsView
{
    private readonly Dictionary<string, JsonElement> values;
    private SettingsView(Dictionary<string, JsonElement> values) => this.values = values;

    internal static SettingsView Load(string path) => new(File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? [] : []);

    internal void Save(string path)
    {
        lock (values) File.WriteAllText(path, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
    }

    private T Get<T>(string key, T fallback)
    {
        lock (values) return values.TryGetValue(key, out var value) ? value.Deserialize<T>() ?? fallback : fallback;
    }

    private void Set<T>(string key, T value)
    {
        lock (values) values[key] = JsonSerializer.SerializeToElement(value);
    }

    public bool GetBool(string key, bool fallback) => Get(key, fallback);
    public void SetBool(string key, bool value) => Set(key, value);
    public int GetInt(string key, int fallback) => Get(key, fallback);
    public void SetInt(string key, int value) => Set(key, value);
}

/// <summary>The GPU's command FIFO and drawing offset.</summary>
public sealed class Gpu
{
    private readonly uint[] _fifo = new uint[16];
    public uint FifoBase { get; set; }
    public int DrawOffsetX { get; set; }
    public int DrawOffsetY { get; set; }
}

/// <summary>Geometry engine registers; no transformation is computed by this stand-in.</summary>
public static class Gte
{
    private static readonly uint[] Data = new uint[32];
    public static int TransformSerial { get; set; }
    public static void Write(int register, uint value) => Data[register & 31] = value;
    public static void Dpcs(int shift, bool limit) { }
}

/// <summary>
/// The XA/CD audio device: pushed frames queue and the device consumes them at their sample rate.
/// </summary>
public static class XaAudio
{
    private static readonly Queue<int> _frames = new();
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static double played;
    private static int rate = 44100;

    public static int BufferedSamples
    {
        get { lock (_frames) { Drain(); return _frames.Count; } }
    }

    /// <summary>Queues count stereo frames, each packed left in the low half and right in the high half.</summary>
    public static void PushFrames(int[] frames, int count, int sampleRate)
    {
        lock (_frames)
        {
            Drain();
            rate = sampleRate;
            for (int i = 0; i < count; i++) _frames.Enqueue(frames[i]);
        }
    }

    private static void Drain()
    {
        double now = clock.Elapsed.TotalSeconds;
        int due = Math.Min((int)((now - played) * rate), _frames.Count);
        for (int i = 0; i < due; i++) _frames.Dequeue();
        played = _frames.Count == 0 ? now : played + (double)due / rate;
    }
}
