// Stand-in for the .NET Micro Framework's Microsoft.SPOT.Net.NetworkInformation: the board's one network
// interface is its WiFi module. Here that interface is this machine: its address is the environment variable
// WIFI_IP_ADDRESS, 127.0.0.1 when unset; gateway and subnet mask read back what EnableStaticIP was given.
using System;

namespace Microsoft.SPOT.Net.NetworkInformation
{
    public enum NetworkInterfaceType { Wireless80211 }

    public class NetworkInterface
    {
        internal event EventHandler AddressAssigned;

        private string _gatewayAddress = "0.0.0.0";
        private string _subnetMask = "0.0.0.0";
        private bool _dhcpEnabled;

        public static NetworkInterface[] GetAllNetworkInterfaces()
        {
            return new NetworkInterface[] { new NetworkInterface() };
        }

        public NetworkInterfaceType NetworkInterfaceType
        {
            get { return NetworkInterfaceType.Wireless80211; }
        }

        public string IPAddress
        {
            get { return Environment.GetEnvironmentVariable("WIFI_IP_ADDRESS") ?? "127.0.0.1"; }
        }

        public string GatewayAddress
        {
            get { return _gatewayAddress; }
        }

        public string SubnetMask
        {
            get { return _subnetMask; }
        }

        public bool IsDhcpEnabled
        {
            get { return _dhcpEnabled; }
        }

        public void EnableDhcp()
        {
            _dhcpEnabled = true;
            OnAddressAssigned();
        }

        public void EnableStaticIP(string ipAddress, string subnetMask, string gatewayAddress)
        {
            _dhcpEnabled = false;
            _subnetMask = subnetMask;
            _gatewayAddress = gatewayAddress;
            OnAddressAssigned();
        }

        private void OnAddressAssigned()
        {
            if (AddressAssigned != null) AddressAssigned(this, System.EventArgs.Empty);
        }
    }
}
