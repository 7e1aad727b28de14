using System;
using RecompOne.Runtime;
using RecompOne.Runtime.Hle;

namespace NightmareCreatures;

public static partial class NightSkyHack
{
    /// <summary>
    /// Draws the panorama over a frame clear during gameplay: a rectangle at x 0, y 0 or 256, at
    /// least 300x220; any other rectangle is left as it is. The panorama is registered once per
    /// backend. A full turn of camera yaw moves u across one copy of the doubled image, so the
    /// 320-pixel view never reaches the image's right edge.
    /// </summary>
    public static void AfterClear(int x, int y, int w, int h, IGpuBackend inner)
    {
        var memory = Runtime.Mem;
        if (!Enabled || !IsFrameClear(x, y, w, h) || memory is null || memory.ReadU16(GameplayMode) != 1) return;
        if (!ReferenceEquals(_registeredBackend, inner))
        {
            byte[] rgba = CreatePanorama(out int imageWidth);
            _image = inner.RegisterImage(rgba, imageWidth, Height);
            _registeredBackend = inner;
        }
        // Angles are 12-bit, 4096 per turn; pitch and roll are signed.
        const float turn = MathF.Tau / 4096f;
        float yaw = (memory.ReadU16(CameraYaw) & 0xFFF) * turn + _panoramaYawOffset;
        float pitch = ((memory.ReadU16(CameraPitch) + 2048 & 0xFFF) - 2048) * turn;
        float roll = ((memory.ReadU16(CameraRoll) + 2048 & 0xFFF) - 2048) * turn;
        // The frame is 320x240 at y 0 or 256; its centre is the view axis.
        float centerX = 160, centerY = (y >= 256 ? 256 : 0) + 120;
        // Yaw is never negative here, so the remainder is the turn's fraction.
        float u = yaw / MathF.Tau % 1f * 0.5f;
        SkyPoint Point(float px, float py)
        {
            // Screen offsets in radians at the game's 240-unit projection distance, turned by roll.
            float dx = (px - centerX) / 240f, dy = (centerY - py) / 240f;
            float right = dx * MathF.Cos(roll) - dy * MathF.Sin(roll);
            float up = dx * MathF.Sin(roll) + dy * MathF.Cos(roll) - pitch;
            return new SkyPoint(new HleVertex { X = px, Y = py, U = u + right / MathF.Tau * 0.5f, R = 128, G = 128, B = 128 }, up);
        }
        // The panorama's rows rise with v: v 0.55 is the horizon and 0.28 of the height is one radian.
        HleVertex Vertex(SkyPoint point)
        {
            var vertex = point.Vertex;
            vertex.V = Math.Clamp(0.55f + point.Up * 0.28f, 0f, 1f);
            return vertex;
        }
        var a = Vertex(Point(x, y));
        var b = Vertex(Point(x + w, y));
        var c = Vertex(Point(x, y + h));
        var d = Vertex(Point(x + w, y + h));
        var flags = new PrimFlags { Textured = true, UseImage = true, Image = _image };
        inner.DrawTri(in a, in b, in c, in flags);
        inner.DrawTri(in b, in d, in c, in flags);
    }

    /// <summary>A rectangle at x 0, y 0 or 256, at least 300x220, covers a frame.</summary>
    private static bool IsFrameClear(int x, int y, int w, int h) => x == 0 && y is 0 or 256 && w >= 300 && h >= 220;

    private sealed partial class SkyBackend
    {
        public SkyBackend(IGpuBackend inner) => Inner = inner;
    }
}
