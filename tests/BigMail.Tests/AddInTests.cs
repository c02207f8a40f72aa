/*
 * Drives the add-in's upload and download calls against the shared test servers, in ftp and http
 * modes. Each test sets the user's record on the server, makes the call, and checks the temp
 * folder, the server roots and the mail item's attachments and body. Process ids taken before a
 * call let EndBigMailBG end the BigMailBG it started and return its command line. The transfer
 * that process would have run is then done in this process, through the form's ProcessArgs or a
 * Downloader started on a timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BigMail;
using BigMailBG;
using BigMailCmn;
using MisaBex.Crypto;
using vbAccelerator.Components.Win32;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;
using static BigMail.Tests.Program;

namespace BigMail.Tests
{
	/// <summary>
	/// The add-in's calls into Bigmail.dll. The BigMailBG.exe they start stops at the
	/// registration dialog and is ended; the transfer it would do is run here by its form.
	/// </summary>
	[Collection("servers")]
	public class AddInTests
	{
		/// <summary>
		/// Comes from the "servers" collection; its HttpRoot and FtpRoot folders are where the
		/// tests read and write the server's side.
		/// </summary>
		private readonly Servers servers;

		public AddInTests(Servers s)
		{
			servers = s;
		}

		/// <summary>
		/// A user record with no files listed; the upload tests check that it stays the first line
		/// of the record copied to the server.
		/// </summary>
		private const string Header = "0;;01/01/2026;1;;;1.0.0.0;true\r\n";

		// The user's record on the maker's server, from which the first upload copies it
		private void Registered(string content)
		{
			// Both server kinds' records go first, so UserFileOn can only find a record made from
			// the registered copy during this test.
			File.Delete(servers.HttpRoot + "users/" + Email + ".txt");
			File.Delete(servers.FtpRoot + "users/" + Email + ".txt");
			Directory.CreateDirectory(servers.HttpRoot + "registered");
			File.WriteAllText(servers.HttpRoot + "registered/" + Email + ".txt", content);
		}

		private string UserFileOn(Globals g)
		{
			string path = ServerRoot(servers, g) + "users/" + Email + ".txt";
			// Null when the server that the globals point to has no record for the user.
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		private string[] Emails()
		{
			string dir = servers.HttpRoot + "emails";
			// With no emails folder nothing has been sent yet, so the count is 0.
			return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
		}

		[Theory]
		[InlineData("ftp")]
		[InlineData("http")]
		public void UploadAndMailSendsTheFileAndTheEmail(string type)
		{
			Globals g = MakeGlobals(servers, type);
			Registered(Header);
			// Counted before the call, so the new email shows as one more whatever earlier tests
			// left there.
			int emails = Emails().Length;
			PlainFile(g, "report.pdf", 20000);
			int[] before = ProcessIds();

			new CmnUpload(g).UploadAndMail(g.TempDir + "report.pdf", "AES 256-bit", "secret", "30", "friend@example.com", "Über den Bericht", "Here it is");
			string[] started = EndBigMailBG(before);

			// Single fails unless the call left exactly one report_*.bma; the trailing backslash
			// is trimmed because GetFiles is given the folder.
			string bma = Directory.GetFiles(g.TempDir.TrimEnd('\\'), "report_*.bma").Single();
			Assert.EndsWith("BigMailBG.exe upload " + g.TempDir + Path.GetFileName(bma) + " ", started.Single());
			Assert.Contains(Path.GetFileName(bma), UserFileOn(g));
			Assert.StartsWith(Header, UserFileOn(g));

			// the send page is a page of the server's address, which only an http server has
			if (type == "http")
			{
				Assert.Equal(emails + 1, Emails().Length);
				// The newest email by write time is this test's; its decrypted lines are, in
				// order, sender, recipient, subject, .bma name, original name and message.
				string email = Encoding.UTF8.GetString(new CryptoWrap().Decrypt(File.ReadAllBytes(Emails().OrderBy(File.GetLastWriteTime).Last()), "Rijndael", "Rij_Email"));
				Assert.Equal(new[] { Email, "friend@example.com", "Über den Bericht", Path.GetFileName(bma), "report.pdf", "Here it is" }, email.Split(new[] { "\r\n" }, StringSplitOptions.None));
			}

			// what BigMailBG does with the .bma it was given
			frmBigmailBG f = MakeForm(g);
			// The same argument array the started process got on its command line, so this repeats
			// its work.
			Call(f, "ProcessArgs", new object[] { new[] { "upload", bma } });
			WaitFor(f, () => Transfers(f, "Uploads").Count == 0);
			// Byte for byte, the server copy must match the local .bma.
			Assert.Equal(File.ReadAllBytes(bma), File.ReadAllBytes(ServerRoot(servers, g) + Path.GetFileName(bma)));
		}

		[Theory]
		[InlineData("ftp")]
		[InlineData("http")]
		public void UploadAttachmentPutsTheDescriptorInTheMail(string type)
		{
			Globals g = MakeGlobals(servers, type);
			Registered(Header);
			PlainFile(g, "photo.jpg", 30000);
			Outlook.MailItem mail = new Outlook.MailItem();
			mail.Body = "See the photo";
			// The added attachment is the one handed to UploadAttachment to replace.
			Outlook.Attachment photo = mail.Attachments.Add(g.TempDir + "photo.jpg", Outlook.OlAttachmentType.olByValue, 1, "photo.jpg");
			int[] before = ProcessIds();

			new CmnUpload(g).UploadAttachment(new Outlook.Application(), mail, photo, "AES 256-bit", "secret", "30");
			EndBigMailBG(before);

			string bma = Path.GetFileName(Directory.GetFiles(g.TempDir.TrimEnd('\\'), "photo_*.bma").Single());
			// Only a .bmc with the .bma's name is left; the photo itself is no longer attached.
			Assert.Equal(new[] { Path.ChangeExtension(bma, ".bmc") }, mail.Attachments.Cast<Outlook.Attachment>().Select(a => a.FileName));
			Assert.Contains(bma, UserFileOn(g));
			if (type == "http")
			{
				// An http server gets a retrieve link, the file name, a banner and the mail's own
				// text written into the HTML body.
				Assert.Contains(g.Server + "retrieve.aspx?file=", mail.HTMLBody);
				Assert.Contains("photo.jpg </a>", mail.HTMLBody);
				Assert.Contains("banner_info.jpg", mail.HTMLBody);
				Assert.Contains("See the photo", mail.HTMLBody);
			}
			else
			{
				// With ftp the HTML body is never set.
				Assert.Null(mail.HTMLBody);
			}
		}

		/// <summary>
		/// What Retrieve returns: Error holds the exception DownloadAttachment threw, or null.
		/// </summary>
		private struct Download
		{
			public Outlook.MailItem Mail;
			public string Save;
			public byte[] Plain;
			public Exception Error;
		}

		// A file uploaded as an attachment, then retrieved from its .bmc with the password; the
		// .bma arrives through BigMailBG's Downloader, which starts once CmnDownload waits for it
		private Download Retrieve(Globals g, string password, Action<string> onServer = null)
		{
			Download d = new Download();
			string[] files = MakeBma(g, "data.bin", 40000);
			d.Plain = File.ReadAllBytes(g.TempDir + "data.bin");
			string bma = ServerRoot(servers, g) + Path.GetFileName(files[0]);
			File.Copy(files[0], bma, true);
			// Runs after the copy, so a test can alter the server's .bma before the download
			// fetches it.
			if (onServer != null) onServer(bma);
			string bmcPath = Servers.NewFolder() + "data.bmc";
			File.Copy(files[1], bmcPath);
			string[] config = Details(g, bmcPath);
			// Plain keeps the bytes to compare after the source file is gone.
			File.Delete(g.TempDir + "data.bin");

			d.Mail = new Outlook.MailItem();
			Outlook.Attachment bmc = d.Mail.Attachments.Add(bmcPath, Outlook.OlAttachmentType.olByValue, 1, "data.bmc");
			d.Save = Servers.NewFolder();
			int[] before = ProcessIds();
			CopyData copyData = new CopyData();
			// Fires once after 1500 ms (Timeout.Infinite stops repeats) on a pool thread, while
			// DownloadAttachment is blocked waiting for the .bma.
			System.Threading.Timer later = new System.Threading.Timer(s => new Downloader(g, new Logger(g)).StartDownload(config, ref copyData), null, 1500, Timeout.Infinite);

			d.Error = Record.Exception(() => new CmnDownload(g).DownloadAttachment(d.Mail, bmc, config, password, "data.bmc", d.Save, true, true, true, bmcPath));
			Assert.EndsWith("BigMailBG.exe download " + bmcPath + " ", EndBigMailBG(before).Single());
			return d;
		}

		[Theory]
		[InlineData("ftp")]
		[InlineData("http")]
		public void DownloadAttachmentSavesAndReattachesTheFile(string type)
		{
			Globals g = MakeGlobals(servers, type);
			// Counted first, so one new confirmation file can be told apart from earlier tests'
			// files.
			int confirmations = Directory.Exists(servers.HttpRoot + "confirmations") ? Directory.GetFiles(servers.HttpRoot + "confirmations").Length : 0;

			Download d = Retrieve(g, "password");

			Assert.Null(d.Error);
			Assert.Equal(d.Plain, File.ReadAllBytes(d.Save + "data.bin"));
			Assert.Equal(new[] { "data.bin" }, d.Mail.Attachments.Cast<Outlook.Attachment>().Select(a => a.FileName));
			Assert.True(d.Mail.Saved);
			if (type == "http")
			{
				Assert.Equal(confirmations + 1, Directory.GetFiles(servers.HttpRoot + "confirmations").Length);
			}
		}

		[Fact]
		public void AWrongPasswordIsAskedAgain()
		{
			Globals g = MakeGlobals(servers, "http");
			int asked = 0;
			Download d;
			using (Answer(form =>
			{
				// The handler runs for each dialog shown inside the using; two calls show that the
				// first typed password was also refused.
				asked++;
				form.Controls.OfType<TextBox>().Single().Text = asked == 1 ? "still wrong" : "password";
				Click(form, "OK");
			}))
			{
				d = Retrieve(g, "wrong");
			}

			Assert.Equal(2, asked);
			Assert.Null(d.Error);
			Assert.Equal(d.Plain, File.ReadAllBytes(d.Save + "data.bin"));
		}

		[Fact]
		public void CancellingThePasswordSavesNothing()
		{
			Globals g = MakeGlobals(servers, "http");
			Download d;
			using (Answer(form => Click(form, "Cancel")))
			{
				d = Retrieve(g, "wrong");
			}

			// A cancelled prompt surfaces as this exact message, nothing is saved and the .bmc
			// stays as the only attachment.
			Assert.Equal("Error decrypting: Cancelled by user.", d.Error.Message);
			Assert.False(File.Exists(d.Save + "data.bin"));
			Assert.Equal(new[] { "data.bmc" }, d.Mail.Attachments.Cast<Outlook.Attachment>().Select(a => a.FileName));
		}

		[Fact]
		public void ACorruptBmaFailsItsCrc()
		{
			Globals g = MakeGlobals(servers, "http");
			Download d = Retrieve(g, "password", bma =>
			{
				byte[] data = File.ReadAllBytes(bma);
				// Flips all eight bits of byte 100 in the server copy, which the downloaded file's
				// CRC check must catch.
				data[100] ^= 0xFF;
				File.WriteAllBytes(bma, data);
			});

			Assert.StartsWith("CRC error", d.Error.Message);
			Assert.False(File.Exists(d.Save + "data.bin"));
			Assert.Equal(new[] { "data.bmc" }, d.Mail.Attachments.Cast<Outlook.Attachment>().Select(a => a.FileName));
		}

		[Fact]
		public void AUserWithNoRecordUploadsNothing()
		{
			Globals g = MakeGlobals(servers, "http");
			// No record exists for this address on either server.
			g.UsersEmail = "nobody@example.com";
			PlainFile(g, "lost.txt", 1000);
			int emails = Emails().Length;
			int[] before = ProcessIds();

			Exception e = Record.Exception(() => new CmnUpload(g).UploadAndMail(g.TempDir + "lost.txt", "AES 256-bit", "secret", "30", "friend@example.com", "s", "m"));
			EndBigMailBG(before);

			Assert.StartsWith("Your details could not be found", e.Message);

			// The refused upload leaves no encrypted file in temp and sends no email.
			Assert.Empty(Directory.GetFiles(g.TempDir.TrimEnd('\\'), "lost*.bma"));
			Assert.Equal(emails, Emails().Length);
		}

		[Fact]
		public void TheFreewareQuotaRefusesAnUploadPastIt()
		{
			Globals g = MakeGlobals(servers, "http");
			// 9 MB are already used by a freeware user
			Registered(Header + "01/01/2026;30;old_1.bma;old.bin;AES 256-bit;9437184;0;1\r\n");
			g.Registered = "Freeware";
			PlainFile(g, "big.bin", 2000000);
			Outlook.MailItem mail = new Outlook.MailItem();
			Outlook.Attachment big = mail.Attachments.Add(g.TempDir + "big.bin", Outlook.OlAttachmentType.olByValue, 1, "big.bin");
			int[] before = ProcessIds();

			// the attachment is already replaced by its descriptor, so the caller is told
			Exception e = Record.Exception(() => new CmnUpload(g).UploadAttachment(new Outlook.Application(), mail, big, "AES 256-bit", "secret", "30"));
			EndBigMailBG(before);

			Assert.Contains("exceed the 10 megabytes", e.Message);
			// The .bma was already made when the quota refused it, but the user's record doesn't
			// list it.
			Assert.Single(Directory.GetFiles(g.TempDir.TrimEnd('\\'), "big_*.bma"));
			Assert.DoesNotContain("big_", UserFileOn(g));
		}
	}
}
