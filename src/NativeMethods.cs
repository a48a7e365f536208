/*
 * Declares the nfapi library's P/Invoke entry points and the native layouts they exchange. A
 * HANDLER filled from NFAPI_EH is marshalled to nf_init as a table of function pointers. Native
 * code then calls those delegates with raw connection-record pointers and buffers, and
 * convertTcpConn copies such a record into the managed NF_TCP_CONN_INFO. The other imports take a
 * connection id or act on the whole driver. They return an int status, except nf_free, which
 * returns nothing, and nf_setTCPTimeout, which returns a UInt32.
 */
using System;
using System.Runtime.InteropServices;
using nfapi;
using nfapinet;

namespace nfapi
{
    /// <summary>
    /// Native TCP connection record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    unsafe struct _NF_TCP_CONN_INFO
    {
        /// <summary>
        /// Pack = 1 removes padding, so the fields sit back to back: 4+4+1+2 bytes, then the two
        /// address buffers. With a 28-byte NF_MAX_ADDRESS_LENGTH the record is 67 bytes.
        /// </summary>
        public UInt32 filteringFlag;
        public UInt32 processId;
        public byte direction;
        public ushort ip_family;
        public fixed byte localAddress[(int)NF_CONSTS.NF_MAX_ADDRESS_LENGTH];
        public fixed byte remoteAddress[(int)NF_CONSTS.NF_MAX_ADDRESS_LENGTH];
    }

    delegate void ThreadEvent();
    unsafe delegate void TcpConnEvent(UInt64 id, _NF_TCP_CONN_INFO* pConnInfo);
    unsafe delegate void DataEvent(UInt64 id, SByte* buf, int len);
    delegate void IdEvent(UInt64 id);

    /// <summary>
    /// The event table handed to nf_init, in NF_EventHandler's order; null where NFAPI_EH has none.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class HANDLER
    {
        /// <summary>
        /// Field order is the native table's slot order, so moving, adding or removing a field
        /// shifts every later slot onto the wrong callback.
        /// </summary>
        public ThreadEvent threadStart, threadEnd;
        public TcpConnEvent tcpConnectRequest, tcpConnected, tcpClosed;
        public DataEvent tcpReceive, tcpSend;
        public IdEvent tcpCanReceive, tcpCanSend;
        /// <summary>
        /// Left at IntPtr.Zero, these slots reach native code as null function pointers.
        /// </summary>
        public IntPtr udpCreated, udpConnectRequest, udpClosed, udpReceive, udpSend;
        public IdEvent udpCanReceive, udpCanSend;
    }
}

/// <summary>
/// Native calls into the nfapi driver library.
/// </summary>
unsafe class NativeMethods
{
    /// <summary>
    /// Static, so the collector never frees the delegates that native code calls.
    /// </summary>
    public static HANDLER m_eh = new HANDLER
    {
        threadStart = NFAPI_EH.threadStart,
        threadEnd = NFAPI_EH.threadEnd,
        tcpConnected = NFAPI_EH.tcpConnected,
        tcpClosed = NFAPI_EH.tcpClosed,
        tcpReceive = NFAPI_EH.tcpReceive,
        tcpSend = NFAPI_EH.tcpSend,
        tcpCanReceive = NFAPI_EH.tcpCanReceive,
        tcpCanSend = NFAPI_EH.tcpCanSend,
        udpCanReceive = NFAPI_EH.udpCanReceive,
        udpCanSend = NFAPI_EH.udpCanSend
    };

    [DllImport("nfapi")] public static extern int nf_init(String driverName, HANDLER pHandler);
    [DllImport("nfapi")] public static extern void nf_free();
    [DllImport("nfapi")] public static extern int nf_tcpSetConnectionState(UInt64 id, int suspended);
    [DllImport("nfapi")] public static extern int nf_tcpPostSend(UInt64 id, SByte* buf, int len);
    [DllImport("nfapi")] public static extern int nf_tcpPostReceive(UInt64 id, SByte* buf, int len);
    [DllImport("nfapi")] public static extern int nf_tcpClose(UInt64 id);
    [DllImport("nfapi")] public static extern int nf_udpSetConnectionState(UInt64 id, int suspended);
    [DllImport("nfapi")] public static extern int nf_deleteRules();
    [DllImport("nfapi")] public static extern UInt32 nf_setTCPTimeout(UInt32 timeout);
    [DllImport("nfapi")] public static extern int nf_tcpDisableFiltering(UInt64 id);
    [DllImport("nfapi")] public static extern int nf_udpDisableFiltering(UInt64 id);
    [DllImport("nfapi")] public static extern int nf_disableFiltering();

    /// <summary>
    /// Copies each field from the native record. The addresses become new managed arrays of
    /// NF_MAX_ADDRESS_LENGTH bytes, so they stay usable after the native pointer is gone.
    /// </summary>
    public static void convertTcpConn(NF_TCP_CONN_INFO ci, _NF_TCP_CONN_INFO* pConnInfo)
    {
        int len = (int)NF_CONSTS.NF_MAX_ADDRESS_LENGTH;
        ci.filteringFlag = pConnInfo->filteringFlag;
        ci.processId = pConnInfo->processId;
        ci.direction = pConnInfo->direction;
        ci.ip_family = pConnInfo->ip_family;
        ci.localAddress = new ReadOnlySpan<byte>(pConnInfo->localAddress, len).ToArray();
        ci.remoteAddress = new ReadOnlySpan<byte>(pConnInfo->remoteAddress, len).ToArray();
    }
}
