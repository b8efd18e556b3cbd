/*
 * Implements a Modbus TCP client. It opens a TcpClient to a configured host and port, builds
 * request frames from a 7-byte MBAP header followed by the function PDU, sends each frame and
 * checks the reply before decoding coils, inputs or registers. Connecting, changing the host and
 * shutting down are serialized by one semaphore, while the request methods read the shared
 * tcpClient and clientStream fields without holding it. Every request method stamps the current
 * TransactionID into the header and advances it only after the reply passes every check. Failures
 * come back as a text message, with a null or default value where the method also returns data; an
 * empty message means success.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;


namespace LibModbusTCPclient
{
    /// <summary>
    /// Holds a single connection at a time, so each frame must be sent and answered before the next
    /// one goes out on the shared stream and receive buffer.
    /// </summary>
    public class ModbusTCPclientLibrary
    {

        /// <summary>
        /// Host and port are replaced by SetIP and read by ConnectAsync. An empty or whitespace
        /// host makes ConnectAsync return without connecting.
        /// </summary>
        private string hostName= "127.0.0.1";
        private int hostPortNumber = 502;
        /// <summary>
        /// Starts as an unconnected client. StopClient sets it to null, and ConnectAsync swaps it
        /// for a new client only after that client has connected.
        /// </summary>
        private TcpClient tcpClient = new TcpClient();
        private NetworkStream? clientStream = null;
        private const int ReceiveBufferMaxSize = 10000; // 10000 bytes
        /// <summary>
        /// One buffer is shared by every request. The request methods copy the bytes out before
        /// returning so that a later read cannot overwrite a result the caller still holds.
        /// </summary>
        private byte[] receiveBuffer = new byte[ReceiveBufferMaxSize];
        private ushort TransactionID = 0; // 16 bits as in the MBAP header: 65535 + 1 wraps to 0
        private const int MBAPsize = 7;
        private const int ErrorResponseSize = MBAPsize + 2; // 9bytes (7bytes for MBAP + 2bytes for error response)

        // 연결/요청 타임아웃 (ms)
        public int ConnectTimeoutMs { get; set; } = 5000;
        /// <summary>
        /// Used in two ways. It is the cancellation deadline for each asynchronous write-plus-read,
        /// read at call time. It is also copied into the socket send and receive timeouts, which
        /// govern the blocking path, but only when ConnectAsync succeeds, so a later change reaches
        /// the blocking path only after a reconnect.
        /// </summary>
        public int RequestTimeoutMs { get; set; } = 5000;

        // 선택적으로 특정 로컬 IP로 바인딩(로컬호스트/루프백 등)
        public string? LocalBindIp { get; set; } = null;

        // 내부 상태 보호용(단순화된 락)
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1,1);

        /// <summary>
        /// The constructor does not wait for the connection: SetIP runs as async void, so IsRunning
        /// can still be false right after construction.
        /// </summary>
        public ModbusTCPclientLibrary(string IPnumber, int PortNumber)
        {
            SetIP(IPnumber, PortNumber);
        }

        /// <summary>
        /// Port text is parsed by the string overload of SetIP; text that does not parse becomes
        /// port 0.
        /// </summary>
        public ModbusTCPclientLibrary(string IPnumber, string PortNumber)
        {
            SetIP(IPnumber, PortNumber);
        }

        /// <summary>
        /// Both the client and the stream are null-checked because StopClient may already have set
        /// the client to null.
        /// </summary>
        ~ModbusTCPclientLibrary()
        {
            tcpClient?.Close();
            clientStream?.Close();
        }


        /// <summary>
        /// Takes the lock only while it updates host and port and closes the old stream. It then
        /// releases the lock before calling ConnectAsync, because that method waits on the same
        /// SemaphoreSlim(1,1), which is not reentrant. A null IPnumber becomes an empty host, so
        /// the connect that follows returns at once.
        /// </summary>
        internal async void SetIP(string IPnumber, int PortNumber)
        {
            // 기존 원격 연결 해제 후 새 호스트/포트 적용
            await _connectLock.WaitAsync().ConfigureAwait(false);
            try
            {
                hostName = IPnumber?.Trim() ?? string.Empty;
                hostPortNumber = PortNumber;
                clientStream?.Close();
                // tcpClient는 여기서 닫지 않음. ConnectAsync에서 새 클라이언트를 준비한 뒤 교체합니다.
            }
            finally
            {
                // Released in finally, so the lock is freed even if closing the stream throws.
                _connectLock.Release();
            }

            // 새로운 원격에 연결 시도 (비동기)
            await ConnectAsync().ConfigureAwait(false);

        }

        /// <summary>
        /// A failed TryParse leaves tryParseTmp at 0. For example "502a" is passed on as port 0
        /// rather than raising an error.
        /// </summary>
        internal void SetIP(string IPnumber, string PortNumber)
        {
            int tryParseTmp = 0;
            int.TryParse(PortNumber, out tryParseTmp);
            SetIP(IPnumber, tryParseTmp);
        }

        // 원격 연결을 비동기로 시도. 타임아웃, 로컬 바인드, clientStream 초기화 포함.
        internal async System.Threading.Tasks.Task ConnectAsync()
        {
            // Held for the whole attempt, so SetIP, StopClient and another ConnectAsync wait until
            // this attempt has either replaced the client or given up.
            await _connectLock.WaitAsync().ConfigureAwait(false);
            TcpClient? newClient = null;
            try
            {
                // Returning inside the try still runs the finally, which releases the lock.
                if (string.IsNullOrWhiteSpace(hostName)) return; // 연결할 대상 없음
                // An existing live connection is kept as is. The method only dials when IsRunning
                // reports false.
                if (IsRunning()) return; // 이미 있으면 재시도 안 함

                // 기존 스트림만 닫음 (tcpClient는 성공적으로 연결되면 교체)
                clientStream?.Close();

                // The new client is built separately so that a failed or timed-out attempt leaves
                // the current tcpClient in place.
                newClient = new TcpClient();

                // 로컬 바인드가 있으면 적용
                if (!string.IsNullOrWhiteSpace(LocalBindIp))
                {
                    // IPAddress.Parse throws on text that is not an address; the catch below
                    // handles it, and the finally closes newClient.
                    IPAddress bindAddress = IPAddress.Parse(LocalBindIp);
                    // Port 0 in the local endpoint lets the operating system choose the outgoing
                    // port while the source address is fixed.
                    newClient.Client.Bind(new IPEndPoint(bindAddress, 0));
                }


                // Started before the timer so that both tasks race from the same moment.
                var connectTask = newClient.ConnectAsync(hostName, hostPortNumber);
                var timeoutMs = ConnectTimeoutMs;
                // A ConnectTimeoutMs of zero or less skips the race, so the await below waits as
                // long as the connect itself takes.
                if (timeoutMs > 0)
                {
                    var timeoutTask = Task.Delay(timeoutMs);
                    var completed = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
                    // WhenAny returning the delay task means 5000 ms passed first with the default
                    // setting. The pending connect is abandoned by closing its client.
                    if (completed != connectTask)
                    {
                        // 타임아웃 -> 새 클라이언트 정리 (stale client 방지)
                        try { newClient.Close(); } catch { }
                        // The finally still runs after this return and closes newClient a second
                        // time inside try/catch, which is harmless.
                        return;
                    }
                }

                // 연결 성공(혹은 즉시 예외)
                await connectTask.ConfigureAwait(false);

                // 성공하면 기존 tcpClient 대체
                tcpClient?.Close();
                // The old client is closed only after the new one is connected, so a failed
                // reconnect never leaves the instance without a client object.
                tcpClient = newClient;

                // 타임아웃 설정
                try
                {
                    // A value of zero or less leaves the socket timeouts at their defaults, so
                    // blocking reads can wait indefinitely.
                    if (RequestTimeoutMs > 0)
                    {
                        tcpClient.ReceiveTimeout = RequestTimeoutMs;
                        // These socket timeouts are what end a blocking Read or Write in
                        // RequestModbusData. The async path relies on its cancellation token
                        // instead.
                        tcpClient.SendTimeout = RequestTimeoutMs;
                    }
                }
                catch { }

                // 데이터 스트림 준비
                clientStream = tcpClient.GetStream();

                // 성공했으니 local 변수 newClient는 소유권을 tcpClient로 옮겼으므로 null 처리
                newClient = null;
            }
            catch
            {
                // 연결실패 시 스트림만 닫음 (tcpClient는 유지해서 이후 재시도 가능)
                clientStream?.Close();
            }
            finally
            {
                // newClient는 성공했으면 null, 실패/취소면 여기서 닫음
                try { newClient?.Close(); } catch { }
                // Every exit path reaches this release, including the early returns for an empty
                // host or a live connection.
                _connectLock.Release();
            }
        }

        /// <summary>
        /// Reports the state the socket saw at its last operation. A peer that vanished silently
        /// can still read as connected until a send or receive fails.
        /// </summary>
        internal bool IsRunning()
        {
            if(tcpClient != null)
            {
                // Client can be null after the TcpClient has been disposed, so it is tested before
                // Connected.
                if ((tcpClient.Client != null) && tcpClient.Connected)
                    return true;
                else 
                    return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// After StopClient has set tcpClient to null, this puts back an unconnected client. The
        /// connection check that follows then returns null instead of dereferencing null.
        /// </summary>
        private void CheckTcpClientNUllAndMakeNewTcpClient()
        {
            if(tcpClient == null) {
                tcpClient = new TcpClient();
            }
        }

        /// <summary>
        /// Uses a blocking Wait, so a call made while ConnectAsync holds the lock blocks until that
        /// attempt finishes. Afterwards requests return null until ConnectAsync succeeds again.
        /// </summary>
        internal void StopClient()
        {
            // 대기: 연결/요청 중일 수 있으므로 락 획득 후 닫기
            _connectLock.Wait();
            try
            {
                try { clientStream?.Close(); } catch { }
                // Clearing the field makes IsRunning report false and lets the request methods
                // detect the missing stream.
                clientStream = null;

                try { tcpClient?.Close(); } catch { }
                tcpClient = null;
            }
            finally
            {
                _connectLock.Release();
            }
        }

        /// <summary>
        /// Sends one frame and performs a single ReadAsync. It returns the bytes that read
        /// produced, or null when there is no connection, no stream, a write or read failure, a
        /// timeout, or zero bytes. Callers decide whether the length fits the expected reply.
        /// </summary>
        internal async System.Threading.Tasks.Task<byte[]?> RequestModbusDataAsync(byte[] requestByteArray)
        {

            CheckTcpClientNUllAndMakeNewTcpClient();


            // Local copies keep the references fixed for this call even if StopClient or
            // ConnectAsync replaces the fields meanwhile.
            var localTcpClient = tcpClient;
            if (localTcpClient == null || localTcpClient.Client == null || !localTcpClient.Connected)
            {
                // 비연결 상태: 반환은 null(호출자 처리)
                return null;
            }

            var localClientStream = clientStream;
            if (localClientStream == null) return null;


            int timeoutMs = RequestTimeoutMs;
            CancellationTokenSource? timeoutCts = null;
            CancellationToken token = CancellationToken.None;
            if (timeoutMs > 0)
            {
                // One token source covers both the write and the read, so their combined time is
                // bounded. With 5000 ms, a write that takes 1 s leaves 4 s for the read.
                timeoutCts = new CancellationTokenSource(timeoutMs);
                token = timeoutCts.Token;
            }

            // Write - 타임아웃 발생 시 StopClient() 호출하여 닫음
            try
            {
                await localClientStream.WriteAsync(requestByteArray, 0, requestByteArray.Length, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A timeout closes the whole connection, because a late reply would otherwise be
                // read as the answer to the next request.
                try { StopClient(); } catch { }
                return null;
            }
            catch
            {
                return null;
            }

            int numbrOfReceivedbytes = 0;
            try
            {
                // Reads at most ReceiveBufferMaxSize bytes in one call. A reply split across
                // several TCP segments arrives shorter than expected, and the caller's length
                // check then fails.
                numbrOfReceivedbytes = await localClientStream.ReadAsync(receiveBuffer, 0, receiveBuffer.Length, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { StopClient(); } catch { }
                numbrOfReceivedbytes = 0;
                return null;
            }
            catch
            {
                // 안전하게 종료
                numbrOfReceivedbytes = 0;
                return null;
            }
            finally
            {
                // Disposed after the read has finished, since both operations used its token.
                try { timeoutCts?.Dispose(); } catch { }
            }

            // A read of zero bytes means the peer closed the connection.
            if (numbrOfReceivedbytes <= 0) return null;

            var receivedByteArray = new byte[numbrOfReceivedbytes];
            // Copied out of the shared receiveBuffer so the result stays valid after the next
            // request reuses that buffer.
            Buffer.BlockCopy(receiveBuffer, 0, receivedByteArray, 0, numbrOfReceivedbytes);
            return receivedByteArray;

        }

        /// <summary>
        /// Blocking version of the same exchange. It depends on the socket timeouts set in
        /// ConnectAsync, and when a read times out it only returns null, leaving the connection
        /// open.
        /// </summary>
        internal byte[]? RequestModbusData(byte[] requestByteArray)
        {

            CheckTcpClientNUllAndMakeNewTcpClient();


            var localTcpClient = tcpClient;
            if (localTcpClient == null || localTcpClient.Client == null || !localTcpClient.Connected)
            {
                // 비연결 상태: 반환은 null(호출자 처리)
                return null;
            }

            var localClientStream = clientStream;
            if (localClientStream == null) return null;

            // Write
            try
            {
                // Errors from a closed or reset stream are caught and turned into a null result.
                localClientStream.Write(requestByteArray, 0, requestByteArray.Length);
            }
            catch
            {
                return null;
            }

            int numbrOfReceivedbytes = 0;
            try
            {
                numbrOfReceivedbytes = localClientStream.Read(receiveBuffer, 0, receiveBuffer.Length);
            }
            catch
            {
                // 안전하게 종료
                numbrOfReceivedbytes = 0;
            }

            // Covers both a peer close (0 bytes) and a caught read error, which reset the count to
            // 0.
            if (numbrOfReceivedbytes <= 0) return null;

            var receivedByteArray = new byte[numbrOfReceivedbytes];
            Buffer.BlockCopy(receiveBuffer, 0, receivedByteArray, 0, numbrOfReceivedbytes);
            return receivedByteArray;

        }

        /// <summary>
        /// Wraps the bytes in event arguments and raises DataReceived. A null message is dropped
        /// without raising anything.
        /// </summary>
        private void SendReceivedMessage(byte[] msg)
        {
            if (msg == null) return;
            var e = new DataReceivedEventArgs();
            e.bytes = msg;
            OnReceivedEventFire(e);
        }

        public class DataReceivedEventArgs : EventArgs
        {
            public byte[] bytes { get; set; }

            public DataReceivedEventArgs()
            {
                
            }
        }

        protected virtual void OnReceivedEventFire(DataReceivedEventArgs e)
        {
            // Copying the delegate first means a subscriber that leaves between the null test and
            // the call cannot cause a null invocation.
            EventHandler<DataReceivedEventArgs>? handler = DataReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        /// <summary>
        /// Raised with the bytes passed to SendReceivedMessage. Handlers run on the thread that
        /// raises it.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs>? DataReceived;

        /// <summary>
        /// Same pattern as SendReceivedMessage, for text: a null string is ignored, otherwise
        /// LogMessageReceived fires.
        /// </summary>
        private void SendLogMessage(string msg)
        {
            if (msg == null) return;
            var e = new LogDataReceivedEventArgs();
            e.StringData = msg;
            OnLogMessageEvnetFire(e);
        }

        public class LogDataReceivedEventArgs : EventArgs
        {
            public string StringData { get; set; }
            public LogDataReceivedEventArgs()
            {

            }
        }

        protected virtual void OnLogMessageEvnetFire(LogDataReceivedEventArgs e)
        {
            // Copied to a local for the same reason as in OnReceivedEventFire.
            EventHandler<LogDataReceivedEventArgs>? handler = LogMessageReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        public event EventHandler<LogDataReceivedEventArgs>? LogMessageReceived;

        /// <summary>
        /// Decodes a 9-byte Modbus exception reply: the MBAP header, the function code with 0x80
        /// added, and one exception code. For example a request with function code 0x03 is refused
        /// with byte 7 set to 0x83, and byte 8 is then matched against the ExceptionCode values to
        /// return that value's name. Every path returns a non-null string, so the callers' "??
        /// null" fallback is not reached with this code.
        /// </summary>
        private string? GetModbusErrorString(int modbusFunctionCode, byte[]? responseBuff)
        {
            if (responseBuff == null) return "responseBuff is null";
            // Any length other than MBAPsize + 2 is not treated as an exception reply, whatever
            // its content.
            if (responseBuff.Length != ErrorResponseSize) return "Response length error";
            // An exception reply echoes the request's function code with 0x80 added.
            if (responseBuff[7] != (modbusFunctionCode + 0x80)) return "Error code mismatch error";
            // A code not present in the enumeration falls through to the generic text below.
            foreach (ModbusDefines.ExceptionCode val in Enum.GetValues(typeof(ModbusDefines.ExceptionCode)))
                if ((byte)val == responseBuff[8])
                    return val.ToString();
            return "Unknown Response error code";
        }

        /// <summary>
        /// Reads quantityOfCoils coil states starting at startAddress. It builds a 12-byte request,
        /// validates the reply field by field, and unpacks the returned bytes into a BitArray of
        /// exactly that length.
        /// </summary>
        internal async System.Threading.Tasks.Task<(BitArray? bitArrayResponse, string ReturnString)> ReadCoils(byte unitID, int startAddress, int quantityOfCoils)
        {
            // Only 1 to 125 coils are accepted here. Anything else is rejected before any bytes
            // are sent.
            if (quantityOfCoils < 1 || quantityOfCoils > 125)
            {
                return (null, "Quantity of coils error");
            }


            // request

            byte[] combuffer = new byte[12];

  
            // The MBAP length counts the unit ID plus the PDU, which is every byte after index 5.
            // For a 12-byte frame that is 12 - 7 + 1 = 6.
            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            // Writes transaction ID, protocol ID, length and unit ID into bytes 0 to 6, leaving
            // bytes 7 onward for the PDU.
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            // 3: Function code 
            combuffer[7] = (int)ModbusDefines.FunctionCode.ReadCoils;

            // 4 : starting address
            combuffer[8] = (byte)(startAddress / 256);
            // Together with the line above, this writes the address high byte first. For example
            // 300 becomes 0x01 then 0x2C. Addresses above 65535 are not rejected; the byte casts
            // keep only the low eight bits of each half.
            combuffer[9] = (byte)(startAddress % 256);

            // 6 : Quantity of Coils
            combuffer[10] = (byte)(quantityOfCoils / 256);
            // Quantity is encoded the same way, high byte first. 10 coils gives 0x00, 0x0A.
            combuffer[11] = (byte)(quantityOfCoils % 256);


            // Waits for one request/response exchange on the shared stream.
            byte[]? responseBuff = await RequestModbusDataAsync(combuffer);
            // A null here comes from a transport failure, so the helper returns "responseBuff is
            // null" as the message.
            if (responseBuff == null)
            {
                // 오류 데이터를 반환 검사
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadCoils, responseBuff);
                return (null, errorMessage ?? "null");
            }
                
            // response 길이 체크
            int N = (quantityOfCoils + 7) / 8;

            // N rounds the coil count up to whole bytes: 10 coils gives N = 2, so a valid reply is
            // 9 + 2 = 11 bytes. Because N is at least 1, a 9-byte exception reply always fails
            // this test and is decoded by GetModbusErrorString.
            if (responseBuff.Length != 9 + N)
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadCoils, responseBuff);
                return (null, errorMessage ?? "null");
            }
                

            // TransactionID 체크
            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            // The server must echo the ID sent in the request. Since the counter only advances
            // after a fully valid reply, a rejected reply leaves it unchanged and the next request
            // reuses the same ID.
            if (TransactionID != transactionIDfromServer) { return (null, "TransactionID mismatch error"); }

            // ProtocolIdentifier 체크
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            // Modbus TCP frames carry protocol identifier 0; anything else is refused.
            if (protocolIdentifier != 0) { return (null, "Protocol Identifier mismatch error"); }

            // length field 체크
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // For the 11-byte example the length field must read 11 - 7 + 1 = 5: unit ID, function
            // code, byte count and two data bytes.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1)) { return (null, "MBAP length field mismatch error"); }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return (null, "Unit Identifier mismatch error"); }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.ReadCoils) { return (null, "Function code mismatch error"); }

            // byte count 체크
            if (responseBuff[8] != N) { return (null, "Byte count mismatch error"); }

            var byteArrayFromServer = new byte[N];
            // The copy starts at index 9, which is MBAPsize + 2, skipping the function code and
            // the byte count.
            Array.Copy(responseBuff, MBAPsize + 2, byteArrayFromServer, 0, N);

            // BitArray puts bit 0 of byte 0 at index 0, which matches Modbus packing where the
            // first coil is the lowest bit of the first data byte. A data byte of 0x05 reads as
            // on, off, on for the first three coils.
            var bitArrayFromServer = new BitArray(byteArrayFromServer);
            BitArray bitArrayResponse = new BitArray(quantityOfCoils);

            // Only the requested bits are kept. With 10 coils, 16 bits arrive and the 6 padding
            // bits of the last byte are dropped.
            for (int i = 0; i < quantityOfCoils; i++)
                bitArrayResponse[i] = bitArrayFromServer[i];
            // Advanced only here, after every check has passed, so the next request carries the
            // next ID. A ushort wraps from 65535 to 0.
            TransactionID++;

            return (bitArrayResponse, "");


        }


        /// <summary>
        /// Reads discrete inputs with the same frame layout, limits, reply checks and bit unpacking
        /// as ReadCoils; only the function code differs.
        /// </summary>
        internal async System.Threading.Tasks.Task<(BitArray? bitArrayResponse, string ReturnString)> ReadDiscreteInputs(byte unitID, int startAddress, int quantityOfDiscreteInputs)
        {
            // Same 1 to 125 range as ReadCoils.
            if (quantityOfDiscreteInputs < 1 || quantityOfDiscreteInputs > 125)
            {
                return (null, "Quantity of Discrete Inputs error");
            }


            byte[] combuffer = new byte[12];
   
            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            // For the fixed 12-byte request the length field is 6.
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            // 3: Function code 
            combuffer[7] = (int)ModbusDefines.FunctionCode.ReadDiscreteInputs;

            // 4 : starting address
            combuffer[8] = (byte)(startAddress / 256);
            combuffer[9] = (byte)(startAddress % 256);

            // 6 : Quantity of Coils
            combuffer[10] = (byte)(quantityOfDiscreteInputs / 256);
            combuffer[11] = (byte)(quantityOfDiscreteInputs % 256);


            var responseBuff = await RequestModbusDataAsync(combuffer);

            // A transport failure yields "responseBuff is null" from the helper.
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadDiscreteInputs, responseBuff);
                return (null, errorMessage ?? "null");
            }
            // response 길이 체크

            int N = (quantityOfDiscreteInputs + 7) / 8;

            // With 20 inputs N = 3, so the reply must be 12 bytes. A 9-byte exception reply always
            // lands in this branch.
            if (responseBuff.Length != 9 + N)
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadDiscreteInputs, responseBuff);
                return (null, errorMessage ?? "null");
            }

            // TransactionID 체크
            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            // Compared against the ID that was written into this request's header.
            if (TransactionID != transactionIDfromServer) { return (null, "TransactionID mismatch error"); }

            // ProtocolIdentifier 체크
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return (null, "Protocol Identifier mismatch error"); }

            // length field 체크
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // The length field must equal the reply length minus 6, for example 6 for a 12-byte
            // reply.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1)) { return (null, "MBAP length field mismatch error"); }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return (null, "Unit Identifier mismatch error"); }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.ReadDiscreteInputs) { return (null, "Function code mismatch error"); }

            // byte count 체크
            if (responseBuff[8] != N) { return (null, "Byte count mismatch error"); }

            var byteArrayFromServer = new byte[N];

            // Index 9 is the first data byte after the function code and byte count.
            Array.Copy(responseBuff, 9, byteArrayFromServer, 0, N);

            // Bit order follows the same lowest-bit-first rule as in ReadCoils.
            var bitArrayFromServer = new BitArray(byteArrayFromServer);

            BitArray bitArrayResponse = new BitArray(quantityOfDiscreteInputs);

            // Copies exactly quantityOfDiscreteInputs bits, discarding the padding in the last
            // byte.
            for (int i = 0; i < quantityOfDiscreteInputs; i++)
                bitArrayResponse[i] = bitArrayFromServer[i];

            // Incremented only once the reply has passed every check.
            TransactionID++;

            return (bitArrayResponse, "");


        }

        /// <summary>
        /// Reads quantityOfRegister 16-bit holding registers. It checks the reply length, protocol
        /// ID, length field, unit ID, function code and byte count, and does not compare the echoed
        /// transaction ID, but still advances the counter on success.
        /// </summary>
        internal async System.Threading.Tasks.Task<(ushort[]? ushortArrayResponse, string ReturnString)> ReadMultipleHoldingRegistersAsync(byte unitID, int startAddress, int quantityOfRegister)
        {

            // 1 to 125 registers are accepted, so the reply data is at most 250 bytes and its byte
            // count fits in one byte.
            if ((quantityOfRegister < 1) || (quantityOfRegister > 125))
            {
                return (null, "Quantity of Register Error");
            }


            byte[] combuffer = new byte[12];
 
            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            // The length field is again 6 for the 12-byte request.
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            // 3: Function code 
            combuffer[7] = (byte)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters;

            // 4 : starting address
            combuffer[8] = (byte)(startAddress / 256);
            combuffer[9] = (byte)(startAddress % 256);

            // 6 : Quantity of Coils
            combuffer[10] = (byte)(quantityOfRegister / 256);
            combuffer[11] = (byte)(quantityOfRegister % 256);


            // response:
            var responseBuff = await RequestModbusDataAsync(combuffer);
            // Transport failures reach the caller as "responseBuff is null".
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }

            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }

            // Three registers need a reply of 9 + 6 = 15 bytes. Since the expected length is at
            // least 11, a 9-byte exception reply always takes this branch.
            if (responseBuff.Length != 9 + (quantityOfRegister * 2))
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }


            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return (null, "Protocol Identifier error"); }
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // At this point the reply length is already 9 + 2 × quantity, never 9, so the helper
            // reports "Response length error" for a bad length field.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1))
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return (null, "Unit Identifier mismatch error"); }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters) { return (null, "Function code mismatch error"); }

            // byte count 체크
            int N = quantityOfRegister * 2;
            // The declared byte count must be twice the register count, for example 6 for three
            // registers.
            if (responseBuff[8] != N) { return (null, "Byte count mismatch error"); }

            // 서버 data부분 처리

            var ushortArrayFromServer = new ushort[quantityOfRegister];

            for(int i = 0; i < ushortArrayFromServer.Length; i++)
            {
                int idx = i * 2;
                // Each register is big-endian in the reply: bytes 0x12, 0x34 give 0x1234, which is
                // 4660.
                ushortArrayFromServer[i] = (ushort)((responseBuff[9 + idx] << 8) | responseBuff[10 + idx]);
            }


            // Advanced only after a fully valid reply.
            TransactionID++;

            return (ushortArrayFromServer, "");

        }

        /// <summary>
        /// Asynchronous name for ReadInputRegisters; it forwards the arguments unchanged and
        /// returns that method's task.
        /// </summary>
        internal System.Threading.Tasks.Task<(ushort[]? ushortArrayResponse, string ReturnString)> ReadMultipleInputRegistersAsync(byte unitID, int startAddress, int quantityOfRegister)
        {
            return ReadInputRegisters(unitID, startAddress, quantityOfRegister);
        }



        /// <summary>
        /// Blocking counterpart of ReadMultipleHoldingRegistersAsync with the same frame and
        /// checks. It waits on the socket timeouts set in ConnectAsync rather than on a
        /// cancellation token.
        /// </summary>
        internal (ushort[]? ushortArrayResponse, string ReturnString) ReadMultipleHoldingRegisters(byte unitID, int startAddress, int quantityOfRegister)
        {

            if ((quantityOfRegister < 1) || (quantityOfRegister > 125))
            {
                return (null, "Quantity of Register Error");
            }

            
            byte[] combuffer = new byte[12];
 
            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            // Stamps the current TransactionID, which the synchronous path also advances only on
            // success.
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            // 3: Function code 
            combuffer[7] = (byte)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters;

            // 4 : starting address
            combuffer[8] = (byte)(startAddress / 256);
            combuffer[9] = (byte)(startAddress % 256);

            // 6 : Quantity of Coils
            combuffer[10] = (byte)(quantityOfRegister / 256);
            combuffer[11] = (byte)(quantityOfRegister % 256);


            // response:
            byte[]? responseBuff = RequestModbusData(combuffer);
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }
                

            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }

            // A 9-byte exception reply fails this length test and is decoded by
            // GetModbusErrorString.
            if (responseBuff.Length != 9 + (quantityOfRegister * 2))
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }


            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return (null, "Protocol Identifier error"); }
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // As in the async version, a bad length field here is reported as "Response length
            // error" by the helper.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1))
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return (null, "Unit Identifier mismatch error"); }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.ReadMultipleHoldingRegisters) { return (null, "Function code mismatch error"); }

            // byte count 체크
            int N = quantityOfRegister * 2;
            // The byte count must equal two bytes per register.
            if (responseBuff[8] != N) { return (null, "Byte count mismatch error"); }

            // 서버 data부분 처리

            var ushortArrayFromServer = new ushort[quantityOfRegister];

            for(int i = 0; i < ushortArrayFromServer.Length; i++)
            {
                int idx = i * 2;
                // High byte first, matching the async decoder.
                ushortArrayFromServer[i] = (ushort)((responseBuff[9 + idx] << 8) | responseBuff[10 + idx]);
            }


            // Advanced only after every check has passed.
            TransactionID++;

            return (ushortArrayFromServer, "");

        }


        /// <summary>
        /// Reads input registers with the same request layout as the holding-register read. It also
        /// compares the echoed transaction ID before decoding the big-endian values.
        /// </summary>
        internal async System.Threading.Tasks.Task<(ushort[]? ushortArrayResponse, string ReturnString)> ReadInputRegisters(byte unitID, int startAddress, int quantityOfRegister)
        {

            // Same 1 to 125 register range as the holding-register reads.
            if ((quantityOfRegister < 1) || (quantityOfRegister > 125))
            {
                return (null, "Quantity of Register Error");
            }


            byte[] combuffer = new byte[12];
 
            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            // 3: Function code 
            combuffer[7] = (byte)ModbusDefines.FunctionCode.ReadInputRegisters;

            // 4 : starting address
            combuffer[8] = (byte)(startAddress / 256);
            combuffer[9] = (byte)(startAddress % 256);

            // 6 : Quantity of Coils
            combuffer[10] = (byte)(quantityOfRegister / 256);
            combuffer[11] = (byte)(quantityOfRegister % 256);


            // response:
            byte[]? responseBuff = await RequestModbusDataAsync(combuffer);
            // A null reply turns into "responseBuff is null" through the helper.
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadInputRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }
                
            // For 4 registers a valid reply is 9 + 8 = 17 bytes; a 9-byte exception reply fails
            // here and is decoded.
            if (responseBuff.Length != 9 + (quantityOfRegister * 2))
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadInputRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }

            // TransactionID 체크
            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            // The reply is refused unless its ID equals the one stamped into this request.
            if (TransactionID != transactionIDfromServer) { return (null, "TransactionID mismatch error"); }

            // ProtocolIdentifier 체크
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return (null, "Protocol Identifier mismatch error"); }

            // length field 체크
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // A mismatch is passed to the helper, which reports "Response length error" because
            // the reply is not 9 bytes long.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1))
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.ReadInputRegisters, responseBuff);
                return (null, errorMessage ?? "null");
            }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return (null, "Unit Identifier mismatch error"); }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.ReadInputRegisters) { return (null, "Function code mismatch error"); }

            // byte count 체크
            int N = quantityOfRegister * 2;
            // Four registers require a byte count of 8.
            if (responseBuff[8] != N) { return (null, "Byte count mismatch error"); }

            // 서버 data부분 처리

            var ushortArrayFromServer = new ushort[quantityOfRegister];

            for (int i = 0; i < ushortArrayFromServer.Length; i++)
            {
                int idx = i * 2;
                // Register i is taken from data bytes 2i and 2i + 1, so register 0 comes from
                // indexes 9 and 10.
                ushortArrayFromServer[i] = (ushort)((responseBuff[9 + idx] << 8) | responseBuff[10 + idx]);
            }


            // Advanced only once the reply is fully validated.
            TransactionID++;

            return (ushortArrayFromServer, "");

        }

        // 5 write single coil
        internal async System.Threading.Tasks.Task<(bool realValue, string ReturnString)> WriteSingleCoil(byte unitID, int address, bool boolValue)
        {

            // Write Single Coil uses a fixed 12-byte frame: MBAP, function code, two address bytes
            // and two value bytes.
            byte[] combuffer = new byte[12];

            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            // The length field is 6: unit ID plus a five-byte PDU.
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            // 3: Function code 
            combuffer[7] = (byte)ModbusDefines.FunctionCode.WriteSingleCoil;

            // 4 : starting address
            combuffer[8] = (byte)(address / 256);
            combuffer[9] = (byte)(address % 256);

            // 5 Output value
            // ff : on, 00: off
            if (boolValue)
            {
                // FF 00 is the on value. The reply must echo the same two bytes.
                combuffer[10] = 0xff;
                combuffer[11] = 0x00;
            }
            else
            {
                // 00 00 is the off value.
                combuffer[10] = 0x00;
                combuffer[11] = 0x00;
            }


            // response:
            byte[]? responseBuff = await RequestModbusDataAsync(combuffer);
            // A failure returns false together with a message, so an empty ReturnString, not the
            // bool, is what marks success.
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteSingleCoil, responseBuff);
                return (false, errorMessage ?? "Null");

            }
            // A valid reply echoes the whole 12-byte request; a 9-byte exception reply is decoded
            // by the helper instead.
            if (responseBuff.Length != 12)
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteSingleCoil, responseBuff);
                return (false, errorMessage ?? "Null");
            }


            // TransactionID 체크
            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            if (TransactionID != transactionIDfromServer) { return (false, "TransactionID mismatch error"); }

            // ProtocolIdentifier 체크
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return (false, "Protocol Identifier mismatch error"); }

            // length field 체크
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // For the 12-byte echo the length field must be 6.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1)) { return (false, "Length field mismatch error"); }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return (false, "Unit Identifier mismatch error"); }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.WriteSingleCoil) { return (false, "Function code mismatch error"); }

            // Output Address
            if ((responseBuff[8] != (address / 256)) || (responseBuff[9] != (address % 256)))
            {
                return (false, "Output Address mismatch error");
            }

            // Output Value
            if (boolValue)
            {
                // An on request must be echoed as FF 00.
                if ((responseBuff[10] != 0xff) || (responseBuff[11] != 0x00))
                {
                    return (false, "Wrong Output Value Error");
                }
            }
            else
            {
                // An off request must be echoed as 00 00.
                if ((responseBuff[10] != 0x00) || (responseBuff[11] != 0x00))
                {
                    return (false, "Output Value mismatch error");
                }
            }

            // 정상
            TransactionID++;
            // Returns the value that was requested and confirmed by the echo.
            return (boolValue, "");


        }

        /// <summary>
        /// Writes one 16-bit holding register and expects the server to echo address and value in a
        /// 12-byte reply. It returns the written value on success and 0 with a message on failure,
        /// so a written 0 is told apart only by the empty message.
        /// </summary>
        internal async System.Threading.Tasks.Task<(ushort realValue, String ReturnString)> WriteSingleHoldingRegister(byte unitID, int address, ushort ushortValue)
        {

            byte[] combuffer = new byte[12];

            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            // The length field is 6 for this fixed-size frame.
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            // 3: Function code 
            combuffer[7] = (byte)ModbusDefines.FunctionCode.WriteSingleHoldingRegister;

            // 4 : starting address
            combuffer[8] = (byte)(address / 256);
            combuffer[9] = (byte)(address % 256);

            // 5 Output value
            combuffer[10] = (byte)(ushortValue / 256);
            // The value goes out high byte first: 0x1234 becomes 0x12, 0x34.
            combuffer[11] = (byte)(ushortValue % 256);

            // response:
            byte[]? responseBuff = await RequestModbusDataAsync(combuffer);

            // Transport failures give "responseBuff is null".
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteSingleHoldingRegister, responseBuff);
                return (0, errorMessage ?? "null");
                
            }
            // A 9-byte exception reply fails this test and is decoded by the helper.
            if (responseBuff.Length != 12)
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteSingleHoldingRegister, responseBuff);
                return (0, errorMessage ?? "null");
            }


            // TransactionID 체크
            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            if (TransactionID != transactionIDfromServer) { return (0, "TransactionID mismatch error"); }

            // ProtocolIdentifier 체크
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return (0, "Protocol Identifier mismatch error"); }

            // length field 체크
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // The echo's length field must be 6.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1)) { return (0, "Length field mismatch error"); }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return (0, "Unit Identifier mismatch error"); }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.WriteSingleHoldingRegister) { return (0, "Function code mismatch error"); }

            // Output Address
            if ((responseBuff[8] != (address / 256)) || (responseBuff[9] != (address % 256)))
            {
                return (0, "Output Address  mismatch error");
            }

            // Output Value
            if (ushortValue != (responseBuff[10] * 256 + responseBuff[11]))
            {
                return (0, "Output Value mismatch error");
            }


            // 정상
            TransactionID++;
            // Success returns the confirmed value after the counter is advanced.
            return (ushortValue, "");

        }

        // 15 write multiple coil
        internal async System.Threading.Tasks.Task<string> WriteMultiplCoils(byte unitID, int startAddress, BitArray bitarrayCoils)
        {

            // Writes a run of coils taken from the BitArray, starting at startAddress, and returns
            // an empty string on success or an error message otherwise.
            int quantityOfCoils = bitarrayCoils.Length;

            // Between 1 and 125 coils are accepted; an empty BitArray is rejected here.
            if (quantityOfCoils < 1 || quantityOfCoils > 125)
            {
                return "Quantity of coils error";
            }

            // Bytes needed for the coil bits, rounded up: 10 coils gives N = 2.
            int N = (quantityOfCoils + 7) / 8;
            byte byteCountOfData = (byte)N;

            // 13 bytes of fixed fields (MBAP 7, function code, address 2, quantity 2, byte count)
            // plus N data bytes, so 10 coils give 15 bytes.
            byte[] combuffer = new byte[13 + N];

            // For 10 coils this gives 15 - 7 + 1 = 9, the unit ID plus an 8-byte PDU.
            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            combuffer[7] = (byte)ModbusDefines.FunctionCode.WriteMultipleCoils;
            combuffer[8] = (byte)(startAddress / 256);
            combuffer[9] = (byte)(startAddress % 256);

            combuffer[10] = (byte)(quantityOfCoils / 256);
            combuffer[11] = (byte)(quantityOfCoils % 256);

            // Byte count is N, at most 16 for 125 coils, so it fits in one byte.
            combuffer[12] = byteCountOfData;

            // bital배열에서 바이트배열로
            byte[] outByteArray = new byte[N];

            // CopyTo packs index 0 into the lowest bit of byte 0. Coils 1,0,1,1,0,0,0,0,1,1 become
            // 0x0D then 0x03, the Modbus bit order.
            bitarrayCoils.CopyTo(outByteArray, 0);

            // Data bytes follow the byte count, starting at index 13.
            for (int i = 0; i < N; i++)
                combuffer[13 + i] = outByteArray[i];


            // response:
            byte[]? responseBuff = await RequestModbusDataAsync(combuffer);
            // A transport failure gives "responseBuff is null".
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteMultipleCoils, responseBuff);
                return errorMessage ?? "null";
            }
            // The server replies with a 12-byte header echo of address and quantity, not the coil
            // data; a 9-byte exception reply is decoded instead.
            if (responseBuff.Length != 12)
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteMultipleCoils, responseBuff);
                return errorMessage ?? "null";
            }


            // TransactionID 체크
            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            if (TransactionID != transactionIDfromServer) { return "TransactionID mismatch error"; }

            // ProtocolIdentifier 체크
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return "Protocol Identifier mismatch error"; }

            // length field 체크
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // The reply's length field must be 6.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1)) { return "Length field mismatch error"; }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return "Unit Identifier mismatch error"; }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.WriteMultipleCoils) { return "Function code mismatch error"; }

            // Output Address
            if ((responseBuff[8] != (startAddress / 256)) || (responseBuff[9] != (startAddress % 256)))
            {
                return "Staritng address mismatch error";
            }

            // 개수
            if ((responseBuff[10] * 256 + responseBuff[11]) != (quantityOfCoils))
            {
                return "Quantity of coils mismatch error";
            }


            // 정상
            TransactionID++;
            // The empty string signals success to the caller.
            return "";


        }

        // 16 write multiple holding registers
        internal async System.Threading.Tasks.Task<string> WriteMultipleHoldingRegistersAsync(byte unitID, int startAddress, ushort[] uShortArray)
        {

            // Writes the ushort values to consecutive holding registers starting at startAddress
            // and returns an empty string on success or a message on failure.
            int quantityOfHoldingRegisters = uShortArray.Length;

            // At most 123 registers, so the byte count of 246 fits in one byte and the frame stays
            // within 13 + 246 = 259 bytes.
            if (quantityOfHoldingRegisters < 1 || quantityOfHoldingRegisters > 123)
            {
                return "Quantity of coils error";
            }

            int N = quantityOfHoldingRegisters;
            byte byteCountOfData = (byte)(N * 2);

            // Two bytes per register after the 13 fixed bytes: two registers give a 17-byte frame.
            byte[] combuffer = new byte[13 + N * 2];

            // For two registers the length field is 17 - 7 + 1 = 11.
            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            combuffer[7] = (byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters;
            combuffer[8] = (byte)(startAddress / 256);
            combuffer[9] = (byte)(startAddress % 256);

            combuffer[10] = (byte)(quantityOfHoldingRegisters / 256);
            combuffer[11] = (byte)(quantityOfHoldingRegisters % 256);


            // Two bytes per register, for example 4 for two registers.
            combuffer[12] = byteCountOfData;

            // Ushort 배열에서 바이트배열로
            int combufferIndex = 0;
            for (int i = 0; i < N; i++)
            {
                // Each value goes out high byte first: 0x1234 becomes 0x12 at this index and 0x34
                // right after it.
                combuffer[13 + combufferIndex] = (byte)(uShortArray[i] / 256);
                combuffer[14 + combufferIndex] = (byte)(uShortArray[i] % 256);
                // Moves to the next two-byte slot of the data area.
                combufferIndex += 2;
            }

            // response:
            byte[]? responseBuff = await RequestModbusDataAsync(combuffer);
            // Transport failures give "responseBuff is null".
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, responseBuff);
                return errorMessage ?? "null";
            }
            // The reply echoes only address and quantity in 12 bytes; a 9-byte exception reply is
            // decoded instead.
            if (responseBuff.Length != 12)
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, responseBuff);
                return errorMessage ?? "null";
            }


            // TransactionID 체크
            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            if (TransactionID != transactionIDfromServer) { return "TransactionID mismatch error"; }

            // ProtocolIdentifier 체크
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return "Protocol Identifier mismatch error"; }

            // length field 체크
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            // The echo's length field must be 6.
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1)) { return "Length field mismatch error"; }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return "Unit Identifier mismatch error"; }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters) { return "Function code mismatch error"; }

            // Output Address
            if ((responseBuff[8] != (startAddress / 256)) || (responseBuff[9] != (startAddress % 256)))
            {
                return "Staritng address mismatch error";
            }

            // 개수
            if ((responseBuff[10] * 256 + responseBuff[11]) != (quantityOfHoldingRegisters))
            {
                return "Quantity of Registers mismatch error";
            }


            // 정상
            TransactionID++;
            // Advanced only after the echo has matched.
            return "";


        }

        /// <summary>
        /// Blocking counterpart of WriteMultipleHoldingRegistersAsync with the same frame layout
        /// and the same checks, limited by the socket timeouts rather than a cancellation token.
        /// </summary>
        internal string WriteMultipleHoldingRegisters(byte unitID, int startAddress, ushort[] uShortArray)
        {

            int quantityOfHoldingRegisters = uShortArray.Length;

            // Same 1 to 123 register range as the async version.
            if (quantityOfHoldingRegisters < 1 || quantityOfHoldingRegisters > 123)
            {
                return "Quantity of coils error";
            }

            int N = quantityOfHoldingRegisters;
            byte byteCountOfData = (byte)(N * 2);

            // Frame size is 13 fixed bytes plus two per register.
            byte[] combuffer = new byte[13 + N * 2];

            int lengthAfterLengthField = combuffer.Length - MBAPsize + 1;
            MakeMBAP_Header(unitID, ref combuffer, lengthAfterLengthField);

            combuffer[7] = (byte)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters;
            combuffer[8] = (byte)(startAddress / 256);
            combuffer[9] = (byte)(startAddress % 256);

            combuffer[10] = (byte)(quantityOfHoldingRegisters / 256);
            combuffer[11] = (byte)(quantityOfHoldingRegisters % 256);


            combuffer[12] = byteCountOfData;

            // Ushort 배열에서 바이트배열로
            int combufferIndex = 0;
            // Values are written big-endian, as in the async version.
            for (int i = 0; i < N; i++)
            {
                combuffer[13 + combufferIndex] = (byte)(uShortArray[i] / 256);
                combuffer[14 + combufferIndex] = (byte)(uShortArray[i] % 256);
                combufferIndex += 2;
            }

            // response:
            byte[]? responseBuff = RequestModbusData(combuffer);
            if (responseBuff == null)
            {
                // 오류 데이터를 반환함 검자
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, responseBuff);
                return errorMessage ?? "null";
            }
            // A valid echo is 12 bytes; anything else goes to the exception decoder.
            if (responseBuff.Length != 12)
            {
                string? errorMessage = GetModbusErrorString((int)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters, responseBuff);
                return errorMessage ?? "null";
            }


            // TransactionID 체크
            int transactionIDfromServer = (responseBuff[0] * 256) + responseBuff[1];
            // The reply must carry the ID stamped into this request.
            if (TransactionID != transactionIDfromServer) { return "TransactionID mismatch error"; }

            // ProtocolIdentifier 체크
            int protocolIdentifier = (responseBuff[2] * 256) + responseBuff[2];
            if (protocolIdentifier != 0) { return "Protocol Identifier mismatch error"; }

            // length field 체크
            int lengthOfField = responseBuff[4] * 256 + responseBuff[5];
            if (lengthOfField != (responseBuff.Length - MBAPsize + 1)) { return "Length field mismatch error"; }

            // Unit ID 체크
            if (responseBuff[6] != unitID) { return "Unit Identifier mismatch error"; }

            // Function code 체크
            if (responseBuff[7] != (int)ModbusDefines.FunctionCode.WriteMultipleHoldingRegisters) { return "Function code mismatch error"; }

            // Output Address
            if ((responseBuff[8] != (startAddress / 256)) || (responseBuff[9] != (startAddress % 256)))
            {
                return "Staritng address mismatch error";
            }

            // 개수
            if ((responseBuff[10] * 256 + responseBuff[11]) != (quantityOfHoldingRegisters))
            {
                return "Quantity of Registers mismatch error";
            }


            // 정상
            TransactionID++;
            // The empty string signals success.
            return "";


        }



        /// <summary>
        /// Fills bytes 0 to 6 of a frame that has already been allocated at full size; the caller
        /// passes in the length computed from that size. TransactionID 258 is written as 0x01,
        /// 0x02, and the protocol bytes are always zero.
        /// </summary>
        private void MakeMBAP_Header(byte unitID, ref byte[] Frame, int length)
        {
            // 1 : transaction id
            Frame[0] = (byte)(TransactionID / 256);
            Frame[1] = (byte)(TransactionID % 256);

            // 2 : Protocol type
            Frame[2] = 0x00;
            Frame[3] = 0x00;

            // 3 : length
            Frame[4] = (byte)(length / 256);
            // Length is split high byte first, so 11 becomes 0x00, 0x0B.
            Frame[5] = (byte)(length % 256);

            // 4 : unit ID
            Frame[6] = unitID;
        }

        /// <summary>
        /// Builds the two-byte exception PDU: the function code with 0x80 added, then the exception
        /// code. The byte cast wraps, so a function code of 0x90 yields 0x10.
        /// </summary>
        private byte[] Get_mb_excep_rsp_pdu(byte functionCode, ModbusDefines.ExceptionCode exceptionCode)
        {
            var response = new byte[2];

            response[0] = (byte)(functionCode + 0x80);
            response[1] = (byte)(exceptionCode);
            return response;
        }
    }
}
