using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BigMail;
using BigMailCmn;
using MisaBex.Crypto;
using MisaBex.Logical;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BigMailCmn.Example
{
	/// <summary>
	/// Does the Outlook add-in's part with Bigmail.dll: sends a file with UploadAndMail, then
	/// retrieves it with DownloadAttachment on a mail made with the Outlook stand-in.
	/// Usage: AddInExample.exe SERVER EMAIL   (SERVER as http://127.0.0.1:8080/)
	/// </summary>
	public class AddInExample
	{
		public static void Main(string[] args)
		{
			Globals gVar = new Globals();
			gVar.UsersEmail = args[1];
			gVar.BigmailVersion = "1.0.0.0";
			new SettingsInit().Initialise(gVar);

			// the stand-in server serves both the user's server and the maker's
			gVar.ServerType = "http";
			gVar.Server = args[0];
			gVar.CBigMailServer = args[0];
			Console.WriteLine("settings: server " + gVar.Server + ", temp folder " + gVar.TempDir + ", " + gVar.Registered);

			string file = gVar.TempDir + "example.txt";
			File.WriteAllText(file, "A large attachment, sent through the server.");
			int[] before = Process.GetProcesses().Select(p => p.Id).ToArray();

			CmnUpload upload = new CmnUpload(gVar);
			upload.UploadAndMail(file, "AES 256-bit", "password", "7", "friend@example.com", "Example", "The file is on the server.");
			string bma = Directory.GetFiles(gVar.TempDir, "example_*.bma").FirstOrDefault();
			Console.WriteLine("UploadAndMail: encrypted to " + bma + ", email sent: " + upload.Finished);
			EndBigMailBG(before);

			// The receiver's copy of the descriptor, and its fields as BigMailBG reads them
			string received = Path.Combine(Path.GetTempPath(), "example.bma");
			File.Copy(bma, received, true);
			string[] config = Details(received);
			Console.WriteLine("descriptor: " + config[8] + " on " + config[1] + ", " + config[11] + " bytes");

			Outlook.MailItem mail = new Outlook.MailItem();
			Outlook.Attachment attach = mail.Attachments.Add(received, Outlook.OlAttachmentType.olByValue, 1, "example.bma");
			string savePath = Path.Combine(Path.GetTempPath(), "example-saved") + "/";
			Directory.CreateDirectory(savePath);
			before = Process.GetProcesses().Select(p => p.Id).ToArray();

			new CmnDownload(gVar).DownloadAttachment(mail, attach, config, "password", "example.bma", savePath, true, false, false, received);
			EndBigMailBG(before);
			if (File.Exists(savePath + "example.txt"))
			{
				Console.WriteLine("DownloadAttachment: saved " + savePath + "example.txt: " + File.ReadAllText(savePath + "example.txt"));
			}
			else
			{
				Console.WriteLine("DownloadAttachment: nothing saved; the .bma is fetched by BigMailBG.exe, which waits at its registration dialog");
			}
		}

		// The .bma ends with the encrypted descriptor, its length in 4 characters and "DetInBma"
		private static string[] Details(string bma)
		{
			byte[] data = File.ReadAllBytes(bma);
			int length = Int32.Parse(Encoding.UTF8.GetString(data, data.Length - 12, 4));
			byte[] encDetails = new byte[length];
			Array.Copy(data, data.Length - 12 - length, encDetails, 0, length);
			string details = Encoding.UTF8.GetString(new CryptoWrap().Decrypt(encDetails, "Rijndael", "BMC_KEY_PLACEHOLDER"));

			Logic lgc = new Logic();
			string[] res = new string[17];
			for (int i = 0; i < 17; i++)
			{
				res[i] = lgc.nextSubString(ref details, i == 4 || i == 5 ? ";-;" : ";");
			}
			return res;
		}

		// The BigMailBG.exe that the calls started, ended by its id
		private static void EndBigMailBG(int[] before)
		{
			foreach (Process p in Process.GetProcesses().Where(p => !before.Contains(p.Id)))
			{
				try
				{
					if (File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("BigMailBG.exe"))
					{
						Console.WriteLine("BigMailBG.exe started as process " + p.Id + " (ended)");
						p.Kill();
					}
				}
				catch { }
			}
		}
	}
}
