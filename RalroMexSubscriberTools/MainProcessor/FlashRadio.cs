using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.MainProcessor
{
    /// <summary>
    ///     Class for flashing the radio
    /// </summary>
    class FlashRadio
    {
        private LogFxnDelegate m_logToForm;
        private ReportProgressBarDelegate m_reportProgress;
        private UnlockRadioDelegate m_unlockRadio;
        private LoggingService m_fileLogger;
        private ImageFlasher m_currentImageFlasher;
        private IConnection m_dataConnection;
        private bool m_abortFlash = false;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="dataConnection">Connection to radio</param>
        /// <param name="hostLogFxn">Function for logging</param>
        /// <param name="reportprogress">Function for reporting progress</param>
        /// <param name="unlockRadioDelegate">Function for unlocking the radio</param>
        /// <param name="logFile">Optional logging object for writing to file</param>
        public FlashRadio(IConnection dataConnection, LogFxnDelegate hostLogFxn, ReportProgressBarDelegate reportprogress,
                            UnlockRadioDelegate unlockRadioDelegate, LoggingService logFile = null)
        {
            m_dataConnection = dataConnection;
            m_logToForm = hostLogFxn;
            m_reportProgress = reportprogress;
            m_unlockRadio = unlockRadioDelegate;
            m_fileLogger = logFile;
        }

        /// <summary>
        /// Stops the flash of the radio
        /// </summary>
        public void AbortFlash()
        {
            // The flag is set first so the image loop stops even when no flasher exists yet.
            m_abortFlash = true;
            if (m_currentImageFlasher != null)
                m_currentImageFlasher.AbortFlash();
        }

        /// <summary>
        /// Flashes an array of images to the radio
        /// </summary>
        /// <param name="images">Images to be flashed</param>
        public void WriteRadio(Image[] images)
        {
            int imageIndex = 0;

            // The radio is unlocked once before the first image; each image flasher also gets the
            // unlocker so it can unlock again as needed.
            this.m_unlockRadio();
            // The abort flag is checked only between images; an image already being written is
            // stopped through the current flasher's own AbortFlash.
            while ((imageIndex < images.Length) && !m_abortFlash)
            {
                m_reportProgress(0, 0, 0, 0);


                // Only "Serial" and "TcpIP" create a new flasher; any other connection type leaves
                // the previous flasher, or null on the first image, in place.
                if (m_dataConnection.ConnectionType == "Serial")
                {
                    m_currentImageFlasher = new SerialImageFlasher(images[imageIndex], m_dataConnection, m_fileLogger);
                }
                else if (m_dataConnection.ConnectionType == "TcpIP")
                {
                    m_currentImageFlasher = new TcpImageFlasher(images[imageIndex], m_dataConnection, m_fileLogger);
                }

                m_currentImageFlasher.FormLogger = m_logToForm;
                m_currentImageFlasher.ProgressReporter = m_reportProgress;
                m_currentImageFlasher.RadioUnlocker = m_unlockRadio;

                m_currentImageFlasher.FlashImage();
                imageIndex++;
            }
            // The success message is written only when every image ran without an abort.
            if (!m_abortFlash)
            {
                m_logToForm("Flash Successful\r\n");
            }
            // Clearing the flasher means a later AbortFlash only sets the flag and does not reach
            // a finished flasher.
            m_currentImageFlasher = null;
        }
    }
}
