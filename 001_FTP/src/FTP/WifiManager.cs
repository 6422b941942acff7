using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.SPOT;
using Microsoft.SPOT.Net.NetworkInformation;
using Microsoft.SPOT.Hardware;

using GHI.Premium.IO;
using GHI.Premium.Net;

namespace FTP
{
    /// <summary>
    /// Exception raised whenever the system cannot find a WiFi interface
    /// </summary>
    public class NoWiFiAdapterException : Exception
    {
        public NoWiFiAdapterException() { }
        public NoWiFiAdapterException(String message) : base(message) { }
        public NoWiFiAdapterException(String message, Exception inner) : base(message, inner) { }
    }

    /*
     * Public class that manages WiFi adapters.
     * 
     */
    public class WifiManager
    {  
        #region public declarations
        /// <summary>
        /// Commomly used WiFi enumerations 
        /// </summary>
        public enum InfrastructureType { AP, AD_HOC };
        public enum ConnectionType { STATIC, DHCP }
        #endregion

        #region private fields
        private WiFiRS9110 _wifi;
        private bool _useDebug;

        // WiFi default connection
        private string _wifi_SSID;                                                          // place here the name for your access point
        private string _wifi_Password;                                                      // password to access the AP
        #endregion


        #region public methods
        /// <summary>
        /// Constructor; debug information is enabled
        /// </summary>
        public WifiManager()
        {
            _useDebug = true;
            _wifi_SSID = "OBVAREX WiFi";
            _wifi_Password = "";
            // Throws NoWiFiAdapterException when no 802.11 interface exists, so a missing adapter
            // fails at construction rather than in Enable.
            WiFiAvailable();
        }


        /// <summary>
        /// Must run before Connected, which otherwise throws on the unset adapter; JoinNetwork and
        /// the address properties catch that and only log or fall back.
        /// </summary>
        public void Enable(InfrastructureType infrastructure, ConnectionType connection)
        {
            // Enable the wi-fi adapter. The constructor takes the SPI module, the control pins and the clock rate as arguments.
            if (_useDebug) Debug.Print("Enable WiFi Adapter");
            _wifi = new WiFiRS9110(SPI.SPI_module.SPI2, (Cpu.Pin)10, (Cpu.Pin)18, (Cpu.Pin)20, 4000);
            if (!_wifi.IsOpen) _wifi.Open();
            // Handlers are attached before the stack is assigned and the network joined, so events
            // raised by those steps are logged.
            _wifi.NetworkAddressChanged += new NetworkInterfaceExtension.NetworkAddressChangedEventHandler(wifi_NetworkAddressChanged);
            _wifi.WirelessConnectivityChanged += new WiFiRS9110.WirelessConnectivityChangedEventHandler(wifi_WirelessConnectivityChanged);
            NetworkInterfaceExtension.AssignNetworkingStackTo(_wifi);
            // The connection type only matters for AP mode; the ad hoc branch ignores it.
            if (infrastructure == InfrastructureType.AP)
            {
                // connecting to AP infrastructure
                if (connection == ConnectionType.DHCP)
                {
                    // Enable dhcp on the Wi-Fi Adapter.
                    if (!_wifi.NetworkInterface.IsDhcpEnabled)
                        _wifi.NetworkInterface.EnableDhcp();    // Obtain an address by dhcp.
                }
                else
                {
                    _wifi.NetworkInterface.EnableStaticIP("203.0.113.58", "255.255.254.0", "203.0.113.1");
                }
                // A failed join is only logged, so callers must poll Connected and call
                // JoinNetwork again.
                JoinNetwork();
            }
            else // infrastrucure does not exsit, create an Ad Hoc
            {
                _wifi.StartAdHocHost("ELRARIO-AD-HOC", SecurityMode.Open, "", 10);
            }
        }

        private void WiFiAvailable()
        {
            NetworkInterface[] myInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in myInterfaces)
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    Debug.Print("Found a wireless interface");
                    return;
                }
            }
            Debug.Print("No wireless interface available");
            throw new NoWiFiAdapterException();
        }


        public void JoinNetwork()
        {
            // Every exception from scanning or joining is swallowed and at most printed, so this
            // method never throws to its caller.
            try
            {
                // Scan is filtered by the configured SSID; when several access points match, only
                // the first returned is joined.
                var aps = _wifi.Scan(_wifi_SSID);
                if (aps != null && aps.Length > 0)
                {
                    _wifi.Join(aps[0], _wifi_Password);
                    if (_useDebug)
                    {
                        Debug.Print(_wifi_SSID);
                    }
                }
                else
                {
                    if (_useDebug)
                    {
                        Debug.Print("*** " + _wifi_SSID + " was not found");
                    }
                }
            }
            catch (Exception e)
            {
                if (_useDebug)
                {
                    Debug.Print("!!! Exception : " + e.Message);
                }
            }
        }
        #endregion

        #region public properties
        /// <summary>
        /// Property to get and set the WiFi SSID referred to the default Access Point
        /// </summary>
        public string SSID
        {
            get { return _wifi_SSID; }
            // The new value is only used on the next JoinNetwork call; setting it does not rejoin.
            set
            {
                _wifi_SSID = value;
            }
        }

        /// <summary>
        /// Property to get and set the WiFi Password referred to the default Access Point
        /// </summary>
        public string Password
        {
            get { return _wifi_Password; }
            set { _wifi_Password = value; }
        }
        #endregion

        #region wifi_ event handling
        void wifi_NetworkAddressChanged(object sender, Microsoft.SPOT.EventArgs e)
        {
            if (_useDebug) Debug.Print("***Network Address Changed , IP Address : " + _wifi.NetworkInterface.IPAddress);
        }

        void wifi_WirelessConnectivityChanged(object sender, WiFiRS9110.WirelessConnectivityEventArgs e)
        {
            if (_useDebug)
            {
                Debug.Print("***Wireless Connectivity Changed");
                if (e != null) Debug.Print("***RSSI : " + e.NetworkInformation.RSSI);
                Debug.Print("***IP Address : " + _wifi.NetworkInterface.IPAddress);
            }
            AvailabilityChanged(e.IsConnected);
        }
        public bool Connected {
            // No guard here: reading this before Enable throws, unlike the address properties.
            get { return _wifi.IsLinkConnected;  }
        }

        /// <summary>
        /// Property to retrieve the gateway address
        /// </summary>
        public string GatewayAddress
        {
            get {
                // Each address getter returns a fixed fallback when the interface throws, for
                // example before Enable, which callers cannot tell from a real value.
                try
                {
                    return _wifi.NetworkInterface.GatewayAddress;
                }
                catch (Exception e)
                {
                    return "0.0.0.0";
                }
            }           
        }
        /// <summary>
        /// Property to retrieve the ip address
        /// </summary>
        public string IPAddress
        {
            get {
                try
                {
                    return _wifi.NetworkInterface.IPAddress;
                }
                catch (Exception e)
                {
                    return "127.0.0.1";
                }
            }
        }
        /// <summary>
        /// Property to retrieve the subnet mask address
        /// </summary>
        public string SubnetMask
        {
            get
            {
                try
                {
                    return _wifi.NetworkInterface.SubnetMask;
                }
                catch (Exception e)
                {
                    return "255.255.255.0";
                }
            }
        }

        void NetworkChange_NetworkAvailabilityChanged(object sender, WiFiRS9110.WirelessConnectivityEventArgs e)
        {
            AvailabilityChanged(e.IsConnected);
        }

        private void AvailabilityChanged(bool IsConnected)
        {
            if (IsConnected)
            {
                if (_useDebug) Debug.Print("Connected to OBVAREX WiFi");
            }
            else
            {
                if (_useDebug) Debug.Print("Disconnected from OBVAREX WiFi");
            }
        }



        #endregion
    }
}
