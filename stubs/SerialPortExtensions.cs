// Stand-in for the .NET Micro Framework SerialPort's Flush(), which the NuGet System.IO.Ports SerialPort
// lacks: it flushes the port's stream, sending what is still pending.
namespace System.IO.Ports
{
    public static class SerialPortExtensions
    {
        public static void Flush(this SerialPort port)
        {
            port.BaseStream.Flush();
        }
    }
}
