/*
 * Declares delegate types for network work, split into two namespaces. BigMailCmn.Ftp has five:
 * socket send and receive, and FTP delete, download and upload, which take the server, port, user,
 * password, passive flag and file names. BigMailCmn.Http has five more for HTTP delete, download
 * and upload against a URL, plus two that pass in a System.Net.WebClient with an address for a
 * file upload or a data download. Every one of them ends with an out int threadId, and they return
 * void, int, bool or a byte array. Declared this way, a delegate can be started with BeginInvoke
 * and finished with EndInvoke, which hands back both the return value and the out threadId.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace BigMailCmn.Ftp {
    /// <summary>
    /// Socket send delegate
    /// </summary>
    public delegate void AsyncDelegateSocketSend(Socket sendSocket, out int threadId);

    /// <summary>
    /// Socket receive delegate
    /// </summary>
    public delegate int AsyncDelegateSocketReceive(Socket recSocket, out int threadId);

    /// <summary>
    /// FTP delete delegate
    /// </summary>
    public delegate bool AsyncDelegateFtpDelete(String Server,
                                                                                 int Port,
                                                                                 String User,
                                                                                 String Password,
                                                                                 bool Passive,
                                                                                 String FileName,
                                                                                 out int threadId);

    /// <summary>
    /// FTP Download delegate
    /// </summary>
    public delegate bool AsyncDelegateFtpDownload(String Server,
                                                                                 int Port,
                                                                                 String User,
                                                                                 String Password,
                                                                                 bool Passive,
                                                                                 String FileDown,
                                                                                 String FileSave,
                                                                                 bool Resume,
                                                                                 String FileOrig,
                                                                                 out int threadId);

    /// <summary>
    /// FTP Upload delegate
    /// </summary>
    public delegate bool AsyncDelegateFtpUpload(String Server,
                                                                              int Port,
                                                                              String User,
                                                                              String Password,
                                                                              bool Passive,
                                                                              String FileUp,
                                                                              String FileSave,
                                                                              bool Resume,
                                                                              String FileOrig,
                                                                              out int threadId);
}





namespace BigMailCmn.Http {
    /// <summary>
    /// HTTP delete delegate
    /// </summary>
    public delegate bool AsyncDelegateHttpDelete(String Url,
                                                                                    String FileName,
                                                                                    out int threadId);

    /// <summary>
    /// HTTP download delegate
    /// </summary>
    public delegate bool AsyncDelegateHttpDownload(String Url,
                                                                                     String FileDown,
                                                                                     String FileSave,
                                                                                     bool Resume,
                                                                                     bool Compress,
                                                                                     String FileOrig,
                                                                                     out int threadId);

    /// <summary>
    /// HTTP upload delegate
    /// </summary>
    public delegate bool AsyncDelegateHttpUpload(String Url,
                                                                                String FileUp,
                                                                                String FileSave,
                                                                                bool Resume,
                                                                                bool Compress,
                                                                                String FileOrig,
                                                                                out int threadId);

    /// <summary>
    /// Delegate for uploading a file with a WebClient
    /// </summary>
    public delegate byte[] AsyncDelegateUploadFile(WebClient client,
                                                                                   String Uri,
                                                                                   String method,
                                                                                   String fileName,
                                                                                   out int threadId);

    /// <summary>
    /// Matches a method that takes a WebClient and an address and returns the bytes of the
    /// download; when it is called through BeginInvoke, EndInvoke gives back the byte array and the
    /// threadId value.
    /// </summary>
    public delegate byte[] AsyncDelegateDownloadData(WebClient client,
                                                                                         String Uri,
                                                                                         out int threadId);
}
