using System;
using System.IO;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.MainProcessor
{
    internal class BlankFlash : IBlankFlash, IDisposable
    {
        // maintained by the Dispose method
        private bool m_disposed = false;

        protected Library.Image m_image;
        protected uint m_datasize;
        protected ReportProgressBarDelegate m_reportprogress;
        protected LogFxnDelegate m_logToForm;
        protected StreamWriter m_logFile;
        // Logging file name and the max size
        protected string m_logFileName;
        protected uint m_maxAllowedLogFileSize;
        protected bool m_abort;

        public BlankFlash(Library.Image image, ReportProgressBarDelegate reportprogress, LogFxnDelegate logger)
        {
            m_image = image;
            // Only images whose low nibble of Flags is 1 carry the RAM downloader; for example
            // 0x21 passes (0x21 & 0x0F = 1) and 0x12 fails (0x02). The check runs before any other
            // field is set, so a rejected image leaves nothing to dispose.
            if ((m_image.Flags & 0x0F) != 1)
                throw new FZapExceptionClass(Status.INT_ERR, "BBF does not contain Ram Downloader", "Flashing Failed");

            m_datasize = (uint)(m_image.Data.Length);
            m_reportprogress = reportprogress;
            m_logToForm = logger;
            m_logFile = null;
            m_maxAllowedLogFileSize = 0;
            m_logFileName = "";
        }

        // implement IDisposable interface; called explicitly by user code or as a result of the using keyword.
        public void Dispose()
        {
            Dispose(true);

            // prevent the finalizer from running, because all resources have already been disposed by the Dispose method
            System.GC.SuppressFinalize(this);
        }

        // implement IDisposable interface; only Dispose and the finalizer call this method.
        //	This method is virtual and could be overriden by any of its derived classes
        protected virtual void Dispose(bool disposing)
        {
            // do not execute the following code multiple times
            if (!m_disposed)
            {
                // only if its the Dispose method, should it dispose the managed resources used by this implementation, not a finalizer
                if (disposing)
                {
                    // The log file stays null until SetupLogFile is called.
                    if (m_logFile != null)
                        m_logFile.Dispose();
                }

                // remember that the object has been disposed of
                m_disposed = true;
            }
        }

        // finalizer, which is called by a garbage collector before an instance of the class is destroyed
        ~BlankFlash()
        {
            // Passing false skips the StreamWriter, which the collector may already have
            // finalized.
            Dispose(false);
        }

        // create or overwrite existing log file so we can write debug messages
        public void SetupLogFile()
        {
            // Set m_logFileName and m_maxAllowedLogFileSize before calling; otherwise the
            // constructor defaults are used.
            m_logFile = FZapUtility.OpenLogFile(m_logFileName, m_maxAllowedLogFileSize);
        }


        //	the following functions are defined as virtual, in order to enable the override behavior

        // default flashing implementation
        public virtual Status PerformFlash()
        {
            // Subclasses must override this; the base always reports failure.
            return Status.INT_ERR;
        }

        public virtual void AbortFlash()
        {
            // Only raises the flag; the flash stops when the overriding PerformFlash checks
            // m_abort.
            m_abort = true;
        }

    }
}
