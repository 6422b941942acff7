/*
 * Runs a small FTP server over raw sockets. Start binds a listener, and a background thread
 * accepts clients; each client gets its own thread running Serve, which reads command lines,
 * splits off the verb and hands it to Execute. Execute checks in this order: a login is needed for
 * everything but USER and PASS, then Permitted, then Resolve and LocalPath map the argument to a
 * virtual and a local path, and Found checks the target exists before the command runs. Per-client
 * state lives in a Session, including the data connection that PASV or PORT sets up. Transfer uses
 * that connection once and clears it, so each transfer needs a fresh PASV or PORT. The _logins
 * table is read by every client thread.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.SPOT;

namespace FTP
{
    /*
     * Public class that serves folders of the board over FTP.
     * Each login sees its root folder as "/"; each client is served on its own thread.
     */
    public class FTPServer
    {
        #region public declarations
        /// <summary>
        /// What a login may do beside listing: RETR, STOR, DELE, RNFR/RNTO, MKD and RMD
        /// </summary>
        public class UserPermissions
        {
            /// <summary>
            /// Only Permitted reads these flags; commands outside the six in the summary, such as
            /// LIST, CWD or SIZE, need none of them.
            /// </summary>
            public readonly bool CanRead;
            public readonly bool CanWrite;
            public readonly bool CanDelete;
            public readonly bool CanRename;
            public readonly bool CanMakeDirectory;
            public readonly bool CanRemoveDirectory;

            public UserPermissions(bool canRead, bool canWrite, bool canDelete, bool canRename, bool canMakeDirectory, bool canRemoveDirectory)
            {
                CanRead = canRead;
                CanWrite = canWrite;
                CanDelete = canDelete;
                CanRename = canRename;
                CanMakeDirectory = canMakeDirectory;
                CanRemoveDirectory = canRemoveDirectory;
            }
        }

        /// <summary>
        /// When true, FindLogin accepts the user "anonymous" in any letter case with any password,
        /// read-only and rooted at AnonymousRoot; this check comes before _logins, so a registered
        /// login of that name is never reached.
        /// </summary>
        public bool AllowAnonymous { get; set; }
        /// <summary>
        /// Given in the same board form as a login root, for example "\SD\".
        /// </summary>
        public string AnonymousRoot { get; set; }
        /// <summary>
        /// When true, each received line is printed with "&lt;&lt;", each reply with "&gt;&gt;",
        /// and dropped clients with "!!!".
        /// </summary>
        public bool DebugMode { get; set; }
        #endregion

        #region private fields
        /// <summary>
        /// Looked up in _logins by user name; the password is compared by plain string equality in
        /// FindLogin.
        /// </summary>
        private class Login
        {
            public string Password;
            public string Root;                     // in the board's form: "\SD\"
            public UserPermissions Permissions;

            public Login(string password, string root, UserPermissions permissions)
            {
                Password = password;
                Root = root;
                Permissions = permissions;
            }
        }

        /// <summary>
        /// One per control connection, used only by that client's thread; PASV and PORT each clear
        /// both data fields first, so at most one of PassiveListener and ActiveEndPoint is set at a
        /// time.
        /// </summary>
        private class Session
        {
            public Socket Control;
            public string User;
            public Login Login;
            /// <summary>
            /// Kept in Resolve's form: it starts with "/" and holds no ".", ".." or trailing slash
            /// except for "/" itself.
            /// </summary>
            public string Directory = "/";          // the client's current directory, "/" being the login's root
            public Socket PassiveListener;
            public IPEndPoint ActiveEndPoint;
            public string RenameFrom;
        }

        /// <summary>
        /// Gets the data connection's stream; Transfer closes it after the handler returns, and
        /// that close is how the client sees the end of the data.
        /// </summary>
        private delegate void DataHandler(Stream data);

        private string _address;
        private int _port;
        private string _name;
        /// <summary>
        /// Maps user name to Login; AddLogin replaces any entry already under that name.
        /// </summary>
        private Hashtable _logins = new Hashtable();
        private Socket _listener;
        #endregion

        #region public methods
        public FTPServer(string address, int port, string name)
        {
            _address = address;
            _port = port;
            _name = name;
        }

        public void AddLogin(string username, string password, string root, UserPermissions permissions)
        {
            _logins[username] = new Login(password, root, permissions);
        }

        /// <summary>
        /// Listens on the address and port given to the constructor and returns; clients are accepted on a thread of their own
        /// </summary>
        public void Start()
        {
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _listener.Bind(new IPEndPoint(IPAddress.Parse(_address), _port));
            // Backlog of up to 10 pending connections waiting for Accept.
            _listener.Listen(10);
            // Returns at once; the accept loop runs on a background thread, which does not keep
            // the process alive on its own.
            StartThread(AcceptClients);
        }
        #endregion

        #region client handling
        private static void StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        private void AcceptClients()
        {
            while (true)
            {
                Socket client = _listener.Accept();
                // client is declared inside the loop body, so each delegate captures its own
                // socket, not the latest one.
                StartThread(delegate { Serve(client); });
            }
        }

        private void Serve(Socket client)
        {
            Session session = new Session();
            session.Control = client;
            try
            {
                // ReadLine returns null when the client closes the connection, which ends the loop
                // below.
                StreamReader reader = new StreamReader(new NetworkStream(client), Encoding.UTF8);
                Reply(session, "220 " + _name + " FTP server ready");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (DebugMode) Debug.Print("<< " + line);
                    // Example: "RNTO folder/renamed.txt" gives command "RNTO" and argument
                    // "folder/renamed.txt"; "cdup" gives "CDUP" and "". Later spaces stay in the
                    // argument, so names containing spaces survive.
                    int space = line.IndexOf(' ');
                    string command = (space < 0 ? line : line.Substring(0, space)).ToUpper();
                    string argument = space < 0 ? "" : line.Substring(space + 1);
                    // QUIT is handled here, not in Execute, because only this loop can end the
                    // session; it works even before login.
                    if (command == "QUIT")
                    {
                        Reply(session, "221 Goodbye");
                        break;
                    }
                    // A failing command, such as a file I/O error, becomes a 550 reply carrying
                    // the exception message, and the session goes on; failures while reading or
                    // replying reach the outer catch and end only this client.
                    try
                    {
                        Execute(session, command, argument);
                    }
                    catch (Exception e)
                    {
                        Reply(session, "550 " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugMode) Debug.Print("!!! Client dropped : " + e.Message);
            }
            // Releases a passive listener left open by a PASV that was never followed by a
            // transfer.
            ClosePassive(session);
            client.Close();
        }

        private void Reply(Session session, string reply)
        {
            if (DebugMode) Debug.Print(">> " + reply);
            // Replies are sent on the socket directly and end in CRLF, one line per reply.
            session.Control.Send(Encoding.UTF8.GetBytes(reply + "\r\n"));
        }

        private Login FindLogin(string user, string password)
        {
            // A PASS sent before any USER lands here and fails with 530.
            if (user == null) return null;
            // A fresh anonymous Login is built on each attempt; the password is stored but never
            // checked.
            if (AllowAnonymous && user.ToLower() == "anonymous") return new Login(password, AnonymousRoot, new UserPermissions(true, false, false, false, false, false));

            Login login = (Login)_logins[user];
            // Gives null for an unknown user or a wrong password, which Execute answers with 530.
            return login != null && login.Password == password ? login : null;
        }

        private static bool Permitted(UserPermissions permissions, string command)
        {
            // Unlisted commands, including unknown ones, pass here and later reach Execute's 502
            // default.
            switch (command)
            {
                case "RETR": return permissions.CanRead;
                case "STOR": return permissions.CanWrite;
                case "DELE": return permissions.CanDelete;
                case "RNFR":
                case "RNTO": return permissions.CanRename;
                case "MKD": return permissions.CanMakeDirectory;
                case "RMD": return permissions.CanRemoveDirectory;
                default: return true;
            }
        }

        /// <summary>
        /// Whether what a command works on is there: a file, a directory, or either
        /// </summary>
        private static bool Found(string command, string local)
        {
            // The commands not listed, such as STOR, MKD and RNTO, pass unchecked, so STOR creates
            // or overwrites. NLST or LIST given a file path fails, because they need a directory.
            switch (command)
            {
                case "RETR":
                case "SIZE":
                case "DELE": return File.Exists(local);
                case "CWD":
                case "CDUP":
                case "LIST":
                case "NLST":
                case "RMD": return Directory.Exists(local);
                case "RNFR": return File.Exists(local) || Directory.Exists(local);
                default: return true;
            }
        }

        /// <summary>
        /// Every command past the login and permission checks gets resolved and existence-checked,
        /// even SYST or PWD, which ignore the argument; an empty argument resolves to the current
        /// directory.
        /// </summary>
        private void Execute(Session session, string command, string argument)
        {
            if (command == "USER")
            {
                session.User = argument;
                // A new USER logs the session out until a PASS succeeds.
                session.Login = null;
                Reply(session, "331 Password required for " + argument);
                return;
            }
            if (command == "PASS")
            {
                session.Login = FindLogin(session.User, argument);
                Reply(session, session.Login != null ? "230 User logged in" : "530 Login incorrect");
                return;
            }
            if (session.Login == null)
            {
                Reply(session, "530 Please login with USER and PASS");
                return;
            }
            if (!Permitted(session.Login.Permissions, command))
            {
                Reply(session, "550 Permission denied");
                return;
            }

            // CDUP has no argument, so ".." stands in. Example: with directory "/folder", argument
            // "renamed.txt" gives "/folder/renamed.txt", and CDUP gives "/".
            string path = Resolve(session.Directory, command == "CDUP" ? ".." : argument);
            // Example: root "\SD\" and path "/folder/a.txt" give the full path of SD/folder/a.txt
            // under the working directory.
            string local = LocalPath(session.Login.Root, path);
            if (!Found(command, local))
            {
                Reply(session, "550 No such file or directory");
                return;
            }

            switch (command)
            {
                case "SYST":
                    Reply(session, "215 UNIX Type: L8");
                    break;
                case "NOOP":
                case "TYPE":
                    Reply(session, "200 OK");
                    break;
                case "PWD":
                    Reply(session, "257 \"" + session.Directory + "\" is the current directory");
                    break;
                case "CWD":
                case "CDUP":
                    // The virtual path is stored, not the local one; PWD echoes it back.
                    session.Directory = path;
                    Reply(session, "250 Directory changed to " + path);
                    break;
                case "PASV":
                    ClosePassive(session);
                    // Uses the address the client reached on the control connection, so the data
                    // port is offered on the same interface.
                    IPAddress address = ((IPEndPoint)session.Control.LocalEndPoint).Address;
                    session.PassiveListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Port 0 lets the system pick a free port, which is read back below.
                    session.PassiveListener.Bind(new IPEndPoint(address, 0));
                    session.PassiveListener.Listen(1);
                    int port = ((IPEndPoint)session.PassiveListener.LocalEndPoint).Port;
                    Reply(session, "227 Entering Passive Mode (" + address.ToString().Replace('.', ',') + "," + (port >> 8) + "," + (port & 255) + ")");
                    break;
                case "PORT":
                    ClosePassive(session);
                    string[] numbers = argument.Split(',');
                    session.ActiveEndPoint = new IPEndPoint(IPAddress.Parse(numbers[0] + "." + numbers[1] + "." + numbers[2] + "." + numbers[3]),
                                                            Int32.Parse(numbers[4]) * 256 + Int32.Parse(numbers[5]));
                    Reply(session, "200 PORT command successful");
                    break;
                case "LIST":
                case "NLST":
                    Transfer(session, delegate(Stream data)
                    {
                        StringBuilder list = new StringBuilder();
                        // Entries include both files and directories; NLST sends bare names, LIST
                        // sends one ListLine each, every line ending in CRLF.
                        foreach (string entry in Directory.GetFileSystemEntries(local))
                        {
                            list.Append(command == "NLST" ? Path.GetFileName(entry) : ListLine(new FileInfo(entry))).Append("\r\n");
                        }
                        byte[] bytes = Encoding.UTF8.GetBytes(list.ToString());
                        data.Write(bytes, 0, bytes.Length);
                    });
                    break;
                case "RETR":
                    Transfer(session, delegate(Stream data)
                    {
                        // The file is copied to the data stream; Transfer then closes the
                        // connection.
                        using (FileStream file = File.OpenRead(local)) file.CopyTo(data);
                    });
                    break;
                case "STOR":
                    Transfer(session, delegate(Stream data)
                    {
                        // File.Create truncates an existing file; CopyTo reads until the client
                        // closes its end of the data connection.
                        using (FileStream file = File.Create(local)) data.CopyTo(file);
                    });
                    break;
                case "SIZE":
                    // Replies with the file's length in bytes; Found has already refused
                    // directories.
                    Reply(session, "213 " + new FileInfo(local).Length);
                    break;
                case "DELE":
                    File.Delete(local);
                    Reply(session, "250 File deleted");
                    break;
                case "MKD":
                    Directory.CreateDirectory(local);
                    Reply(session, "257 \"" + path + "\" created");
                    break;
                case "RMD":
                    // Deletes only empty directories; a non-empty one throws, and Serve turns that
                    // into a 550.
                    Directory.Delete(local);
                    Reply(session, "250 Directory removed");
                    break;
                case "RNFR":
                    // Stores the local path; Found has already confirmed a file or directory is
                    // there.
                    session.RenameFrom = local;
                    Reply(session, "350 Ready for RNTO");
                    break;
                case "RNTO":
                    // An RNTO without a prior RNFR, or a second RNTO after a rename, gets 503.
                    if (session.RenameFrom == null)
                    {
                        Reply(session, "503 RNFR first");
                        break;
                    }
                    // If the move throws, for example because the target already exists,
                    // RenameFrom stays set and the client gets 550.
                    if (Directory.Exists(session.RenameFrom)) Directory.Move(session.RenameFrom, local);
                    else File.Move(session.RenameFrom, local);
                    session.RenameFrom = null;
                    Reply(session, "250 Renamed");
                    break;
                default:
                    // Reached by any verb that passed the login, permission and existence checks
                    // but is not handled above.
                    Reply(session, "502 Command not implemented");
                    break;
            }
        }
        #endregion

        #region paths and data connections
        /// <summary>
        /// Resolves a client's path against its current directory; ".." never leads above "/"
        /// </summary>
        private static string Resolve(string directory, string path)
        {
            // An absolute path ignores the current directory. Example: directory "/folder" and
            // path "../../x" split into "", "folder", "..", "..", "x"; "folder" is pushed and
            // popped, the extra ".." is dropped, and the result is "/x".
            ArrayList parts = new ArrayList();
            foreach (string part in ((path.StartsWith("/") ? "" : directory) + "/" + path).Split('/'))
            {
                if (part == "..")
                {
                    if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                }
                else if (part != "" && part != ".")
                {
                    parts.Add(part);
                }
            }
            // With no parts left the join is empty and the result is "/"; otherwise, for example,
            // "/folder/x".
            return "/" + String.Join("/", (string[])parts.ToArray(typeof(string)));
        }

        /// <summary>
        /// Maps a client's path below a login's root onto the file system. The working directory stands for the
        /// board's root "\", so the root "\SD\" is ./SD here as it is \SD\ on the board.
        /// </summary>
        private static string LocalPath(string root, string path)
        {
            // Example: root "\SD\" becomes "SD", path "/folder/a.txt" becomes "folder/a.txt", and
            // their combination "SD/folder/a.txt" is made absolute against the working directory.
            // Path "/" gives just "SD".
            return Path.GetFullPath(Path.Combine(root.Replace('\\', '/').Trim('/'), path.TrimStart('/')));
        }

        private static string ListLine(FileInfo entry)
        {
            // FileInfo also works for directory paths; the Directory attribute tells the two
            // apart.
            bool directory = (entry.Attributes & FileAttributes.Directory) != 0;
            // Only the chosen branch of the conditional runs, so Length is never read for a
            // directory. Example line: "-rw-r--r-- 1 owner group" then the size right-aligned in
            // 12 columns, then a date such as "Jan 05 14:30", then the name.
            return (directory ? "drwxr-xr-x" : "-rw-r--r--") + " 1 owner group " + (directory ? 0 : entry.Length).ToString().PadLeft(12) + " "
                + entry.LastWriteTime.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture) + " " + entry.Name;
        }

        private static void ClosePassive(Session session)
        {
            // Clears both passive and active mode.
            if (session.PassiveListener != null) session.PassiveListener.Close();
            session.PassiveListener = null;
            session.ActiveEndPoint = null;
        }

        /// <summary>
        /// Opens the data connection that PASV or PORT set up, hands it to the handler and closes it
        /// </summary>
        private void Transfer(Session session, DataHandler handler)
        {
            // A transfer command with no preceding PASV or PORT, or after the last one was used
            // up, gets 425.
            if (session.PassiveListener == null && session.ActiveEndPoint == null)
            {
                Reply(session, "425 Use PASV or PORT first");
                return;
            }

            // The 150 goes out before the data connection exists; in active mode the client's
            // listener must already be open.
            Reply(session, "150 Opening data connection");
            Socket data;
            if (session.PassiveListener != null)
            {
                // Blocks until the client connects to the port announced in the 227 reply.
                data = session.PassiveListener.Accept();
            }
            else
            {
                data = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                data.Connect(session.ActiveEndPoint);
            }
            // Closing the listener does not close the accepted socket. Clearing both fields means
            // the next transfer needs a new PASV or PORT.
            ClosePassive(session);
            // The stream owns the socket, so disposing it closes the data connection even when the
            // handler throws; in that case no 226 is sent, and Serve replies 550.
            using (NetworkStream stream = new NetworkStream(data, true))
            {
                handler(stream);
            }
            Reply(session, "226 Transfer complete");
        }
        #endregion
    }
}
