/*
 * Holds the tunable draw-distance settings and the memory layout used when they exceed the stock
 * limits. The ExtraPercent, FogShift and CellLimit setters clamp their values, and the radius and
 * Adjust members scale the game's values from them. Each render packet page gets one of four
 * slots, and that slot is shared by the packet, model triangle and model quad pools. Scenery cell
 * pointers and coordinates past the first 50 cells are redirected from emulated memory into host
 * arrays.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using RecompOne.Runtime.Context;
using RecompOne.Runtime.Memory;

namespace NightmareCreatures;

/// <summary>
/// Experimental scenery range control.
/// </summary>
public static class DrawDistanceHack
{
    public const int ObjectListCapacity = 65536;
    public const uint VisibleObjectsBase = 0x80200000;
    public const uint PreviousObjectsBase = 0x80220000;
    public const uint NewObjectsBase = 0x80240000;
    public const int MaxExtraPercent = 244;
    public static volatile bool Enabled;
    public const int MaxQuadItems = 8192;
    public const int MaxTriangleItems = 8192;
    public const int MaxModelTriangleItems = 4096;
    public const int MaxModelQuadItems = 2048;
    public const int MaxFogShift = 8192;
    public const int OriginalCellLimit = 50;
    public const int MaxCellLimit = 800;
    const uint CellCoordinatesBase = 0x8009df48;
    static int _extraPercent, _fogShift;

    /// <summary>
    /// Enabled switches between the larger pools and the fixed stock counts, for example 8192 quads
    /// versus 896.
    /// </summary>
    public static int QuadItemLimit => Enabled ? MaxQuadItems : 896;
    public static int TriangleItemLimit => Enabled ? MaxTriangleItems : 768;
    public static bool IsPacketBuffer(uint address)
        => address >= 0x80400000 && address < 0x80800000;

    static readonly System.Collections.Generic.Dictionary<uint, int> PacketPages = new();

    /// <summary>
    /// Slot n owns the 1 MiB at 0x80400000 plus n MiB, with triangles in its lower half and quads
    /// in the upper half. For example, the second page's quad pool starts at 0x80580000. The pool
    /// is zeroed word by word before it is returned.
    /// </summary>
    public static uint AllocatePacketBuffer(PSMemory mem, uint page, bool quad)
    {
        int index = RenderPageIndex(page);
        uint address = 0x80400000u + (uint)(index * 1048576 + (quad ? 524288 : 0));
        uint bytes = quad ? 426036u : 327720u;
        for (uint i = 0; i < bytes; i += 4)
            mem.WriteU32(address + i, 0);
        Console.Error.WriteLine(
            $"[draw-distance] {(quad ? "quad" : "triangle")} pool page={page:X8} "
            + $"address={address:X8} bytes={bytes}");
        return address;
    }

    public static uint ModelTriangleItemLimit => Enabled ? MaxModelTriangleItems : 1024u;
    /// <summary>
    /// Uses the same slot index as the page's packet pools, with slots 0x30000 bytes apart.
    /// </summary>
    public static uint ModelTriangleBuffer(uint page)
        => 0x80340000u + (uint)(RenderPageIndex(page) * 196608);

    public static uint ModelQuadItemLimit => Enabled ? MaxModelQuadItems : 512u;

    public static uint ModelQuadBuffer(uint page)
        => 0x80260000u + (uint)(RenderPageIndex(page) * 131072);

    /// <summary>
    /// Pages get slots in first-seen order. Entries are only added, so a fifth distinct page
    /// throws.
    /// </summary>
    static int RenderPageIndex(uint page)
    {
        if (!PacketPages.TryGetValue(page, out int index))
        {
            index = PacketPages.Count;
            if (index >= 4) throw new InvalidOperationException("Too many render packet pages");
            PacketPages.Add(page, index);
        }
        return index;
    }
    public static int ExtraPercent
    {
        get => Volatile.Read(ref _extraPercent);
        set => Volatile.Write(ref _extraPercent,
            Math.Clamp(value, 0, MaxExtraPercent));
    }
    public static int FogShift
    {
        get => Volatile.Read(ref _fogShift);
        set => Volatile.Write(ref _fogShift, Math.Clamp(value, 0, MaxFogShift));
    }

    static int _cellLimit = OriginalCellLimit;
    static readonly uint[] ExtraCellPointers = new uint[MaxCellLimit - OriginalCellLimit];
    static readonly uint[] ExtraCellCoordinates = new uint[(MaxCellLimit - OriginalCellLimit) * 2];
    public static int CellLimit
    {
        get => Volatile.Read(ref _cellLimit);
        set => Volatile.Write(ref _cellLimit, Math.Clamp(value, OriginalCellLimit, MaxCellLimit));
    }

    public static void WriteCellPointer(PSMemory mem, uint index,
        uint address, uint value)
    {
        // For cells 50 to 799 the address is ignored and the value lives in the host array; index
        // 800 and above throws.
        if (index < OriginalCellLimit) mem.WriteU32(address, value);
        else ExtraCellPointers[ExtraIndex(index)] = value;
    }

    public static uint ReadCellPointer(PSMemory mem, uint index, uint address)
        => index < OriginalCellLimit
            ? mem.ReadU32(address)
            : ExtraCellPointers[ExtraIndex(index)];

    public static void WriteCellCoordinate(PSMemory mem, uint address, uint value)
    {
        // Each cell uses 8 bytes, so offsets below 400 stay in stock memory. Base+400 maps to
        // array entry 0 and base+404 to entry 1. An address below the base wraps to a huge
        // unsigned offset and throws.
        uint offset = address - CellCoordinatesBase;
        if (offset < OriginalCellLimit * 8u) mem.WriteU32(address, value);
        else ExtraCellCoordinates[CoordinateIndex(offset)] = value;
    }

    public static uint ReadCellCoordinate(PSMemory mem, uint address)
    {
        uint offset = address - CellCoordinatesBase;
        return offset < OriginalCellLimit * 8u
            ? mem.ReadU32(address) : ExtraCellCoordinates[CoordinateIndex(offset)];
    }

    static int ExtraIndex(uint index)
    {
        if (index >= MaxCellLimit)
            throw new IndexOutOfRangeException($"Scenery cell {index} exceeds {MaxCellLimit}");
        return (int)index - OriginalCellLimit;
    }

    static int CoordinateIndex(uint offset)
    {
        if (offset >= MaxCellLimit * 8u || (offset & 3) != 0)
            throw new IndexOutOfRangeException($"Scenery coordinate offset 0x{offset:X} exceeds buffer");
        return (int)((offset - OriginalCellLimit * 8u) / 4u);
    }

    /// <summary>
    /// Rounds up in units of 512: ExtraPercent 100 gives 6 + (2816 + 511) / 512 = 12, and 244 gives
    /// 6 + 7382 / 512 = 20. Unlike PropCellRadius, it ignores Enabled.
    /// </summary>
    public static uint CellRadius
        => 6u + (uint)((2816 * ExtraPercent / 100 + 0x1ff) / 0x200);
    public static uint PropCellRadius
        => Enabled ? (5u * (uint)(100 + ExtraPercent) + 99) / 100 : 5u;
    public static uint AdjustPropDistance(uint original)
    {
        if (!Enabled || ExtraPercent == 0) return original;
        return (uint)Math.Min(0x3fffff, (ulong)original * (uint)(100 + ExtraPercent) / 100);
    }
    /// <summary>
    /// The input is a squared value, so the scale is applied twice. ExtraPercent 100 multiplies it
    /// by 200 * 200 / 10000 = 4, capped at int.MaxValue.
    /// </summary>
    public static uint AdjustRadiusSquared(uint original)
    {
        if (ExtraPercent == 0) return original;
        ulong scale = (ulong)(100 + ExtraPercent);
        return (uint)Math.Min(int.MaxValue, (ulong)original * scale * scale / 10000);
    }

    public static uint AdjustFogStart(uint original)
        => FogShift == 0 ? original
            : (uint)Math.Min(0xffff, (ulong)original + (uint)FogShift);
}
