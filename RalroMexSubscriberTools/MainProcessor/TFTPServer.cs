/*
 * Sends one in-memory image, m_data, to devices that request a file over TFTP on port 69 of a
 * fixed local address. StartTFTPServer binds that port, then starts a queue-processor thread and a
 * listener thread. The listener hands each new request to its own worker thread, which sends the
 * image block by block from a fresh ephemeral socket and, however it ends, enqueues a
 * TFTPTransferInformation under m_queueLock. The queue processor drains those results and reports
 * successes; on the first failure it clears m_tftpResult and sets the shared stop event that both
 * loops poll. StopTFTPServer sets the same event, joins both threads and releases the listener
 * socket, and GetTFTPResult reads the outcome; all threads share m_logToGUI, the optional log
 * writer and the currentTime timestamp.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using RalroMex.SubscriberTools.FZapIICommonLibrary;
using RalroMex.SubscriberTools.Library;

namespace RalroMex.SubscriberTools.MainProcessor
{
    internal class TFTPServer
    {
        /// <summary>
        /// Parsed by IPAddress.Parse both when binding port 69 and in every worker, which binds
        /// port 0 on the same address; a string that does not parse makes SetupTFTPListener throw
        /// before any thread starts.
        /// </summary>
        private string m_staticIPAddress;
        /// <summary>
        /// Starts true and is only ever set to false: by a bind failure, by the wait for a first
        /// request running past 30 s, or by the queue processor on a failed transfer.
        /// </summary>
        private bool m_tftpResult;
        /// <summary>
        /// Every client receives this same array; its length alone fixes how many 512-byte blocks a
        /// transfer sends.
        /// </summary>
        private byte[] m_data;

        private Thread m_tftpListenerThread;
        private Thread m_queueProcessorThread;

        private Socket m_listenerSocket;

        /// <summary>
        /// Manual reset, so once set it stays signalled for both polling loops until
        /// StartTFTPServer resets it.
        /// </summary>
        private ManualResetEvent m_stopAllThreadsMRE;

        /// <summary>
        /// Filled by worker threads from their finally blocks and drained one item per pass by
        /// QueueProcessor; every access holds m_queueLock.
        /// </summary>
        private Queue<TFTPTransferInformation> m_dataTransferDetailsQueue;
        private readonly object m_queueLock;

        /// <summary>
        /// Called only from the background threads started by this class.
        /// </summary>
        private LogFxnDelegate m_logToGUI;

        private TextWriter m_logFile;
        /// <summary>
        /// Shared by every thread; each log line prints the value last stored by any thread, which
        /// is not always the time of that write.
        /// </summary>
        private DateTime currentTime;
        /// <summary>
        /// Month and day without leading zeros, a 12-hour clock with seconds, and an AM/PM
        /// designator.
        /// </summary>
        private string datePatt = @"M/d/yyyy hh:mm:ss tt";

        /// <summary>
        /// A null logFileHandle turns file logging off; every write below checks m_logFile first.
        /// The stop event starts unsignalled.
        /// </summary>
        public TFTPServer(string staticipaddr, byte[] data, LogFxnDelegate logFxn, StreamWriter logFileHandle)
        {
            m_staticIPAddress = staticipaddr;
            m_data = data;
            m_stopAllThreadsMRE = new ManualResetEvent(false);
            m_dataTransferDetailsQueue = new Queue<TFTPTransferInformation>();
            m_queueLock = new object();
            m_logToGUI = logFxn;
            // The listener, queue processor and worker threads all write to it, so each write is
            // synchronized.
            m_logFile = logFileHandle == null ? null : TextWriter.Synchronized(logFileHandle);
            m_tftpResult = true;
        }

        /// <summary>
        /// Reads the flag without locking; it turns false only after a bind failure, after the
        /// first-request timeout, or once the queue processor has dequeued a failed result.
        /// </summary>
        public bool GetTFTPResult()
        {
            return m_tftpResult;
        }
        /// <summary>
        /// SetupTFTPListener runs first, so a bind failure throws to the caller before any thread
        /// exists. The stop event is reset before either thread starts, because an event left set
        /// by an earlier StopTFTPServer would end both loops on their first poll.
        /// </summary>
        public void StartTFTPServer()
        {
            //setup the TFTP listener
            SetupTFTPListener();
            //reset the event that is used to stop all running threads.
            m_stopAllThreadsMRE.Reset();

            //start thread that processes tftp transfer requests in the queue.
            m_queueProcessorThread = new Thread(QueueProcessor);
            //set it to a background thread, so that closing the application will automatically shut the thread down
            m_queueProcessorThread.IsBackground = true;
            m_queueProcessorThread.Name = "TFTPQueueProcessorThread";
            m_queueProcessorThread.Start();

            //start the actual tftp listener thread that handles new tftp requests
            m_tftpListenerThread = new Thread(TFTPListener);
            m_tftpListenerThread.IsBackground = true;
            m_tftpListenerThread.Name = "TFTPListenerThread";
            m_tftpListenerThread.Start();
        }

        /// <summary>
        /// Polls the result queue every millisecond, holding m_queueLock only while dequeuing. A
        /// successful result is just reported and the loop goes on, so further transfers keep being
        /// served. A failed one sets the stop event first, which ends the listener too, then clears
        /// m_tftpResult and throws to the catch below, which logs the message and ends this thread.
        /// </summary>
        private void QueueProcessor()
        {
            string logMessage;
            TFTPTransferInformation transferDetails = null;

            try
            {
                while (true)
                {
                    transferDetails = null;
                    lock (m_queueLock)
                    {
                        if (m_dataTransferDetailsQueue.Count > 0)
                        {
                            transferDetails = new TFTPTransferInformation();
                            transferDetails = m_dataTransferDetailsQueue.Dequeue();
                        }

                        Monitor.Pulse(m_queueLock);
                    }

                    if (transferDetails != null)
                    {
                        if (transferDetails.istransferSuccessfull)
                        {
                            m_logToGUI("Ram Downloader transfered successfully\n");
                        }
                        else
                        {
                            m_stopAllThreadsMRE.Set();
                            m_tftpResult = false;
                            // A null endpoint means the worker failed before reading its request
                            // object, so there is no address to report.
                            if (transferDetails.tftpClientEndpoint == null)
                            {
                                logMessage = "TFTP Transfer Failed.";
                            }
                            else
                            {
                                logMessage = "TFTP Transfer Failed with Address: " + IPAddress.Parse(((IPEndPoint)transferDetails.tftpClientEndpoint).Address.ToString())
                                    + "\tPort: " + ((IPEndPoint)transferDetails.tftpClientEndpoint).Port.ToString() + "\n" + "Error Message: "
                                    + transferDetails.errorMsg;
                            }
                            throw new FZapExceptionClass(Status.FAILURE, logMessage, "");
                        }
                    }

                    // Checked after each dequeue, so results still queued when the event is set
                    // are never reported.
                    if (m_stopAllThreadsMRE.WaitOne(0, true))
                        break;
                    else
                        Thread.Sleep(1);
                }
            }
            catch (FZapExceptionClass exception)
            {
                m_logToGUI(exception.DetailInfoforException);

                if (m_logFile != null)
                {
                    m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "] - " + exception.DetailInfoforException);
                }
            }
            catch (Exception exception)
            {
                m_logToGUI(exception.Message);

                if (m_logFile != null)
                {
                    m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "] - " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Gives the listener 2 s to notice the stop event, then closes its socket to end a pending
        /// receive, and waits for both threads. Worker threads are not joined and can outlive the
        /// socket shutdown.
        /// </summary>
        public void StopTFTPServer()
        {
            m_stopAllThreadsMRE.Set();

            if (m_tftpListenerThread != null)
            {
                m_tftpListenerThread.Join(2000);
                if (m_tftpListenerThread != null && m_tftpListenerThread.IsAlive)
                {
                    // With the 1 s receive timeout the listener normally exits within the 2 s
                    // join; otherwise closing the socket makes its pending receive throw, its
                    // inner catch swallows that, and its next stop check ends the loop.
                    m_listenerSocket.Close();
                    m_tftpListenerThread.Join();
                }
                m_tftpListenerThread = null;
            }

            if (m_queueProcessorThread != null)
            {
                // The queue processor checks the stop event every millisecond, so the 100 ms join
                // usually suffices; the join after it waits with no limit.
                m_queueProcessorThread.Join(100);
                if (m_queueProcessorThread != null && m_queueProcessorThread.IsAlive)
                {
                    m_queueProcessorThread.Join();
                }
                m_queueProcessorThread = null;
            }

            if (m_listenerSocket != null)
            {
                // Released after both threads are stopped, so no receive is in progress on this
                // socket. A UDP socket has no connection to shut down.
                m_listenerSocket.Dispose();
                m_listenerSocket = null;
            }

            currentTime = DateTime.Now;
            if (m_logFile != null)
            {
                m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "]");
                m_logFile.WriteLine("[TFTP Listener Thread] - ShutDown Complete");
            }
        }

        /// <summary>
        /// Binds UDP port 69 on m_staticIPAddress, retrying once a second up to 30 times, so a port
        /// held by another program can delay startup by about 30 s before the exception below. The
        /// IsBound test keeps a bind that already succeeded from being repeated. On failure the
        /// socket is disposed, m_tftpResult is cleared and FZapExceptionClass is thrown.
        /// </summary>
        public void SetupTFTPListener()
        {
            IPEndPoint srvEndpoint = new IPEndPoint(IPAddress.Parse(m_staticIPAddress), 69);
            m_listenerSocket = new Socket(srvEndpoint.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

            int retries = 0;
            bool exitRetryLoop = false;

            while (!exitRetryLoop && retries < 30)
            {
                try
                {
                    if (!m_listenerSocket.IsBound) 
                    {
                        m_listenerSocket.Bind(srvEndpoint);
                        m_listenerSocket.ReceiveTimeout = 1000; /*receive timeout so the listener loop can check for stop requests*/
                        // Timestamp for the "Started TFTP Listener" log line below.
                        currentTime = DateTime.Now;
                    }
                    exitRetryLoop = true;
                }
                catch(Exception)
                {
                    retries++;
                    Thread.Sleep(1000);
                }
            }

            if (!exitRetryLoop)
            {
                m_tftpResult = false;
                m_listenerSocket.Dispose();
                throw new FZapExceptionClass(Status.FAILURE, "Socket.Bind Exception: IPAddress " + IPAddress.Parse(srvEndpoint.Address.ToString())
                    + " Port: 69", "Flashing Failed");
            }

            if (m_logFile != null)
            {
                m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "] - Started TFTP Listener");
                m_logFile.WriteLine("[TFTP Listener] TFTP Server Endpoint Information\n" + "IPAddress: " + IPAddress.Parse(srvEndpoint.Address.ToString())
                    + " Port: 69");
            }
        }

        /// <summary>
        /// Receives up to 1024 bytes per datagram from any sender on the port 69 socket and starts
        /// one worker thread per request. Until the first request arrives, a receive timeout more
        /// than 30 s after the loop began fails the whole server; after that, timeouts are ignored
        /// and the loop runs until the stop event is set. For example, with no client the receives
        /// time out once a second, and the first one after 30 s have passed sets m_tftpResult false
        /// and the stop event, then ends this thread through the throw.
        /// </summary>
        private void TFTPListener()
        {
            int threadCounter = 0;
            int read = 0;
            bool modemRequestReceived = false;
            byte[] rxBuffer = null;
            // Maps each client endpoint to its worker so a retransmitted request is not served
            // twice; entries are never removed, and a finished worker is replaced by the next
            // request from that endpoint.
            Dictionary<EndPoint, Thread> workers = new Dictionary<EndPoint, Thread>();
            Thread runningWorker;

            try
            {
                m_logToGUI("Waiting for TFTP requests from device.");

                // Wildcard placeholder; ReceiveFrom replaces it with the sender's address and
                // port.
                EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);

                if (m_logFile != null)
                {
                    m_logFile.WriteLine("[TFTP Listener] TFTP Remote Endpoint Information\n" + "IPAddress: " + IPAddress.Parse(((IPEndPoint)endPoint).Address.ToString())
                        + " Port: " + ((IPEndPoint)endPoint).Port.ToString());
                }
                DateTime startTime = DateTime.Now;
                while (true)
                {
                    // A new buffer each pass, because the previous one was handed to a worker
                    // thread that may not have parsed it yet.
                    rxBuffer = new byte[1024];
                    // Reset so a receive that timed out leaves read at 0 and starts no worker.
                    read = 0;

                    try
                    {
                        read = m_listenerSocket.ReceiveFrom(rxBuffer, ref endPoint);
                    }
                    catch
                    {
                        if (!modemRequestReceived)
                        {
                            if ((DateTime.Now - startTime).TotalMilliseconds > 30000.0)
                            {
                                m_tftpResult = false;
                                m_stopAllThreadsMRE.Set();
                                throw new FZapExceptionClass(Status.FAILURE, "Error: [TFTP Listner Thread] - TFTP Listener failed to receive first request...Timing Out.", "");
                            }
                        }
                    }
                    currentTime = DateTime.Now;

                    // A request repeated by a client whose transfer is still running is that client
                    // retransmitting its request while it waits for the first block, not a new
                    // transfer.
                    if (read > 0 && !(workers.TryGetValue(endPoint, out runningWorker) && runningWorker.IsAlive))
                    {
                        m_logToGUI("TFTP request received from device.");
                        modemRequestReceived = true;
                        ConnectionRequestInformation requestInfo = new ConnectionRequestInformation();
                        requestInfo.requestPacket = rxBuffer;
                        requestInfo.tftpClientEndPoint = endPoint;

                        if (m_logFile != null)
                        {
                            m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "] - Received Connection Request From:");
                            m_logFile.WriteLine("[TFTP Listener] TFTP Remote Endpoint Information\n" + "IPAddress: " + IPAddress.Parse(((IPEndPoint)endPoint).Address.ToString())
                          + " Port: " + ((IPEndPoint)endPoint).Port.ToString());
                        }

                        // Every other datagram that reaches port 69 starts a new transfer.
                        Thread worker = new Thread(ProcessTransferRequest);
                        worker.Name = "workerthread" + threadCounter.ToString();
                        worker.IsBackground = true;
                        worker.Start(requestInfo);
                        workers[endPoint] = worker;
                        threadCounter++;
                        // The next receive starts from a fresh wildcard endpoint rather than the
                        // object now held by the dictionary and the worker.
                        endPoint = new IPEndPoint(IPAddress.Any, 0);
                    }

                    // The stop event is noticed within about one receive timeout, 1 s, of being
                    // set.
                    if (m_stopAllThreadsMRE.WaitOne(0, true))
                        break;
                    else
                        Thread.Sleep(1);
                }
            }
            catch(ThreadAbortException)
            {
            }
            catch (FZapExceptionClass transferException)
            {
                // Reached by the first-request timeout thrown above.
                m_logToGUI(transferException.DetailInfoforException);
                if (m_logFile != null)
                {
                    m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "] - " + transferException.DetailInfoforException);
                }
            }
            catch (Exception ex)
            {
                // Any other failure is written only to the log file, not to the GUI, and ends the
                // listener without setting the stop event or clearing m_tftpResult.
                if (m_logFile != null)
                {
                    m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "] - Error." + "\r\n[TFTP Listner Thread] - " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends m_data to one client in 512-byte DATA blocks from a new ephemeral port, with
        /// stop-and-wait: each block must be acknowledged before the next is sent. Three timeouts
        /// or unexpected replies in a row abort it. The outcome is always queued in
        /// finally.
        /// </summary>
        private void ProcessTransferRequest(object information)
        {
            Socket transferSocket = null;

            // Created before the try so the finally can enqueue it even when the request object
            // cannot be read; istransferSuccessfull starts false.
            TFTPTransferInformation transferresult = new TFTPTransferInformation();
            try
            {
                ConnectionRequestInformation requestInfo = (ConnectionRequestInformation)information;
                transferresult.tftpClientEndpoint = requestInfo.tftpClientEndPoint;

                int bytesToSend = 0;
                byte[] packet;
                int index = 0;
                // TFTP numbers data blocks from 1.
                int blockNumber = 1;
                int bytesToRead;
                int MaxBlockSize = 512;
                int timeoutCounter = 0;

                TFTPPacketOpcode expectedOpcode = TFTPPacketOpcode.RRQ;
                TFTPPacketInfo reqPacketInfo;

                IPEndPoint srvEndpoint = new IPEndPoint(IPAddress.Parse(m_staticIPAddress), 0/*OS will pick a port to transfer the file.*/);
                using (transferSocket = new Socket(srvEndpoint.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    //Bind transferSocket to the endpoint (ip address, port) for this particular request.
                    transferSocket.Bind(srvEndpoint);

                    currentTime = DateTime.Now;
                    if (m_logFile != null)
                    {
                        m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "] - TFTP Thread " + Thread.CurrentThread.ManagedThreadId
                            + " : Started to Process TFTP Transfer Request:");
                    }

                    m_logToGUI("\nRam Downloader transfer started.");

                    // The file name and mode are decoded, but the data sent is m_data whatever
                    // name is requested.
                    AnalysePacket(requestInfo.requestPacket, expectedOpcode, out reqPacketInfo);

                    if (m_logFile != null)
                    {
                        m_logFile.WriteLine("\n[TFTP Thread " + Thread.CurrentThread.ManagedThreadId + "] Received Read Request:");
                        m_logFile.WriteLine("From- IPAddress: " + IPAddress.Parse(((IPEndPoint)requestInfo.tftpClientEndPoint).Address.ToString())
                        + " Port: " + ((IPEndPoint)requestInfo.tftpClientEndPoint).Port.ToString());
                    }

                    //Now start to send the TFTP packets
                    bytesToSend = m_data.Length/*starting the while loop with the whole file size*/;
                    // The last block is shorter than 512 bytes, an empty one when the image is an
                    // exact multiple of 512 bytes, so the client can tell the transfer is complete.
                    while (blockNumber <= m_data.Length / MaxBlockSize + 1)
                    {
                        // For example, 1300 bytes gives 1300 / 512 + 1 = 3 blocks of 512, 512 and
                        // 276 bytes; 1024 bytes gives 3 blocks of 512, 512 and 0; an empty image
                        // gives one empty block.
                        bytesToRead = (bytesToSend > MaxBlockSize) ? MaxBlockSize : bytesToSend;
                        packet = CreateDataPacket(blockNumber, m_data, index, bytesToRead);

                        //send the data packet
                        transferSocket.SendTo(packet, requestInfo.tftpClientEndPoint);

                        //since we are sending data, we expect to receive ACK with the same block number in reply
                        expectedOpcode = TFTPPacketOpcode.ACK;
                        // An ACK is four bytes; a longer ERROR datagram is cut at 256 bytes, and
                        // the message parse stops at the buffer end.
                        byte[] ackPacket = new byte[256];
                        // Applies to each ReceiveFrom call separately, not to the whole wait for
                        // an acknowledgement.
                        transferSocket.ReceiveTimeout = 10000;
                        try
                        {
                            //receive ack, only packets from the requesting client belong to this transfer
                            DateTime ackDeadline = DateTime.Now.AddMilliseconds(transferSocket.ReceiveTimeout);
                            EndPoint ackSender = new IPEndPoint(IPAddress.Any, 0);
                            while (true)
                            {
                                transferSocket.ReceiveFrom(ackPacket, ref ackSender);
                                // EndPoint equality compares address and port, so a reply from the
                                // client's address but another port is skipped.
                                if (ackSender.Equals(requestInfo.tftpClientEndPoint))
                                    break;
                                if (DateTime.Now > ackDeadline)
                                    throw new TimeoutException();
                                ackSender = new IPEndPoint(IPAddress.Any, 0);
                            }
                        }
                        catch
                        {
                            // The counter is reset after each good acknowledgement, so three losses
                            // in a row end the transfer. Continuing resends the same block.
                            timeoutCounter++;
                            if (timeoutCounter == 3)
                            {
                                throw new FZapExceptionClass(Status.FAILURE, "TFTP Transfer aborted because of lost packets.\r\nPlease restart your device and try again.",
                                    "Flashing Failed");
                            }
                            else
                                continue;
                        }
                        TFTPPacketInfo ackPacketInfo;
                        AnalysePacket(ackPacket, expectedOpcode, out ackPacketInfo);

                        // For example, block 70000 is sent with header bytes 17 and 112, and an
                        // ACK carrying those bytes decodes to 4464, which equals (Int16)70000.
                        if (expectedOpcode == ackPacketInfo.receivedOpcode && ackPacketInfo.BlockNo == (Int16)blockNumber)
                        {
                            // Only a matching ACK advances the transfer; any other reply leaves
                            // index and blockNumber as they were, so the same block is resent.
                            index += bytesToRead;
                            bytesToSend -= bytesToRead;
                            // blockNumber is an int while BlockNo is an Int16 and packets carry 16
                            // bits, so the comparison above uses the block number's low 16 bits.
                            blockNumber++;
                            timeoutCounter = 0;
                        }
                        else
                        {
                            // The device's error code is cast straight to Status and its message
                            // becomes the failure text.
                            if (ackPacketInfo.receivedOpcode == TFTPPacketOpcode.ERROR)
                            {
                                throw new FZapExceptionClass((Status)ackPacketInfo.ErrorCode, ackPacketInfo.ErrorMsg, "Flashing Failed");
                            }
                            else
                            {
                                // A wrong block number, such as a repeated ACK for the previous
                                // block, counts toward the same limit of three as a timeout.
                                timeoutCounter++;
                                if (timeoutCounter == 3)
                                {
                                    throw new FZapExceptionClass(Status.FAILURE, "TFTP Transfer aborted because of lost packets.\nPlease restart your device and try again.",
                                        "Flashing Failed");
                                }
                                else
                                    continue;
                            }
                        }
                    }
                }

                //if we reach this point that means, transfer is complete.
                transferresult.istransferSuccessfull = true;

                currentTime = DateTime.Now;
                if (m_logFile != null)
                {
                    m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "]");
                    m_logFile.WriteLine("[TFTP Thread " + Thread.CurrentThread.ManagedThreadId + "]- TFTP Transfer Complete");
                }
            }
            catch (FZapExceptionClass transferException)
            {
                transferresult.istransferSuccessfull = false;
                transferresult.errorMsg = transferException.DetailInfoforException;
            }
            catch (Exception exception)
            {
                transferresult.istransferSuccessfull = false;
                transferresult.errorMsg = exception.Message;
            }
            finally
            {
                if (m_logFile != null)
                {
                    currentTime = DateTime.Now;
                    m_logFile.WriteLine("\n[" + currentTime.ToString(datePatt) + "]");
                    m_logFile.WriteLine("[TFTP Thread " + Thread.CurrentThread.ManagedThreadId + "]- ShutDown Complete");
                }

                // Every outcome reaches the queue here, including exceptions such as a failed bind
                // on the transfer socket, so the queue processor sees each worker's result exactly
                // once.
                lock (m_queueLock)
                {
                    m_dataTransferDetailsQueue.Enqueue(transferresult);
                    Monitor.Pulse(m_queueLock);
                }
            }
        }

        /// <summary>
        /// Builds a DATA packet: the opcode as a zero byte then the DATA value, the block number as
        /// high then low byte, which keeps only its low 16 bits, then size bytes copied from data
        /// at offset. A size of 0 gives a 4-byte packet; offset plus size must lie within data or
        /// BlockCopy throws.
        /// </summary>
        private byte[] CreateDataPacket(int blockNumber, byte[] data, int offset, int size)
        {
            byte[] packet = new byte[size + 4];
            packet[0] = 0;
            packet[1] = (byte)TFTPPacketOpcode.DATA;
            packet[2] = (byte)(blockNumber >> 8);
            packet[3] = (byte)(blockNumber);
            System.Buffer.BlockCopy(data, offset, packet, 4, size);

            return packet;
        }

        /// <summary>
        /// The opcode is taken as the sum of the first two bytes, so 00 04 reads as 4. RRQ fills
        /// Filename and Mode from the zero-terminated strings after the opcode; ACK and ERROR read
        /// a big-endian 16-bit value from bytes 2 and 3, so 01 02 gives 258, and ERROR also reads
        /// its message from byte 4. Any other opcode leaves every field but receivedOpcode at its
        /// default.
        /// </summary>
        private void AnalysePacket(byte[] recvdPacket, TFTPPacketOpcode expectedOpcode, out TFTPPacketInfo currentPacketInfo)
        {
            currentPacketInfo = new TFTPPacketInfo();
            currentPacketInfo.receivedOpcode = (TFTPPacketOpcode)(recvdPacket[0/*first byte*/] + recvdPacket[1/*second byte*/]);
            switch (currentPacketInfo.receivedOpcode)
            {
                case TFTPPacketOpcode.RRQ:
                    int nextPos;
                    currentPacketInfo.Filename = ExtractStringFromPacket(recvdPacket, 2/*start byte to extract filename*/, out nextPos);
                    currentPacketInfo.Mode = ExtractStringFromPacket(recvdPacket, nextPos/*start byte to extract mode*/, out nextPos);
                    break;
                case TFTPPacketOpcode.ACK:
                    currentPacketInfo.BlockNo = (short)((recvdPacket[2/*third byte*/] << 8) + recvdPacket[3]);
                    break;
                case TFTPPacketOpcode.ERROR:
                    currentPacketInfo.ErrorCode = (short)((recvdPacket[2/*third byte*/] << 8) + recvdPacket[3]);
                    int errorMsgEnd;
                    currentPacketInfo.ErrorMsg = ExtractStringFromPacket(recvdPacket, 4, out errorMsgEnd);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the ASCII text from startPos up to the next zero byte or the end of the buffer,
        /// and sets nextStartPos one past that point. For example, the bytes 'a', 'b', 0 at
        /// positions 2 to 4 give "ab" and nextStartPos 5.
        /// </summary>
        private string ExtractStringFromPacket(byte[] sourcePacket, int startPos, out int nextStartPos)
        {
            int pos = startPos;
            // The bound test comes before the zero test, so a buffer with no zero after startPos
            // is not read past its end.
            while (!(pos >= sourcePacket.Length || sourcePacket[pos] == 0x00))
            {
                pos += 1;
            }

            byte[] fileNameBytes = new byte[pos - startPos];
            System.Buffer.BlockCopy(sourcePacket, startPos, fileNameBytes, 0, (pos - startPos));
            nextStartPos = pos + 1;
            return Encoding.ASCII.GetString(fileNameBytes);
        }

        /// <summary>
        /// Maps error codes 0 to 7 to fixed text ending in a newline; any other code is shown as
        /// hex through StringUtility.
        /// </summary>
        private string ExtractErrorCode(byte code)
        {
            switch (code)
            {
                case (byte)0x00: return "Not Defined\n";
                case (byte)0x01: return "ERROR 0x01 : File not found\n";
                case (byte)0x02: return "ERROR 0x02: Access violation\n";
                case (byte)0x03: return "ERROR 0x03: Disk Full or allocation exceeded\n";
                case (byte)0x04: return "ERROR 0x04: Illegal TFTP Operation\n";
                case (byte)0x05: return "ERROR 0x05: Unknown Transfer ID\n";
                case (byte)0x06: return "ERROR 0x06: File already exists\n";
                case (byte)0x07: return "ERROR 0x07: No such user\n";
                default: byte[] b = new byte[1];
                    b[0] = code;
                    return "Unkown Error Code: 0x" + StringUtility.ConvertByteArrayToHexString(b, 0, 0) + "\n";
            }
        }

        /// <summary>
        /// Carries the raw request buffer and sender endpoint from the listener to a worker through
        /// Thread.Start's single object argument.
        /// </summary>
        private class ConnectionRequestInformation
        {
            public byte[] requestPacket;
            public EndPoint tftpClientEndPoint;
        }
        /// <summary>
        /// One worker's outcome, passed through the queue; tftpClientEndpoint stays null if the
        /// worker failed before reading its request, and errorMsg is set only on failure.
        /// </summary>
        public class TFTPTransferInformation
        {
            public bool istransferSuccessfull;
            public EndPoint tftpClientEndpoint;
            public string errorMsg;
        }
        /// <summary>
        /// Decoded packet fields; which ones are set depends on receivedOpcode, as filled in by
        /// AnalysePacket.
        /// </summary>
        private struct TFTPPacketInfo
        {
            public string Filename;
            public string Mode;
            public Int16 BlockNo;
            public Int16 ErrorCode;
            public string ErrorMsg;
            public TFTPPacketOpcode receivedOpcode;
        }
    }
}
