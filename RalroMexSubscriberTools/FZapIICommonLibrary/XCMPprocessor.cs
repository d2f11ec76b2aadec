/*
 * Builds and checks the binary messages exchanged with a radio, and moves them over a TCP link
 * with a two-byte length prefix. Builder methods return one complete message as a byte array:
 * opcode in bytes 0–1, then fixed fields, with multi-byte numbers written high byte first.
 * `SendXCMPoverTCPConnection` frames and writes a message; `ReadXCMPfromTCPConnection` reads one
 * framed reply and strips the prefix. `XCMPAnalyseMsg` checks the reply's opcode and result code,
 * and throws `FZapExceptionClass` on any failure. The boot and security builders store their
 * result in shared instance fields, so one instance should not build messages on two threads at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.FZapIICommonLibrary
{
    internal class XCMPprocessor
    {
        /// <summary>
        /// Size of the big-endian length prefix placed before each message on the TCP link, used
        /// both when sending and when reading.
        /// </summary>
        private int m_xcmpMessageLengthFieldSize = 2;
        /// <summary>
        /// Optional; when null, sent and received frames are not logged.
        /// </summary>
        private LoggingService m_loggingService;

        public XCMPprocessor(LoggingService logSer = null)
        {
            m_loggingService = logSer;
        }

        /// <summary>
        /// Scratch state shared by the boot, reset, security, version and partition builders. Each
        /// call allocates a new array into `m_XCMPMsg`, so an array returned earlier is not changed
        /// by later calls.
        /// </summary>
        byte[] m_XCMPMsg = new byte[1];
        int m_XCMPHeaderLen;
        uint m_XCMPPayloadLen;


        internal byte[] CreateXcmpBootReadMemoryRequest(uint startLocation, uint size)
        {
            return m_XCMPMsg;
        }

        /// <summary>
        /// Layout: bytes 02 02, the 4-byte start address, then a 2-byte size, followed by `size`
        /// bytes copied from `data` at `offset`. For example, start 0x00100000 and size 0x200 give
        /// 00 10 00 00 02 00 and then 512 data bytes, 520 in all. `data` must hold `offset + size`
        /// bytes or the copy throws.
        /// </summary>
        internal byte[] CreateXcmpBootWriteMemoryRequest(uint startLocation, uint size, byte[] data,int offset = 0)
        {
            m_XCMPHeaderLen = 8;
            m_XCMPPayloadLen = size;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];

            m_XCMPMsg[0] = 0x02;
            m_XCMPMsg[1] = 0x02;

            m_XCMPMsg[2] = (byte)((startLocation >> 24) & 0xFF);
            m_XCMPMsg[3] = (byte)((startLocation >> 16) & 0xFF);
            m_XCMPMsg[4] = (byte)((startLocation >> 8) & 0xFF);
            m_XCMPMsg[5] = (byte)(startLocation & 0xFF);

            m_XCMPMsg[6] = (byte)((size >> 8) & 0xFF);
            m_XCMPMsg[7] = (byte)(size & 0xFF);

            Buffer.BlockCopy(data, offset, m_XCMPMsg, m_XCMPHeaderLen, (int)m_XCMPPayloadLen);
            return m_XCMPMsg;
        }

        /// <summary>
        /// Ten bytes, 02 03, then the start and end addresses as 4 bytes each; no payload.
        /// </summary>
        internal byte[] CreateXcmpBootEraseFlashRequest(uint startLocation, uint endLocation)
        {
            m_XCMPHeaderLen = 10;
            m_XCMPPayloadLen = 0;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];

            m_XCMPMsg[0] = 0x02;
            m_XCMPMsg[1] = 0x03;

            m_XCMPMsg[2] = (byte)((startLocation >> 24) & 0xFF);
            m_XCMPMsg[3] = (byte)((startLocation >> 16) & 0xFF);
            m_XCMPMsg[4] = (byte)((startLocation >> 8) & 0xFF);
            m_XCMPMsg[5] = (byte)(startLocation & 0xFF);

            m_XCMPMsg[6] = (byte)((endLocation >> 24) & 0xFF);
            m_XCMPMsg[7] = (byte)((endLocation >> 16) & 0xFF);
            m_XCMPMsg[8] = (byte)((endLocation >> 8) & 0xFF);
            m_XCMPMsg[9] = (byte)(endLocation & 0xFF);

            return m_XCMPMsg;
        }

        /// <summary>
        /// Six bytes, 02 04, then the 4-byte address.
        /// </summary>
        internal byte[] CreateXcmpBootJmpExecutionRequest(uint startLocation)
        {
            m_XCMPHeaderLen = 6;
            m_XCMPPayloadLen = 0;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];

            m_XCMPMsg[0] = 0x02;
            m_XCMPMsg[1] = 0x04;

            m_XCMPMsg[2] = (byte)((startLocation >> 24) & 0xFF);
            m_XCMPMsg[3] = (byte)((startLocation >> 16) & 0xFF);
            m_XCMPMsg[4] = (byte)((startLocation >> 8) & 0xFF);
            m_XCMPMsg[5] = (byte)(startLocation & 0xFF);
            return m_XCMPMsg;

        }

        /// <summary>
        /// Two bytes with no parameters.
        /// </summary>
        internal byte[] CreateXcmpRadioResetRequest()
        {
            m_XCMPHeaderLen = 2;
            m_XCMPPayloadLen = 0;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];

            m_XCMPMsg[0] = 0x00;
            m_XCMPMsg[1] = 0x0d;

            return m_XCMPMsg;
        }

        /// <summary>
        /// Six bytes, 02 09, then the 4-byte selection value.
        /// </summary>
        internal byte[] CreateXcmpBootMemDevPartitionSelRequest(uint memorySpaceSelection)
        {

            m_XCMPHeaderLen = 6;
            m_XCMPPayloadLen = 0;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];

            m_XCMPMsg[0] = 0x02;
            m_XCMPMsg[1] = 0x09;

            m_XCMPMsg[2] = (byte)((memorySpaceSelection >> 24) & 0xFF);
            m_XCMPMsg[3] = (byte)((memorySpaceSelection >> 16) & 0xFF);
            m_XCMPMsg[4] = (byte)((memorySpaceSelection >> 8) & 0xFF);
            m_XCMPMsg[5] = (byte)(memorySpaceSelection & 0xFF);
            return m_XCMPMsg;
        }

        /// <summary>
        /// Two bytes, 03 00, with no parameters.
        /// </summary>
        internal byte[] CreateXcmpSecurityReadRadioKeyRequest()
        {
            m_XCMPHeaderLen = 2;
            m_XCMPPayloadLen = 0;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];

            m_XCMPMsg[0] = 0x03;
            m_XCMPMsg[1] = 0x00;
            return m_XCMPMsg;
        }

        /// <summary>
        /// Always sends exactly 32 key bytes after 03 01, 34 bytes in all. A key shorter than 32
        /// bytes makes the copy throw; bytes beyond 32 are ignored.
        /// </summary>
        internal byte[] CreateXcmpSecurityUnlockRequest(byte[] key)
        {
            m_XCMPHeaderLen = 2;
            m_XCMPPayloadLen = 32;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];

            m_XCMPMsg[0] = 0x03;
            m_XCMPMsg[1] = 0x01;

            Buffer.BlockCopy(key, 0, m_XCMPMsg, m_XCMPHeaderLen, (int)m_XCMPPayloadLen);
            return m_XCMPMsg;
        }

        /// <summary>
        /// Three bytes: 00 0F and the requested version type, which defaults to 0x30.
        /// </summary>
        internal byte[] CreateXcmpRadioVersionInfoRequest(byte versionType = 0x30) //Extended ASCII '0'
        {
            m_XCMPHeaderLen = 3;
            m_XCMPPayloadLen = 0;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];
            m_XCMPMsg[0] = 0x00;
            m_XCMPMsg[1] = 0x0f;
            m_XCMPMsg[2] = versionType;
            return m_XCMPMsg;
        }

        /// <summary>
        /// Three bytes: 01 08 and the partition number.
        /// </summary>
        internal byte[] CreateXcmpIshPartitionUnlockRequest(byte partitionNum)
        {
            m_XCMPHeaderLen = 3;
            m_XCMPPayloadLen = 0;
            m_XCMPMsg = new byte[m_XCMPHeaderLen + m_XCMPPayloadLen];

            m_XCMPMsg[0] = 0x01;
            m_XCMPMsg[1] = 0x08;
            m_XCMPMsg[2] = partitionNum;
            return m_XCMPMsg;
        }

        /// <summary>
        /// `data` holds a zero-terminated path in its first 256 bytes, followed by any file
        /// contents; at least 256 bytes are needed, or `IndexOf` throws. The message is a 19-byte
        /// header followed by the path and its terminator. With a path "a/b\0" and 1280 bytes of
        /// data, `stringLength` is 4, the message is 23 bytes, and bytes 9–12 carry 1024 as 00 00
        /// 04 00.
        /// </summary>
        internal byte[] XCMPMsg_CreateFileAccess_WriteCreate_FromImage(byte[] data)
        {
            int XCMPHeaderLength = 19;
            int headerFilePathSize = 256;

            // Byte count of the path, terminator included. With no terminator IndexOf gives -1 and
            // the sum is 0, which is rejected.
            int stringLength = Array.IndexOf(data, (byte)0, 0, headerFilePathSize) + 1;
            if (stringLength == 0)
            {
                throw new System.ArgumentException("FilePathName not null Terminated");
            }
            byte[] XCMPMsg = new byte[XCMPHeaderLength + stringLength];
            XCMPMsg[0] = (byte)(((int)XCMPOpcodes.FileAccess >> 8) & 0xFF);
            XCMPMsg[1] = (byte)((int)XCMPOpcodes.FileAccess & 0xFF);

            XCMPMsg[3] = 0xff;
            XCMPMsg[4] = 0xff;

            XCMPMsg[5] = 0x00;
            XCMPMsg[6] = 0x00;
            XCMPMsg[7] = 0x00;

            // Anything past the 256-byte path area counts as file data. With none, the message
            // becomes a directory create and its size field is filled with 0xFF.
            int sizeOfFileData = data.Length - headerFilePathSize;
            if (sizeOfFileData > 0)
            {
                XCMPMsg[2] = (byte)1; //Write Create
                XCMPMsg[9] = (byte)(sizeOfFileData >> 24);
                XCMPMsg[10] = (byte)(sizeOfFileData >> 16);
                XCMPMsg[11] = (byte)(sizeOfFileData >> 8);
                XCMPMsg[12] = (byte)(sizeOfFileData);
            }
            else
            {
                XCMPMsg[2] = (byte)5; //Dir Create
                XCMPMsg[9] = 0xff;
                XCMPMsg[10] = 0xff;
                XCMPMsg[11] = 0xff;
                XCMPMsg[12] = 0xff;
            }

            // Byte 8 is the same value 2 that the other file-access builders mark as the
            // partition.
            XCMPMsg[8] = (byte)2;

            XCMPMsg[13] = 0x00;
            XCMPMsg[14] = 0x00;
            XCMPMsg[15] = 0x00;
            XCMPMsg[16] = 0x00;

            // Bytes 17–18 give the path length including its terminator, high byte first; the path
            // itself starts at byte 19.
            XCMPMsg[17] = (byte)(stringLength >> 8);
            XCMPMsg[18] = (byte)(stringLength);

            Array.Copy(data, 0, XCMPMsg, XCMPHeaderLength, stringLength);

            return XCMPMsg;
        }
        
        /// <summary>
        /// Same layout as the write-create message with operation 2, but the size field is always
        /// 0xFF and only the path is copied. `data` must again hold at least 256 bytes for the
        /// terminator search.
        /// </summary>
        internal byte[] XCMPMsg_CreateFileAccess_Erase_FromImage(byte[] data)
        {
            int XCMPHeaderLength = 19;
            int stringLength = Array.IndexOf(data, (byte)0, 0, 256) + 1;
            if (stringLength == 0)
            {
                throw new System.ArgumentException("FilePathName not null Terminated");
            }
            byte[] XCMPMsg = new byte[XCMPHeaderLength + stringLength];
            XCMPMsg[0] = (byte)(((int)XCMPOpcodes.FileAccess >> 8) & 0xFF);
            XCMPMsg[1] = (byte)((int)XCMPOpcodes.FileAccess & 0xFF);
            XCMPMsg[2] = (byte)2; //Delete
            XCMPMsg[3] = 0xff;
            XCMPMsg[4] = 0xff;
            XCMPMsg[5] = (byte)0;
            XCMPMsg[6] = (byte)0;
            XCMPMsg[7] = (byte)0;
            XCMPMsg[8] = (byte)2; //Partition
            XCMPMsg[9] = 0xff;
            XCMPMsg[10] = 0xff;
            XCMPMsg[11] = 0xff;
            XCMPMsg[12] = 0xff;
            XCMPMsg[13] = 0x00;
            XCMPMsg[14] = 0x00;
            XCMPMsg[15] = 0x00;
            XCMPMsg[16] = 0x00;
            XCMPMsg[17] = (byte)(stringLength >> 8);
            XCMPMsg[18] = (byte)(stringLength);

            Array.Copy(data, 0, XCMPMsg, XCMPHeaderLength, stringLength);
            return XCMPMsg;
        }

        /// <summary>
        /// Takes the path as a string rather than from an image. It is UTF-8 encoded and a zero
        /// byte is appended, so "cfg.bin" gives `stringLength` 8 and a 27-byte message.
        /// </summary>
        internal byte[] XCMPMsg_CreateFileAccess_Read(string fileName)
        {
            System.Diagnostics.Debug.Print("XCMPMsg_CreateFileAccess_Read fileName: " + fileName);
            int XCMPHeaderLength = 19;
            int stringLength = Encoding.UTF8.GetByteCount(fileName) + 1; //One extra for \0;
            byte[] XCMPMsg = new byte[XCMPHeaderLength + stringLength];
            XCMPMsg[0] = (byte)(((int)XCMPOpcodes.FileAccess >> 8) & 0xFF);
            XCMPMsg[1] = (byte)((int)XCMPOpcodes.FileAccess & 0xFF);
            XCMPMsg[2] = (byte)3; //Read
            XCMPMsg[3] = 0xff;
            XCMPMsg[4] = 0xff;
            XCMPMsg[5] = (byte)0;
            XCMPMsg[6] = (byte)0;
            XCMPMsg[7] = (byte)0;
            XCMPMsg[8] = (byte)2; //Partition
            XCMPMsg[9] = 0xff;
            XCMPMsg[10] = 0xff;
            XCMPMsg[11] = 0xff;
            XCMPMsg[12] = 0xff;
            XCMPMsg[13] = 0x00;
            XCMPMsg[14] = 0x00;
            XCMPMsg[15] = 0x00;
            XCMPMsg[16] = 0x00;
            XCMPMsg[17] = (byte)(stringLength >> 8);
            XCMPMsg[18] = (byte)(stringLength);

            byte[] buffer = Encoding.UTF8.GetBytes(fileName);
            Array.Copy(buffer, 0, XCMPMsg, XCMPHeaderLength, buffer.Length);
            // The array is zero-filled on creation, so this explicit terminator only restates the
            // last byte.
            XCMPMsg[XCMPHeaderLength+stringLength-1] = (byte)'\0';

            return XCMPMsg;
        }

        /// <summary>
        /// Identical to the file read message except that byte 2 holds 7.
        /// </summary>
        internal byte[] XCMPMsg_CreateFileAccess_ReadDirectory(string dirName)
        {
            System.Diagnostics.Debug.Print("XCMPMsg_CreateFileAccess_ReadDirectory dirName: " + dirName);
            int XCMPHeaderLength = 19;
            int stringLength = Encoding.UTF8.GetByteCount(dirName) + 1; //One extra for \0;
            byte[] XCMPMsg = new byte[XCMPHeaderLength + stringLength];
            XCMPMsg[0] = (byte)(((int)XCMPOpcodes.FileAccess >> 8) & 0xFF);
            XCMPMsg[1] = (byte)((int)XCMPOpcodes.FileAccess & 0xFF);
            XCMPMsg[2] = (byte)7; //Dir Read
            XCMPMsg[3] = 0xff;
            XCMPMsg[4] = 0xff;
            XCMPMsg[5] = (byte)0;
            XCMPMsg[6] = (byte)0;
            XCMPMsg[7] = (byte)0;
            XCMPMsg[8] = (byte)2; //Partition
            XCMPMsg[9] = 0xff;
            XCMPMsg[10] = 0xff;
            XCMPMsg[11] = 0xff;
            XCMPMsg[12] = 0xff;
            XCMPMsg[13] = 0x00;
            XCMPMsg[14] = 0x00;
            XCMPMsg[15] = 0x00;
            XCMPMsg[16] = 0x00;
            XCMPMsg[17] = (byte)(stringLength >> 8);
            XCMPMsg[18] = (byte)(stringLength);

            byte[] buffer = Encoding.UTF8.GetBytes(dirName);
            Array.Copy(buffer, 0, XCMPMsg, XCMPHeaderLength, buffer.Length);
            XCMPMsg[XCMPHeaderLength + stringLength - 1] = (byte)'\0';

            return XCMPMsg;
        }

        /// <summary>
        /// Sends `size` bytes from `data` starting at `offset`. The size cap of 0xFFFF − 7 = 65528
        /// keeps the whole message within 0xFFFF bytes, the most the two-byte TCP length prefix can
        /// carry. For example, size 1024 with sequence 3 gives bytes 03 00 03 04 00 after the
        /// opcode, 1031 bytes in all.
        /// </summary>
        internal byte[] XCMPMsg_CreateTransferData_Write(byte[] data,uint dataType, uint offset, uint size, uint sequenceNumber)
        {
            int XCMPHeaderLength = 7;
            if (sequenceNumber > 0xFFFF)
            {
                throw new System.ArgumentException("Sequence Number Out of Range: " + sequenceNumber);
            }
            if (size > (0xFFFF - XCMPHeaderLength))
            {
                throw new System.ArgumentException("Size of data to Txfer too large: " + size);
            }
            // Any data type other than 3 is rejected before anything is built.
            if(dataType != 3) //Only Supporting Data Type 3 File PathName and Data
            {
                throw new System.ArgumentException("Invalid DataTransfer Data Type: " + dataType);
            }
            byte[] XCMPMsg = new byte[XCMPHeaderLength + size];
            XCMPMsg[0] = (byte)(((int)XCMPOpcodes.TransferData >> 8) & 0xFF);
            XCMPMsg[1] = (byte)((int)XCMPOpcodes.TransferData & 0xFF);
            XCMPMsg[2] = (byte)dataType;
            XCMPMsg[3] = (byte)(sequenceNumber >> 8);
            XCMPMsg[4] = (byte)(sequenceNumber);
            XCMPMsg[5] = (byte)(size >> 8);
            XCMPMsg[6] = (byte)(size);

            Array.Copy(data,(int)offset,XCMPMsg,XCMPHeaderLength,size);

            return XCMPMsg;
        }
        /// <summary>
        /// A seven-byte request with no payload; bytes 5–6 are filled with 0xFF instead of a
        /// length.
        /// </summary>
        internal byte[] XCMPMsg_CreateTransferData_Read(uint dataType, uint size, uint sequenceNumber)
        {
            int XCMPHeaderLength = 7;
            if (sequenceNumber > 0xFFFF)
            {
                throw new System.ArgumentException("Sequence Number Out of Range: " + sequenceNumber);
            }


            byte[] XCMPMsg = new byte[XCMPHeaderLength];
            XCMPMsg[0] = (byte)(((int)XCMPOpcodes.TransferData >> 8) & 0xFF);
            XCMPMsg[1] = (byte)((int)XCMPOpcodes.TransferData & 0xFF);
            XCMPMsg[2] = (byte)dataType;
            XCMPMsg[3] = (byte)(sequenceNumber >> 8);
            XCMPMsg[4] = (byte)(sequenceNumber);
            XCMPMsg[5] = (byte)(0xff);
            XCMPMsg[6] = (byte)(0xff);

            return XCMPMsg;
        }

        /// <summary>
        /// Returns true only when the reply reports success; every failure throws instead of
        /// returning false. Replies under 3 bytes are rejected because the result code sits at byte
        /// 2.
        /// </summary>
        internal bool XCMPAnalyseMsg(byte[] data)
        {
            if (data.Length < 3)
            {
                throw new FZapExceptionClass(Status.Bad_Data_Received, "Packet Too Small - Size: " + data.Length, "");
            }

            ushort opcode;
            // The 0xFFF mask drops the top four bits of the opcode, so a reply whose first byte is
            // 0x80 followed by 0x0D is matched as opcode 0x00D.
            opcode = (ushort)((((data[0] << 8) | data[1])) & 0xFFF);
            XCMPOpcodes op = (XCMPOpcodes)opcode;
            switch (op)
            {
                case XCMPOpcodes.EnterTestMode:
                case XCMPOpcodes.Radio_Reset:
                case XCMPOpcodes.Radio_Version_Info:
                case XCMPOpcodes.WriteSerialNumber:
                case XCMPOpcodes.Ish_Unlock_Partition:
                case XCMPOpcodes.Enter_Boot_Mode:
                case XCMPOpcodes.Boot_Write_Mem:
                case XCMPOpcodes.Boot_Erase_Flash:
                case XCMPOpcodes.Boot_Jmp_Execution:
                case XCMPOpcodes.Boot_Mem_Dev_Partition_Sel:
                case XCMPOpcodes.S_Read_Radio_Key:
                case XCMPOpcodes.S_Unlock:
                    ProcessResultCode(opcode, data);
                    break;
                case XCMPOpcodes.TransferData:
                case XCMPOpcodes.FileAccess:
                    ProcessResultCode(opcode, data);
                    break;
                // Opcodes outside the listed set throw before any result code is read.
                default:
                    throw new FZapExceptionClass(Status.Bad_Data_Received, "Received- Unknown XCMP opcode in the XCMP response packet from the radio.", "");
            }

            return true;
        }

        /// <summary>
        /// File access and transfer data replies have their own result tables. Other opcodes accept
        /// only `Status.Success`; a code equal to `Status.OPT` throws with status OPT, and any
        /// other code throws with status ERROR.
        /// </summary>
        private void ProcessResultCode(ushort opcode, byte[] data)
        {
            const int REPLY_CODE_OFFSET = 2;

            byte code = data[REPLY_CODE_OFFSET];

            switch (opcode)
            {
                case (ushort)XCMPOpcodes.FileAccess:
                    ProcessFileAccessResponseCode(code);
                    break;
                case (ushort)XCMPOpcodes.TransferData:
                    ProcessDataTxferResponseCode(code);
                    break;
                default:
                    switch(code)
                    {
                        case (byte)Status.OPT:
                            throw new FZapExceptionClass(Status.OPT, "Received Error in XCMP Packet\n" + ExtractErrorCode(data[REPLY_CODE_OFFSET]), "");
                        case (byte)Status.Success: //Success
                            return;
                        default:
                            {
                                throw new FZapExceptionClass(Status.ERROR, "Received Error in XCMP Packet\n" + ExtractErrorCode(data[REPLY_CODE_OFFSET]), "");
                            }
                    }
            }
        }

        /// <summary>
        /// Codes 0, 24 and 25 are accepted. Any other code throws with the matching text, or "
        /// Unknown" when the code is not listed. Code 6 falls into the unknown case but is reported
        /// with status OPT rather than ERROR.
        /// </summary>
        private void ProcessFileAccessResponseCode(byte resultCode)
        {
            string returnString = ""; //Will stay empty if success
            switch (resultCode)
            {
                case 0: //Success
                case 24:
                case 25:
                    return;
                case 1:
                    returnString = " XCMP Fail";
                    break;
                case 2:
                    returnString = " Incorrect Mode";
                    break;
                case 4:
                    returnString = " Invalid Parameter";
                    break;
                case 16:
                    returnString = " Invalid Partion ID";
                    break;
                case 17:
                    returnString = " Partion Does Not Exist";
                    break;
                case 18:
                    returnString = " Read Fail";
                    break;
                case 19:
                    returnString = " Write Fail";
                    break;
                case 20:
                    returnString = " Erase Fail";
                    break;
                case 21:
                    returnString = " File Not Found Fail";
                    break;
                case 22:
                    returnString = " Vol Not Formatted";
                    break;
                default:
                    returnString = " Unknown";
                    break;
            }

            throw new FZapExceptionClass((resultCode == 6 ? Status.OPT : Status.ERROR),
                "Received Error in File Access XCMP Packet\n" + "Code " + resultCode + returnString, 
                "");
        }

        /// <summary>
        /// Only 0 and 22 are accepted. As with file access, code 6 throws with status OPT and every
        /// other failure with status ERROR.
        /// </summary>
        private void ProcessDataTxferResponseCode(byte code)
        {
            string returnString = ""; //Will Remain empty if success
            switch (code)
            {
                case 0: //Success
                case 22: //Txfer Ok
                    return;
                case 1:
                    returnString = " XCMP Fail";
                    break;
                case 2:
                    returnString = " Incorrect Mode";
                    break;
                case 4:
                    returnString = " Invalid Parameter";
                    break;
                case 23:
                    returnString = " Req Not Received";
                    break;
                default:
                    returnString = " Unknown";
                    break;
            }

            throw new FZapExceptionClass((code == 6 ? Status.OPT : Status.ERROR),
                "Received Error in Transfer Data XCMP Packet\n" + "Code " + code + returnString, 
                "");
        }

        /// <summary>
        /// Skips the two opcode bytes and the result code, decodes the rest as ASCII, and cuts the
        /// text at the first zero byte.
        /// </summary>
        internal string ExtractVersionInfofromXCMP(byte[] dataRecvd)
        {
            int XCMPHeaderLength = 3;
            byte[] versionBytes = new byte[dataRecvd.Length - XCMPHeaderLength];
            Buffer.BlockCopy(dataRecvd, XCMPHeaderLength, versionBytes, 0, dataRecvd.Length - XCMPHeaderLength);
            return ProcessStrings(System.Text.Encoding.ASCII.GetString(versionBytes));
        }

        /// <summary>
        /// Returns the bytes after the 3-byte header as hex text, passed through the same
        /// zero-character cut.
        /// </summary>
        internal string ExtractStringfromXCMPResponse(byte[] dataRecvd)
        {
            int XCMPHeaderLength = 3;
            return ProcessStrings(StringUtility.ConvertByteArrayToHexString(dataRecvd, XCMPHeaderLength, dataRecvd.Length - XCMPHeaderLength));
        }

        /// <summary>
        /// Keeps the text up to the first '\0', so "R01.02\0\0" becomes "R01.02"; text with no '\0'
        /// is returned whole.
        /// </summary>
        private string ProcessStrings(string str)
        {
            const char PAD_CHAR = '\0';
            int index = str.IndexOf(PAD_CHAR);
            if (index > -1)
            {
                return str.Remove(index);
            }
            return str;
        }

        /// <summary>
        /// Builds the text appended to error messages; only code 1 has a fixed name.
        /// </summary>
        private string ExtractErrorCode(byte code)
        {
            if (code == 1)
            {
                return "XCMP ERROR 0x01";
            }
            else
            {
                return "Unknown Error Code: 0x" + RalroMex.SubscriberTools.Library.StringUtility.ConvertByteArrayToHexString(new byte[1] { code }, 0, 0);
            }
        }

        /// <summary>
        /// Prepends the message length, high byte first. A 34-byte unlock message is sent as 36
        /// bytes beginning 00 22. The framed buffer is queued for logging before it is written.
        /// </summary>
        internal void SendXCMPoverTCPConnection(TcpIpConnection dataPipe, byte[] dataToSend)
        {
            byte[] buffer = new byte[dataToSend.Length + m_xcmpMessageLengthFieldSize];

            int sizeOfXCMPmessage = dataToSend.Length;

            buffer[0] = (byte)(sizeOfXCMPmessage >> 8);
            buffer[1] = (byte)(sizeOfXCMPmessage);

            Array.Copy(dataToSend, 0, buffer, m_xcmpMessageLengthFieldSize, dataToSend.Length);

            if(m_loggingService!=null)
            {
                PrintStructure printData = new PrintStructure();
                printData.dataSent = buffer;
                printData.timeStampSent = DateTime.Now;
                m_loggingService.EnqueueLogData(printData);
            }

            dataPipe.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads one framed reply and returns it without its two length bytes. Reading continues
        /// until at least 3 bytes are in hand, so the length prefix is complete. The remaining
        /// bytes are then read up to exactly the announced size. For example, a prefix 00 05 gives
        /// `expectedSize` 7 and a 5-byte result.
        /// </summary>
        internal byte[] ReadXCMPfromTCPConnection(TcpIpConnection dataPipe)
        {
            int TCP_DATA_SIZE = 65535;

            byte[] buff = new byte[TCP_DATA_SIZE];
            bool stopCondn = false;
            int index = 0;
            uint sizeOfTCPdata = 0;
            byte[] data;

            while (stopCondn == false)
            {
                // A link closed by the radio makes Read throw an IOException, never return 0.
                index = index + dataPipe.Read(buff, index, TCP_DATA_SIZE - index);
                if (index > m_xcmpMessageLengthFieldSize)
                {
                    sizeOfTCPdata = (uint)((buff[0] << 8) + buff[1]);
                    int expectedSize = (int)(sizeOfTCPdata + m_xcmpMessageLengthFieldSize);

                    // expectedSize counts the two length bytes too, so it can reach 65537, past
                    // the 65535-byte buffer.
                    if (expectedSize > TCP_DATA_SIZE)
                    {
                        throw new FZapExceptionClass(Status.ERROR, "Error In Tcp Receive, Expected Size exceeds buffer", "Error In Tcp Receive, Expected Size exceeds buffer");
                    }
                    // Bytes beyond the announced size mean the first read took in more than one
                    // message; this throws instead of dropping the surplus.
                    if (index > expectedSize)
                    {
                        throw new FZapExceptionClass(Status.ERROR, "Error In Tcp Receive Mismatch with read and expected size", "Error In Tcp Receive Mismatch with read and expected size");
                    }

                    while (index < expectedSize)
                    {
                        index = index + dataPipe.Read(buff, index, expectedSize - index);
                    }
                    stopCondn = true;
                }
            }

            // Only the payload is returned and logged; the length prefix is dropped.
            data = new byte[index - m_xcmpMessageLengthFieldSize];
            Array.Copy(buff, m_xcmpMessageLengthFieldSize, data, 0, index - m_xcmpMessageLengthFieldSize);

            if (m_loggingService != null)
            {
                PrintStructure printData = new PrintStructure();
                printData.dataReceived = data;
                printData.timeStampRecv = DateTime.Now;
                m_loggingService.EnqueueLogData(printData);
            }
            return data;

        }

        internal List<FileSystemElementInfo> ParseGetDirectoryResponsePayload(byte[] xcmpResponse)
        { 
            return new List<FileSystemElementInfo>();
        }

        /// <summary>
        /// Builds the command as hex text and converts it to bytes at the end. The text is opcode
        /// "0011", then a type code, then the address. A radio serial number must be 10 characters
        /// and is sent as the hex of its ASCII bytes plus a terminating zero. Bluetooth and WiFi
        /// addresses must be 12 characters and are used as hex text directly. An Ethernet MAC
        /// throws `NotSupportedException`.
        /// </summary>
        internal byte[] CreateXcmpCreateSerialNumberWriteCommand(string address, SerialNumberType type)
        {
            string opcodeInHex = "0011"; 
            string addressTypeInHex = "";
            string addressAndNullTerminationInHex = "";

            switch (type)
            {
                case SerialNumberType.RadioSerialNumber:
                    addressTypeInHex = "01"; 
                    if (address.Length != 10)
                    {
                        throw new ArgumentOutOfRangeException("Address: " + address + " is not the correct length");
                    }
                    addressAndNullTerminationInHex = StringUtility.ConvertByteArrayToHexString(
                        System.Text.Encoding.ASCII.GetBytes(address + '\0')
                        ,0,0);
                    break;
                case SerialNumberType.EthernetMac:
                    throw new NotSupportedException();
                case SerialNumberType.BlueToothMac:
                    addressTypeInHex = "0d";
                    if (address.Length != 12)
                    {
                        throw new ArgumentOutOfRangeException("Address: " + address + " is not the correct length");
                    }
                    addressAndNullTerminationInHex = address; 
                    break;
                case SerialNumberType.WifiMac:
                    addressTypeInHex = "0b";
                    if (address.Length != 12)
                    {
                        throw new ArgumentOutOfRangeException("Address: " + address + " is not the correct length");
                    }
                    addressAndNullTerminationInHex = address; 
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown Serial Number Type: " + type);
            }
            return StringUtility.ConvertHexStringToByteArray(
                (opcodeInHex + 
                addressTypeInHex +
                addressAndNullTerminationInHex));
        }
    }
}
