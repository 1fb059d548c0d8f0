/*
 * Times the mod's own code in named sections, recording stopwatch ticks and allocated bytes
 * between each Start and Stop pair and adding them to per-window totals. Tick must run once per
 * rendered frame. It follows the settings switch, adds one frame sample, and every 60 seconds of
 * unscaled time writes a summary line and a full report, then clears the window. The report
 * combines frame-time percentiles, a per-section hot-spot table, garbage collection and heap
 * figures, message rates from NetMeter, and a growth scan of collection fields found by reflection
 * across the mod's assembly. All state is static and unsynchronised, so every call belongs on one
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Profiling;

namespace RepoRPG;

// Internal performance reporting. Off by default. A settings switch
// turns it on.
//
// Once a minute (only while the switch is on) it writes
// "BepInEx/config/RepoRPG_perf.txt": frame rate and its 1% low, the
// mod's own cost per frame (where that time goes), how much is
// allocated per frame (GC pressure), heap size, the garbage
// collections taken in the window, where the players are, and the
// mod's network rate.
internal static class Perf
{
    /// <summary>
    /// Section ids index the Ticks, MaxTicks, Bytes, Calls and Names arrays, so this order must
    /// match Names entry by entry, and the first six members must stay the entry points. Count is
    /// not a section; it is the array length.
    /// </summary>
    public enum Section
    {
        ClientUpdate,
        Gui,
        LateUpdate,
        HostClass,
        HostPhysics,
        HostDirector,
        ClientShopContracts,
        ClientClassAbilities,
        ClientPerksGear,
        ClientResearch,
        ClientStats,
        ClientRegenAura,
        ClientScanSense,
        GuiHud,
        GuiMenu,
        GuiNotices,
        GuiWorld,
        GuiNameplates,
        GuiCard,
        GuiScan,
        GuiTeamHealth,
        GuiThirdWave,
        GuiElements,
        HostFx,
        HostSynergies,
        HostPilots,
        HostPerks,
        HostThirdWave,
        HostTeamHealth,
        HostScene,
        Count
    }

    /// <summary>
    /// Report labels, one per section in enum order. A section added without a label here makes the
    /// hot-spot table index past the end of this array.
    /// </summary>
    private static readonly string[] Names =
    {
        "client update (all)",
        "OnGUI: HUD and menu (all)",
        "LateUpdate (cursor, blocking UI)",
        "host: class host (all)",
        "host: physics step (carts, fields)",
        "host: director (elites, bosses...)",
        "client: shop and contracts",
        "client: class abilities",
        "client: perks, attributes, gear",
        "client: research",
        "client: stats applied",
        "client: regen, aura, heal over time",
        "client: scans and senses",
        "GUI: HUD (all of it)",
        "GUI: mod menu",
        "GUI: action needed",
        "GUI: world marks, call-outs, synergy lines, banners",
        "GUI: nameplates",
        "GUI: HUD card",
        "GUI: scan markers and outlines",
        "GUI: Medic health bars and list",
        "GUI: third-wave classes (threat labels, room marks...)",
        "GUI: element icons",
        "all: class visuals (rings, hook, guns)",
        "all: synergies",
        "host: self-driving carts",
        "host: perk effects",
        "host: third-wave classes",
        "host: team health",
        "host: scene scan, fields, beacons"
    };

    // The first six sections are the mod's entry points; their time makes
    // up the mod's own cost per frame. The rest are sub-categories
    // (class, shop, gear, scans...), shown so the hot spots can be seen.
    private const int TopLevel = 6;

    /// <summary>
    /// Start reads this to decide whether to measure at all, and Tick sets it from the settings
    /// switch.
    /// </summary>
    public static bool On;

    /// <summary>
    /// Per-section totals for the current window: summed ticks, the longest single call, bytes
    /// allocated and call count. ResetWindow zeroes all four.
    /// </summary>
    private static readonly long[] Ticks = new long[(int)Section.Count];
    private static readonly long[] MaxTicks = new long[(int)Section.Count];
    private static readonly long[] Bytes = new long[(int)Section.Count];
    private static readonly int[] Calls = new int[(int)Section.Count];
    /// <summary>
    /// _frameTicks collects top-level time within the current frame, and Tick moves it into
    /// _frameSum. _frameMaxTicks keeps the heaviest frame. _frameBytes sums top-level allocations
    /// over the whole window, not over one frame.
    /// </summary>
    private static long _frameTicks, _frameMaxTicks, _frameBytes;
    /// <summary>
    /// The allocation counter is chosen once by Allocated. _allocExact records whether it is the
    /// per-thread counter, and the report adds '~' when it is not.
    /// </summary>
    private static Func<long> _alloc;
    private static bool _allocTried, _allocExact;

    /// <summary>
    /// Unscaled time when the current window began, or -1 while measuring is off.
    /// </summary>
    private static float _start = -1f;
    private const float Window = 60f;

    /// <summary>
    /// _gcAtWindowStart is the generation-0 collection count at window start, so the report can show the
    /// collections taken in the window.
    /// </summary>
    private static int _frames, _gcAtWindowStart;
    /// <summary>
    /// _frameSum adds mod ticks per frame, while _gameFrameSum adds real frame durations in
    /// seconds.
    /// </summary>
    private static double _frameSum, _gameFrameSum;
    /// <summary>
    /// Frame durations used for the percentile. 20000 slots cover a full 60 s window up to about
    /// 333 frames a second; frames past that are counted but not stored.
    /// </summary>
    private static readonly float[] Frames = new float[20000];
    /// <summary>
    /// Set once, the first time measuring turns on, and kept across later off/on toggles so the
    /// minute column keeps counting.
    /// </summary>
    private static float _sessionStart = -1f;
    private static long _heapAtSessionStart = -1L;
    /// <summary>
    /// Summary lines kept across windows for the report's session section.
    /// </summary>
    private static readonly List<string> Trend = new List<string>();
    /// <summary>
    /// NetMeter totals at window start. The difference divided by the window length gives messages
    /// per second.
    /// </summary>
    private static long _netOutAtWindowStart, _netInAtWindowStart;
    private static int _modFrames;
    /// <summary>
    /// Collection fields to watch. The first Growth call builds the list; until then it is null.
    /// </summary>
    private static List<Coll> _colls;
    /// <summary>
    /// _growTop names the biggest grower for the summary line, and _growReport is the text block
    /// for the report. Growth rebuilds both.
    /// </summary>
    private static string _growTop = "", _growReport = "";

    /// <summary>
    /// One watched collection field. Owner is the instance it was found on (null for static
    /// fields), Count is read by reflection, First is the size at the first successful read (-1
    /// until then) and Last is the latest size.
    /// </summary>
    private sealed class Coll
    {
        public string Name = "";
        public object Owner;
        public FieldInfo Field;
        public PropertyInfo Count;
        public int First = -1;
        public int Last;
    }

    /// <summary>
    /// Start stamp returned by Start. A zero StartTicks means measuring was off, and Stop ignores such a
    /// mark.
    /// </summary>
    public struct Mark
    {
        public long StartTicks;
        public long StartBytes;
    }

    /// <summary>
    /// Begins a section by returning the current stopwatch timestamp and allocation counter. When
    /// measuring is off it returns an empty mark, so the disabled path costs only a flag check.
    /// </summary>
    public static Mark Start()
    {
        if (!On)
        {
            return default;
        }

        return new Mark { StartTicks = System.Diagnostics.Stopwatch.GetTimestamp(), StartBytes = Allocated() };
    }

    public static void Stop(Section s, Mark m)
    {
        // A default mark came from Start while measuring was off. Skipping it also keeps a section
        // that straddles the moment of turning on out of the totals.
        if (m.StartTicks == 0)
        {
            return;
        }

        long dt = System.Diagnostics.Stopwatch.GetTimestamp() - m.StartTicks;
        int i = (int)s;
        Ticks[i] += dt;
        Calls[i]++;
        if (dt > MaxTicks[i])
        {
            MaxTicks[i] = dt;
        }

        // The bounds drop zero or negative readings, which the heap-size fallback gives when a
        // garbage collection shrinks the heap mid-section. They also drop implausibly large jumps.
        long b = Allocated() - m.StartBytes;
        if (b > 0 && b < 64 * 1024 * 1024)
        {
            Bytes[i] += b;
        }

        // The mod's own work in this frame (the top-level sections only).
        if (i < TopLevel)
        {
            _frameTicks += dt;
            if (b > 0 && b < 64 * 1024 * 1024)
            {
                _frameBytes += b;
            }
        }
    }

    // Bytes allocated by this thread, or the Mono heap size where that
    // counter is missing. It only runs while the probe is active.
    private static long Allocated()
    {
        if (!_allocTried)
        {
            _allocTried = true;
            try
            {
                MethodInfo mi = typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread", BindingFlags.Public | BindingFlags.Static);
                if (mi != null)
                {
                    Func<long> f = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), mi);
                    // Trial call. If the method exists but throws, the catch leaves _alloc null
                    // and the heap fallback is used instead.
                    f();
                    _alloc = f;
                    _allocExact = true;
                }
            }
            catch
            {
                _alloc = null;
            }

            if (_alloc == null)
            {
                // The fallback reads the Mono heap in use. That figure counts every allocation and
                // falls after collections, so per-section numbers are approximate.
                _alloc = Profiler.GetMonoUsedSizeLong;
            }
        }

        // Any later failure reads as 0 rather than throwing into the measured code.
        try
        {
            return _alloc();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Runs once per rendered frame: follows the settings switch, closes out the frame's mod time,
    /// and rolls the window every 60 s.
    /// </summary>
    public static void Tick()
    {
        if (!Plugin.Cfg.PerfProbe.Value)
        {
            // Turning off keeps the collected numbers. The next turn-on clears them through
            // ResetWindow.
            if (On)
            {
                On = false;
                _start = -1f;
            }

            return;
        }

        float now = Time.unscaledTime;
        // The frame on which measuring turns on only opens a window. Samples start from the next
        // Tick.
        if (!On)
        {
            On = true;
            ResetWindow(now);
            if (_sessionStart < 0f)
            {
                _sessionStart = now;
                _heapAtSessionStart = Profiler.GetMonoUsedSizeLong();
            }

            return;
        }

        // One sample per rendered frame. The 99th percentile frame time
        // gives the 1% low.
        float dt = Time.unscaledDeltaTime;
        if (_frames < Frames.Length)
        {
            Frames[_frames] = dt;
        }

        _frames++;
        _gameFrameSum += dt;
        // Mod ticks that Stop collected since the previous Tick are banked here and cleared, so
        // anything Stop adds after this point counts toward the next frame.
        _frameSum += _frameTicks;
        if (_frameTicks > _frameMaxTicks)
        {
            _frameMaxTicks = _frameTicks;
        }

        _modFrames++;
        _frameTicks = 0;

        // A failed report is logged and the window is reset anyway, so one failure does not stop
        // later reports.
        if (now - _start >= Window)
        {
            try
            {
                WriteWindow(now - _start);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[perf] report failed: " + e.Message);
            }

            ResetWindow(now);
        }
    }

    /// <summary>
    /// Clears the per-window totals and snapshots the counters whose differences the report shows.
    /// </summary>
    private static void ResetWindow(float now)
    {
        Array.Clear(Ticks, 0, Ticks.Length);
        Array.Clear(MaxTicks, 0, MaxTicks.Length);
        Array.Clear(Bytes, 0, Bytes.Length);
        Array.Clear(Calls, 0, Calls.Length);
        _frames = 0;
        _modFrames = 0;
        _frameSum = 0;
        _gameFrameSum = 0;
        _frameTicks = 0;
        _frameMaxTicks = 0;
        _frameBytes = 0;
        _gcAtWindowStart = GC.CollectionCount(0);
        _netOutAtWindowStart = NetMeter.TotalOut;
        _netInAtWindowStart = NetMeter.TotalIn;
        _start = now;
    }

    /// <summary>
    /// Converts stopwatch ticks to milliseconds. For example, at 10,000,000 ticks/s, 25,000 ticks
    /// is 2.5 ms.
    /// </summary>
    private static double Ms(long ticks)
    {
        return ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }

    /// <summary>
    /// Labels where the local player is. Every lookup is guarded, so a scene change during a report
    /// yields '?' rather than an exception.
    /// </summary>
    private static string Where()
    {
        try
        {
            if (Game.InLevel())
            {
                string level = "?";
                try
                {
                    // An object named 'Level - X' is reported as 'X'. A missing object or name
                    // gives '?'.
                    level = (Game.Get<object>(RunManager.instance, "levelCurrent", null) as UnityEngine.Object)?.name?.Replace("Level - ", "") ?? "?";
                }
                catch
                {
                }

                return "level " + level;
            }

            if (Game.InShopLevel())
            {
                return "shop";
            }

            return Game.InLobby() ? "truck / lobby" : (Game.InLobbyMenu() ? "lobby menu" : "menu");
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Builds one minute's summary line, appends it to the trend, logs it, and rewrites the whole
    /// report file from the trend, the hot-spot table and the growth block. With fewer than 10
    /// stored frames the window is dropped without output.
    /// </summary>
    private static void WriteWindow(float secs)
    {
        int n = Mathf.Min(_frames, Frames.Length);
        if (n < 10)
        {
            return;
        }

        // Average FPS is frames divided by real elapsed seconds. The 0.001 floor avoids dividing
        // by zero.
        float avgFps = (float)(_frames / Math.Max(0.001, _gameFrameSum));
        float[] copy = new float[n];
        Array.Copy(Frames, copy, n);
        Array.Sort(copy);
        // Index of the 99th-percentile frame time in the ascending copy. With n = 1000 it is 1000
        // - 1 - 10 = 989; with n = 10 the n/100 term is 0, so the single worst frame is used. Its
        // reciprocal is the 1% low FPS.
        int p99 = Mathf.Max(0, n - 1 - n / 100);
        float low1 = copy[p99] > 0 ? 1f / copy[p99] : 0f;
        double frameMs = _gameFrameSum * 1000.0 / _frames;
        // Mean top-level mod time per frame in ms. The next line gives the window's heaviest
        // frame.
        double modMs = Ms((long)(_frameSum / Math.Max(1, _modFrames)));
        double worstMs = Ms(_frameMaxTicks);
        // Window allocation per frame in KB. For example, 2,048,000 bytes over 1000 frames is 2.0
        // KB.
        double kb = _frameBytes / 1024.0 / Math.Max(1, _modFrames);
        int gc = GC.CollectionCount(0) - _gcAtWindowStart;
        long heap = Profiler.GetMonoUsedSizeLong();
        long total = Profiler.GetTotalAllocatedMemoryLong();
        float netOut = (NetMeter.TotalOut - _netOutAtWindowStart) / secs;
        float netIn = (NetMeter.TotalIn - _netInAtWindowStart) / secs;
        var players = Game.Players();
        int mon = 0;
        foreach (EnemyHealth e in Game.LivingEnemies())
        {
            mon++;
        }

        string role = Game.IsMaster() ? "host" : "client";
        // Minutes since the session start, rounded. For example, 125 s gives 2.08, shown as 2.
        int minute = Mathf.RoundToInt((Time.unscaledTime - _sessionStart) / 60f);
        // Must run before the line is built, because it refreshes the _growTop value used in it.
        Growth();
        string line = string.Format("{0,4}  {1,-26} {2,-6} {3,2}p {4,3}m  FPS {5,5:0} (1% low {6,4:0})  frame {7,5:0.0} ms  RepoRPG {8,5:0.00} ms (worst {9,5:0.0})  ", minute, Where(), role, players.Count, mon, avgFps, low1, frameMs, modMs, worstMs) +
            string.Format("alloc {0,6:0.00} KB/frame{1}  GC {2,3}  heap {3,6:0} MB  total {4,6:0} MB  net {5,5:0.0} out/s {6,5:0.0} in/s  ", kb, _allocExact ? "" : "~", gc, heap / 1048576.0, total / 1048576.0, netOut, netIn) +
            "growing: " + (_growTop != "" ? _growTop : "-");

        // Short trend for the report: one line a minute.
        Trend.Add(line);
        // Capped at 300 lines, about five hours at one a minute, by dropping the oldest.
        if (Trend.Count > 300)
        {
            Trend.RemoveAt(0);
        }

        Plugin.Log.LogInfo("[perf] " + line);

        var sb = new StringBuilder(16384);
        string[] qn = QualitySettings.names;
        // The clamp guards against a quality level outside the names list.
        string qs = qn.Length > 0 ? qn[Mathf.Clamp(QualitySettings.GetQualityLevel(), 0, qn.Length - 1)] : "?";
        sb.Append(string.Format("RepoRPG {0} performance - {1:yyyy-MM-dd HH:mm} - {2}, {3} MB RAM, {4}, {5}x{6}, ", Plugin.Version, DateTime.Now, SystemInfo.processorType, SystemInfo.systemMemorySize, SystemInfo.graphicsDeviceName, Screen.width, Screen.height) +
            string.Format("quality {0}, frame cap {1}, vsync {2}\n", qs, Application.targetFrameRate, QualitySettings.vSyncCount));
        sb.Append("Allocation counter: " + (_allocExact ? "exact (this thread)" : "approximate (Mono heap growth; '~')") + ". RepoRPG ms = the mod's own work per frame, on the main thread.\n\n");

        sb.Append("SESSION (one line a minute)\n  min  where                      role   pl mon  ...\n");
        foreach (string l in Trend)
        {
            sb.Append("  ").Append(l).Append('\n');
        }

        sb.Append(string.Format("\nHOT SPOTS (last {0:0} s, {1} frames, ranked by time per frame)\n", secs, _modFrames));
        sb.Append("  rank  ms/frame   worst ms   calls/frame   KB/frame   section\n");
        // Only sections called in the window are ranked, heaviest total time first. Dividing the
        // totals by frames gives the per-frame columns.
        var order = new List<int>();
        for (int i = 0; i < (int)Section.Count; i++)
        {
            if (Calls[i] > 0)
            {
                order.Add(i);
            }
        }

        order.Sort((a, b) => Ticks[b].CompareTo(Ticks[a]));
        int rank = 0;
        foreach (int i in order)
        {
            rank++;
            sb.Append(string.Format("  {0,4}  {1,8:0.000}   {2,8:0.00}   {3,11:0.00}   {4,8:0.00}   {5}{6}\n", rank, Ms(Ticks[i]) / Math.Max(1, _modFrames), Ms(MaxTicks[i]), (double)Calls[i] / Math.Max(1, _modFrames), Bytes[i] / 1024.0 / Math.Max(1, _modFrames), Names[i], i < TopLevel ? "  [entry point]" : ""));
        }

        sb.Append("\nCOLLECTIONS (RepoRPG's lists and maps: the largest, and what grew since the first window)\n");
        sb.Append(_growReport);
        sb.Append("\nNETWORK (RepoRPG messages per second, last window)\n").Append(string.Format("  sent {0:0.0}/s, received {1:0.0}/s\n", netOut, netIn));

        // Overwrites the file every minute, so it holds the whole session trend and the latest
        // window.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "RepoRPG_perf.txt"), sb.ToString());
    }

    // Registers the lists and maps declared on a type for the growth
    // report: its static fields when there is no owner, else the owner's
    // instance fields.
    internal static void RegisterCollections(Type t, object owner)
    {
        // DeclaredOnly skips inherited fields. Static or instance fields are chosen by whether an
        // owner is given.
        var bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | (owner == null ? BindingFlags.Static : BindingFlags.Instance);
        foreach (FieldInfo f in t.GetFields(bf))
        {
            Type ft = f.FieldType;
            // Arrays, structs and constants are skipped. What remains must expose a public int
            // Count and be enumerable, as lists, sets and dictionaries are.
            if (ft.IsArray || ft.IsValueType || f.IsLiteral)
            {
                continue;
            }

            PropertyInfo c = ft.GetProperty("Count", BindingFlags.Public | BindingFlags.Instance);
            if (c == null || c.PropertyType != typeof(int) || !typeof(IEnumerable).IsAssignableFrom(ft))
            {
                continue;
            }

            // The name drops auto-property markers: a backing field '<Items>k__BackingField' on
            // Foo becomes 'Foo.Items'.
            _colls.Add(new Coll { Name = (t.Name + "." + f.Name).Replace("<", "").Replace(">k__BackingField", ""), Owner = owner, Field = f, Count = c });
        }
    }

    // Which RepoRPG lists and maps keep getting bigger. For each one:
    // its size at the first report, and its size now.
    private static void Growth()
    {
        // The watch list is built once, at the first report. It takes the static fields of every
        // non-generic type plus the instance fields of the three singletons.
        if (_colls == null)
        {
            _colls = new List<Coll>();
            Type[] ts;
            try
            {
                ts = typeof(Perf).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // When some types fail to load, the ones that did load are still scanned.
                ts = Array.FindAll(e.Types, x => x != null);
            }

            foreach (Type t in ts)
            {
                // Open generic types are skipped because their static fields cannot be read
                // without type arguments.
                if (t.IsGenericTypeDefinition)
                {
                    continue;
                }

                try
                {
                    // Per-type failures are swallowed so one bad type does not stop the scan.
                    RegisterCollections(t, null);
                }
                catch
                {
                }
            }

            try
            {
                if (RpgRuntime.Instance != null)
                {
                    RegisterCollections(typeof(RpgRuntime), RpgRuntime.Instance);
                }
            }
            catch
            {
            }

            try
            {
                if (ClassHost.Instance != null)
                {
                    RegisterCollections(typeof(ClassHost), ClassHost.Instance);
                }
            }
            catch
            {
            }

            try
            {
                if (HostDirector.Instance != null)
                {
                    RegisterCollections(typeof(HostDirector), HostDirector.Instance);
                }
            }
            catch
            {
            }
        }

        var growers = new List<Coll>();
        var all = new List<Coll>();
        foreach (Coll c in _colls)
        {
            try
            {
                object o = c.Owner;
                // Instance fields of the three singletons are read from the current Instance, not
                // the registered one, so a replaced singleton is still followed. Static fields
                // ignore o.
                if (c.Field.DeclaringType == typeof(RpgRuntime))
                {
                    o = RpgRuntime.Instance;
                }
                else if (c.Field.DeclaringType == typeof(ClassHost))
                {
                    o = ClassHost.Instance;
                }
                else if (c.Field.DeclaringType == typeof(HostDirector))
                {
                    o = HostDirector.Instance;
                }

                // An instance field whose owner is gone is skipped this time but kept for later
                // reports.
                if (!c.Field.IsStatic && o == null)
                {
                    continue;
                }

                object v = c.Field.GetValue(o);
                if (v == null)
                {
                    continue;
                }

                int n = (int)c.Count.GetValue(v);
                // First is fixed at the first read that succeeds, so a collection first seen late
                // uses that size as its baseline.
                if (c.First < 0)
                {
                    c.First = n;
                }

                c.Last = n;
                // A collection counts as growing once it is 50 or more above its baseline. For
                // example, 120 at first and 175 now gives +55, so it is listed.
                if (n - c.First >= 50)
                {
                    growers.Add(c);
                }

                all.Add(c);
            }
            catch
            {
            }
        }

        // Growers are ranked by increase and the full list by current size. Each list shows at
        // most 12 entries.
        growers.Sort((a, b) => (b.Last - b.First).CompareTo(a.Last - a.First));
        all.Sort((a, b) => b.Last.CompareTo(a.Last));
        var sb = new StringBuilder();
        sb.Append("  grew since the first window (+50 or more):\n");
        if (growers.Count == 0)
        {
            sb.Append("    nothing\n");
        }

        for (int i = 0; i < growers.Count && i < 12; i++)
        {
            sb.Append(string.Format("    {0}: {1} -> {2}\n", growers[i].Name, growers[i].First, growers[i].Last));
        }

        sb.Append("  largest now:\n");
        for (int i = 0; i < all.Count && i < 12; i++)
        {
            sb.Append(string.Format("    {0}: {1}\n", all[i].Name, all[i].Last));
        }

        _growReport = sb.ToString();
        // Summary-line form: the top grower's name and increase, or empty when nothing grew.
        _growTop = growers.Count == 0 ? "" : string.Format("{0} +{1}", growers[0].Name, growers[0].Last - growers[0].First);
    }
}
