using RecompOne.Runtime.Context;
using RecompOne.Runtime.Memory;

namespace NightmareCreatures;

/// <summary>
/// True only at the fixed PlayerCombat poll, not every reader of its movement state.
/// </summary>
public static class EldenControls
{
    public static bool Enabled;

    /// <summary>
    /// All three must match, so other readers of the same movement state are unaffected. The stack
    /// word is read from game memory at SP+20.
    /// </summary>
    public static bool IsCombatPoll(CpuContext context, IMemory memory)
        => memory.ReadU16(0x800D7C28) == 1
            && context.RA == 0x80070064
            && memory.ReadU32(context.SP + 20) == 0x80044780;
}
