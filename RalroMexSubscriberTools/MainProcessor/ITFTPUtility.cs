namespace RalroMex.SubscriberTools.MainProcessor
{
	/// <summary>
	/// Delegate to trigger an FE cmd to turn OFF blank flashing.
	/// </summary>
	public delegate void TurnOffBlankFlashModeDelegate();

	/// <summary>
	/// Describes the TFTP packet opcode types
	/// </summary>
	public enum TFTPPacketOpcode
	{
		/// <summary>
		/// Undefined operation
		/// </summary>
		NONE = 0,
		/// <summary>
		/// Read operation request
		/// </summary>
		RRQ = 1,
		/// <summary>
		/// Write operation request
		/// </summary>
		WRQ = 2,
		/// <summary>
		/// DATA Block
		/// </summary>
		DATA = 3,
		/// <summary>
		/// Acknowldegement packet
		/// </summary>
		ACK = 4,
		/// <summary>
		/// Error packet
		/// </summary>
		ERROR = 5
	}
	/// <summary>
	/// Describes the TFTP server transfer mode types
	/// </summary>
	public enum TFTPPacketTransferMode
	{
        /// <summary>
        /// None
        /// </summary>
		NONE = 0,
        /// <summary>
        /// netascii
        /// </summary>
		netascii = 1,
        /// <summary>
        /// octet - binary
        /// </summary>
		octet = 2,
        /// <summary>
        /// mail
        /// </summary>
		mail = 3
	}
}
