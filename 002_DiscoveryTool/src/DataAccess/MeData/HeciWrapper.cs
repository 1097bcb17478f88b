/*
 * Connects to one firmware client over HECI through a native library and exchanges raw request and
 * reply byte arrays with it. Each call through HeciWrapperGen loads the 32-bit or 64-bit DLL to
 * match the process. The HeciWrapper constructor calls Connect, which initialises the library,
 * reads version bytes and then connects to the client GUID chosen by name, storing that client's
 * maximum message length. After that it creates the helper object for that client, and the helper
 * talks back through ExecuteCommand. Connect, Disconnect and ExecuteCommand all serialise on
 * MasterLock, and Disconnect deinitialises the library at most once per successful initialisation.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// Heci low level code.
    /// </summary>
    class HeciWrapper32
    {
        /// <summary>
        /// Native entry points of the 32-bit library. The 64-bit class below declares the same
        /// signatures, so HeciWrapperGen can forward its arguments unchanged to either one.
        /// </summary>
        [DllImport("HeciWrapper32.dll")]
        public static extern Int32 HECI_Init(byte[] guid);
        [DllImport("HeciWrapper32.dll")]
        public static extern void HECI_Deinit();
        [DllImport("HeciWrapper32.dll")]
        public static extern Int32 HECI_doIoctl(Int32 code, IntPtr inbuf, Int32 inlen, IntPtr outbuf, Int32 outlen);
        [DllImport("HeciWrapper32.dll")]
        public static extern Int32 HECI_ReceiveMessage(IntPtr buffer, Int32 len, Int32 timeout);
        [DllImport("HeciWrapper32.dll")]
        public static extern Int32 HECI_SendMessage(IntPtr buffer, Int32 len, Int32 timeout);
        [DllImport("HeciWrapper32.dll")]
        public static extern UInt64 HECI_GetBufferSize();
        [DllImport("HeciWrapper32.dll")]
        public static extern IntPtr HECI_GetHandle();
    }

    /// <summary>
    /// Same entry points as HeciWrapper32, bound to the 64-bit library.
    /// </summary>
    class HeciWrapper64
    {
        [DllImport("HeciWrapper64.dll")]
        public static extern Int32 HECI_Init(byte[] guid);
        [DllImport("HeciWrapper64.dll")]
        public static extern void HECI_Deinit();
        [DllImport("HeciWrapper64.dll")]
        public static extern Int32 HECI_doIoctl(Int32 code, IntPtr inbuf, Int32 inlen, IntPtr outbuf, Int32 outlen);
        [DllImport("HeciWrapper64.dll")]
        public static extern Int32 HECI_ReceiveMessage(IntPtr buffer, Int32 len, Int32 timeout);
        [DllImport("HeciWrapper64.dll")]
        public static extern Int32 HECI_SendMessage(IntPtr buffer, Int32 len, Int32 timeout);
        [DllImport("HeciWrapper64.dll")]
        public static extern UInt64 HECI_GetBufferSize();
        [DllImport("HeciWrapper64.dll")]
        public static extern IntPtr HECI_GetHandle();
    }

    /// <summary>
    /// Forwards each call to the library matching the process bitness, so callers never name a DLL
    /// themselves.
    /// </summary>
    class HeciWrapperGen
    {
        public static int HECI_Init(byte[] guid)
        {
            // The bitness check runs on every call, not once. A 64-bit process always reaches
            // HeciWrapper64 and a 32-bit one HeciWrapper32.
            if (Utils.is64Bit())
                return HeciWrapper64.HECI_Init(guid);
            else
                return HeciWrapper32.HECI_Init(guid);
        }
        public static void HECI_Deinit()
        {
            if (Utils.is64Bit())
                HeciWrapper64.HECI_Deinit();
            else
                HeciWrapper32.HECI_Deinit();
        }
        public static int HECI_doIoctl(Int32 code, IntPtr inbuf, Int32 inlen, IntPtr outbuf, Int32 outlen)
        {
            if (Utils.is64Bit())
                return HeciWrapper64.HECI_doIoctl(code, inbuf, inlen, outbuf, outlen);
            else
                return HeciWrapper32.HECI_doIoctl(code, inbuf, inlen, outbuf, outlen);
        }
        public static int HECI_ReceiveMessage(IntPtr buffer, Int32 len, Int32 timeout)
        {
            if (Utils.is64Bit())
                return HeciWrapper64.HECI_ReceiveMessage(buffer, len, timeout);
            else
                return HeciWrapper32.HECI_ReceiveMessage(buffer, len, timeout);
        }
        public static int HECI_SendMessage(IntPtr buffer, Int32 len, Int32 timeout)
        {
            if (Utils.is64Bit())
                return HeciWrapper64.HECI_SendMessage(buffer, len, timeout);
            else
                return HeciWrapper32.HECI_SendMessage(buffer, len, timeout);
        }
        public static UInt64 HECI_GetBufferSize()
        {
            if (Utils.is64Bit())
                return HeciWrapper64.HECI_GetBufferSize();
            else
                return HeciWrapper32.HECI_GetBufferSize();
        }
        public static IntPtr HECI_GetHandle()
        {
            if (Utils.is64Bit())
                return HeciWrapper64.HECI_GetHandle();
            else
                return HeciWrapper32.HECI_GetHandle();
        }
    }

    /// <summary>
    /// Heci wrapper.
    /// </summary>
    public class HeciWrapper : IDisposable, IFwInfo
    {
        public enum IntelPlatform
        {
            Unknown = 0,
            IntelAMT,
            IntelConsumer
        }

        /// <summary>
        /// Access bits for CTL_CODE, which shifts them to bit 14. Read and write OR together to 3.
        /// </summary>
        private enum FILE_ACCESS : int
        {
            ANY_ACCESS = 0,
            SPECIAL_ACCESS = 0,
            FILE_READ_ACCESS = 1,
            FILE_WRITE_ACCESS = 2,

        }

        /// <summary>
        /// Transfer type for CTL_CODE, placed in the low two bits. Connect uses only BUFFERED (0).
        /// </summary>
        private enum METHOD : int
        {
            BUFFERED = 0,
            IN_DIRECT = 1,
            OUT_DIRECT = 2,
            NEITHER = 3
        }

        /// <summary>
        /// Client GUIDs. Connect sends the bytes of FWU, MKHI, MKHI_FIX or AMTHI in its
        /// connect-client ioctl, depending on the interface name.
        /// </summary>
        public static Guid WGGD = new Guid("{05B79A6F-4628-4D7F-899D-A91514CB32AB}");
        public static Guid AMTHI = new Guid("{12F80028-B4B7-4B2D-ACA8-46E0FF65814C}");
        public static Guid FWU = new Guid("{309DCDE8-CCB1-4062-8F78-600115A34327}");
        public static Guid MKHI = new Guid("{8E6A6715-9ABC-4043-88EF-9E39C6F63E0F}");
        public static Guid MKHI_FIX = new Guid("{55213584-9A29-4916-BADF-0FB7ED682AEB}");

        /// <summary>
        /// Held by Connect, Disconnect and ExecuteCommand, so a send/receive pair cannot interleave
        /// with another thread's pair or with a reconnect on this instance.
        /// </summary>
        public object MasterLock = new object();

        public enum HECISTATUS : int
        {
            HECI_STATUS_OK = 0,
            /// <summary>
            /// The members after this one count up from 0x2000 by one, so
            /// HECI_STATUS_LOCATE_DEVICE_ERROR is 0x2001 and HECI_STATUS_BUFFER_NOT_EMPTY is
            /// 0x2016.
            /// </summary>
            HECI_STATUS_GENERAL_ERROR = 0x2000,
            HECI_STATUS_LOCATE_DEVICE_ERROR,
            HECI_STATUS_MEMORY_ACCESS_ERROR,
            HECI_STATUS_WRITE_REGISTER_ERROR,
            HECI_STATUS_MEMORY_ALLOCATION_ERROR,
            HECI_STATUS_BUFFER_OVEREFLOW_ERROR,
            HECI_STATUS_NOT_ENOUGH_MEMORY,
            HECI_STATUS_MSG_TRANSMISSION_ERROR,
            HECI_STATUS_VERSION_MISMATCH,
            HECI_STATUS_UNEXPECTED_INTERRUPT_REASON,
            HECI_STATUS_TIMEOUT_ERROR,
            HECI_STATUS_UNEXPECTED_RESPONSE,
            HECI_STATUS_UNKNOWN_MESSAGE,
            HECI_STATUS_CANNOT_FOUND_HOST_CLIENT,
            HECI_STATUS_CANNOT_FOUND_ME_CLIENT,
            HECI_STATUS_CLIENT_ALREADY_CONNECTED,
            HECI_STATUS_NO_FREE_CONNECTION,
            HECI_STATUS_ILLEGAL_PARAMETER,
            HECI_STATUS_FLOW_CONTROL_ERROR,
            HECI_STATUS_NO_MESSAGE,
            HECI_STATUS_BUFFER_TOO_LARGE,
            HECI_STATUS_BUFFER_TOO_SMALL,
            HECI_STATUS_BUFFER_NOT_EMPTY
        }

        /// <summary>
        /// Filled by Connect from the five bytes returned by the first ioctl: major, minor and
        /// hotfix from bytes 0 to 2, build from bytes 3 and 4.
        /// </summary>
        public byte major;
        public byte minor;
        public byte hotfix;
        public UInt16 build;
        /// <summary>
        /// Set by Connect from the connect-client reply. ReceiveMessage allocates exactly this many
        /// bytes per read, so it is 0 until a connect succeeds.
        /// </summary>
        public int maxMessageLength;
        public byte protocolVersion;

        public MeCoreVersions Versions;

        public enum AMTSTATUS { SUCCESS = 0,
            INTERNAL_ERROR = 1,
            NOT_READY = 2,
            INVALID_AMT_MODE = 3,
            INVALID_MESSAGE_LENGTH = 4,
            TABLE_FINGERPRINT_NOT_AVAILABLE = 5,
            INTEGRITY_CHECK_FAILED = 6,
            UNSUPPORTED_ISVS_VERSION = 7,
            INVALID_REGISTRATION_DATA = 9,
            APPLICATION_DOES_NOT_EXIST = 10,
            NOT_ENOUGH_STORAGE = 11,
            INVALID_NAME = 12,
            BLOCK_DOES_NOT_EXIST = 13,
            INVALID_BYTE_OFFSET = 14,
            INVALID_BYTE_COUNT = 15,
            NOT_PERMITTED = 16,
            NOT_OWNER = 17,
            BLOCK_LOCKED_BY_OTHER = 18,
            BLOCK_NOT_LOCKED = 19,
            INVALID_GROUP_PERMISSIONS = 20,
            GROUP_DOES_NOT_EXIST = 21,
            INVALID_MEMBER_COUNT = 22,
            MAX_LIMIT_REACHED = 23,
            INVALID_AUTH_TYPE = 24,
            AUTHENTICATION_FAILED = 25,
            INVALID_DHCP_MODE = 26,
            INVALID_IP_ADDRESS = 27,
            INVALID_DOMAIN_NAME = 28,
            UNSUPPORTED_VERSION = 29,
            REQUEST_UNEXPECTED = 30,
            INVALID_TABLE_TYPE = 31,
            INVALID_PROVISIONING_MODE = 32,
            UNSUPPORTED_OBJECT = 33,
            INVALID_TIME = 34,
            INVALID_INDEX = 35,
            INVALID_PARAMETER = 36,
            INVALID_NETMASK = 37,
            FLASH_WRITE_LIMIT_EXCEEDED = 38,
            INVALID_IMAGE_LENGTH = 39,
            INVALID_IMAGE_SIGNATURE = 40,
            PROPOSE_ANOTHER_VERSION = 41,
            INVALID_PID_FORMAT = 42,
            INVALID_PPS_FORMAT = 43,
            BIST_COMMAND_BLOCKED = 44,
            CONNECTION_FAILED = 45,
            CONNECTION_TOO_MANY = 46,
            RNG_GENERATION_IN_PROGRESS = 47,
            RNG_NOT_READY = 48,
            CERTIFICATE_NOT_READY = 49,
            AUDIT_RECORD_NOT_PRERSENT = 50,
            REDIRECTION_IN_PROGRESS = 51,
            IP_SYNC_ENABLED = 52,
            REMOTE_ACCESS_NOT_GRANTED = 512,
            REMOTE_ACCESS_HOST_VPN_IS_DISABLED = 513,
            SUCCESS_WITHOUT_DDNS = 514,
            SUCCESS_WITH_DDNS = 515,
            DISABLED_BY_POLICY = 1024,
            NETWORK_IF_ERROR_BASE = 2048,
            INVALID_HANDLE = 2053,
            INVALID_PASSWORD = 2054,
            DATA_MISSING = 2057,
            DUPLICATE = 2058,
            UNSUPPORTED = 2066,
            NOT_FOUND = 2068,
            NO_ASSOCIATION = 2072,
            AUDIT_FAIL = 2075,
            BLOCKING_COMPONENT = 2076,
            DESTINATION_UNREACHABLE = 2077,
            UPDATE_IN_PROGRESS = 2078,
            INVALID_ID = 2079,
            DELETED = 2080,
            IPV6_INTERFACE_DISABLED = 2500,
            INTERFACE_DOES_NOT_EXIST = 2501,
            IPV6_ILLEGAL_INTERFACE_ID = 2502,
            IPV6_ILLEGAL_STATIC_ADDRESS = 2503,
            IPV6_ILLEGAL_ROUTER_ADDRESS = 2504,
            IPV6_ILLEGAL_DNS_ADDRESS = 2505,
            SDK_DEFINED_ERROR_BASE = 4096
        }

        public IntelPlatform Platform = IntelPlatform.Unknown;

        /// <summary>
        /// Stays Disconnected unless Connect succeeds, or becomes NoDriver or NeedAdmin for result
        /// codes 16 and 17.
        /// </summary>
        public HeciStatus Status = HeciStatus.Disconnected;

        /// <summary>
        /// When non-null, ExecuteCommand sends over TCP to this host and BridgePort instead of
        /// through the native library.
        /// </summary>
        readonly string BridgeHostname = null;
        readonly UInt16 BridgePort = 10000;
        /// <summary>
        /// Remembered so ExecuteCommand can reconnect to the same client after a failed send.
        /// </summary>
        string _curHeciInterface;
        /// <summary>
        /// Holds major plus a tenth of minor, computed in the constructor only when MeInfo was
        /// created.
        /// </summary>
        readonly decimal VersionCache;
        /// <summary>
        /// True only between a successful HECI_Init and the next Disconnect, so Deinit is never
        /// called without a matching Init.
        /// </summary>
        private bool _heciInitRun;

        private bool supported = true;
        public HeciMeInfo MeInfo;
        public FwuInfo FwuInfo;
        private MkhiHeci _mkhiHeci;
        public AmthiClientConnection ClientConnect;

        /// <summary>
        /// Packs an ioctl code. For example, device 0x8000, function 0x800, BUFFERED and read|write
        /// give (0x8000&lt;&lt;16)|(3&lt;&lt;14)|(0x800&lt;&lt;2)|0 = 0x8000E000, which is negative
        /// as an int. Function 0x801 gives 0x8000E004.
        /// </summary>
        private int CTL_CODE(int DeviceType, int Function,
            HeciWrapper.METHOD Method, HeciWrapper.FILE_ACCESS Access)
        {
            return (DeviceType << 16) | ((int)Access << 14) | (Function << 2) | ((int)Method);
        }

        /// <summary>
        /// Prefers the MKHI helper and falls back to FWU. An instance built for AMTHI has neither,
        /// so it returns null.
        /// </summary>
        public Versions GetVersions()
        {
            Messages.WriteDebugLine("Try to use MKHI client");
            if (_mkhiHeci != null)
                return _mkhiHeci.MKHI_GetVersion();

            Messages.WriteDebugLine("Try to use FWU client");
            if (FwuInfo != null)
            {
                var ver = FwuInfo.FWU_GetVersion();
                var ret = new Versions();
                // FWU supplies only a Version, so the result is marked non-SPS and has an empty
                // raw block.
                ret.SetOperational(ver.FwVersion, false);
                return ret;
            }

            Messages.WriteDebugLine("No version present");
            return null;
        }

        public HeciStatus GetStatus()
        {
            return Status;
        }

        /// <summary>
        /// Reads a 12-byte header whose little-endian Int32 at offset 8 is the payload length. For
        /// example, a length field of 16 gives 28. A buffer shorter than 12 bytes gives 0.
        /// </summary>
        public static int GetHeciResponseMessageLength(byte[] buf)
        {
            if (buf.Length < 12)
                return 0;

            var ret = BitConverter.ToInt32(buf, 8) + 12;

            return ret;
        }

        public static int GetHeciRequestMessageLength(byte[] buf)
        {
            // always the same
            if(buf.Length < 12)
                return 0;

            var ret = BitConverter.ToInt32(buf, 8) + 12;

            return ret;
        }

        /// <summary>
        /// The interface name picks both the client GUID in Connect and which helper is built. A
        /// name other than AMTHI, FWU, MKHI or MKHI_FIX still connects to AMTHI, but no helper is
        /// built for it.
        /// </summary>
        public HeciWrapper(string InterfaceToHeci = "AMTHI")
        {
            _curHeciInterface = InterfaceToHeci;
            int res = Connect(InterfaceToHeci);
            if (res == 0)
            {
                Status = HeciStatus.Connected;
                if (InterfaceToHeci == "AMTHI")
                {
                    // this should be done first to gather core versions
                    MeInfo = new HeciMeInfo(this);
                    // major comes from the version bytes Connect read. Below 4, no
                    // AmthiClientConnection is built and ClientConnect stays null.
                    if(major >= 4)
                        ClientConnect = new AmthiClientConnection(this);
                }
                else if(InterfaceToHeci == "FWU")
                {
                    FwuInfo = new FwuInfo(this);
                }
                else if (InterfaceToHeci == "MKHI" || InterfaceToHeci == "MKHI_FIX")
                {
                    _mkhiHeci = new MkhiHeci(this);
                }
            }
            else
            {
                Messages.WriteDebugLine(String.Format("Connect result: {0}", res));
                // Other non-zero results leave Status at its default, Disconnected.
                if (res == 16)
                    Status = HeciStatus.NoDriver;
                if (res == 17)
                    Status = HeciStatus.NeedAdmin;
            }

            if (MeInfo != null)
            {
                Versions = MeInfo.GetVersions();
                // When provisioning mode is UNKNOWN, the connection is dropped and reopened after
                // 50 ms, and MeInfo is discarded. Status stays Connected if the reconnect returns
                // 0. The Versions already read are kept.
                if (MeInfo.GetProvisioningMode() == HeciMeInfo.ProvisioningMode.UNKNOWN)
                {
                    Disconnect();
                    Thread.Sleep(50);
                    if (Connect(InterfaceToHeci) != 0)
                        Status = HeciStatus.Disconnected;
                    MeInfo = null;
                }

                decimal val;
                decimal tmp;
                if (Versions != null  && Versions.Versions.ContainsKey("AMT"))
                {
                    // For an AMT string "11.8.50", ver[0] gives 11 and ver[1] gives 8, scaled to
                    // 0.8, so VersionCache is 11.8. A part that fails to parse counts as 0.
                    var ver = ((string) Versions.Versions["AMT"]).Split('.');
                    decimal.TryParse(ver[0], out VersionCache);
                    decimal.TryParse(ver[1], out val);
                    val = val/10;
                    VersionCache += val;
                }
                else
                {
                    // Without an AMT entry, the version bytes are used instead: major 11 and minor
                    // 0 give 11.0.
                    decimal.TryParse(String.Format("{0}", major), out VersionCache);
                    tmp = minor;
                    tmp = (tmp/10);
                    VersionCache += tmp;
                }
            }
        }

        /// <summary>
        /// Returns 0 on success. Otherwise it returns the failing HECI_Init code or the byte count
        /// of a short ioctl, and the caller maps 16 and 17 to specific statuses.
        /// </summary>
        private int Connect(string interfaceToHeci)
        {
            Guid guid = new Guid("{E2D1FF34-3458-49A9-88DA-8E6915CE9BE5}");
            lock (MasterLock)
            {
                int res;
                // If Init fails, neither flag is set, so a later Disconnect skips Deinit.
                if ((res = HeciWrapperGen.HECI_Init(guid.ToByteArray())) != 0)
                {
                    Messages.WriteDebugLine(String.Format("HeciInit Error: {0}", res));
                    return res;
                }
                // Set before the ioctls, so a failure after this point still leaves the library
                // initialised for Disconnect to release. supported is re-armed, so a connection
                // closed earlier can be closed again.
                _heciInitRun = true;
                supported = true;

                IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(5);
                // The version query takes no input and must return exactly 5 bytes into the 5-byte
                // buffer. Any other count is treated as failure and returned as the result.
                res = HeciWrapperGen.HECI_doIoctl(CTL_CODE(0x00008000, 0x800, METHOD.BUFFERED, FILE_ACCESS.FILE_READ_ACCESS | FILE_ACCESS.FILE_WRITE_ACCESS),
                    IntPtr.Zero, 0, buffer, 5);
                if (res != 5)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                    Messages.WriteDebugLine(String.Format("HECI_GET_VERSION Error: {0}", res));
                    return res;
                }
                // build is read as a signed 16-bit value at offset 3 and cast, so its bits are
                // kept unchanged.
                major = System.Runtime.InteropServices.Marshal.ReadByte(buffer, 0);
                minor = System.Runtime.InteropServices.Marshal.ReadByte(buffer, 1);
                hotfix = System.Runtime.InteropServices.Marshal.ReadByte(buffer, 2);
                build = (UInt16)System.Runtime.InteropServices.Marshal.ReadInt16(buffer, 3);

                byte[] temp;
                // The same chain as in the constructor: unmatched names fall through to AMTHI.
                if (interfaceToHeci.Equals("FWU"))
                    temp = FWU.ToByteArray();
                else if (interfaceToHeci.Equals("MKHI"))
                    temp = MKHI.ToByteArray();
                else if (interfaceToHeci.Equals("MKHI_FIX"))
                    temp = MKHI_FIX.ToByteArray();
                else
                    temp = AMTHI.ToByteArray();
                Messages.WriteDebugLine(String.Format("Client : {0}", BitConverter.ToString(temp)));
                IntPtr clientBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(temp.Length);
                System.Runtime.InteropServices.Marshal.Copy(temp, 0, clientBuffer, temp.Length);

                // The connect-client ioctl takes the GUID bytes as input and reuses the 5-byte
                // buffer for its reply. Both unmanaged buffers are freed on every path out.
                res = HeciWrapperGen.HECI_doIoctl(CTL_CODE(0x00008000, 0x801, METHOD.BUFFERED, FILE_ACCESS.FILE_READ_ACCESS | FILE_ACCESS.FILE_WRITE_ACCESS),
                    clientBuffer, temp.Length, buffer, 5);
                if (res != 5)
                {
                    Messages.WriteDebugLine(String.Format("HECI_CONNECT_CLIENT Error: {0}", res));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(clientBuffer);
                    return res;
                }
                // Reply layout: Int32 maximum message length at offset 0, protocol version byte at
                // offset 4.
                maxMessageLength = System.Runtime.InteropServices.Marshal.ReadInt32(buffer, 0);
                protocolVersion = System.Runtime.InteropServices.Marshal.ReadByte(buffer, 4);
                Messages.WriteDebugLine(String.Format("Message len: {0}, protocol: {1}", maxMessageLength, protocolVersion));

                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(clientBuffer);
                return 0;
            }
        }

        /// <summary>
        /// After the first call the supported flag turns further calls into no-ops until Connect
        /// initialises again. Dispose and the finalizer therefore deinitialise each connection at
        /// most once.
        /// </summary>
        private void Disconnect()
        {
            lock (MasterLock)
            {
                if (supported)
                {
                    // supported can be true while no Init succeeded, as with a first Connect whose
                    // Init failed. This check keeps Deinit paired with Init.
                    if(_heciInitRun)
                        HeciWrapperGen.HECI_Deinit();
                    _heciInitRun = false;
                    supported = false;
                }
            }
        }

        /// <summary>
        /// Copies the bytes into a temporary unmanaged buffer, sends them, frees the buffer and
        /// returns the native result unchanged. ExecuteCommand treats results of 0 or less as
        /// failure.
        /// </summary>
        public int SendHeciMessage(byte[] buffer, int timeout)
        {
            var buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(buffer.Length);
            System.Runtime.InteropServices.Marshal.Copy(buffer, 0, buf, buffer.Length);
            var ret = HeciWrapperGen.HECI_SendMessage(buf, buffer.Length, timeout);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buf);
            return ret;
        }

        public byte[] ReceiveMessage(int timeout)
        {
            // A reply longer than maxMessageLength cannot fit. The returned array is trimmed to
            // the count the native call reports.
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(maxMessageLength);
            int ret = HeciWrapperGen.HECI_ReceiveMessage(buffer, maxMessageLength, timeout);

            // A zero or negative count, such as a timeout or an error, gives null rather than an
            // empty array.
            if (ret <= 0)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                return null;
            }

            byte[] temp = new byte[ret];
            System.Runtime.InteropServices.Marshal.Copy(buffer, temp, 0, ret);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            return temp;
        }

        /// <summary>
        /// ReceiveBufLng is used only on the TCP path. On the native path the reply size comes from
        /// maxMessageLength.
        /// </summary>
        public byte[] ExecuteCommand(byte[] Buf, uint ReceiveBufLng)
        {
            lock (MasterLock)
            {
                if (BridgeHostname != null)
                {
                    return ExecuteCommandTCP(Buf, ReceiveBufLng);
                }
                else
                {
                    // After a failed send, the connection is reset, the request is not retried and
                    // the caller gets null. The result of the reconnect is ignored.
                    if (SendHeciMessage(Buf, 4000) <= 0)
                    {
                        Disconnect();
                        Thread.Sleep(50);
                        Connect(_curHeciInterface);
                        return null;
                    }
                    return ReceiveMessage(4000);
                }
            }
        }

        /// <summary>
        /// Opens a new TCP connection per command, sends Buf whole, then reads until the
        /// header-declared length has arrived, the peer stops sending or ReceiveBufLng bytes are
        /// filled.
        /// </summary>
        private byte[] ExecuteCommandTCP(byte[] Buf, uint ReceiveBufLng)
        {
            byte[] TempBuf = new byte[ReceiveBufLng];
            TcpClient TcpCilent = new TcpClient();

            try
            {
                // A failed connect returns null, the same as a failed native send.
                TcpCilent.Connect(BridgeHostname, BridgePort);
            }
            catch (SocketException)
            {
                return null;
            }

            // Socket.ReceiveTimeout is in milliseconds. On expiry Receive throws, and the catch
            // below ends the loop.
            TcpCilent.Client.ReceiveTimeout = 5000;
            TcpCilent.Client.Send(Buf, Buf.Length, SocketFlags.None);

            int len = -1;
            int ret = 0;
            do
            {
                try
                {
                    // Reset before each read so that an exception leaves len at -1, ret unchanged
                    // and the loop condition false.
                    len = -1;
                    len = TcpCilent.Client.Receive(TempBuf, ret, (int)((long)ReceiveBufLng - ret), SocketFlags.None);
                    ret += len;
                }
                catch (Exception) { }
                // Once 16 bytes are in, the header length is known. For example, ReceiveBufLng 100
                // and a length field of 20 give an expected 32 bytes. After 32 bytes the buffer is
                // trimmed to 32 and the loop stops.
                if(ret >= 16)
                {
                    var expMsgLen = GetHeciResponseMessageLength(TempBuf);
                    if(ret >= expMsgLen)
                    {
                        // full message was received
                        var msgLen = expMsgLen;
                        // When the message exactly fills the buffer, no copy is needed.
                        if (TempBuf.Length == msgLen)
                            break;
                        
                        var res = new byte[msgLen];
                        Array.Copy(TempBuf, res, msgLen);
                        TempBuf = res;
                        break;
                    }
                }
            } while (len > 0 && ret < ReceiveBufLng);

            TcpCilent.Close();
            // If data arrived but the loop ended early, the untrimmed ReceiveBufLng-sized buffer
            // is returned, zero-padded past the received bytes.
            if (ret == 0) return null;

            return TempBuf;
        }

        #region IDisposable Members

        private void ReleaseUnmanagedResources()
        {
            Disconnect();
        }

        /// <summary>
        /// Both the Dispose and finalizer paths only disconnect. Because Disconnect is guarded by
        /// supported, calling both is harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleaseUnmanagedResources();
        }

        /// <summary>
        /// Suppressing finalization avoids a second, no-op Disconnect from the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called, releasing the native connection when the object
        /// is collected.
        /// </summary>
        ~HeciWrapper()
        {
            Dispose(false);
        }
        #endregion

    }
}
