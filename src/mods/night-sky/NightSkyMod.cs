/*
 * Turns the night-sky panorama on with the mod and off with it; the panel only reports
 * NightSkyHack.Enabled.
 */
using ImGuiNET;
using RecompOne.Runtime.Modding;

namespace NightmareCreatures.Mods;

public sealed class NightSkyMod : IMod
{
    public void OnLoad() => NightSkyHack.Enable();
    public void OnUnload() => NightSkyHack.Disable();
    public void DrawSettings() => ImGui.TextUnformatted(NightSkyHack.Enabled ? "Panorama on" : "Panorama off");
}
