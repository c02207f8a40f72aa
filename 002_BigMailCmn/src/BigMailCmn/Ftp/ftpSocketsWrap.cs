/*
 * Performs upload, download, delete and folder creation against an FTP server, each call opening
 * its own control connection with Login and closing it with Quit in a finally block. Commands go
 * out through Send, which writes one CRLF-terminated line and reads the reply with Read; Command
 * and Reply turn a reply of the wrong class into an exception carrying the server's text.
 * Transfers open a data socket with OpenData and move bytes with Pump; Finish or Failed then set
 * the status string that pollers read. The stop flag, set by EndTransfer from another thread,
 * turns the outcome into Paused.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BigMailCmn.Ftp {

    /// <summary>
    /// An FTP client over sockets: a control connection for the commands and a data connection,
    /// passive or active, for each file, in binary mode. The progress properties are read by
    /// other threads while a transfer runs.
    /// </summary>
    public class ftpSocketsWrap : TransferProgress {

        /// <summary>
        /// Lives from Login to Quit, together with reader, which reads replies from the same stream
        /// line by line.
        /// </summary>
        private TcpClient control;
        private StreamReader reader;
        /// <summary>
        /// Socket of the current transfer; EndTransfer closes it from another thread to interrupt
        /// Pump.
        /// </summary>
        private Socket data;

        public ftpSocketsWrap() {
        }

        /// <summary>
        /// Stores FileUp on the server as FileSave. Resume asks for the size the server has and
        /// sends the rest after a REST.
        /// </summary>
        public bool Upload(String Server, int Port, String User, String Password, bool Passive, String FileUp, String FileSave, bool Resume, String FileOrig, out int threadId) {

            // Hands the id of the thread running the call back to the caller before any step that
            // can fail.
            threadId = AppDomain.GetCurrentThreadId();
            // Reset at the start so a stop requested for an earlier transfer does not pause this
            // one.
            stop = false;

            try {
                // Checked before connecting, so a missing file returns false without opening a
                // connection.
                if (!File.Exists(FileUp)) {
                    status = "Error: " + FileUp + " was not found";
                    return false;
                }

                this.Login(Server, Port, User, Password);

                using (FileStream fs = File.OpenRead(FileUp)) {

                    long offset = 0;
                    // Example: the server has 4000 bytes of a 10000-byte file, so REST 4000 is
                    // sent, the local file is seeked to 4000 and only the remaining 6000 bytes go
                    // out. A remote size larger than the local file cannot be continued from, so
                    // the upload starts over at 0.
                    if (Resume) {
                        offset = this.RemoteSize(FileSave);
                        if (offset > fs.Length) {
                            offset = 0;
                        }
                    }
                    if (offset > 0) {
                        // REST has to come before the STOR that OpenData sends; 350 means the
                        // restart point was accepted.
                        this.Command("REST " + offset, 350);
                    }
                    fs.Seek(offset, SeekOrigin.Begin);

                    this.Start(offset, fs.Length);
                    this.OpenData(Passive, "STOR " + FileSave);
                    status = "Uploading " + FileOrig;
                    // Passing true gives the NetworkStream ownership of the socket, so disposing
                    // it closes the data connection, which ends the upload for the server before
                    // Finish waits for 226.
                    using (NetworkStream ns = new NetworkStream(data, true)) {
                        this.Pump(fs, ns);
                    }
                }

                return this.Finish();
            }
            catch (Exception e) {
                return this.Failed(e);
            }
            finally {
                this.Quit();
            }
        }

        /// <summary>
        /// Fetches FileDown into FileSave. Resume carries on from the length FileSave already
        /// has, after a REST.
        /// </summary>
        public bool Download(String Server, int Port, String User, String Password, bool Passive, String FileDown, String FileSave, bool Resume, String FileOrig, out int threadId) {

            threadId = AppDomain.GetCurrentThreadId();
            stop = false;

            try {
                this.Login(Server, Port, User, Password);

                // SIZE comes before anything else. When it is not answered with 213 the size is 0,
                // so any local partial file counts as too long and the download restarts from 0.
                long size = this.RemoteSize(FileDown);
                long offset = 0;
                if (Resume && File.Exists(FileSave)) {
                    offset = new FileInfo(FileSave).Length;
                    if (offset > size) {
                        offset = 0;
                    }
                }
                if (offset > 0) {
                    this.Command("REST " + offset, 350);
                }

                this.Start(offset, size);
                this.OpenData(Passive, "RETR " + FileDown);
                status = "Downloading " + FileOrig;
                using (NetworkStream ns = new NetworkStream(data, true)) {
                    // Append keeps the bytes already on disk when resuming; otherwise Create
                    // truncates, so a download that is not resumed overwrites FileSave.
                    using (FileStream fs = new FileStream(FileSave, offset > 0 ? FileMode.Append : FileMode.Create)) {
                        this.Pump(ns, fs);
                    }
                }

                return this.Finish();
            }
            catch (Exception e) {
                return this.Failed(e);
            }
            finally {
                this.Quit();
            }
        }

        public bool DeleteFile(String Server, int Port, String User, String Password, bool Passive, String FileName, out int threadId) {

            threadId = AppDomain.GetCurrentThreadId();
            stop = false;

            try {
                this.Login(Server, Port, User, Password);
                // No data connection is needed; the 2xx reply to DELE is the whole result.
                this.Command("DELE " + FileName, 250);
                status = "Done";
                return true;
            }
            catch (Exception e) {
                return this.Failed(e);
            }
            finally {
                this.Quit();
            }
        }

        /// <summary>
        /// Makes each folder of the path that is not there yet
        /// </summary>
        public bool CreateDirectory(String Server, int Port, String User, String Password, bool Passive, String Directory) {

            stop = false;

            try {
                this.Login(Server, Port, User, Password);

                string path = "";
                // Example: a/b/ sends MKD a/ and then MKD a/b/; empty pieces from leading, doubled
                // or trailing slashes are dropped. Send is used instead of Command, so no reply
                // code is checked and a refusal at one level does not stop the next.
                foreach (string part in Directory.Split(new char[] {'/'}, StringSplitOptions.RemoveEmptyEntries)) {
                    path += part + "/";
                    // 550: the folder is there already
                    this.Send("MKD " + path);
                }
                status = "Done";
                return true;
            }
            catch (Exception e) {
                return this.Failed(e);
            }
            finally {
                this.Quit();
            }
        }

        /// <summary>
        /// Stops a running transfer, which then ends as "Paused"
        /// </summary>
        public void EndTransfer() {
            // Set before the socket is closed, so when Pump fails or ends, Finish or Failed see
            // stop and report Paused rather than an error.
            stop = true;
            try {
                if (data != null) {
                    data.Close();
                }
            }
            catch {
            }
        }

        private void Login(string server, int port, string user, string password) {
            status = "Connecting to " + server;
            control = new TcpClient();
            try {
                control.Connect(server, port);
            }
            catch (SocketException) {
                // Cleared so Failed can tell a failed connect from a later error.
                control = null;
                throw new Exception("Could not establish connection");
            }
            reader = new StreamReader(control.GetStream(), Encoding.ASCII);
            // The server's greeting has to be of the 2xx class before USER is sent.
            this.Reply(220);
            if (this.Send("USER " + user) == 331) {
                this.Command("PASS " + password, 230);
            }
            this.Command("TYPE I", 200);
        }

        private void Quit() {
            try {
                if (control != null) {
                    // After a stop the connection is closed without QUIT, so Quit does not wait
                    // for a reply on a connection whose transfer was cut off.
                    if (!stop) {
                        this.Send("QUIT");
                    }
                    control.Close();
                }
            }
            catch {
            }
            // Cleared in every case, including when Close throws.
            control = null;
        }

        // The size the server gives for a file, 0 when it has none
        private long RemoteSize(string file) {
            string[] reply = new string[1];
            if (this.Send("SIZE " + file, reply) == 213) {
                // A 213 reply looks like "213 10000"; the text after the code and the space is the
                // size.
                return long.Parse(reply[0].Substring(4).Trim());
            }
            return 0;
        }

        // Opens the data connection for a transfer command
        private void OpenData(bool passive, string command) {
            if (passive) {
                string[] reply = new string[1];
                this.Command("PASV", 227, reply);
                string[] parts = reply[0].Substring(reply[0].IndexOf('(') + 1).TrimEnd(')', '.', ' ').Split(',');
                string host = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
                int port = int.Parse(parts[4]) * 256 + int.Parse(parts[5]);
                data = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                data.Connect(host, port);
                // In passive mode the data socket is connected before the transfer command is
                // sent, and a 1xx reply is required.
                this.Command(command, 150);
            }
            else {
                // Active mode listens on the control connection's local address, on a port the
                // system picks, and announces it in PORT as comma-separated numbers; port 5001 is
                // sent as 19,137.
                IPAddress local = ((IPEndPoint) control.Client.LocalEndPoint).Address;
                TcpListener listener = new TcpListener(local, 0);
                listener.Start();
                try {
                    int port = ((IPEndPoint) listener.LocalEndpoint).Port;
                    this.Command("PORT " + local.ToString().Replace('.', ',') + "," + (port / 256) + "," + (port % 256), 200);
                    this.Command(command, 150);
                    // Blocks until the server connects back after its 1xx reply; the listener is
                    // then stopped either way, leaving only the accepted socket.
                    data = listener.AcceptSocket();
                }
                finally {
                    listener.Stop();
                }
            }
        }

        // After the data connection has closed: the server's word that the transfer is complete
        private bool Finish() {
            // After a stop the 226 is not awaited, because the transfer was cut off rather than
            // completed.
            if (stop) {
                status = "Paused";
                return false;
            }
            // The completion reply is read from the control connection after the data socket has
            // closed; any 2xx is accepted.
            this.Reply(226);
            status = "Done";
            return true;
        }

        private void Command(string command, int expected) {
            this.Command(command, expected, new string[1]);
        }

        private void Command(string command, int expected, string[] reply) {
            int code = this.Send(command, reply);
            // a reply of the same class (its first digit) counts as the expected one
            if (code / 100 != expected / 100) {
                throw new Exception(reply[0]);
            }
        }

        private int Send(string command) {
            return this.Send(command, new string[1]);
        }

        private int Send(string command, string[] reply) {
            // Each command is an ASCII line ended with CRLF, as FTP requires.
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n");
            control.GetStream().Write(bytes, 0, bytes.Length);
            return this.Read(reply);
        }

        private void Reply(int expected) {
            string[] reply = new string[1];
            if (this.Read(reply) / 100 != expected / 100) {
                throw new Exception(reply[0]);
            }
        }

        // Reads one reply, of one line or of several ("123-" up to "123 ")
        private int Read(string[] reply) {
            // The code comes from the first three characters of the first line, and only that line
            // is returned in reply[0]. Later lines of a multi-line reply are read and dropped up
            // to the one with the same code followed by a space.
            string line = reader.ReadLine();
            if (line == null) {
                throw new Exception("The server closed the connection");
            }
            string code = line.Substring(0, 3);
            if (line.Length > 3 && line[3] == '-') {
                string next = line;
                while (!(next.StartsWith(code) && next.Length > 3 && next[3] == ' ')) {
                    next = reader.ReadLine();
                }
            }
            reply[0] = line;
            return int.Parse(code);
        }

        /// <summary>
        /// The status is chosen in order of precedence: a requested stop first, then no control
        /// connection (Login could not connect), then the exception text. It always returns false,
        /// so callers can return it directly.
        /// </summary>
        private bool Failed(Exception e) {
            if (stop) {
                status = "Paused";
            }
            else if (control == null) {
                status = "Could not establish connection";
            }
            else {
                status = "Error: " + e.Message;
            }
            return false;
        }
    }
}
