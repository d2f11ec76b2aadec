using System;
using System.IO;
using System.Text;

namespace RalroMex.SubscriberTools.Library
{
    /// <summary>
    /// Class for formatting a bbf file
    /// </summary>
    
    internal class BBFProcessor
    {
        //BBF Header Fields that can be set by the client
        private string m_headerMagicNum;
        private uint m_formatVersion;
        private uint m_BBFType;
        private uint m_imageCount;
        private string m_bundleName;
        private string m_bundleVersion;
        private uint m_encrypKeyID;

        //Flags that are determined BBF type
        private bool m_isEncrypEnabled;
        private bool m_isCompEnabled;

        //Image objects that have been read from the
        //BBF file
        private Image[] m_images;
        private ValidationImage m_validationImage;

        //Unsued fields used for padding in the BBf
        //header
        private byte[] m_eBEK;
        private byte[] m_reserved;
        

        //Fields that are caculated while reading or writing
        //a bbf fil
        private uint m_headerSize;
        private uint m_valBlkOffset;
        private uint m_uncompDataSz;
        private uint m_compImgSz;
        private uint m_encrypImgSz;

        //CRC of the entire BBF file
        private uint m_CRC32;

        /// <summary>
        /// This is the version of the BBF documentation the file adheres to.
        /// </summary>
        public uint FormatVersion
        {
            get{return m_formatVersion;}
            set{m_formatVersion=value;}
        }

        /// <summary>
        /// This field indicates if either compression or encryption was used when generating the BBF file.
        /// </summary>
        public uint BBFType
        {
            get{return m_BBFType;}
            set{m_BBFType = value; ProcessBBFType();}
        }

        /// <summary>
        /// This is the total number of sections that are contained in the BBF file.
        /// </summary>
        public uint ImageCount
        {
            get{return m_imageCount;}
        }

        /// <summary>
        /// This is the name of the software bundle that is being updated.
        /// </summary>
        public string BundleName
        {
            get{return m_bundleName;}
            set{m_bundleName = value;}
        }

        /// <summary>
        /// This is the version of the software bundle that is being updated.
        /// </summary>
        public string BundleVersion
        {
            get{return m_bundleVersion;}
            set{m_bundleVersion  = value;}
        }
        
        /// <summary>
        /// This is an ID indicating which encryption key was used when encrypting the contents of the BBF image. If no
        /// encryption was used, set this value to 0x0FFFFFFF.
        /// </summary>
        public uint EncrypKeyID
        {
            get{return m_encrypKeyID;}
            set{m_encrypKeyID = value;}
        }

        /// <summary>
        /// Boolean which indicates if encryption was enabled for this BBF
        /// </summary>
        public bool IsEncrypEnabled
        {
            get{return m_isEncrypEnabled;}
            set{m_isEncrypEnabled = value;}
        }

        /// <summary>
        /// Boolean which indicates if compression was enabled on this BBF
        /// </summary>
        public bool IsCompEnabled
        {
            get{return m_isCompEnabled;}
            set{m_isCompEnabled = value;}
        }

        /// <summary>
        /// Constructor.  Initializes BBFProcessor data.  Initializes the BBFType to 0 (no compression or encryption)
        /// </summary>
        public BBFProcessor()
        {
  
            // The header magic is exactly 8 ASCII bytes, so it matches the 8-byte read in ReadBBF
            // without any padding.
            m_headerMagicNum = "@BBFhdr@";

            m_formatVersion = 1;
            // The header is a fixed 512 bytes: 8 magic + 4 version + 4 size + 4 type + 4 count +
            // 64 name + 16 version + 5 x 4 size/key fields + 144 eBEK + 244 reserved = 512.
            m_headerSize = 512;
            m_bundleName = "";
            m_bundleVersion = "";

            // 144 bytes (0x90) must match the eBEK copy length in ParseBBFHeader and WriteBBF, or
            // the 512-byte header layout shifts.
            m_eBEK = new byte[144];  

            m_BBFType = 0;
            ProcessBBFType();
            
            for (int ctr = 0; ctr < m_eBEK.Length; ctr++)
            {
                m_eBEK[ctr] = 0xFF;
            }

            // 244 bytes (0xF4) fills the header out to exactly 512 bytes; changing it breaks the
            // header size check on read.
            m_reserved = new byte[244]; 

            for (int ctr = 0; ctr < m_reserved.Length; ctr++)
            {
                m_reserved[ctr] = 0xFF;
            }

            m_isEncrypEnabled = false;
            m_isCompEnabled = false;
        }

        /// <summary>
        /// This function is called every time the BBFType member is set.
        /// </summary>
        public void ProcessBBFType()
        {
            // Only types 0 to 3 are accepted; bit 0 selects encryption and bit 1 compression, and
            // any other value throws.
            switch((BBFType & 0xFFFFFFFF))
            {
                case 0:
                    m_isEncrypEnabled = false;
                    m_isCompEnabled = false;
                    break;
                case 1:
                    m_isEncrypEnabled = true;
                    m_isCompEnabled = false;
                    break;
                case 2:
                    m_isEncrypEnabled = false;
                    m_isCompEnabled = true;
                    break;
                case 3:
                    m_isEncrypEnabled = true;
                    m_isCompEnabled = true;
                    break;
                default:
                    throw new BBFProcessorException("BBF Parsing Failed", "BBF Parsing Failed");
            }
            return;
        }

        /// <summary>
        /// The only function that clients must call to parse a BBF file.
        /// It calls the image section read function to populate the Image array
        /// </summary>
        /// <param name="path">Path to the BBF image</param>
        /// <returns></returns>
        public Image[] ReadBBF(string path)
        {
            byte[] imageData;

            Int32 cursor = 0;

            imageData = File.ReadAllBytes(path);

            // A file shorter than 8 bytes makes this read throw an ArgumentException rather than a
            // BBFProcessorException.
            string magicNumString = Encoding.UTF8.GetString(imageData, cursor, 8);
            cursor += 8;
            
            if(magicNumString != m_headerMagicNum)
            {
                throw new BBFProcessorException("Invalid BBF Magic Number in BBF", "BBF Parsing Failed");
            }

            // After the header the cursor sits at byte 512, where the first image section starts.
            cursor = ParseBBFHeader(imageData, cursor);

            // The validation block is found through the offset stored in the header, not by
            // walking the image sections.
            m_validationImage = new ValidationImage();
            m_validationImage.ParseImgSec(imageData, (Int32)m_valBlkOffset);
            m_validationImage.ParseImgDataSec();
                        
            // The last 4 bytes of the file hold the stored CRC, read little-endian.
            m_CRC32 = BitConverter.ToUInt32(imageData, (imageData.Length - 4));

            //Verify that the CRC is correct for the BBF File.   The CRC is the last thing in the entire file
            if (CRC.CalculateCRC32_BitInverted_BigEndian_UInt32(imageData) != m_CRC32)
            {
                throw new BBFProcessorException("Invalid BBF CRC", "BBF Parsing Failed");
            }

            // The image count in the header includes the validation block, so only count minus one
            // payload sections are read. This check caps the count by the file length so a corrupt
            // value cannot allocate a huge array.
            if ((m_imageCount - 1) > (uint)imageData.Length)
            {
                throw new BBFProcessorException("Invalid BBF Image Count", "BBF Parsing Failed");
            }

            m_images = new Image[m_imageCount - 1];

            for (Int32 ctr = 0; ctr < (m_imageCount - 1); 
                ++ctr)
            {
                m_images[ctr] = new Image();
                m_images[ctr].ParseImgSec(imageData, cursor);
                // Sections are contiguous; each one's total size (header plus data padded to 16)
                // gives where the next one starts.
                cursor += m_images[ctr].TotalImageSize;
            }

            return m_images;
        }

        /// <summary>
        /// Function to parse a BBF image's header section
        /// </summary>
        /// <param name="imageData">Contents of the BBF image (Read using File.ReadAllBytes())</param>
        /// <param name="BBFCursor">Beginning of the Header Section</param>
        /// <returns>Starting Byte of the first BBF image info section</returns>
        private Int32 ParseBBFHeader(byte[] imageData, Int32 BBFCursor)
        {
            // The stored format version and header size must equal this instance's values (1 and
            // 512 by default), so any other value is rejected.
            if (m_formatVersion != BitConverter.ToUInt32(imageData, BBFCursor))
            {
                throw new BBFProcessorException("BBF Parsing Failed", "BBF Parsing Failed");
            }

            BBFCursor += 4;

            if (m_headerSize != BitConverter.ToUInt32(imageData, BBFCursor))
            {
                throw new BBFProcessorException("BBF Parsing Failed", "BBF Parsing Failed");
            }

            BBFCursor += 4;

            m_BBFType = BitConverter.ToUInt32(imageData, BBFCursor);
            BBFCursor += 4;

            // This runs again on the parsed type so an unknown type is rejected before the rest of
            // the header is read.
            ProcessBBFType();

            m_imageCount = BitConverter.ToUInt32(imageData, BBFCursor);

            // A valid file needs at least one payload image plus the validation block.
            if(m_imageCount < 2)
            {
                throw new BBFProcessorException("BBF contains less than two image sections", "BBF Parsing Failed");
            }

            BBFCursor += 4;

            // Fixed-width fields keep their trailing null padding in these strings, because only
            // Image strips nulls.
            m_bundleName = Encoding.UTF8.GetString(imageData, BBFCursor, 64);
            BBFCursor += 64;

            m_bundleVersion = Encoding.UTF8.GetString(imageData, BBFCursor, 16);
            BBFCursor += 16;

            m_valBlkOffset = BitConverter.ToUInt32(imageData, BBFCursor);
            BBFCursor += 4;

            m_uncompDataSz = BitConverter.ToUInt32(imageData, BBFCursor);
            BBFCursor += 4;

            m_compImgSz = BitConverter.ToUInt32(imageData, BBFCursor);
            BBFCursor += 4;

            m_encrypImgSz = BitConverter.ToUInt32(imageData, BBFCursor);
            BBFCursor += 4;

            m_encrypKeyID = BitConverter.ToUInt32(imageData, BBFCursor);
            BBFCursor += 4;

            Buffer.BlockCopy(imageData, BBFCursor, m_eBEK, 0, 0x90);
            BBFCursor += 0x90;

            Buffer.BlockCopy(imageData, BBFCursor, m_reserved, 0, 0xF4);
            BBFCursor += 0xF4;

            return BBFCursor;
        }

        /// <summary>
        /// This function packages a set of images into a serialized byte array and writes it to a BBF image.   Existing file will be clobbered.
        /// </summary>
        /// <param name="images">Array of Image objects that should be included in the BBF</param>
        /// <param name="filename">The name of the file to save the resutls in</param>
        public void WriteBBF(Image[] images, String filename)
        {
            ValidationImage valImage = new ValidationImage(); 
          
            Int32 totalPayloadSize = 0;
            // The file is the 512-byte header, then each image's padded size, then the 208-byte
            // validation section.
            Int32 totalFileSize = (Int32)m_headerSize + valImage.TotalImageSize;

            foreach(Image image in images)
            {
                totalPayloadSize += image.TotalImageSize;    
            }

            totalFileSize += totalPayloadSize;


            byte[] bbfImage = new byte[totalFileSize];

            Int32 imagePtr = 0;

            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(Encoding.UTF8.GetBytes(m_headerMagicNum.PadRight(8, '\0')), bbfImage, imagePtr, 8); 
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_formatVersion), bbfImage, imagePtr, 4); 
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_headerSize), bbfImage, imagePtr, 4); 
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_BBFType), bbfImage, imagePtr, 4);
            // The count written is the number of images plus one for the validation block,
            // matching the minus one in ReadBBF.
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(images.Length + 1), bbfImage, imagePtr, 4); 
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(Encoding.UTF8.GetBytes(m_bundleName.PadRight(64, '\0')), bbfImage, imagePtr, 64); 
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(Encoding.UTF8.GetBytes(m_bundleVersion.PadRight(16, '\0')), bbfImage, imagePtr, 16);
            // The validation block offset equals the file size minus the validation section, so
            // the block sits directly after the last image.
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(totalFileSize - valImage.TotalImageSize), bbfImage, imagePtr, 4); 
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(totalPayloadSize), bbfImage, imagePtr, 4); 
            
            if(m_isCompEnabled)
            {
                throw new NotImplementedException("BBF compression is not supported");                
            }

            // The compressed-size field is always written as 0, because compressed output throws
            // above.
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(0), bbfImage, imagePtr, 4);
            
            if (m_isEncrypEnabled)
            {
                throw new NotImplementedException("BBF encryption is not supported");
            }

            // The encrypted-size field is always written as 0, because encrypted output throws
            // above.
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(0), bbfImage, imagePtr, 4);             

            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(m_encrypKeyID), bbfImage, imagePtr, 4); 
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(m_eBEK, bbfImage, imagePtr, 0x90);
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(m_reserved, bbfImage, imagePtr, 0xF4);

            foreach (Image image in images)
            {
                imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(image.PackageImage(), bbfImage, imagePtr, image.TotalImageSize);
            }

            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(valImage.PackageImage(), bbfImage, imagePtr, valImage.TotalImageSize);

            // The buffer's last 4 bytes are still zero when the CRC is computed; the result then
            // overwrites them. The cursor steps back 4 bytes because those bytes lie inside the
            // validation section.
            imagePtr = BBFProcessorUtility.CopyAndIncrementPointer(BitConverter.GetBytes(CRC.CalculateCRC32_BitInverted_BigEndian_UInt32(bbfImage)), bbfImage, imagePtr - 4, 4);
            
            File.WriteAllBytes(filename, bbfImage);
        }
    }

    /// <summary>
    /// Exception for BBF Processing
    /// </summary>
    public class BBFProcessorException : Exception
    {
        private string m_ExtraMsg;

        /// <summary>
        /// Gets or sets the extra detail on the error
        /// </summary>
        public string DetailInfoforException
        {
            get { return m_ExtraMsg; }
            set { m_ExtraMsg = value; }
        }

        /// <summary>
        /// Initializes an exception 
        /// </summary>
        /// <param name="msg">This value is displayed to the client in X2PViewer.  It should represent 
        /// a landmark in the process where the failure occured.  For example "BBF Parsing Failed" or "BBF Writing Failed"</param>
        /// <param name="writeOnlyMsg">This field specifics informtion (ex: "BBF Magic Number Invalid") on the reason for the
        /// exception.  This is used internally by Cybertron for troubleshooting.   This field will be populated in the event
        /// log but will not be seen/understood by users.</param>
        public BBFProcessorException(string msg, string writeOnlyMsg) : base(msg)
        {
            m_ExtraMsg = writeOnlyMsg;
            // An empty detail message is replaced by a generic one; msg is the exception's Message.
            if(m_ExtraMsg == "")
            {
                m_ExtraMsg = "Operation Failed";
            }
        } 
    }

    /// <summary>
    /// Simple class with some basic Utility functions used by the Image Class and the BBF Processor
    /// </summary>
    public static class BBFProcessorUtility
    {
         /// <summary>
         /// This function copies the specified number of bytes from the one buffer to the other.
         /// </summary>
         /// <param name="source">Buffer with source data</param>
         /// <param name="destination">Buffer where the data should be stored</param>
         /// <param name="currentDestinationPosition">The current position in the destination buffer</param>
         /// <param name="lengthToCopy">The number of bytes to copy</param>
         /// <returns>The updated current destination position.</returns>
        public static int CopyAndIncrementPointer(byte[] source, byte[] destination, Int32 currentDestinationPosition, Int32 lengthToCopy)
        {
            // lengthToCopy can be shorter than source, so padded strings and longer arrays are cut
            // to the field width. If source is shorter than lengthToCopy, Buffer.BlockCopy throws.
            Buffer.BlockCopy(source, 0, destination, currentDestinationPosition, lengthToCopy);
            return currentDestinationPosition + lengthToCopy;
        }
    }


}
