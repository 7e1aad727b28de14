/*
 * Checks and adjusts rendering state in emulated memory. RenderCommandTrace runs only when
 * NC_RENDER_TRACE is 1. It logs peak primitive counts against the limits in DrawDistanceHack and
 * OrderingTableHack, then walks the submitted ordering-table chain to check each GP0 packet's
 * length, saving a RAM dump for at most three bad packets. ViewCullingHack widens the four
 * clip-plane normals stored in the camera block. Prepare rewrites them, and the PlaneScope it
 * returns writes the originals back on Dispose, so each Prepare must be paired with disposing its
 * scope.
 */
using System.Runtime.CompilerServices;
using RecompOne.Runtime.Context;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Memory;
using static System.Runtime.CompilerServices.Unsafe;

namespace NightmareCreatures;

public static class RenderCommandTrace
{
    /// <summary>
    /// Read once when the type initializes; changing the variable later has no effect.
    /// </summary>
    private static readonly bool Enabled = Environment.GetEnvironmentVariable("NC_RENDER_TRACE") == "1";
    /// <summary>
    /// captures caps the dumps at three; submissions counts only calls that pass the check below,
    /// for the every-300th log line.
    /// </summary>
    private static int captures, submissions;
    private static uint maxFt3, maxFt4, maxF3, maxF4;
    public static void BeforeSubmit(CpuContext c, PSMemory mem)
    {
        if (!Enabled) return;
        // The budget counters are sampled only when GP and a 16-bit value in RAM hold these exact
        // values; other submissions go straight to the packet walk.
        if (c.GP == 0x8008EDA0 && mem.ReadU16(0x800D7C28) == 1)
        {
            maxFt3 = Math.Max(maxFt3, mem.ReadU32(c.GP + 0x29C));
            maxFt4 = Math.Max(maxFt4, mem.ReadU32(c.GP + 0x2A0));
            maxF3 = Math.Max(maxF3, mem.ReadU32(c.GP + 0x3D0));
            maxF4 = Math.Max(maxF4, mem.ReadU32(c.GP + 0x3D8));
            // The maxima are never reset, so each log line shows peaks since start.
            if (++submissions % 300 is 0) Console.Error.WriteLine(
                $"[model-budget] peak FT3={maxFt3}/{DrawDistanceHack.ModelTriangleItemLimit} FT4={maxFt4}/{DrawDistanceHack.ModelQuadItemLimit} F3={maxF3}/128 F4={maxF4}/128 prop-cells={DrawDistanceHack.PropCellRadius} range=+{DrawDistanceHack.ExtraPercent}% depth-peak={OrderingTableHack.PeakDepthIndex}/8191 beyond-old-depth={OrderingTableHack.ExtendedDepthSamples}");
        }
        // After three dumps the walk is skipped for the rest of the run.
        if (captures >= 3) return;
        // A0 holds the first packet's address; the mask drops the segment bits and the low two
        // bits, giving a word-aligned offset below 8 MiB.
        uint p = c.A0 & 0x7FFFFCu;
        // Visited packet addresses; revisiting one means the chain never reaches its end marker.
        var seen = new HashSet<uint>();
        for (int nodes = 0; nodes < 50000; nodes++)
        {
            if (!seen.Add(p)) { Capture(c, mem, p, "linked-list loop"); return; }
            uint header = mem.ReadU32(p);
            // A packet header holds its payload word count in the top byte and the next packet's
            // address in the low 24 bits.
            int words = (int)(header >>> 24), i = 0;
            while (i < words)
            {
                uint w = mem.ReadU32(p + 4 + (uint)i * 4);
                // len is the GP0 command's total word count, including the command word; lines
                // (64–95) and CPU-to-VRAM transfers (160–223) have data-dependent length, so they
                // end the check for this submission without a capture.
                int code = (int)(w >>> 24), len;
                // One-word commands: no-op, cache clear, interrupt request and the
                // drawing-environment settings 0xE1 to 0xE6.
                if (code is 0 or 1 or 31 || code is >= 225 and <= 230) len = 1;
                else if (code is 2) len = 3;
                else if (code is >= 32 and <= 63)
                {
                    // Polygons: bit 3 picks quad over triangle, bit 4 adds a colour per extra
                    // vertex, bit 2 adds a texcoord word per vertex; 0x2C gives 1 + 4 + 0 + 4 = 9
                    // words, 0x38 gives 1 + 4 + 3 = 8.
                    int ps = (code & 8) != 0 ? 4 : 3;
                    len = 1 + ps + ((code & 16) != 0 ? ps - 1 : 0) + ((code & 4) != 0 ? ps : 0);
                }
                else if (code is >= 64 and <= 95) return;
                else if (code is >= 96 and <= 127)
                    len = 2 + ((code & 4) != 0 ? 1 : 0) + ((((code >> 3) & 3) == 0) ? 1 : 0);
                else if (code is >= 128 and <= 159) len = 4;
                else if (code is >= 160 and <= 223) return;
                else { Capture(c, mem, p, $"unknown command {w:X8} at word {i}/{words}"); return; }
                // The packet's word count must be covered by whole commands; e.g. a 9-word quad
                // starting at word 5 of 10 has only 5 available.
                if (i + len > words) { Capture(c, mem, p, $"truncated {w:X8} ({len} words, {words - i} available)"); return; }
                i += len;
            }
            // 0xFFFFFF, with bit 23 set, ends the chain, so a well-formed walk returns here.
            uint next = header & 0xFFFFFF;
            if ((next & 0x800000) != 0) return;
            p = next & 0x7FFFFCu;
        }
        // Reached only after 50000 packets with neither an end marker nor a repeat.
        Capture(c, mem, p, "linked-list traversal exceeded guard");
    }
    private static void Capture(CpuContext c, PSMemory mem, uint address, string reason)
    {
        // Incremented first so dump files are numbered 1 to 3.
        captures++;
        // Resolved against the current working directory, not the executable's folder.
        string directory = Path.GetFullPath("../research/render-corruption");
        Directory.CreateDirectory(directory);
        // A full RAM copy lets the chain be inspected offline; a dump with the same number is
        // overwritten.
        File.WriteAllBytes(Path.Combine(directory, $"command-fault-{captures}.ram"), mem.Ram.ToArray());
        string message = $"[gpu-command-fault] packet={address:X8} submit={c.A0:X8} ra={c.RA:X8} sp={c.SP:X8}: {reason}";
        // The managed stack trace records the call path that issued the submission.
        File.WriteAllText(Path.Combine(directory, $"command-fault-{captures}.txt"), message + "\n" + Environment.StackTrace);
        Console.Error.WriteLine(message);
    }
}

public static class ViewCullingHack
{
    /// <summary>
    /// Four (x, y) pairs of 16-bit plane components in the camera block; Prepare and
    /// PlaneScope.Dispose both index them in this order.
    /// </summary>
    private static readonly uint[] Offsets = { 0xC8, 0xCC, 0xD0, 0xD4, 0xF8, 0xFC, 0x100, 0x104 };

    /// <summary>
    /// Returns the smallest half-angle that admits every screen corner after the camera rotation.
    /// It returns π when any corner is at or behind the eye, or when the angle reaches 90°.
    /// </summary>
    public static double RequiredHalfAngle(double pitch, double yaw, double roll, double aspect)
    {
        // Half-width over the image-plane distance, with half-height fixed at 0.5 (120/240). At
        // 4:3 this is 160/240 ≈ 0.667, at 16:9 it is 213.3/240 ≈ 0.889, and it never falls below
        // the 4:3 value.
        double horizontal = Math.Max(160d, 120d * aspect) / 240d;
        double sinPitch = Math.Sin(pitch), cosPitch = Math.Cos(pitch);
        double sinYaw = Math.Sin(yaw), cosYaw = Math.Cos(yaw);
        double sinRoll = Math.Sin(roll), cosRoll = Math.Cos(roll);
        double worst = 0;
        foreach (double x in new[] { -horizontal, horizontal })
            foreach (double y in new[] { -0.5, 0.5 })
            {
                // Each corner direction is rotated through pitch, yaw and roll; right and depth
                // are its sideways and forward parts, and their angle is what a side plane must
                // admit.
                double height = cosPitch * y + sinPitch;
                double forward = cosPitch - sinPitch * y;
                double unrolledX = cosRoll * (cosYaw * x - sinYaw * forward) + sinRoll * height;
                double unrolledForward = sinYaw * x + cosYaw * forward;
                double right = cosYaw * unrolledX + sinYaw * unrolledForward;
                double depth = -sinYaw * unrolledX + cosYaw * unrolledForward;
                if (depth <= 0) return Math.PI;
                worst = Math.Max(worst, Math.Atan2(Math.Abs(right), depth));
            }
        // Add a small allowance for PlayStation rounding and the 12-bit trig table.
        const double sourceAndTrigMargin = Math.PI / 60;
        // π/60 is 3 degrees.
        double required = worst + sourceAndTrigMargin;
        // Any result at or past 90° is reported as π, so callers need a single comparison.
        return required >= Math.PI / 2 ? Math.PI : required;
    }

    public static PlaneScope Prepare(PSMemory memory, uint camera)
    {
        // With none of these options active the planes are untouched, and the default scope's
        // Dispose does nothing.
        if (!DrawDistanceHack.Enabled && Display.WideAspect <= 4f / 3f
            && !FreeCameraHack.Enabled && !FreeCameraHack.OrbitEnabled)
        {
            return default;
        }

        // Angles are 12-bit: 0x1000 units make a full turn, so 0x400 is 90°.
        const double turn = Math.PI / 0x800;
        double pitch = (memory.ReadU16(camera + 8) & 0xFFF) * turn;
        double yaw = (memory.ReadU16(camera + 10) & 0xFFF) * turn;
        double roll = (memory.ReadU16(camera + 12) & 0xFFF) * turn;
        // A zero or unset aspect falls back to 4:3.
        double aspect = Display.WideAspect > 0 ? Display.WideAspect : 4d / 3d;
        double requiredAngle = RequiredHalfAngle(pitch, yaw, roll, aspect);
        var original = new ushort[Offsets.Length];
        for (int i = 0; i < Offsets.Length; i++) original[i] = memory.ReadU16(camera + Offsets[i]);
        bool expandPlanes = requiredAngle >= Math.PI / 2;
        for (int i = 0; i < Offsets.Length; i += 2)
        {
            // Each normal keeps its length and signs, but its angle from the y axis is raised to
            // at least requiredAngle; wider planes are kept. E.g. (1000, 3000) at 0.8 rad has
            // length ≈ 3162 and becomes (2268, 2203).
            double x = (short)original[i], y = (short)original[i + 1];
            double magnitude = Math.Sqrt(x * x + y * y);
            double angle = Math.Max(requiredAngle, Math.Atan2(Math.Abs(x), Math.Abs(y)));
            // When no finite half-angle suffices, both components of every plane become zero.
            short newX = expandPlanes ? (short)0 : (short)Math.Round(Math.Sign(x) * magnitude * Math.Sin(angle));
            short newY = expandPlanes ? (short)0 : (short)Math.Round(Math.Sign(y) * magnitude * Math.Cos(angle));
            memory.WriteU16(camera + Offsets[i], (ushort)newX);
            memory.WriteU16(camera + Offsets[i + 1], (ushort)newY);
        }
        return new PlaneScope(memory, camera, original, expandPlanes);
    }

    /// <summary>
    /// A default instance has null memory, which is how Dispose recognises the no-op scope.
    /// </summary>
    public readonly struct PlaneScope(PSMemory memory, uint camera, ushort[] original, bool full) : IDisposable
    {
        public void Dispose()
        {
            if (memory is null) return;
            // Writes all eight saved components back, undoing Prepare.
            for (int i = 0; i < Offsets.Length; i++) memory.WriteU16(camera + Offsets[i], original[i]);
            if (full)
            {
                // In the zeroed-plane case, three further words of the camera block are also
                // cleared.
                memory.WriteU32(camera + 0x118, 0);
                memory.WriteU32(camera + 0x11C, 0);
                memory.WriteU32(camera + 0x120, 0);
            }
        }
    }
}
