/*
 * Drives NFAPI through the Stub calls with PassThrough as handler, checking both the returned
 * statuses and the console trace PassThrough writes. Each test captures Console output in its own
 * StringWriter, initializes, acts on connections by id and then frees. That way the next test
 * starts uninitialized, which Errors relies on for its first assertion.
 */
using System;
using System.IO;
using System.Text;
using nfapinet;
using Xunit;
using static nfapinet.NF_STATUS;

// One class: the stand-in driver and NFAPI_EH are process-wide.
public class NfapiTests
{
    readonly StringWriter output = new StringWriter();

    public NfapiTests() { Console.SetOut(output); }

    /// <summary>
    /// Turns each line break into a comma, so two events read "threadStart,threadEnd," with a
    /// trailing comma.
    /// </summary>
    string Events() { return output.ToString().ReplaceLineEndings(","); }

    static void Open(ulong id)
    {
        byte[] info = new byte[67];
        info[4] = 7; info[8] = (byte)NF_DIRECTION.NF_D_IN; info[9] = 2; // processId, direction, ip_family
        new byte[] { 2, 0, 0, 80, 127, 0, 0, 1 }.CopyTo(info, 39);
        Stub.nfstub_open(id, info);
    }

    /// <summary>
    /// Direction 0 goes out and 1 comes in. The 9-byte buffer holds the short strings these tests
    /// send.
    /// </summary>
    static string Pass(ulong id, int dir, string text)
    {
        byte[] buf = new byte[9];
        Stub.nfstub_data(id, dir, Encoding.ASCII.GetBytes(text), text.Length);
        return Encoding.ASCII.GetString(buf, 0, Stub.nfstub_read(buf));
    }

    [Fact]
    public void TcpConnection()
    {
        NFAPI.nf_init("nfdriver", new PassThrough());
        Open(1);
        Assert.Equal("out", Pass(1, 0, "out"));
        Assert.Equal("in!", Pass(1, 1, "in!"));
        // Setting state 0 (not suspended) is what yields the tcpCanReceive and tcpCanSend lines in
        // the expected trace.
        NFAPI.nf_tcpSetConnectionState(1, 0);
        NFAPI.nf_tcpClose(1);
        NFAPI.nf_free();
        string conn = "1 pid 7 direction 1 family 2 remote 127.0.0.1:80,";
        Assert.Equal("threadStart,tcpConnected " + conn + "tcpSend 1 3: NF_STATUS_SUCCESS,tcpReceive 1 3: NF_STATUS_SUCCESS,"
            + "tcpCanReceive 1,tcpCanSend 1,tcpClosed " + conn + "threadEnd,", Events());
    }

    [Fact]
    public void UdpSocket()
    {
        NFAPI.nf_init("nfdriver", new PassThrough());
        Stub.nfstub_open(2, null);
        NFAPI.nf_udpSetConnectionState(2, 0);
        Assert.Equal(NF_STATUS_SUCCESS, NFAPI.nf_udpDisableFiltering(2));
        NFAPI.nf_free();
        Assert.Equal("threadStart,udpCanReceive 2,udpCanSend 2,threadEnd,", Events());
    }

    [Fact]
    public void DriverWide()
    {
        NFAPI.nf_init("nfdriver", new PassThrough());
        Open(3);
        Open(4);
        // With filtering off for one connection, or for the whole driver, data still passes
        // through but never reaches tcpSend or tcpReceive, as the DoesNotMatch below checks.
        Assert.Equal(NF_STATUS_SUCCESS, NFAPI.nf_tcpDisableFiltering(3));
        Assert.Equal("a", Pass(3, 0, "a"));
        Assert.Equal(NF_STATUS_SUCCESS, NFAPI.nf_disableFiltering());
        Assert.Equal("b", Pass(4, 1, "b"));
        Assert.DoesNotMatch("tcpSend|tcpReceive", Events());
        Assert.Equal(NF_STATUS_SUCCESS, NFAPI.nf_deleteRules());
        NFAPI.nf_setTCPTimeout(5000);
        // Each call returns the previous timeout, so setting 9000 yields the 5000 set just before.
        Assert.Equal(5000u, NFAPI.nf_setTCPTimeout(9000));
        NFAPI.nf_free();
    }

    [Fact]
    public void Errors()
    {
        Assert.Equal(NF_STATUS_NOT_INITIALIZED, NFAPI.nf_tcpClose(1));
        // A failed init prints nothing, not even threadStart.
        Assert.Equal(NF_STATUS_FAIL, NFAPI.nf_init("", new PassThrough()));
        Assert.Empty(Events());
        NFAPI.nf_init("nfdriver", new PassThrough());
        Assert.Equal(NF_STATUS_INVALID_ENDPOINT_ID, NFAPI.nf_tcpClose(9));
        NFAPI.nf_free();
    }
}
