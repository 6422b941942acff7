/*
 * Drives the FTP server through real loopback sockets. Each test gets a fresh temporary working
 * directory holding a mounted SD folder, plus its own server on a port found free. A small client
 * sends control lines one at a time and opens passive or active data connections. The tests cover
 * an upload, download, rename, listing and removal round trip, and the refusals for a wrong
 * password, the read-only anonymous login and a login without delete rights. They also check that
 * paths stop at the login's root, and that WifiManager reports a connection at the stub
 * interface's address.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FTP;
using GHI.Premium.IO;
using Xunit;

namespace Tests
{
    public class FtpTests
    {
        private readonly int _port;

        /// <summary>
        /// Mounts the SD card and starts the server as Program.Main does, in a new working directory and on a free port
        /// </summary>
        public FtpTests()
        {
            // xUnit builds a new instance for each test, so every test starts in an empty
            // directory; LocalPath resolves against this process-wide working directory.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            new PersistentStorage("SD").MountFileSystem();

            // Binding port 0 and reading the chosen port back finds one that was free a moment ago
            // for the server to take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            FTPServer ftp = new FTPServer("127.0.0.1", _port, "ELRARIO");
            ftp.AddLogin("<username>", "<password>", @"\SD\", new FTPServer.UserPermissions(true, true, true, true, true, true));
            // Same root as the first login, but CanDelete is false.
            ftp.AddLogin("keeper", "secret", @"\SD\", new FTPServer.UserPermissions(true, true, false, true, true, true));
            ftp.AllowAnonymous = true;
            ftp.AnonymousRoot = @"\SD\";
            ftp.DebugMode = true;
            // Start returns at once; the server keeps running on background threads and is never
            // stopped.
            ftp.Start();
        }

        private class Client : IDisposable
        {
            private readonly TcpClient _control;
            private readonly StreamReader _reader;
            public readonly string LoginReply;

            public Client(int port, string user, string password)
            {
                _control = new TcpClient("127.0.0.1", port);
                _reader = new StreamReader(_control.GetStream());
                Assert.StartsWith("220 ELRARIO", _reader.ReadLine());
                Command("USER " + user);
                // The PASS reply is kept, not asserted, so tests can check a 530 refusal as well
                // as a 230.
                LoginReply = Command("PASS " + password);
            }

            public string Command(string line)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
                _control.GetStream().Write(bytes, 0, bytes.Length);
                // The server sends one line per reply, so a single ReadLine pairs each command
                // with its answer; a transfer's second reply line is read in Data.
                return _reader.ReadLine();
            }

            /// <summary>
            /// Runs a command over a passive data connection, or an active one, sending upload or returning what arrives
            /// </summary>
            public string Data(string command, string upload = null, bool active = false)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                TcpClient data = null;
                if (active)
                {
                    listener.Start();
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    // The port goes out as high and low byte, for example 50000 as "195,80",
                    // matching how the server rebuilds it.
                    Assert.StartsWith("200", Command("PORT 127,0,0,1," + (port >> 8) + "," + (port & 255)));
                }
                else
                {
                    // From "227 Entering Passive Mode (127,0,0,1,195,80)" the text inside the
                    // parentheses splits into six numbers; the client connects before sending the
                    // command, and the server's Accept picks the connection up.
                    string[] numbers = Command("PASV").Split('(', ')')[1].Split(',');
                    data = new TcpClient("127.0.0.1", Int32.Parse(numbers[4]) * 256 + Int32.Parse(numbers[5]));
                }
                // The server sends 150 before it accepts or connects, so reading it here comes
                // before AcceptTcpClient in active mode.
                Assert.StartsWith("150", Command(command));
                // In active mode data is still null, so the server's incoming connection is
                // accepted; either way, the using closes the client's end.
                using (data = data ?? listener.AcceptTcpClient())
                {
                    listener.Stop();
                    if (upload != null)
                    {
                        data.GetStream().Write(Encoding.UTF8.GetBytes(upload));
                        // Disposing the connection after the write ends the server's CopyTo for
                        // STOR; uploads return an empty string.
                        upload = "";
                    }
                    else
                    {
                        // Reads until the server closes the data connection once its handler is
                        // done.
                        upload = new StreamReader(data.GetStream()).ReadToEnd();
                    }
                }
                Assert.StartsWith("226", _reader.ReadLine());
                return upload;
            }

            public void Dispose()
            {
                // The 221 reply is read by Command and discarded.
                Command("QUIT");
                _control.Close();
            }
        }

        [Fact]
        public void ServesTheSDCard()
        {
            using (Client client = new Client(_port, "<username>", "<password>"))
            {
                Assert.StartsWith("230", client.LoginReply);
                client.Data("STOR hello.txt", "hello");
                // "hello.txt" under root "\SD\" lands at SD/hello.txt in the working directory.
                Assert.Equal("hello", File.ReadAllText("SD/hello.txt"));
                Assert.Equal("hello", client.Data("RETR hello.txt", active: true));

                Assert.StartsWith("257", client.Command("MKD folder"));
                Assert.StartsWith("350", client.Command("RNFR hello.txt"));
                // Relative to the current directory "/", so the file moves into folder under a new
                // name.
                Assert.StartsWith("250", client.Command("RNTO folder/renamed.txt"));
                Assert.StartsWith("250", client.Command("CWD folder"));
                // The 5-byte file shows as a right-padded size, followed by a month, day and time
                // stamp.
                Assert.Matches(@"^-rw-r--r-- 1 owner group +5 \w{3} \d\d \d\d:\d\d renamed\.txt\r\n$", client.Data("LIST"));
                // An absolute path is resolved without the current directory "/folder".
                Assert.Equal("213 5", client.Command("SIZE /folder/renamed.txt"));

                Assert.StartsWith("250", client.Command("DELE renamed.txt"));
                Assert.StartsWith("250", client.Command("CDUP"));
                Assert.StartsWith("250", client.Command("RMD folder"));
                Assert.Empty(Directory.GetFileSystemEntries("SD"));
            }
        }

        [Fact]
        public void RefusesWhatALoginMayNotDo()
        {
            File.WriteAllText("SD/kept.txt", "kept");
            // This file lies in the working directory, one level above the SD root.
            File.WriteAllText("outside.txt", "outside");

            using (Client client = new Client(_port, "<username>", "wrong"))
            {
                Assert.StartsWith("530", client.LoginReply);
                Assert.StartsWith("530", client.Command("PWD"));
            }
            using (Client client = new Client(_port, "anonymous", "guest"))
            {
                Assert.StartsWith("230", client.LoginReply);
                Assert.Equal("kept", client.Data("RETR kept.txt"));
                Assert.Equal("kept.txt\r\n", client.Data("NLST"));
                // Refused by the permission check before any data connection, so no 150 is
                // awaited.
                Assert.StartsWith("550", client.Command("STOR new.txt"));
                Assert.StartsWith("550", client.Command("DELE kept.txt"));
            }
            using (Client client = new Client(_port, "keeper", "secret"))
            {
                // keeper's CanDelete is false, so the file is left in place.
                Assert.StartsWith("550", client.Command("DELE kept.txt"));
                Assert.True(File.Exists("SD/kept.txt"));

                // Resolve drops ".." at "/", so two levels up stays at the root.
                Assert.StartsWith("250", client.Command("CWD ../.."));
                Assert.Equal("257 \"/\" is the current directory", client.Command("PWD"));
                // "../outside.txt" resolves to "/outside.txt", that is SD/outside.txt, which does
                // not exist.
                Assert.StartsWith("550", client.Command("SIZE ../outside.txt"));
            }
        }

        [Fact]
        public void WifiManagerBringsUpTheLink()
        {
            WifiManager wifi = new WifiManager();
            wifi.Enable(WifiManager.InfrastructureType.AP, WifiManager.ConnectionType.STATIC);

            Assert.True(wifi.Connected);
            // Expects the address the stub network interface reports.
            Assert.Equal(Environment.GetEnvironmentVariable("WIFI_IP_ADDRESS") ?? "127.0.0.1", wifi.IPAddress);
        }
    }
}
