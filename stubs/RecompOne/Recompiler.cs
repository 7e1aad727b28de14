// Stand-in for RecompOne's recompiler. It lifts no MIPS code: the boot file's text becomes Entry.cs and
// each overlay file's text becomes <overlay name>.cs, so a disc whose programs are C# source in the
// lifter's form builds. The config loader and SYSTEM.CNF reader do their real work.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RecompOne.Recompiler.Config;
using RecompOne.Runtime.Cdrom;

namespace RecompOne.Recompiler.Config
{
    public sealed class OverlayConfig
    {
        public string Name { get; set; } = "";
        public string File { get; set; } = "";
    }

    public sealed class RecompConfig
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Cue { get; set; } = "";
        public List<OverlayConfig> Overlays { get; set; } = [];
    }

    public static class ConfigLoader
    {
        public static RecompConfig Load(string path) =>
            JsonSerializer.Deserialize<RecompConfig>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Empty recompiler config " + path);
    }
}

namespace RecompOne.Recompiler.Psx
{
    public sealed record SystemCfg(string BootExe)
    {
        /// <summary>Reads SYSTEM.CNF's BOOT line, e.g. "BOOT = cdrom:\SLUS_005.82;1" gives SLUS_005.82.</summary>
        public static SystemCfg Parse(DiscFs disc)
        {
            var text = Encoding.ASCII.GetString(disc.ReadFile("SYSTEM.CNF"));
            var match = Regex.Match(text, @"^\s*BOOT\s*=\s*cdrom0?:\\?([^;\r\n]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!match.Success) throw new InvalidDataException("SYSTEM.CNF has no BOOT line");
            return new SystemCfg(match.Groups[1].Value.Trim().Split('\\').Last());
        }
    }
}

namespace RecompOne.Recompiler.CodeGen
{
    public static class OverlayWriter
    {
        public static void Write(RecompConfig config, DiscFs disc, string directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "Entry.cs"), disc.ReadFile(Psx.SystemCfg.Parse(disc).BootExe));
            foreach (var overlay in config.Overlays)
                File.WriteAllBytes(Path.Combine(directory, overlay.Name + ".cs"), disc.ReadFile(overlay.File));
        }
    }
}
