// The stand-in driver's own calls (stubs/nfapi.c), for the example and the tests.
using System.Runtime.InteropServices;

static class Stub
{
    [DllImport("nfapi")] public static extern int nfstub_open(ulong id, byte[] info);
    [DllImport("nfapi")] public static extern int nfstub_data(ulong id, int @in, byte[] buf, int len);
    [DllImport("nfapi")] public static extern int nfstub_read(byte[] buf);
}
