/*
 * Flashes one image to a radio using two threads: a producer turns the image into XCMP request
 * messages and a communicator sends each one and checks its reply. The two threads share a queue
 * guarded by m_sendLocker through Monitor.Pulse and Monitor.Wait. A ManualResetEvent throttles the
 * producer: it is reset when the queue reaches 10 entries and set again once the communicator
 * drains the queue below 6. Whatever happens, the producer finishes by enqueuing a message whose
 * msg is null, and that message ends the communicator. FlashImage waits for both threads and
 * throws if either one failed. The serial subclass sends over SBEP and can write boot memory,
 * while the TCP subclass uses smaller file transfer chunks and rejects boot images.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.IO;
using RalroMex.SubscriberTools.Library;
using RalroMex.SubscriberTools.FZapIICommonLibrary;

namespace RalroMex.SubscriberTools.MainProcessor
{
    /// <summary>
    /// Subclasses supply the transport through SendReceiveMsg and the boot memory message sequence
    /// through WriteToBootMemory; everything else runs here.
    /// </summary>
    internal abstract class ImageFlasher
    {
        /// <summary>
        /// Invoked on the communicator thread only when analysing a reply raises SECURITY_LOCKED.
        /// It must be set before any flash that can hit that case, because invoking a null delegate
        /// throws and the flash then fails.
        /// </summary>
        public UnlockRadioDelegate RadioUnlocker
        {
            get { return m_radioUnlocker; }
            set { m_radioUnlocker = value; }
        }
        private UnlockRadioDelegate m_radioUnlocker = null;
        /// <summary>
        /// FlashImage and the communicator's FZapExceptionClass handler both call this without a
        /// null check, so it must be assigned before FlashImage.
        /// </summary>
        public FZapIICommonLibrary.LogFxnDelegate FormLogger
        {
            get { return m_formLogger; }
            set { m_formLogger = value; }
        }
        private FZapIICommonLibrary.LogFxnDelegate m_formLogger = null;
        /// <summary>
        /// Called after each acknowledged message with (total, current, current ms, start ms), and
        /// once more on failure with the final counts.
        /// </summary>
        public FZapIICommonLibrary.ReportProgressBarDelegate ProgressReporter
        {
            get { return m_progressReporter; }
            set { m_progressReporter = value; }
        }
        private FZapIICommonLibrary.ReportProgressBarDelegate m_progressReporter = null;
        /// <summary>
        /// The communicator disposes this logger and sets it to null when it finishes, so an
        /// instance writes to its file log for a single flash only.
        /// </summary>
        protected FZapIICommonLibrary.LoggingService m_fileLogger = null;
        private Thread producerThread = null;
        private Thread communicatorThread = null;
        /// <summary>
        /// Written by the worker threads and read by FlashImage only after both Join calls have
        /// returned.
        /// </summary>
        private bool m_producerThreadSucceeded = false;
        private bool m_communicatorThreadSucceeded = false;
        /// <summary>
        /// Set by AbortFlash or by the communicator's finally block. The producer checks it after
        /// each enqueue and the communicator checks it after each reply.
        /// </summary>
        protected bool m_stopAllThreads = false;
        /// <summary>
        /// Gate for the producer. Producer loops spin on it in 50 ms waits after every enqueue, so
        /// an unsignaled gate holds them until the queue drains.
        /// </summary>
        protected ManualResetEvent m_pThreadStart = null;
        /// <summary>
        /// Pending requests in send order. An entry with a null msg marks the end of the stream.
        /// </summary>
        protected Queue<FZapIICommonLibrary.XcmpMsg> m_sendMsgQueue = null;
        protected readonly object m_sendLocker = null;
        /// <summary>
        /// Both counters are in payload bytes. The current count grows by message length minus
        /// totalHeaderSize for each reply.
        /// </summary>
        protected uint m_totalForProgressBar = 0;
        protected uint m_currentForProgressBar = 0;
        protected readonly uint MAXXCMPSIZE = 65525;
        protected readonly uint MAXDataSizeForXCMPPacket;
        readonly uint XCMPTRANSDATA_HEADERSIZE = 7;
        /// <summary>
        /// Chunk size for each file system TransferData message. TcpImageFlasher lowers it to 1350.
        /// </summary>
        protected uint m_maxDataSizeForXCMPDataTxfer = 65024; 
        protected Image m_image;
        protected string m_additionalErrorDetails;
        /// <summary>
        /// Runs on the communicator thread and returns the raw reply, which is then passed to
        /// XCMPAnalyseMsg.
        /// </summary>
        abstract public byte[] SendReceiveMsg(FZapIICommonLibrary.XcmpMsg xcmpMsg);
        /// <summary>
        /// Runs on the producer thread for images that are not file system images. It must only
        /// enqueue messages, and the base class adds the end marker afterwards.
        /// </summary>
        abstract public void WriteToBootMemory();
        /// <summary>
        /// The lock, the queue and the unsignaled gate are created here because both worker threads
        /// rely on them from their first statement.
        /// </summary>
        public ImageFlasher(Image image, FZapIICommonLibrary.IConnection dataConnection, FZapIICommonLibrary.LoggingService fileLogger)
        {
            m_image = image;
            m_totalForProgressBar = 0;
            m_currentForProgressBar = 0;
            m_sendLocker = new Object();
            m_sendMsgQueue = new Queue<FZapIICommonLibrary.XcmpMsg>();
            m_pThreadStart = new ManualResetEvent(false);
            // 65525 - 14 = 65511 bytes of payload per boot write packet before sector rounding.
            MAXDataSizeForXCMPPacket = (MAXXCMPSIZE - 14);
            m_fileLogger = fileLogger;
        }
        /// <summary>
        /// Sets the stop flag and then waits up to 2000 ms for each live thread. Join returns after
        /// the timeout even if the thread is still running.
        /// </summary>
        public void AbortFlash()
        {
            m_stopAllThreads = true;
            if ((producerThread != null) && (producerThread.ThreadState != System.Threading.ThreadState.Stopped) && (producerThread.ThreadState != System.Threading.ThreadState.Unstarted))
            {
                producerThread.Join(2000);
            }
            if ((communicatorThread != null) && (communicatorThread.ThreadState != System.Threading.ThreadState.Stopped) && (communicatorThread.ThreadState != System.Threading.ThreadState.Unstarted))
            {
                communicatorThread.Join(2000);
            }
        }
        /// <summary>
        /// Blocks the caller until both threads finish. If bit 0 of Flags is set, nothing is sent
        /// and the method returns without error.
        /// </summary>
        public void FlashImage()
        {
            m_additionalErrorDetails = "";
            if ((m_image.Flags & 0x1) != 0x1)
            {
                String message = "Flashing Image- " + m_image.ImageName + " " + m_image.ImageVersion;
                if (m_image.EraseReqd) message += " (with Erase)";
                FormLogger(message); 
                producerThread = new Thread(new ThreadStart(this.ProducerThreadMtd));
                communicatorThread = new Thread(new ThreadStart(this.CommunicatorThreadMtd));
                producerThread.Name = "XCMPMsgProducer";
                communicatorThread.Name = "Communicator";
                producerThread.IsBackground = true;
                communicatorThread.IsBackground = true;
                producerThread.Start();
                communicatorThread.Start();
                // Joining both threads means the success flags and m_additionalErrorDetails are
                // complete before they are read below.
                producerThread.Join();
                communicatorThread.Join();
                // The message carries the producer's error details. After a communicator failure
                // those details can still be empty, because the communicator logs through
                // FormLogger instead.
                if (!m_producerThreadSucceeded || !m_communicatorThreadSucceeded)
                {
                    throw (new FZapExceptionClass(Status.MODEL_COMM, "Flashing Failed: " + m_additionalErrorDetails, "Flashing Failed"));
                }
            }
        }
        /// <summary>
        /// Signals the gate first so the producer's first wait does not block. It then generates
        /// file system or boot messages. The finally block enqueues the end marker on success,
        /// failure and stop alike; without it the communicator would wait in Monitor.Wait forever.
        /// </summary>
        private void ProducerThreadMtd()
        {
            FZapIICommonLibrary.XcmpMsg endMsg = new FZapIICommonLibrary.XcmpMsg();
            m_pThreadStart.Set();
            try
            {
                // A file system image is either erased or written in one flash, never both.
                if (m_image.IType == XCMP.BOOTFTYPE.FILESYSTEM)
                {
                    if (m_image.EraseReqd != false)
                    {
                        FileSystemErase();
                    }
                    else
                    {
                        FileSystemWrite();
                    }
                }
                else
                {
                    WriteToBootMemory();
                }
                m_producerThreadSucceeded = true;
                return;
            }
            catch (FZapExceptionClass fz)
            {
                // Only this exception type passes its details on to FlashImage. Other exceptions
                // fail with empty details.
                m_additionalErrorDetails = fz.DetailInfoforException;
                m_producerThreadSucceeded = false;
            }
            catch (Exception)
            {
                m_producerThreadSucceeded = false;
                return;
            }
            finally
            {
                // The pulse wakes a communicator blocked on an empty queue so it can read the end
                // marker.
                lock (m_sendLocker)
                {
                    endMsg.msg = null;
                    m_sendMsgQueue.Enqueue(endMsg);
                    Monitor.Pulse(m_sendLocker);
                }
            }
        }
        /// <summary>
        /// The WriteCreate message built from the image carries the first 256 bytes. The remaining
        /// bytes follow in TransferData chunks starting at offset 256, with the transaction id
        /// incrementing from 0. For example, a 200000 byte image over serial gives 199744 remaining
        /// bytes, sent as three 65024 byte chunks and then one 4672 byte chunk.
        /// </summary>
        void FileSystemWrite()
        {
            uint maxDataSizeForXCMPWrite = 256;
            uint dataRemainingToBeWrite;
            uint transactionId = 0;
            uint offset = maxDataSizeForXCMPWrite;
            uint dataType = 3;
            byte[] xcmpMessage;
            int sendMsgCount = 0;
            FZapIICommonLibrary.XcmpMsg msg = new FZapIICommonLibrary.XcmpMsg();  //create an xcmp message
            FZapIICommonLibrary.XCMPprocessor xp = new XCMPprocessor(null);
            if (m_fileLogger != null)
            {
                FZapIICommonLibrary.PrintStructure ps = new FZapIICommonLibrary.PrintStructure();
                ps.dataSent = new byte[0];
                ps.description = "Starting File Sytem Write";
                m_fileLogger.EnqueueLogData(ps);
            }
            msg.readTimeOut = 1000;
            msg.msg = xp.XCMPMsg_CreateFileAccess_WriteCreate_FromImage(m_image.Data);
            // Setting the header size to the whole message length makes this message add 0 to the
            // progress count.
            msg.totalHeaderSize = msg.msg.Length;
            lock (m_sendLocker)
            {
                m_sendMsgQueue.Enqueue(msg);
                Monitor.Pulse(m_sendLocker);
            }
            // The total leaves out the 256 bytes in the create message, matching the 0 that
            // message adds to progress.
            m_totalForProgressBar = m_image.ImgDataSize - maxDataSizeForXCMPWrite;
            dataRemainingToBeWrite = m_image.ImgDataSize - maxDataSizeForXCMPWrite;
            while (dataRemainingToBeWrite > 0)
            {
                if (dataRemainingToBeWrite >= m_maxDataSizeForXCMPDataTxfer)
                {
                    xcmpMessage = xp.XCMPMsg_CreateTransferData_Write(m_image.Data, dataType, offset, m_maxDataSizeForXCMPDataTxfer, transactionId);
                    offset = offset + m_maxDataSizeForXCMPDataTxfer;
                    dataRemainingToBeWrite = dataRemainingToBeWrite - m_maxDataSizeForXCMPDataTxfer;
                }
                else
                {
                    xcmpMessage = xp.XCMPMsg_CreateTransferData_Write(m_image.Data, dataType, offset, dataRemainingToBeWrite, transactionId);
                    dataRemainingToBeWrite = 0;
                }
                transactionId++;  //increment transaction id to be used in the next loop
                msg.readTimeOut = 1000;
                msg.msg = xcmpMessage;
                // Progress then counts only the payload, which is the message length minus 7.
                msg.totalHeaderSize = (int)XCMPTRANSDATA_HEADERSIZE;
                lock (m_sendLocker)
                {
                    m_sendMsgQueue.Enqueue(msg);
                    sendMsgCount = m_sendMsgQueue.Count;
                    Monitor.Pulse(m_sendLocker);
                }
                // Count must be exactly 10 to reset the gate. The wait below then holds the
                // producer until ExtractMessageFromSendQueue leaves fewer than 6 entries and sets
                // the gate again.
                if (sendMsgCount == 10)
                {
                    m_pThreadStart.Reset();
                }
                // Checked before waiting so an abort does not leave the producer spinning on a
                // closed gate.
                if (m_stopAllThreads == true)
                {
                    break;
                }
                while (m_pThreadStart.WaitOne(50, true) == false) ;
            }
        }
        /// <summary>
        /// Enqueues a single erase request and sets no progress total, so the total keeps its
        /// earlier value.
        /// </summary>
        void FileSystemErase()
        {
            FZapIICommonLibrary.XcmpMsg msg = new FZapIICommonLibrary.XcmpMsg();  //create an xcmp message
            FZapIICommonLibrary.XCMPprocessor xp = new XCMPprocessor(null);
            msg.readTimeOut = 1000;
            msg.msg = xp.XCMPMsg_CreateFileAccess_Erase_FromImage(m_image.Data);
            msg.totalHeaderSize = msg.msg.Length;
            lock (m_sendLocker)
            {
                m_sendMsgQueue.Enqueue(msg);
                Monitor.Pulse(m_sendLocker);
            }
        }
        /// <summary>
        /// Repeatedly dequeues a message, sends it and analyses the reply, stopping at the end
        /// marker or when the stop flag is set. Leaving the loop because of the stop flag still
        /// counts as success. Any exception fails the thread and leaves remaining queued messages
        /// unsent.
        /// </summary>
        private void CommunicatorThreadMtd()
        {
            byte[] responseMsg;
            FZapIICommonLibrary.XcmpMsg m;
            m_currentForProgressBar = 0;
            FZapIICommonLibrary.XCMPprocessor xp = new FZapIICommonLibrary.XCMPprocessor(null);
            Stopwatch pSW = new Stopwatch();
            double startTime = 0;
            double endTime = 0;
            pSW.Start();
            startTime = pSW.ElapsedMilliseconds;
            try
            {
                do
                {
                    m = ExtractMessageFromSendQueue();
                    if (m.msg == null) break; //no more messages to send
                    responseMsg = SendReceiveMsg(m);
                    try
                    {
                        xp.XCMPAnalyseMsg(responseMsg);
                    }
                    catch (FZapExceptionClass fz)
                    {
                        //This is a hack to work around a bug in the XTL 5400. It locks after flashing itself with an
                        //application that does not contain the XNL. Until/if the bug gets fixed, we need this hack.
                        if (fz.ErrorCode == (int)Status.SECURITY_LOCKED)
                        {
                            // The same message is sent once more after unlocking. A second failure
                            // escapes to the outer handler.
                            m_radioUnlocker();
                            responseMsg = SendReceiveMsg(m);
                            xp.XCMPAnalyseMsg(responseMsg);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    // Payload bytes for progress. For example, a 1357 byte TransferData message
                    // with a 7 byte header adds 1350.
                    int msgLength = m.msg.Length - m.totalHeaderSize;
                    UpdateProgressBar((uint)msgLength, startTime, pSW.ElapsedMilliseconds);
                }
                while (m_stopAllThreads == false);
                m_communicatorThreadSucceeded = true;
                return;
            }
            catch (FZapExceptionClass fz)
            {
                endTime = pSW.ElapsedMilliseconds;
                // Reports the last reached progress so the display shows where the flash stopped.
                m_progressReporter(m_totalForProgressBar, m_currentForProgressBar, endTime, startTime);
                m_communicatorThreadSucceeded = false;
                m_formLogger(fz.DetailInfoforException);
                return;
            }
            catch (Exception)
            {
                endTime = pSW.ElapsedMilliseconds;
                m_progressReporter(m_totalForProgressBar, m_currentForProgressBar, endTime, startTime);
                m_communicatorThreadSucceeded = false;
                return;
            }
            finally
            {
                if (m_fileLogger != null) m_fileLogger.Dispose();
                m_fileLogger = null;
                // The flag stops the producer loop, and setting the gate afterwards releases a
                // producer spinning in its wait so it can see the flag and exit.
                m_stopAllThreads = true;
                m_pThreadStart.Set();
            }
        }

        private void UpdateProgressBar(uint msgLen, double starttime, double currenttime)
        {
            // Cumulative, because the counter is reset to 0 only at the start of the communicator
            // thread.
            m_currentForProgressBar = m_currentForProgressBar + msgLen;
            m_progressReporter(m_totalForProgressBar, m_currentForProgressBar, currenttime, starttime);
        }
        /// <summary>
        /// Waits on the lock until the producer pulses, looping because a wake does not guarantee a
        /// non-empty queue. Once fewer than 6 entries remain it reopens the producer's gate, giving
        /// a 10/6 hysteresis that keeps the producer from toggling on every message.
        /// </summary>
        private FZapIICommonLibrary.XcmpMsg ExtractMessageFromSendQueue()
        {
            FZapIICommonLibrary.XcmpMsg sentItem;
            int sendMsgCount = 0;
            lock (m_sendLocker)
            {
                while (m_sendMsgQueue.Count == 0)
                {
                    Monitor.Wait(m_sendLocker);
                }
                sentItem = m_sendMsgQueue.Dequeue();  //dequeue the msg
                sendMsgCount = m_sendMsgQueue.Count;
            }
            if (sendMsgCount < 6)
            {
                m_pThreadStart.Set();
            }
            return sentItem;
        }
    }
    /// <summary>
    /// Sends messages over a serial connection through an SBEP processor and builds boot memory
    /// partition, erase and write requests.
    /// </summary>
    internal class SerialImageFlasher : ImageFlasher
    {
        private FZapIICommonLibrary.SBEPProcessor m_sbepMsgProcessor;
        private FZapIICommonLibrary.IConnection m_serialPort;
        public SerialImageFlasher(Image image, FZapIICommonLibrary.IConnection dataConnection, FZapIICommonLibrary.LoggingService fileLogger) : base(image, dataConnection, fileLogger)
        {
            m_serialPort = dataConnection;
            // The SBEP processor is limited to MAXXCMPSIZE so a full boot write packet fits.
            m_sbepMsgProcessor = new FZapIICommonLibrary.SBEPProcessor(dataConnection, MAXXCMPSIZE, fileLogger);
        }
        public override byte[] SendReceiveMsg(FZapIICommonLibrary.XcmpMsg xcmpMsg)
        {
            // The timeout is applied per message so long erase and write replies get more time
            // than short requests.
            m_serialPort.ReadTimeOut = xcmpMsg.readTimeOut;
            return m_sbepMsgProcessor.SendReceiveDataOnSerialConnection(xcmpMsg.msg);
        }
        /// <summary>
        /// ImgDataSize counts sectors of 2^AUE bytes, so AUE 10 with 64 sectors gives 65536 bytes.
        /// The producer enqueues a partition select, then an erase when EraseReqd is set, then the
        /// write commands unless the image type is NULL_Image.
        /// </summary>
        public override void WriteToBootMemory()
        {
            uint imgDataSize;
            FZapIICommonLibrary.XCMPprocessor xp = new FZapIICommonLibrary.XCMPprocessor(null);
            FZapIICommonLibrary.XcmpMsg m = new FZapIICommonLibrary.XcmpMsg();  //create an xcmp message
            uint sectorSize = (uint)Math.Pow(2.0, m_image.AUE);
            imgDataSize = m_image.ImgDataSize * sectorSize;
            m_totalForProgressBar = imgDataSize;
            m.readTimeOut = 1000;
            m.msg = xp.CreateXcmpBootMemDevPartitionSelRequest(m_image.MemSpacePartition);
            m.totalHeaderSize = m.msg.Length;
            lock (m_sendLocker)
            {
                m_sendMsgQueue.Enqueue(m);
                Monitor.Pulse(m_sendLocker);
            }
            if (m_image.EraseReqd)
            {
                // Addresses count sectors. (65536 - 1) / 1024 = 63, so with LoadAddr 0x100 the
                // erase covers 0x100 through 0x13F.
                uint eraseEndAddress = (m_image.LoadAddr) + (imgDataSize - 1) / sectorSize;
                m.msg = xp.CreateXcmpBootEraseFlashRequest(m_image.LoadAddr, eraseEndAddress);
                m.totalHeaderSize = m.msg.Length;
                //based on our measurements xtl flash erase takes 25ms to erase 1kb of flash memory plus 1000ms to account for linux overhead.
                m.readTimeOut = (int)(imgDataSize / 25) + 1000;
                lock (m_sendLocker)
                {
                    m_sendMsgQueue.Enqueue(m);
                    Monitor.Pulse(m_sendLocker);
                }
            }
            // A NULL image gets only the partition select and, when requested, the erase.
            if (m_image.IType == (ushort)BBFImageType.NULL_Image)
            {
                //don't send any data to write
                return;
            }
            CreateBootWriteCommands(imgDataSize);
        }

        /// <summary>
        /// Writes a placeholder at the start of the image first and the true first sector last.
        /// With AUE above 0 the placeholder is one zeroed sector; with AUE 0 it is 4 bytes of 0xFF.
        /// The first message therefore carries the placeholder, the middle messages carry the rest
        /// of the data in order, and a final extra message rewrites the start at LoadAddr.
        /// </summary>
        private void CreateBootWriteCommands(uint totalBytes2Send)
        {
            FZapIICommonLibrary.XcmpMsg m = new FZapIICommonLibrary.XcmpMsg();  //create an xcmp message
            uint size = 0;
            int sendMsgCount = 0;
            int byteOffset;
            uint baseAddress, maxDataProcessed;
            int resByteOffset;
            byte[] xcmpWriteMemoryMessage;
            byte[] fillImage = new byte[2];
            byte[] firstAUEBlock = new byte[2];
            bool firstPass = false;
            bool firstBlock = true;
            FZapIICommonLibrary.XCMPprocessor xp = new FZapIICommonLibrary.XCMPprocessor(null);
            uint sizeOfDataInMsg = 0;
            // Fixed header length, so progress counts each boot write as its message length minus
            // 8.
            int totalHeaderSize = 8;
            baseAddress = m_image.LoadAddr;
            uint sectorSize = (uint)Math.Pow(2.0, m_image.AUE);
            // Rounds the 65511 byte packet limit down to whole sectors. A 1024 byte sector gives
            // 63 * 1024 = 64512, and AUE 0 keeps 65511.
            sizeOfDataInMsg = (MAXDataSizeForXCMPPacket / sectorSize) * sectorSize;
            size = Math.Min(totalBytes2Send, sizeOfDataInMsg);

            // CLEAR fills with 0x00, ERASED with 0xFF and BOOT with 0xFE. INFOACQ images use their
            // own data, and other types keep the 2 byte default buffer.
            switch (m_image.IType)
            {
                case Image.INFTYPE_CLEAR:
                    fillImage = new byte[size];
                    break;

                case Image.INFTYPE_ERASED:
                    fillImage = new byte[size];

                    int x;
                    for (x = 0; x < size; x++)
                    {
                        fillImage[x] = 0xFF;
                    }
                    break;

                case Image.INFTYPE_BOOT:
                    fillImage = new byte[size];
                    for (x = 0; x < size; x++)
                    {
                        fillImage[x] = 0xFE;
                    }
                    break;
            }

            if (m_image.AUE > 0) //only do this if necessary
            {
                byteOffset = 0;
                firstPass = true;


                // The extra sector is added because the first sector is sent twice, once as the
                // placeholder and once at the end.
                m_totalForProgressBar = totalBytes2Send + sectorSize;
                firstAUEBlock = new byte[size];

                if (m_image.IType == Image.INFTYPE_INFOACQ)
                {
                    // Copying starts at sectorSize, so the first sector of the block stays zero.
                    Buffer.BlockCopy(m_image.Data, (int)sectorSize, firstAUEBlock, (int)sectorSize, (int)(size - sectorSize));
                }
                else if (m_image.IType == Image.INFTYPE_CLEAR ||
                     m_image.IType == Image.INFTYPE_ERASED ||
                     m_image.IType == Image.INFTYPE_BOOT)
                {
                    Buffer.BlockCopy(fillImage, (int)sectorSize, firstAUEBlock, (int)sectorSize, (int)(size - sectorSize));
                }
            }
            else
            {
                // AUE 0 means one byte per address, so 4 bytes are held back instead of a sector.
                firstPass = true;
                byteOffset = 4;
                m_totalForProgressBar = totalBytes2Send + (uint)byteOffset;
                firstAUEBlock = new byte[size];
                for (int i = 0; i < byteOffset; i++)
                {
                    firstAUEBlock[i] = 0xFF;
                }
                if (m_image.IType == Image.INFTYPE_INFOACQ)
                {
                    Buffer.BlockCopy(m_image.Data, byteOffset, firstAUEBlock, byteOffset, (int)(size - byteOffset));
                }
                else if (m_image.IType == Image.INFTYPE_CLEAR ||
                     m_image.IType == Image.INFTYPE_ERASED ||
                     m_image.IType == Image.INFTYPE_BOOT)
                {
                    Buffer.BlockCopy(fillImage, byteOffset, firstAUEBlock, byteOffset, (int)(size - byteOffset));
                }
                // Resetting to 0 makes the next message read source data right after the first
                // block.
                byteOffset = 0;
            }

            while (totalBytes2Send > 0)
            {
                if (firstPass)
                {
                    // The first block goes out as prepared above, ignoring the source offset.
                    xcmpWriteMemoryMessage = xp.CreateXcmpBootWriteMemoryRequest(baseAddress,
                        size, firstAUEBlock, 0);
                    firstPass = false;
                }
                else
                {
                    size = Math.Min(totalBytes2Send, sizeOfDataInMsg);
                    if (m_image.IType == Image.INFTYPE_INFOACQ)
                    {
                        xcmpWriteMemoryMessage = xp.CreateXcmpBootWriteMemoryRequest(baseAddress,
                            size, m_image.Data, byteOffset);
                    }
                    else
                    {
                        xcmpWriteMemoryMessage = xp.CreateXcmpBootWriteMemoryRequest(baseAddress,
                            size, fillImage, 0);
                    }
                }
                // Advances in sectors. For 65536 bytes with 1024 byte sectors: message 1 sends
                // 64512 bytes at 0x100, message 2 sends 1024 bytes at 0x13F, and message 3
                // rewrites 1024 bytes at 0x100 from data offset 0.
                baseAddress += size / sectorSize;
                byteOffset += (int)size;
                totalBytes2Send -= size;

                // Runs once. It turns the loop into one more pass that sends the first sector, or
                // 4 bytes, with the true content.
                if (totalBytes2Send == 0 & firstBlock)    //check if we reached last block from image
                {

                    firstBlock = false;
                    if (m_image.AUE > 0)
                    {
                        totalBytes2Send = sectorSize;
                    }
                    else
                    {
                        totalBytes2Send = 4;
                    }
                    byteOffset = 0;
                    baseAddress = m_image.LoadAddr;
                }

                m.msg = xcmpWriteMemoryMessage;
                //based on our measurements xtl flash write takes 25ms to write 1kb of flash memory plus 1000ms to account for linux overhead.
                m.readTimeOut = (int)(size / 25) + 1000;
                m.totalHeaderSize = totalHeaderSize;
                lock (m_sendLocker)
                {
                    m_sendMsgQueue.Enqueue(m);
                    sendMsgCount = m_sendMsgQueue.Count;
                    Monitor.Pulse(m_sendLocker);
                }
                // Same 10/6 throttle as the file system write loop.
                if (sendMsgCount == 10)
                {
                    m_pThreadStart.Reset();
                }
                if (m_stopAllThreads == true)
                {
                    break; //terminate the thread
                }
               
                while (m_pThreadStart.WaitOne(50, true) == false) ;
                Thread.Sleep(1);  //give some room for the reading thread to do some work

            } //end while


        }

    }
    /// <summary>
    /// Sends file system images over TCP in 1350 byte transfer chunks. A boot image makes
    /// WriteToBootMemory throw on the producer thread, which stores the details, ends the stream,
    /// and causes FlashImage to throw.
    /// </summary>
    internal class TcpImageFlasher : ImageFlasher
    {
        private FZapIICommonLibrary.TcpIpConnection m_dataConnect;
        private FZapIICommonLibrary.XCMPprocessor m_xcmpProc; 
        public TcpImageFlasher(Image image, FZapIICommonLibrary.IConnection dataConnection, FZapIICommonLibrary.LoggingService fileLogger) : base(image, dataConnection, fileLogger)
        {
            // Any connection that is not a TcpIpConnection leaves this field null.
            m_dataConnect = dataConnection as FZapIICommonLibrary.TcpIpConnection;
            m_maxDataSizeForXCMPDataTxfer = 1350; 
            // Unlike the message builders elsewhere, this processor receives the file logger,
            // because it also performs the send and receive.
            m_xcmpProc = new FZapIICommonLibrary.XCMPprocessor(fileLogger);  
        }
        public override byte[] SendReceiveMsg(FZapIICommonLibrary.XcmpMsg xcmpMsg)
        {
            // Blocks until a reply is read. The message's readTimeOut is not applied on this path.
            m_xcmpProc.SendXCMPoverTCPConnection(m_dataConnect, xcmpMsg.msg); 
            return (m_xcmpProc.ReadXCMPfromTCPConnection(m_dataConnect));
        }
        public override void WriteToBootMemory()
        {
            throw (new FZapExceptionClass(Status.FILE_NOT_APPLICABLE, "BBF contains images for boot - not supported in Host Mode", "BBF contains images for boot - not supported in Host Mode"));
        }
    }
}
