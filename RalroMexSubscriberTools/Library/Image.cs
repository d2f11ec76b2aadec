using System;
using System.IO;
using System.Text;

namespace RalroMex.SubscriberTools.Library
{   
    /// <summary>
    /// Class This class is used to Create Image (Bootloader, PPA or application) section
    /// of a BBF file.  It Processes the flags field and eventually should process the data section.
    /// </summary>
    public class Image
    {
        /// <summary>
        /// Image types written to boot memory: a zero fill, an 0xFF (erased) fill, an 0xFE fill,
        /// or the image's own data.
        /// </summary>
        public const UInt16 INFTYPE_CLEAR = (UInt16)BBFImageType.Zero_Fill;
        public const UInt16 INFTYPE_ERASED = (UInt16)BBFImageType.FF_Fill;
        public const UInt16 INFTYPE_BOOT = (UInt16)BBFImageType.FE_Fill;
        public const UInt16 INFTYPE_INFOACQ = (UInt16)BBFImageType.Binary_Data;

        private string m_secMagicNum;
        private UInt16 m_secHeaderSize;
        private UInt16 m_AUE;
        private UInt16 m_flags;
        private UInt16 m_IType;
        private UInt32 m_memSpacePartition;
        private UInt32 m_loadAddr;
        private UInt32 m_imgDataSize;

        //This is used to determine the currently active and backup slots
        //This value increments by one on each download and read
        //For more information on the procedure, see section 5.2.4.3.3 of the encrypted BBF upgrade package addendum
        private uint m_imageNameCounter;
        private uint m_imgReserved;

        /// <summary>
        /// Gets or sets the value indicating the Addressable Unit Exponent for the contents of the Section.
        /// See section 5.3.1.2 of the "Cybertron Bootloader Functional Specification" document for more details
        /// </summary>
        public UInt16 AUE
        {
            get { return m_AUE; }
            set { m_AUE = value; }
        }

        /// <summary>
        /// Gets or sets a bitmask used to determine if data from the bootloader .elf file is present as well as if 
        /// the particular image needs and erase and whether or not flow should be passed to the image after the 
        /// upgrade.
        /// </summary>
        public UInt16 Flags
        {
            get { return m_flags; }
            set { m_flags = value; }
        }

        /// <summary>
        /// Gets or sets the value which indicates the device or type of image to be used for the upgrade.   See  
        /// section 5.3.1.4 of the "Cybertron Bootloader Functional Specification" document for more details
        /// </summary>
        public UInt16 IType
        {
            get { return m_IType; }
            set { m_IType = value; }
        }

        /// <summary>
        /// Gets or sets the partition value indicating which memory will have the image written to it.  .  See  
        /// section 5.3.1.5 of the "Cybertron Bootloader Functional Specification" document for more details
        /// </summary>
        public UInt32 MemSpacePartition
        {
            get { return m_memSpacePartition; }
            set { m_memSpacePartition = value; }
        }

        /// <summary>
        /// Gets or sets the value which represents the load address of the image, used to download the image and for PPA/Application
        /// flow control. 
        /// 
        /// See section 5.3.1.3 of the "Cybertron Bootloader Functional Specification" document for more details
        /// </summary>
        public uint LoadAddr
        {
            get { return m_loadAddr; }
            set { m_loadAddr = value; }
        }

        /// <summary>
        /// Gets the size of the image to be written to some memory medium
        /// </summary>
        public uint ImgDataSize
        {
            get { return m_imgDataSize; }
        }

        private string m_imageName;
        private string m_imageVersion;
        private byte[] m_data;
        private bool m_eraseReqd = false;

        /// <summary>
        /// Gets or sets the name of the image to be downloaded
        /// </summary>
        public string ImageName
        {
            get { return m_imageName; }
            set { m_imageName = value.Replace("\0", ""); }
        }

        /// <summary>
        /// Gets or sets the image version.
        /// </summary>
        public string ImageVersion
        {
            get { return m_imageVersion; }
            set { m_imageVersion = value.Replace("\0",""); }
        }

        /// <summary>
        /// Gets the total size of the image including the section header
        /// and any necessary padding.
        /// </summary>
        public Int32 TotalImageSize
        {
            get
            {
                return m_totalImageSize;
            }
        }


        /// <summary>
        /// Gets or sets the actual data of the Image (Bootloader, PPA or Application).
        /// Setting the data automatically sizes the image data section, including
        /// padding to a multiple of 16 when AUE is 0.
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
            set 
            {
                m_data = value;
                // The size is counted in addressable units of 2^AUE bytes. For example, 1024 bytes
                // with AUE 2 gives 256. The value is read at the moment of assignment, so AUE must
                // be set before Data.
                m_imgDataSize = (UInt32)(Data.Length) / (UInt32)(Math.Pow(2, AUE));
                m_totalImageSize = (Int32)m_secHeaderSize + Data.Length;

                // Padding to 16 is counted only when AUE is 0, as PadImageData pads.
                if (AUE == 0 && Data.Length % 16 != 0)
                {
                    // Example: 100 data bytes give 64 + 100 + 12 = 176 total.
                    m_totalImageSize = m_totalImageSize + (16 - Data.Length % 16);
                }
            }
        }
        protected Int32 m_totalImageSize;

        /// <summary>
        /// Gets or sets a boolean value indicating whether an erase or preerase is reqired
        /// This value is mirrored in the Flags variable
        /// </summary>
        public bool EraseReqd
        {
            get { return m_eraseReqd; }
            set { m_eraseReqd = value; }
        }

        private bool m_doJump = false;
        private UInt32 m_jumpAddr;

        /// <summary>
        /// Constructor.  Sets defaults for known values.
        /// </summary>
        public Image()
        {
            m_secMagicNum = "@BBFimg@";
            m_secHeaderSize = 64;

            ImageName = "";

            ImageVersion = "";

            EraseReqd = false;

            m_doJump = false;
            m_jumpAddr = 0xFFFFFFFF;

            m_imgReserved = 0xFFFFFFFF;
            m_imageNameCounter = 0;
        }

        /// <summary>
        /// Function to Parse a BBFImage section
        /// </summary>
        /// <param name="bbfContents">The contents of the BBF Image</param>
        /// <param name="imageStartPointer">The imageStartPointer of the BBF image that should be parsed</param>
        public void ParseImgSec(byte[] bbfContents, Int32 imageStartPointer)
        {
            Int32 cursor = imageStartPointer;


            string magicNumString = Encoding.UTF8.GetString(bbfContents, cursor, 8);
            cursor += 8;

            if (magicNumString != m_secMagicNum)
            {
                throw new BBFProcessorException("Invalid Image Magic Number", "BBF Parsing Failed");
            }

            if (m_secHeaderSize != BitConverter.ToUInt16(bbfContents, cursor))
            {
                throw new BBFProcessorException("BBF Parsing Failed", "BBF Parsing Failed");
            }

            cursor += 2;

            AUE = BitConverter.ToUInt16(bbfContents, cursor);
            cursor += 2;
            Flags = BitConverter.ToUInt16(bbfContents, cursor);
            cursor += 2;
            ProcessFlags();
            IType = BitConverter.ToUInt16(bbfContents, cursor);
            cursor += 2;
            MemSpacePartition = BitConverter.ToUInt32(bbfContents, cursor);
            cursor += 4;
            LoadAddr = BitConverter.ToUInt32(bbfContents, cursor);
            cursor += 4;
            UInt32 dataSize = BitConverter.ToUInt32(bbfContents, cursor);
            cursor += 4;

            UInt32 jumpAddr = BitConverter.ToUInt32(bbfContents, cursor);
            cursor += 4;

            // The jump address is kept only when the jump flag (0x20) is set and the field is not
            // 0xFFFFFFFF, and only once per instance.
            if (m_jumpAddr == 0xFFFFFFFF && jumpAddr != 0xFFFFFFFF && m_doJump)
            {
                m_jumpAddr = jumpAddr;
            }

            // ImageName and ImageVersion strip nulls, so the padding inside the 8- and 16-byte
            // fields disappears.
            ImageName = Encoding.UTF8.GetString(bbfContents, cursor, 8);
            cursor += 8;

            ImageVersion = Encoding.UTF8.GetString(bbfContents, cursor, 16);
            cursor += 16;

            //New Reserved Fields Used by IVE Z or IVE Master
            m_imageNameCounter = BitConverter.ToUInt32(bbfContents, cursor);
            cursor += 4;

            m_imgReserved = BitConverter.ToUInt32(bbfContents, cursor);
            cursor += 4;

            // These image types carry no data bytes. The declared size is kept as-is, and Data is
            // set first because its setter would otherwise overwrite the size.
            if (IType == INFTYPE_CLEAR || IType == INFTYPE_BOOT || IType == INFTYPE_ERASED || IType == (UInt16)BBFImageType.NULL_Image)
            {
                Data = new byte[0];
                m_imgDataSize = dataSize;
            }
            else
            {
                // The byte length is dataSize x 2^AUE. It is compared against the remaining bytes,
                // as a double, before anything is allocated.
                double dataLength = dataSize * Math.Pow(2, m_AUE);

                if (dataLength > (bbfContents.Length - cursor))
                {
                    throw new BBFProcessorException("Invalid Image Data Size", "BBF Parsing Failed");
                }

                Data = new byte[(UInt32)dataLength];
                // The data is copied with no padding, so TotalImageSize is re-derived by the Data
                // setter.
                Buffer.BlockCopy(bbfContents, cursor, m_data, 0, (Int32)dataLength);
            }
        }

        /// <summary>
        /// Function to process the Flags.  Sets the doJump and eraseReqd values.  Note that the Flags Field
        /// is preserved as is.
        /// </summary>
        private void ProcessFlags()
        {
            // Either flag 0x08 or flag 0x10 means an erase is needed. Flags are only ever turned
            // on here, never cleared.
            if ((Flags & 0x0008) == 0x0008 || (Flags & 0x0010) == 0x0010)
            {
                EraseReqd = true;
            }

            if ((Flags & 0x0020) == 0x0020)
            {
                m_doJump = true;
            }
        }

        /// <summary>
        /// This function returns a string containing info about the particular image that can be shown to 
        /// users of X2PViewer.   Call this function to test whether a BBF class has parsed the contents of a
        /// BBF file correctly.
        /// </summary>
        /// <returns>Information about the BBF image section class that has parsed the contents of a
        /// BBF file.   </returns>
        public string GetImagePrintString()
        {
            // The {0:x2} format has no effect on strings, so the magic value is printed as text.
            string msg = "Magic Number : " + String.Format("{0:x2}", m_secMagicNum) + "\n";
            msg += "Section Header Size : " + String.Format("{0:x2}", m_secHeaderSize) + "\n";
            msg += "AUE : " + String.Format("{0:x2}", AUE) + "\n";
            msg += "Flags : " + String.Format("{0:x2}", Flags) + "\n";
            msg += "Image Type : " + String.Format("{0:x2}", IType) + "\n";
            msg += "Memory Space Partition : " + String.Format("{0:x2}", MemSpacePartition) + "\n";
            msg += "Load Address : " + String.Format("{0:x2}", LoadAddr) + "\n";
            msg += "Image Data Size : " + String.Format("{0:x2}", m_imgDataSize) + "\n";
            msg += "Image Name : " + ImageName + "\n";
            msg += "Image Version : " + ImageVersion + "\n";

            msg += "\n\n";

            // Data is printed as hex only for image type 1, once it is set.
            if (m_IType == INFTYPE_INFOACQ && Data != null)
            {
                msg += "Data: \n";

                string data = BitConverter.ToString(Data).Replace("-", "");

                msg += data;
                msg += "\n";
            }

            msg += "------------------------------------------------------------------------------\n\n";

            return msg;
        }


        /// <summary>
        /// Function to parse image specific data.  It is called after ParseImgSec has parsed the
        /// section header.
        /// </summary>
        public virtual void ParseImgDataSec()
        {
            //Image class has no data specific to it.  All data is handled in the Image Section Header parser
            throw new NotImplementedException("Base Class Image Data Processing is not supported");
        }

        /// <summary>
        /// This function packages an Image section into a byte array that can be written to a BBF file
        /// </summary>
        /// <returns>Byte array containing the BBF Image Section header</returns>
        private byte[] PackageImageHeader()
        {
            //Section header always 64 bytes
            byte[] imageHeader = new byte[m_secHeaderSize];

            Int32 BBFCursor = 0;

            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(Encoding.UTF8.GetBytes(m_secMagicNum), imageHeader, BBFCursor, 8);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_secHeaderSize), imageHeader, BBFCursor, 2);

            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(AUE), imageHeader, BBFCursor, 2);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(Flags), imageHeader, BBFCursor, 2);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(IType), imageHeader, BBFCursor, 2);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(MemSpacePartition), imageHeader, BBFCursor, 4);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(LoadAddr), imageHeader, BBFCursor, 4);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(ImgDataSize), imageHeader, BBFCursor, 4);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_jumpAddr), imageHeader, BBFCursor, 4);
            
            //Serialization of Imgae data
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(Encoding.UTF8.GetBytes(ImageName.PadRight(8, '\0')), imageHeader, BBFCursor, 8);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(Encoding.UTF8.GetBytes(ImageVersion.PadRight(16, '\0')), imageHeader, BBFCursor, 16);

            //New Reserved Fields Used by IVE Z or IVE Master 
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_imageNameCounter), imageHeader, BBFCursor, 4);
            BBFCursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_imgReserved), imageHeader, BBFCursor, 4);

            return imageHeader;
        }

        /// <summary>
        /// Function to Serialize of Image Data section
        /// </summary>
        /// <returns></returns>
        protected virtual byte[] PackageImageData(bool includePadding = true)
        {
            if(Data == null)
            {
                throw new BBFProcessorException("The data for the image must be set before packaging it.  Please set the data and try again", "");
            }
            
            if(includePadding)
            {
                return PadImageData();
            }
            else
            {
                return Data;
            }
        }


        /// <summary>
        /// This function packages an image section header and image data into byte array.
        /// </summary>
        /// <returns>A byte array that can be written to a BBF file</returns>
        public byte[] PackageImage()
        {
            byte[] packagedImage = new byte[TotalImageSize];
            
            UInt32 BBFCursor = 0;
            byte[] imageBuffer = PackageImageData();

            //Serialization of Image Header
            Buffer.BlockCopy(PackageImageHeader(), 0, packagedImage, 0, (Int32)m_secHeaderSize);
            BBFCursor += m_secHeaderSize;
                        
            // This copies TotalImageSize minus 64 bytes, the length of the padded data.
            Buffer.BlockCopy(imageBuffer, 0, packagedImage, (Int32)BBFCursor, (Int32)(TotalImageSize - m_secHeaderSize));

            return packagedImage;
        }


        /// <summary>
        /// Some images needs to pad their contents section so that they are a multiple of 16.  This is especially true
        /// of any image that is encrypted.
        /// </summary>
        /// <returns>Padded Data</returns>
        protected byte[] PadImageData()
        {
            //Encrypted images need to have payloads sized a size that is a multiple of 16
            if (AUE == 0)
            {
                byte[] data = Data;

                // amountToPad is 16 when the length is already aligned; that case returns Data
                // without copying.
                int amountToPad = (16 - Data.Length % 16);

                if (amountToPad < 16)
                {
                    data = new byte[Data.Length + amountToPad];

                    Buffer.BlockCopy(Data, 0, data, 0, Data.Length);

                    for (Int32 ctr1 = Data.Length; ctr1 < Data.Length + amountToPad; ++ctr1)
                    {
                        data[ctr1] = 0x00;
                    }
                    
                    return data;
                }
            }

            return Data;
        }
    }

    /// <summary>
    /// Class which represents the LabCert image
    /// </summary>
    public class LabCertImage : Image
    {
        private string m_labCertMagicNumber;
        private uint m_labCertVersion;
        private uint m_labCertReserved;
        private uint m_debugControl0 ;
        private uint m_debugControl1 ;
        private uint m_debugControl2 ;
        private uint m_debugLimitation0;
        private uint m_debugLimitation1;
        private uint m_randomNumber;
        private uint m_labCertDataLength ;
        private uint m_labCertMinVersionVersion;
        private uint m_labCertMinVersionPublicCertKey;
        private uint m_labCertMinVersionPPACert;
        private uint m_labCertMinVersionRD1RDM;
        private uint m_labCertMinVersionRD2RDS;
        private uint m_labCertMinVersionISW;
        private byte[] m_publicID;
        private uint m_labCertKeyID;
        private byte[] m_labCertSignature;

        /// <summary>
        /// Gets the size of the LabCertImage.  This value is set in the constructor and cannot be
        /// changed.
        /// </summary>
        public uint LabCertDataLength
        {
            get { return m_labCertDataLength; }
        }

        /// <summary>
        /// Gets or sets the hash pointed to by PublicID.  You must get or set this value or the LabCertSignature
        /// or you will not be able to successfully package the image.
        /// </summary>
        public byte[] PublicID
        {
            get { return m_publicID; }
            set { m_publicID = value; }
        }

        /// <summary>
        /// Gets or sets the LabCertKeyID.   This field is marked as obselete in the X2P BBF Format documentation
        /// </summary>
        public uint LabCertKeyID
        {
            get { return m_labCertKeyID; }
            set { m_labCertKeyID = value; }
        }

        /// <summary>
        /// Gets or sets the signature of the LabCert.  You must get or set this value after setting the PublicID or you
        /// will not be able to successfully package the image.
        /// </summary>
        public byte[] LabCertSignature
        {
            get { return m_labCertSignature; }
            set { m_labCertSignature = value; }
        }

        /// <summary>
        /// Default constructor.  Initializes immutable values.
        /// </summary>
        public LabCertImage()
        {
            // These defaults are fixed for lab certs; the total size of 408 is 64 header bytes
            // plus 344 data bytes, rounded up to 16.
            LoadAddr = 0x20000;
            IType = 0x1; //Y-Modem
            ImageName = "LabCert" ;
            ImageVersion = "D00.00.00";
            m_labCertDataLength = 344;
            m_labCertMagicNumber = "CertRD2";
            m_labCertVersion = 0x1;
            m_labCertReserved = 0;
            LabCertKeyID = 0x0;
            m_debugControl0 = 0xFFFFFFFF;
            m_debugControl1 = 1;
            m_debugControl2 = 0xFFFFFFFF;
            m_debugLimitation0 = 0xFFFFFFFF;
            m_debugLimitation1 = 0xFFFFFFFF;
            m_randomNumber = 0xFFFFFFFF;
            m_labCertMinVersionVersion = 0;
            m_labCertMinVersionPublicCertKey = 0;
            m_labCertMinVersionPPACert = 0;
            m_labCertMinVersionRD1RDM = 0xFFFFFFFF;
            m_labCertMinVersionRD2RDS = 0xFFFFFFFF;
            m_labCertMinVersionISW = 0xFFFFFFFF;            
            AUE = 0x0;
            MemSpacePartition = 0x01060000 ;
            Flags = 0x8;
            // This is set directly because Data stays null until packaging, so the Data setter has
            // not yet computed the size.
            m_totalImageSize = 408;
        }


        /// <summary>
        /// Serialization of Image Data section to binary
        /// </summary>
        /// <param name="includePadding">Whether the data should be padded to a multiple of 16</param>
        /// <returns>Byte array containing the LabCertImageData</returns>
        protected override byte[] PackageImageData(bool includePadding = true)
        {
            //The data is only built once; later calls reuse it
            
            if(Data == null)
            {
                byte[] labCertImageData = new byte[m_labCertDataLength];

                //Error checking.   Ensure that all required data needing to be set is set.
                string missingData = "";
                
                // The public ID must be exactly 20 bytes and the signature exactly 256, matching
                // their fixed slots in the 344-byte layout.
                if(m_publicID == null || m_publicID.Length != 20)
                {
                    missingData += "Lab Cert Public ID" + Environment.NewLine;
                }

                if(m_labCertSignature == null || m_labCertSignature.Length != 256)
                {
                    missingData += "Lab Cert Signature" + Environment.NewLine;
                }

                if(missingData != "")
                {
                    throw new BBFProcessorException(missingData + "not properly set", "");
                }



                Int32 cursor = 0;
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(Encoding.UTF8.GetBytes(m_labCertMagicNumber.PadRight(8, '\0')), labCertImageData, cursor, 8);
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_labCertVersion), labCertImageData, cursor, 4); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_labCertReserved), labCertImageData, cursor, 4);

                Buffer.BlockCopy(BitConverter.GetBytes(m_labCertMinVersionVersion), 0, labCertImageData, cursor, 4);
                cursor = cursor + 4;
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_labCertMinVersionPublicCertKey), labCertImageData, cursor, 4);
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_labCertMinVersionPPACert), labCertImageData, cursor, 4);
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_labCertMinVersionRD1RDM), labCertImageData, cursor, 4);
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_labCertMinVersionRD2RDS), labCertImageData, cursor, 4);
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_labCertMinVersionISW), labCertImageData, cursor, 4);

                cursor = BBFProcessorUtility.CopyAndIncrementPointer(PublicID, labCertImageData, cursor, 20); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_debugControl0), labCertImageData, cursor, 4); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_debugControl1), labCertImageData, cursor, 4); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_debugControl2), labCertImageData, cursor, 4); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_debugLimitation0), labCertImageData, cursor, 4); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_debugLimitation1), labCertImageData, cursor, 4); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_randomNumber), labCertImageData, cursor, 4); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_labCertKeyID), labCertImageData, cursor, 4); 
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(LabCertSignature, labCertImageData, cursor, 256); 
                // Assigning Data here sets the size fields. The record is then cached, so later
                // changes to fields do not appear in it.
                Data = labCertImageData;       
            }


            if (includePadding)
            {
                return PadImageData();
            }
            else
            {
                return Data;
            }
        }

        /// <summary>
        /// Convenience function to allow a label cert to be generated from a set of parameters (bytes array) and canned into the database.
        /// 
        /// This function will in turn call PackageImageData
        /// </summary>
        /// <param name="fileName">File to save the labcert image data in</param>
        public void StoreImageDataInBinaryFile(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // The file gets the unpadded 344-byte record, which IsDataInLabCertFormat
                    // later checks by length.
                    writer.Write(PackageImageData(false));
                }
            }
        }



        
        /// <summary>
        /// Convenience function to allow a label cert to be generated from a set of parameters (bytes array) and canned into the database.
        /// </summary>
        /// <param name="fileName">File to retrieve the image from</param>
        public void PopulateImageFromBinFile(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // Any file content is accepted here; the Data setter recomputes the sizes, and
                    // IsDataInLabCertFormat can then check the format.
                    Data = reader.ReadBytes((int)stream.Length);
                }
            }
        }
        
        /// <summary>
        /// Helper function to determine if the karst lab cert tool uses the lab cert format or if it is encrypted
        /// </summary>
        /// <returns>True if the data is in the lab cert format</returns>
        public bool IsDataInLabCertFormat()
        {
            bool dataInLabCertFormat = false;
            // The magic check compares against "CertRD2" padded with nulls to 8 bytes, as it was
            // written.
            if (Data != null && Data.Length == m_labCertDataLength && Encoding.UTF8.GetString(Data, 0, 8) == m_labCertMagicNumber.PadRight(8, '\0'))
            {
                dataInLabCertFormat = true;
            }
            return dataInLabCertFormat;
        }

    }

    /// <summary>
    /// Class representing the valiation images
    /// </summary>
    public class ValidationImage : Image
    {
        uint m_signKeyID;
        uint m_validationBlockDataLength;

        byte[] m_signature;
        byte[] m_reserved;

        public uint SignKeyID
        {
            get {return m_signKeyID;}
            set{m_signKeyID = value; }
        }

        public byte[] Signature
        {
            get { return m_signature; }
            set { m_signature = value; }
        }

        public ValidationImage() 
        {
            AUE = 0;
            Flags = 0;
            IType = (UInt16)BBFImageType.Validation_Block;
            MemSpacePartition = 0xFFFFFFFF;
            LoadAddr = 0xFFFFFFFF;
            m_validationBlockDataLength = 144;
            m_signKeyID = 0xFFFFFFFF;

            m_reserved = new byte[32];

            for (int ctr = 0; ctr < m_reserved.Length; ctr++)
            {
                m_reserved[ctr] = 0xFF;
            }

            m_signature = new byte[104];

            for (int ctr = 0; ctr < m_signature.Length; ctr++)
            {
                m_signature[ctr] = 0x00;
            }

            // 64 header bytes + 144 data bytes = 208 bytes, already a multiple of 16.
            m_totalImageSize = 208;
        }

        /// <summary>
        /// Parses the validation block data after the section header has been parsed
        /// </summary>
        public override void ParseImgDataSec()
        {
            int cursor = 0;

            // Data must already hold at least 144 bytes from ParseImgSec; 4 + 0x68 + 0x20 = 144.
            m_signKeyID = BitConverter.ToUInt32(Data, cursor);
            cursor += 4;

            Buffer.BlockCopy(Data, cursor, m_signature, 0, 0x68);
            cursor += 0x68;

            // Only an unsigned key ID, 0xFFFFFFFF or 0, is accepted. The signature bytes are
            // already copied before this check.
            if (m_signKeyID != 0xFFFFFFFF && m_signKeyID != 0)
            {
                throw new NotImplementedException("Signed BBFs are not currently supported");
            }
            else
            {
                Buffer.BlockCopy(Data, cursor, m_reserved, 0, 0x20);
                cursor += 0x20;
            }
        }

        /// <summary>
        /// Serialization of Image Data section
        /// </summary>
        /// <param name="includePadding">Whether the data should be padded to a multiple of 16</param>
        /// <returns>Serialized data</returns>
        protected override byte[] PackageImageData(bool includePadding=true)
        {
            //The data is only built once; later calls reuse it
            if(Data == null)
            {

                byte[] valImageData = new byte[m_validationBlockDataLength];

                Int32 cursor = 0;
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(SignKeyID), valImageData, cursor, 4);
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(Signature, valImageData, cursor, 0x68);
                cursor = BBFProcessorUtility.CopyAndIncrementPointer(m_reserved, valImageData, cursor, 32);


                Data = valImageData;              
            }

            if (includePadding)
            {
                return PadImageData();
            }
            else 
            {
                return Data;
            }
        }
    }

}
