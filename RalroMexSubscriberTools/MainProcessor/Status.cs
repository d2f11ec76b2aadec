/*
 * Declares a progress update callback and the blank flash transport modes.
 */
namespace RalroMex.SubscriberTools.MainProcessor
{
	delegate void ProgressBarUpdate(uint total, uint value = 0, double timenow = 0.0, double timestart = 0.0);

	public enum BlankFlashMode { none, viaUART, viaUSB };
}
