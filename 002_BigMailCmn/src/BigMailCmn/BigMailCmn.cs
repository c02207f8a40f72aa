/*
 * Loads and saves the program's settings in the current user's registry under Software\Bigmail,
 * and fills a Globals object from them at start-up. Settings does the registry work: single named
 * values, a server list kept as one subkey per server, and FTP passwords that are stored as hex
 * text of encrypted bytes and turned back into text on read. SettingsInit.Initialise makes a
 * Settings and checks the registration code first, because the compress option depends on it. It
 * then reads each value in turn, mostly putting a default in place when a value is missing or
 * invalid, and picks a writeable work directory, falling back through three temp locations. Errors
 * inside Settings methods are rethrown as plain Exception objects that keep only the message.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Reflection;

using MisaBex.Crypto;

namespace BigMailCmn {

    /// <summary>
    /// Asynchronous decryption delegate
    /// </summary>
    public delegate string AsyncDelegateDecLen(string FileIn,
                                               string FileOut,
                                               string symAlg,
                                               string Password,
                                               long decLength,
                                               out int threadId);

    
    /// <summary>
    /// A class to hold all the settings
    /// </summary>
    public class Settings {

        /// <summary>
        /// Settings has no fields, so instances can be made freely; each method opens and reads the
        /// registry keys it needs itself.
        /// </summary>
        public Settings() {
        }


        /// <summary>
        /// Method to save settings to registry
        /// </summary>
        /// <param name="valName">The setting name</param>
        public void saveSetting(string valName,
                                string val) {

            try {
                // Opens HKCU\Software for writing; OpenSubKey returns null rather than throwing
                // when Bigmail does not exist yet.
                RegistryKey reg = Registry.CurrentUser.OpenSubKey("Software", true);
                RegistryKey reg2 = reg.OpenSubKey("Bigmail", true);

                try {
                    // Reading Name on a null reg2 throws a NullReferenceException, and the catch
                    // below uses that to create the Bigmail key on first use.
                    string s = reg2.Name;
                }
                catch {
                    reg.CreateSubKey("Bigmail");
                }

                // Reopens through reg so the key is writable whether it already existed or was
                // only just created.
                reg = reg.OpenSubKey("Bigmail", true);

                // Passing null removes the value; DeleteValue with false does not throw when the
                // value is already absent.
                if (val == null) {
                    reg.DeleteValue(valName, false);
                }
                else {

                    // Only these two names are encrypted, and getSetting decrypts the same two
                    // names with the same key strings, so a name or key changed on one side must
                    // be changed on the other.
                    if (valName.Equals("Ftp password")) {
                        val = this.EncryptPassword(val, "FTP_PASSWORD_KEY_PLACEHOLDER");
                    }

                    if (valName.Equals("Ftp password A")) {
                        val = this.EncryptPassword(val, "FTP_PASSWORD_A_KEY_PLACEHOLDER");
                    }


                    reg.SetValue(valName, val);
                }
            }
            catch (Exception err) {
                // Wraps any failure in a plain Exception with only the message, so the original
                // exception type and stack are lost and callers can only catch Exception.
                throw(new Exception(err.Message));
            }
        }
         
   
        
        /// <summary>
        /// Method to retrieve settings from registry
        /// </summary>
        /// <param name="valName">The setting name</param>
        /// <returns>The setting</returns>
        public string getSetting(string valName) {

            try {
                string val;

                // Opened read-only; reg is null when Software\Bigmail is missing.
                RegistryKey reg = Registry.CurrentUser.OpenSubKey("Software\\Bigmail");
                 
                object rtnVal;

                try {
                    // On a null reg this throws NullReferenceException, which is reported as null,
                    // the same result as a missing value.
                    rtnVal = reg.GetValue(valName);
                }
                catch (NullReferenceException) {
                    return null;
                }

                try {
                    // GetValue returns null for a missing value, so ToString throws and the
                    // setting reads as null; a non-string value such as a DWORD comes back as its
                    // text.
                    val = rtnVal.ToString();
                }
                catch {
                    return null;
                }


                // Decrypting may throw on a corrupt stored value; that failure leaves through the
                // outer catch, and Initialise catches it around the two password reads.
                if (valName.Equals("Ftp password")) {
                    val = this.DecryptPassword(val, "FTP_PASSWORD_KEY_PLACEHOLDER");
                }

                if (valName.Equals("Ftp password A")) {
                    val = this.DecryptPassword(val, "FTP_PASSWORD_A_KEY_PLACEHOLDER");
                }


                return val;
            }
            catch (Exception err) {
                throw(new Exception(err.Message));
            }        

        }

        /// <summary>
        /// Method to write all servers to registry.
        /// </summary>
        /// <param name="serverArray">The arrayList of the servers</param>
        public void saveServerArray(ArrayList serverArray) {

            try {

                // regMail is null when Software\Bigmail does not exist, and the calls below then
                // throw, which ends up in the outer catch.
                RegistryKey regMail = Registry.CurrentUser.OpenSubKey("Software\\Bigmail", true);        
                
                try {
                    // The whole Servers tree is removed first so the saved list replaces the old
                    // one instead of merging with it; ArgumentException, thrown when the subkey is
                    // absent, is ignored.
                    regMail.DeleteSubKeyTree("Servers");
                }
                catch (ArgumentException) {
                }

                regMail.CreateSubKey("Servers");
                RegistryKey regServer = regMail.OpenSubKey("Servers", true);
                RegistryKey serz;
  

                // Each element must be a string[] of at least 13 entries; any other element type
                // makes the foreach cast throw, and index 12 selects which values are written.
                foreach (string[] server in serverArray) {
                    // The server name becomes a subkey name, so two entries with the same name end
                    // up in one key and the later values overwrite the earlier ones. It is escaped,
                    // so an http address keeps its "/" out of the key path.
                    regServer.CreateSubKey(Uri.EscapeDataString(server[0]));
                    serz = regServer.OpenSubKey(Uri.EscapeDataString(server[0]), true);

                    // Servers whose type is neither "ftp" nor "http" still get an empty subkey,
                    // which getServerArray reads back as an entry holding only its name.
                    switch (server[12]) {

                        case "ftp":
                            serz.SetValue("Port", server[1]);
                            serz.SetValue("Anonymous", server[2]);
                            serz.SetValue("Directory", server[3]);
                            serz.SetValue("Passive", server[4]);
                            // Both passwords are stored as hex text from EncryptPassword, using
                            // the same keys as the "Ftp password" and "Ftp password A" settings.
                            serz.SetValue("Password", this.EncryptPassword(server[5], "FTP_PASSWORD_KEY_PLACEHOLDER"));
                            serz.SetValue("User name", server[6]);
                            serz.SetValue("Directory A", server[7]);
                            serz.SetValue("Passive A", server[8]);
                            serz.SetValue("Password A", this.EncryptPassword(server[9], "FTP_PASSWORD_A_KEY_PLACEHOLDER"));
                            serz.SetValue("User name A", server[10]);
                            serz.SetValue("UpDown", server[11]);
                            serz.SetValue("Server type", server[12]);
                            break;
                
                        case "http":
                            serz.SetValue("Server type", server[12]);
                            break;
                    }
                }

            }
            catch (Exception err) {
                throw(new Exception(err.Message));
            }         
        }


        /// <summary>
        /// Method to read all the servers from registry
        /// </summary>
        /// <returns>arrayList of servers</returns>
        public ArrayList getServerArray() {

            try {

                // Returns null when the Servers key has never been written.
                RegistryKey regMail =
                    Registry.CurrentUser.OpenSubKey("Software\\Bigmail\\Servers");
 
                ArrayList array = new ArrayList();
                string[] serverKeys = new string[] {};

                try {
                    // GetSubKeyNames on a null regMail throws NullReferenceException, leaving
                    // serverKeys empty so an empty list is returned.
                    serverKeys = regMail.GetSubKeyNames();
                }
                catch (NullReferenceException) {
                }

                string[] serverArray = new string[13];
                RegistryKey key;

                // for every key
                foreach (string s in serverKeys) {
  
                    key = regMail.OpenSubKey(s);
                    // Undoes the escaping applied in saveServerArray, so the name comes back as it
                    // was saved.
                    serverArray[0] = Uri.UnescapeDataString(s);

                    // Convert.ToString of a missing value gives "", which matches no case, so such
                    // an entry holds only its name at index 0.
                    switch (Convert.ToString(key.GetValue("Server type"))) {

                        case "ftp":
                            serverArray[1] = Convert.ToString(key.GetValue("Port"));
                            serverArray[2] = Convert.ToString(key.GetValue("Anonymous"));
                            serverArray[3] = Convert.ToString(key.GetValue("Directory"));
                            serverArray[4] = Convert.ToString(key.GetValue("Passive"));
                            // A missing Password value becomes "", for which DecryptPassword
                            // returns "" without decrypting.
                            serverArray[5] = this.DecryptPassword(Convert.ToString(key.GetValue("Password")), "FTP_PASSWORD_KEY_PLACEHOLDER");
                            serverArray[6] = Convert.ToString(key.GetValue("User name"));
                            serverArray[7] = Convert.ToString(key.GetValue("Directory A"));
                            serverArray[8] = Convert.ToString(key.GetValue("Passive A"));
                            serverArray[9] = this.DecryptPassword(Convert.ToString(key.GetValue("Password A")), "FTP_PASSWORD_A_KEY_PLACEHOLDER");
                            serverArray[10] = Convert.ToString(key.GetValue("User name A"));
                            serverArray[11] = Convert.ToString(key.GetValue("UpDown"));
                            serverArray[12] = Convert.ToString(key.GetValue("Server type"));
                            break;

                        case "http":
                            // For http servers only index 0 and index 12 are set; the other
                            // entries stay null.
                            serverArray[12] = Convert.ToString(key.GetValue("Server type"));
                            break;
                       

                    }

                    // The list stores a reference to the array, so a fresh array is made for each
                    // key below; reusing one array would make every entry show the last server.
                    array.Add(serverArray);
                    key.Close();
                    serverArray = null;
                    serverArray = new string[13];

                }

                // regMail can only be null here when there were no keys to read.
                if (regMail != null) regMail.Close();
                return array;  

            }
            catch (Exception err) {
                throw(new Exception(err.Message));
            }

        }

       /// <summary>
       /// Turns the text into UTF-8 bytes, encrypts them with CryptoWrap using the algorithm name
       /// "Rijndael" and the given key string, then writes the result as hex so it can be kept as a
       /// registry string.
       /// </summary>
       private string EncryptPassword(string pass, string encPass) {

            // convert password to byte array for encryption
            UTF8Encoding utf8encoding = new UTF8Encoding();
            CryptoWrap cw = new CryptoWrap();
            byte[] cipherData = cw.Encrypt(utf8encoding.GetBytes(pass),
                                                     "Rijndael",
                                                     encPass);
            // convert ciphertext to string
            // for registry key value
            string encPassword = "";

            for (int i = 0; i < cipherData.Length; i++) {
                // Each byte becomes two uppercase hex digits, so the text is twice the byte count;
                // bytes 10 and 255 give "0AFF".
                encPassword += cipherData[i].ToString("X2");
            }

            return encPassword;

        }

        private string DecryptPassword(string pass, string encPass) {

            // Empty text means no password was stored and is returned unchanged, so an empty value
            // is never passed to Decrypt.
            if (pass != "") {

                // convert from string back to byte array
                byte[] dataIn = new byte[pass.Length / 2];
                string bite;
                for (int i = 0, j = 0; i < dataIn.Length; i++, j += 2) {
                    char[] chars = new char[2];
                    chars[0] = pass[j];
                    chars[1] = pass[j+1];
                    bite = new string(chars);
                    // A non-hex pair throws FormatException, which leaves the caller's try and is
                    // rethrown as a plain Exception.
                    dataIn[i] = byte.Parse(bite, System.Globalization.NumberStyles.HexNumber);
                }

                // convert password to byte array for decryption
                UTF8Encoding utf8encoding = new UTF8Encoding();
                CryptoWrap cw = new CryptoWrap();
                byte[] dataOut = cw.Decrypt(dataIn, 
                                                        "Rijndael", 
                                                        encPass);

                // Reverses the UTF-8 encoding done in EncryptPassword.
                string realPassword = utf8encoding.GetString(dataOut);

                return realPassword;

            }
            else {
                return "";
            }

        }

        /// <summary>
        /// Returns the executable path of the program registered to open http links, lowercased and
        /// without quotes; a missing key makes GetValue throw, and the finally still runs.
        /// </summary>
        public string getDefaultBrowser() {
            string browser = string.Empty;
            RegistryKey key = null;
            try {
                key = Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false);

                // A command such as "c:\apps\web.exe" -- "%1" becomes c:\apps\web.exe -- %1 once
                // the quotes are removed.
                browser = key.GetValue(null).ToString().ToLower().Replace("\"", "");
                if (!browser.EndsWith("exe")) {
                    // Cuts after the last ".exe" plus its four characters, so c:\apps\web.exe --
                    // %1 becomes c:\apps\web.exe.
                    browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                }
            }
            finally {
                if (key != null) key.Close();
            }
            return browser;
        }

        public bool ContextMenuInstalled() {

            try {
                RegistryKey regShell =
                    Registry.ClassesRoot.OpenSubKey(@"*\shellex\ContextMenuHandlers\");

                // Throws when the key is missing, because regShell is then null; the catch turns
                // that into false.
                string[] ContextMenus = regShell.GetSubKeyNames();

                // cycle thru 
                foreach (string s in ContextMenus) {
                    // key names do not depend on case
                    if (String.Compare(s, "BIGMAILContextMenu", true) == 0) {
                        // True as soon as a handler subkey with this name is found.
                        return true;
                    }
                }

                return false;

            }
            catch {
                // Any failure, including the missing key, is reported as not installed.
                return false;
            }
        }
    }


    /// <summary>
    /// Builds the start-up state in a Globals object from the registry, with defaults, and chooses
    /// a work directory; GetLongPathName expands short 8.3 path names into full ones.
    /// </summary>
    public class SettingsInit {

        /// <summary>
        /// Method to get long pathnames
        /// </summary>
        /// <param name="path">Pathname to convert</param>
        /// <param name="longPath">converted pathname</param>
        /// <param name="longPathLength">Length of converted pathname</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
        public static extern int GetLongPathName([MarshalAs(UnmanagedType.LPTStr)] string path,
         [MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath,
         int longPathLength);

        /// <summary>
        /// Constructor
        /// </summary>
        public SettingsInit() {
        }

        /// <summary>
        /// Method to ensure BigMail is registered
        /// </summary>
        /// <param name="Email">The user's email address</param>
        /// <param name="Reg">The registration code</param>
        /// <returns>Freeware/Licenesed/Unregistered/Error</returns>
        private string isRegistered(string Email, string Reg) {

            // Returns one of four strings: "Unregistered", "Freeware", "Licensed" or "Error";
            // Initialise compares against "Licensed" to decide on compression.
            try {

                // Only an empty code counts as unregistered; a null code goes on to the checks and
                // matches neither hash.
                if (Reg == "") {
                    return "Unregistered";
                }
                else {

                    CryptoWrap cw = new CryptoWrap();

                    // The expected code for an address is the hash of "BigMail:" + Email encrypted
                    // with a fixed key; RC2 with one key is checked first and gives "Freeware".
                    string hashRC2 = cw.Encrypt("BigMail:" + Email,
                                                          "RC2",
                                                          "REGISTRATION_RC2_KEY_PLACEHOLDER");

                    string hashRC2b = cw.Hash(hashRC2);

                    if (Reg == hashRC2b) {
                        return "Freeware";
                    }
                    else {

                        // If the RC2 result does not match, the same text encrypted with Rijndael
                        // and a second key is hashed, and a match gives "Licensed".
                        string hashRij = cw.Encrypt("BigMail:" + Email,
                                                              "Rijndael",
                                                              "REGISTRATION_RIJNDAEL_KEY_PLACEHOLDER");

                        string hashRijb = cw.Hash(hashRij);

                        if (Reg == hashRijb) {
                            return "Licensed";
                        }
                        else {
                            // A non-empty code that matches neither hash.
                            return "Error";
                        }

                    }
                }
            }
            catch (Exception err) {
                throw(new Exception(err.Message));
            }
        }

        /// <summary>
        /// Method to actually initialise the settings
        /// </summary>
        /// <param name="gVar">The globals variable</param>
        public void Initialise(Globals gVar) {

            // The order matters: Registered is set before the Compress block, which reads it.
            Settings settings = new Settings();

            // whether BigMail is registered
            gVar.Registered = this.isRegistered(gVar.UsersEmail, gVar.RegistrationCode);

            // what the autoupdate setting is
            string val = settings.getSetting("Auto update");

            // String.Compare with a null val is non-zero, so a missing value falls to the default;
            // a valid value is kept as read, so "TRUE" stays "TRUE".
            if (String.Compare(val, "true", true) == 0 || 
                        String.Compare(val, "false", true)  == 0)  {
                gVar.AutoUpdate = val;
            }
            else {
                gVar.AutoUpdate = "true";
            }
            

            // update interval in milliseconds
            val = settings.getSetting("Update interval");
            
            // Any stored text is accepted here without checking that it is a number.
            if (val != null) {
                gVar.UpdateInterval = val;
            }
            else {
                gVar.UpdateInterval = gVar.CUpdIntDefault.ToString();
            }
            
            val = settings.getSetting("Server type");
            
            if (val != null) {
                gVar.ServerType = val;
            }
            else {
                // The server type falls back to the value held in Globals.
                gVar.ServerType = gVar.CServerType;
            }
            
            // Only "http" and "ftp" are handled; any other type leaves Server and the FTP fields
            // as Globals already had them.
            switch (gVar.ServerType) {

                case "http":
                    val = settings.getSetting("Server");
                    
                    if (val != null) {
                        gVar.Server = val;
                    }
                    else {
                        // For http, a missing server falls back to the default server held in
                        // Globals.
                        gVar.Server = gVar.CBigMailServer;
                    }
                
                    break;

                case "ftp":
                    val = settings.getSetting("Server");
                    
                    // For ftp, a missing value keeps whatever Globals already holds and no default
                    // is written.
                    if (val != null) {
                        gVar.Server = val;
                    }

                    val = settings.getSetting("Ftp port");
                    if (val != null) {
                        gVar.FtpPort = val;
                    }

                    val = settings.getSetting("Ftp passive");
                
                    if (String.Compare(val, "true", true) == 0 ||
                        String.Compare(val, "false", true) == 0) {
                        gVar.FtpPassive = val;
                    }

                    // A stored password that fails to decrypt is treated as missing, so a bad
                    // value does not stop start-up.
                    try {
                        val = settings.getSetting("Ftp password");
                    }
                    catch {
                        val = null;
                    }

                    if (val != null) {
                        gVar.FtpPassword = val;
                    }

                    val = settings.getSetting("Ftp user name");
                    if (val != null) {
                        gVar.FtpUsername = val;
                    }
                
                    val = settings.getSetting("Ftp directory");
                    
                    if (val != null) {
                        gVar.FtpDirectory = val;
                    }
                    
                    val = settings.getSetting("Ftp anonymous");
                
                    if (String.Compare(val, "true", true) == 0 ||
                        String.Compare(val, "false", true) == 0) {
                        gVar.FtpAnonymous = val;
                    }

                    val = settings.getSetting("Ftp UpDown");
                
                    if (String.Compare(val, "true", true) == 0 ||
                        String.Compare(val, "false", true) == 0) {
                        gVar.FtpDiffUpDown = val;
                    }
                
                    val = settings.getSetting("Ftp passive A");
                
                    if (String.Compare(val, "true", true) == 0 ||
                        String.Compare(val, "false", true) == 0) {
                        gVar.FtpPassiveA = val;
                    }

                    try {
                        val = settings.getSetting("Ftp password A");
                    }
                    catch {
                        val = null;
                    }

                    if (val != null) {
                        gVar.FtpPasswordA = val;
                    }

                    val = settings.getSetting("Ftp user name A");

                    if (val != null) {
                        gVar.FtpUsernameA = val;
                    }

                    val = settings.getSetting("Ftp directory A");

                    if (val != null) {
                        gVar.FtpDirectoryA = val;
                    }
                
                    break;

            }

            // should downloads resume or overwrite
            val = settings.getSetting("Resume");
            if (val != null) {
                // Boolean.Parse ignores case, but any text that is not a boolean throws
                // FormatException, which is not caught here and ends Initialise.
                gVar.Resume = Boolean.Parse(val);
            }
            else {
                gVar.Resume = Boolean.Parse("true");
            }


            // should BigMail start with the splash screen
            val = settings.getSetting("Splash");
            if (val != null) {
                gVar.Splash = Boolean.Parse(val);
            }
            else {
                gVar.Splash = Boolean.Parse("true");
            }


            // whether or not BigMail is installed as a shell extension
            bool contextInstalled = settings.ContextMenuInstalled();
            // bool.ToString gives "True" or "False" with a capital letter, unlike the flags above,
            // which keep the stored text.
            gVar.ShellExtension = contextInstalled.ToString();
        
        
            // what threshold is to be used when splitting or joining
            val = settings.getSetting("Threshold");

            if (val != null) {
                gVar.Threshold = val;
            }
            else {
                // Threshold is kept as text and is not checked to be a number.
                gVar.Threshold = "100";
            }


            // what type of threshold is being used
            val = settings.getSetting("Useage");

            if (val != null) {
                gVar.Useage = val;
            }
            else {
                gVar.Useage = "Threshold";
            }


            // should BigMail try and quit after all operations are complete
            val = settings.getSetting("CWF");

            if (String.Compare(val, "true", true) == 0 ||
                String.Compare(val, "false", true) == 0) {
                gVar.CloseWhenFinished = val;
            }
            else {
                gVar.CloseWhenFinished = "true";
            }


            // Should BigMail show the information dialog before it sends
            val = settings.getSetting("Info BigMail");

            if (String.Compare(val, "true", true) == 0 || 
                String.Compare(val, "false", true) == 0) {
                gVar.InfoBigMail = val;
            }
            else {
                gVar.InfoBigMail = "true";
            }

        
            // Should BigMail show the information dialog before it retrieves
            val = settings.getSetting("Info Retrieve");

            if (String.Compare(val, "true", true) == 0 ||
                String.Compare(val, "false", true) == 0) {
                gVar.InfoRetrieve = val;
            }
            else {
                gVar.InfoRetrieve = "true";
            }


        
            // Should BigMail send a .bmc file
            val = settings.getSetting("Attach bmc");

            if (String.Compare(val, "true", true) == 0 ||
                String.Compare(val, "false", true) == 0) {
                gVar.AttachBmc = val;
            }
            else {
                gVar.AttachBmc = "true";
            }

            // Should BigMail send a notification message
            val = settings.getSetting("Notify");

            if (String.Compare(val, "true", true) == 0 ||
                String.Compare(val, "false", true) == 0) {
                gVar.Notify = val;
            }
            else {
                gVar.Notify = "true";
            }


            // Should input files be compressed
            if (gVar.Registered == "Licensed") {
                // Compression is read only for a licensed copy; every other registration result
                // forces "false" whatever is stored.
                val = settings.getSetting("Compress");

                if (String.Compare(val, "true", true) == 0 ||
                    String.Compare(val, "false", true) == 0) {
                    gVar.Compress = val;
                }
                else {
                    gVar.Compress = "true";
                }
            }
            else {
                gVar.Compress = "false";
            }


            // The work directory
            val = settings.getSetting("Temp Dir");
         
            // "error" is the value makeTempDir returns when it fails, so a stored "error" is
            // treated as having no directory.
            if (val != null && val != "error") {
            
                // if directory doesnt exist - try to create it
                if (!Directory.Exists(val)) {
                    // A path that cannot be created is not writeable, so a new tempDir is made below.
                    try {
                        Directory.CreateDirectory(val);
                    }
                    catch {
                    }
                }

                // if user has access to directory, all fine
                if (isWriteableDir(val)) {
                    StringBuilder sb = new StringBuilder(255);
                    // Expands any 8.3 short names; the result is limited to the 255-character
                    // buffer, and the return value is not checked.
                    GetLongPathName(val, sb, sb.Capacity);
                    string spath = sb.ToString();
                    gVar.TempDir = spath;
                }
                else {
                    // create new tempDir
                    gVar.TempDir = this.makeTempDir();
                }
            }
            else {
                // This can also yield "error" when all three fallback locations fail.
                gVar.TempDir = this.makeTempDir();
            }

            // The list of servers
            gVar.ServerArray = settings.getServerArray();
        

            // Is BigMail currently updating
            gVar.Updating = false;

            // has a .bmc file attached itself
            gVar.Attached = false;

            // Is the Settings current open
            gVar.SettingsOpen = false;
        }
        

        /// <summary>
        /// Method to ensure that tempdir is writable
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        private bool isWriteableDir(string dir) {
            // Decides writeability by really creating and deleting a file, which also covers
            // access rules that Directory.Exists cannot reveal.
            try {
                // attempt to create file
                string drafline = dir + "bmtest";
                // The probe name is joined by plain concatenation, so dir must end with a
                // separator; paths from makeTempDir do, giving e.g. C:\Temp\Bigmail\bmtest.
                using (FileStream fs = File.Create(drafline)) { ; };
                File.Delete(drafline);
                return true;
            }
            catch (Exception) {
                // Any failure to create or delete the probe file counts as not writeable.
                return false;
            }
        }
        

        /// <summary>
        /// Method to create a new tempDir, sequentially it will
        /// try TEMP\Bigmail, windir\Temp\Bigmail and the assembly's temp directory
        /// </summary>
        /// <returns>Name of newly created tempdir</returns>        
        private string makeTempDir() {
            // Each location is tried in order, and any exception inside one attempt just moves on
            // to the next.
            string TempDir;

            // try TEMP directory
            try {
 
                TempDir = Path.GetTempPath();

                StringBuilder sb = new StringBuilder(255);
                GetLongPathName(TempDir, sb, sb.Capacity);
                string spath = sb.ToString();
                // GetTempPath ends with a separator, so this joins directly into ...\Bigmail\.
                string test = spath + "Bigmail\\";

                if (!Directory.Exists(test)) {
                    Directory.CreateDirectory(test);
                }

                if (isWriteableDir(test)) {
                    return test;
                }
            }
            catch {
            }
            
            
            // try windir/temp/bigmail
            try {

                // If windir is not set, the path starts with "\Temp\Bigmail\" on the current
                // drive.
                TempDir = System.Environment.GetEnvironmentVariable ("windir") + "\\Temp\\Bigmail\\";

                if (!Directory.Exists(TempDir)) {
                    Directory.CreateDirectory(TempDir);
                }

                // confirm that we can write to this directory
                if (isWriteableDir(TempDir)) {
                    return TempDir;
                }
            }
            catch  {
            }
            
            try { 
                // get current Assembly's directory
                Assembly asm = Assembly.GetExecutingAssembly();  
                // Uses a temp folder next to the executing assembly file as the last choice.
                TempDir = Path.GetDirectoryName(@asm.Location) + "\\temp\\";
            
                if (!Directory.Exists(TempDir)) {
                    Directory.CreateDirectory(TempDir);
                }
                
                if (this.isWriteableDir(TempDir)) {
                    return TempDir;
                }

            }
            catch {
            }

            // A sentinel value, not a path; Initialise stores it as TempDir as well, and only
            // checks for it when reading the saved setting.
            return "error";
        }
    }
}
