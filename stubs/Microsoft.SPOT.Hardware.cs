// Stand-in for the .NET Micro Framework's Microsoft.SPOT.Hardware (SPI module names and CPU pins): there is
// no board here, so these only name the hardware that the WiFi module's constructor is given.
namespace Microsoft.SPOT.Hardware
{
    public static class SPI
    {
        public enum SPI_module { SPI2 }
    }

    public static class Cpu
    {
        public enum Pin { }
    }
}
