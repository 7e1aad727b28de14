/*
 * Tests for the game-memory fixes. They cover the free and orbit camera, movement input, the
 * draw-distance pools and limits, the ordering-table splice, view culling, the render trace and
 * fog. Most tests build an 8 MiB PSMemory, write the words a fix reads, call one fix entry point
 * and compare the words or values it produces. The fixes and Controller keep static state, so
 * every test that turns a fix on resets it in a finally block. PlayerCamera also recentres the
 * sticks, so a later test does not inherit a stick position.
 */
using RecompOne.Runtime.Context;
using RecompOne.Runtime.Hardware;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Memory;
using Xunit;

namespace NightmareCreatures.Tests;

public class MemoryFixTests
{
    /// <summary>
    /// Camera is the base that Read and Place offsets count from. Player, Motion and Initial are
    /// addresses that PlayerCamera and Moving link into a pointer chain: the player word points to
    /// Player, Player+0x20 points to Motion, and Motion+4 points to Initial.
    /// </summary>
    const uint Camera = 0x800D7630, Player = 0x80120000, Motion = 0x80121000, Initial = 0x80122000;

    /// <summary>Gameplay with the player camera in charge: the state every game-memory fix checks first.</summary>
    static PSMemory PlayerCamera()
    {
        var memory = new PSMemory(8u * 1024 * 1024);
        // A 1 in this word marks gameplay; the free camera test writes 2 here to leave gameplay
        // and 1 to return.
        memory.WriteU16(0x800D7C28, 1);
        memory.WriteU16(Camera + 0x16C, 0x80);
        memory.WriteU32(0x8008EFE4, 0x80100000);
        memory.WriteU32(0x800D0074, 0x80110000);
        // Points the word at 0x800CE9C4 at Player, the record whose +0x27C, +0x284 and +0x20
        // fields the orbit and movement tests fill.
        memory.WriteU32(0x800CE9C4, Player);
        // Controller is static and shared by all tests, and 0x80 is the centre the
        // CenterGamepadSticks test expects, so every test built on PlayerCamera starts with idle
        // sticks.
        Controller.LeftX = Controller.LeftY = Controller.RightX = Controller.RightY = 0x80;
        return memory;
    }

    /// <summary>
    /// Reads the field back as signed, so a stored 0xFC18 comes back as -1000.
    /// </summary>
    static short Read(PSMemory memory, uint offset) => (short)memory.ReadU16(Camera + offset);

    static void Place(PSMemory memory, short x, short y, short z)
    {
        memory.WriteU16(Camera, (ushort)x);
        memory.WriteU16(Camera + 2, (ushort)y);
        memory.WriteU16(Camera + 4, (ushort)z);
    }

    [Fact]
    public void FreeCameraFliesByTheSticksOnTheCellGrid()
    {
        var memory = PlayerCamera();
        Place(memory, 1000, -500, -1000);
        // Camera+8 is the pitch word that the last part of this test checks; a yaw-only frame must
        // leave 0x200 as it is.
        memory.WriteU16(Camera + 8, 0x200);
        FreeCameraHack.Enabled = true;
        try
        {
            // With LeftY at 0 and the other sticks centred, only z moves, by 5 (from -1000 to
            // -1005). RightX at 255 turns the yaw word at Camera+10 from 0 to 24 in the same
            // frame.
            Controller.LeftY = 0;
            Controller.RightX = 255;
            FreeCameraHack.UpdateCamera(memory);
            Assert.Equal((1000, -500, -1005), (Read(memory, 0), Read(memory, 2), Read(memory, 4)));
            Assert.Equal((0x200, 24), (Read(memory, 8), Read(memory, 10)));

            // Leaving gameplay drops the flight, so the next frame starts from the game's camera,
            // and a step off the grid's x = 0 edge is refused.
            memory.WriteU16(0x800D7C28, 2);
            FreeCameraHack.UpdateCamera(memory);
            memory.WriteU16(0x800D7C28, 1);
            Place(memory, 2, -500, -1000);
            // LeftX at 0 asks for a step toward smaller x from x = 2. LeftY is back at centre, so
            // x is expected to stay 2 and z to stay -1000.
            Controller.LeftX = 0;
            Controller.LeftY = Controller.RightX = 0x80;
            FreeCameraHack.UpdateCamera(memory);
            Assert.Equal((2, -1000), (Read(memory, 0), Read(memory, 4)));

            // Pitch wraps at level: a slight upward look stays, and the stick stops it 0x300 from
            // level, short of turning over.
            memory.WriteU16(0x800D7C28, 2);
            FreeCameraHack.UpdateCamera(memory);
            memory.WriteU16(0x800D7C28, 1);
            // 0xFF0 is 0x10 short of a full 0x1000 turn, just past level. Centred sticks must
            // leave it there rather than clamp it.
            memory.WriteU16(Camera + 8, 0xFF0);
            Controller.LeftX = 0x80;
            FreeCameraHack.UpdateCamera(memory);
            Assert.Equal(0xFF0, Read(memory, 8));
            Controller.RightY = 255;
            // Forty frames of full RightY carry pitch through level to the stop. The exact 0x300
            // shows the clamp, not a frame count.
            for (int frame = 0; frame < 40; frame++) FreeCameraHack.UpdateCamera(memory);
            Assert.Equal(0x300, Read(memory, 8));
        }
        finally { FreeCameraHack.Reset(); }
    }

    [Fact]
    public void OrbitStartsAtTheCameraAndStaysAboveThePlayer()
    {
        var memory = PlayerCamera();
        // The player position words are written shifted left by 8. Unshifted, x is 1000, the
        // camera's own x, and z is 2000, 4600 along z from the camera.
        memory.WriteU32(Player + 0x27C, 1000 << 8);
        memory.WriteU32(Player + 0x284, 2000 << 8);
        Place(memory, 1000, 200, -2600);
        FreeCameraHack.OrbitEnabled = true;
        try
        {
            // The first orbit frame must take the game camera as its start, so the position does
            // not move.
            FreeCameraHack.UpdateCamera(memory);
            Assert.Equal((1000, 200, -2600), (Read(memory, 0), Read(memory, 2), Read(memory, 4)));
            Controller.RightY = 255;
            // After twenty frames of full RightY the height is expected at 128. x stays 1000
            // because player and camera share that x.
            for (int frame = 0; frame < 20; frame++) FreeCameraHack.UpdateCamera(memory);
            Assert.Equal(128, Read(memory, 2));
            Assert.Equal(1000, Read(memory, 0));

            // The free camera then starts where orbit left the camera.
            FreeCameraHack.Enabled = true;
            Controller.RightY = 0x80;
            // RightY is centred so that this frame shows only the handover.
            FreeCameraHack.UpdateCamera(memory);
            Assert.Equal(128, Read(memory, 2));
        }
        finally { FreeCameraHack.Reset(); }
    }

    [Fact]
    public void CenterGamepadSticksCentresThePlayersPad()
    {
        var memory = PlayerCamera();
        // The word at GP+0x23A is set to 1 before the call, so the context's GP must match the
        // address written.
        var context = new CpuContext { GP = 0x8008EDA0 };
        memory.WriteU16(context.GP + 0x23A, 1);
        // pad lies 34 bytes into the block whose +6 word the movement tests rewrite; its +4 word
        // holds the four bytes checked below.
        const uint pad = 0x8008F1C0 + 34;
        memory.WriteU32(pad + 4, 0);
        FreeCameraHack.OrbitEnabled = true;
        try
        {
            FreeCameraHack.CenterGamepadSticks(context, memory);
            // Orbit alone centres only the low two bytes, 0x00008080. With the free camera on as
            // well, all four bytes become 0x80.
            Assert.Equal(0x00008080u, memory.ReadU32(pad + 4));
            FreeCameraHack.Enabled = true;
            FreeCameraHack.CenterGamepadSticks(context, memory);
            Assert.Equal(0x80808080u, memory.ReadU32(pad + 4));
        }
        finally { FreeCameraHack.Reset(); }
    }

    /// <summary>A player whose motion keyframe heading is 0x1000, with the camera yaw at a quarter turn.</summary>
    static PSMemory Moving()
    {
        var memory = PlayerCamera();
        memory.WriteU32(Player + 0x20, Motion);
        memory.WriteU32(Motion + 0x04, Initial);
        memory.WriteU32(Initial + 0x40, 0x1000);
        // 0x800D763A is Camera+10, the word the free camera test turns with RightX; here it puts
        // the yaw at 0x400.
        memory.WriteU16(0x800D763A, 0x400);
        // 0x1111 is a marker: a transformed poll replaces it and an untouched one keeps it, as the
        // Elden test checks.
        memory.WriteU16(0x8008F1C0 + 6, 0x1111);
        return memory;
    }

    [Fact]
    public void MovementTurnsThePlayerTowardCameraYawPlusStick()
    {
        var memory = Moving();
        MovementHack.Enabled = true;
        try
        {
            // With the stick full left, the input word is expected to become 0x0080. The word at
            // Motion+0x48 is expected to become 0x7000, written as 0x8000 minus the keyframe
            // heading 0x1000.
            Controller.LeftX = 0;
            MovementHack.TransformInput(new CpuContext(), memory);
            Assert.Equal(0x0080, memory.ReadU16(0x8008F1C0 + 6));
            Assert.Equal(0x8000u - 0x1000u, memory.ReadU32(Motion + 0x48));

            // LeftX 0x78 is 8 below centre. The input word becomes 0x8080, while the expected
            // value at Motion+0x48 is again 0x7000.
            Controller.LeftX = 0x78;
            MovementHack.TransformInput(new CpuContext(), memory);
            Assert.Equal(0x8080, memory.ReadU16(0x8008F1C0 + 6));
            Assert.Equal(0x7000u, memory.ReadU32(Motion + 0x48));
        }
        finally { MovementHack.Reset(); }
    }

    [Fact]
    public void EldenControlsTransformsOnlyTheCombatPoll()
    {
        var memory = Moving();
        MovementHack.Enabled = EldenControls.Enabled = true;
        Controller.LeftX = 0;
        try
        {
            // This call differs from the combat one only by its return address, and nothing is
            // stored at SP+20 for it, so the input word keeps its 0x1111 marker.
            var other = new CpuContext { RA = 0x80070100, SP = 0x801FFF00 };
            MovementHack.TransformInput(other, memory);
            Assert.Equal(0x1111, memory.ReadU16(0x8008F1C0 + 6));

            // The combat poll is recognised by return address 0x80070064 together with 0x80044780
            // stored at SP+20. The input is then rewritten as in the movement test.
            var combat = new CpuContext { RA = 0x80070064, SP = 0x801FFF00 };
            memory.WriteU32(combat.SP + 20, 0x80044780);
            MovementHack.TransformInput(combat, memory);
            Assert.Equal(0x0080, memory.ReadU16(0x8008F1C0 + 6));
        }
        finally
        {
            MovementHack.Reset();
            EldenControls.Enabled = false;
        }
    }

    [Fact]
    public void DrawDistancePoolsAndLimits()
    {
        var memory = new PSMemory(8u * 1024 * 1024);
        // This marker lies inside the quad buffer's range. It reads 0 afterwards, which shows that
        // quad allocation clears the space it hands out.
        memory.WriteU32(0x80480010, 0xDEADBEEF);
        Assert.Equal(0x80400000u, DrawDistanceHack.AllocatePacketBuffer(memory, 0x1000, quad: false));
        Assert.Equal(0x80480000u, DrawDistanceHack.AllocatePacketBuffer(memory, 0x1000, quad: true));
        Assert.Equal(0u, memory.ReadU32(0x80480010));
        // A second non-quad request starts at 0x80500000, past both earlier buffers, not right
        // after the first one.
        Assert.Equal(0x80500000u, DrawDistanceHack.AllocatePacketBuffer(memory, 0x2000, quad: false));
        Assert.Equal(0x80370000u, DrawDistanceHack.ModelTriangleBuffer(0x2000));
        // 0x803FFFFC is the word just below the first buffer at 0x80400000, so it must not count
        // as a packet buffer.
        Assert.True(DrawDistanceHack.IsPacketBuffer(0x80500000) && !DrawDistanceHack.IsPacketBuffer(0x803FFFFC));
        // Two model quad buffers are handed out; the third request, for 0x5000, throws.
        DrawDistanceHack.ModelQuadBuffer(0x3000);
        DrawDistanceHack.ModelQuadBuffer(0x4000);
        Assert.Throws<InvalidOperationException>(() => DrawDistanceHack.ModelQuadBuffer(0x5000));

        // The default limits 896 and 768 equal the constants that the test disc's lifted functions
        // compare S1 against.
        Assert.Equal((896, 768, 1024u), (DrawDistanceHack.QuadItemLimit, DrawDistanceHack.TriangleItemLimit, DrawDistanceHack.ModelTriangleItemLimit));
        DrawDistanceHack.Enabled = true;
        try { Assert.Equal((8192, 8192, 4096u), (DrawDistanceHack.QuadItemLimit, DrawDistanceHack.TriangleItemLimit, DrawDistanceHack.ModelTriangleItemLimit)); }
        finally { DrawDistanceHack.Enabled = false; }
    }

    [Fact]
    public void SceneryCellsPastFiftyStayOutsideGameMemory()
    {
        var memory = new PSMemory(8u * 1024 * 1024);
        // Cell 10 is within fifty, so its pointer lands in game memory.
        DrawDistanceHack.WriteCellPointer(memory, 10, 0x80140000, 0x80150000);
        Assert.Equal(0x80150000u, memory.ReadU32(0x80140000));
        // Cell 60 is past fifty. The game word stays 0, and the value kept outside memory is what
        // ReadCellPointer returns.
        DrawDistanceHack.WriteCellPointer(memory, 60, 0x80140004, 0x80160000);
        Assert.Equal(0u, memory.ReadU32(0x80140004));
        Assert.Equal(0x80160000u, DrawDistanceHack.ReadCellPointer(memory, 60, 0x80140004));
        // Cell 800 lies beyond the outside store too, so the read throws.
        Assert.Throws<IndexOutOfRangeException>(() => DrawDistanceHack.ReadCellPointer(memory, 800, 0));

        // Coordinates are 8-byte entries from this base. +8 is entry 1, and 50*8+4 is the second
        // word of entry 50, the first entry kept outside memory.
        const uint coordinates = 0x8009DF48;
        DrawDistanceHack.WriteCellCoordinate(memory, coordinates + 8, 7);
        DrawDistanceHack.WriteCellCoordinate(memory, coordinates + 50 * 8 + 4, 9);
        Assert.Equal((7u, 0u), (memory.ReadU32(coordinates + 8), memory.ReadU32(coordinates + 50 * 8 + 4)));
        Assert.Equal(9u, DrawDistanceHack.ReadCellCoordinate(memory, coordinates + 50 * 8 + 4));
        // An address 2 bytes into entry 50 is no word of it, so the read throws.
        Assert.Throws<IndexOutOfRangeException>(() => DrawDistanceHack.ReadCellCoordinate(memory, coordinates + 50 * 8 + 2));
    }

    [Fact]
    public void DrawDistanceScalesRangesByTheExtraPercent()
    {
        try
        {
            // 300 is more than the setting holds: it reads back as 244, with a cell radius of 20.
            DrawDistanceHack.ExtraPercent = 300;
            Assert.Equal((244, 20u), (DrawDistanceHack.ExtraPercent, DrawDistanceHack.CellRadius));
            DrawDistanceHack.ExtraPercent = 50;
            // Disabled, the prop distance passes through, but the squared radius is scaled anyway:
            // 1000 × 1.5² = 2250.
            Assert.Equal(1000u, DrawDistanceHack.AdjustPropDistance(1000));
            Assert.Equal(2250u, DrawDistanceHack.AdjustRadiusSquared(1000));
            DrawDistanceHack.Enabled = true;
            // Enabled, 50 percent extra gives 1000 × 150 / 100 = 1500.
            Assert.Equal(1500u, DrawDistanceHack.AdjustPropDistance(1000));
            DrawDistanceHack.FogShift = 100;
            // FogShift is added: 1000 + 100 = 1100. 0xFFF0 + 100 = 0x10054 passes 16 bits, so the
            // result is held at 0xFFFF.
            Assert.Equal((1100u, 0xFFFFu), (DrawDistanceHack.AdjustFogStart(1000), DrawDistanceHack.AdjustFogStart(0xFFF0)));
        }
        finally
        {
            DrawDistanceHack.Enabled = false;
            // These are static settings, so they are put back for the other tests.
            DrawDistanceHack.ExtraPercent = DrawDistanceHack.FogShift = 0;
        }
    }

    [Fact]
    public void OrderingTableSplicesTheExtendedDepthsBeforeTheFarLayer()
    {
        // far is native entry 2044, the layer the extended depths are linked in front of. extra is
        // where BeforeClear puts the 8192 extended entries.
        const uint table = 0x80150000, extra = 0x80300000, far = table + 2044 * 4;
        var memory = new PSMemory(8u * 1024 * 1024);
        // A reversed native table: each entry links to the one before it, entry 0 ends the list.
        void ClearNative()
        {
            // Entries hold 24-bit links, and 0xFFFFFF is the end marker.
            for (uint i = 0; i < 2283; i++) memory.WriteU32(table + i * 4, i == 0 ? 0xFFFFFFu : (table + (i - 1) * 4) & 0xFFFFFF);
            // BeforeClear gets the same table address and the 2283-entry count that the native
            // clear uses, and builds the extended chain.
            OrderingTableHack.BeforeClear(new CpuContext { A0 = table, A1 = 2283 }, memory);
        }
        ClearNative();
        // extra[0] links to native entry 2043, and each extra entry links to the one before it, up
        // to extra[8191]. The extended chain therefore ends in the native entries below far.
        Assert.Equal((table + 2043 * 4) & 0xFFFFFF, memory.ReadU32(extra));
        Assert.Equal((extra + 8190 * 4) & 0xFFFFFF, memory.ReadU32(extra + 8191 * 4));

        // With the fix off, depths are only masked: 3000 & 0x7FF = 952.
        Assert.Equal(3000u & 0x7FF, OrderingTableHack.DepthIndex(3000, table));
        DrawDistanceHack.Enabled = true;
        try
        {
            Assert.Equal(100u, OrderingTableHack.DepthIndex(100, table));
            // With the fix on, depth 3000 lands at 3000 - 2044 = 956 in the extended table. The
            // index counts from table, so it reaches extra. DepthOffset gives the same result from
            // a byte offset (3000 × 4).
            Assert.Equal(extra + 956 * 4, table + OrderingTableHack.DepthIndex(3000, table) * 4);
            Assert.Equal(extra + 956 * 4, table + OrderingTableHack.DepthOffset(3000 * 4, table));
        }
        finally { DrawDistanceHack.Enabled = false; }

        // Submission starts at the last native entry, the head of the reversed list.
        var submit = new CpuContext { A0 = table + 2282 * 4 };
        OrderingTableHack.BeforeSubmit(submit, memory);
        // far now links to extra[8191]. The walk goes from far down the extended entries to
        // extra[0], then on to native entry 2043 and below.
        Assert.Equal((extra + 8191 * 4) & 0xFFFFFF, memory.ReadU32(far));
        // With far restored and no clear in between, a second submit leaves the link as it is, so
        // the splice is made once per clear.
        memory.WriteU32(far, (table + 2043 * 4) & 0xFFFFFF);
        OrderingTableHack.BeforeSubmit(submit, memory);
        Assert.Equal((table + 2043 * 4) & 0xFFFFFF, memory.ReadU32(far));

        // After a fresh clear, a far entry that links to itself, or that ends the list, is refused
        // with its own message.
        ClearNative();
        memory.WriteU32(far, far & 0xFFFFFF);
        Assert.Equal("Invalid native far-layer chain",
            Assert.Throws<InvalidOperationException>(() => OrderingTableHack.BeforeSubmit(submit, memory)).Message);
        memory.WriteU32(far, 0xFFFFFF);
        Assert.Equal("Missing native far-layer boundary",
            Assert.Throws<InvalidOperationException>(() => OrderingTableHack.BeforeSubmit(submit, memory)).Message);
    }

    [Fact]
    public void ViewCullingWidensThePlanesForWidescreenAndRestoresThem()
    {
        const uint camera = 0x80130000;
        var memory = new PSMemory(8u * 1024 * 1024);
        // Each of the four planes gets 100 at its offset and 4000 four bytes on; the test reads
        // the pair at 0xC8 and 0xCC as x and y.
        foreach (var offset in new uint[] { 0xC8, 0xD0, 0xF8, 0x100 }) { memory.WriteU16(camera + offset, 100); memory.WriteU16(camera + offset + 4, 4000); }
        // With WideAspect at 0, the planes stay as they are.
        using (ViewCullingHack.Prepare(memory, camera)) Assert.Equal(100, memory.ReadU16(camera + 0xC8));
        Display.WideAspect = 16f / 9f;
        try
        {
            // At 16:9 the plane at 0xC8 turns from atan2(100, 4000) ≈ 0.025 rad to about 0.78 rad.
            // Its length, about 4001.2, holds to the nearest unit.
            using (ViewCullingHack.Prepare(memory, camera))
            {
                double x = (short)memory.ReadU16(camera + 0xC8), y = (short)memory.ReadU16(camera + 0xCC);
                Assert.InRange(Math.Atan2(x, y), 0.77, 0.79);
                Assert.Equal(Math.Sqrt(100 * 100 + 4000 * 4000), Math.Sqrt(x * x + y * y), 0);
            }
            // Disposing the handle puts the original words back.
            Assert.Equal((100, 4000), (memory.ReadU16(camera + 0xC8), memory.ReadU16(camera + 0xCC)));
        }
        finally { Display.WideAspect = 0f; }
    }

    [Fact]
    public void RenderTraceCapturesACorruptPacketList()
    {
        using var folder = new TestFolder();
        // The working directory moves into the test folder. The report and the RAM dump are then
        // expected under the folder's research/render-corruption path.
        Directory.SetCurrentDirectory(Directory.CreateDirectory(folder["run"]).FullName);
        // This variable turns the trace on; it is cleared in finally so later tests do not write
        // reports.
        Environment.SetEnvironmentVariable("NC_RENDER_TRACE", "1");
        try
        {
            var memory = new PSMemory(8u * 1024 * 1024);
            // A flat triangle of four words, linked to a packet whose textured quad runs past its two words.
            memory.WriteU32(0x80140000, 4u << 24 | 0x140100);
            memory.WriteU32(0x80140004, 0x20FFFFFF);
            memory.WriteU32(0x80140100, 2u << 24 | 0xFFFFFF);
            memory.WriteU32(0x80140104, 0x2C808080);
            // From the submit address, the trace follows the link to 0x80140100. There, command
            // 0x2C808080 needs 9 words with only 2 in the packet, so it writes a text report and a
            // dump of all RAM.
            RenderCommandTrace.BeforeSubmit(new CpuContext { A0 = 0x80140000 }, memory);
            var report = File.ReadAllText(folder["research/render-corruption/command-fault-1.txt"]);
            Assert.StartsWith("[gpu-command-fault] packet=00140100 submit=80140000", report);
            Assert.Contains("truncated 2C808080 (9 words, 2 available)", report);
            Assert.Equal(memory.Ram, File.ReadAllBytes(folder["research/render-corruption/command-fault-1.ram"]));
        }
        finally { Environment.SetEnvironmentVariable("NC_RENDER_TRACE", null); }
    }

    [Fact]
    public void FogNeutralisesTheGameDepthCueOnlyWhileOn()
    {
        // With fog off, the start and the factor pass through unchanged.
        Assert.Equal((1234u, 56u), (FogHack.AdjustStart(1234), FogHack.Factor(56)));
        FogHack.Enabled = true;
        try
        {
            FogHack.Mode = 0;
            Assert.Equal((1234u, 56u), (FogHack.AdjustStart(1234), FogHack.Factor(56)));
            FogHack.Mode = 2;
            // Mode 2 pushes the start to 0x7FFFFFFF and zeroes the factor; mode 0 changes nothing
            // even with fog on.
            Assert.Equal((0x7FFFFFFFu, 0u), (FogHack.AdjustStart(1234), FogHack.Factor(56)));
        }
        finally { FogHack.Enabled = false; }
    }
}
