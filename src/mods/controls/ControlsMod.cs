/*
 * Keeps one control-scheme index in the view store and clamps it to the three schemes on load. Any
 * scheme but Original turns MovementHack on, and only Elden Souls also turns EldenControls on. A
 * combo change applies and saves at once.
 */
using ImGuiNET;
using RecompOne.Runtime;
using RecompOne.Runtime.Modding;

namespace NightmareCreatures.Mods;

public sealed class ControlsMod : IMod
{
    private const string Key = "mods.nightmare-controls.scheme";
    private static readonly string[] Schemes = ["Original", "Elden Souls", "Dark Rings"];
    private int scheme;

    public void OnLoad()
    {
        scheme = Math.Clamp(Runtime.View.GetInt(Key, 1), 0, Schemes.Length - 1);
        Apply();
    }

    public void OnUnload()
    {
        MovementHack.Reset();
        EldenControls.Enabled = false;
    }

    /// <summary>Elden Souls turns only the combat poll camera-relative; Dark Rings turns every poll.</summary>
    private void Apply()
    {
        MovementHack.Enabled = scheme != 0;
        EldenControls.Enabled = scheme == 1;
    }

    public void DrawSettings()
    {
        if (!ImGui.Combo("Scheme", ref scheme, Schemes, Schemes.Length)) return;
        Apply();
        Runtime.View.SetInt(Key, scheme);
        Runtime.SaveView();
    }
}
