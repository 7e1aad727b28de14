/*
 * Loads the camera settings from the runtime view store into FreeCameraHack's static fields, then
 * lets an ImGui panel edit those fields in place. The mode index picks the camera: 0 enables the
 * free camera and 1 the orbit camera, and Apply sets both flags every time it runs. Any change in
 * the panel re-applies the mode, writes all six values back and saves the view. Unload hands
 * everything to FreeCameraHack.Reset.
 */
using ImGuiNET;
using RecompOne.Runtime;
using RecompOne.Runtime.Modding;

namespace NightmareCreatures.Mods;

public sealed class CameraMod : IMod
{
    private const string Prefix = "mods.nightmare-camera.";
    /// <summary>
    /// Any value other than 0 or 1 leaves both cameras off, because Apply compares against each one
    /// exactly.
    /// </summary>
    private int mode;

    public void OnLoad()
    {
        var view = Runtime.View;
        mode = view.GetInt(Prefix + "mode", 1);
        FreeCameraHack.Speed = view.GetInt(Prefix + "speed", FreeCameraHack.Speed);
        FreeCameraHack.RightHorizontalSpeed = view.GetInt(Prefix + "right-horizontal-speed", FreeCameraHack.RightHorizontalSpeed);
        FreeCameraHack.RightVerticalSpeed = view.GetInt(Prefix + "right-vertical-speed", FreeCameraHack.RightVerticalSpeed);
        FreeCameraHack.InvertRightHorizontal = view.GetBool(Prefix + "invert-right-horizontal", false);
        FreeCameraHack.InvertRightVertical = view.GetBool(Prefix + "invert-right-vertical", false);
        Apply();
    }

    public void OnUnload() => FreeCameraHack.Reset();

    private void Apply()
    {
        FreeCameraHack.Enabled = mode == 0;
        FreeCameraHack.OrbitEnabled = mode == 1;
    }

    public void DrawSettings()
    {
        bool changed = ImGui.Combo("Camera", ref mode, ["Free", "Orbit"], 2);
        // The sliders and checkboxes write straight into FreeCameraHack's fields through ref, so a
        // new value is live at once, before anything is saved.
        changed |= ImGui.SliderInt("Move speed", ref FreeCameraHack.Speed, 25, 1200);
        changed |= ImGui.SliderInt("Turn speed", ref FreeCameraHack.RightHorizontalSpeed, 25, 800);
        changed |= ImGui.SliderInt("Tilt speed", ref FreeCameraHack.RightVerticalSpeed, 25, 800);
        changed |= ImGui.Checkbox("Invert horizontal", ref FreeCameraHack.InvertRightHorizontal);
        changed |= ImGui.Checkbox("Invert vertical", ref FreeCameraHack.InvertRightVertical);
        if (!changed) return;
        Apply();
        var view = Runtime.View;
        view.SetInt(Prefix + "mode", mode);
        view.SetInt(Prefix + "speed", FreeCameraHack.Speed);
        view.SetInt(Prefix + "right-horizontal-speed", FreeCameraHack.RightHorizontalSpeed);
        view.SetInt(Prefix + "right-vertical-speed", FreeCameraHack.RightVerticalSpeed);
        view.SetBool(Prefix + "invert-right-horizontal", FreeCameraHack.InvertRightHorizontal);
        view.SetBool(Prefix + "invert-right-vertical", FreeCameraHack.InvertRightVertical);
        Runtime.SaveView();
    }
}
