/*
 * Exercises the background transfer form directly, reaching its private methods and fields by name
 * through Call, Get and Set. Transfers go in through ProcessArgs as a command line would give
 * them, and WaitFor polls until a transfer list empties or a status appears. Results are read from
 * the server roots, the history and queue .dat files in temp, and the form's list views. One test
 * starts real BigMailBG processes to check the hand-over between instances; others cover pausing
 * and cancelling, the manage tab, closing, registration and the settings dialog.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BigMail;
using BigMailBG;
using BigMailCmn;
using Microsoft.Win32;
using vbAccelerator.Components.Win32;
using Xunit;
using static BigMail.Tests.Program;

namespace BigMail.Tests
{
	/// <summary>
	/// Tests in the same xUnit collection as AddInTests share one fixture and never run in parallel
	/// with each other.
	/// </summary>
	[Collection("servers")]
	public class BigMailBGTests
	{
		private readonly Servers servers;

		public BigMailBGTests(Servers s)
		{
			servers = s;
		}

		private void Upload(frmBigmailBG f, string bma)
		{
			Call(f, "ProcessArgs", new object[] { new[] { "upload", bma } });
			// An empty Uploads list means the transfer has finished or been dropped.
			WaitFor(f, () => Transfers(f, "Uploads").Count == 0);
		}

		[Theory]
		[InlineData("ftp")]
		[InlineData("http")]
		public void UploadRunsToDoneIntoTheHistory(string type)
		{
			Globals g = MakeGlobals(servers, type);
			frmBigmailBG f = MakeForm(g);
			string bma = MakeBma(g, "report.pdf", 70000)[0];

			Upload(f, bma);

			Assert.Equal(File.ReadAllBytes(bma), File.ReadAllBytes(ServerRoot(servers, g) + Path.GetFileName(bma)));
			// History lines start with the original name and the status, separated by '|'.
			Assert.StartsWith("report.pdf|Done|", File.ReadAllText(g.TempDir + "uphistfile.dat"));
		}

		[Theory]
		[InlineData("ftp")]
		[InlineData("http")]
		public void DownloadRunsToDoneWhereCmnDownloadLooks(string type)
		{
			Globals g = MakeGlobals(servers, type);
			frmBigmailBG f = MakeForm(g);
			string[] files = MakeBma(g, "photo.jpg", 50000);
			string onServer = ServerRoot(servers, g) + Path.GetFileName(files[0]);
			// Moved rather than copied, so the download has to put the .bma back at files[0]
			// itself.
			File.Move(files[0], onServer);

			Call(f, "ProcessArgs", new object[] { new[] { "download", files[1] } });
			WaitFor(f, () => Transfers(f, "Downloads").Count == 0);

			Assert.Equal(File.ReadAllBytes(onServer), File.ReadAllBytes(files[0]));
			Assert.StartsWith("photo.jpg|Done|", File.ReadAllText(g.TempDir + "downhistfile.dat"));
			// The download queue file is left empty once the transfer ends.
			Assert.Equal("", File.ReadAllText(g.TempDir + "downloads.dat").Trim());
		}

		[Fact]
		public void ArgumentsOfASecondInstanceReachTheRunningOne()
		{
			Globals g = MakeGlobals(servers, "http");
			frmBigmailBG f = MakeForm(g);
			string bma = MakeBma(g, "notes.txt", 1000)[0];
			CopyData copyData = (CopyData) Get(f, "copyData");
			// Hooks the form's copyData to its own window and channel by hand, with DataReceived
			// bound by name to the form's private handler.
			copyData.AssignHandle(f.Handle);
			copyData.Channels.Add("BigMailChannel");
			copyData.DataReceived += (vbAccelerator.Components.Win32.DataReceivedEventHandler) Delegate.CreateDelegate(typeof(vbAccelerator.Components.Win32.DataReceivedEventHandler), f, "copyData_DataReceived");

			// the first instance waits at the registration dialog; the second finds it and hands on
			Process first = StartBigMailBG("");
			Process second = null;
			try
			{
				// Gives the first process time to start and claim the channel before the second
				// one looks for it.
				Thread.Sleep(3000);
				second = StartBigMailBG("upload \"" + bma + "\"");
				// The second process must exit within 30 s; its upload then runs in this test's
				// form and shows up in the history.
				Assert.True(second.WaitForExit(30000));
				WaitFor(f, () => File.ReadAllText(g.TempDir + "uphistfile.dat") != "");
				Assert.StartsWith("notes.txt|Done|", File.ReadAllText(g.TempDir + "uphistfile.dat"));
			}
			finally
			{
				// later launches find no running instance
				File.Delete(Path.Combine(Path.GetTempPath(), "BigMailChannel.channel"));
				foreach (Process p in new[] { first, second })
				{
					// GetProcessById throws for a process that has already exited; that is
					// ignored.
					try { Process.GetProcessById(p.Id).Kill(); } catch { }
				}
			}
		}

		// Clicks the pause (7) or cancel (8) column of the first row of the list
		private void ClickColumn(frmBigmailBG f, string list, int column)
		{
			ListView lv = (ListView) Get(f, list);
			lv.Items[0].Selected = true;
			// Both mouse events go to the middle of the subitem's bounds on the selected first
			// row.
			System.Drawing.Rectangle r = lv.Items[0].SubItems[column].Bounds;
			MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, r.Left + r.Width / 2, r.Top + r.Height / 2, 0);
			Call(f, list + "_MouseDown", lv, e);
			Call(f, list + "_MouseUp", lv, e);
		}

		private string StatusOf(frmBigmailBG f, string list)
		{
			ListView lv = (ListView) Get(f, list);
			// The third column of the first row; an empty list gives "".
			return lv.Items.Count > 0 ? lv.Items[0].SubItems[2].Text : "";
		}

		[Fact]
		public void TransfersPauseResumeAndCancel()
		{
			Globals g = MakeGlobals(servers, "http");
			frmBigmailBG f = MakeForm(g);
			f.Show();
			// 40 000 000 bytes keeps the upload running long enough for the pause click to land
			// during it.
			string[] files = MakeBma(g, "movie.avi", 40000000);
			string onServer = servers.HttpRoot + Path.GetFileName(files[0]);

			Call(f, "ProcessArgs", new object[] { new[] { "upload", files[0] } });
			WaitFor(f, () => StatusOf(f, "listUploads").StartsWith("Uploading"));
			ClickColumn(f, "listUploads", 7);
			WaitFor(f, () => StatusOf(f, "listUploads") == "Paused");
			Thread.Sleep(500);
			// Half a second after pausing, the server copy is still shorter, so sending really
			// stopped.
			Assert.True(new FileInfo(onServer).Length < new FileInfo(files[0]).Length);

			// A second click on the same column resumes it, and the finished copy must equal the
			// source byte for byte.
			ClickColumn(f, "listUploads", 7);
			WaitFor(f, () => Transfers(f, "Uploads").Count == 0);
			Assert.Equal(File.ReadAllBytes(files[0]), File.ReadAllBytes(onServer));

			// a download cancelled on its way stops and leaves the list
			File.Delete(files[0]);
			// The local .bma was deleted, so the file at files[0] can only come from this
			// download.
			Call(f, "ProcessArgs", new object[] { new[] { "download", files[1] } });
			WaitFor(f, () => StatusOf(f, "listDownloads").StartsWith("Downloading"));
			ClickColumn(f, "listDownloads", 8);
			// Cancelling takes the download off the list at once, not after it ends.
			Assert.Empty(Transfers(f, "Downloads"));
			Thread.Sleep(500);
			long part = new FileInfo(files[0]).Length;
			Thread.Sleep(500);
			// Two equal sizes half a second apart show the writing stopped, and at less than the
			// server's length.
			Assert.Equal(part, new FileInfo(files[0]).Length);
			Assert.True(part < new FileInfo(onServer).Length);
			f.Dispose();
		}

		[Fact]
		public void ClearAllHistoryEmptiesBothLists()
		{
			Globals g = MakeGlobals(servers, "http");
			frmBigmailBG f = MakeForm(g);
			Call(f, "AddToUpHist", "a.txt", "Done", "12");
			Call(f, "AddToDownHist", "b.txt", "Done", "34");
			Call(f, "UpdateHistory");
			Assert.Single(((ListView) Get(f, "listUpHist")).Items.Cast<ListViewItem>());
			Assert.Single(((ListView) Get(f, "listDownHist")).Items.Cast<ListViewItem>());

			// The history files are checked only through uphistfile.dat; both lists are checked on
			// screen.
			Call(f, "btnClearHist_Click", f, EventArgs.Empty);

			Assert.Empty(((ListView) Get(f, "listUpHist")).Items.Cast<ListViewItem>());
			Assert.Empty(((ListView) Get(f, "listDownHist")).Items.Cast<ListViewItem>());
			Assert.Equal("", File.ReadAllText(g.TempDir + "uphistfile.dat"));
		}

		[Fact]
		public void ManageTabListsTheServersFilesAndDeletesTheTickedOnes()
		{
			Globals g = MakeGlobals(servers, "http");
			frmBigmailBG f = MakeForm(g);
			string[] a = MakeBma(g, "a.txt", 3000);
			string[] b = MakeBma(g, "b.txt", 5000);
			File.Copy(a[0], servers.HttpRoot + Path.GetFileName(a[0]), true);
			File.Copy(b[0], servers.HttpRoot + Path.GetFileName(b[0]), true);
			Directory.CreateDirectory(servers.HttpRoot + "users");
			// A header line followed by the record lines of a and b, each ended by CRLF.
			File.WriteAllText(servers.HttpRoot + "users/" + Email + ".txt", "0;;01/01/2026;1;;;1.0.0.0;true\r\n" + a[2] + "\r\n" + b[2] + "\r\n");

			Call(f, "LoadManage");
			((ComboBox) Get(f, "cmbServer")).Text = g.Server;
			// The combo box names the server before updateGrid, so the grid lists that server's
			// files.
			Call(f, "updateGrid");
			System.Data.DataTable files = (System.Data.DataTable) Get(f, "FileTable");
			Assert.Equal(new[] { "a.txt", "b.txt" }, files.Rows.Cast<System.Data.DataRow>().Select(r => (string) r[1]));
			// Column 1 holds the original name and column 6 the .bma name.
			Assert.Equal(Path.GetFileName(a[0]), files.Rows[0][6]);

			// Column 0 is the tick that btnDelete_Click acts on.
			files.Rows[0][0] = true;
			// Answers Yes to the confirmation before the delete.
			using (Answer(form => form.DialogResult = DialogResult.Yes))
			{
				Call(f, "btnDelete_Click", f, EventArgs.Empty);
			}

			Assert.False(File.Exists(servers.HttpRoot + Path.GetFileName(a[0])));
			Assert.True(File.Exists(servers.HttpRoot + Path.GetFileName(b[0])));
			Assert.DoesNotContain(Path.GetFileName(a[0]), File.ReadAllText(servers.HttpRoot + "users/" + Email + ".txt"));
			// The deleted file is gone from the server, the user record and the table, while b
			// stays in all three.
			Assert.Equal(new[] { "b.txt" }, files.Rows.Cast<System.Data.DataRow>().Select(r => (string) r[1]));
		}

		[Fact]
		public void UnfinishedTransfersAreWrittenAtCloseAndLoadedAtStart()
		{
			Globals g = MakeGlobals(servers, "http");
			string[] files = MakeBma(g, "late.txt", 1000);
			string[] other = MakeBma(g, "other.txt", 1000);
			// the server is not there, so neither transfer finishes
			g.Server = "http://127.0.0.1:" + Servers.FreePort() + "/";
			frmBigmailBG f = MakeForm(g);
			Call(f, "ProcessArgs", new object[] { new[] { "upload", other[0] } });
			Call(f, "ProcessArgs", new object[] { new[] { "upload", files[0] } });
			Call(f, "ProcessArgs", new object[] { new[] { "download", files[1] } });
			Assert.Equal(new[] { other[0], files[0] }, File.ReadAllLines(g.TempDir + "uploads.dat"));
			File.WriteAllText(g.TempDir + "uploads.dat", "");

			// the window's close button minimises
			CancelEventArgs close = new FormClosingEventArgs(CloseReason.UserClosing, false);
			Call(f, "frmBigmailBG_Closing", f, close);
			// A user close is cancelled, so the form stays open.
			Assert.True(close.Cancel);

			// an exit that is called off in a delete batch keeps the transfers
			Set(f, "CancelClose", false);
			// With CancelClose off and a delete batch running, the close asks first; answering No
			// keeps both uploads queued.
			Set(f, "Deleting", true);
			close = new CancelEventArgs();
			using (Answer(form => form.DialogResult = DialogResult.No))
			{
				Call(f, "frmBigmailBG_Closing", f, close);
			}
			Assert.True(close.Cancel);
			Assert.Equal(2, Transfers(f, "Uploads").Count);

			Set(f, "Deleting", false);
			// A close that goes through writes both queue files.
			Call(f, "frmBigmailBG_Closing", f, new CancelEventArgs());
			Assert.Equal(new[] { other[0], files[0] }, File.ReadAllLines(g.TempDir + "uploads.dat"));
			Assert.Equal(files[1], File.ReadAllText(g.TempDir + "downloads.dat").Trim());

			frmBigmailBG next = MakeForm(g);
			Call(next, "LoadTables");
			// A new form on the same globals reads the queues back; index 2 of each entry is the
			// file's path.
			Assert.Equal(files[0], ((ArrayList) Transfers(next, "Uploads")[1])[2]);
			Assert.Equal(files[1], ((ArrayList) Transfers(next, "Downloads")[0])[2]);
		}

		[Fact]
		public void TheRegistrationDialogKeepsAnUnregisteredStartClosed()
		{
			// With no stored registration, an invalid code is tried, its error message is answered
			// OK, and the dialog shown again is cancelled.
			Servers.ClearSettings();
			int shown = 0;
			frmBigmailBG f;
			using (Answer(form =>
			{
				if (!(form is frmRegistration))
				{
					// the message that the code could not be checked
					form.DialogResult = DialogResult.OK;
				}
				else if (++shown == 1)
				{
					form.Controls.OfType<TextBox>().Last().Text = "NOT-A-CODE";
					Click(form, "OK");
				}
				else
				{
					Click(form, "Cancel");
				}
			}))
			{
				RestoreConfiguration();
				f = new frmBigmailBG(new string[0]);
			}

			Assert.Equal(2, shown);
			Assert.False((bool) Get(f, "regis"));
			Assert.Null(Get(f, "Uploads"));
			// The form stops there: regis stays false, no transfer lists are made and no
			// registration is saved.
			Assert.Null(new Settings().getSetting("Registration"));
		}

		[Fact]
		public void SettingsFromTheTrayMenuAreSavedAndReadAgain()
		{
			Servers.ClearSettings();
			new Settings().saveSetting("Server type", "ftp");
			Globals g = MakeGlobals(servers, "ftp");
			// With the server list empty, the saved settings are what the dialog starts from.
			g.ServerArray.Clear();
			frmBigmailBG f = MakeForm(g);
			bool open = false;
			using (Answer(form =>
			{
				// Reads SettingsOpen while the dialog is up, so the flag is seen set during it and
				// cleared after.
				open = g.SettingsOpen;
				System.Data.DataTable t = (System.Data.DataTable) form.Controls.OfType<DataGrid>().First().DataSource;
				// Rows are found by their "Setting" column, and column 1 holds the value.
				t.Select("Setting = 'Server'")[0][1] = "ftp.example";
				t.Select("Setting = 'Ftp port'")[0][1] = "2121";
				Click(form, "OK");
			}))
			{
				Call(f, "menuItem6_Click", f, EventArgs.Empty);
			}

			Assert.True(open);
			Assert.False(g.SettingsOpen);
			Assert.Equal("ftp.example", new Settings().getSetting("Server"));
			Assert.Equal("2121", g.FtpPort);
			string[] server = (string[]) new Settings().getServerArray()[0];
			// Entries 0, 1 and 12 of the saved server hold the host, the port and the type; entry
			// 5 must match the fixture's ftp password.
			Assert.Equal(new[] { "ftp.example", "2121", "ftp" }, new[] { server[0], server[1], server[12] });
			Assert.Equal(Servers.FtpPassword, server[5]);
		}
	}
}
