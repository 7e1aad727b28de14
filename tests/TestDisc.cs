/*
 * Builds a two-track test disc together with the lifted C# source placed on it as program files.
 * Write puts SYSTEM.CNF, the boot program text and the overlay texts in a folder and runs
 * genisoimage on it for the data track. It then writes the audio track sample by sample and joins
 * both tracks in a cue sheet. Lift turns a map of function names to statement lines into one
 * static class, and BuildPsx2 fills that map with repeated statement patterns.
 */
using System.Diagnostics;
using System.Text;

namespace NightmareCreatures.Tests;

/// <summary>
/// Writes a small disc: an ISO 9660 data track made by genisoimage whose programs hold a synthetic
/// lift in the lifter's form (every function and anchor count that SourcePatcher expects), and an
/// audio track of known PCM: each frame holds its sector's index in the track on the left and its
/// index in the sector on the right; the pregap's left samples are 0x7FFF.
/// </summary>
static class TestDisc
{
    public const int PregapSectors = 10, AudioSectors = 20;

    /// <summary>
    /// boot names the program that SYSTEM.CNF points to. withPsx2 set to false leaves PSX2.EXE out,
    /// and psx2 replaces its text.
    /// </summary>
    public static string Write(string folder, string boot = "SLUS_005.82", bool withPsx2 = true, string? psx2 = null)
    {
        var files = Directory.CreateDirectory(Path.Combine(folder, "files")).FullName;
        File.WriteAllText(Path.Combine(files, "SYSTEM.CNF"), $"BOOT = cdrom:\\{boot};1\r\nTCB = 4\r\n");
        File.WriteAllText(Path.Combine(files, boot), Entry);
        File.WriteAllText(Path.Combine(files, "STREAM1.EXE"), Stream1);
        if (withPsx2) File.WriteAllText(Path.Combine(files, "PSX2.EXE"), psx2 ?? Psx2);
        // genisoimage must be on the path; the call waits for it to exit so data.bin exists before
        // the cue refers to it.
        using (var iso = Process.Start("genisoimage", ["-quiet", "-o", Path.Combine(folder, "data.bin"), files])!) iso.WaitForExit();
        using (var audio = File.Create(Path.Combine(folder, "audio.bin")))
            for (int sector = -PregapSectors; sector < AudioSectors; sector++)
                for (int frame = 0; frame < 588; frame++)
                {
                    audio.Write(BitConverter.GetBytes((short)(sector < 0 ? 0x7FFF : sector)));
                    audio.Write(BitConverter.GetBytes((short)frame));
                }
        var cue = Path.Combine(folder, "NC.cue");
        // INDEX 01 starts PregapSectors sectors into the file. The value fills the frames field of
        // MM:SS:FF, so it must stay below 75.
        File.WriteAllText(cue, $"""
            FILE "data.bin" BINARY
              TRACK 01 MODE1/2048
                INDEX 01 00:00:00
            FILE "audio.bin" BINARY
              TRACK 02 AUDIO
                INDEX 00 00:00:00
                INDEX 01 00:00:{PregapSectors:D2}
            """);
        return cue;
    }

    const string Usings = "using RecompOne.Runtime.Cdrom;\nusing RecompOne.Runtime.Context;\nusing RecompOne.Runtime.Memory;\n\nnamespace Recompiled;\n\n";

    /// <summary>
    /// Compiled as the boot program: it opens the disc, makes a CdController over it, calls the
    /// psx2 function func_8004302C and prints a line naming the title and disc file.
    /// </summary>
    public const string Entry = Usings + """
        public static class Entry
        {
            public static void Run(PSMemory m, string disc, string title)
            {
                using var fs = DiscFs.Open(disc);
                var c = new CpuContext();
                var cd = new CdController(fs, m);
                Nightmare_Creatures__USA__psx2.func_8004302C(c, m);
                Console.WriteLine("[game] " + title + " ran from " + Path.GetFileName(disc));
            }
        }
        """;

    static string Lift(string overlay, Dictionary<string, List<string>> functions)
    {
        var text = new StringBuilder(Usings + $"public static class Nightmare_Creatures__USA__{overlay}\n{{\n");
        // Every class ends with an empty func_FFFFFFFF after the given functions.
        foreach (var (name, lines) in functions.Append(new("func_FFFFFFFF", [])))
        {
            text.Append("    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]\n");
            // Each body casts IMemory to PSMemory as mem, the name the statement lines use.
            text.Append($"    public static void {name}(CpuContext c, IMemory m)\n    {{\n        var mem = (PSMemory)m;\n");
            foreach (var line in lines) text.Append("        " + line + "\n");
            text.Append("        return;\n    }\n\n");
        }
        return text.Append("}\n").ToString();
    }

    /// <summary>
    /// CdPoll must be declared above Stream1 and Psx2, because static initialisers run in text
    /// order and both of those read it.
    /// </summary>
    static readonly string[] CdPoll = ["c.V0 = c.V0 - 0x1u;", "mem.WriteU32((c.SP + 0x10u), c.V0);", "c.V0 = mem.ReadU32((c.SP + 0x10u));"];

    static readonly string Stream1 = Lift("stream1", new() { ["func_8001B204"] = [.. CdPoll] });

    public static readonly string Psx2 = BuildPsx2();

    static string BuildPsx2()
    {
        var f = new Dictionary<string, List<string>>();
        // Returns the function's list, creating it on first use, so later loops append to bodies
        // already started.
        List<string> At(string name) => f.TryGetValue("func_" + name, out var l) ? l : f["func_" + name] = [];
        At("8007411C").AddRange(CdPoll);
        At("8004302C").AddRange(["func_80043070(c, m);", "func_800434FC(c, m);"]);
        // These get empty bodies so that the calls made to them from other functions resolve.
        foreach (var name in new[] { "80043070", "800434FC", "80062424", "800624B0", "80077C48", "8002AE78", "80076358", "80027288", "800273F0" }) At(name);
        At("800271B8").Add("c.V0 = c.A0;");
        for (int i = 0; i < 3; i++) At("8001F5E0_psx2").Add("Nightmare_Creatures__USA__psx2.func_80062424(c, m);");
        for (int i = 0; i < 6; i++) At("8001F4EC").Add("Nightmare_Creatures__USA__psx2.func_800624B0(c, m);");
        At("80024A78").AddRange(["if (c.S0 < 0x00000380u) c.V0 = 1u;", "if (c.S0 < 0x00000300u) c.V0 = 1u;"]);
        foreach (var name in new[] { "8001E1E8", "800207F8", "80022004", "80022B10", "80023604" })
            At(name).AddRange(["c.V0 = (int)c.S1 < 896 ? 1u : 0u;", "c.V1 = (int)c.S1 < 768 ? 1u : 0u;"]);
        foreach (var (name, count) in new Dictionary<string, int>
        {
            ["8001FCE8_psx2"] = 4, ["80020144"] = 4, ["800207F8"] = 6, ["80022004"] = 2, ["80022B10"] = 2, ["80023604"] = 2,
            ["8002755C"] = 1, ["80027764"] = 1, ["80027954"] = 1, ["80027B90"] = 1, ["80028340"] = 2, ["8002A674"] = 1,
            ["8002D248"] = 1, ["80031F1C"] = 3, ["8003B5D8"] = 1, ["8003BB14"] = 1, ["800596D4"] = 1, ["80059B70"] = 2,
            ["8005A3B4"] = 2, ["8005E680"] = 2, ["8005F014"] = 2, ["8005F630"] = 2, ["8005FA8C"] = 2, ["800608C8"] = 3,
        })
            for (int i = 0; i < count; i++) At(name).Add(i % 2 == 0 ? "c.V1 = c.V0 & 0x07FFu;" : "c.V1 = c.V0 & 0x1FFCu;");
        foreach (var (name, count) in new Dictionary<string, int>
        {
            ["8001E1E8"] = 8, ["800207F8"] = 4, ["80022004"] = 7, ["80022B10"] = 7, ["80023604"] = 7, ["80027DA4"] = 1,
            ["80028A70"] = 1, ["80028C58"] = 1, ["8003186C"] = 1, ["8003B5D8"] = 1, ["8005E680"] = 1, ["8005FA8C"] = 1,
        })
        {
            // Each count repeats a four-line group that reads the word at 0x80090000 - 0xEF8 into
            // T0 and feeds it to Gte.Write and Dpcs. Two functions also get one group using T1.
            for (int i = 0; i < count; i++)
                At(name).AddRange(["c.T0 = 0x80090000u;", "c.T0 = mem.ReadU32((c.T0 - 0xEF8u));",
                    "RecompOne.Runtime.Gte.Write(8, c.T0);", "RecompOne.Runtime.Gte.Dpcs(12, false);"]);
            if (name is "8005E680" or "8005FA8C") At(name).AddRange(["RecompOne.Runtime.Gte.Write(8, c.T1);", "RecompOne.Runtime.Gte.Dpcs(12, false);"]);
        }
        At("8002755C").Add("c.S0 = c.S0 + 0x20u;");
        At("80027954").Add("c.S0 = c.S0 + 0x28u;");
        At("80027764").Add("c.S3 = c.S3 + 0x14u;");
        At("80027B90").Add("c.S3 = c.S3 + 0x18u;");
        return Lift("psx2", f);
    }
}
