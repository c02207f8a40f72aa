using System;
using System.IO;

namespace BigMailCmn {

    /// <summary>
    /// The progress of a transfer, shared by the ftp and http wrappers. Other threads read the
    /// properties while a transfer runs.
    /// </summary>
    public class TransferProgress {

        protected string status = "";
        protected int percent;
        protected long bytesTransferred;
        protected long bytesTotal;
        protected int rate;
        protected bool stop;
        private DateTime started;
        private long startBytes;

        public string Status {
            get { return status; }
        }

        public int Percent {
            get { return percent; }
        }

        public long BytesTransferred {
            get { return bytesTransferred; }
        }

        public long BytesTotal {
            get { return bytesTotal; }
        }

        /// <summary>
        /// Kilobytes a second
        /// </summary>
        public int Rate {
            get { return rate; }
        }

        protected void Start(long done, long total) {
            started = DateTime.Now;
            startBytes = done;
            bytesTransferred = done;
            bytesTotal = total;
            percent = total > 0 ? (int) (done * 100 / total) : 0;
        }

        // Copies from one stream to the other until the end or a stop, counting the bytes as
        // they move
        protected void Pump(Stream from, Stream to) {
            byte[] buffer = new byte[8192];
            int read;
            while (!stop && (read = from.Read(buffer, 0, buffer.Length)) > 0) {
                to.Write(buffer, 0, read);
                bytesTransferred += read;
                if (bytesTransferred > bytesTotal) {
                    bytesTotal = bytesTransferred;
                }
                percent = (int) (bytesTransferred * 100 / bytesTotal);
                double seconds = (DateTime.Now - started).TotalSeconds;
                if (seconds > 0) {
                    rate = (int) ((bytesTransferred - startBytes) / 1024 / seconds);
                }
            }
        }
    }
}
