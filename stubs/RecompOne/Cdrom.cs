// Stand-in for RecompOne's CD-ROM: reads a .cue with its .bin files, a plain .iso, or a .chd (through
// Debian's chdman, into a temporary cue/bin), and finds files in its ISO 9660 file system.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using RecompOne.Runtime.Memory;

namespace RecompOne.Runtime.Cdrom;

public enum DiscTrackKind
{
    Data,
    Audio
}

/// <summary>A track; the default value, Number 0, stands for no track.</summary>
public readonly record struct DiscTrack(int Number, DiscTrackKind Kind, int StartLba, int PregapLba);

public sealed class DiscFs : IDisposable
{
    /// <summary>A run of sectors of one size in one image file, from a byte offset.</summary>
    private sealed record Extent(FileStream File, long Offset, int FirstLba, int Count, int SectorSize);

    private readonly List<Extent> extents = [];
    private readonly List<DiscTrack> tracks = [];
    private string? temporary;

    public IReadOnlyList<DiscTrack> Tracks => tracks;
    public int LeadoutLba { get; private set; }

    private DiscFs() { }

    public static DiscFs Open(string path)
    {
        var disc = new DiscFs();
        try
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".cue": disc.ReadCue(path); break;
                case ".chd": disc.ReadChd(path); break;
                default:
                    var file = File.OpenRead(path);
                    int size = file.Length % 2352 == 0 && file.Length % 2048 != 0 ? 2352 : 2048;
                    disc.Add(file, [new CueTrack(1, DiscTrackKind.Data, size) { Start = 0 }]);
                    break;
            }
            return disc;
        }
        catch
        {
            disc.Dispose();
            throw;
        }
    }

    private void ReadChd(string path)
    {
        temporary = Directory.CreateTempSubdirectory("recompone-chd-").FullName;
        var cue = Path.Combine(temporary, "disc.cue");
        var start = new ProcessStartInfo("chdman", ["extractcd", "-i", Path.GetFullPath(path), "-o", cue, "-ob", Path.Combine(temporary, "disc.bin")])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start) ?? throw new IOException("chdman could not be started");
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException("chdman failed: " + error.Result.Trim());
        ReadCue(cue);
    }

    /// <summary>A cue TRACK with its INDEX 00 and 01 positions in its file, in sectors.</summary>
    private sealed record CueTrack(int Number, DiscTrackKind Kind, int SectorSize)
    {
        public int Pregap = -1, Start;
        public int First => Pregap < 0 ? Start : Pregap;
    }

    private static int Msf(string text)
    {
        var parts = text.Split(':').Select(int.Parse).ToArray();
        return (parts[0] * 60 + parts[1]) * 75 + parts[2];
    }

    private void ReadCue(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        FileStream? file = null;
        var pending = new List<CueTrack>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            var match = Regex.Match(line, "^FILE\\s+\"?(.+?)\"?\\s+\\w+$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                if (file is not null) Add(file, pending);
                pending = [];
                file = File.OpenRead(Path.Combine(folder, match.Groups[1].Value));
                continue;
            }
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3) continue;
            if (words[0].Equals("TRACK", StringComparison.OrdinalIgnoreCase))
            {
                var mode = words[2].ToUpperInvariant();
                pending.Add(new CueTrack(int.Parse(words[1]), mode == "AUDIO" ? DiscTrackKind.Audio : DiscTrackKind.Data, mode.EndsWith("/2048") ? 2048 : 2352));
            }
            else if (words[0].Equals("INDEX", StringComparison.OrdinalIgnoreCase) && pending.Count > 0)
            {
                if (int.Parse(words[1]) == 0) pending[^1].Pregap = Msf(words[2]);
                else if (int.Parse(words[1]) == 1) pending[^1].Start = Msf(words[2]);
            }
        }
        if (file is null) throw new InvalidDataException("The cue sheet names no image file");
        Add(file, pending);
    }

    /// <summary>
    /// Appends one image file. Its tracks' positions are relative to the file's start, and each track
    /// runs to the next one's first index, or to the file's end, in its own sector size.
    /// </summary>
    private void Add(FileStream file, List<CueTrack> fileTracks)
    {
        int first = LeadoutLba;
        long offset = fileTracks.Count == 0 ? 0 : (long)fileTracks[0].First * fileTracks[0].SectorSize;
        for (int i = 0; i < fileTracks.Count; i++)
        {
            var track = fileTracks[i];
            int count = i + 1 < fileTracks.Count ? fileTracks[i + 1].First - track.First
                : (int)((file.Length - offset) / track.SectorSize);
            extents.Add(new Extent(file, offset, first + track.First, count, track.SectorSize));
            tracks.Add(new DiscTrack(track.Number, track.Kind, first + track.Start, first + track.First));
            offset += (long)count * track.SectorSize;
            LeadoutLba = first + track.First + count;
        }
    }

    private Extent Find(int lba) =>
        extents.FirstOrDefault(e => lba >= e.FirstLba && lba < e.FirstLba + e.Count)
        ?? throw new IOException($"Sector {lba} is past the end of the disc");

    /// <summary>The whole 2352-byte sector; a 2048-byte image's data is placed after the 24-byte header.</summary>
    public byte[] ReadRawSector(int lba)
    {
        var extent = Find(lba);
        var sector = new byte[2352];
        lock (extent.File)
        {
            extent.File.Position = extent.Offset + (long)(lba - extent.FirstLba) * extent.SectorSize;
            extent.File.ReadExactly(sector, extent.SectorSize == 2048 ? 24 : 0, extent.SectorSize);
        }
        return sector;
    }

    private byte[] ReadData(int lba, int length)
    {
        var data = new byte[length];
        for (int done = 0; done < length; done += 2048, lba++)
        {
            // Mode 1 data follows the 16-byte sync and header; mode 2 form 1 adds an 8-byte subheader.
            var sector = ReadRawSector(lba);
            int offset = Find(lba).SectorSize == 2352 && sector[15] == 1 ? 16 : 24;
            Array.Copy(sector, offset, data, done, Math.Min(2048, length - done));
        }
        return data;
    }

    /// <summary>Finds a file by its ISO 9660 path; the ";1" version suffix and letter case are ignored.</summary>
    public bool Locate(string file, out int lba, out int size)
    {
        var descriptor = ReadData(16, 2048);
        if (Encoding.ASCII.GetString(descriptor, 1, 5) != "CD001") throw new InvalidDataException("No ISO 9660 file system");
        lba = BitConverter.ToInt32(descriptor, 156 + 2);
        size = BitConverter.ToInt32(descriptor, 156 + 10);
        var parts = file.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var directory = ReadData(lba, size);
            bool found = false;
            for (int at = 0; at < directory.Length;)
            {
                int length = directory[at];
                if (length == 0) { at = (at / 2048 + 1) * 2048; continue; }
                var name = Encoding.ASCII.GetString(directory, at + 33, directory[at + 32]).Split(';')[0];
                if (name.Equals(part.Split(';')[0], StringComparison.OrdinalIgnoreCase))
                {
                    lba = BitConverter.ToInt32(directory, at + 2);
                    size = BitConverter.ToInt32(directory, at + 10);
                    found = true;
                    break;
                }
                at += length;
            }
            if (!found) { lba = size = 0; return false; }
        }
        return true;
    }

    internal byte[] ReadFile(string file) =>
        Locate(file, out var lba, out var size) ? ReadData(lba, size) : throw new FileNotFoundException("Not on the disc: " + file);

    public void Dispose()
    {
        foreach (var extent in extents) extent.File.Dispose();
        if (temporary is not null) Directory.Delete(temporary, true);
    }
}

/// <summary>The CD drive: the play state the game sets, and raw sector reads.</summary>
public sealed class CdController
{
    private bool _playing;
    private int _seekLba;
    public DiscFs Fs { get; }
    public CdController(DiscFs fs, IMemory memory) => Fs = fs;
    public byte[] ReadRawSector(int lba) => Fs.ReadRawSector(lba);
}
