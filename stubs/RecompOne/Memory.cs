// Stand-in for RecompOne's memory, CPU context and pad state: main RAM with little-endian reads and
// writes, the MIPS registers as fields, and the analogue sticks.
using System.Buffers.Binary;

namespace RecompOne.Runtime.Memory
{
    public interface IMemory
    {
        byte ReadU8(uint address);
        ushort ReadU16(uint address);
        uint ReadU32(uint address);
        void WriteU8(uint address, byte value);
        void WriteU16(uint address, ushort value);
        void WriteU32(uint address, uint value);
    }

    /// <summary>RAM of the given size; KUSEG, KSEG0 and KSEG1 addresses all map to it by address &amp; 0x1FFFFFFF.</summary>
    public sealed class PSMemory(uint size) : IMemory
    {
        public byte[] Ram { get; } = new byte[size];
        private Span<byte> At(uint address, int length) => Ram.AsSpan((int)(address & 0x1FFFFFFF), length);
        public byte ReadU8(uint address) => At(address, 1)[0];
        public ushort ReadU16(uint address) => BinaryPrimitives.ReadUInt16LittleEndian(At(address, 2));
        public uint ReadU32(uint address) => BinaryPrimitives.ReadUInt32LittleEndian(At(address, 4));
        public void WriteU8(uint address, byte value) => At(address, 1)[0] = value;
        public void WriteU16(uint address, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(At(address, 2), value);
        public void WriteU32(uint address, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(At(address, 4), value);
    }
}

namespace RecompOne.Runtime.Context
{
    /// <summary>The MIPS general registers of the recompiled CPU.</summary>
    public sealed class CpuContext
    {
        public uint AT, V0, V1, A0, A1, A2, A3, T0, T1, T2, T3, T4, T5, T6, T7,
            S0, S1, S2, S3, S4, S5, S6, S7, T8, T9, K0, K1, GP, SP, FP, RA, HI, LO;
    }
}

namespace RecompOne.Runtime.Hardware
{
    /// <summary>Analogue sticks of the first pad; 0x80 is centred.</summary>
    public static class Controller
    {
        public static byte LeftX = 0x80, LeftY = 0x80, RightX = 0x80, RightY = 0x80;
    }
}
