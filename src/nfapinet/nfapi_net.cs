/*
 * Managed declarations for a packet-filtering API: rule and connection records, status, direction
 * and flag enums, the event interface an application implements, and NFAPI wrappers over
 * NativeMethods. nf_init stores the handler in NFAPI_EH and passes NativeMethods.m_eh to the
 * native side, so native events return through NFAPI_EH to that handler. Most wrappers cast the
 * native integer result to NF_STATUS.
 */
using System;

namespace nfapinet
{
    /// <summary>
    /// Filtering rule; filteringFlag holds NF_FILTERING_FLAG bits and addresses are raw byte arrays
    /// read according to ip_family.
    /// </summary>
    public class NF_RULE
    {
        public int protocol;
        public UInt32 processId;
        public byte direction;
        public ushort localPort;
        public ushort remotePort;
        public ushort ip_family;
        public byte[] localIpAddress;
        public byte[] localIpAddressMask;
        public byte[] remoteIpAddress;
        public byte[] remoteIpAddressMask;
        public UInt32 filteringFlag;
    };

    /// <summary>
    /// Managed copy of a native TCP connection record, filled by NativeMethods.convertTcpConn before each
    /// TCP event reaches the handler.
    /// </summary>
    public class NF_TCP_CONN_INFO
    {
        public UInt32 filteringFlag;
        public UInt32 processId;
        public byte direction;
        public ushort ip_family;
        public byte[] localAddress;
        public byte[] remoteAddress;
    };

    public class NF_UDP_CONN_INFO
    {
        public UInt32 processId;
        public ushort ip_family;
        public byte[] localAddress;
    };

    public class NF_UDP_OPTIONS
    {
        public UInt32 flags;
        public byte[] options;
    };

    public class NF_UDP_CONN_REQUEST
    {
        public UInt32 filteringFlag;
        public UInt32 processId;
        public ushort ip_family;
        public byte[] localAddress;
        public byte[] remoteAddress;
    };

    public enum NF_CONSTS
    {
        NF_MAX_IP_ADDRESS_LENGTH  = 16,
        /// <summary>
        /// Evaluates to 16 + 12 = 28.
        /// </summary>
        NF_MAX_ADDRESS_LENGTH     = (NF_MAX_IP_ADDRESS_LENGTH + 12)
    }

    /// <summary>
    /// Success is zero and every listed failure is negative, so a result below zero marks one of
    /// these errors.
    /// </summary>
    public enum NF_STATUS
    {
        NF_STATUS_IO_ERROR = -4,
        NF_STATUS_NOT_INITIALIZED = -3,
        NF_STATUS_INVALID_ENDPOINT_ID = -2,
        NF_STATUS_FAIL = -1,
        NF_STATUS_SUCCESS = 0,
    }

    public enum NF_DIRECTION
    {
        /// <summary>
        /// Equals NF_D_IN | NF_D_OUT, 1 | 2 = 3.
        /// </summary>
        NF_D_BOTH = 3,
        NF_D_OUT  = 2,
        NF_D_IN   = 1
    }

    /// <summary>
    /// Non-zero values are distinct bits that can be OR-ed, e.g. NF_FILTER |
    /// NF_INDICATE_CONNECT_REQUESTS = 18; NF_ALLOW is the value with no bits set.
    /// </summary>
    public enum NF_FILTERING_FLAG
    {
        NF_BLOCK                    = 1,
        NF_ALLOW                    = 0,
        NF_FILTER                   = 2,
        NF_SUSPENDED                = 4,
        NF_OFFLINE                  = 8,
        NF_INDICATE_CONNECT_REQUESTS= 16
    }

    /// <summary>
    /// Implemented by the application; each connection is identified by the ulong id passed to
    /// every call about it.
    /// </summary>
    public interface NF_EventHandler
    {
        void threadStart();
        void threadEnd();

        void tcpConnectRequest(ulong id, NF_TCP_CONN_INFO pConnInfo);
        void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo);
        void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo);
        
        unsafe void tcpReceive(ulong id, byte* buf, int len);
        unsafe void tcpSend(ulong id, byte* buf, int len);

        void tcpCanReceive(ulong id);
        void tcpCanSend(ulong id);

        void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo);
        void udpConnectRequest(ulong id, NF_UDP_CONN_REQUEST pConnReq);
        void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo);

        unsafe void udpReceive(ulong id, byte[] remoteAddress, byte* buf, int len, NF_UDP_OPTIONS options);
        unsafe void udpSend(ulong id, byte[] remoteAddress, byte* buf, int len, NF_UDP_OPTIONS options);

        void udpCanReceive(ulong id);
        void udpCanSend(ulong id);
    }

    public class NFAPI
    {
        /// <summary>
        /// Sets the handler that NFAPI_EH forwards to, then hands the driver NativeMethods' event table.
        /// </summary>
        public static NF_STATUS nf_init(String driverName, NF_EventHandler pHandler)
        {
            // Assigned before the native call, so NFAPI_EH already has a target if callbacks begin
            // during initialization.
            NFAPI_EH.m_pHandler = pHandler;
            // Any integer the native call returns is cast, including values the enum does not
            // name.
            return (NF_STATUS)NativeMethods.nf_init(driverName, NativeMethods.m_eh);
        }

        public static void nf_free()
        {
            NativeMethods.nf_free();
        }

        public static NF_STATUS nf_tcpSetConnectionState(UInt64 id, int suspended) { return (NF_STATUS)NativeMethods.nf_tcpSetConnectionState(id, suspended); }

        /// <summary>
        /// The pointer is only retyped to sbyte* to match NativeMethods; no data is copied.
        /// </summary>
        public static unsafe NF_STATUS nf_tcpPostSend(UInt64 id, byte* buf, int len ) { return (NF_STATUS)NativeMethods.nf_tcpPostSend(id, (sbyte*)buf, len); }

        public static unsafe NF_STATUS nf_tcpPostReceive(UInt64 id, byte* buf, int len ) { return (NF_STATUS)NativeMethods.nf_tcpPostReceive(id, (sbyte*)buf, len); }

        public static NF_STATUS nf_tcpClose(UInt64 id) { return (NF_STATUS)NativeMethods.nf_tcpClose(id); }

        public static NF_STATUS nf_udpSetConnectionState(UInt64 id, int suspended) { return (NF_STATUS)NativeMethods.nf_udpSetConnectionState(id, suspended); }

        public static NF_STATUS nf_deleteRules() { return (NF_STATUS)NativeMethods.nf_deleteRules(); }

        /// <summary>
        /// Returns the native UInt32 unchanged rather than an NF_STATUS.
        /// </summary>
        public static UInt32 nf_setTCPTimeout(UInt32 timeout) { return NativeMethods.nf_setTCPTimeout(timeout); }

        public static NF_STATUS nf_tcpDisableFiltering(UInt64 id) { return (NF_STATUS)NativeMethods.nf_tcpDisableFiltering(id); }

        public static NF_STATUS nf_udpDisableFiltering(UInt64 id) { return (NF_STATUS)NativeMethods.nf_udpDisableFiltering(id); }
        /// <summary>
        /// Takes no id, unlike the per-connection tcp and udp variants above.
        /// </summary>
        public static NF_STATUS nf_disableFiltering() { return (NF_STATUS)NativeMethods.nf_disableFiltering(); }
    }
}
