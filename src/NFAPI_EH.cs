/*
 * Forwards native callbacks to the single managed NF_EventHandler held in m_pHandler. TCP connect
 * and close events first copy the native record into a new NF_TCP_CONN_INFO through
 * NativeMethods.convertTcpConn. Data events only reinterpret the signed byte pointer as unsigned.
 * m_pHandler must be assigned, as NFAPI.nf_init does, before any callback arrives, or each method
 * throws NullReferenceException.
 */
using System;

unsafe class NFAPI_EH
{
    /// <summary>
    /// Static, so every callback on every thread reaches the same handler instance.
    /// </summary>
    public static nfapinet.NF_EventHandler m_pHandler;

    public static void threadStart()
    {
        m_pHandler.threadStart();
    }

    public static void threadEnd()
    {
        m_pHandler.threadEnd();
    }

    public static void tcpConnected(UInt64 id, nfapi._NF_TCP_CONN_INFO* pConnInfo)
    {
        // A new object for each event, so the handler never receives one that an earlier event
        // filled.
        nfapinet.NF_TCP_CONN_INFO ci = new nfapinet.NF_TCP_CONN_INFO();
        NativeMethods.convertTcpConn(ci, pConnInfo);
        m_pHandler.tcpConnected(id, ci);
    }

    public static void tcpClosed(UInt64 id, nfapi._NF_TCP_CONN_INFO* pConnInfo)
    {
        nfapinet.NF_TCP_CONN_INFO ci = new nfapinet.NF_TCP_CONN_INFO();
        NativeMethods.convertTcpConn(ci, pConnInfo);
        m_pHandler.tcpClosed(id, ci);
    }

    public static void tcpReceive(UInt64 id, SByte* buf, int len)
    {
        // The cast changes only the pointer type; no bytes are copied, and len passes through
        // unchanged.
        m_pHandler.tcpReceive(id, (byte*) buf, len);
    }

    public static void tcpSend(UInt64 id, SByte* buf, int len) 
    {
        m_pHandler.tcpSend(id, (byte*)buf, len);
    }

    public static void tcpCanReceive(UInt64 id)
    {
        m_pHandler.tcpCanReceive(id);
    }

    public static void tcpCanSend(UInt64 id) 
    {
        m_pHandler.tcpCanSend(id);
    }

    public static void udpCanReceive(UInt64 id)
    {
        m_pHandler.udpCanReceive(id);
    }

    public static void udpCanSend(UInt64 id)
    {
        m_pHandler.udpCanSend(id);
    }


};
