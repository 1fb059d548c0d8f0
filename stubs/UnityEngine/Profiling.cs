// Stand-in for UnityEngine.Profiling (Unity engine).
using System;

namespace UnityEngine.Profiling
{
    // Memory figures come from the .NET garbage collector.
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}
