/*
 * Runs one TCP connection through PassThrough. It starts filtering, opens connection 1 from a
 * hand-built record, pushes one message each way and reads back what came out, then suspends,
 * resumes and closes it before freeing NFAPI.
 */
using System;
using System.Text;
using nfapinet;

// PassThrough filters a TCP connection that the stand-in driver (stubs/) opens.
Console.WriteLine($"nf_init: {NFAPI.nf_init("nfdriver", new PassThrough())}");
// 67 bytes is the packed _NF_TCP_CONN_INFO when NF_MAX_ADDRESS_LENGTH is 28: processId sits at 4,
// direction at 8, ip_family at 9 (low byte), localAddress at 11 and remoteAddress at 39.
byte[] info = new byte[67];
info[4] = 42; info[8] = (byte)NF_DIRECTION.NF_D_OUT; info[9] = 2; // processId, direction, ip_family AF_INET
new byte[] { 2, 0, 0x1F, 0x90, 127, 0, 0, 1 }.CopyTo(info, 11); // localAddress 127.0.0.1:8080
new byte[] { 2, 0, 0, 80, 127, 0, 0, 1 }.CopyTo(info, 39); // remoteAddress 127.0.0.1:80
Console.WriteLine($"open: {(NF_STATUS)Stub.nfstub_open(1, info)}");
byte[] buf = new byte[64];
foreach (var (dir, text, side) in new[] { (0, "GET /", "network"), (1, "200 OK", "program") })
{
    Console.WriteLine($"data: {(NF_STATUS)Stub.nfstub_data(1, dir, Encoding.ASCII.GetBytes(text), text.Length)}");
    Console.WriteLine($"reached the {side}: {Encoding.ASCII.GetString(buf, 0, Stub.nfstub_read(buf))}");
}
Console.WriteLine($"suspend: {NFAPI.nf_tcpSetConnectionState(1, 1)}");
Console.WriteLine($"resume: {NFAPI.nf_tcpSetConnectionState(1, 0)}");
// Id 2 was never opened here, so this close has no connection to act on.
Console.WriteLine($"close id 2: {NFAPI.nf_tcpClose(2)}");
Console.WriteLine($"close id 1: {NFAPI.nf_tcpClose(1)}");
NFAPI.nf_free();
