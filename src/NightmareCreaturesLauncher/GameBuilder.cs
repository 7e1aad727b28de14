/*
 * Turns a chosen disc image into a compiled game assembly. Validate opens the disc, checks the
 * boot executable named by its system config, and confirms that the boot file and each overlay
 * listed in the bundled config exist with nonzero size. Build runs Validate, then compares a
 * SHA-256 stamp of the disc folder, BIOS, assets and tool assemblies with the stamp stored in the
 * cache, and returns the cached DLL bytes on a match. Otherwise it recompiles into a scratch
 * folder, patches and compiles the sources with Roslyn, saves the DLL and stamp, and deletes the
 * scratch folder.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using RecompOne.Recompiler.Config;
using RecompOne.Recompiler.CodeGen;
using RecompOne.Runtime;
using RecompOne.Runtime.Cdrom;

namespace NightmareCreaturesLauncher;

static class GameBuilder
{
    /// <summary>
    /// Returns null when the disc is usable, otherwise a message for the user; any exception while
    /// reading the disc or config is turned into a message instead of propagating.
    /// </summary>
    public static string? Validate(string path)
    {
        try
        {
            using var disc = DiscFs.Open(path);
            var boot = RecompOne.Recompiler.Psx.SystemCfg.Parse(disc).BootExe;
            if (!boot.Equals("SLUS_005.82", StringComparison.OrdinalIgnoreCase))
                return "Please select Nightmare Creatures (USA). Found " + boot + "; expected SLUS_005.82.";

            var cfg = ConfigLoader.Load(Path.Combine(AppContext.BaseDirectory, "assets/config.json"));
            // Overlay entries with a null or empty file name are skipped, so only named files are
            // checked.
            foreach (var file in new[] { boot }.Concat(cfg.Overlays.Select(o => o.File)).Where(f => !string.IsNullOrEmpty(f)))
                if (!disc.Locate(file, out _, out var size) || size == 0) return "Disc is missing " + file;
            return null;
        }
        catch (Exception ex) { return "Cannot read this disc: " + ex.Message; }
    }

    static string Stamp(string disc, string bios)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each value ends with a newline so adjacent values cannot run together, e.g. "ab" then
        // "c" hashes differently from "a" then "bc".
        void Add(string s) => h.AppendData(Encoding.UTF8.GetBytes(s + "\n"));
        Add(Path.GetFullPath(disc)); Add(bios);
        // Image files beside the disc are sorted so enumeration order cannot change the hash; only
        // their name, length and write time are hashed, not their contents.
        foreach (var f in Directory.EnumerateFiles(Path.GetDirectoryName(Path.GetFullPath(disc))!).Order())
            if (new[] { ".cue", ".bin", ".chd", ".iso", ".img" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
            {
                var i = new FileInfo(f); Add(i.FullName); Add(i.Length.ToString()); Add(i.LastWriteTimeUtc.Ticks.ToString());
            }
        // Asset files are hashed by path relative to the app folder plus full contents.
        foreach (var f in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "assets"), "*", SearchOption.AllDirectories).Order())
        { Add(Path.GetRelativePath(AppContext.BaseDirectory, f)); h.AppendData(File.ReadAllBytes(f)); }
        h.AppendData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "GameTemplate/Stubs.cs")));
        // Compiler inputs: a new version of any of these invalidates the cache.
        foreach (var a in new[] { typeof(GameBuilder).Assembly, typeof(Runtime).Assembly, typeof(OverlayWriter).Assembly })
            Add(a.ManifestModule.ModuleVersionId.ToString());
        // BIOS contents count only when the file exists; otherwise only its path, added above,
        // affects the stamp.
        if (File.Exists(bios)) h.AppendData(SHA256.HashData(File.ReadAllBytes(bios)));
        return Convert.ToHexString(h.GetHashAndReset());
    }

    public static byte[] Build(string disc, string bios, string cache, Action<string> status, bool force = false)
    {
        var invalid = Validate(disc); if (invalid is not null) throw new InvalidDataException(invalid);
        Directory.CreateDirectory(cache);
        var stamp = Stamp(disc, bios);
        var dll = Path.Combine(cache, "NightmareCreatures.dll"); var marker = Path.Combine(cache, "stamp");
        // The cache is reused only when both files exist and the stored stamp matches exactly;
        // force always rebuilds.
        if (!force && File.Exists(dll) && File.Exists(marker) && File.ReadAllText(marker) == stamp)
        { status("Ready: using cached build"); Console.WriteLine("[launcher] cache hit"); return File.ReadAllBytes(dll); }

        // A uniquely named scratch folder keeps separate builds apart; the finally block removes
        // it whether or not the build succeeds.
        var work = Path.Combine(cache, "build-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
        try
        {
            status("Recompiling your disc");
            var cfg = ConfigLoader.Load(Path.Combine(AppContext.BaseDirectory, "assets/config.json"));
            cfg.Cue = disc;
            using (var d = DiscFs.Open(disc)) OverlayWriter.Write(cfg, d, work);

            status("Applying game fixes");
            SourcePatcher.Apply(work);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "GameTemplate/Stubs.cs"), Path.Combine(work, "Stubs.cs"), true);

            status("Building the game");
            // The emitted sources need the latest language level and these global usings.
            var parse = CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Preview);
            var trees = Directory.GetFiles(work, "*.cs").Select(p => CSharpSyntaxTree.ParseText(File.ReadAllText(p), parse, p)).ToList();
            trees.Add(CSharpSyntaxTree.ParseText("global using System; global using System.Collections.Generic; global using System.IO; global using System.Linq; global using System.Threading; global using System.Threading.Tasks;", parse));
            // References combine the runtime's trusted platform assemblies with every loaded
            // assembly that has a file on disk, with duplicates and missing paths dropped.
            var refs = (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "").Split(Path.PathSeparator)
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)).Select(a => a.Location))
                .Where(File.Exists).Distinct().Select(p => MetadataReference.CreateFromFile(p)).ToArray();
            // The suppressed warnings cover unused labels, variables and local functions and
            // unreachable code; unsafe code is allowed.
            var opts = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, false, optimizationLevel: OptimizationLevel.Release,
                allowUnsafe: true, specificDiagnosticOptions: new Dictionary<string, ReportDiagnostic>
                { ["CS0164"] = ReportDiagnostic.Suppress, ["CS0219"] = ReportDiagnostic.Suppress, ["CS0162"] = ReportDiagnostic.Suppress, ["CS0168"] = ReportDiagnostic.Suppress, ["CS8321"] = ReportDiagnostic.Suppress });
            using var ms = new MemoryStream();
            var result = CSharpCompilation.Create("NightmareCreatures", trees, refs, opts).Emit(ms);
            // The exception message holds at most the first 30 errors.
            if (!result.Success) throw new InvalidOperationException(string.Join("\n", result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(30)));
            var bytes = ms.ToArray();
            // Each file is written to a temporary name and then moved over the old one; the stamp
            // is written last, so a build interrupted after the DLL leaves an outdated stamp and
            // triggers a rebuild next time.
            File.WriteAllBytes(dll + ".tmp", bytes); File.Move(dll + ".tmp", dll, true);
            File.WriteAllText(marker + ".tmp", stamp); File.Move(marker + ".tmp", marker, true);
            status("Ready"); Console.WriteLine($"[launcher] built {bytes.Length:N0} bytes");
            return bytes;
        }
        finally { Directory.Delete(work, true); }
    }
}
