using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace BigMailCmn.Http {

    /// <summary>
    /// Uploads, downloads and deletes files through the pages of a BigMail server, and sends
    /// emails and confirmations to it. The progress properties are read by other threads while
    /// a transfer runs.
    /// </summary>
    public class httpWrap : TransferProgress {

        private HttpWebRequest request;

        public httpWrap() {
        }

        /// <summary>
        /// Sends FileUp to the upload page, saved there as FileSave. Resume asks the server how
        /// much it has and sends the rest; Compress sends it gzipped.
        /// </summary>
        public bool Upload(String Url, String FileUp, String FileSave, bool Resume, bool Compress, String FileOrig, out int threadId) {

            threadId = AppDomain.GetCurrentThreadId();
            stop = false;

            try {
                if (!File.Exists(FileUp)) {
                    status = "Error: " + FileUp + " was not found";
                    return false;
                }

                status = "Connecting to " + Url;

                long offset = 0;
                if (Resume) {
                    offset = long.Parse(this.Ask(Url + "?action=size&file=" + Uri.EscapeDataString(FileSave), "GET", null));
                }

                using (FileStream fs = File.OpenRead(FileUp)) {

                    if (offset > fs.Length) {
                        offset = 0;
                    }
                    fs.Seek(offset, SeekOrigin.Begin);

                    Stream body = fs;
                    if (Compress) {
                        body = new MemoryStream();
                        using (GZipStream gz = new GZipStream(body, CompressionMode.Compress, true)) {
                            fs.CopyTo(gz);
                        }
                        body.Position = 0;
                    }

                    request = (HttpWebRequest) WebRequest.Create(Url + "?file=" + Uri.EscapeDataString(FileSave) + "&offset=" + offset);
                    request.Method = "POST";
                    request.AllowWriteStreamBuffering = false;
                    request.ContentLength = body.Length - body.Position;
                    if (Compress) {
                        request.Headers.Add("Content-Encoding", "gzip");
                    }

                    this.Start(offset, offset + request.ContentLength);

                    using (Stream rs = request.GetRequestStream()) {
                        status = "Uploading " + FileOrig;
                        this.Pump(body, rs);
                    }
                }

                if (stop) {
                    status = "Paused";
                    return false;
                }

                request.GetResponse().Close();
                status = "Done";
                return true;
            }
            catch (Exception e) {
                return this.Failed(e);
            }
        }

        /// <summary>
        /// Fetches FileDown from the download page into FileSave. Resume carries on from the
        /// length FileSave already has; Compress asks for gzip.
        /// </summary>
        public bool Download(String Url, String FileDown, String FileSave, bool Resume, bool Compress, String FileOrig, out int threadId) {

            threadId = AppDomain.GetCurrentThreadId();
            stop = false;

            try {
                status = "Connecting to " + Url;

                long offset = 0;
                if (Resume && File.Exists(FileSave)) {
                    offset = new FileInfo(FileSave).Length;
                }

                request = (HttpWebRequest) WebRequest.Create(Url + "?file=" + Uri.EscapeDataString(FileDown));
                if (offset > 0) {
                    request.AddRange(offset);
                }
                if (Compress) {
                    request.AutomaticDecompression = DecompressionMethods.GZip;
                }

                using (HttpWebResponse response = (HttpWebResponse) request.GetResponse()) {

                    // a server that ignores the range sends the whole file again
                    if (response.StatusCode != HttpStatusCode.PartialContent) {
                        offset = 0;
                    }

                    this.Start(offset, offset + Math.Max(response.ContentLength, 0));

                    using (Stream rs = response.GetResponseStream()) {
                        using (FileStream fs = new FileStream(FileSave, offset > 0 ? FileMode.Append : FileMode.Create)) {
                            status = "Downloading " + FileOrig;
                            this.Pump(rs, fs);
                        }
                    }
                }

                if (stop) {
                    status = "Paused";
                    return false;
                }

                // a gzipped answer gives the compressed length: the total is what arrived
                bytesTotal = bytesTransferred;
                percent = 100;
                status = "Done";
                return true;
            }
            catch (Exception e) {
                return this.Failed(e);
            }
        }

        /// <summary>
        /// Deletes FileName through the upload page
        /// </summary>
        public bool DeleteFile(String Url, String FileName, out int threadId) {

            threadId = AppDomain.GetCurrentThreadId();

            try {
                status = "Connecting to " + Url;
                this.Ask(Url + "?action=delete&file=" + Uri.EscapeDataString(FileName), "POST", "");
                status = "Done";
                return true;
            }
            catch (Exception e) {
                return this.Failed(e);
            }
        }

        /// <summary>
        /// Posts an encrypted email file to the send page, which mails it on
        /// </summary>
        public bool SendEmail(string url, string file) {

            try {
                using (WebClient client = new WebClient()) {
                    client.UploadData(url, "POST", File.ReadAllBytes(file));
                }
                status = "Done";
                return true;
            }
            catch (Exception e) {
                return this.Failed(e);
            }
        }

        /// <summary>
        /// Tells the server that usersEmail has retrieved fileName, which sendersEmail sent
        /// </summary>
        public bool SendConfirmation(string url, string fileName, string sendersEmail, string usersEmail) {

            try {
                this.Ask(url + "?action=confirm", "POST",
                         "file=" + Uri.EscapeDataString(fileName) +
                         "&sender=" + Uri.EscapeDataString(sendersEmail) +
                         "&user=" + Uri.EscapeDataString(usersEmail));
                status = "Done";
                return true;
            }
            catch (Exception e) {
                return this.Failed(e);
            }
        }

        /// <summary>
        /// Stops a running transfer, which then ends as "Paused"
        /// </summary>
        public void EndTransfer() {
            stop = true;
            if (request != null) {
                request.Abort();
            }
        }

        // Sends a short request and returns the answer's text
        private string Ask(string url, string method, string form) {
            using (WebClient client = new WebClient()) {
                if (method == "GET") {
                    return client.DownloadString(url);
                }
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                return client.UploadString(url, method, form);
            }
        }

        private bool Failed(Exception e) {
            WebException we = e as WebException;
            if (stop) {
                status = "Paused";
            }
            else if (we != null && (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure)) {
                status = "Could not establish connection";
            }
            else {
                status = "Error: " + e.Message;
            }
            return false;
        }
    }
}
