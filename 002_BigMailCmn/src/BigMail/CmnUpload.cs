/*
 * Encrypts a file already saved in the temp folder and publishes it over FTP or HTTP. It then
 * either asks the server to email the recipients, or swaps the original attachment in an Outlook
 * mail for a small encrypted config file. UploadAndMail and UploadAttachment follow the same
 * order. CheckUser fetches or creates the user's log file, EncryptAndSave encrypts and packs the
 * file, and UploadFiles checks the quota, updates the log and hands the packed file to a
 * background executable. Long operations run through asynchronous delegates polled with
 * Application.DoEvents, so the Windows Forms message loop keeps running. Paths and transfer
 * wrappers are held in fields shared between these steps, and Closing ends a wrapper that is still
 * set.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Windows.Forms; 
using BigMailCmn;
using BigMailCmn.Http;
using BigMailCmn.Ftp;
using Microsoft.Win32;
using MisaBex;
using MisaBex.Crypto;
using MisaBex.Logical;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BigMail
{
	public class CmnUpload
	{
		public CmnUpload(Globals GV)
		{
			gVar = GV;
		}

		/// <summary>
		/// Only the name part of FileName is used to find the file in TempDir. The email is sent
		/// only after the upload succeeds. A failed email throws, while an upload that returns
		/// false just skips the email.
		/// </summary>
		public void UploadAndMail(string FileName, string Encryption, string Password, string Expiry, string Recipients, string Subject, string Message)
		{
			bool uploaded = false;
			try
			{
				// Reset so Finished reports false if this run fails midway.
				finished = false;

				string  attachmentName = Path.GetFileName(FileName);
				UserFile = gVar.TempDir + gVar.UsersEmail + ".txt";
				InFile = gVar.TempDir + attachmentName;
				// For "report.pdf" this gives "report.bma" and "report.bmc". EncryptAndSave later
				// inserts a checksum before the extension, which relies on both extensions being
				// four characters.
				string    attachFileName  	   = Path.GetFileNameWithoutExtension(attachmentName) + ".bma";
				string    cfgFileName  		   = Path.GetFileNameWithoutExtension(attachmentName) + ".bmc";
				OutFile = gVar.TempDir + attachFileName;
				CfgFile = gVar.TempDir + cfgFileName;

				FileInfo inF = new FileInfo( InFile );
				// Size in whole kilobytes, rounded down, so 5000 bytes gives 4. UploadFiles
				// compares it with the quota in the same unit.
				long inFS = inF.Length / 1024;

				if (!Directory.Exists(gVar.TempDir))
				{
					Directory.CreateDirectory(gVar.TempDir);
				}

				// Must run before UploadFiles, which reads and rewrites this local user file.
				CheckUser(UserFile);

				string appendStr = "";
				// OutFile and CfgFile come back renamed with the checksum suffix, and appendStr
				// holds the new log line for this upload.
				EncryptAndSave(Encryption, Password, Expiry, InFile, ref OutFile, ref CfgFile, UserFile, ref appendStr);
				
				//tell the server we are going to upload a file
				outPath = OutFile;
				cfgPath = CfgFile;
				userFile = UserFile;
				userAppend = appendStr;
				attachmentSize = inFS;
				uploaded = UploadFiles( outPath, cfgPath, userFile, userAppend, attachmentSize) ;

				string cfgName  = Path.GetFileName(CfgFile);
				string outName  = Path.GetFileName(OutFile);

				if( uploaded )
				{
					// outName is the checksummed packed file name and attachmentName the original
					// name; both go into the email request.
					bool emailSent = SendEmail(Recipients, Subject, outName, attachmentName, Message);

					if (emailSent)
					{					
						// Finished is set only when the mail went out and the setting parses as
						// true; bool.Parse throws on any other text, and the catch below turns
						// that into a plain exception.
						if (bool.Parse(gVar.CloseWhenFinished))
						{
							finished = true;
						}
					}
					else
					{
						throw new System.Exception("The email could not be sent");
					}
				}
			}
			catch (System.Exception e)
			{
				// Rewraps with the message only, so callers get a System.Exception whatever the
				// original type was.
				throw new System.Exception(e.Message);
			}
			finally
			{
				// Only the plain input and the config copy are removed here; the packed OutFile
				// stays for the background uploader started in UploadFiles.
				try { if (File.Exists(InFile)) File.Delete(InFile); } catch {} // delete the temporary input file
				try { if (File.Exists(CfgFile)) File.Delete(CfgFile); } catch {} //delete the encrypted cfg file
				Closing();
			}
		}
		
		/// <summary>
		/// The attachment must already be saved in TempDir under its own name. Instead of emailing,
		/// this replaces the attachment in mailItem with the encrypted config file and, for HTTP
		/// servers, adds links to the body.
		/// </summary>
		public void UploadAttachment(Outlook.Application olApp, Outlook.MailItem mailItem, Outlook.Attachment attach, string Encryption, string Password, string Expiry)
		{
			bool uploaded = false;
			try
			{
                string attachmentName = Path.GetFileName(attach.FileName);
				
				UserFile = gVar.TempDir + gVar.UsersEmail + ".txt";
				InFile = gVar.TempDir + attachmentName;
				string    attachFileName  	   = Path.GetFileNameWithoutExtension(attachmentName) + ".bma";
				string    cfgFileName  		   = Path.GetFileNameWithoutExtension(attachmentName) + ".bmc";
				OutFile = gVar.TempDir + attachFileName;
				CfgFile = gVar.TempDir + cfgFileName;

				FileInfo inF = new FileInfo( InFile );
				long inFS = inF.Length / 1024;
				if (!Directory.Exists(gVar.TempDir))
				{
					Directory.CreateDirectory(gVar.TempDir);
				}

				//get the users details or create new user if they do not exist
				CheckUser(UserFile);

				//encrypt the file and update the users log file
				string appendStr = "";
				EncryptAndSave(Encryption, Password, Expiry, InFile, ref OutFile, ref CfgFile, UserFile, ref appendStr);
				
				string cfgName  = Path.GetFileName(CfgFile);
				string outName  = Path.GetFileName(OutFile);
				// The swap is skipped when the mail already carries this config name, so a second
				// run on the same item neither attaches it again nor deletes another attachment.
				if (((Outlook._MailItem)mailItem).Attachments.Item(cfgName) == null)
				{
					if (gVar.ServerType == "http")
					{
						// Must come after EncryptAndSave, because AppendUrls uses the CryptoWrap
						// that EncryptAndSave stores in CW.
						AppendUrls(mailItem, outName, attachmentName);
					}

					((Outlook._MailItem)mailItem).Attachments.Add(CfgFile, Outlook.OlAttachmentType.olByValue , 1, cfgName );
					(attach as Outlook._Attachment).Delete(); //it does not have enough time to do it through the context menu so we do it here
				}

				//tell the server we are going to upload a file
				outPath = OutFile;
				cfgPath = CfgFile;
				userFile = UserFile;
				userAppend = appendStr;
				attachmentSize = inFS;
				uploaded = UploadFiles( outPath, cfgPath, userFile, userAppend, attachmentSize) ;
				
				if( uploaded )
				{
					// Unlike UploadAndMail, finished is not reset at the start, so an earlier true
					// value stays if this run fails.
					finished = bool.Parse(gVar.CloseWhenFinished);
				}
			}
			catch (System.Exception e)
			{
				throw new System.Exception(e.Message);
			}
			finally
			{
				try { if (File.Exists(InFile)) File.Delete(InFile); } catch {} // delete the temporary input file
				// The config was attached by value, so Outlook keeps its own copy and deleting the
				// temp file does not remove the attachment.
				try { if (File.Exists(CfgFile)) File.Delete(CfgFile); } catch {} //delete the encrypted cfg file
				Closing();
			}
		}
		
		/// <summary>
		/// Ensures a copy of the user's log file exists at userFile. It first downloads the file
		/// from the configured server. If that fails, it fetches the registration copy from
		/// CBigMailServer and uploads it to the configured server, throwing if either step fails.
		/// </summary>
		private void CheckUser(string userFile)
		{
			try
			{
				string  LogFile   = userFile;
				string dlPath = "";
				int status;
				bool userExists = false;
				IAsyncResult ftpDown1Result;
				string httpURL;
				string statusStr;
				switch (gVar.ServerType)
				{
					case "ftp":
						FW = new ftpSocketsWrap();
						// FTP downloads use the A-suffixed directory and credentials, while the
						// FTP upload further down uses the plain ones.
						dlPath = gVar.FtpDirectoryA + gVar.CDirUsers + gVar.UsersEmail + ".txt";
						AsyncDelegateFtpDownload ftpDown1 = new AsyncDelegateFtpDownload(FW.Download);
						ftpDown1Result = ftpDown1.BeginInvoke(gVar.Server, Int32.Parse(gVar.FtpPort), gVar.FtpUsernameA, gVar.FtpPasswordA, 
							bool.Parse(gVar.FtpPassive), dlPath, LogFile, false, "", out status , null, null);
						// The download runs on a thread-pool thread while this loop keeps pumping
						// messages; EndInvoke then returns the result and rethrows any exception
						// raised by the worker.
						while(!ftpDown1Result.IsCompleted) 
						{
							System.Threading.Thread.Sleep(1);
							Application.DoEvents();
						}
						statusStr = FW.Status;
						userExists = ftpDown1.EndInvoke(out status , ftpDown1Result);
						break;

					case "http":
						HW = new httpWrap();
						dlPath = gVar.CDirUsers + gVar.UsersEmail + ".txt";
						AsyncDelegateHttpDownload httpDown1 = new AsyncDelegateHttpDownload(HW.Download);
						httpURL  = gVar.Server + gVar.CDownloadPage;
						ftpDown1Result = httpDown1.BeginInvoke(httpURL, dlPath , LogFile , false, false, "", out status , null, null);
						while(!ftpDown1Result.IsCompleted) 
						{
							System.Threading.Thread.Sleep(1);
							Application.DoEvents();
						}
						statusStr = HW.Status;
						userExists = httpDown1.EndInvoke(out status , ftpDown1Result);
						break;
				}

				if (!userExists)
				{
					// A failed connection to the configured HTTP server is reported as it is,
					// instead of falling through to the registration lookup.
					if (HW != null && HW.Status == "Could not establish connection")
					{
						throw new System.Exception(HW.Status);
					}

					HW = new httpWrap();
					// The registration copy comes from CBigMailServer, not gVar.Server, and is
					// written over LogFile locally.
					httpURL  = gVar.CBigMailServer + gVar.CDownloadPage;
					AsyncDelegateHttpDownload httpDown = new AsyncDelegateHttpDownload(HW.Download);
					ftpDown1Result = httpDown.BeginInvoke(httpURL , gVar.CDirRegistered + gVar.UsersEmail + ".txt", LogFile , false, false, "", out status , null, null);
					while(!ftpDown1Result.IsCompleted) 
					{
						System.Threading.Thread.Sleep(1);
						Application.DoEvents();
					}
					userExists = httpDown.EndInvoke(out status , ftpDown1Result);
					// Cleared so Closing does not end this wrapper unless a later HTTP step
					// replaces it.
					HW = null;

					if (userExists)
					{
						switch (gVar.ServerType)
						{
							case "ftp":
								FW = new ftpSocketsWrap();
								// The users directory is created first so the upload has a target
								// folder.
								FW.CreateDirectory(gVar.Server, Int32.Parse(gVar.FtpPort), gVar.FtpUsername, gVar.FtpPassword, 
									bool.Parse(gVar.FtpPassive), gVar.FtpDirectory + gVar.CDirUsers);									
								AsyncDelegateFtpUpload ftpUp = new AsyncDelegateFtpUpload(FW.Upload);
								ftpDown1Result = ftpUp.BeginInvoke(gVar.Server, Int32.Parse(gVar.FtpPort), gVar.FtpUsername, gVar.FtpPassword, 
									bool.Parse(gVar.FtpPassive),LogFile, dlPath, false, "", out status , null, null);
								while(!ftpDown1Result.IsCompleted) 
								{
									System.Threading.Thread.Sleep(1);
									Application.DoEvents();
								}
								userExists = ftpUp.EndInvoke(out status , ftpDown1Result);
								break;

							case "http":
								HW = new httpWrap();
								AsyncDelegateHttpUpload httpUp = new AsyncDelegateHttpUpload(HW.Upload);
								ftpDown1Result = httpUp.BeginInvoke(gVar.Server + gVar.CUploadPage, LogFile, dlPath, false, false, "", out status , null, null);
								while(!ftpDown1Result.IsCompleted) 
								{
									System.Threading.Thread.Sleep(1);
									Application.DoEvents();
								}
								userExists = httpUp.EndInvoke(out status , ftpDown1Result);
								break;
						}

						// At this point userExists holds the upload result, so false means the
						// copy reached the local disk but not the configured server.
						if(!userExists)
						{
							throw new System.Exception("Couldn't save new users details.");
						}
					}
					else
					{
						throw new System.Exception("Your details could not be found on the BIGMAIL server, your registration may have expired.");
					}
				}
			}
			catch (System.Exception e)
			{
				throw new System.Exception(e.Message);
			}
		}
		
		/// <summary>
		/// Encrypts inPath into outPath and renames the result with its checksum. It writes an
		/// encrypted config, describing the server and the file, to cfgPath and appends the same
		/// config to the packed file. outPath, cfgPath and appendStr are outputs the callers rely
		/// on.
		/// </summary>
		private void EncryptAndSave(string symAlg, string pass, string Expiry, string inPath, ref string outPath, ref string cfgPath, string userFile, ref string appendStr)
		{
			try
			{
				string plainTextContent;
				string serverType = "";
				// The server name is followed by seven semicolon fields for both FTP and HTTP, so
				// the expiry and later fields sit at the same position for either server type.
				serverType += gVar.Server + ";";
				switch (gVar.ServerType)
				{
					case "ftp":
						serverType += gVar.FtpDirectoryA + ";" + gVar.FtpPort + ";" + gVar.FtpUsernameA + ";-;" + gVar.FtpPasswordA + ";-;" + gVar.FtpPassiveA + ";";
						break;
					
					case "http":
						serverType += "http;;;-;;-;;";
						break;

				}
				CW = new CryptoWrap();
				int encStatus;
				AsyncDelegateEncDec encDec = new AsyncDelegateEncDec(CW.Encrypt);
				IAsyncResult encDecResult = encDec.BeginInvoke(inPath, outPath, symAlg, pass, out encStatus , null, null);
				while(!encDecResult.IsCompleted) 
				{
					System.Threading.Thread.Sleep(1);
					Application.DoEvents();
					CW.Status.IndexOf("Encrypting");
				}
				// The returned string is stored as the key in both the log line and the config,
				// followed directly by the checksum.
				string encOutfile = encDec.EndInvoke(out encStatus , encDecResult);

				string  key = encOutfile;
				
				string  outFileMd5 = CW.getFileCrc(outPath);
				// Inserts before the last four characters: "C:\t\report.bma" with checksum abc
				// becomes "C:\t\report_abc.bma".
				string newOutPath = outPath.Insert(outPath.Length - 4, "_" + outFileMd5);
				string outFileName = Path.GetFileName(newOutPath);
				// Removed first because File.Move throws if the target already exists.
				if( File.Exists( newOutPath ) )
					File.Delete( newOutPath ); //delete the old file if it exists

				//rename the output file to the new name
				File.Move( outPath, newOutPath );
               
				//delete the original encrypted file
				File.Delete( outPath );

				//update the output path to the new name
				outPath = newOutPath;
				
				//append the crc to the cfg name, and update the CfgFile
				cfgPath = cfgPath.Insert(cfgPath.Length - 4, "_" + outFileMd5);
				
				//create the config file for the encrypted attachment
				string   timeStamp = DateTime.Today.ToShortDateString() ;
				
				// Log line layout is date;expiry;file name;key+checksum. UploadFiles adds it to
				// the user file after dropping older lines with the same file name in the third
				// field.
				appendStr = timeStamp + ";" + Expiry +";" + outFileName + ";" + key + outFileMd5;
				
				// Config layout is version tag; server name; seven server fields; expiry; packed
				// file name; key+checksum; user email; notify; false.
				plainTextContent  = "BigMail_" + gVar.BigmailVersion + ";" + serverType + Expiry + ";" + outFileName + ";" + key + outFileMd5 + ";" + gVar.UsersEmail + ";" + gVar.Notify + ";false";
				// STAGE 2  - encrypt the configuration file using our BigMail config machine encryption key
				UTF8Encoding utfEnc = new UTF8Encoding();
				byte[] plainData = utfEnc.GetBytes(plainTextContent);
				// The config is encrypted with a fixed key string, not with the user's password.
				byte[] encryptedData = CW.Encrypt(plainData, "Rijndael", "BMC_KEY_PLACEHOLDER");

				//save the encrypted configuration file
				using (FileStream fs = File.Create(cfgPath)) 
				{
					fs.Write(encryptedData, 0, encryptedData.Length);
					fs.Close();
				}
                           
				//
				// STAGE 3 - 
				//
				// (re)open the encrypted output file and write the encrypted configuration data to the end of it. 
				// also write the length of the encrypted configuration data as the very last 4 bytes of the output file
				// so we have:
				// [encrypted zipped file]+[encrypted config]+[config length]

				// create the array to store the size
				byte[] configSizeData = new byte[4];
				byte[] configSizeMarker = new byte[8];
				
				// make a string out of it
				string configSizeDataStr = encryptedData.Length.ToString(); 

				// convert that string into UTF8
				utfEnc.GetBytes(configSizeDataStr, 0, configSizeDataStr.Length, configSizeData , 0);

				// make up a marker for the config file, not really needed but here
				byte[] configMarkerData = utfEnc.GetBytes("DetInBma");

				// The packed file ends with the encrypted config, then its length as decimal
				// digits in four UTF-8 bytes, then the 8-byte marker text. A length of 352 gives
				// the bytes for "352" and one zero; a length of five or more digits does not fit
				// the array, and GetBytes throws.
				using(FileStream fs = File.OpenWrite(outPath)) 
				{
					// OpenWrite starts at offset 0, so without the seek the trailer would
					// overwrite the start of the file.
					fs.Seek(0, System.IO.SeekOrigin.End);
					fs.Write(encryptedData, 0, encryptedData.Length);
					fs.Write(configSizeData, 0, configSizeData.Length);
					fs.Write(configMarkerData, 0, configMarkerData.Length);
					fs.Close();
				}
			}
			catch (System.Exception e)
			{
				// The prefix tells the caller that the encryption stage failed.
				throw new System.Exception("Error Encrypting: " + e.Message);
			}
		}
		
		/// <summary>
		/// Unless Resume is set, this checks the user's quota against the log file, rewrites the
		/// log with current version fields and this upload's line, and uploads the log to the
		/// configured server. It then starts the background executable on the packed file at
		/// outPath. It returns the log upload result, which stays false when Resume was set.
		/// </summary>
		public bool UploadFiles( string outPath, string cfgPath, string userFile, string userAppend, long attachmentSize)
		{
			try
			{
				string infoStamp = "Connecting to "	+ gVar.Server;

				// This is the packed file's name, the value EncryptAndSave stores in the log's
				// third field.
				string cfgName = Path.GetFileName(outPath);

				bool result = false;
				int status;

				if (!Resume)
				{
					long totalUploaded = 0;

					string users;
					using (StreamReader sr = File.OpenText(userFile))
					{
						users = sr.ReadToEnd();
						sr.Close();
					}

					string temp = users;

					//first calculate the amount of data already uploaded
					Logic l = new Logic();

					// Drops the header line; each remaining line describes an earlier upload.
					l.nextSubString(ref temp, "\r\n");
					if( temp != "" )
					{
						do
						{
							string fname = "";
							long fsize = 0;
							try
							{
								// The third and sixth fields give the file name and its size in
								// bytes, converted to kilobytes. A line that does not parse leaves
								// fsize at zero and adds nothing.
								l.nextSubString(ref temp, ";");
								l.nextSubString(ref temp, ";");
								fname = l.nextSubString(ref temp, ";");
								l.nextSubString(ref temp, ";");
								l.nextSubString(ref temp, ";");
								string fsStr = l.nextSubString(ref temp, ";");
								fsize = long.Parse(fsStr) / 1024;
								l.nextSubString(ref temp, "\r\n");
							}
							catch {}
							
							//makes sure we do not multiply up the same attachment
							if( fname != cfgName)
							{
								// Lines with the same packed name are left out, since this upload
								// replaces them.
								totalUploaded += fsize;
							}
						}
						while(temp.Replace("\r\n","") != "");
					}

					// Both sides are in kilobytes, and the message divides by 1024, so a limit of
					// 10240 reads as 10 megabytes. The freeware limit applies unless Registered is
					// exactly "Licensed".
					if(( totalUploaded + attachmentSize ) > gVar.CSizeFreeware && gVar.Registered != "Licensed")
					{
						throw new System.Exception("Uploading this file will exceed the " +	Convert.ToString(gVar.CSizeFreeware/1024) + " megabytes allocated for freeware users.") ;
					}
					
					// The licensed limit applies to every user, licensed or not.
					if( ( totalUploaded + attachmentSize ) > gVar.CSizeLicensed)
					{
						throw new System.Exception("Uploading this file will exceed the " +	Convert.ToString(gVar.CSizeLicensed/1024) + " megabytes allocated for licensed users.") ;
					}

					string tempSavePath = gVar.TempDir + "temp.txt";
					using (StreamReader sr = File.OpenText( userFile ))
					{		
						using (StreamWriter sw = File.CreateText(tempSavePath))
						{		
							// The user file's lines end in "\r\n", which its readers split on.
							sw.NewLine = "\r\n";
							// Header fields one to five and eight are kept, and fields six and
							// seven are replaced with the current Outlook and program versions.
							string line = sr.ReadLine();
							string userExpireTime = l.nextSubString(ref line, ";");
							string userPass = l.nextSubString(ref line, ";");
							string installDate = l.nextSubString(ref line, ";");
							string versionLine = l.nextSubString(ref line, ";");
							string serials = l.nextSubString(ref line, ";");
							l.nextSubString(ref line, ";");
							l.nextSubString(ref line, ";");
							string notify = l.nextSubString(ref line, ";");

							string writeString = userExpireTime + ";" + userPass + ";" + installDate + ";" + versionLine + ";" + serials + ";" + gVar.OutlookVersion + ";" + gVar.BigmailVersion + ";" + notify;
							sw.WriteLine( writeString );

							line = sr.ReadLine();
							l = new Logic();
							// Copying stops at the first empty line, so any lines after it are
							// dropped.
							while( line != "" && line != null )
							{
								string temp3 = line;
								l.nextSubString(ref temp3, ";");
								l.nextSubString(ref temp3, ";");
								string subCnfgName = l.nextSubString(ref temp3, ";");
								// Drops the old entry for this packed name so that the appended
								// line replaces it.
								if( subCnfgName != cfgName)
								{
									sw.WriteLine(line);
								}
								line = sr.ReadLine();
							}
							sw.Close();
						}

						sr.Close();
					}

					//overwrite the old one with the temp file
					File.Delete(userFile);
					// File.Move needs the target gone, hence the delete above. After the move the
					// delete below finds nothing, and File.Delete does not throw on a missing
					// file.
					File.Move( tempSavePath, userFile );

					//delete the temp file
					File.Delete( tempSavePath );

					// The new log line is written last, after the header and the kept entries.
					using (StreamWriter sw = File.AppendText(userFile))
					{   
						sw.Write(userAppend);
						sw.Write("\r\n");
						sw.Close();
					}

					switch (gVar.ServerType)
					{
						case "ftp":
							FW = new ftpSocketsWrap();
							string toSave = gVar.FtpDirectory + gVar.CDirUsers + gVar.UsersEmail + ".txt";	
							AsyncDelegateFtpUpload ftpUp = new AsyncDelegateFtpUpload(FW.Upload);
							IAsyncResult ftpUpResult = ftpUp.BeginInvoke(gVar.Server, Int32.Parse(gVar.FtpPort), gVar.FtpUsername, gVar.FtpPassword, 
								bool.Parse(gVar.FtpPassive), userFile, toSave,false, "", out status , null, null);
							while(!ftpUpResult.IsCompleted) 
							{
								System.Threading.Thread.Sleep(1);
								Application.DoEvents();
							}
							result = ftpUp.EndInvoke(out status , ftpUpResult);
							break;

						case "http":
							HW = new httpWrap();
							string toUpload = gVar.CDirUsers + gVar.UsersEmail + ".txt";	
							AsyncDelegateHttpUpload httpUp = new AsyncDelegateHttpUpload(HW.Upload);
							IAsyncResult httpUpResult = httpUp.BeginInvoke(gVar.Server + gVar.CUploadPage, userFile, toUpload, false, false, "", out status , null, null);
							while(!httpUpResult.IsCompleted) 
							{
								System.Threading.Thread.Sleep(1);
								Application.DoEvents();
							}
							result = httpUp.EndInvoke(out status , httpUpResult);
							break;
						// Any other server type leaves result false, which throws below.
						default:
							break;
					}

					if(!result)
					{
						throw new System.Exception("the file could not be uploaded to " + gVar.Server);
					}
				}
				else
				{
					// Resume skips the quota and log handling and only restarts the background
					// transfer.
					Resume = false;
				}

				System.Reflection.Assembly _assembly;
				_assembly = System.Reflection.Assembly.GetExecutingAssembly();

				string exePath = "";
				// The platform's separator: BigMailBG.exe finds its assemblies in the folder of this path
				exePath = Path.GetDirectoryName(_assembly.Location) + Path.DirectorySeparatorChar;
				string bgLoc    = "upload \"" + outPath + "\"";
				// The path is quoted so a path with spaces stays one argument. Process.Start
				// returns once the process has started, not when the transfer ends.
				System.Diagnostics.Process.Start(exePath + "BigMailBG.exe", bgLoc );
				return result;
			}
			catch (System.Exception e)
			{
				throw new System.Exception("Error Uploading: " + e.Message);
			}
		}

		/// <summary>
		/// Adds a retrieve link, a banner link, or both at the top of the mail body, turning a
		/// plain text body into HTML. Relies on CW having been created by EncryptAndSave.
		/// </summary>
		private void AppendUrls(	Outlook.MailItem mailItem, string FileName, string AttachmentName)
		{
			try
			{
				if (bool.Parse(gVar.InfoBigMail) || bool.Parse(gVar.InfoRetrieve))
				{
					string blurb;
					string bodyContents = "";
					if (mailItem.GetInspector.EditorType == Outlook.OlEditorType.olEditorHTML)
					{
						blurb = mailItem.HTMLBody;
						// Line breaks are removed so the IndexOf checks below compare against
						// markup without them.
						blurb = blurb.Replace("\r\n", "");
					}
					else
					{
						blurb = mailItem.Body;
					}
					if (blurb == null)
					{
						blurb = "";
					}
					string imageUrl;
					if (bool.Parse(gVar.InfoBigMail))
					{
						imageUrl  = "<IMG alt=\"You have received BIGMAIL attachments. Click here to visit the BIGMAIL website\" src=\"http://www.vendor.example/bigmail/images/banner_info.jpg\" border=0>";
						// Skipped when the banner is already present, so repeated calls do not
						// stack it.
						if (blurb.IndexOf(imageUrl) == -1)
						{
							bodyContents = "<br><a href=\"http://www.vendor.example/bigmail\">" + imageUrl + "</a><br><br>";
						}
					}
					else
					{
						bodyContents = "<br><br>";
					}

					if (bool.Parse(gVar.InfoRetrieve))
					{
						// The packed file name is encrypted with a fixed key and Base64-encoded,
						// then URL-encoded so characters such as '+' and '/' survive in the query
						// string.
						string retVal = CW.Encrypt(FileName, "Rijndael", "Bmc_hex", "base64");

						string utf8 = HttpUtility.UrlEncode(retVal);
						string retrieveUrl  = "<a href=\"" + gVar.Server + "retrieve.aspx?file="+utf8+"\">" + AttachmentName + " </a>&nbsp;";
						if (blurb.IndexOf(retrieveUrl) == -1)
						{
							// Prepended, so the link comes before the banner or the spacing.
							bodyContents = retrieveUrl + bodyContents;
						}
					}

					if (mailItem.GetInspector.EditorType != Outlook.OlEditorType.olEditorHTML)
					{
						// Plain text is HTML-encoded and its line breaks become <br>, so it reads
						// the same inside the new HTML body.
						blurb = "<html><body>" + bodyContents + System.Net.WebUtility.HtmlEncode(blurb).Replace("\r\n", "<br>") + "</body></html>";
					}
					else
					{
						// Max picks whichever spelling of the body tag is found, and the insert
						// goes right after that tag's closing '>', for example after "<body
						// lang=en>".
						int bodyIndex = System.Math.Max(blurb.IndexOf("<body"), blurb.IndexOf("<BODY"));
						bodyIndex = blurb.IndexOf(">", bodyIndex) + 1;
						blurb = blurb.Insert(bodyIndex, bodyContents);
					}

					// Setting HTMLBody makes the item an HTML mail in both cases.
					mailItem.HTMLBody = blurb;
				}
			}
			catch (System.Exception e)
			{
				throw new System.Exception(e.Message);
			}
		}

		/// <summary>
		/// Asks the server to send the email. Sender, recipients, subject, packed file name,
		/// original name and message are joined with CRLF in that order, encrypted with a fixed
		/// key, written to a temp file and posted to the send page. The message comes last, so it
		/// may contain line breaks itself.
		/// </summary>
		private bool SendEmail(string recipients, string subject, string attachments, string originals, string message)
		{
			Application.DoEvents();
			string toSend = gVar.UsersEmail + "\r\n" + recipients + "\r\n" + subject + "\r\n" + attachments + "\r\n" + originals + "\r\n" + message;
			byte[] plainData1 = System.Text.Encoding.UTF8.GetBytes(toSend);
			// A local CryptoWrap, separate from the CW field, so Closing never ends it.
			CryptoWrap CW = new CryptoWrap();
			byte[] encArr = CW.Encrypt(plainData1, "Rijndael", "Rij_Email");
			FileStream fsw = new FileStream(gVar.TempDir + "temp_email.bme", FileMode.Create);
			fsw.Write(encArr,0,encArr.Length);
			fsw.Close();

			httpWrap mailWrap = new httpWrap();
			bool retValue = mailWrap.SendEmail(gVar.Server + gVar.CSendPage, gVar.TempDir + "temp_email.bme");

			// The temp request file is removed whether or not the send succeeded.
			if (File.Exists(gVar.TempDir + "temp_email.bme"))
			{
				File.Delete(gVar.TempDir + "temp_email.bme");
			}
			Application.DoEvents();
			return retValue;
		}

		public bool Finished
		{
			get {return finished;}
		}

		/// <summary>
		/// Ends at most one wrapper, checked in the order FTP, HTTP, crypto. Ending one clears the
		/// later fields, so their end calls are skipped; FW itself is not cleared.
		/// </summary>
		private void Closing()
		{
			if (FW != null)
			{
				FW.EndTransfer();
				HW = null;
				CW = null;
			}
			if (HW != null)
			{
				HW.EndTransfer();
				CW = null;
				FW = null;
			}
			if (CW != null)
			{
				CW.EndCrypt();
				HW = null;
				FW = null;
			}

		}

		/// <summary>
		/// Shared settings from which every path, server and limit value is read.
		/// </summary>
		private Globals gVar;
		/// <summary>
		/// When true, the next UploadFiles skips the quota and log handling once and then resets
		/// it.
		/// </summary>
		private bool Resume = false;
		private bool finished = false;
		/// <summary>
		/// Temp paths of the current run. EncryptAndSave replaces OutFile and CfgFile with
		/// checksummed names, and the finally blocks delete InFile and CfgFile.
		/// </summary>
		private string 	InFile  = "";
		private string 	OutFile = "";
		private string 	CfgFile = "";
		private string 	UserFile = "";
		/// <summary>
		/// Copies of the arguments last passed to UploadFiles.
		/// </summary>
		private string  outPath;
		private string  cfgPath;
		private string  userFile;
		private string  userAppend;
		private long attachmentSize;
		/// <summary>
		/// Transfer and crypto wrappers of the current step; CheckUser, EncryptAndSave and
		/// UploadFiles replace them, and Closing ends one of them.
		/// </summary>
		private ftpSocketsWrap FW;
		private httpWrap HW;
		private CryptoWrap CW;
	}
}
