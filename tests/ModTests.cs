/*
 * Tests for the launcher's FrontMods. Verify compiles the mods found in the working mods folder
 * and applies their settings to the static fix switches, and Dispose turns those switches off
 * again. CopyMods fills that folder from the bundled mods before each FrontMods is made.
 */
using NightmareCreaturesLauncher;
using RecompOne.Runtime;
using Xunit;

namespace NightmareCreatures.Tests;

public class ModTests
{
    /// <summary>Copies the bundled mods into the working folder, as Program does into the user folder.</summary>
    static void CopyMods(TestFolder folder, string only = "")
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "mods");
        // An empty value for only combines to the bundled folder itself, so every mod is copied.
        // Otherwise only that mod's subfolder is copied, keeping its relative path.
        foreach (var file in Directory.GetFiles(Path.Combine(bundled, only), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder["mods"], Path.GetRelativePath(bundled, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    [Fact]
    public void VerifyModSettingsLoadsEveryBundledModAndDisposeUnloadsThem()
    {
        using var folder = new TestFolder();
        // With no mods copied yet, Verify must still pass.
        using (var none = new FrontMods()) none.Verify();
        CopyMods(folder);
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured because the settings OK lines are checked below.
        Console.SetOut(output);
        using (var mods = new FrontMods())
        {
            try { mods.Verify(); }
            finally { Console.SetOut(console); }
            Assert.True(NightSkyHack.Enabled);
        }
        // Disposing the set turns the night sky off again.
        Assert.False(NightSkyHack.Enabled);
        foreach (var name in new[] { "Camera", "Controls", "Fog", "Night sky", "Scenery distance", "Widescreen" })
            Assert.Contains($"[launcher] settings OK: {name} (1 instance)", output.ToString());

        Directory.CreateDirectory(folder["mods/broken"]);
        File.WriteAllText(folder["mods/broken/mod.json"], """{ "id": "broken", "name": "Broken", "description": "Does not compile." }""");
        File.WriteAllText(folder["mods/broken/Broken.cs"], "public sealed class Broken : RecompOne.Runtime.Modding.IMod {");
        Directory.CreateDirectory(folder["mods/bare"]);
        File.WriteAllText(folder["mods/bare/mod.json"], """{ "id": "bare", "name": "Bare" }""");
        using var broken = new FrontMods();
        // The broken mod's unclosed class fails to compile, and Verify throws a message naming
        // that mod's id.
        var error = Assert.Throws<InvalidOperationException>(broken.Verify);
        Assert.Equal("broken: Unable to compile settings. See launcher log.", error.Message);
    }

    [Theory]
    [InlineData(0, false, false)]
    [InlineData(1, true, true)]
    [InlineData(2, true, false)]
    public void ControlsSchemeChoosesTheMovementFixes(int scheme, bool movement, bool combatOnly)
    {
        using var folder = new TestFolder();
        CopyMods(folder, "controls");
        // The scheme is set in the runtime view before FrontMods reads it. 0 turns both fixes off,
        // 1 turns both on and 2 turns on movement only.
        Runtime.View.SetInt("mods.nightmare-controls.scheme", scheme);
        using (var mods = new FrontMods())
        {
            mods.Verify();
            Assert.Equal(movement, MovementHack.Enabled);
            Assert.Equal(combatOnly, EldenControls.Enabled);
        }
        // Disposal clears both switches whatever the scheme.
        Assert.False(MovementHack.Enabled || EldenControls.Enabled);
    }
}
