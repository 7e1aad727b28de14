/*
 * Streams CD audio tracks into the XaAudio output by following the CD controller's play state. A
 * background thread reads the controller's non-public playing flag and seek LBA by reflection
 * every 4 ms and passes them to Pump. Pump picks an audio track, then reads raw sectors and pushes
 * their samples until 4096 are buffered. Past the section end it rewinds to the start of the last
 * audio track at or before the feed position.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using RecompOne.Runtime;
using RecompOne.Runtime.Cdrom;

public sealed class CddaPlayback : IDisposable
{
    readonly CdController cd;
    readonly Thread worker;
    readonly FieldInfo playing = typeof(CdController).GetField(
        "_playing",
        BindingFlags.Instance | BindingFlags.NonPublic);
    readonly FieldInfo seek = typeof(CdController).GetField(
        "_seekLba",
        BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// One raw 2352-byte sector holds 588 stereo 16-bit frames, each packed here into one int.
    /// </summary>
    readonly int[] block = new int[588];
    volatile bool exit;
    bool active;
    int start;
    int feed;
    int end;

    public CddaPlayback(CdController cd)
    {
        this.cd = cd;
        worker = new(Run) { IsBackground = true, Name = "nightmare-cdda" };
        worker.Start();
    }

    void Run()
    {
        try
        {
            while (!exit)
            {
                Pump((bool)playing.GetValue(cd)!, (int)seek.GetValue(cd)!);
                Thread.Sleep(4);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[music] CDDA bridge stopped: " + e.Message);
        }
    }

    public void Pump(bool play, int lba)
    {
        if (!play)
        {
            if (active) Console.Error.WriteLine("[music] CDDA stopped");
            active = false;
            return;
        }
        // A new seek target restarts track selection; otherwise feeding continues from feed.
        // Example: seek 1000 with an audio track at 1100 picks it (100 < 225, three seconds at 75
        // sectors per second), so feeding starts at 1100. A track at 1300 is too far away, so the
        // last audio track starting at or before 1000 is used instead.
        if (!active || lba != start)
        {
            start = lba;
            var track = cd.Fs.Tracks.FirstOrDefault(t =>
                t.Kind == DiscTrackKind.Audio && t.StartLba >= lba &&
                t.StartLba - lba < 75 * 3);
            if (track.Number == 0)
                track = cd.Fs.Tracks.LastOrDefault(t =>
                    t.Kind == DiscTrackKind.Audio && t.StartLba <= lba);
            // A Number of 0 means neither search matched, so nothing plays and active stays false
            // until the next poll retries.
            if (track.Number == 0) return;
            feed = Math.Max(lba, track.StartLba);
            var next = cd.Fs.Tracks.FirstOrDefault(t => t.StartLba > track.StartLba);
            end = next.Number == 0 ? cd.Fs.LeadoutLba : next.PregapLba;
            active = true;
            Console.Error.WriteLine(
                $"[music] CDDA started track {track.Number:D2} lba={feed}");
        }
        while (XaAudio.BufferedSamples < 4096 && !exit)
        {
            if (feed >= end)
                feed = cd.Fs.Tracks.Last(t =>
                    t.StartLba <= feed && t.Kind == DiscTrackKind.Audio).StartLba;
            byte[] raw = cd.ReadRawSector(feed++);
            for (int i = 0; i < block.Length; i++)
            {
                int o = i * 4;
                block[i] = raw[o] | (raw[o + 1] << 8) | (raw[o + 2] << 16) |
                    (raw[o + 3] << 24);
            }
            XaAudio.PushFrames(block, block.Length, 44100);
        }
    }

    public void Dispose()
    {
        exit = true;
        worker.Join(1000);
    }
}
