using System;

namespace RalroMex.SubscriberTools.FZapIICommonLibrary
{
    /// <summary>
    /// Exception carrying a Status code. Message is shown to the user; DetailInfoforException is the
    /// write-only detail for logs, and falls back to the message when none is given.
    /// </summary>
    public class FZapExceptionClass : Exception
    {
        private string m_ExtraMsg;

        public int ErrorCode { get; private set; }

        public string DetailInfoforException
        {
            get { return m_ExtraMsg; }
            set { m_ExtraMsg = value; }
        }

        public FZapExceptionClass(Status code, string message, string writeOnlyMsg)
            : base(message)
        {
            ErrorCode = (int)code;
            m_ExtraMsg = string.IsNullOrEmpty(writeOnlyMsg) ? message : writeOnlyMsg;
        }
    }
}
