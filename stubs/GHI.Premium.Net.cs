// Stand-in for GHI's GHI.Premium.Net WiFi driver (the RS9110 module on SPI). There is no radio here: the
// network that Scan finds and Join links to is this machine, reached through the interface that
// Microsoft.SPOT.Net.NetworkInformation.NetworkInterface stands in for.
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace GHI.Premium.Net
{
    public enum SecurityMode { Open }

    public class WiFiNetworkInfo
    {
        public string SSID;
        public int RSSI;
    }

    public abstract class NetworkInterfaceExtension
    {
        public delegate void NetworkAddressChangedEventHandler(object sender, EventArgs e);

        public event NetworkAddressChangedEventHandler NetworkAddressChanged;

        private Microsoft.SPOT.Net.NetworkInformation.NetworkInterface _networkInterface =
            new Microsoft.SPOT.Net.NetworkInformation.NetworkInterface();

        protected NetworkInterfaceExtension()
        {
            _networkInterface.AddressAssigned += delegate { OnNetworkAddressChanged(); };
        }

        public Microsoft.SPOT.Net.NetworkInformation.NetworkInterface NetworkInterface
        {
            get { return _networkInterface; }
        }

        public static void AssignNetworkingStackTo(NetworkInterfaceExtension networkInterface)
        {
            // This machine's own networking stack serves the stand-in interface: nothing to hand over.
        }

        private void OnNetworkAddressChanged()
        {
            if (NetworkAddressChanged != null) NetworkAddressChanged(this, new EventArgs());
        }
    }

    public class WiFiRS9110 : NetworkInterfaceExtension
    {
        public class WirelessConnectivityEventArgs : EventArgs
        {
            public bool IsConnected;
            public WiFiNetworkInfo NetworkInformation;
        }

        public delegate void WirelessConnectivityChangedEventHandler(object sender, WirelessConnectivityEventArgs e);

        public event WirelessConnectivityChangedEventHandler WirelessConnectivityChanged;

        private bool _isOpen;
        private bool _linkConnected;

        /// <summary>
        /// Every argument is ignored, so no SPI bus or pin is touched, whereas GHI's driver uses
        /// them to reach the RS9110 module.
        /// </summary>
        public WiFiRS9110(SPI.SPI_module spi, Cpu.Pin chipSelect, Cpu.Pin externalInterrupt, Cpu.Pin reset, uint clockRateKhz)
        {
        }

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public bool IsLinkConnected
        {
            get { return _linkConnected; }
        }

        public void Open()
        {
            _isOpen = true;
        }

        public WiFiNetworkInfo[] Scan(string ssid)
        {
            WiFiNetworkInfo info = new WiFiNetworkInfo();
            info.SSID = ssid;
            return new WiFiNetworkInfo[] { info };
        }

        /// <summary>
        /// The link comes up and the event fires at once, whatever the password; GHI's driver must
        /// first associate with the network.
        /// </summary>
        public void Join(WiFiNetworkInfo network, string password)
        {
            _linkConnected = true;
            if (WirelessConnectivityChanged != null)
            {
                WirelessConnectivityEventArgs e = new WirelessConnectivityEventArgs();
                e.IsConnected = true;
                e.NetworkInformation = network;
                WirelessConnectivityChanged(this, e);
            }
        }

        public void StartAdHocHost(string ssid, SecurityMode mode, string key, int channel)
        {
            _linkConnected = true;
        }
    }
}
