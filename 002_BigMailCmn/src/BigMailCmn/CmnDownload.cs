/*
 * Downloads an encrypted attachment payload through an external helper process, checks it,
 * decrypts it with a password the user may retype, and then optionally sends a confirmation, saves
 * a copy, reattaches the result and removes the original attachment. DownloadAttachment drives the
 * sequence. Download polls the temp file written by BigMailBG.exe until it is complete, and a CRC
 * check guards the download. DecryptAndSave runs decryption off the UI thread while pumping
 * messages, and the finally block deletes temp files and calls Closing. Settings arrive as a
 * positional string array that supplies file names, size, checksums and flags.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BigMailCmn.Http;
using MisaBex.Crypto;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BigMailCmn
{
	public class CmnDownload
	{
		private httpWrap HW;
		private CryptoWrap CW;
		private bool Resume = false;
		private Globals gVar;
		private Outlook.MailItem mail;
		private Outlook.Attachment attach;
		private string[] Config;
		private string Pass;
		private string BmcName; 
		private string SavePath;
		private string BmcPath;
		private bool Reattach;
		private bool Bmc;
		private bool Notify;

		public CmnDownload(Globals GV)
		{
			this.gVar = GV;
		}

		public void DownloadAttachment(Outlook.MailItem Mail,
			Outlook.Attachment Attach, string[] config,
			string pass, string bmcname, string savePath, bool reattach,
			bool bmc, bool notify, string bmcPath)
		{
			// Each call overwrites the instance fields with its parameters; Closing later reads HW
			// and CW from those fields.
			mail = Mail;
			attach = Attach;
			Config = config;
			Pass = pass;
			SavePath = savePath;
			BmcPath = bmcPath;
			Reattach = reattach;
			Bmc = bmc;
			Notify = notify;
			BmcName = bmcname;

			string BmaFile = "";
			string BmcFile = "";
			string BmaDecFile = "";

			try
			{
				// PlainFileName rejects unusable names before they are appended to TempDir.
				BmaFile = PlainFileName(config[8]);
				BmaDecFile = PlainFileName(config[9]);
				BmcFile =
					Path.GetFileNameWithoutExtension(BmaFile) + ".bmc";

				string actCrc;

				string tmpBmaPath = this.gVar.TempDir + BmaFile;

				// A false result means the file stopped growing before it was complete; the
				// success block is then skipped and nothing is thrown.
				var success = this.Download(this.BmcPath, tmpBmaPath, long.Parse(config[11]));

				if (success)
				{
					CryptoWrap tempCW = new CryptoWrap();
					actCrc = tempCW.getFileCrc(this.gVar.TempDir + config[8], long.Parse(config[11]));
					// The downloaded file must match the checksum in config[13] before decryption
					// is attempted.
					if (actCrc != config[13])
					{
						throw new Exception("CRC error, the file is corrupt.\r\n" +
						                    "Please download it again");
					}

					try
					{
						DecryptAndSave(config, Pass);

						actCrc = tempCW.getFileCrc(this.gVar.TempDir + config[9]);
					}
					catch
					{
						// Any decryption or read failure counts as a checksum mismatch, so the
						// user is asked for the password.
						actCrc = "";
					}

					// The loop repeats until the decrypted file's checksum equals config[12]; only
					// cancelling the dialog leaves it.
					while (actCrc != config[12])
					{
						InputBox IB =
							new InputBox(
								"Error decrypting file.\r\n" +
								"The password may be incorrect, please retype it below.",
								"Decryption error");
						IB.CreateControl();
						DialogResult inputResult = IB.ShowDialog();

						if (inputResult == DialogResult.OK)
						{
							Pass = IB.Input;
							try
							{
								if (File.Exists(this.gVar.TempDir + config[9]))
								{
									// Output from the previous failed attempt is removed before
									// decrypting again.
									File.Delete(this.gVar.TempDir + config[9]);
								}
								DecryptAndSave(config, Pass);

								actCrc = tempCW.getFileCrc(this.gVar.TempDir + config[9]);
							}
							catch
							{
								actCrc = "";
							}
						}
						else
						{
							throw new Exception("Error decrypting: Cancelled " +
							                    "by user.");
						}
					}


					if (bool.Parse(config[15]) && this.Notify)
					{
						HW = new httpWrap();
						this.HW.SendConfirmation(config[1] + this.gVar.CUploadPage,
						                         config[9], config[14], gVar.UsersEmail);
					}

					if (SavePath != "")
					{
						File.Copy(this.gVar.TempDir + BmaDecFile,
						          SavePath + BmaDecFile, true);
					}

					if (this.Reattach)
					{
						// Attached is set before the attachment is added to the mail.
						this.gVar.Attached = true;
						mail.Attachments.Add(this.gVar.TempDir + BmaDecFile, Outlook.OlAttachmentType.olByValue,
						                     1, config[9]);
						mail.Save();
					}
					if (this.Bmc) attach.Delete();
				}
			}
			catch (Exception e)
			{
				// Callers receive a plain Exception that carries only the message text.
				throw new Exception(e.Message);
			}
			finally
			{
				try
				{
					// The encrypted and .bmc temp files are deleted only if no HTTP transfer was
					// started or its status reads "Done". The decrypted file is always deleted,
					// since it has already been copied or attached.
					if (File.Exists(this.gVar.TempDir + BmaFile) && (HW == null || HW.Status == "Done"))
					{
						File.Delete(this.gVar.TempDir + BmaFile);
					}
				}
				catch
				{
				}

				try
				{
					if (File.Exists(this.gVar.TempDir + BmcFile) && (HW == null || HW.Status == "Done"))
					{
						File.Delete(this.gVar.TempDir + BmcFile);
					}
				}
				catch
				{
				}

				try
				{
					if (File.Exists(this.gVar.TempDir + BmaDecFile))
					{
						File.Delete(this.gVar.TempDir + BmaDecFile);
					}
				}
				catch
				{
				}

				Closing();
			}
		}

		public bool Download(string bmcPath, string bmaTmpPath, long size)
		{
			try
			{

				Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
				string path = "";
				// The platform's separator: BigMailBG.exe finds its assemblies in the folder of this path
				path = Path.GetDirectoryName(executingAssembly.Location) + Path.DirectorySeparatorChar;

				// An existing temp file at least as long as the expected size is deleted. A
				// shorter file is left in place.
				if (File.Exists(bmaTmpPath))
				{
					FileInfo myfileT = new FileInfo(bmaTmpPath);

					if (myfileT.Length >= size)
					{
						File.Delete(bmaTmpPath);
					}
				}


				string slnCmd = "download \"" + bmcPath + "\"";

				Process process1 = Process.Start(path + "BigMailBG.exe", slnCmd);
				if (process1 != null) process1.Dispose();

				// lastLength is the latest size seen, and readLength is the size at the previous
				// check. Because the comparison runs before the file is read, it lags one poll
				// behind.
				long lastLength = 0;
				long readLength = 0;

				int counter = 0;
				while (true)
				{
					Thread.Sleep(100);
					Application.DoEvents();

					if (lastLength == readLength)
					{
						counter = counter + 1;
						// After more than 200 consecutive 100 ms polls with no growth (about 20
						// seconds), the download is treated as failed.
						if (counter > 200)
						{
							return false;
						}
					}
					else
					{
						readLength = lastLength;
						counter = 0;
					}

					if (File.Exists(bmaTmpPath))
					{
						FileInfo myfile = new FileInfo(bmaTmpPath);
						lastLength = myfile.Length;

						// A file longer than expected is complete only if its last 8 bytes decode
						// to the marker "DetInBma". Read errors are ignored and the file is
						// checked again on the next poll.
						if (lastLength > size)
						{
							try
							{
								using (FileStream inputStream = File.OpenRead(bmaTmpPath))
								{
									byte[] buffer = new byte[8];

									inputStream.Seek(inputStream.Length - 8, SeekOrigin.Begin);
									inputStream.Read(buffer, 0, 8);
									inputStream.Close();

									UTF8Encoding encoding = new UTF8Encoding();
									string ampered = encoding.GetString(buffer);

									if (ampered == "DetInBma") break;
								}
							}
							catch
							{; }
						}
						else
						{
							if (myfile.Length == size) break;
						}

					}
					else
					{
						lastLength = 0;
					}
				}

				return true;

			}
			catch (Exception e)
			{
				throw new Exception("Error downloading: " + e.Message);
			}
		}

		private string DecryptAndSave(string[] config, string pass)
		{
			try
			{
				string BmaPath = gVar.TempDir + PlainFileName(config[8]);
				string SavePath = gVar.TempDir + PlainFileName(config[9]);

				CW = new CryptoWrap();
				int Length;

				// Decrypt runs through the delegate's BeginInvoke while DoEvents keeps the UI
				// responsive. EndInvoke rethrows any exception raised during decryption.
				AsyncDelegateDecLen AD = new AsyncDelegateDecLen(CW.Decrypt);
				string result = "";

				IAsyncResult AR = AD.BeginInvoke(BmaPath, SavePath, config[10], pass, long.Parse(config[11]), out Length,null, null);

				while (!AR.IsCompleted)
				{
					Thread.Sleep(1);
					Application.DoEvents();
				}
				result = AD.EndInvoke(out Length, AR);
				return result;
			}
			catch (Exception e)
			{
				throw new Exception("Error decrypting: " + e.Message);
			}
		}

		private static string PlainFileName(string name)
		{
			// The invalid-character check includes path separators, so names from the settings
			// cannot point outside TempDir.
			if (string.IsNullOrEmpty(name) || name == "." || name == ".." ||
			    name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				throw new Exception("Invalid file name in the download information.");
			}
			return name;
		}

		private void Closing()
		{
			// Each step runs only if the matching wrapper was created during this instance's work.
			if (HW != null) HW.EndTransfer();
			if (CW != null) CW.EndCrypt();
		}
	}
}
