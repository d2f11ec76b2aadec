namespace RalroMex.SubscriberTools.FZapIICommonLibrary
{
    /// <summary>
    /// Result and error codes. The values 0 to 6 are also the XCMP reply result bytes (0 success,
    /// 1 failure, 4 invalid parameter, 6 security locked), so a reply byte can be compared with them.
    /// </summary>
    public enum Status
    {
        Success = 0,
        ERROR = 1,
        BadParam = 4,
        OPT = 6,
        SECURITY_LOCKED = OPT,
        Bad_Data_Received = 16,
        CommError,
        DriverError,
        INT_ERR,
        MODEL_COMM,
        FILE_NOT_APPLICABLE,
        FAILURE,
        FZAPI_UNSPECIFIED_ERROR,
        FZAPI_OPERATION_SUCCESSFUL,
        FZAPI_OPERATION_OUT_OF_SEQUENCE,
        FZAPI_BLANK_FLASH_SUCCESSFUL
    }

    /// <summary>
    /// Radio platforms. DISC_AM335 is the AM335 platform under the name the TCP service uses.
    /// </summary>
    public enum Platform
    {
        APX,
        ASTRO25,
        APXNext,
        APX_Freon,
        APX_Omap,
        ATS_Freon,
        Denali_Freon,
        Vertex,
        VOCALITY,
        MSM,
        R56Android,
        AM335,
        DISC_AM335 = AM335,
        MPC111,
        MPC110,
        ASTRO80S,
        ASTROControlHead,
        XC7000ControlHead,
        TPG2200,
        LogicalChannelCOM
    }

    public enum SerialNumberType
    {
        RadioSerialNumber,
        EthernetMac,
        BlueToothMac,
        WifiMac
    }

    /// <summary>
    /// XCMP request opcodes; a reply carries the same opcode with 0x8000 set.
    /// </summary>
    public enum XCMPOpcodes
    {
        EnterTestMode = 0x000C,
        Radio_Reset = 0x000D,
        Radio_Version_Info = 0x000F,
        WriteSerialNumber = 0x0011,
        Ish_Unlock_Partition = 0x0108,
        FileAccess = 0x010A,
        TransferData = 0x010B,
        Enter_Boot_Mode = 0x0200,
        Boot_Write_Mem = 0x0202,
        Boot_Erase_Flash = 0x0203,
        Boot_Jmp_Execution = 0x0204,
        Boot_Mem_Dev_Partition_Sel = 0x0209,
        S_Read_Radio_Key = 0x0300,
        S_Unlock = 0x0301
    }

    public static class XCMP
    {
        /// <summary>
        /// Image types as the boot code knows them.
        /// </summary>
        public static class BOOTFTYPE
        {
            public const ushort FILESYSTEM = (ushort)RalroMex.SubscriberTools.Library.BBFImageType.FILESys_File;
        }
    }

    /// <summary>
    /// An entry of a radio directory listing.
    /// </summary>
    public class FileSystemElementInfo
    {
    }

    public delegate void LogFxnDelegate(string message);

    public delegate void ReportProgressBarDelegate(uint total, uint value, double timenow, double timestart);
}
