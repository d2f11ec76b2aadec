using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Stores package information read from Upgrade package
    /// </summary>
    public class PackageInfo
    {
        public string upakName;
        public int product;
        public string version;

        /// <summary>
        /// ATMEL firmware information
        /// </summary>
        public AtmelInfo[] atmelInfo;

        /// <summary>
        /// Name of CSR firmware file
        /// </summary>
        public string csrFWName;

        /// <summary>
        /// Name of DSP Firmware file
        /// </summary>
        public string dspFWName;

        /// <summary>
        /// Name of NXPKU84 Firmware file
        /// </summary>
        public string nxpku84FWName;

        /// <summary>
        /// CSR firmware's checksum
        /// </summary>
        public string csrChecksum;

        /// <summary>
        /// DSP firmware's checksum
        /// </summary>
        public string dspChecksum;

        /// <summary>
        /// NXPKU84 firmware's checksum
        /// </summary>
        public string nxpku84Checksum;

        /// <summary>
        /// Every field starts at its default, so strings and atmelInfo stay null until filled.
        /// </summary>
        public PackageInfo() { }
    }

    public class AtmelInfo
    {
        /// <summary>
        /// ATMEL firmware's filename
        /// </summary>
        public string atmelFWName;

        /// <summary>
        /// ATMEL firmware's list or checksum
        /// </summary>
        public List<string> atmelFWChecksum = new List<string>();

        /// <summary>
        /// ATMEL firmware list checksum
        /// </summary>
        public string atmelFileChecksum;

        /// <summary>
        /// atmelFWChecksum starts as an empty list, never null, so entries can be added directly.
        /// </summary>
        public AtmelInfo() { }
    }

    /// <summary>
    /// Stores product information from config file
    /// </summary>
    public class ProductInfo
    {
        public string productName;
        public string memSize;
        public bool atmel;
        public bool atmelManualReset;
        public bool atmelExtTool;
        public int atmelUpgradeTime; //in seconds
        public bool csr;
        public bool csrManualReset;
        public int csrUpgradeTime; //in seconds
        public bool dsp;
        public int dspUpgradeTime; //in seconds
        public bool nxpku84;
        public int nxpku84UpgradeTime; //in seconds
        public bool sendFactoryTest;
        /// <summary>
        /// The array fields leds and cpComponents stay null until assigned, unlike an empty array.
        /// </summary>
        public string[] leds;
        public int logSize;
        public bool multipleVersions;
        public bool voicePrompts;
        public string csCommand;
        public string[] cpComponents;
        public bool hwRev;
        public bool upgrade;
        public bool retrieveLog;
        public bool configuration;
        public bool audio;
        public byte acmpVer;
        public ProductInfo() { }
    }


    public class APSInfo
    {
        public bool cpRead;
        public bool cpWrite;
        /// <summary>
        /// A byte cannot be null, so 255 marks that no product is connected; check for it before
        /// using product as a real code.
        /// </summary>
        public byte product = 255; //not connected (wrong connection type, never connected, etc).
    }

    /// <summary>
    /// Key-value pair of PS Key parameter
    /// </summary>
    public class PSKey
    {
        /// <summary>
        /// Key and value are kept as raw strings; nothing here parses or checks them.
        /// </summary>
        public string key;
        public string value;

        public PSKey() { }
    }

    /// <summary>
    /// Status bar color and text structure
    /// </summary>
    public class StatusBarProperties
    {
        /// <summary>
        /// A WPF brush that is not frozen can only be used on the thread that created it.
        /// </summary>
        public SolidColorBrush color;
        public string text;

        public StatusBarProperties() { }
    }
}
