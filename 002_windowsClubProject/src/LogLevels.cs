/*
 * Adds a Trace level and two throttling helpers to log4net loggers, and switches trace logging by
 * moving the root logger's threshold. InfoOnChange and InfoEvery keep per-key state in
 * process-wide dictionaries and demote repeats to Trace, which is written only while trace logging
 * is on. SetTrace and CheckTraceExpiry save the switch and its expiry in the settings, then Apply
 * sets the root level to match.
 */
using System;
using System.Collections.Concurrent;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace windowsClubProject
{
    // Trace is a log4net level below DEBUG: present only while trace logging is on. Switching trace logging
    // rewrites the root logger threshold (settings.json is watched), loggers keep their DEBUG threshold, so
    // the exception and error logs that stay at DEBUG are unaffected — whether set by `clubcmd logging trace`,
    // by `clubcmd update`, or by a failed update rolling back
    public static class LogLevels
    {
        /// <summary>
        /// How long SetTrace keeps trace logging on before CheckTraceExpiry turns it off.
        /// </summary>
        public static readonly TimeSpan TraceDuration = TimeSpan.FromHours(24);

        private static readonly ILog log = LogManager.GetLogger(typeof(LogLevels));
        /// <summary>
        /// Keyed by the caller's key and shared by every logger and thread, hence concurrent
        /// dictionaries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> lastState = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, DateTime> lastTime = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Lets any ILog write at Level.Trace; typeof(LogLevels) is passed as the caller boundary,
        /// so this wrapper is not reported as the call site.
        /// </summary>
        public static void Trace(this ILog log, string message)
        {
            log.Logger.Log(typeof(LogLevels), Level.Trace, message, null);
        }

        // INFO when the state changes, TRACE while it stays the same: a swipe diagnostic logger that reports
        // a state INFO reports every swipe, the same line a hundred times over.
        // The key names the logger and the question ("bands:no-leisure4"); the state is what is said
        public static void InfoOnChange(this ILog log, string key, string state, string message)
        {
            // Example: key bands:x with state A logs INFO, A again logs TRACE, then B logs INFO
            // and becomes the remembered state.
            if (lastState.TryGetValue(key, out string? previous) && previous == state)
            {
                log.Trace(message);
                return;
            }
            lastState[key] = state;
            log.Info(message);
        }

        // When the text is the state: "No available bands to activate" before LEISURE4 invented one
        public static void InfoOnChange(this ILog log, string key, string message) => log.InfoOnChange(key, message, message);

        // Forget a state so the same "last state" is not remembered across swipes, or after a change of cause:
        // an empty-stock line after an out-of-range line is a change, not a repeat
        public static void ResetOnChange(string key) => lastState.TryRemove(key, out _);

        // INFO at most once per interval, TRACE in between: diagnostics that repeat on a timer
        public static void InfoEvery(this ILog log, string key, TimeSpan interval, string message)
        {
            DateTime now = DateTime.UtcNow;
            // Example with a one minute interval: calls at 0 s and 61 s log INFO and one at 30 s
            // logs TRACE; only an INFO moves the stored time.
            if (lastTime.TryGetValue(key, out DateTime previous) && now - previous < interval)
            {
                log.Trace(message);
                return;
            }
            lastTime[key] = now;
            log.Info(message);
        }

        // Switch trace logging on for 24 hours, or off: settings.json is watched, so the rest of the service
        // follows immediately. The time is remembered for the service that asked: `clubcmd logging` runs as a
        // different user from the service and cannot write into its profile or logs folder
        public static void SetTrace(bool on)
        {
            var settings = Properties.Settings.Default;
            settings.traceLogging = on;
            // Expiry is stored in UTC; off stores DateTime.MinValue, the no-time marker
            // CheckTraceExpiry looks for.
            settings.traceLoggingUntil = on ? DateTime.UtcNow + TraceDuration : DateTime.MinValue;
            settings.Save();
            Apply(on);
            log.Info(on ? $"Trace logging on until {settings.traceLoggingUntil.ToLocalTime():yyyy-MM-dd HH:mm}" : "Trace logging off");
        }

        // Called every time the settings file changes, and once a minute: trace logging switches itself off when
        // the 24 hours are up, whoever switched it on. An on switch carried over from an older Settings page has
        // no remembered time, so it is stamped rather than expired on sight
        public static void CheckTraceExpiry()
        {
            var settings = Properties.Settings.Default;
            if (!settings.traceLogging) { return; }
            // SetTrace(true) stamps a fresh 24 hours from now and saves it.
            if (settings.traceLoggingUntil == DateTime.MinValue) { SetTrace(true); return; }
            // Compared in UTC; trace stays on until the stored time has passed.
            if (DateTime.UtcNow < settings.traceLoggingUntil.ToUniversalTime()) { return; }

            settings.traceLogging = false;
            settings.traceLoggingUntil = DateTime.MinValue;
            settings.Save();
            Apply(false);
            log.Info($"Trace logging off: {TraceDuration.TotalHours} h since it was turned on");
        }

        public static void Apply(bool trace)
        {
            // The entry assembly can be null when hosted, so the fallback is this assembly's
            // repository.
            Hierarchy repository = (Hierarchy)LogManager.GetRepository(System.Reflection.Assembly.GetEntryAssembly() ?? typeof(LogLevels).Assembly);
            // All lets Trace through; Debug holds back everything below DEBUG.
            repository.Root.Level = trace ? Level.All : Level.Debug;
            // Raised so listeners on the repository pick up the new level.
            repository.RaiseConfigurationChanged(EventArgs.Empty);
        }
    }
}
