using RalroMex.SubscriberTools.FZapIICommonLibrary;

namespace RalroMex.SubscriberTools.MainProcessor
{
    /// <summary>
    /// Application for Blank flash the radio
    /// </summary>
    internal interface IBlankFlash : System.IDisposable
    {
        /// <summary>
        /// Setup log file for Blank Flashing
        /// </summary>
        void SetupLogFile();
        /// <summary>
        /// Peforms the Blank Flash
        /// </summary>
        /// <returns></returns>
        RalroMex.SubscriberTools.FZapIICommonLibrary.Status PerformFlash();

        /// <summary>
        /// Interupt the flash operation
        /// </summary>
        void AbortFlash();
    }
}
