/*
 * Declares an interface with a settable inner GPU backend, and a three-value choice enum.
 */
namespace NightmareCreatures {
    internal interface IFogBackendChain {
        global::RecompOne.Runtime.Hle.IGpuBackend Inner { get; set; }
    }
}

namespace NightmareCreaturesLauncher {
    internal enum FrontChoice {
        None,
        Play,
        Exit
    }
}
