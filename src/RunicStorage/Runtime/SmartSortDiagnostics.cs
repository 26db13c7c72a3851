/*
 * Times selected game and plugin methods and a few native Unity markers, then logs the aggregates.
 * Harmony wraps each target method with a prefix that stores a timestamp and a finalizer that
 * records the elapsed milliseconds under the method's name. Tick is meant to run once per frame:
 * it enables the recorders on first use, counts frame times, adds marker times, and every 10
 * seconds logs a summary if a threshold was hit before resetting. Stop undoes the recorder setup
 * and clears all state, and Tick calls it whenever diagnostics are off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;

namespace RunicStorage.Runtime;

// Optional, bounded profiling for SmartSort investigations. The enabled build wraps the known target
// methods and a small fixed set of native Unity markers. Native Recorder markers are enabled
// only while this diagnostic is active and are disabled/released during cleanup. Because nested Unity
// markers overlap, the values are timing signals, not additive CPU percentages.
internal static class SmartSortDiagnostics
{
    /// <summary>
    /// Null until Bind runs, which keeps Enabled false.
    /// </summary>
    private static ConfigEntry<bool>? _enabled;
    /// <summary>
    /// Keyed by method label or marker name and cleared at the end of every report window.
    /// </summary>
    private static readonly Dictionary<string, Sample> Samples = new();
    private static readonly Dictionary<string, Recorder> Recorders = new();
    /// <summary>
    /// Lists only recorders this class turned on, so Stop disables those and leaves recorders
    /// enabled elsewhere running.
    /// </summary>
    private static readonly HashSet<string> EnabledHere = new();
    private static readonly Dictionary<MethodBase, string> MethodNames = new();
    private static double _nextReport;
    private static bool _recordersStarted;
    private static int _frames, _slowFrames;
    private static double _maxFrame;
    /// <summary>
    /// MaxFrame is the frame number of the largest sample; At holds a wall-clock time only once Max
    /// reaches 25 ms, and is empty otherwise.
    /// </summary>
    private sealed class Sample { internal int Calls, MaxFrame; internal double Total, Max; internal string At = ""; }

    /// <summary>
    /// The Unity object check keeps timing off while no local player exists.
    /// </summary>
    internal static bool Enabled => (_enabled?.Value ?? false) && Player.m_localPlayer;
    internal static void Bind(ConfigFile config) => _enabled = config.Bind("SmartSort Diagnostics", "PerformanceLogging", false, "Optional diagnostics: aggregate pickup, inventory callbacks, dungeon spawn, physics markers, and slow frames at most once per 10 seconds. Does not alter gameplay.");
    /// <summary>
    /// 0 is the "not timing" sentinel that Finish ignores. Ticks convert to ms by diff × 1000 /
    /// Frequency: a difference of 250,000 at a Frequency of 10,000,000 gives 25 ms.
    /// </summary>
    internal static long Start() => Enabled ? Stopwatch.GetTimestamp() : 0L;
    internal static void Finish(string name, long start) { if (start == 0L) return; var ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency; Record(name, ms); }
    private static void Record(string name, double ms)
    {
        if (!Samples.TryGetValue(name, out var sample)) Samples[name] = sample = new Sample();
        sample.Calls++; sample.Total += ms;
        if (ms > sample.Max) { sample.Max = ms; sample.MaxFrame = Time.frameCount; if (ms >= 25) sample.At = DateTime.Now.ToString("HH:mm:ss.fff"); }
    }

    [HarmonyPatch]
    private static class TimedMethods
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var target in new[]
            {
                (typeof(Player), "AutoPickup"), (typeof(Humanoid), "Pickup"), (typeof(Player), "OnInventoryChanged"),
                (typeof(DungeonGenerator), "Spawn"), (typeof(DungeonGenerator), "Load"), (typeof(DungeonGenerator), "OnRoomLoaded"),
                (typeof(ZNetScene), "CreateDestroyObjects"), (typeof(ZNetScene), "CreateObjects"), (typeof(ZNetScene), "RemoveObjects"), (typeof(ZoneSystem), "Update"),
                (typeof(SmartSortOrganizer), "Handle"), (typeof(ChestExteriorLabel), "Update"), (typeof(InventoryTrash), "Tick")
            })
            {
                var method = AccessTools.Method(target.Item1, target.Item2);
                // Methods that cannot be found are skipped silently, so only existing targets are
                // patched and labelled.
                if (method is not null) { MethodNames[method] = method.DeclaringType!.Name + "." + method.Name; yield return method; }
            }
        }
        private static void Prefix(out long __state) => __state = Start();
        /// <summary>
        /// A finalizer runs even when the original throws, so slow failing calls are timed too;
        /// returning the exception unchanged lets it propagate.
        /// </summary>
        private static Exception? Finalizer(MethodBase __originalMethod, long __state, Exception? __exception)
        {
            if (__state != 0 && MethodNames.TryGetValue(__originalMethod, out var name)) Finish(name, __state);
            return __exception;
        }
    }

    internal static void Tick()
    {
        // Calling Stop every frame while disabled costs little after the first call, because the
        // collections are then empty.
        if (!Enabled) { Stop(); return; }
        if (!_recordersStarted)
        {
            _recordersStarted = true;
            foreach (var markerName in new[] { "Physics.Simulate", "Physics.Processing", "GC.Collect", "Camera.Render", "Loading.AwakeFromLoad", "Gfx.WaitForPresentOnGfxThread" })
            {
                // A marker that throws or is invalid is skipped so the others still load; a
                // recorder is enabled only if it was off, and it is then noted in EnabledHere.
                try { var recorder = Recorder.Get(markerName); if (recorder is not null && recorder.isValid) { if (!recorder.enabled) { recorder.enabled = true; EnabledHere.Add(markerName); } Recorders[markerName] = recorder; } } catch { }
            }
            Plugin.Log.LogInfo("SmartSort timing enabled; available native markers=" + string.Join(",", Recorders.Keys) + ". Method timings include nested calls and must not be added together.");
            // The first report comes 10 seconds after timing starts.
            _nextReport = Time.realtimeSinceStartupAsDouble + 10.0;
        }
        // A frame of 50 ms or more counts as slow. For example, an unscaledDeltaTime of 0.06 gives
        // 60 ms.
        _frames++; var delta = Time.unscaledDeltaTime * 1000.0; _maxFrame = Math.Max(_maxFrame, delta); if (delta >= 50) _slowFrames++;
        // Each marker with samples adds one entry per frame, converted from ns to ms: 3,500,000 ns
        // becomes 3.5 ms.
        foreach (var pair in Recorders) if (pair.Value.sampleBlockCount > 0) Record(pair.Key, pair.Value.elapsedNanoseconds / 1_000_000.0);
        if (Time.realtimeSinceStartupAsDouble < _nextReport) return;
        _nextReport = Time.realtimeSinceStartupAsDouble + 10.0;
        // The summary is logged only if the window had a frame of 100 ms or more or any sample of
        // at least 25 ms; quiet windows are discarded.
        if (_maxFrame >= 100 || Samples.Values.Any(s => s.Max >= 25))
        {
            var summary = string.Join("; ", Samples.OrderBy(p => p.Key).Select(p => $"{p.Key}: calls={p.Value.Calls} totalMs={p.Value.Total:0.0} maxMs={p.Value.Max:0.0} maxFrame={p.Value.MaxFrame} at={p.Value.At}"));
            // Lists markers that recorded no samples this window.
            var unsampled = string.Join(",", Recorders.Keys.Where(key => !Samples.ContainsKey(key)));
            Plugin.Log.LogInfo($"SmartSort performance: time={DateTime.Now:HH:mm:ss} frames={_frames} framesOver50ms={_slowFrames} maxFrameMs={_maxFrame:0.0}; {summary}; nativeMarkersWithoutSamples=[{unsampled}] (not zero cost)");
        }
        // All counters reset whether or not a report was logged, so each window stands alone.
        Samples.Clear(); _frames = _slowFrames = 0; _maxFrame = 0;
    }

    internal static void Stop()
    {
        // Every name in EnabledHere was added to Recorders at the same time, so the lookup
        // succeeds.
        foreach (var name in EnabledHere) Recorders[name].enabled = false;
        // Clearing _recordersStarted makes the next enabled Tick acquire the recorders again and
        // log the start message again.
        EnabledHere.Clear(); Recorders.Clear(); Samples.Clear(); _recordersStarted = false; _frames = _slowFrames = 0; _maxFrame = 0;
    }
}
