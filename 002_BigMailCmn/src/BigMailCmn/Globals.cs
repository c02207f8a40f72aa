using System;
using System.Collections;

namespace BigMailCmn {

    /// <summary>
    /// Holds the settings that SettingsInit fills and the constants the transfers use
    /// </summary>
    public class Globals {

        // settings read by SettingsInit.Initialise
        public string AutoUpdate = "true";
        public string UpdateInterval = "";
        public string ServerType = "";
        public string Server = "";
        public string FtpPort = "21";
        public string FtpPassive = "true";
        public string FtpPassword = "";
        public string FtpUsername = "";
        public string FtpDirectory = "";
        public string FtpAnonymous = "false";
        public string FtpDiffUpDown = "false";
        public string FtpPassiveA = "true";
        public string FtpPasswordA = "";
        public string FtpUsernameA = "";
        public string FtpDirectoryA = "";
        public string ShellExtension = "False";
        public string Threshold = "100";
        public string Useage = "Threshold";
        public string CloseWhenFinished = "true";
        public string InfoBigMail = "true";
        public string InfoRetrieve = "true";
        public string AttachBmc = "true";
        public string Notify = "true";
        public string Compress = "false";
        public string TempDir = "";
        public bool Resume = true;
        public bool Splash = true;
        public bool Updating = false;
        public bool Attached = false;
        public bool SettingsOpen = false;
        public ArrayList ServerArray = new ArrayList();

        // the user and the program
        public string BigmailVersion = "";
        public string OutlookVersion = "";
        public string UsersEmail = "";
        public string RegistrationCode = "";
        public string Registered = "Unregistered";

        // constants: pages under the server address, folders on the server, defaults and limits
        public string CUploadPage = "upload.aspx";
        public string CDownloadPage = "download.aspx";
        public string CSendPage = "send.aspx";
        public string CBigMailServer = "http://www.vendor.example/bigmail/";
        public string CDirUsers = "users/";
        public string CDirRegistered = "registered/";
        public string CServerType = "http";
        // milliseconds between update checks
        public int CUpdIntDefault = 86400000;
        // kilobytes a user may keep on the server
        public long CSizeFreeware = 10240;
        public long CSizeLicensed = 1048576;
        public int CPurchasedDays = 365;

        public Globals() {
        }
    }
}
