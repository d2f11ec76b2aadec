/*
 * Contract for booting from an AIS byte array, with a settable abort flag.
 */
namespace RalroMex.SubscriberTools.MainProcessor
{
	internal interface IAISParse
	{
		bool Abort { set; get; }

		int boot(byte[] AIS_Contents);
	}
}
