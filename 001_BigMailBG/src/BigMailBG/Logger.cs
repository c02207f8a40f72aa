/*
 * Appends lines to a log file in the temp directory and creates the file empty on construction.
 * Every exception is swallowed, so logging never throws to its callers.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BigMailCmn;

namespace BigMailBG
{
    public class Logger
    {
        private Globals gVar;
        private string logfile;

        public Logger(Globals GV)
        {
            try
            {
                gVar = GV;
                // TempDir is joined without a separator, so it must already end with one.
                logfile = gVar.TempDir + "log.dat";

                if(!File.Exists(logfile))
                {
                    File.CreateText(logfile).Close();
                }
            }
            catch {}
        }

        public void AddToLog(string source, string message)
        {
            try
            {
                // If the constructor could not create the file, messages are silently dropped.
                if (File.Exists(logfile))
                {
                    using (StreamWriter outputFile = File.AppendText(logfile))
                    {
                        // Each line is "date; source; message", with the short date only and no
                        // time of day.
                        outputFile.Write(DateTime.Now.ToShortDateString() + "; " + source + "; " + message);

                        outputFile.Write("\r\n");
                        outputFile.Close();
                    }
                }
            }
            catch {}

        }
    }
}
