/*
 * Extends the game's native ordering table with 8192 extra depth slots, each table getting its own
 * separate memory region. BeforeClear and ResetPointers build a table's extra chain. While
 * DrawDistanceHack is enabled, DepthIndex and DepthOffset redirect depths that reach past the
 * native boundary into that region. BeforeSubmit links the region into the native chain once after
 * each rebuild, just before submission. Up to four tables are tracked, keyed by their native base
 * address.
 */
using System;
using System.Collections.Generic;
using RecompOne.Runtime;
using RecompOne.Runtime.Context;

namespace NightmareCreatures;

/// <summary>
/// Native renderer-state hack. The native PlayStation OT is 2283 entries and its last entry forms the far layer.
/// This keeps the same native layers, then inserts 8192 normal-depth slots immediately before that final boundary.
/// </summary>
public static class OrderingTableHack
{
    public const uint OriginalCount = 2283, WorldStart = 134, WorldCount = 8192, InsertAt = 2044, Count = WorldCount;
    public static long ExtendedDepthSamples { get; private set; }
    public static uint PeakDepthIndex { get; private set; }
    /// <summary>
    /// Without DrawDistanceHack the index is masked to 11 bits (0 to 2047); with it, the value is
    /// read as signed and clamped to 0 to 8191, so negative depths land on slot 0.
    /// </summary>
    public static uint DepthIndex(uint value) => DrawDistanceHack.Enabled ? (uint)Math.Clamp((int)value, 0, (int)Count - 1) : value & 0x7ff;
    public static uint DepthIndex(uint value, uint tableBase)
    {
        if (!DrawDistanceHack.Enabled) return value & 0x7ff;
        // Unsigned subtraction turns each comparison into a single range check: a value whose
        // address already falls in an extra region was converted earlier and is returned
        // unchanged.
        foreach (Page p in Pages.Values)
            if (tableBase - p.Original < OriginalCount * 4 && tableBase + (value << 2) - p.Extra < Count * 4) return value;
        if ((int)value > 0) PeakDepthIndex = Math.Max(PeakDepthIndex, value);
        uint compact = DepthIndex(value);
        foreach (Page p in Pages.Values)
        {
            uint offset = tableBase - p.Original;
            if (offset >= OriginalCount * 4 || (offset & 3) != 0) continue;
            // index is the absolute native entry the depth would hit; entries before InsertAt keep
            // their native slot.
            uint index = offset / 4 + compact;
            if (index < InsertAt) return compact;
            ExtendedDepthSamples++;
            // Example: tableBase at entry 100 with depth 3000 gives index 3100 and extended slot
            // 1056, capped at 8191; the result is the entry distance from tableBase to Extra +
            // 4224, using unsigned wrap-around so it holds whichever address is lower.
            uint extended = Math.Min(Count - 1, index - InsertAt);
            return (p.Extra + extended * 4 - tableBase) >> 2;
        }
        // No tracked table contains tableBase, so the native 11-bit index is used.
        return value & 0x7ff;
    }
    public static uint DepthOffset(uint value, uint tableBase)
    {
        // value is a byte offset; the arithmetic shift turns it into a signed entry index before
        // conversion.
        uint entry = DepthIndex((uint)((int)value >> 2), tableBase);
        return entry * 4;
    }

    private static readonly Dictionary<uint, Page> Pages = new();
    private sealed class Page { public uint Original, Extra; public bool Initialized, Spliced; }
    private static Page Get(uint original)
    {
        if (!Pages.TryGetValue(original, out Page? p))
        {
            if (Pages.Count >= 4) throw new InvalidOperationException("Too many ordering-table pages");
            // Each page gets its own 64 KiB block starting at 0x80300000; the 8192 four-byte slots
            // use 32 KiB of it.
            p = new Page { Original = original, Extra = 0x8030_0000u + (uint)Pages.Count * 65536u };
            Pages.Add(original, p);
        }
        return p;
    }
    private static void Clear(Page page, RecompOne.Runtime.Memory.PSMemory mem)
    {
        for (uint i = 0; i < Count; i++)
        {
            // Slot i links to slot i - 1 and slot 0 links to native entry InsertAt - 1, the same
            // backward linking a cleared table has; links are written as 24-bit addresses with a
            // zero top byte.
            uint next = i == 0 ? (page.Original + (InsertAt - 1) * 4) : (page.Extra + (i - 1) * 4);
            mem.WriteU32(page.Extra + i * 4, next & 0x00ff_ffff);
        }
        // A rebuilt chain is no longer linked into the native one, so the next BeforeSubmit
        // splices it again.
        page.Initialized = true; page.Spliced = false;
    }
    public static void BeforeClear(CpuContext c, RecompOne.Runtime.Memory.PSMemory mem)
    {
        // Only clears of exactly 2283 entries are handled, and targets inside the 0x80300000 to
        // 0x8033FFFF extra regions are ignored.
        if (c.A1 != OriginalCount || (c.A0 >= 0x8030_0000 && c.A0 < 0x8034_0000)) return;
        Clear(Get(c.A0), mem);
    }
    public static void ResetPointers(CpuContext c, RecompOne.Runtime.Memory.PSMemory mem)
    {
        // A fixed offset from A0 selects the page, creating it on first use; its chain is built
        // only if it has never been initialised.
        Page p = Get(c.A0 - 8288 + 112);
        if (!p.Initialized) Clear(p, mem);
    }

    /// <summary>
    /// Called immediately before native DrawOTag has read its caller's a0/a1. Splices the extended region
    /// into the real native OT chain once, at the boundary where far-layer entries begin.
    /// </summary>
    public static void BeforeSubmit(CpuContext c, RecompOne.Runtime.Memory.PSMemory mem)
    {
        foreach (Page p in Pages.Values)
        {
            uint offset = c.A0 - p.Original;
            // Skips tables already spliced and submissions that start outside the table or before
            // entry InsertAt.
            if (offset >= OriginalCount * 4 || offset / 4 < InsertAt || p.Spliced) continue;
            // The walk starts at entry InsertAt and follows links through any primitives queued
            // there until one links to entry InsertAt - 1.
            uint far = p.Original + InsertAt * 4, prev = far - 4 & 0x00ff_ffff, cur = far;
            var seen = new HashSet<uint>();
            while (true)
            {
                if (!seen.Add(cur)) throw new InvalidOperationException("Invalid native far-layer chain");
                uint word = mem.ReadU32(cur), next = word & 0x00ff_ffff;
                // That link is redirected to the last extra slot, keeping its top byte, so the
                // chain runs far entries, extra slots 8191 down to 0, then native entries below
                // InsertAt; only the first matching table is spliced per call.
                if (next == prev) { mem.WriteU32(cur, (word & 0xff00_0000) | ((p.Extra + (Count - 1) * 4) & 0x00ff_ffff)); p.Spliced = true; return; }
                // A link with bit 23 set, a repeated address or more than 20000 steps means the
                // boundary cannot be reached, and the walk throws instead of looping.
                if ((next & 0x0080_0000) != 0 || seen.Count > 20000) throw new InvalidOperationException("Missing native far-layer boundary");
                // Links hold 24-bit addresses; OR-ing in 0x80000000 turns them into the addresses
                // used for reads.
                cur = 0x8000_0000 | next;
            }
        }
    }
}
