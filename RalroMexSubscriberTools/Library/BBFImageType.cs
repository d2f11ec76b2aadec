namespace RalroMex.SubscriberTools.Library
{
	/// <summary>
	/// Enumerations of all BBF image types 
	/// </summary>
	public enum BBFImageType : ushort
	{
		/// <summary>
		/// Zero fill image
		/// </summary>
		Zero_Fill = 0x0000,
		/// <summary>
		/// Binary data
		/// </summary>
		Binary_Data = 0x0001,
		/// <summary>
		/// AIS image
		/// </summary>
		AIS_Image = 0x0002,
		/// <summary>
        /// File System File
		/// </summary>
		FILESys_File = 0x0003,
		/// <summary>
        /// NULL Image
		/// </summary>
		NULL_Image = 0x0004,
		/// <summary>
        /// Validation Block
		/// </summary>
		Validation_Block = 0x00ec,
		/// <summary>
		/// FE fill
		/// </summary>
		FE_Fill = 0x00fe,
		/// <summary>
		/// FF fill
		/// </summary>
		FF_Fill = 0x00ff
	}
}
