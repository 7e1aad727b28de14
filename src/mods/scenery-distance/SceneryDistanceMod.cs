/*
 * Reads the extra range percent, the fog shift and the scenery cell limit from the view store,
 * with defaults of 100, 0 and the hack's maximum cell count. It pushes them into DrawDistanceHack
 * and enables it. A panel change re-applies and saves all three values.
 */
using ImGuiNET;
using RecompOne.Runtime;
using RecompOne.Runtime.Modding;

namespace NightmareCreatures.Mods;

public sealed class SceneryDistanceMod : IMod
{
    private const string Prefix = "mods.nightmare-scenery-distance.";
    private int extra, fogShift, cells;

    public void OnLoad()
    {
        var view = Runtime.View;
        extra = view.GetInt(Prefix + "extra-percent", 100);
        fogShift = view.GetInt(Prefix + "fog-shift", 0);
        cells = view.GetInt(Prefix + "cell-limit", DrawDistanceHack.MaxCellLimit);
        Apply();
        DrawDistanceHack.Enabled = true;
    }

    /// <summary>Back to the game's own range, fog start and cell count.</summary>
    public void OnUnload()
    {
        DrawDistanceHack.Enabled = false;
        DrawDistanceHack.ExtraPercent = 0;
        DrawDistanceHack.FogShift = 0;
        DrawDistanceHack.CellLimit = DrawDistanceHack.OriginalCellLimit;
    }

    private void Apply()
    {
        DrawDistanceHack.ExtraPercent = extra;
        DrawDistanceHack.FogShift = fogShift;
        DrawDistanceHack.CellLimit = cells;
    }

    public void DrawSettings()
    {
        bool changed = ImGui.SliderInt("Extra range %", ref extra, 0, DrawDistanceHack.MaxExtraPercent);
        changed |= ImGui.SliderInt("Fog shift", ref fogShift, 0, DrawDistanceHack.MaxFogShift);
        // The cell slider starts at the game's own count, so it can only raise the limit, while
        // the other two sliders start at 0.
        changed |= ImGui.SliderInt("Scenery cells", ref cells, DrawDistanceHack.OriginalCellLimit, DrawDistanceHack.MaxCellLimit);
        if (!changed) return;
        Apply();
        var view = Runtime.View;
        view.SetInt(Prefix + "extra-percent", extra);
        view.SetInt(Prefix + "fog-shift", fogShift);
        view.SetInt(Prefix + "cell-limit", cells);
        Runtime.SaveView();
    }
}
