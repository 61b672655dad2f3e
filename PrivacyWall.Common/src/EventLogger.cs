/*
 * Writes Information and Error entries to the Windows Application event log. Each entry puts this
 * library's assembly name on the first line and the message on the next.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace PrivacyWall.Common
{
    public static class EventLogger
    {
        public static void Trace(string message)
        {
        }

        public static void Info(string message)
        {
            WriteEntry(message, EventLogEntryType.Information);
        }

        public static void Error(string message)
        {
            WriteEntry(message, EventLogEntryType.Error);
        }

        public static void Error(Exception ex, string message = "")
        {
            // Only the exception's Message is logged, placed under the caller's text when one is
            // given. The stack trace and inner exceptions are not written.
            Error(string.IsNullOrEmpty(message) ? ex.Message : string.Format("{0}\r\n{1}", message, ex.Message));
        }

        private static void WriteEntry(string message, EventLogEntryType type)
        {
            using (var eventLog = new EventLog
            {
                Source = @"Application"
            })
            {
                // GetExecutingAssembly returns the assembly this class is compiled into, not the
                // calling application's assembly.
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

                // Event ID and category are both written as 0.
                eventLog.WriteEntry(string.Format("{0}\r\n{1}", assemblyName, message), type, 0, 0);
            }
        }
    }
}
