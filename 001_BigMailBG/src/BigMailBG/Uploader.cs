/*
 * Runs one .bma file upload over FTP or HTTP in the background and exposes its progress as
 * strings. StartUpload stores the job's details and schedules UploadBma on a timer thread.
 * UploadBma chooses a transfer wrapper by gVar.ServerType, starts its Upload asynchronously and
 * copies the wrapper's progress into this object's string fields until the upload completes.
 * GetStatus returns a snapshot of those fields to a caller on another thread, and StopUpload asks
 * the wrapper that exists to end the transfer. Errors are logged, not thrown.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using BigMailCmn;
using BigMailCmn.Http;
using BigMailCmn.Ftp;
using vbAccelerator.Components.Win32;

namespace BigMailBG
{
	public class Uploader
	{
		private Logger logger;
		private Globals gVar;
		private httpWrap HW;
		private ftpSocketsWrap FW;
		private string[] Details;
		private string filename = "";
		private string status = "";
		private string percent = "";
		private string kbdone = "";
		private string kbtot = "";
		private string rate = "";
		private CopyData cData;
		private string BmaPath = "";
		private System.Threading.Timer uploadTimer;

		public Uploader(BigMailCmn.Globals GV, Logger log)
		{
			gVar = GV;
			logger = log;
		}

		public void StartUpload(string[] details, string bmaPath, ref CopyData copyData)
		{
			try
			{
				cData = copyData;
				Details = details;
				BmaPath = bmaPath;
				// Details must hold at least ten entries, or indexing throws and the error is
				// logged.
				filename = Details[9];
				// One-shot timer: fires once after 1 ms and never repeats, so the upload runs on a
				// thread-pool thread and StartUpload returns at once. The field keeps it from being
				// collected before it fires.
				uploadTimer = new System.Threading.Timer(new TimerCallback(UploadBma), null, 1, Timeout.Infinite);
			}
			catch(Exception e)
			{
				logger.AddToLog("Uploader", e.Message);
			}
		}

		public void StopUpload()
		{
			try
			{
				// Before UploadBma has created a wrapper, both are null and the call does nothing.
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

		private void UploadBma(object state)
		{
			try
			{
				IAsyncResult iar;
				int uploadResult;
				status = "Connecting to " + gVar.Server;
				// Details[8] is the .bma file's name and Details[9] the display name passed to
				// the transfer.
				string uploadFile = Details[8];
				string bmaFile = BmaPath + Details[8];
  
				// A ServerType other than "ftp" or "http" matches no case, so nothing is uploaded
				// and status stays at the connecting message.
				switch(gVar.ServerType)
				{
					case "ftp":
					{
						FW = new ftpSocketsWrap();
						string uploadDir = gVar.FtpDirectory + uploadFile;
						AsyncDelegateFtpUpload Upload = new AsyncDelegateFtpUpload(FW.Upload);
						// FtpPort and FtpPassive are stored as strings and parsed here; a
						// malformed value throws and is logged by the catch below.
						iar = Upload.BeginInvoke(gVar.Server, Int32.Parse(gVar.FtpPort), gVar.FtpUsername, gVar.FtpPassword, Boolean.Parse(gVar.FtpPassive), bmaFile, uploadDir, gVar.Resume, Details[9], out uploadResult, null, null);

						while(!iar.IsCompleted)
						{
							status = FW.Status;
							// Progress fields change only while the wrapper's status contains
							// "Uploading".
							if(status.IndexOf("Uploading") != -1)
							{
								percent = FW.Percent.ToString();
								kbdone = (FW.BytesTransferred/1024).ToString();
								kbtot = (FW.BytesTotal/1024).ToString();
								rate = FW.Rate.ToString();
							}
							// Polls every millisecond until the async upload completes.
							Thread.Sleep(1);
						}

						// EndInvoke rethrows any exception raised inside the upload, so the catch
						// below logs it.
						Upload.EndInvoke(out uploadResult, iar);
						
						// Rate is not refreshed here, so it keeps its last value from the loop.
						status = FW.Status;
						percent = FW.Percent.ToString();
						kbdone = (FW.BytesTransferred/1024).ToString();
						kbtot = (FW.BytesTotal/1024).ToString();

						break;
					}
					
					case "http":
					{
						HW = new httpWrap();
						string fileNameOnly = uploadFile;
						AsyncDelegateHttpUpload Upload = new AsyncDelegateHttpUpload(HW.Upload);
						// The upload URL is the server string joined directly to the upload page
						// path.
						iar = Upload.BeginInvoke(gVar.Server+gVar.CUploadPage, bmaFile, fileNameOnly, gVar.Resume, Boolean.Parse(gVar.Compress), Details[9], out uploadResult, null, null);

						while(!iar.IsCompleted)
						{
							status = HW.Status;
							if(status.IndexOf("Uploading") != -1)
							{
								percent = HW.Percent.ToString();
								kbdone = (HW.BytesTransferred/1024).ToString();
								kbtot = (HW.BytesTotal/1024).ToString();
								rate = HW.Rate.ToString();
							}
							Thread.Sleep(1);
						}

						Upload.EndInvoke(out uploadResult, iar);
						
						status = HW.Status;
						percent = HW.Percent.ToString();
						kbdone = (HW.BytesTransferred/1024).ToString();
						kbtot = (HW.BytesTotal/1024).ToString();

						break;
					}
				}
			}
			catch(Exception e)
			{
				logger.AddToLog("Uploader", e.Message);
			}

		}

		public string[] GetStatus()
		{
			// The order is filename, status, percent, kbdone, kbtot, rate, and each field stays
			// empty until set.
			string[] returnData = new string[6] {filename, status, percent, kbdone, kbtot, rate};
			return returnData;
		}
	}
}
