/*
 * Declares delegate types for unlocking the radio, and for buffered writes and reads with index,
 * size and timeout.
 */
using System.Runtime.CompilerServices;
namespace RalroMex.SubscriberTools.MainProcessor
{
    public delegate void UnlockRadioDelegate();
    delegate int WriteFxnDelegate(byte[] xmtBuf, int index, int xmtSize, int timeout);
    delegate int ReadFxnDelegate(byte[] rcvBuf, int index, int rcvSize, int timeout);
}
