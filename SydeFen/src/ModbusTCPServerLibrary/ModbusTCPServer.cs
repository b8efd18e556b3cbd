/*
 * Runs a Modbus TCP slave that answers requests from four in-memory tables of 65536 entries:
 * coils, discrete inputs, input registers and holding registers. StartServer launches a listener
 * thread that accepts connections and gives each client a background thread. That thread reads a
 * packet, passes it to GetServerAnswer, which dispatches on the function code at offset 7, and
 * writes the reply back. Handlers either build a reply with an MBAP header copied from the request
 * or return a two-byte exception PDU that GetServerAnswer wraps. All threads share the
 * StopTCPserver flag, and events report log text and client writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ModbusTCPServerLibrary
{
    class ModbusTCPServer
    {
        /// <summary>
        /// Sentinel stored as the server address when no specific IP is given; the listener in
        /// CommunicationMainThread binds IPAddress.Any whatever this field holds.
        /// </summary>
        const string AnsewerAnyIP = "ANY";
        /// <summary>
        /// Highest Modbus address; each table below has maxAddress + 1 = 65536 entries, so index
        /// 65535 is the last one.
        /// </summary>
        internal const int maxAddress = 65535;
        private string serverIPnumber = AnsewerAnyIP;
        private int serverPortNumber = 502; 

        Thread modbusMainThread = null;
        /// <summary>
        /// Starts true and is cleared only by CommunicationMainThread once it begins. StartServer
        /// reads it 50 ms after starting the thread to see whether listening succeeded, and every
        /// loop in the class ends when it turns true.
        /// </summary>
        public bool StopTCPserver = true;

        TcpListener tcpLisnerServer = null;

        /// <summary>
        /// Pairs each client thread with its TcpClient so StopServer can close and abort all of
        /// them.
        /// </summary>
        ThreadListManagement clienThreadList = new ThreadListManagement();

        /// <summary>
        /// MBAP header layout is a 2-byte transaction id, a 2-byte protocol id, a 2-byte length and
        /// a 1-byte unit id, so the function code sits at offset 7 of a frame.
        /// </summary>
        private const int MBAPbyteSize = 7;
        private const int FunctionCodeByteSize = 1;
        private const int ByteCountByteSize = 1;
        private const int UnitIdByteSize = 1;


        /// <summary>
        /// The port string goes through int.TryParse, so text that does not parse leaves port 0.
        /// </summary>
        public ModbusTCPServer(string IPnumber, string PortNumber)
        {
            SetIP(IPnumber, PortNumber);            
        }
        /// <summary>
        /// Uses the given port with the address set to the ANY sentinel.
        /// </summary>
        public ModbusTCPServer(string PortNumber)
        {
            SetIP(PortNumber);
        }
        /// <summary>
        /// Defaults to the ANY sentinel and port 502, the standard Modbus TCP port.
        /// </summary>
        public ModbusTCPServer()
        {
            SetIP(AnsewerAnyIP, serverPortNumber);
        }

        /// <summary>
        /// ThreadState is a flags value, so this matches only the exact states Running or
        /// Background. A combined state such as Background with WaitSleepJoin reports false.
        /// </summary>
        internal bool IsRunning()
        {
            if (modbusMainThread == null) return false;
            if (modbusMainThread.ThreadState == ThreadState.Running || modbusMainThread.ThreadState == ThreadState.Background) return true;
            else return false;
        }

        /// <summary>
        /// Order matters here. The flag is set first so client loops exit, and stopping the
        /// listener then makes a blocked AcceptTcpClient throw. Only after that is the main thread
        /// aborted and each client socket closed and its thread aborted.
        /// </summary>
        internal void StopServer()
        {
            if (modbusMainThread == null) return;

            StopTCPserver = true;
            
            if (tcpLisnerServer != null) tcpLisnerServer.Stop();
            modbusMainThread.Abort();

            if (clienThreadList != null) clienThreadList.AbortAllThread();
        }
        /// <summary>
        /// Stops any earlier instance, then relies on the new thread clearing StopTCPserver within
        /// the 50 ms sleep. If the flag is still true, either listening failed or the thread had
        /// not yet run, and the server is stopped again.
        /// </summary>
        internal void StartServer()
        {   
            if (modbusMainThread != null)
                StopServer();

            modbusMainThread = new Thread(CommunicationMainThread);
            modbusMainThread.Start();
            // Setting IsBackground after Start still takes effect; as a background thread it does
            // not keep the process alive.
            modbusMainThread.IsBackground = true;

            Thread.Sleep(50);
            
            if (StopTCPserver)
            {
                StopServer();
            }
        }

        private void CommunicationMainThread()
        {
            // Cleared before the listener is created so StartServer sees success. Both catch
            // blocks set it back to true, and StartServer then treats the start as failed.
            StopTCPserver = false;

            try
            {   
                // serverPortNumber is already an int, so this conversion leaves it unchanged; a
                // port of 0 lets the operating system pick a free port.
                int portNumberInt = Convert.ToInt32(serverPortNumber);

                IPAddress anyIpAddress = IPAddress.Any;                
                // A fresh listener is created on each start, and StopServer's Stop call releases
                // its port.
                tcpLisnerServer = new TcpListener(anyIpAddress, portNumberInt);

                tcpLisnerServer.Start();
            }
            catch (SocketException se)
            {
                SendLogMessage(string.Format("StartServer : SocketException : {0}", se.Message));

                StopTCPserver = true;
                return;
            }
            catch (Exception ex)
            {
                SendLogMessage(string.Format("StartServer : Exception : {0}", ex.Message));
                StopTCPserver = true;
                return;
            }

            // AcceptTcpClient blocks until a client connects. After StopServer stops the listener
            // it throws, the catch sets the flag and the loop ends; any other exception also ends
            // accepting.
            while (!StopTCPserver)
            {
                    try
                    {
                       
                        TcpClient newClient = tcpLisnerServer.AcceptTcpClient();
                        // Besides producing a THRn name, this call removes finished client threads
                        // from the list and closes their sockets.
                        string newThreadName = clienThreadList.GetNewThreadName();
                        // newClient and newThreadName are declared inside the loop body, so each
                        // lambda captures its own client and name.
                        Thread threadClient = new Thread(() => MessageReceiveLoopThread(newClient, newThreadName));
                        if (threadClient != null)
                        {
                            threadClient.IsBackground = true;
                            clienThreadList.AddNewThreadInList(threadClient, newClient);
                            threadClient.Start();
                         
                            // Spins until the new thread is alive or already stopped, so the next
                            // accept starts only after this client thread has begun.
                            while (!threadClient.IsAlive && (threadClient.ThreadState & ThreadState.Stopped) == 0) 
                            { 
                            
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        StopTCPserver = true;
                        SendLogMessage(ex.Message);                        
                    }
            }
        }

        /// <summary>
        /// Serves one connection. Each Read result is handled as one complete request, and the MBAP
        /// length field is not used to split or join frames. The loop ends when a read returns
        /// null, a send fails or StopTCPserver turns true.
        /// </summary>
        private void MessageReceiveLoopThread(TcpClient newTCPclient, string threadName)
        {
            NetworkStream newNetworkStream = newTCPclient.GetStream();

            SendLogMessage(string.Format("Connected, Waiting For Client Message : " + threadName, new object[0]));


            byte[] receivedPacket = null;

            bool stopThis = false;

            while (!stopThis && StopTCPserver == false)
            {
                bool timeOut;
                
                // A timeout of -1 is Timeout.Infinite, so the read waits for data, close or error.
                // timeOut is set only when the stream cannot be read.
                receivedPacket = ReceivePacket(newNetworkStream, -1, threadName, out timeOut);

                // Null means the peer closed, the read failed or the stream was unreadable, so the
                // connection ends.
                if (receivedPacket == null)
                {
                    stopThis = true;
                    continue;
                }

                stopThis = timeOut;

                if (stopThis == true)
                {
                    continue;
                }

                byte[] answerServer = null;
                // A null answer, from a request shorter than 11 bytes, sends nothing and keeps the
                // connection open.
                answerServer = GetServerAnswer(receivedPacket);

                if (answerServer != null)
                {
                    if (answerServer.Length != 0)
                    {
                        // A failed send ends this connection.
                        stopThis = !SendPacket(newNetworkStream, 1000, (byte[])answerServer, 0, answerServer.Length);
                    }
                }
            }
            // Reached whenever the loop ends, so the stream and client are closed whether the
            // client left, an error occurred or the server stopped.
            newNetworkStream.Close();
            newTCPclient.Close();
            SendLogMessage("Socket is Closed & Stopped Thread : " + threadName);
        }

        /// <summary>
        /// WriteTimeout is measured in milliseconds despite the parameter name, so the 1000 passed
        /// in means one second. Returns false on any exception or an unwritable stream; a null
        /// stream returns true without writing.
        /// </summary>
        private bool SendPacket(NetworkStream networkStream, int writeTimeoutMicroSeconds,
                                     byte[] buffer, int offset, int size)
        {
            try
            {
                if (networkStream != null)
                {

                    networkStream.WriteTimeout = writeTimeoutMicroSeconds;
                    if (networkStream.CanWrite)
                    {
                        networkStream.Write(buffer, offset, size);
                    }
                    else
                    {
                        SendLogMessage("SendPacketToServer, Timeout");
                        return false;
                    }
                }
            }
            catch (SocketException se)
            {
                SendLogMessage(string.Format("SendPacketToServer : SocketException : {0}", se.Message));

                return false;
            }
            catch (Exception ex)
            {
                SendLogMessage(string.Format("SendPacketToServer : Exception : {0}", ex.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes whatever one Read call delivers, up to 10240 bytes. Returns null on any exception
        /// or when Read returns 0, which signals that the peer closed the connection.
        /// </summary>
        private byte[] ReceivePacket(NetworkStream serverStream, int timeoutMilliSeconds, string threadName, out bool timeOutServerStream)
        {
            int retSize = 0;
            byte[] readbuffer = new byte[10240]; // 10K

            serverStream.ReadTimeout = timeoutMilliSeconds;
            timeOutServerStream = false;
            
            try
            {
                if (serverStream != null)
                {                    
                    if (serverStream.CanRead)
                        retSize = serverStream.Read(readbuffer, 0, readbuffer.Length);
                    else
                    {
                        timeOutServerStream = true;
                        return null;
                    }
                }
                else
                {
                    SendLogMessage(" serverStream is Null : " + threadName);

                }
            }
            catch (SocketException se)
            {
                SendLogMessage(string.Format("ReceivePacket : SocketException : {0} : "+ threadName, se.Message));

                return null;
            }
            catch (Exception ex)
            {
                SendLogMessage(string.Format("ReceivePacket : Exception : {0} : " + threadName, ex.Message));
                return null;
            }

            if (retSize <= 0)
            {
                SendLogMessage("ReceivePacket Length is Zero " + threadName);
                return null;
            }

            // Copies out only the bytes read, so the returned array's length is the frame length
            // the handlers check.
            byte[] retBuffer = new byte[retSize];     
            Array.Copy(readbuffer, retBuffer, retSize);
            return retBuffer;
        }

        /// <summary>
        /// Only stores the values, which take effect at the next StartServer when
        /// CommunicationMainThread reads the port; Trim throws if IPnumber is null.
        /// </summary>
        internal void SetIP(string IPnumber, int PortNumber)
        {   
            this.serverIPnumber = IPnumber.Trim();
            this.serverPortNumber = PortNumber;
            Thread.Sleep(50);
        }
        internal void SetIP(string IPnumber, string PortNumber)
        {
            this.serverIPnumber = IPnumber.Trim();
            // A port that does not parse leaves portNumberInt at 0.
            int.TryParse(PortNumber, out int portNumberInt);

            SetIP(IPnumber, portNumberInt);
        }
        private void SetIP(string portNumber)
        {
            SetIPAny(portNumber);
        }
        internal void SetIPAny(int port)
        {
            this.serverIPnumber = AnsewerAnyIP;
            SetIP(this.serverIPnumber, port);            
        }
        /// <summary>
        /// As with the string overload of SetIP, an unparsable port becomes 0.
        /// </summary>
        internal void SetIPAny(string PortNumber)
        {
            this.serverIPnumber = AnsewerAnyIP;
            int.TryParse(PortNumber, out int port);
            SetIP(this.serverIPnumber, port);
        }

        /// <summary>
        /// Raises DataReceived with the given bytes; a null message is dropped.
        /// </summary>
        private void SendReceivedMessage(byte[] msg)
        {
            if (msg == null) return;

            DataReceivedEventArgs e = new DataReceivedEventArgs();
            e.bytes = msg ;

            OnReceivedEventFire(e);
        }

        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public class DataReceivedEventArgs : EventArgs
        {
            public byte[] bytes { get; set; }
        }
        /// <summary>
        /// Copying the delegate to a local first keeps the null check and the call on the same
        /// handler list even if subscribers change on another thread.
        /// </summary>
        protected virtual void OnReceivedEventFire(DataReceivedEventArgs e)
        {
            EventHandler<DataReceivedEventArgs> handler = DataReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Log text goes out through LogMessageReceived on whichever thread logs, often a client
        /// thread; with no subscribers it is discarded.
        /// </summary>
        private void SendLogMessage(string msg)
        {
            if (msg == null) return;

            LogDataReceivedEventArgs e = new LogDataReceivedEventArgs();
            e.StringData = msg;

            OnLogMessageEvnetFire(e);
        }

        public event EventHandler<LogDataReceivedEventArgs> LogMessageReceived;
        public class LogDataReceivedEventArgs : EventArgs
        {
            public string StringData { get; set; }
        }
        protected virtual void OnLogMessageEvnetFire(LogDataReceivedEventArgs e)
        {
            EventHandler<LogDataReceivedEventArgs> handler = LogMessageReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Called after the table has been updated; handlers run on the client thread before the
        /// reply is sent.
        /// </summary>
        private void SendClientWriteEvent(ModbusDefines.FunctionCode functionCodeClient, int startAddressClient, int length)
        {
            ClientWriteEventArgs e = new ClientWriteEventArgs();

            e.ClientFunctionCode  = functionCodeClient;
            e.StartAddress = startAddressClient;
            e.Length = length;

            OnClientWriteEvnetFire(e);
        }

        /// <summary>
        /// Length varies by function. For a single coil it is the raw coil value and for a single
        /// register it is 2. For multiple coils it is the coil count, and for multiple registers it
        /// is the byte count.
        /// </summary>
        public event EventHandler<ClientWriteEventArgs> CleintWriteMessageReceived;
        public class ClientWriteEventArgs : EventArgs
        {
            public ModbusDefines.FunctionCode ClientFunctionCode { get; set; }
            public int StartAddress { get; set; }
            public int Length { get; set; }
        }

        protected virtual void OnClientWriteEvnetFire(ClientWriteEventArgs e)
        {
            EventHandler<ClientWriteEventArgs> handler = CleintWriteMessageReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// A struct, so List.Remove in GetNewThreadName finds entries by comparing both fields.
        /// </summary>
        private struct ThreadStruct
        {
            internal Thread thread;
            internal TcpClient tcpClient;
        }
        private class ThreadListManagement
        {
            private List<ThreadStruct> threadList = new List<ThreadStruct>();

            /// <summary>
            /// Each client is closed before its thread is aborted; the list itself is not cleared.
            /// </summary>
            internal void AbortAllThread()
            {
                foreach(var s in threadList)
                {
                    s.tcpClient.Close();
                    s.thread.Abort();
                }
            }

            /// <summary>
            /// The thread is named through GetNewThreadName before it is added, so the new entry is
            /// not yet counted in that name search.
            /// </summary>
            internal void AddNewThreadInList(Thread thread, TcpClient newClient)
            {   
                thread.Name = GetNewThreadName();
                ThreadStruct newStruct = new ThreadStruct();
                newStruct.thread = thread;
                newStruct.tcpClient = newClient;

                threadList.Add(newStruct);
            }

            /// <summary>
            /// First removes, closes and aborts every entry whose ThreadState is not exactly
            /// Background. It then picks THRn in one pass in list order, raising n whenever the
            /// current candidate matches. With names THR1, THR2 in that order the result is THR3;
            /// with an empty list it is THR1.
            /// </summary>
            internal string GetNewThreadName()
            {
                int listCount = threadList.Count;
                List<ThreadStruct> stopThreadList = new List<ThreadStruct>();
                foreach (ThreadStruct threadStruct in threadList)
                {
                    ThreadState ts = threadStruct.thread.ThreadState;

                    if (ts != ThreadState.Background)
                    {
                        stopThreadList.Add(threadStruct);
                    }
                }

                foreach (ThreadStruct stopThreadStruct in stopThreadList)
                {
                    threadList.Remove(stopThreadStruct);
                    stopThreadStruct.tcpClient.Close();
                    stopThreadStruct.thread.Abort();
                }
                int cnt = 1;
                string newName = "THR" + cnt.ToString();

                foreach (ThreadStruct currentThreadStruct in threadList)
                {
                    if (currentThreadStruct.thread.Name == newName)
                    {
                        cnt++;
                        newName = "THR" + cnt.ToString();
                    }

                }
                return newName;
            }
        }
        /// <summary>
        /// Returns quantity values from one table, with booleans as 0 or 1; Unknown and unmatched
        /// areas give zeros. There is no range check, so startAddress + quantity above 65536 throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal ushort[] ReadRangeValue(ModbusDefines.ModbusAreaEnum modBusMemoryArea, int startAddress, int quantity)
        {
            ushort[] retValues = new ushort[quantity];

            int retValuesIndex = 0;
            switch (modBusMemoryArea)
            { 
                case ModbusDefines.ModbusAreaEnum.Unknown:
                    return retValues;

                case ModbusDefines.ModbusAreaEnum.Coils:
                    // The left index is read before retValuesIndex++ on the right, so element k
                    // gets table[startAddress + k]. For example, start 10 and quantity 2 fill [0]
                    // from address 10 and [1] from address 11.
                    for (int x=startAddress; x< startAddress+ quantity; x++)
                        retValues[retValuesIndex] = (DO_Coils[startAddress+retValuesIndex++] ? (ushort)1 : (ushort)0);
                    return retValues;

                case ModbusDefines.ModbusAreaEnum.DiscreteInputs:
                    for (int x = startAddress; x < startAddress + quantity; x++)
                        retValues[retValuesIndex] = (DI_Contacts[startAddress + retValuesIndex++] ? (ushort)1 : (ushort)0);
                    return retValues;

                case ModbusDefines.ModbusAreaEnum.InputRegisters:
                    for (int x = startAddress; x < startAddress + quantity; x++)
                        retValues[retValuesIndex] = AI_Register[startAddress + retValuesIndex++];
                    return retValues;

                case ModbusDefines.ModbusAreaEnum.HoldingRegister:
                    for (int x = startAddress; x < startAddress + quantity; x++)
                        retValues[retValuesIndex] = AO_Register[startAddress + retValuesIndex++];

                    return retValues;

                default:                    
                    return retValues;
            }
        }

        internal ushort ReadValue(ModbusDefines.ModbusAreaEnum modBusMemoryArea, int startAddress)
        {
            ushort retValue = 0;

            // Addresses of 65536 and above read as 0; negative addresses are not checked.
            if (startAddress >= 65536) return retValue;

            switch (modBusMemoryArea)
            {
                case ModbusDefines.ModbusAreaEnum.Unknown:
                    return retValue;

                case ModbusDefines.ModbusAreaEnum.Coils:
                    retValue = (DO_Coils[startAddress] ? (ushort)1 : (ushort)0);
                    return retValue;

                case ModbusDefines.ModbusAreaEnum.DiscreteInputs:
                    retValue = (DI_Contacts[startAddress] ? (ushort)1 : (ushort)0);                    
                    return retValue;

                case ModbusDefines.ModbusAreaEnum.InputRegisters:
                    retValue = AI_Register[startAddress];
                    return retValue;

                case ModbusDefines.ModbusAreaEnum.HoldingRegister:
                    retValue = AO_Register[startAddress];
                    return retValue;

                default:
                    return retValue;
            }
        }
        /// <summary>
        /// BlockCopy counts bytes, so offset and length are doubled: start 10 with 3 values writes
        /// bytes 20 to 25, which are registers 10 to 12. A block where length plus start reaches
        /// 65536 is ignored.
        /// </summary>
        internal void WriteHoldingRegistrerRangeValue(ushort[] holdingResisterValues, int startAddress)
        {
            if (holdingResisterValues.Length + startAddress >= AO_Register.Length) return;

            Buffer.BlockCopy(holdingResisterValues, 0, AO_Register, startAddress * 2, holdingResisterValues.Length * 2);
        }

        internal void WriteValue(ModbusDefines.ModbusAreaEnum modBusMemoryArea, int address, ushort dataValue) 
        {
            // Addresses at or above maxAddress (65535) are ignored. For the bit tables any nonzero
            // value becomes true, and Unknown is ignored.
            if (address >= maxAddress) return;

            switch (modBusMemoryArea)
            {
                case ModbusDefines.ModbusAreaEnum.Coils:
                    DO_Coils[address] = (dataValue == 0) ? false : true;
                    break;

                case ModbusDefines.ModbusAreaEnum.DiscreteInputs:
                    DI_Contacts[address] = (dataValue == 0) ? false : true;
                    break;

                case ModbusDefines.ModbusAreaEnum.InputRegisters:
                    AI_Register[address] = dataValue;
                    break;

                case ModbusDefines.ModbusAreaEnum.HoldingRegister:
                    AO_Register[address] = dataValue;
                    break;
            }
        }

        /// <summary>
        /// Tables indexed directly by Modbus address, with coils and discrete inputs as bits and
        /// input and holding registers as 16-bit words. Client threads and the internal Read/Write
        /// helpers all access them.
        /// </summary>
        private bool[] DO_Coils = new bool[65536];
        private bool[] DI_Contacts = new bool[65536];
        private ushort[] AI_Register = new ushort[65536];
        private ushort[] AO_Register = new ushort[65536];

        /// <summary>
        /// Turns one raw frame into the full reply frame. Frames under 11 bytes (7-byte MBAP
        /// header, function code and the smallest data part) return null.
        /// </summary>
        public byte[] GetServerAnswer(byte[] receivedBuffer)
        {
            byte[] writePacketBuffer = null;
            if (receivedBuffer.Length < 7 + 1 + 1 + 2)
            {
                return null;
            }
            switch (receivedBuffer[7])
            {
                case (byte)ModbusDefines.FunctionCode.ReadCoils:
                    writePacketBuffer = ReadCoils(receivedBuffer);
                    break;

                case (byte)ModbusDefines.FunctionCode.ReadDiscreteInputs:
                    writePacketBuffer = ReadDiscreteInputs(receivedBuffer);
                    break;

                case (byte)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters:
                    writePacketBuffer = ReadMultipleHoldingRegisters(receivedBuffer);
                    break;

                case (byte)ModbusDefines.FunctionCode.ReadInputRegisters:
                    writePacketBuffer = ReadInputRegisters(receivedBuffer);
                    break;

                case (byte)ModbusDefines.FunctionCode.WriteSingleCoil:
                    writePacketBuffer = WriteSingleCoil(receivedBuffer);
                    break;

                case (byte)ModbusDefines.FunctionCode.WriteSingleHoldingRegister:
                    writePacketBuffer = WriteSingleHoldingRegister(receivedBuffer);
                    break;

                case (byte)ModbusDefines.FunctionCode.WriteMultipleCoils:
                    writePacketBuffer = WriteMultipleCoils(receivedBuffer);
                    break;

                case (byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters:
                    writePacketBuffer = WriteMultipleHoldingRegisters(receivedBuffer);
                    break;

                default:
                    // receivedBuffer[7] is the requested code, which the exception echoes with its
                    // high bit set.
                    writePacketBuffer = Get_mb_excep_rsp_pdu(receivedBuffer[7], ModbusDefines.ExceptionCode.IllegalFunction01);
                    break;
            }
            // An exception PDU goes out behind the request's MBAP header, like every other reply.
            if (writePacketBuffer != null && writePacketBuffer.Length == 2)
            {
                byte[] pdu = writePacketBuffer;
                writePacketBuffer = new byte[MBAPbyteSize + pdu.Length];
                MakeMBAP_Header(ref writePacketBuffer, receivedBuffer, UnitIdByteSize + pdu.Length);
                Array.Copy(pdu, 0, writePacketBuffer, MBAPbyteSize, pdu.Length);
            }
            return writePacketBuffer;
        }

        /// <summary>
        /// Accepts only frames of exactly 12 bytes. Start and quantity are big-endian pairs at
        /// offsets 8-9 and 10-11, so they are never negative, and quantity must be 1 to 2000.
        /// </summary>
        public byte[] ReadCoils(byte[] CommBuf)
        {
            if (CommBuf.Length != 12)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.ReadCoils, ModbusDefines.ExceptionCode.IllegalFunction01);
            }

            int nStartAddr = CommBuf[8] * 256 + CommBuf[9];
            int nCoilQuantity = CommBuf[10] * 256 + CommBuf[11];
            if (nCoilQuantity < 1 || nCoilQuantity > 2000)
            {
                return Get_mb_excep_rsp_pdu(CommBuf[7], ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            if (nStartAddr < 0)
            {
                return Get_mb_excep_rsp_pdu(CommBuf[7], ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }
            // Bytes needed for the bits, rounded up: 10 coils give (10 - 1) / 8 + 1 = 2.
            int byteCount = (nCoilQuantity - 1) / 8 + 1;
            byte[] sendBuffer = new byte[MBAPbyteSize + FunctionCodeByteSize + ByteCountByteSize + byteCount];
            int nMBAP_length = UnitIdByteSize + FunctionCodeByteSize + ByteCountByteSize + byteCount;

            MakeMBAP_Header(ref sendBuffer, CommBuf, nMBAP_length);
            sendBuffer[7] = (byte)ModbusDefines.FunctionCode.ReadCoils;
            sendBuffer[8] = (byte)byteCount;

            BitArray outputValue = new BitArray(nCoilQuantity);
            // The block's last address must not exceed 65535: start 65530 with quantity 6 passes,
            // while quantity 7 fails.
            if (nStartAddr >= 0 && nStartAddr + nCoilQuantity - 1 <= maxAddress)
            {
                int j = 0;
                for (int x = nStartAddr; x < nStartAddr + nCoilQuantity; x++)
                {
                    outputValue[j] = DO_Coils[x];
                    j++;
                }
            }
            else
            {
                return Get_mb_excep_rsp_pdu(sendBuffer[7], ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }


            // BitArray.CopyTo packs the first coil into the lowest bit of byte 9, as Modbus
            // expects: coils true, false, true give 0x05.
            outputValue.CopyTo(sendBuffer, MBAPbyteSize + FunctionCodeByteSize + ByteCountByteSize);

            return sendBuffer;
        }
        

        /// <summary>
        /// Same frame rules as ReadCoils, reading the discrete input table.
        /// </summary>
        private byte[] ReadDiscreteInputs(byte[] CommBuf)
        {
            if (CommBuf.Length != 12)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.ReadDiscreteInputs, ModbusDefines.ExceptionCode.IllegalFunction01);
            }

            int nStartAddr = CommBuf[8] * 256 + CommBuf[9];
            int nCoilQuantity = CommBuf[10] * 256 + CommBuf[11];
            // Computed as a double and truncated by the byte casts below. 10 inputs give 9 / 8 + 1
            // = 2.125, used as 2, and 2000 give 250.875, used as 250.
            double byteCount = (double)(nCoilQuantity - 1) / (double)8 + 1;
            if (nCoilQuantity < 1 || nCoilQuantity > 2000)
            {
                return Get_mb_excep_rsp_pdu(CommBuf[7], ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            if (byteCount < 1)
            {
                return Get_mb_excep_rsp_pdu(CommBuf[7], ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            byte[] sendBuffer = new byte[MBAPbyteSize + FunctionCodeByteSize + ByteCountByteSize + (byte)byteCount];
            // The buffer is already allocated; this check only decides whether it is sent.
            if (nStartAddr < 0 || nStartAddr + nCoilQuantity - 1 > maxAddress)
            {
                return Get_mb_excep_rsp_pdu(CommBuf[7], ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }
            int nMBAP_length = 3 + (nCoilQuantity - 1) / 8 + 1;
            nMBAP_length = UnitIdByteSize + FunctionCodeByteSize + ByteCountByteSize + (byte)byteCount;
            MakeMBAP_Header(ref sendBuffer, CommBuf, nMBAP_length);
            sendBuffer[7] = (byte)ModbusDefines.FunctionCode.ReadDiscreteInputs;
            sendBuffer[8] = (byte)byteCount;

            BitArray outputValue = new BitArray(nCoilQuantity);
            int offset;
            int j = 0;
            for (offset = nStartAddr; offset < nStartAddr + nCoilQuantity; offset++)
            {
                outputValue[j] = DI_Contacts[offset];
                j++;
            }
            outputValue.CopyTo(sendBuffer, 9);
            return sendBuffer;
        }


        /// <summary>
        /// Quantity must be 1 to 125 registers. The address check rejects start + quantity above
        /// 65535, so a block here may not end at address 65535.
        /// </summary>
        private byte[] ReadMultipleHoldingRegisters(byte[] CommBuf)
        {
            if (CommBuf.Length != 12)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, ModbusDefines.ExceptionCode.IllegalFunction01);
            }

            int nStartAddr = CommBuf[8] * 256 + CommBuf[9];
            int nRegQuantity = CommBuf[10] * 256 + CommBuf[11];
            if (nRegQuantity < 1 || nRegQuantity > 125)
            {
                return Get_mb_excep_rsp_pdu(CommBuf[7], ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            if (nStartAddr < 0 || nStartAddr + nRegQuantity > maxAddress)
            {
                return Get_mb_excep_rsp_pdu(CommBuf[7], ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }
            byte[] sendBuffer = new byte[MBAPbyteSize + FunctionCodeByteSize + ByteCountByteSize + 2 * nRegQuantity];
            int nMBAP_length = UnitIdByteSize + FunctionCodeByteSize + ByteCountByteSize + 2 * nRegQuantity;

            MakeMBAP_Header(ref sendBuffer, CommBuf, nMBAP_length);
            sendBuffer[7] = (byte)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters;
            // Two bytes per register, at most 250, so the count fits in one byte.
            sendBuffer[8] = (byte)(nRegQuantity * 2);

            byte[] sendTemp;
            byte[] responseData = new byte[nRegQuantity * 2];
            int j = 0;
            int offset;
            for (offset = nStartAddr; offset < nStartAddr + nRegQuantity; offset++)
            {
                // On a little-endian host BitConverter gives the low byte first, so taking [1]
                // then [0] sends each register big-endian: 0x1234 goes out as 0x12, 0x34.
                sendTemp = BitConverter.GetBytes(AO_Register[offset]);
                
                responseData[j] = sendTemp[1];
                responseData[j + 1] = sendTemp[0];
                j += 2;
            }
            responseData.CopyTo(sendBuffer, 9);
            return sendBuffer;
        }

        /// <summary>
        /// Frames of 12 bytes or more are accepted, and any extra bytes are ignored.
        /// </summary>
        private byte[] ReadInputRegisters(byte[] CommBuf)
        {
            if (CommBuf.Length < 12)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.ReadInputRegisters, ModbusDefines.ExceptionCode.IllegalFunction01);
            }

            int nStartAddr = CommBuf[8] * 256 + CommBuf[9];
            int nRegQuantity = CommBuf[10] * 256 + CommBuf[11];
            // The reply buffer and header are built before the quantity is validated, and only the
            // returns below decide what is sent. Header length 3 + 2 * quantity covers the unit
            // id, function code, byte count and data.
            byte[] sendBuffer = new byte[MBAPbyteSize + FunctionCodeByteSize + ByteCountByteSize + 2 * nRegQuantity];
            int nMBAP_length = 3 + 2 * nRegQuantity;
            MakeMBAP_Header(ref sendBuffer, CommBuf, nMBAP_length);
            sendBuffer[7] = (byte)ModbusDefines.FunctionCode.ReadInputRegisters;
            // Here an out-of-range quantity answers IllegalDataAddress rather than
            // IllegalDataValue.
            if (nRegQuantity < 1 || nRegQuantity > 125)
            {
                return Get_mb_excep_rsp_pdu(CommBuf[7], ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }
            if (nStartAddr < 0 || nStartAddr + nRegQuantity - 1 > maxAddress)
            {
                return Get_mb_excep_rsp_pdu(sendBuffer[7], ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }
            sendBuffer[8] = (byte)(nRegQuantity * 2);

            byte[] responseData = new byte[nRegQuantity * 2];

            if (nRegQuantity < 1 || nRegQuantity > 125)
            {
                return Get_mb_excep_rsp_pdu(sendBuffer[7], ModbusDefines.ExceptionCode.IllegalDataValue03);
            }

            int j = 0;
            int offset;
            byte[] sendTemp;
            for (offset = nStartAddr; offset < nStartAddr + nRegQuantity; offset++)
            {
                sendTemp = System.BitConverter.GetBytes(AI_Register[offset]);

                responseData[j] = sendTemp[1];
                responseData[j + 1] = sendTemp[0];
                j += 2;
            }
            responseData.CopyTo(sendBuffer, 9);
            return sendBuffer;
        }

        /// <summary>
        /// Expects exactly 12 bytes, and the value at offsets 10-11 must be 0xFF00 (on) or 0x0000
        /// (off). Any other value gets IllegalDataValue, and the reply echoes the request.
        /// </summary>
        private byte[] WriteSingleCoil(byte[] CommBuf)
        {
            if (CommBuf.Length != 12)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteSingleCoil, ModbusDefines.ExceptionCode.IllegalFunction01);
            }
            if ((CommBuf[10] != 0xFF || CommBuf[11] != 0) && (CommBuf[10] != 0 || CommBuf[11] != 0))
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteSingleCoil, ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            int nWriteCnt = CommBuf[8] * 256 + CommBuf[9];
            if (nWriteCnt < 0 || nWriteCnt > maxAddress)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteSingleCoil, ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }

            int dataCoils = CommBuf[10] * 256 + CommBuf[11];

            byte[] sendBuffer = new byte[CommBuf.Length];
            // Length 6 covers the unit id, function code, 2-byte address and 2-byte value.
            int nMBAP_length = 6;
            MakeMBAP_Header(ref sendBuffer, CommBuf, nMBAP_length);
            sendBuffer[7] = (byte)ModbusDefines.FunctionCode.WriteSingleCoil;
            sendBuffer[8] = CommBuf[8];
            sendBuffer[9] = CommBuf[9];
            sendBuffer[10] = CommBuf[10];
            sendBuffer[11] = CommBuf[11];


            // Write Coil Value
            if (sendBuffer[10] == 0xFF && sendBuffer[11] == 0)
                DO_Coils[nWriteCnt] = true;
            else if (sendBuffer[10] == 0 && sendBuffer[11] == 0)
                DO_Coils[nWriteCnt] = false;

            // The event Length carries the raw coil value, 65280 for on or 0 for off.
            SendClientWriteEvent(ModbusDefines.FunctionCode.WriteSingleCoil, nWriteCnt, dataCoils);

            return sendBuffer;
        }

        /// <summary>
        /// Stores the big-endian value from offsets 10-11 at the address from offsets 8-9 and
        /// echoes both in a 12-byte reply.
        /// </summary>
        private byte[] WriteSingleHoldingRegister(byte[] CommBuf)
        {
            if (CommBuf.Length < 12)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteSingleHoldingRegister, ModbusDefines.ExceptionCode.IllegalFunction01);
            }

            int nWriteCnt = CommBuf[8] * 256 + CommBuf[9];
            int nWriteValue = CommBuf[10] * 256 + CommBuf[11];

            // Both fields are built from two bytes, so each lies in 0..65535.
            if (nWriteValue < 0 || nWriteValue > maxAddress)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteSingleHoldingRegister, ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }

            int Reg_cnt = 2;

            byte[] sendBuffer = new byte[Reg_cnt * 2 + MBAPbyteSize + FunctionCodeByteSize];
            int nMBAP_length = UnitIdByteSize + FunctionCodeByteSize + Reg_cnt * 2;    // 1 : Function Code, Reg_cnt*2 : Reference Number(2) + Reg value
            MakeMBAP_Header(ref sendBuffer, CommBuf, nMBAP_length);
            sendBuffer[7] = (byte)ModbusDefines.FunctionCode.WriteSingleHoldingRegister;
            sendBuffer[8] = CommBuf[8];
            sendBuffer[9] = CommBuf[9];
            sendBuffer[10] = CommBuf[10];
            sendBuffer[11] = CommBuf[11]; //Reg_value

            // Dataset to Holding Register
            AO_Register[nWriteCnt] = (ushort)(CommBuf[10] * 256 + CommBuf[11]);

            {
                SendClientWriteEvent(ModbusDefines.FunctionCode.WriteSingleHoldingRegister, nWriteCnt, Reg_cnt);
            }
            return sendBuffer;
        }

        /// <summary>
        /// The request holds the start at 8-9, the quantity at 10-11 (up to 0x07B0, 1968), the byte
        /// count at 12 and packed coil bits from 13. The 12-byte reply echoes start and quantity.
        /// </summary>
        private byte[] WriteMultipleCoils(byte[] CommBuf)
        {
            if (CommBuf.Length < 14)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleCoils, ModbusDefines.ExceptionCode.IllegalFunction01);
            }

            int nStartRef = CommBuf[8] * 256 + CommBuf[9];
            int nCoilQuantity = CommBuf[10] * 256 + CommBuf[11];
            if (nCoilQuantity < 0 || nCoilQuantity > 0x07B0)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleCoils, ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            if (nStartRef < 0 || nStartRef + nCoilQuantity - 1 > maxAddress)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleCoils, ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }

            int byteCnt;
            // Integer division truncates toward zero, so 0 coils still give a byte count of 1, and
            // 17 coils give 16 / 8 + 1 = 3.
            byteCnt = (nCoilQuantity - 1) / 8 + 1;
            int byteCntTest;
            byteCntTest = CommBuf[12];
            if (byteCnt != byteCntTest)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleCoils, ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            // Keeps the reads from offset 13 below inside a frame shorter than its declared byte
            // count.
            if (CommBuf.Length < 13 + byteCntTest)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleCoils, ModbusDefines.ExceptionCode.IllegalDataValue03);
            }

            byte[] sendBuffer = new byte[12];
            int nMBAP_length = UnitIdByteSize + FunctionCodeByteSize + 4;
            MakeMBAP_Header(ref sendBuffer, CommBuf, nMBAP_length);
            sendBuffer[7] = (byte)ModbusDefines.FunctionCode.WriteMultipleCoils;
            sendBuffer[8] = CommBuf[8];
            sendBuffer[9] = CommBuf[9];

            sendBuffer[10] = CommBuf[10];
            sendBuffer[11] = CommBuf[11];

            BitArray inputValue = new BitArray(nCoilQuantity);
            int curCoilPos = 0;
            for (int i = 0; i < byteCntTest; i++)
            {
                byte nGetByte = CommBuf[13 + i];
                for (int j = 0; j <= 7; j++)
                {
                    if (curCoilPos < nCoilQuantity)
                    {
                        // Bit j of each byte is the next coil, least significant bit first: byte
                        // 0x05 with 3 coils yields true, false, true.
                        inputValue[curCoilPos] = ((1 << j & nGetByte) != 0);
                        curCoilPos++;
                    }
                }
            }

            // Written only after every check has passed, so a rejected frame leaves the coil table
            // unchanged.
            for (int i = 0; i < nCoilQuantity; i++)
            {
                DO_Coils[i + nStartRef] = inputValue[i];
            }

            SendClientWriteEvent(ModbusDefines.FunctionCode.WriteMultipleCoils, nStartRef, nCoilQuantity);
            return sendBuffer;
        }

        /// <summary>
        /// The request holds the start at 8-9, the register count at 10-11 (up to 0x007B, 123) and
        /// a byte count at 12 that must be twice the count. Big-endian values follow from offset
        /// 13.
        /// </summary>
        private byte[] WriteMultipleHoldingRegisters(byte[] CommBuf)
        {
            if (CommBuf.Length < 15)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, ModbusDefines.ExceptionCode.IllegalFunction01);
            }

            int nStartRef = CommBuf[8] * 256 + CommBuf[9];
            int nOutputQuantity = CommBuf[10] * 256 + CommBuf[11];
            if (nOutputQuantity < 0 || nOutputQuantity > 0x007B)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            if (nStartRef < 0 && nStartRef + nOutputQuantity - 1 > maxAddress)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }
            int byteCnt;
            byteCnt = CommBuf[12];
            if (byteCnt != nOutputQuantity * 2)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, ModbusDefines.ExceptionCode.IllegalDataValue03);
            }
            if (CommBuf.Length < 13 + byteCnt)
            {
                return Get_mb_excep_rsp_pdu((byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, ModbusDefines.ExceptionCode.IllegalDataValue03);
            }

            byte[] sendBuffer = new byte[12];
            int nMBAP_length = UnitIdByteSize + FunctionCodeByteSize + 4;
            MakeMBAP_Header(ref sendBuffer, CommBuf, nMBAP_length);
            sendBuffer[7] = (byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters;
            sendBuffer[8] = CommBuf[8];
            sendBuffer[9] = CommBuf[9];

            sendBuffer[10] = CommBuf[10];
            sendBuffer[11] = CommBuf[11];
            // This range check guards the writes: start 65534 with 2 registers passes, while 3
            // registers answer IllegalDataAddress.
            if (nStartRef >= 0 && nStartRef + nOutputQuantity - 1 <= maxAddress)
            {
                for (int i = 0; i < nOutputQuantity; i++)
                {
                    AO_Register[nStartRef + i] = (ushort)(CommBuf[13 + 2 * i] * 256 + CommBuf[13 + 2 * i + 1]);
                }
            }
            else
            {
                return Get_mb_excep_rsp_pdu((byte)sendBuffer[7], ModbusDefines.ExceptionCode.IllegalDataAddress02);
            }

            // Length here is the byte count, e.g. 6 for three registers.
            SendClientWriteEvent(ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, nStartRef, byteCnt);
            return sendBuffer;
        }

        /// <summary>
        /// Copies the transaction id and unit id from the request so the client can match the
        /// reply, and zeros the protocol id. MBAP_Length is written big-endian and counts the unit
        /// id and everything after it, so 6 becomes 0x00, 0x06.
        /// </summary>
        private void MakeMBAP_Header(ref byte[] Frame, byte[] commbuf, int MBAP_Length)
        {
            Frame[0] = commbuf[0];   // mb_ll(transactionIdentifier)
            Frame[1] = commbuf[1];   // mb_uu(transactionIdentifier) 
            Frame[2] = (byte)(0);   // protocolIdentifier = 0 
            Frame[3] = (byte)(0);   // protocolIdentifier = 0
            Frame[4] = (byte)(MBAP_Length / 256);
            Frame[5] = (byte)(MBAP_Length % 256);
            Frame[6] = commbuf[6];
        }
        /// <summary>
        /// The exception PDU is the function code with its high bit set, then the exception code,
        /// so read holding registers 0x03 becomes 0x83. GetServerAnswer recognizes these by their
        /// length of 2.
        /// </summary>
        private byte[] Get_mb_excep_rsp_pdu(byte functionCode, ModbusDefines.ExceptionCode exceptionCode)
        {
            byte[] buffer = new byte[2];
            buffer[0] = (byte)(functionCode + 128);
            buffer[1] = (byte)exceptionCode;

            return buffer;
        }
    }
}
