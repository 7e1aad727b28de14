/*
 * Tags emulated GPU vertices with depth and ownership so that fog can be applied per model.
 * RecordModelPacket hashes a packet's command words and stores its projected points, the current
 * GTE transform serial and player/HUD flags. TagModelVertex then rehashes the words a vertex came
 * from, finds that record, and copies the nearest point's depth and transform onto the vertex.
 * BeginActor/EndActor and BeginHud/EndHud bracket drawing so that each transform serial issued
 * inside them is marked in ring tables. While Enabled is set and Mode is nonzero, AdjustStart and
 * Factor replace the game's own values.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using RecompOne.Runtime;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Memory;

namespace NightmareCreatures;

public static class FogHack {
	public static volatile bool Enabled;
	private static bool drawingPlayer;
	private static int hudNesting;
	private static int playerStart;
	private static int actorTraces, packetTraces, tagTraces, hudTraces, hudTagTraces;
	private static long packetSerial;
	private const uint playerActor = 0x800CE9C4;
	private static int modelDepthScale = 16;
	/// <summary>
	/// Ring tables are indexed by serial &amp; 65535, and an entry counts only when its stored
	/// serial equals the one queried, so a slot reused by a serial 65536 apart reads as absent.
	/// </summary>
	private static readonly int[] distanceSerials = new int[65536];
	private static readonly float[] distanceDivisors = new float[65536];
	/// <summary>
	/// Returns 1 for serial 0 or a mismatched slot: after serial 65537 is recorded, a query for 1
	/// gives 1.
	/// </summary>
	public static float DistanceDivisor(int serial) =>
		serial > 0 && Volatile.Read(ref distanceSerials[serial & 65535]) == serial ?
			Volatile.Read(ref distanceDivisors[serial & 65535]) : 1;
	private static readonly System.Collections.Generic.Stack<int> hudStarts = new();
	private static readonly int[] hudTransforms = new int[65536];
	public static bool IsHudTransform(int serial) => serial > 0 &&
		Volatile.Read(ref hudTransforms[serial & 65535]) == serial;

	public static void SetModelDepthScale(int scale) => modelDepthScale = scale;

	public static void BeginHud() {
		hudNesting++;
		// The stack keeps the first serial of each scope, so nested scopes mark their own ranges.
		hudStarts.Push(Gte.TransformSerial + 1);
		if (trace && hudTraces++ < 4)
			Console.Error.WriteLine($"[fog-hud] screen model scope");
	}

	public static void EndHud() {
		// An unbalanced EndHud is ignored, so the stack is never popped while empty.
		if (hudNesting == 0) return;
		int first = hudStarts.Pop();
		// Marks serials from the scope's first through the current one, capped at one table
		// length; if no transform ran, first exceeds last and nothing is marked.
		for (int last = Gte.TransformSerial, i = first; i <= last && i - first < hudTransforms.Length; i++)
			Volatile.Write(ref hudTransforms[i & 65535], i);
		hudNesting--;
	}

	private static readonly int[] playerTransforms = new int[65536];
	private static readonly bool trace = Environment.GetEnvironmentVariable("NC_FOG_CAPTURE") == "1";
	private static readonly ConcurrentDictionary<PacketKey, ModelPacket> modelPackets = new();
	private static readonly System.Collections.Generic.Queue<(PacketKey Key, long Stamp)> history = new();

	public static bool IsPlayerTransform(int serial) => serial > 0 &&
		Volatile.Read(ref playerTransforms[serial & 65535]) == serial;

	/// <summary>
	/// Reads words from memory at command unless an array is given; an unknown opcode yields the
	/// default key.
	/// </summary>
	private static PacketKey Key(uint command, IMemory memory, uint[]? words = null) {
		uint Word(int f) => words is null ? memory.ReadU32(command + (uint)f * 4) : words[f];
		// Masking with 0xFC drops the low two opcode bits, so variants differing only there share
		// a word count.
		var op = Word(0) >> 24 & 0xFC;
		int count = op switch {
			0x20 => 4,
			0x24 => 7,
			0x28 => 5,
			0x2C => 9,
			0x30 => 6,
			0x34 => 9,
			0x38 => 8,
			0x3C => 12,
			_ => 0
		};
		if (count == 0) return default;
		// Two independent 64-bit mixes over the same words make it less likely that two packets
		// share a key.
		ulong a = 0xCBF29CE484222325, b = 0x6C62272E07BB0142;
		for (int i = 0; i < count; i++) {
			uint w = Word(i);
			a = (a ^ w) * 0x100000001B3;
			b = (b + w + 0x9E3779B9UL) * 0xC2B2AE3D27D4EB4FUL;
		}
		return new(a, b);
	}

	public static void BeginActor(uint actor) {
		// Compares against the value stored at playerActor; with no memory the comparison is
		// false.
		drawingPlayer = actor == Runtime.Mem?.ReadU32(playerActor);
		playerStart = drawingPlayer ? Gte.TransformSerial + 1 : 0;
		if (trace && actorTraces++ < 8)
			Console.Error.WriteLine($"[fog-owner] actor={actor:X8} player={Runtime.Mem?.ReadU32(playerActor):X8} match={drawingPlayer}");
	}

	public static void EndActor() {
		if (drawingPlayer)
			for (int last = Gte.TransformSerial, i = playerStart; i <= last && i - playerStart < playerTransforms.Length; i++)
				Volatile.Write(ref playerTransforms[i & 65535], i);
		drawingPlayer = false;
		playerStart = 0;
	}

	public static void RecordModelPacket(IMemory memory, uint packet, uint a, uint b, uint c, uint d = 0) {
		// XY comes from the word at i, and depth from the halfword at i + 4 times modelDepthScale.
		ModelPoint Point(uint i) => new(memory.ReadU32(i), (float)memory.ReadU16(i + 4) * modelDepthScale);
		if (!Enabled) return;
		if (trace && drawingPlayer) {
			if (packetTraces++ < 4) Console.Error.WriteLine($"[fog-owner] packet={packet:X8}");
		}
		// Hashing starts at packet + 4, so TagModelVertex must be given that same address for keys
		// to match.
		var key = Key(packet + 4, memory);
		long stamp = ++packetSerial;
		int transform = Gte.TransformSerial;
		ref float divisor = ref distanceDivisors[transform & 65535];
		// A divisor of 4 is used at the default scale of 16, otherwise 1.
		Volatile.Write(ref divisor, modelDepthScale == 16 ? 4 : 1);
		Volatile.Write(ref distanceSerials[transform & 65535], transform);
		// A repeated key overwrites the earlier record; Count is 3 when d is 0, otherwise 4.
		modelPackets[key] = new(memory.ReadU32(packet + 4), drawingPlayer, hudNesting > 0,
			Point(a), Point(b), Point(c), d == 0 ? default : Point(d), d == 0 ? 3 : 4, stamp,
			transform);
		history.Enqueue((key, stamp));
		// Evicts a key only if its stamp still matches, so a newer packet that reused the key
		// survives.
		while (history.Count > 65536) {
			var old = history.Dequeue();
			if (modelPackets.TryGetValue(old.Key, out var p) && p.Stamp == old.Stamp)
				modelPackets.TryRemove(old.Key, out _);
		}
	}

	public static HleVertex TagModelVertex(uint command, IMemory memory,
	HleVertex v, int offsetX, int offsetY, uint[]? words = null) {
		if (command == 0 && words is null) return v;
		if (!modelPackets.TryGetValue(Key(command, memory, words), out var p)) return v;
		if (trace && p.Player && tagTraces++ < 4)
			Console.Error.WriteLine($"[fog-owner] tagged={command:X8}");
		float best = float.MaxValue, depth = 0;
		for (int i = 0; i < p.Count; i++) {
			var q = i == 0 ? p.A : i == 1 ? p.B : i == 2 ? p.C : p.D;
			// Screen x and y are the signed low and high halves of XY, adjusted by the drawing
			// offset.
			float dx = v.X - offsetX - (short)q.XY, dy = v.Y - offsetY - (short)(q.XY >> 16);
			float d = dx * dx + dy * dy;
			if (d < best) { best = d; depth = q.Depth; }
		}
		// Accepts only a squared distance of 4 or less: dx = 1 and dy = 1 gives 2, which is taken.
		if (best <= 4 && depth > 0) {
			v.Depth = depth;
			v.Transform = p.Transform;
		}
		if (p.Player) v.IgnoreDepth = true;
		if (p.Hud) {
			// Depth -1 marks HUD vertices and overrides any depth set above.
			v.Depth = -1;
			if (trace && hudTagTraces++ < 4)
				Console.Error.WriteLine("[fog-hud] screen packet excluded");
		}
		return v;
	}

	/// <summary>
	/// The setters clamp values; for example, Strength set to 150 stores 100.
	/// </summary>
	private static int mode = 2, strength = 55, start = 700, fade = 2500;
	public static int Mode { get => Volatile.Read(ref mode); set => Volatile.Write(ref mode, Math.Clamp(value, 0, 2)); }
	public static int Strength { get => Volatile.Read(ref strength); set => Volatile.Write(ref strength, Math.Clamp(value, 0, 100)); }
	public static int Start { get => Volatile.Read(ref start); set => Volatile.Write(ref start, Math.Clamp(value, 0, 8192)); }
	public static int FadeDistance { get => Volatile.Read(ref fade); set => Volatile.Write(ref fade, Math.Clamp(value, 128, 16384)); }

	/// <summary>
	/// While active, these return the largest positive int and zero instead of the game's values.
	/// </summary>
	public static uint AdjustStart(uint original) => Enabled && Mode != 0 ? 0x7FFFFFFFu : original;
	public static uint Factor(uint original) => Enabled && Mode != 0 ? 0 : original;
	/// <summary>
	/// Writes the filtered factor to GTE register 8.
	/// </summary>
	public static void WriteFactor(uint original) => Gte.Write(8, Factor(original));
	public static void Dpcs(int sf, bool lm) => Gte.Dpcs(sf, lm);

	private readonly record struct ModelPoint(uint XY, float Depth);

	/// <summary>
	/// Stamp ties a record to its history entry for eviction.
	/// </summary>
	private readonly record struct ModelPacket(uint Command, bool Player, bool Hud,
		ModelPoint A, ModelPoint B, ModelPoint C, ModelPoint D, int Count, long Stamp, int Transform);

	private readonly record struct PacketKey(ulong A, ulong B);
}
