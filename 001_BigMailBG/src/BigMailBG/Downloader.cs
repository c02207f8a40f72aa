/*
 * Fetches a .bma file named in a descriptor array over http or ftp on a thread-pool thread, and
 * keeps text progress fields that GetStatus hands out as a six-item snapshot. StartDownload stores
 * the descriptor and arms a one-shot timer. DownloadBma then starts the wrapper's Download through
 * a delegate's BeginInvoke and polls the wrapper until it completes, copying status, percent,
 * kilobytes and rate. StopDownload asks the wrapper it finds to end its transfer. Exceptions are
 * logged or swallowed, never rethrown.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using BigMailCmn;
using BigMailCmn.Http;
using BigMailCmn.Ftp;
using vbAccelerator.Components.Win32;

namespace BigMailBG
{
	public class Downloader
	{
		private Logger logger;
		private Globals gVar;
		private httpWrap HW;
		private ftpSocketsWrap FW;
		private string[] Details;
		private string filename = "";
		/// <summary>
		/// Written by the download thread and read by GetStatus on the caller's thread without
		/// locking; each field is replaced as a whole string.
		/// </summary>
		private string status = "";
		private string percent = "";
		private string kbdone = "";
		private string kbtot = "";
		private string rate = "";
		private CopyData cData;
		private System.Threading.Timer downloadTimer;

		public Downloader(BigMailCmn.Globals GV, Logger log)
		{
			gVar = GV;
			logger = log;
		}

		public void StartDownload(string[] details, ref CopyData copyData)
		{
			try
			{
				cData = copyData;
				Details = details;
				filename = Details[9];
				// One-shot timer, as in Uploader: the download runs on a thread-pool thread.
				downloadTimer = new System.Threading.Timer(new TimerCallback(DownloadBma), null, 1, Timeout.Infinite);
			}
			catch(Exception e)
			{
				logger.AddToLog("Downloader", e.Message);
			}
		}

		public void StopDownload()
		{
			try
			{
				// DownloadBma creates one wrapper per run, chosen by field 2, and HW is tried
				// first; exceptions from EndTransfer are swallowed.
				if(HW != null)
				{
					HW.EndTransfer();
				}
				else if(FW != null)
				{
					FW.EndTransfer();
				}
			}
			catch {}
		}

		private void DownloadBma(object state)
		{
			try
			{
				IAsyncResult iar;
				int downloadResult;
				status = "Connecting to " + Details[1];
				// The server and the .bma come from the descriptor: field 1 the server, field 8
				// the .bma's name, field 9 the display name. The .bma goes where CmnDownload
				// waits for it.
				string bmaFile = gVar.TempDir + Details[8];

				// Field 2 is "http" for an http server; otherwise fields 2 to 6 are the ftp
				// directory, port, user, password and passive flag.
				switch(Details[2])
				{
					case "http":
					{
						HW = new httpWrap();
						AsyncDelegateHttpDownload Download = new AsyncDelegateHttpDownload(HW.Download);
						// The URL is the server address followed by the download page, and field 8
						// names the file on the server. Boolean.Parse on the Compress setting
						// throws on anything but true or false, which lands in the catch below.
						iar = Download.BeginInvoke(Details[1]+gVar.CDownloadPage, Details[8], bmaFile, gVar.Resume, Boolean.Parse(gVar.Compress), Details[9], out downloadResult, null, null);

						while(!iar.IsCompleted)
						{
							status = HW.Status;
							// Counters are copied only while the status mentions Downloading, so
							// connection messages don't overwrite the last figures.
							if(status.IndexOf("Downloading") != -1)
							{
								percent = HW.Percent.ToString();
								kbdone = (HW.BytesTransferred/1024).ToString();
								kbtot = (HW.BytesTotal/1024).ToString();
								rate = HW.Rate.ToString();
							}
							// Sleep(1) keeps the poll loop from spinning without a pause.
							Thread.Sleep(1);
						}

						// EndInvoke collects the result and rethrows any exception from Download
						// into the catch below.
						Download.EndInvoke(out downloadResult, iar);

						// Read once more after completion so the final status is kept; rate keeps
						// its last value from the loop.
						status = HW.Status;
						percent = HW.Percent.ToString();
						kbdone = (HW.BytesTransferred/1024).ToString();
						kbtot = (HW.BytesTotal/1024).ToString();

						break;
					}

					default:
					{
						FW = new ftpSocketsWrap();
						AsyncDelegateFtpDownload Download = new AsyncDelegateFtpDownload(FW.Download);
						// The remote path is field 2 followed directly by field 8, with no
						// separator added. A malformed port or passive flag throws from
						// Int32.Parse or Boolean.Parse before any connection is made.
						iar = Download.BeginInvoke(Details[1], Int32.Parse(Details[3]), Details[4], Details[5], Boolean.Parse(Details[6]), Details[2] + Details[8], bmaFile, gVar.Resume, Details[9], out downloadResult, null, null);

						while(!iar.IsCompleted)
						{
							status = FW.Status;
							if(status.IndexOf("Downloading") != -1)
							{
								percent = FW.Percent.ToString();
								kbdone = (FW.BytesTransferred/1024).ToString();
								kbtot = (FW.BytesTotal/1024).ToString();
								rate = FW.Rate.ToString();
							}
							Thread.Sleep(1);
						}

						Download.EndInvoke(out downloadResult, iar);

						status = FW.Status;
						percent = FW.Percent.ToString();
						kbdone = (FW.BytesTransferred/1024).ToString();
						kbtot = (FW.BytesTotal/1024).ToString();

						break;
					}
				}
			}
			catch(Exception e)
			{
				logger.AddToLog("Downloader", e.Message);
			}
		}

		public string[] GetStatus()
		{
			// A new array on each call, ordered filename, status, percent, KB done, KB total,
			// rate; fields are empty strings until the download thread sets them.
			string[] returnData = new string[6] {filename, status, percent, kbdone, kbtot, rate};
			return returnData;
		}
	}
}
