/*
 * Sends the image to a device over a serial port at 115200 baud, 8 data bits, no parity and one
 * stop bit, using XMODEM framing. PerformFlash calls SendXmodem1k, which opens the port and waits
 * for the receiver's handshake to choose CRC or checksum mode. It then loops over slices of
 * m_image.Data: CreateXmodemMsg builds each packet into the shared m_sendMsg field, the packet is
 * written, and ReceiveData leaves the reply in the shared m_recvdByte field. After the last block
 * it sends EOT, copies whatever the device still prints to the form and the log, and closes the
 * log file and disposes the port in its finally block. Errors leave as FZapExceptionClass, and
 * AbortFlash acts only through the m_abort flag that the catch blocks read.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Diagnostics;
using RalroMex.SubscriberTools.Library;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using System.Threading;

namespace RalroMex.SubscriberTools.MainProcessor
{
    /// <summary>
    /// Per-transfer state lives in fields rather than locals: SendXmodem1k writes m_blkNum,
    /// m_maxMsgLen, m_padder and m_crcFlag, and CreateXmodemMsg and ReceiveData read them. Those
    /// two helpers therefore give correct results only when called from inside a running transfer.
    /// </summary>
    class UART_BlankFlash_AM335 : BlankFlash
    {
        // message is SOH BLK# 255-BLK# X X X ... X CRC16_hi CRC16_lo
        // XMODEM-1K SOH BLK# 255-BLK#  STX [1024 Bytes] CRC16_hi CRC16_lo
        public enum xmodem_msgtype : byte
        {
            /// <summary>
            /// Header byte of a block with 128 data bytes, used when the whole image is 128 bytes
            /// or less.
            /// </summary>
            soh = 0x01,
            /// <summary>
            /// Header byte of a block with 1024 data bytes, used for every block once the image is
            /// larger than 128 bytes.
            /// </summary>
            stx = 0x02,
            /// <summary>
            /// The receiver sends this instead of NAK to ask for CRC mode. During the transfer
            /// ReceiveData skips a run of these, and a leftover one counts as a request to resend.
            /// </summary>
            C = 0x43,
            /// <summary>
            /// Sent alone as a one-byte message after the last data block has been acknowledged.
            /// </summary>
            eot = 0x04,
            ack = 0x06,
            nak = 0x15,
            /// <summary>
            /// CreateXmodemMsg can build a one-byte cancel message, but SendXmodem1k does not ask
            /// for one; a received cancel byte is matched through xmodem_transfer_status.abort.
            /// </summary>
            can = 0x18
        }


        /// <summary>
        /// The first three values equal the ACK, NAK and CAN bytes, so the switch statements can
        /// match the reply byte against them directly. waiting_for_rec is the state each block's
        /// send loop starts from.
        /// </summary>
        public enum xmodem_transfer_status : byte
        {
            send_next_chunk = 0x06,
            retransmit = 0x15,
            abort = 0x18,
            waiting_for_rec = 0x00,
            success = 0xFF,
            error = 0xFE
        }

        /// <summary>
        /// Applies to every ReadByte on the port. AbortFlash sleeps for the same span so that a
        /// pending read has time to time out.
        /// </summary>
        private int m_readTimeout = 10000; // ms
        private uint m_maxMsgLen;
        /// <summary>
        /// Filled with 0x1a up to m_maxMsgLen bytes and used to pad the last, partial block.
        /// </summary>
        private byte[] m_padder;
        private byte[] m_sendMsg;
        private byte m_recvdByte;
        /// <summary>
        /// This is a byte, so after block 255 it wraps to 0 and keeps counting. CreateXmodemMsg
        /// reads it for the header.
        /// </summary>
        private byte m_blkNum;
        private SerialPort m_uartPort;
        private string m_portString;
        /// <summary>
        /// Only the handshake sets this. It decides both the packet length and whether a CRC16 or a
        /// one-byte sum ends each block.
        /// </summary>
        private bool m_crcFlag;
        private CRC16 m_crc16Obj;

        private string m_writeOnlyErrorString = @"Flashing Failed. Check your device and try again";

        public UART_BlankFlash_AM335(Image image, string portstring, ReportProgressBarDelegate reportprogress, LogFxnDelegate logger)
            : base(image, reportprogress, logger)
        {
            m_portString = portstring;
            // The port is only configured here. SendXmodem1k opens it and disposes it in its
            // finally block, so it serves a single transfer.
            m_uartPort = new SerialPort(m_portString, 115200, Parity.None, 8, StopBits.One);
            m_uartPort.ReadTimeout = m_readTimeout;
            m_crcFlag = false;
            m_logFileName = "xmodemlog.txt";
            m_maxAllowedLogFileSize = 10*1024; //10 kb
        }

        /// <summary>
        /// Function to initiate file transfer
        /// </summary>
        /// <returns></returns>
        public override Status PerformFlash()
        {
            // The transfer result, or any FZapExceptionClass raised by SendXmodem1k, is passed
            // straight through.
            return SendXmodem1k();
 
        }

        /// <summary>
        /// function to create an xmodem packet 
        /// </summary>
        /// <param name="msgtype"></param>
        /// <param name="offset"></param>
        /// <param name="datasize"></param>
        /// <param name="maxsize"></param>
        /// <param name="blk"></param>
        private void CreateXmodemMsg(xmodem_msgtype msgtype, uint offset, uint datasize, int maxsize, byte blk)
        {
            // Only the checksum branch uses this accumulator. It is an int, so the sum cannot wrap
            // before the final cast.
            int checksumaccu = 0;
            
            switch (msgtype)
            {
                case xmodem_msgtype.soh:
                case xmodem_msgtype.stx:
                    // compose message
                    if (m_crcFlag)
                        m_sendMsg = new byte[maxsize + 5];
                    else
                        m_sendMsg = new byte[maxsize + 4];
                    // Layout: byte 0 is the type, byte 1 the block number, byte 2 its complement,
                    // bytes 3 to maxsize+2 the data, then one checksum byte or two CRC bytes.
                    m_sendMsg[0] = (byte)msgtype;
                    m_sendMsg[1] = m_blkNum; // block number
                    // For example, block 1 is followed by 254 and block 255 by 0; the two bytes
                    // always add to 255.
                    m_sendMsg[2] = (byte)(255 - m_blkNum); // complement of block number
                    // copy data and pad the rest of the block
                    System.Buffer.BlockCopy(m_image.Data, (int)offset, m_sendMsg, 3, (int)datasize);
                    // Only a final partial block is padded. With a 1500-byte image and 1024-byte
                    // blocks, the second block carries 476 data bytes followed by 548 pad bytes.
                    if (datasize < maxsize)
                        System.Buffer.BlockCopy(m_padder, 0, m_sendMsg, (int)datasize + 3, (int)(maxsize - datasize));
                    Int16 crcResult;

                    if (m_crcFlag) // CRC mode
                    {
                        // The CRC is computed over the buffer as it stands at this point, then
                        // stored high byte first right after the data.
                        crcResult = m_crc16Obj.calcCrc(m_sendMsg);
                      
                        m_sendMsg[3 + maxsize] = (byte)(crcResult >> 8); // high byte
                        m_sendMsg[3 + maxsize + 1] = (byte)((crcResult));

                    }
                    else
                    {
                        // use the sum of all data bytes from 0 to maxsize
                        for (int i = 3; i < maxsize + 3; i++)
                        {
                            checksumaccu += m_sendMsg[i];
                        }
                        // Only the low 8 bits of the sum are kept, so data bytes that add up to
                        // 300 give a checksum byte of 44. The three header bytes are not included.
                        m_sendMsg[maxsize + 3] = (byte)checksumaccu;
                    }

                    break;

                // EOT and CAN messages carry no header, data or check bytes, so offset, datasize
                // and maxsize are ignored for them.
                case xmodem_msgtype.eot:
                    m_sendMsg = new byte[1];
                    m_sendMsg[0] = (byte)xmodem_msgtype.eot;
                    break;

                case xmodem_msgtype.can:
                    m_sendMsg = new byte[1];
                    m_sendMsg[0] = (byte)xmodem_msgtype.can;
                    break;

                default:
                    // soh, stx, eot and can are the only types this method builds; any other value
                    // throws.
                    throw new FZapExceptionClass((Status)3, "Unknown Message Type", "");
            }

        }
        
        /// <summary>
        /// Function to read serial port until a byte other than initial_rec is received,
        /// a timeout occurs or the retry limit is reached
        /// </summary>
        /// <param name="initial_rec"></param>
        private void ReceiveData(byte initial_rec)
        {
            // Reads one byte at a time, skipping repeats of initial_rec, for at most 150 reads. If
            // all 150 match, m_recvdByte still holds initial_rec on return, and callers treat that
            // as a resend request. A read that gets nothing within m_readTimeout throws out of
            // this method.
            int counter = 0;
            do
            {
                 m_recvdByte = (byte)m_uartPort.ReadByte();
                counter++;

            } while (m_recvdByte == initial_rec && counter < 150);
            

            // This tests the block counter field, not a received byte. It fires whenever the
            // wrapping counter equals 0x53, once in every 256 blocks, and moves whatever the
            // device has already sent into the log file.
            if (m_blkNum == 0x53) //if processed S record.. output data from boot rom
            {
                String bootRomOutput = m_uartPort.ReadExisting();
                if (m_logFile != null)
                {
                    m_logFile.Write(bootRomOutput);
                }

            }
        }

      
        /// <summary>
        /// Logic for xmodem transfer.
        /// </summary>
        /// <returns></returns>
        private Status SendXmodem1k()
        {
            // Starts as an error so the handshake loop can show whether C or NAK arrived; every
            // later success path sets it again.
            Status returnValue = Status.FZAPI_UNSPECIFIED_ERROR;
           xmodem_transfer_status transfer_status = xmodem_transfer_status.waiting_for_rec;
           
            xmodem_msgtype block_msgtype;
            // remaining_datasize (bytes remaining) and data_offset (bytes sent) always sum to
            // m_datasize.
            uint remaining_datasize = m_datasize;
            uint curr_datasize = 0;
            uint data_offset = 0;

            // Reset so that, after the increment at the top of the block loop, the first block
            // sent is numbered 1.
            m_blkNum = 0;
           
            int i = 0;
            
            Stopwatch watch = new Stopwatch();
            Double startTm=0;
            Double currentTM=0;
            try
            {
               
                m_uartPort.Open();
                m_logToForm("Successfully Connected to Device \n");
                
                // Block size is chosen once for the whole image. For example, 100 bytes go as one
                // 128-byte SOH block with 28 pad bytes, while 129 bytes go as one 1024-byte STX
                // block.
                if(m_datasize <= 128)
                {
                    block_msgtype = xmodem_msgtype.soh;
                    m_maxMsgLen = 128;
                }
                else
                {
                    block_msgtype = xmodem_msgtype.stx;
                    m_maxMsgLen = 1024;
                }

                m_padder = new byte[m_maxMsgLen];

                for (int p = 0; p < m_maxMsgLen; p++)
                {
                    m_padder[p] = 0x1a;
                }

                //CRC mode. Its done at this level due to embedded processor temperment. Not sure the same 
                //will happen for other processors. Therefore if need be, move this up to main controller
                //level


                m_logToForm("Starting File Transfer\n");
                watch.Start();
                startTm = watch.ElapsedMilliseconds;

                // Up to 10 reads for the handshake. C selects CRC mode, NAK keeps checksum mode,
                // and any other byte is ignored. A read timeout leaves this loop through the
                // exception.
                for (i = 0; i < 10; i++)
                {
                    m_recvdByte = (byte)m_uartPort.ReadByte();

                    if (m_recvdByte == (byte)xmodem_msgtype.C)
                    {
                        m_crcFlag = true;
                        m_crc16Obj = new CRC16();
                        returnValue = Status.FZAPI_OPERATION_SUCCESSFUL;
                        break;
                    }

                    else if (m_recvdByte == (byte)xmodem_msgtype.nak)
                    {
                        returnValue = Status.FZAPI_OPERATION_SUCCESSFUL;
                        break;
                    }
                }

                // Reached when none of the 10 bytes was C or NAK.
                if (returnValue != Status.FZAPI_OPERATION_SUCCESSFUL)
                {
                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "Boot Rom did not Initiate Transfer.\n FZAP Client Timed Out", m_writeOnlyErrorString);
                }


                //START OF TRANSFER 
                //-----------------------------------------------------------------

                while ((remaining_datasize > 0 && returnValue == Status.FZAPI_OPERATION_SUCCESSFUL))
                {
                    m_blkNum++;  //start at 0x01 and roll over according to xmodem protocol

                    //LOGIC FOR PACKET CREATION
                    curr_datasize = (remaining_datasize <= m_maxMsgLen) ? remaining_datasize : m_maxMsgLen;

                    // curr_datasize is the full block size except on the last block: a 1500-byte
                    // image gives 1024 and then 476.
                    CreateXmodemMsg(block_msgtype, data_offset, curr_datasize, (int)m_maxMsgLen, m_blkNum);

                    // Offsets advance as soon as the packet is built. A resend writes the same
                    // m_sendMsg again, so the packet is not rebuilt.
                    data_offset += curr_datasize;
                    remaining_datasize -= curr_datasize;

                    //----------------------------------------------------------------------------------
                    //LOGIC FOR SENDING PACKET AND WAITING FOR RESPONSE
                    i = 0;
                    // Sends the same packet up to three times. ACK ends the loop; NAK or a
                    // leftover C resends it and throws on the third try; CAN or any other byte
                    // throws at once.
                    while (((i < 3) && (transfer_status != xmodem_transfer_status.send_next_chunk)))
                    {
                        i++;

                        m_uartPort.Write(m_sendMsg, 0, m_sendMsg.Length);

                        ReceiveData((byte)xmodem_msgtype.C);
                       
                        switch (m_recvdByte)
                        {
                            case (byte)xmodem_transfer_status.send_next_chunk:
                                transfer_status = xmodem_transfer_status.send_next_chunk;
                                returnValue = Status.FZAPI_OPERATION_SUCCESSFUL;
                                break;

                            case (byte)xmodem_transfer_status.retransmit:
                            case (byte)xmodem_msgtype.C:
                                transfer_status = xmodem_transfer_status.retransmit;
                                returnValue = Status.FZAPI_OPERATION_OUT_OF_SEQUENCE;
                                if (i == 3)
                                {
                                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR,"Boot Rom did not respond.\n FZAP Client Timed Out", m_writeOnlyErrorString);                                       
                                }
                                break;

                            case (byte)xmodem_transfer_status.abort:
                                transfer_status = xmodem_transfer_status.abort;
                                throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "Received Transfer Abort Request", m_writeOnlyErrorString);                               
                        

                            default:
                                transfer_status = xmodem_transfer_status.abort;
                                throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "Error in Connection. Aborting Tranfer." + "\nPlease check your device as well as connection and try again", m_writeOnlyErrorString);
                             
                        }
                    }

                    currentTM = watch.ElapsedMilliseconds;
                    // Progress is reported after each acknowledged block. startTm stays at the
                    // transfer start time.
                    m_reportprogress( m_datasize , data_offset,currentTM,startTm);

                        // This must be reset for every block. If it stayed send_next_chunk, the
                        // send loop for the next block would not run and that block would never be
                        // written.
                        transfer_status = xmodem_transfer_status.waiting_for_rec;       
             
                }

                //END OF TRANSFER
                if((remaining_datasize == 0) && (returnValue == Status.FZAPI_OPERATION_SUCCESSFUL))
                {
                                    
                    // Reached only when all data has been acknowledged. This includes an empty
                    // image, where no data block is sent at all.
                    CreateXmodemMsg(xmodem_msgtype.eot, 0, 0, 0,0);

             
                    //state machine for eot
                    i = 0;
                    // Unlike the data loop, NAK or C here does not throw on the third try. After
                    // three unaccepted EOTs, returnValue stays OUT_OF_SEQUENCE, and the check
                    // after the output dump throws UART Transfer Failed.
                    while (((i < 3) && (transfer_status != xmodem_transfer_status.send_next_chunk)))
                    {
                        i++;

                        m_uartPort.Write(m_sendMsg, 0, 1);

                        ReceiveData((byte)xmodem_msgtype.C);
                        
                        switch (m_recvdByte)
                        {
                            case (byte)xmodem_transfer_status.send_next_chunk:
                                transfer_status = xmodem_transfer_status.send_next_chunk;
                                returnValue = Status.FZAPI_OPERATION_SUCCESSFUL;
                                break;

                            case (byte)xmodem_transfer_status.retransmit:
                            case (byte)xmodem_msgtype.C:
                                transfer_status = xmodem_transfer_status.retransmit;
                                returnValue = Status.FZAPI_OPERATION_OUT_OF_SEQUENCE;
                                break;

                            case (byte)xmodem_transfer_status.abort:
                                transfer_status = xmodem_transfer_status.abort;
                                throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "Received Transfer Abort Request", m_writeOnlyErrorString);

                            default:
                                transfer_status = xmodem_transfer_status.abort;

                                throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "Error in Connection. Aborting Tranfer." + "\nPlease check your device as well as connection and try again", m_writeOnlyErrorString);
                        }
                        if (returnValue == Status.FZAPI_OPERATION_SUCCESSFUL)
                            break;
                    }


                   
                    //dump the remaining results in the uart to the log textbox
                    do
                    {
                        // Runs at least once, then repeats while bytes remain, so output that
                        // arrives during copying is also read. Each piece goes to the form and to
                        // the log file.
                        String bootRomOutput = m_uartPort.ReadExisting();
                        m_logToForm(bootRomOutput);
                         if (m_logFile != null)
                        {
                            m_logFile.Write(bootRomOutput);
                        }
                        
                    } while (m_uartPort.BytesToRead != 0);
                    
                }
                if (returnValue == Status.FZAPI_OPERATION_SUCCESSFUL)
                {
                    m_logToForm("RAM Downloader Transfered Successfully \n");
                    return Status.FZAPI_BLANK_FLASH_SUCCESSFUL;
                }
                else
                {
                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "UART Transfer Failed",m_writeOnlyErrorString);
                }


            }
            catch (FZapExceptionClass)
            {
                // While aborting, the specific error is replaced by one with empty messages.
                if (m_abort)
                {
                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "", "");
                }
                throw;
            }
            catch (Exception)
            {
                // Other exceptions, such as a read timeout from ReadByte or a failure to open the
                // port, become an FZapExceptionClass with a general message.
                if (m_abort)
                {
                    throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "", "");
                }
                throw new FZapExceptionClass(Status.FZAPI_UNSPECIFIED_ERROR, "\r\nUART Blank Flashing Failed. Check Your Device And Try Again",m_writeOnlyErrorString);
            }
            finally
            {
                   // Runs on success and failure alike, so the log file is closed and the port
                   // released after each transfer.
                   if (m_logFile != null)
                    {
                        m_logFile.Close();
                    }
                if ( m_uartPort != null)
                {
                    m_uartPort.Dispose();
                }
            }
        
        }

        /// <summary>
        /// Abort Flash Process. Sets the abort flag and waits for the read timeout
        /// </summary>
       public override void AbortFlash()
         {
             m_abort = true;
             // Blocks the caller for one full read timeout. That is long enough for a ReadByte
             // waiting in SendXmodem1k to time out and reach the catch blocks, which then see
             // m_abort.
             Thread.Sleep(m_readTimeout);
         }

    
    }

}
