/*
 * Drives the game's camera block in emulated memory from the controller sticks, either as a
 * free-flying camera (Enabled) or as an orbit around the player entity (OrbitEnabled alone).
 * UpdateCamera does nothing unless IsPlayerCamera accepts the current gameplay, camera-mode and
 * scene flags. Free mode seeds float position and angles from memory, moves with the left stick,
 * turns with the right stick and writes the results back. Orbit mode captures radius, azimuth and
 * elevation around the player on first use or when the player pointer changes, then offsets them
 * with the right stick. Both reject positions outside a 64×64 cell grid, and CenterGamepadSticks
 * neutralises the game's own stick bytes.
 */
namespace NightmareCreatures;

using System;
using RecompOne.Runtime;
using RecompOne.Runtime.Context;
using RecompOne.Runtime.Hardware;
using RecompOne.Runtime.Memory;

public static class FreeCameraHack
{
    public static bool Enabled;
    public static bool OrbitEnabled;
    /// <summary>Move the camera in the opposite direction of the right thumbstick.</summary>
    public static bool InvertRightHorizontal;
    public static bool InvertRightVertical;
    /// <summary>
    /// Percent of PositionSpeed, clamped to 25..1200 when used.
    /// </summary>
    public static int Speed = 100;
    /// <summary>
    /// Percent turn rate, clamped to 25..800 when used; the default 200 gives a scale of 2.0.
    /// </summary>
    public static int RightHorizontalSpeed = 200;
    public static int RightVerticalSpeed = 200;
    private const uint GameplayMode = 0x800D7C28;
    /// <summary>
    /// Position lives at +0, +2 and +4 as signed 16-bit values, angles at +8, +10 and +12 as 12-bit
    /// units (4096 per turn), and mode bits at +0x16C.
    /// </summary>
    private const uint CameraBlock = 0x800D7630;
    private const uint SceneFlagsPointer = 0x8008EFE4;
    private const uint CameraFocusY = 0x800CB174;
    private const uint CellTablePointer = 0x800D0074;
    private const uint PlayerEntityPointer = 0x800CE9C4;
    private const float StickDeadZone = 0.12f;
    /// <summary>
    /// Five world units per call at full deflection when Speed is 100.
    /// </summary>
    private const float PositionSpeed = 1280f / 256f;
    private const float RotationSpeed = 12f;
    private const float OrbitUnitsPerFrame = 18f;
    private static float RightHorizontalScale => Math.Clamp(RightHorizontalSpeed, 25, 800) / 100f;
    private static float RightVerticalScale => Math.Clamp(RightVerticalSpeed, 25, 800) / 100f;

    /// <summary>
    /// True while _x.._roll hold a seed taken from memory; clearing it makes the next free-mode
    /// call reseed from the game's current camera.
    /// </summary>
    private static bool _initialized;
    private static float _orbitYawOffset;
    private static float _orbitPitchOffset;
    private static bool _orbitWasActive;
    private static bool _orbitInitialized;
    /// <summary>
    /// Player entity the orbit geometry was captured around; a different pointer forces a new
    /// capture.
    /// </summary>
    private static uint _orbitTargetPointer;
    private static float _orbitBaseAzimuth;
    private static float _orbitBaseElevation;
    private static float _orbitBaseRadius;
    private static int _orbitDiagnosticFrames;
    /// <summary>
    /// Float accumulators keep fractional movement that would be lost to the 16-bit rounding on
    /// each write.
    /// </summary>
    private static float _x, _y, _z, _pitch, _yaw, _roll;

    public static bool IsPlayerCamera(IMemory memory)
    {
        // Gameplay mode must be 1.
        if (memory.ReadU16(GameplayMode) != 1) return false;
        var mode = memory.ReadU16(CameraBlock + 0x16C);
        // Camera mode must have bit 0x80 set and bits 0x4, 0x10 and 0x40 clear.
        if ((mode & (0x10 | 0x40 | 0x4)) != 0 || (mode & 0x80) == 0) return false;
        var sceneFlags = memory.ReadU32(SceneFlagsPointer);
        // The upper bound 0x807FFFF8 leaves room for both words read at the pointer and at
        // pointer+4.
        if (sceneFlags < 0x80010000u || sceneFlags > 0x807FFFF8u) return false;
        var interactionFlags = memory.ReadU32(sceneFlags);
        var displayFlags = memory.ReadU32(sceneFlags + 4);
        return (interactionFlags & 0x3800000u) == 0 && (displayFlags & 0x800000u) == 0;
    }

    public static void UpdateCamera(IMemory memory)
    {
        // Turning both modes off or leaving gameplay clears all seeds, so re-entry captures fresh
        // state.
        if ((!Enabled && !OrbitEnabled) || memory.ReadU16(GameplayMode) != 1) { _initialized = false; _orbitWasActive = false; _orbitInitialized = false; _orbitTargetPointer = 0; return; }
        // Only the free-mode seed is dropped here; orbit state survives a brief loss of the player
        // camera.
        if (!IsPlayerCamera(memory)) { _initialized = false; return; }
        if (!_initialized)
        {
            _x = (short)memory.ReadU16(CameraBlock);
            _y = (short)memory.ReadU16(CameraBlock + 2);
            _z = (short)memory.ReadU16(CameraBlock + 4);
            _pitch = memory.ReadU16(CameraBlock + 8) & 0x0FFF;
            _yaw = memory.ReadU16(CameraBlock + 10) & 0x0FFF;
            _roll = memory.ReadU16(CameraBlock + 12) & 0x0FFF;
            _initialized = true;
        }
        // Enabled takes precedence: orbit runs only when free mode is off.
        if (OrbitEnabled && !Enabled)
        {
            if (!_orbitWasActive) { _orbitYawOffset = 0; _orbitPitchOffset = 0; _orbitWasActive = true; }
            // Dropping the free camera seed makes it start from wherever orbit leaves the camera.
            _initialized = false;
            UpdateOrbit(memory);
            return;
        }
        // Free mode clears the orbit capture so the next orbit session measures from wherever free
        // mode left the camera.
        _orbitWasActive = false;
        _orbitInitialized = false;
        _orbitTargetPointer = 0;

        float strafe = Axis(Controller.LeftX);
        // Negated so a low LeftY byte gives positive forward movement.
        float forward = -Axis(Controller.LeftY);
        float lookHorizontal = Axis(Controller.RightX);
        float lookVertical = Axis(Controller.RightY);
        strafe = DeadZone(strafe); forward = DeadZone(forward);
        lookHorizontal = DeadZone(lookHorizontal) * (InvertRightHorizontal ? -1 : 1);
        lookVertical = DeadZone(lookVertical) * (InvertRightVertical ? -1 : 1);
        // For example, Speed 100 gives 5 units per call and Speed 2000 is clamped to 1200, giving
        // 60.
        float scale = PositionSpeed * Math.Clamp(Speed, 25, 1200) / 100f;
        float yaw = _yaw * (2 * MathF.PI / 4096f);
        float sin = MathF.Sin(yaw), cos = MathF.Cos(yaw);
        // Movement is rotated by yaw; at yaw 0, strafe moves along +X and forward along −Z.
        float nextX = _x + (cos * strafe + sin * forward) * scale;
        float nextZ = _z + (sin * strafe - cos * forward) * scale;
        int cellCheckX = (int)MathF.Round(nextX);
        int cellCheckZ = (int)MathF.Round(nextZ);
        // X and Z are committed together or not at all. _y is never changed in free mode, so
        // height stays at the seed.
        if (HasValidCellLookup(memory, cellCheckX, cellCheckZ)) { _x = nextX; _z = nextZ; }
        _yaw = WrapAngle(_yaw + lookHorizontal * RotationSpeed * RightHorizontalScale);
        // Pitch is signed around level (0) and stays within 0x300 of it, 256 units short of looking
        // straight up or down, so the view never turns over.
        _pitch = WrapAngle(Math.Clamp((_pitch + 0x800) % 0x1000 - 0x800 + lookVertical * RotationSpeed * RightVerticalScale, -0x300, 0x300));
        WriteAngle(memory, CameraBlock + 8, _pitch);
        WriteAngle(memory, CameraBlock + 10, _yaw);
        WriteAngle(memory, CameraBlock + 12, _roll);
        // Casting through short stores negative coordinates as their 16-bit two's-complement
        // pattern.
        memory.WriteU16(CameraBlock, (ushort)(short)MathF.Round(_x));
        memory.WriteU16(CameraBlock + 2, (ushort)(short)MathF.Round(_y));
        memory.WriteU16(CameraBlock + 4, (ushort)(short)MathF.Round(_z));
    }

    public static void CenterGamepadSticks(CpuContext context, IMemory memory)
    {
        if ((!Enabled && !OrbitEnabled) || !IsPlayerCamera(memory)) return;
        // The player index is read relative to GP; the ushort cast below rejects negatives along
        // with values above 1.
        var player = (short)memory.ReadU16(context.GP + 0x23A);
        if ((ushort)player > 1) return;
        // Each player's input record is 34 bytes wide; 0x80 matches the centre value that Axis
        // maps to 0.
        uint input = 0x8008F1C0u + (uint)(player * 34);
        memory.WriteU8(input + 4, 0x80); memory.WriteU8(input + 5, 0x80);
        // Bytes +4 and +5 are centred in both modes, and +6 and +7 only when free mode is on.
        if (Enabled) { memory.WriteU8(input + 6, 0x80); memory.WriteU8(input + 7, 0x80); }
    }

    /// <summary>
    /// Restores the settings defaults and forces both modes to recapture on next use; _x.._roll are
    /// not cleared because _initialized=false reseeds them.
    /// </summary>
    public static void Reset()
    {
        Enabled = false; OrbitEnabled = false; Speed = 100;
        RightHorizontalSpeed = 200; RightVerticalSpeed = 200;
        InvertRightHorizontal = false; InvertRightVertical = false;
        _initialized = false;
        _orbitYawOffset = 0;
        _orbitPitchOffset = 0;
        _orbitWasActive = false;
        _orbitInitialized = false;
        _orbitTargetPointer = 0;
    }

    /// <summary>
    /// Orbital camera hack.
    /// </summary>
    private static void UpdateOrbit(IMemory memory)
    {
        var leftX = Controller.LeftX;
        var leftY = Controller.LeftY;
        var rightX = Controller.RightX;
        var rightY = Controller.RightY;
        // Diagnostics print on every 30th call only.
        bool report = ++_orbitDiagnosticFrames >= 30;
        if (report) _orbitDiagnosticFrames = 0;
        var currentX = (short)memory.ReadU16(CameraBlock);
        var currentY = (short)memory.ReadU16(CameraBlock + 2);
        var currentZ = (short)memory.ReadU16(CameraBlock + 4);
        var playerPointer = memory.ReadU32(PlayerEntityPointer);
        if (playerPointer < 0x80010000u || playerPointer >= 0x80800000u)
        {
            if (report) Console.WriteLine($"[FreeCamera orbit] invalid player=0x{playerPointer:X8} L=({leftX},{leftY}) R=({rightX},{rightY}) camera=({currentX},{currentY},{currentZ})");
            return;
        }
        // X and Z come from 32-bit values shifted right by 8 with sign kept. Z is negated,
        // matching the negated Z in HasValidCellLookup.
        var modelX = (int)memory.ReadU32(playerPointer + 0x27C) >> 8;
        var modelY = (short)memory.ReadU16(playerPointer + 0x2DC);
        var focusY = (int)memory.ReadU32(CameraFocusY);
        var modelZ = -((int)memory.ReadU32(playerPointer + 0x284) >> 8);
        var rawX = DeadZone(Axis(rightX)) * (InvertRightHorizontal ? -1 : 1);
        var rawY = DeadZone(Axis(rightY)) * (InvertRightVertical ? -1 : 1);
        // Capture happens on the first orbit call and whenever the player pointer changes.
        if (!_orbitInitialized || playerPointer != _orbitTargetPointer)
        {
            var dx = (double)currentX - modelX;
            var dy = (double)currentY - focusY;
            var dz = (double)currentZ - modelZ;
            var radius = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Out-of-range radii return before _orbitInitialized is set, so the capture is retried
            // on the next call.
            if (!double.IsFinite(radius) || radius < 100 || radius > 8192)
            {
                if (report) Console.WriteLine($"[FreeCamera orbit] invalid radius={radius:F1} player=0x{playerPointer:X8} xyz=({modelX},{focusY},{modelZ}) camera=({currentX},{currentY},{currentZ}) L=({leftX},{leftY}) R=({rightX},{rightY})");
                return;
            }
            var horizontalRadius = Math.Sqrt(dx * dx + dz * dz);
            // A horizontal radius near zero would leave the azimuth undefined.
            if (horizontalRadius < 1)
            {
                if (report) Console.WriteLine($"[FreeCamera orbit] invalid horizontal radius={horizontalRadius:F1} player=0x{playerPointer:X8} xyz=({modelX},{focusY},{modelZ}) camera=({currentX},{currentY},{currentZ})");
                return;
            }
            // Atan2(dx, dz) pairs with the sin/cos use below, so with zero offsets the first call
            // rebuilds the current camera position up to rounding.
            _orbitBaseAzimuth = (float)Math.Atan2(dx, dz);
            _orbitBaseElevation = (float)Math.Atan2(dy, horizontalRadius);
            _orbitBaseRadius = (float)radius;
            _orbitYawOffset = 0;
            _orbitPitchOffset = 0;
            _orbitTargetPointer = playerPointer;
            _orbitInitialized = true;
        }

        // At full deflection with scale 2.0, yaw advances by 36/4096 of a turn, about 0.055 rad,
        // per call.
        var yaw = _orbitYawOffset + rawX * OrbitUnitsPerFrame * RightHorizontalScale * (2 * MathF.PI / 4096f);
        var pitch = _orbitPitchOffset - rawY * OrbitUnitsPerFrame * RightVerticalScale * (2 * MathF.PI / 4096f);
        var azimuth = _orbitBaseAzimuth + yaw;
        // Keeps the camera at least 128 units above modelY: focusY + sin(e)·R ≥ modelY + 128. The
        // clamp keeps Asin from returning NaN.
        var minimumElevation = MathF.Asin(Math.Clamp((modelY + 128f - focusY) / (float)_orbitBaseRadius, -1f, 1f));
        // A minimum at or above the 1.35 rad ceiling leaves no valid elevation, so nothing is
        // written.
        if (minimumElevation >= 1.35f)
        {
            if (report) Console.WriteLine($"[FreeCamera orbit] no safe elevation player=0x{playerPointer:X8} modelY={modelY} focusY={focusY} radius={_orbitBaseRadius:F1} minimum={minimumElevation:F3}");
            return;
        }
        var elevation = Math.Clamp(_orbitBaseElevation + pitch, minimumElevation, 1.35f);
        // Pitch is re-derived from the clamped elevation so the stored offset cannot grow past the
        // limits.
        pitch = elevation - _orbitBaseElevation;
        var horizontal = MathF.Cos(elevation) * _orbitBaseRadius;
        var x = (int)MathF.Round(modelX + MathF.Sin(azimuth) * horizontal);
        var y = focusY + MathF.Sin(elevation) * _orbitBaseRadius;
        var z = (int)MathF.Round(modelZ + MathF.Cos(azimuth) * horizontal);
        if (!float.IsFinite(azimuth) || !float.IsFinite(elevation) || !float.IsFinite(horizontal) || !float.IsFinite(y))
        {
            if (report) Console.WriteLine($"[FreeCamera orbit] rejected non-finite candidate player=0x{playerPointer:X8} xyz=({modelX},{focusY},{modelZ})");
            return;
        }
        var accepted = HasValidCellLookup(memory, x, z);
        if (report)
        {
            var cellTable = memory.ReadU32(CellTablePointer);
            Console.WriteLine($"[FreeCamera orbit] player=0x{playerPointer:X8} modelY={modelY} focus=({modelX},{focusY},{modelZ}) camera=({currentX},{currentY},{currentZ}) next=({x},{y},{z}) radius={_orbitBaseRadius:F1} elevation={elevation:F3} limit=[{minimumElevation:F3},{1.35f:F3}] pitchOffset={pitch:F3} L=({leftX},{leftY}) R=({rightX},{rightY}) table=0x{cellTable:X8} accepted={accepted}");
        }
        // A rejected cell keeps the old offsets, so the camera stays where it was.
        if (!accepted) return;
        _orbitYawOffset = yaw;
        _orbitPitchOffset = pitch;
        memory.WriteU16(CameraBlock, (ushort)(short)x);
        memory.WriteU16(CameraBlock + 2, (ushort)(short)MathF.Round(y));
        memory.WriteU16(CameraBlock + 4, (ushort)(short)z);
        // These angles aim the camera at (modelX, focusY, modelZ) and are converted from radians
        // to 4096-unit angles.
        var shotPitch = MathF.Atan2(y - focusY, horizontal);
        var shotYaw = MathF.Atan2(modelX - x, z - modelZ);
        WriteAngle(memory, CameraBlock + 8, WrapAngle(shotPitch * (0x1000 / (2 * MathF.PI))));
        WriteAngle(memory, CameraBlock + 10, WrapAngle(shotYaw * (0x1000 / (2 * MathF.PI))));
    }

    /// <summary>
    /// Only the table pointer's range is checked, not its contents. Cells are 512 units wide and Z
    /// is negated, e.g. x=1000 gives cell 1, while z=−33000 gives 33000&gt;&gt;9 = 64 and is
    /// rejected.
    /// </summary>
    private static bool HasValidCellLookup(IMemory memory, int cameraX, int cameraZ)
    {
        var table = memory.ReadU32(CellTablePointer);
        if (table < 0x80000000u || table >= 0x80800000u) return false;
        var cellX = cameraX >> 9;
        var cellZ = (-cameraZ) >> 9;
        return cellX is >= 0 and < 64 && cellZ is >= 0 and < 64;
    }

    /// <summary>
    /// 128 maps to 0 and 255 to 1.0; 0 gives −1.008 and is clamped to −1.
    /// </summary>
    private static float Axis(byte value) => Math.Clamp((value - 128f) / 127f, -1f, 1f);

    /// <summary>
    /// Magnitudes up to 0.12 become 0, and the rest is rescaled so 0.12..1 maps to 0..1, e.g. 0.56
    /// becomes 0.44/0.88 = 0.5.
    /// </summary>
    private static float DeadZone(float value) =>
        MathF.Abs(value) <= StickDeadZone ? 0 : MathF.CopySign((MathF.Abs(value) - StickDeadZone) / (1 - StickDeadZone), value);

    /// <summary>
    /// Maps any value into 0..4096, e.g. −10 becomes 4086 and 4100 becomes 4.
    /// </summary>
    private static float WrapAngle(float angle)
    {
        angle %= 0x1000;
        return angle < 0 ? angle + 0x1000 : angle;
    }

    /// <summary>
    /// The clamp catches rounding past the range, e.g. 4095.6 rounds to 4096 and is stored as 4095.
    /// </summary>
    private static void WriteAngle(IMemory memory, uint address, float angle) =>
        memory.WriteU16(address, (ushort)Math.Clamp((int)MathF.Round(angle), 0, 0x0FFF));
}
