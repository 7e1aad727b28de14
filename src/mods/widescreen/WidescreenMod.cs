/*
 * Sets Display.WideAspect to 16/9 while loaded and back to 0 on unload, and the panel shows that
 * value as 1.78.
 */
using ImGuiNET;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Modding;

namespace NightmareCreatures.Mods;

public sealed class WidescreenMod : IMod
{
    public void OnLoad() => Display.WideAspect = 16f / 9f;
    public void OnUnload() => Display.WideAspect = 0f;
    public void DrawSettings() => ImGui.TextUnformatted($"Aspect {Display.WideAspect:F2}:1 (16:9)");
}
