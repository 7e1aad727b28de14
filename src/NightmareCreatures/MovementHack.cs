/*
 * Turns the left analog stick into camera-relative player facing. TransformInput runs on an input
 * poll: it rewrites the guest pad's stick bytes in memory and records a desired 16-bit heading
 * from the camera yaw plus the stick angle. ApplyFacing then shifts the player's current motion
 * heading so that its sum with the base heading equals that desired value. The static _hasHeading
 * flag links the two calls; it is cleared at the start of each TransformInput, and Reset turns the
 * feature off.
 */
using RecompOne.Runtime.Context;
using RecompOne.Runtime.Hardware;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Memory;
using System;

namespace NightmareCreatures;

public static class MovementHack
{
    private const uint PadBase = 0x8008F1C0;
    private const uint CameraYaw = 0x800D763A;
    private const uint PlayerPointer = 0x800CE9C4;
    private const uint GameplayMode = 0x800D7C28;
    private const float DeadZone = 0.18f;
    /// <summary>
    /// Set only by TransformInput after a stick push beyond the dead zone; ApplyFacing does nothing
    /// while it is false.
    /// </summary>
    private static bool _hasHeading;
    private static ushort _desiredHeading;
    public static bool Enabled;

    public static void TransformInput(CpuContext context, IMemory memory)
    {
        _hasHeading = false;
        if (!Enabled || FreeCameraHack.Enabled || !FreeCameraHack.IsPlayerCamera(memory))
        {
            return;
        }

        // When EldenControls is on, only its combat poll is rewritten, leaving other polls
        // untouched.
        if (EldenControls.Enabled && !EldenControls.IsCombatPoll(context, memory))
        {
            return;
        }

        // The pad port comes from a signed guest halfword at GP + 570; only ports 0 and 1 are
        // handled.
        var port = (short)memory.ReadU16(context.GP + 570);
        if (port is < 0 or > 1)
        {
            return;
        }

        var playerAddress = memory.ReadU32(PlayerPointer);
        if (!IsGuestPointer(playerAddress) || !IsGuestPointer(memory.ReadU32(playerAddress + 0x20)))
        {
            return;
        }

        // Maps a stick byte to -1..1 with the sign inverted: 0 gives 128/127, clamped to 1, and
        // 255 gives -127/127 = -1.
        var x = Math.Clamp((128f - Controller.LeftX) / 127f, -1f, 1f);
        var y = Math.Clamp((128f - Controller.LeftY) / 127f, -1f, 1f);
        var length = MathF.Sqrt((x * x) + (y * y));
        // Each port's pad block is 0x22 bytes, with the stick bytes at offset 6: port 1 writes at
        // PadBase + 0x28.
        var stick = PadBase + (uint)((port * 0x22) + 6);
        if (length <= DeadZone)
        {
            // Inside the dead zone, both bytes are centered at 0x80 and no heading is recorded.
            memory.WriteU8(stick + 0, 0x80);
            memory.WriteU8(stick + 1, 0x80);
            return;
        }

        memory.WriteU8(stick + 0, 0x80);
        // Outside the dead zone, the guest sees a fixed stick value of 0x80 and 0; the real
        // direction is applied by ApplyFacing.
        memory.WriteU8(stick + 1, 0);

        var desiredYaw = memory.ReadU16(CameraYaw) & 0x0FFF;
        // Scales radians so that π equals 32768, giving a 65536-step turn: x = 1, y = 0 gives
        // 16384. The 12-bit camera yaw is shifted left by 4 into the same units, so yaw 0x400 with
        // that stick gives 0x8000.
        var stickAngle = (int)MathF.Round(MathF.Atan2(x, y) * (32768f / MathF.PI));
        _desiredHeading = (ushort)((desiredYaw << 4) + stickAngle);
        _hasHeading = true;
        ApplyFacing(memory);
    }

    public static void ApplyFacing(IMemory memory)
    {
        // The same checks repeat here because ApplyFacing is public and can run apart from
        // TransformInput.
        if (!_hasHeading || !Enabled || FreeCameraHack.Enabled || !FreeCameraHack.IsPlayerCamera(memory))
        {
            return;
        }

        var playerAddress = memory.ReadU32(PlayerPointer);
        if (!IsGuestPointer(playerAddress))
        {
            return;
        }

        var flags = memory.ReadU32(playerAddress + 0x2C8);
        // Any set bit in mask 0x01780000 of the player flags leaves the heading untouched.
        if ((flags & 0x01780000) != 0)
        {
            return;
        }

        var motionAddress = memory.ReadU32(playerAddress + 0x20);
        if (!IsGuestPointer(motionAddress))
        {
            return;
        }

        var initialAddress = memory.ReadU32(motionAddress + 0x04);
        if (!IsGuestPointer(initialAddress))
        {
            return;
        }

        var authoredH = memory.ReadU32(motionAddress + 0x48);
        var baseH = memory.ReadU32(initialAddress + 0x40);
        // The effective heading is the motion's own value plus the base value from the record at
        // motion + 0x04, truncated to 16 bits.
        var keyframeHeading = (ushort)(authoredH + baseH);
        // The signed 16-bit difference takes the shorter turn: desired 0x0100 against 0xFF00 gives
        // +512, not -65024.
        var stickTurn = unchecked((short)(_desiredHeading - keyframeHeading));
        if (stickTurn != 0)
        {
            // Only the motion's own value changes, by the full difference, so its sum with the
            // base value equals the desired heading.
            memory.WriteU32(motionAddress + 0x48, unchecked(authoredH + (uint)stickTurn));
        }
    }

    public static void Reset()
    {
        Enabled = false;
        _hasHeading = false;
    }

    /// <summary>
    /// A value counts as a guest pointer only inside 0x80010000..0x807FFFFF, and every pointer is
    /// checked before it is dereferenced.
    /// </summary>
    private static bool IsGuestPointer(uint address) => address is >= 0x80010000 and < 0x80800000;
}
