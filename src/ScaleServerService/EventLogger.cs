using System;
using System.Diagnostics;

namespace ScaleServerService
{
    /// <summary>
    /// Wrapper for the HostLog
    /// 
    /// Encapsulates our interface when writing to the event log
    /// </summary>
    static class EventLogger
    {
        private static EventLog eventLog1;
        public static void StartLog()
        {
            // Create the local event log
            try
            {
                // Creating an event source requires administrative rights. If this fails, the
                // error is only traced and Source stays unset, so later writes fail.
                eventLog1 = new EventLog();
                if (!EventLog.SourceExists("ScaleRelay"))
                {
                    EventLog.CreateEventSource("ScaleRelay",
                                               "Application");
                }
                eventLog1.Source = "ScaleRelay";
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Logs an Exception (.ToString()) as an error
        /// </summary>
        /// <param name="ex"></param>
        public static void LogError(Exception ex)
        {
            try
            {
                // Any failure here is swallowed without a trace, including a null log when
                // StartLog was never called.
                eventLog1.WriteEntry(ex.ToString(),
                                 EventLogEntryType.Error);
            }
            catch { }
        }
        /// <summary>
        /// Logs a specific message as an error
        /// </summary>
        /// <param name="message"></param>
        public static void LogError(string message)
        {
            try
            {
                eventLog1.WriteEntry(message,
                                 EventLogEntryType.Error);
            }
            catch { }
        }
        /// <summary>
        /// Logs a specific message as information
        /// </summary>
        /// <param name="message"></param>
        public static void LogInfo(string message)
        {
            try
            {
                eventLog1.WriteEntry(message,
                                 EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // Unlike LogError, failures here are written to Trace.
                Trace.WriteLine(ex.ToString());
            }
        }
    }
}
