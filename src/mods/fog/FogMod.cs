/*
 * Mirrors FogHack's mode, strength, start and fade distance in private fields. On load, each field
 * is read from the view store with the hack's current value as its default and copied into the
 * hack; then the hack is switched on and FogRenderer is asked to attach. The panel edits the
 * private copies and, on a change, copies all four back and saves them. Unload only disables the
 * hack and leaves its values as they are.
 */
using ImGuiNET;
using RecompOne.Runtime;
using RecompOne.Runtime.Modding;

namespace NightmareCreatures.Mods;

public sealed class FogMod : IMod
{
    private const string Prefix = "mods.nightmare-fog.";
    private int mode, strength, start, fade;

    public void OnLoad()
    {
        var view = Runtime.View;
        mode = view.GetInt(Prefix + "mode", FogHack.Mode);
        strength = view.GetInt(Prefix + "strength", FogHack.Strength);
        start = view.GetInt(Prefix + "start", FogHack.Start);
        fade = view.GetInt(Prefix + "fade-distance", FogHack.FadeDistance);
        Apply();
        FogHack.Enabled = true;
        FogRenderer.EnsureAttached();
    }

    public void OnUnload() => FogHack.Enabled = false;

    private void Apply()
    {
        FogHack.Mode = mode;
        FogHack.Strength = strength;
        FogHack.Start = start;
        FogHack.FadeDistance = fade;
    }

    public void DrawSettings()
    {
        bool changed = ImGui.Combo("Mode", ref mode, ["Game's own", "Depth cue off", "Distance veil"], 3);
        changed |= ImGui.SliderInt("Strength %", ref strength, 0, 100);
        changed |= ImGui.SliderInt("Start", ref start, 0, 8192);
        changed |= ImGui.SliderInt("Fade distance", ref fade, 128, 16384);
        if (!changed) return;
        Apply();
        var view = Runtime.View;
        view.SetInt(Prefix + "mode", mode);
        view.SetInt(Prefix + "strength", strength);
        view.SetInt(Prefix + "start", start);
        view.SetInt(Prefix + "fade-distance", fade);
        Runtime.SaveView();
    }
}
