/*
 * Implements NF_EventHandler by writing one console line per TCP event and per UDP can-receive or
 * can-send event, and by handing every TCP data buffer straight back to NFAPI so it goes on
 * unchanged. Received data goes on through nf_tcpPostReceive and sent data through nf_tcpPostSend,
 * and each line shows the status that call returns; all other UDP events do nothing.
 */
using System;
using System.Net;
using nfapinet;

/// <summary>
/// A caller's filter: prints each event and posts all TCP data on unchanged.
/// </summary>
unsafe class PassThrough : NF_EventHandler
{
    static void Print(string line) { Console.WriteLine(line); }

    static string Conn(ulong id, NF_TCP_CONN_INFO ci)
    {
        byte[] a = ci.remoteAddress;
        return $"{id} pid {ci.processId} direction {ci.direction} family {ci.ip_family} remote {new IPAddress(a[4..8])}:{a[2] << 8 | a[3]}";
    }

    public void threadStart() { Print("threadStart"); }
    public void threadEnd() { Print("threadEnd"); }
    public void tcpConnectRequest(ulong id, NF_TCP_CONN_INFO pConnInfo) { }
    public void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo) { Print("tcpConnected " + Conn(id, pConnInfo)); }
    public void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo) { Print("tcpClosed " + Conn(id, pConnInfo)); }
    public void tcpReceive(ulong id, byte* buf, int len) { Print($"tcpReceive {id} {len}: {NFAPI.nf_tcpPostReceive(id, buf, len)}"); }
    public void tcpSend(ulong id, byte* buf, int len) { Print($"tcpSend {id} {len}: {NFAPI.nf_tcpPostSend(id, buf, len)}"); }
    public void tcpCanReceive(ulong id) { Print($"tcpCanReceive {id}"); }
    public void tcpCanSend(ulong id) { Print($"tcpCanSend {id}"); }
    public void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo) { }
    public void udpConnectRequest(ulong id, NF_UDP_CONN_REQUEST pConnReq) { }
    public void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo) { }
    public void udpReceive(ulong id, byte[] remoteAddress, byte* buf, int len, NF_UDP_OPTIONS options) { }
    public void udpSend(ulong id, byte[] remoteAddress, byte* buf, int len, NF_UDP_OPTIONS options) { }
    public void udpCanReceive(ulong id) { Print($"udpCanReceive {id}"); }
    public void udpCanSend(ulong id) { Print($"udpCanSend {id}"); }
}
