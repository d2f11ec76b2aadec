// Stand-in for ssEVENTLOGLib, the outside COM library that logs application errors and can't be had here.
// It holds only the members apsUtils calls and writes each error to the Windows event log
// (System.Diagnostics.EventLog). Where there is no event log, LogApplicationError throws.
using System;
using System.Diagnostics;

namespace ssEVENTLOGLib
{
    public interface ILogApplicationError : IDisposable
    {
        void LogApplicationError(uint errorId, Exception ex);
    }

    public class CLogApplicationError : ILogApplicationError
    {
        private readonly string product;
        private readonly string logName;
        private EventLog eventLog;

        /// <param name="product">the event source</param>
        /// <param name="logName">the log the source is registered in when it is new</param>
        public CLogApplicationError(string product, string logName)
        {
            this.product = product;
            this.logName = logName;
        }

        public void LogApplicationError(uint errorId, Exception ex)
        {
            if (eventLog == null)
            {
                if (!EventLog.SourceExists(product))
                {
                    EventLog.CreateEventSource(product, logName);
                }
                eventLog = new EventLog(EventLog.LogNameFromSourceName(product, "."), ".", product);
            }
            // An event ID holds 16 bits; the full error ID heads the entry text.
            eventLog.WriteEntry("Error 0x" + errorId.ToString("X8") + Environment.NewLine + ex,
                                EventLogEntryType.Error, (int)(errorId & 0xFFFF));
        }

        public void Dispose()
        {
            if (eventLog != null)
            {
                eventLog.Dispose();
                eventLog = null;
            }
        }
    }
}
