// Stand-in for UnityEngine.Profiling, UnityEngine.Networking and UnityEngine.TextCore (Unity engine).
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

namespace UnityEngine.Networking
{
    // No network is reached: a request ends at once with a connection error.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");
        public AsyncOperation SendWebRequest() { result = Result.ConnectionError; error = "Cannot connect to destination host"; return new AsyncOperation(); }
        public void Dispose() { }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public float pointSize { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4105, RASTER = 4101, SDFAA = 4169 }
}
