using System;
using System.Diagnostics;
using Lordalin.Helpers;

namespace Lordalin.Services
{
    /// <summary>
    /// Optional additional sink for audit-relevant events: writes to the
    /// classic Windows EventLog ("Event Viewer" → Windows Logs → Application)
    /// so event forwarding can pick them up alongside every other system event.
    ///
    /// Source registration (one-time per machine, admin required for the
    /// initial registration only. After that any user can write):
    ///   eventcreate /L APPLICATION /T INFORMATION /SO Lordalin /ID 1000 /D "Lordalin source registration"
    /// If the source doesn't exist and cannot be created, the service falls
    /// back to writing under the "Application" source and logs a note to the
    /// local AppLogger so the outstanding registration step is visible.
    /// </summary>
    public static class WindowsEventLogService
    {
        private const string DefaultSource = "Lordalin";
        private const string FallbackSource = "Application";
        private static bool _initialized;
        private static string _source = FallbackSource;

        /// <summary>Name of the event source actually used by this session
        /// (<c>Lordalin</c> if registered, otherwise the <c>Application</c>
        /// fallback).</summary>
        public static string ResolvedSource => _source;

        /// <summary>
        /// Verifies or creates the event source on first call. Creating a
        /// source requires admin rights. Called lazily from
        /// <see cref="Write"/> so the first event pays the registration cost
        /// rather than slowing app startup; subsequent calls only return the
        /// cached outcome.
        /// Returns true when the dedicated <c>Lordalin</c> source is available
        /// and false otherwise.
        /// </summary>
        public static bool EnsureRegistered()
        {
            // After the first call the cached outcome is returned without touching the registry
            // again, even if that call failed; a later admin registration is only picked up on the
            // next session.
            if (_initialized) return _source == DefaultSource;
            // Set before the probe so a thrown exception still counts as the one attempt and the
            // fallback is not retried on every write.
            _initialized = true;
            try
            {
                if (EventLog.SourceExists(DefaultSource))
                {
                    _source = DefaultSource;
                    return true;
                }
                // CreateEventSource(source, logName) — registers "Lordalin"
                // under the "Application" log. Any failure falls through to
                // the "Application" fallback.
                EventLog.CreateEventSource(DefaultSource, FallbackSource);
                // A source created in this session may not be usable until a later process;
                // writing to it here can fail, and Write then swallows that failure.
                _source = DefaultSource;
                AppLogger.Info($"WindowsEventLogService: registered 'Lordalin' source in Application log");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Verbose($"WindowsEventLogService: source registration failed ({ex.GetType().Name}: {ex.Message}); " +
                    $"falling back to 'Application' source. Run Lordalin once as administrator to register the dedicated source.");
                // Reset explicitly so a failure after partial progress still leaves writes going
                // to the fallback source.
                _source = FallbackSource;
                return false;
            }
        }

        /// <summary>Writes one Lordalin audit event to the Windows EventLog.
        /// The entry uses <c>entry.Id</c> as the Event ID and carries
        /// Action/Category/Actor/Target/Success/Description/Details in the
        /// message body. Any failure is swallowed and logged — an Event Log
        /// issue must never propagate up to the caller.</summary>
        public static void Write(LordalinEventIds.Entry entry, string actor, string target, string details, bool success)
        {
            // A null entry is dropped silently, leaving no event and no local log line, since the
            // catch below would dereference it.
            if (entry == null) return;
            try
            {
                // Return value ignored: both outcomes leave a usable source name in the static
                // field.
                EnsureRegistered();
                var message =
                    $"Action  : {entry.Action}\n" +
                    $"Category: {entry.Category}\n" +
                    $"Actor   : {actor}\n" +
                    $"Target  : {target}\n" +
                    $"Success : {success}\n" +
                    (string.IsNullOrEmpty(details) ? "" : $"Details : {details}\n") +
                    $"\nDescription: {entry.Description}";
                EventLog.WriteEntry(
                    source:    _source,
                    message:   message,
                    type:      success ? EventLogEntryType.Information : EventLogEntryType.Warning,
                    eventID:   entry.Id);
            }
            catch (Exception ex)
            {
                AppLogger.Verbose($"WindowsEventLogService.Write({entry.Action}) failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

    }
}
