using HarmonyLib;
using MycopunkShared;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UpgradeLagFix
{
    // Writes this mod's log lines to a per-session file so the counters survive BepInEx
    // rewriting LogOutput.log, and dumps+resets the stats periodically and on big events.
    internal static class SessionLog
    {
        static SessionLogFile _file;
        static float _intervalSeconds;
        static bool _onEvents;
        static float _nextDump;
        static string _pendingReason;

        public static string FilePath
        {
            get { return _file != null ? _file.FilePath : null; }
        }

        public static void Setup(Harmony harmony, BepInEx.Logging.ManualLogSource log, bool toFile,
            float intervalSeconds, bool onEvents)
        {
            _intervalSeconds = intervalSeconds;
            _onEvents = onEvents;
            // A zero or negative interval gives MaxValue, so the periodic dump never fires.
            _nextDump = intervalSeconds > 0 ? Time.realtimeSinceStartup + intervalSeconds : float.MaxValue;
            if (toFile) _file = SessionLogFile.Open(log, "UpgradeLagFix", "perf");
            if (onEvents)
            {
                SceneManager.activeSceneChanged += ActiveSceneChanged;
                // A failed hook only loses the room-completed dumps; scene-change and quit dumps
                // still work.
                try { harmony.CreateClassProcessor(typeof(RoomCompletedPatch)).Patch(); }
                catch (System.Exception e) { log.LogWarning("Could not hook OuroMission.OnRoomCompleted: " + e.Message); }
            }
        }

        // Deferred: the dump is printed at the next Tick.
        static void ActiveSceneChanged(Scene from, Scene to) { Request("scene " + from.name + " -> " + to.name); }

        static void Request(string reason)
        {
            if (!_onEvents) return;
            // Events arriving between two ticks are joined with "; " into a single dump.
            _pendingReason = _pendingReason == null ? reason : _pendingReason + "; " + reason;
        }

        // Called from Plugin.Update every frame.
        public static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            string reason;
            // A pending event wins over the timer and, through the interval reset below, also
            // restarts the periodic countdown.
            if (_pendingReason != null)
            {
                reason = "auto stats: " + _pendingReason;
                _pendingReason = null;
            }
            else if (now >= _nextDump)
            {
                reason = "auto stats: every " + _intervalSeconds.ToString("0") + " s";
            }
            else return;
            Dump(reason);
            // The interval counts from the last dump attempt, even when Dump printed nothing.
            if (_intervalSeconds > 0f) _nextDump = now + _intervalSeconds;
        }

        public static void OnQuit()
        {
            // Removing a handler that is not attached does nothing, so a second OnQuit call is
            // harmless here.
            SceneManager.activeSceneChanged -= ActiveSceneChanged;
            Dump("auto stats: quit");
            if (_file != null)
            {
                _file.Dispose();
                _file = null;
            }
        }

        static void Dump(string title)
        {
            // Idle stretches (nothing applied) print nothing and keep counting.
            if (!Stats.HasApplyActivity) return;
            Plugin.Log.LogInfo(Stats.Summary(title));
            Stats.Reset();
        }

        // Patched from Setup inside a try instead of as an always-on patch, so a rename is
        // not a load failure.
        [HarmonyPatch(typeof(OuroMission), "OnRoomCompleted")]
        static class RoomCompletedPatch
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                Request("ouroboros room completed");
            }
        }
    }
}
