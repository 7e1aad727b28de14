/*
 * Runs the launcher with a verify flag in a fresh temporary folder, then checks that it exits with
 * code zero and prints an OK line for every named screen; tests marked with the attribute below
 * are skipped on processors other than x64.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace NightmareCreatures.Tests;

/// <summary>A test that draws ImGui, which only runs where ImGui.NET ships its native library.</summary>
sealed class ImGuiFactAttribute : FactAttribute
{
    public ImGuiFactAttribute()
    {
        // Setting Skip makes xUnit report the test as skipped instead of running it.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            Skip = $"ImGui.NET ships its native cimgui for x64 Linux only; this processor is {RuntimeInformation.ProcessArchitecture}";
    }
}

public class VerifyTests
{
    [ImGuiFact]
    public void VerifyFrontUiDrawsEveryState()
    {
        using var folder = new TestFolder();
        var (code, output) = DiscTests.Launcher(folder.Path, "--verify-front-ui");
        // The launcher's output is the failure message, so a nonzero exit shows its log.
        Assert.True(code == 0, output);
        foreach (var state in new[] { "home", "mods", "about", "building", "error" })
            Assert.Contains($"[launcher] screen OK: {state} (", output);
    }

    [ImGuiFact]
    public void VerifySetupDrawsBothPagesAndTheErrorLine()
    {
        using var folder = new TestFolder();
        var (code, output) = DiscTests.Launcher(folder.Path, "--verify-setup");
        Assert.True(code == 0, output);
        foreach (var state in new[] { "setup page 1", "setup page 2", "setup error" })
            Assert.Contains($"[launcher] screen OK: {state} (", output);
    }
}
