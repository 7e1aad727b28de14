using System.Text.Json;
using System.Text.RegularExpressions;

namespace NightmareCreaturesLauncher;

/// <summary>
/// Applies the small manifest-backed source deltas to the freshly lifted stream1 and psx2 PlayStation
/// core. The lifter output remains the game-logic source of truth.
/// </summary>
internal static class SourcePatcher
{
  /// <summary>One complete replacement in a function selected from the manifest.</summary>
  /// <param name="Function">Selected lifted function, or empty for whole-file rules.</param>
  /// <param name="Old">Exact text expected once (or Count times) in the scope.</param>
  /// <param name="New">Replacement text.</param>
  /// <param name="Count">Expected number of <c>Old</c> matches.</param>
  /// <param name="Lines">Anchor Old at line start/end.</param>
  private sealed record Rule(string Function, string Old, string New, int Count, bool Lines);

  /// <summary>
  /// Every patch goes through this count check, so a lift that adds, drops or duplicates an anchor
  /// throws instead of being patched in the wrong place.
  /// </summary>
  private static string Replace(string body, string old, string replacement, int expected, bool lines = false)
  {
    // In line mode, Old has to fill whole lines. Every other character in Old is escaped, so it
    // matches literally.
    var pattern = lines ? "(?m)^" + Regex.Escape(old) + "$" : Regex.Escape(old);
    var re = new Regex(pattern);
    var n = re.Matches(body).Count;
    if (n != expected) throw new InvalidDataException($"Lift changed: {old} ({n}, expected {expected}). Cache was not saved.");
    // A MatchEvaluator inserts the replacement as-is, so a '$' in patch text is never read as a
    // group substitution.
    return re.Replace(body, _ => replacement);
  }

  private static string Function(string source, string name, Func<string, string> patch)
  {
    // The "(" after the name keeps func_8001 from matching func_80010000. Only the first
    // definition with this exact indentation is found.
    var start = source.IndexOf("    public static void " + name + "(", StringComparison.Ordinal);
    if (start < 0) throw new InvalidDataException("Missing lift function " + name);
    // The slice ends at the next method's attribute. A function that is last in the file has no
    // boundary and throws here.
    var end = source.IndexOf("    [System.Runtime.CompilerServices.MethodImpl", start, StringComparison.Ordinal);
    if (end < 0) throw new InvalidDataException("Missing function boundary " + name);
    return source[..start] + patch(source[start..end]) + source[end..];
  }

  /// <summary>Insert a launcher hook after a selected function's prologue, or before its return.</summary>
  /// <param name="body">Single lifted function body.</param>
  /// <param name="call">Hook statement to inject.</param>
  private static string Inject(string body, string call, bool atEnd = false)
  {
    // Each anchor must occur exactly once. A function with two "return;" lines can't take an end
    // hook.
    var anchor = atEnd ? "        return;\n" : "        var mem = (PSMemory)m;\n";
    var replacement = atEnd ? call + "\n" + anchor : anchor + call + "\n";
    return Replace(body, anchor, replacement, 1);
  }

  /// <summary>Apply all expected deltas.</summary>
  /// <param name="dir">Generated core directory.</param>
  public static void Apply(string dir)
  {
    // Give the CD read poll back CPU time.
    foreach (var (serial, name) in new[] { ("stream1", "func_8001B204"), ("psx2", "func_8007411C") })
    {
      var path = Path.Combine(dir, serial + ".cs");
      var file = File.ReadAllText(path);
      // This adds a 2 ms sleep once every 2048 decrements of the countdown. A 0x10000 count sleeps
      // 32 times, about 64 ms.
      file = Function(file, name, body => Replace(body,
        "        c.V0 = c.V0 - 0x1u;\n        mem.WriteU32((c.SP + 0x10u), c.V0);\n        c.V0 = mem.ReadU32((c.SP + 0x10u));",
        "        c.V0 = c.V0 - 0x1u;\n        mem.WriteU32((c.SP + 0x10u), c.V0);\n        if ((c.V0 & 0x7FFu) == 0u) System.Threading.Thread.Sleep(2);\n        c.V0 = mem.ReadU32((c.SP + 0x10u));",
        1));
      // psx2.cs is written here and read back below, so this sleep patch survives into the later
      // passes.
      File.WriteAllText(path, file);
    }

    var source = Path.Combine(dir, "psx2.cs");
    var text = File.ReadAllText(source);
    var assets = Path.Combine(AppContext.BaseDirectory, "assets");
    // The lookup loop is replaced wholesale by the repaired body shipped in the assets.
    const string lookupMarker = "    [System.Runtime.CompilerServices.MethodImpl";

    var lookupLift = File.ReadAllText(Path.Combine(assets, "lookup-repair.txt"));
    // The repair file carries the next method's attribute, but the body slice ends just before
    // that attribute. Without this trim the attribute would appear twice.
    lookupLift = lookupLift[..lookupLift.LastIndexOf(lookupMarker, StringComparison.Ordinal)];
    text = Function(text, "func_8004302C", body =>
    {
      // These two calls must still be in the lift before the lifted body is thrown away for the
      // shipped one.
      if (!body.Contains("func_80043070(c, m);") || !body.Contains("func_800434FC(c, m);")) throw new InvalidDataException("Lookup-loop lift changed");
      return lookupLift;
    });

    // Property matching ignores case. A rule with no Count expects zero matches, so it only
    // asserts that Old is absent.
    var rules = JsonSerializer.Deserialize<Rule[]>(File.ReadAllText(Path.Combine(assets, "patches.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    // Rules run in manifest order, and each sees the output of the ones before it. An empty
    // Function applies to the whole file.
    foreach (var manifestRule in rules)
      text = string.IsNullOrEmpty(manifestRule.Function)
        ? Replace(text, manifestRule.Old, manifestRule.New, manifestRule.Count, manifestRule.Lines)
        : Function(text, manifestRule.Function, body => Replace(body, manifestRule.Old, manifestRule.New, manifestRule.Count, manifestRule.Lines));

    var fogReads = 0;
    // The load and the read must share one register and one indent. This match must run before the
    // fog-threshold pass, whose pattern looks for the AdjustFogStart text written here.
    text = Regex.Replace(text,
      @"(?m)^(?<indent> +)c\.(?<reg>\w+) = 0x80090000u;\n\k<indent>c\.\k<reg> = mem\.ReadU32\(\(c\.\k<reg> - 0xEF8u\)\);$",
      match =>
      {
        fogReads++;
        var indent = match.Groups["indent"].Value;
        var register = match.Groups["reg"].Value;
        return $"{indent}c.{register} = 0x80090000u;\n{indent}c.{register} = NightmareCreatures.DrawDistanceHack.AdjustFogStart(mem.ReadU32((c.{register} - 0xEF8u)));";
      });
    // Forty is the total across the whole file, not per function.
    if (fogReads != 40) throw new InvalidDataException($"Changed fog reads: {fogReads}/40");

    // The first two of the three packet allocations take host packet buffers: a triangle one, then a quad one.
    const string packetAllocator = "Nightmare_Creatures__USA__psx2.func_80062424(c, m)";
    text = Function(text, "func_8001F5E0_psx2", body =>
    {
      // The count is checked before editing, so the two single replaces below hit the original
      // first and second calls. The third call stays lifted.
      if (Regex.Matches(body, Regex.Escape("        " + packetAllocator + ";")).Count != 3) throw new InvalidDataException("Changed packet allocator");
      var worldAllocator = Regex.Escape("        " + packetAllocator + ";");
      body = new Regex(worldAllocator).Replace(body,
        "        c.V0 = NightmareCreatures.DrawDistanceHack.AllocatePacketBuffer(mem, c.S0, quad: false);", 1);
      // The first allocation was already rewritten, so this single replace hits the one that was
      // originally second.
      return new Regex(worldAllocator).Replace(body,
        "        c.V0 = NightmareCreatures.DrawDistanceHack.AllocatePacketBuffer(mem, c.S0, quad: true);", 1);
    });

    // Skip the lifted call for host packet buffers.
    text = Function(text, "func_8001F4EC", body =>
    {
      var marker = "        Nightmare_Creatures__USA__psx2.func_800624B0(c, m);";
      // All six release calls get the guard, so host packet buffers never reach the lifted
      // release.
      return Replace(body,
        marker,
        "        if (!NightmareCreatures.DrawDistanceHack.IsPacketBuffer(c.A0))\n            Nightmare_Creatures__USA__psx2.func_800624B0(c, m);",
        6);
    });

    // Quad and triangle pool sizes.
    text = Function(text, "func_80024A78", body => Replace(
      Replace(body, "c.S0 < 0x00000380u", "c.S0 < NightmareCreatures.DrawDistanceHack.MaxQuadItems", 1),
      "c.S0 < 0x00000300u", "c.S0 < NightmareCreatures.DrawDistanceHack.MaxTriangleItems", 1));

    // Geometry caps of the render workers.
    foreach (var functionName in new[] { "8001E1E8", "800207F8", "80022004", "80022B10", "80023604" })
      text = Function(text, "func_" + functionName, body =>
      {
        var n = 0;
        body = Regex.Replace(body, @"(\(int\)c\.\w+ < )(896|768)( \?)", m =>
        {
          n++;
          return m.Groups[1].Value + "NightmareCreatures.DrawDistanceHack." + (m.Groups[2].Value == "896" ? "QuadItemLimit" : "TriangleItemLimit") + m.Groups[3].Value;
        });
        // A worker needs at least one cap. The file-wide check below catches caps in functions not
        // listed here.
        if (n == 0) throw new InvalidDataException("Missing render caps " + functionName);
        return body;
      });
    if (Regex.IsMatch(text, @"< (896|768) \?")) throw new InvalidDataException("Unpatched geometry cap");

    // Trace the render commands before submission.
    text = Function(text, "func_80077C48", body => Inject(body, "        NightmareCreatures.RenderCommandTrace.BeforeSubmit(c, mem);"));

    // View culling planes for the lifted clip section.
    text = Function(text, "func_8002AE78", body =>
      Inject(body, "        using var cullingPlanes = NightmareCreatures.ViewCullingHack.Prepare(mem, c.A0);"));

    // Route the depth masks through the ordering-table hook, with the expected number per function.
    foreach (var (functionName, count) in new Dictionary<string, int>
    {
      ["8001FCE8_psx2"] = 4,
      ["80020144"] = 4,
      ["800207F8"] = 6,
      ["80022004"] = 2,
      ["80022B10"] = 2,
      ["80023604"] = 2,
      ["8002755C"] = 1,
      ["80027764"] = 1,
      ["80027954"] = 1,
      ["80027B90"] = 1,
      ["80028340"] = 2,
      ["8002A674"] = 1,
      ["8002D248"] = 1,
      ["80031F1C"] = 3,
      ["8003B5D8"] = 1,
      ["8003BB14"] = 1,
      ["800596D4"] = 1,
      ["80059B70"] = 2,
      ["8005A3B4"] = 2,
      ["8005E680"] = 2,
      ["8005F014"] = 2,
      ["8005F630"] = 2,
      ["8005FA8C"] = 2,
      ["800608C8"] = 3,
    })
      text = Function(text, "func_" + functionName, body =>
      {
        // Ordering-table base used by this function.
        var indexBase = functionName switch
        {
          "8002755C" or "80027954" or "80027764" or "80027B90" or "80028340" or "8003BB14" => "c.A2",
          "8002A674" => "mem.ReadU32(c.GP + 0x364u)",
          "8003B5D8" => "mem.ReadU32(c.SP + 0x14u)",
          _ => "mem.ReadU32(0x8008F05Cu)",
        };
        // The base is read once at entry, before the body can change A2 or the stack slot. This
        // declaration comes first because the replaced masks use it.
        body = Inject(body, "        uint nativeOrderingBase = " + indexBase + ";");
        var n = 0;
        // 0x1FFC equals 0x7FF × 4, the byte offset of a 4-byte table entry, so it maps to
        // DepthOffset. 0x07FF maps to DepthIndex.
        body = Regex.Replace(body, @"c\.(\w+) = c\.(\w+) & 0x(07FF|1FFC)u;", m =>
        {
          n++;
          return $"c.{m.Groups[1]} = NightmareCreatures.OrderingTableHack.Depth{(m.Groups[3].Value == "07FF" ? "Index" : "Offset")}(c.{m.Groups[2]}, nativeOrderingBase);";
        });
        if (n != count) throw new InvalidDataException($"Changed depth anchors {functionName}: {n}/{count}");
        return body;
      });

    // Ordering-table hooks at clear, pointer reset and submit.
    foreach (var (functionName, call, atEnd) in new[]
    {
      ("80076358", "BeforeClear", false),
      ("800271B8", "ResetPointers", true),
      ("80077C48", "BeforeSubmit", false),
    })
      text = Function(text, "func_" + functionName, body => Inject(body, "        NightmareCreatures.OrderingTableHack." + call + "(c, mem);", atEnd));

    // Fog start and distance-cue factor go through the fog hook.
    foreach (var (functionName, count) in new Dictionary<string, int>
    {
      ["8001E1E8"] = 8,
      ["800207F8"] = 4,
      ["80022004"] = 7,
      ["80022B10"] = 7,
      ["80023604"] = 7,
      ["80027DA4"] = 1,
      ["80028A70"] = 1,
      ["80028C58"] = 1,
      ["8003186C"] = 1,
      ["8003B5D8"] = 1,
      ["8005E680"] = 1,
      ["8005FA8C"] = 1,
    })
      text = Function(text, "func_" + functionName, body =>
      {
        var n = 0;
        // This wraps the DrawDistanceHack read from the earlier pass, so the fog start is adjusted
        // twice, inner call first.
        body = Regex.Replace(body, @"NightmareCreatures.DrawDistanceHack.AdjustFogStart\(mem.ReadU32\(\(c\.\w+ - 0xEF8u\)\)\)", m =>
        {
          n++;
          return "NightmareCreatures.FogHack.AdjustStart(" + m.Value + ")";
        });
        if (n != count) throw new InvalidDataException("Changed fog threshold " + functionName);

        var distanceCue = new Regex(@"RecompOne.Runtime.Gte.Write\(8, (c\.\w+)\);\n        RecompOne.Runtime.Gte.Dpcs\(12, false\);");
        // 8005E680 and 8005FA8C each hold one more cue pair than fog reads. The count limit below
        // leaves that extra pair lifted.
        var expected = count + (functionName is "8005E680" or "8005FA8C" ? 1 : 0);
        if (distanceCue.Matches(body).Count != expected) throw new InvalidDataException("Changed distance cue " + functionName);
        return distanceCue.Replace(body, match =>
          $"NightmareCreatures.FogHack.WriteFactor({match.Groups[1]});\n        NightmareCreatures.FogHack.Dpcs(12, false);", count);
      });

    // Record the model packets' source vertices for fog.
    foreach (var (functionName, step, args) in new[]
    {
      ("8002755C", "c.S0 = c.S0 + 0x20u;", "c.S3, c.S1, c.S2"),
      ("80027954", "c.S0 = c.S0 + 0x28u;", "c.S2, c.S3, c.S4, c.S6 + ((uint)(short)mem.ReadU16(c.S1 + 0x11u) << 3)"),
      ("80027764", "c.S3 = c.S3 + 0x14u;", "c.S2, c.S0, c.S1"),
      ("80027B90", "c.S3 = c.S3 + 0x18u;", "c.S0, c.S1, c.S2, c.S6 + ((uint)(short)mem.ReadU16(c.S4 - 0x4u) << 3)"),
    })
      text = Function(text, "func_" + functionName, body => Replace(body, "        " + step, "        NightmareCreatures.FogHack.RecordModelPacket(mem, c.S5, " + args + ");\n        " + step, 1));

    // Model depth scale per walk.
    foreach (var (functionName, depthScale) in new (string, int)[]
    {
      ("80027288", 4),
      ("800273F0", 16),
    })
      text = Function(text, "func_" + functionName, body => Inject(body, $"        NightmareCreatures.FogHack.SetModelDepthScale({depthScale});"));

    // If any pass above throws, psx2.cs keeps the contents it had after the CD-poll patch.
    File.WriteAllText(source, text);

    // Start CD audio playback alongside the CD controller.
    var entryPath = Path.Combine(dir, "Entry.cs");
    var entry = File.ReadAllText(entryPath);
    // The using declaration keeps the playback alive until the enclosing Entry scope ends.
    entry = Replace(entry,
      "        var cd = new CdController(fs, m);",
      "        var cd = new CdController(fs, m);\n        using var musicPlayback = new global::CddaPlayback(cd);", 1);
    File.WriteAllText(entryPath, entry);
  }
}
