/*
 * Brings up an FTP server on the board. It mounts the SD card, enables WiFi with a static address
 * and retries joining until the link is up, then starts an FTP server on port 21 rooted at the SD
 * card. The order matters: the filesystem and the IP address must be ready before the server is
 * created with wifi.IPAddress.
 */
using Microsoft.SPOT;
using System.Threading;

// GHI-specific
using GHI.Premium.IO;

namespace FTP
{
    public class Program
    {
        private static WifiManager wifi;
        private static FTPServer ftp;
        private static PersistentStorage _sd;

        public static void Main()
        {
            Debug.Print("");
            Debug.Print("ELRARIO FTP Server");
            Debug.Print("---------------------");

            Debug.Print(">> Mounting SD...");
            _sd = new PersistentStorage("SD");
            _sd.MountFileSystem();
            Debug.Print(">> SD MOUNTED");

            Debug.Print(">> Enabling WiFi...");
            wifi = new WifiManager();
            wifi.SSID = "OBVAREX WiFi";
            wifi.Password = "";
            wifi.Enable(WifiManager.InfrastructureType.AP, WifiManager.ConnectionType.STATIC);

            // Enable has already tried one join. Each failed pass here waits about five seconds in
            // total, then scans and joins again.
            while (!wifi.Connected)
            {
                Thread.Sleep(1000);

                if (wifi.Connected)
                {
                    break;
                }
                Debug.Print(">> NO CONNECTION <<");
                wifi.JoinNetwork();
                Thread.Sleep(4000);
            }

            Debug.Print(">> CONNECTED: " + wifi.IPAddress);

            Debug.Print(">> Starting FTP server...");
            ftp = new FTPServer(wifi.IPAddress, 21, "ELRARIO");
            ftp.AddLogin("<username>", "<password>", @"\SD\", new FTPServer.UserPermissions(true, true, true, true, true, true));
            ftp.AllowAnonymous = true;
            ftp.AnonymousRoot = @"\SD\";
            ftp.DebugMode = true;
            ftp.Start();
            Debug.Print(">> FTP server STARTED");
            // Main must not return, so the server keeps running.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
