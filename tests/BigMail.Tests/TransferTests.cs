using System;
using System.IO;
using System.Threading;
using BigMailCmn.Ftp;
using BigMailCmn.Http;
using Xunit;

namespace BigMail.Tests
{
	[Collection("servers")]
	public class TransferTests
	{
		/// <summary>
		/// xUnit injects the fixture through the "servers" collection, so every test class in that
		/// collection shares the same running servers.
		/// </summary>
		private readonly Servers servers;
		/// <summary>
		/// The field initializer runs for each test instance, so every test gets a fresh folder;
		/// Servers deletes it when the fixture is disposed.
		/// </summary>
		private readonly string dir = Servers.NewFolder();

		public TransferTests(Servers s)
		{
			servers = s;
		}

		private string MakeFile(string name, int size)
		{
			byte[] data = new byte[size];
			// Seeding Random with the size makes the contents the same on every run for a given
			// size.
			new Random(size).NextBytes(data);
			File.WriteAllBytes(dir + name, data);
			return dir + name;
		}

		[Fact]
		public void HttpUploadsDownloadsAndDeletes()
		{
			string file = MakeFile("a.bma", 100000);
			httpWrap hw = new httpWrap();
			int id;

			Assert.True(hw.Upload(servers.HttpUrl + "upload.aspx", file, "a.bma", false, true, "a.txt", out id));
			Assert.Equal("Done", hw.Status);
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(servers.HttpRoot + "a.bma"));

			Assert.True(hw.Download(servers.HttpUrl + "download.aspx", "a.bma", dir + "back.bma", false, true, "a.txt", out id));
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(dir + "back.bma"));
			// Once a download has finished, Percent reads 100.
			Assert.Equal(100, hw.Percent);

			Assert.True(hw.DeleteFile(servers.HttpUrl + "upload.aspx", "a.bma", out id));
			Assert.False(File.Exists(servers.HttpRoot + "a.bma"));
			// Deleting the same name a second time returns false, because the server no longer has
			// the file.
			Assert.False(hw.DeleteFile(servers.HttpUrl + "upload.aspx", "a.bma", out id));
			Assert.False(hw.Download(servers.HttpUrl + "download.aspx", "a.bma", dir + "none.bma", false, false, "a.txt", out id));
			Assert.StartsWith("Error", hw.Status);
			// An upload whose local file does not exist returns false.
			Assert.False(hw.Upload(servers.HttpUrl + "upload.aspx", dir + "missing.bma", "m.bma", false, false, "m", out id));
		}

		[Fact]
		public void FtpUploadsDownloadsAndDeletes()
		{
			string file = MakeFile("f.bma", 100000);
			ftpSocketsWrap fw = new ftpSocketsWrap();
			int id;

			// The upload path sits inside up/users/, so that folder is created on the FTP root
			// first.
			Assert.True(fw.CreateDirectory("127.0.0.1", servers.FtpPort, Servers.FtpUser, Servers.FtpPassword, true, "up/users/"));
			Assert.True(fw.Upload("127.0.0.1", servers.FtpPort, Servers.FtpUser, Servers.FtpPassword, true, file, "up/users/f.bma", false, "f.txt", out id));
			Assert.Equal("Done", fw.Status);
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(servers.FtpRoot + "up/users/f.bma"));

			// active mode for the way back
			Assert.True(fw.Download("127.0.0.1", servers.FtpPort, Servers.FtpUser, Servers.FtpPassword, false, "up/users/f.bma", dir + "back.bma", false, "f.txt", out id));
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(dir + "back.bma"));

			Assert.True(fw.DeleteFile("127.0.0.1", servers.FtpPort, Servers.FtpUser, Servers.FtpPassword, true, "up/users/f.bma", out id));
			Assert.False(File.Exists(servers.FtpRoot + "up/users/f.bma"));
			Assert.False(fw.Download("127.0.0.1", servers.FtpPort, Servers.FtpUser, Servers.FtpPassword, true, "up/users/f.bma", dir + "none.bma", false, "f.txt", out id));
			Assert.StartsWith("Error", fw.Status);
			// A wrong password makes the upload fail.
			Assert.False(fw.Upload("127.0.0.1", servers.FtpPort, Servers.FtpUser, "wrong", true, file, "x.bma", false, "f.txt", out id));
		}

		// Stops the transfer once bytes move, then resumes it to the whole file
		private void StopThenResume(Func<bool, bool> transfer, Func<string> status, Action stop, string result, string source)
		{
			// done starts true, so the Assert.False below proves that the stopped call itself
			// returned false.
			bool done = true;
			Thread t = new Thread(() => done = transfer(true));
			t.Start();
			// The loop waits until Status shows bytes moving, or until the thread has ended,
			// before it stops the transfer.
			while (t.IsAlive && !status().StartsWith("Uploading") && !status().StartsWith("Downloading"))
			{
				Thread.Sleep(1);
			}
			// EndTransfer is called from this thread while the transfer runs on the other one;
			// Join then waits for the interrupted call to return.
			stop();
			t.Join();
			Assert.False(done);
			Assert.Equal("Paused", status());
			Thread.Sleep(500);
			// The partial result must be shorter than the source, which shows the stop took effect
			// mid-transfer.
			long part = new FileInfo(result).Length;
			Assert.True(part < new FileInfo(source).Length);

			// The same call with resume set must finish, with Status "Done" and a result equal
			// byte for byte to the source.
			Assert.True(transfer(true));
			Assert.Equal("Done", status());
			Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(result));
		}

		[Fact]
		public void TransfersStopAndResume()
		{
			// At 40,000,000 bytes, the transfer runs long enough to be stopped before it
			// completes.
			string file = MakeFile("big.bma", 40000000);
			int id;

			httpWrap hw = new httpWrap();
			StopThenResume(r => hw.Upload(servers.HttpUrl + "upload.aspx", file, "big.bma", r, false, "big", out id), () => hw.Status, hw.EndTransfer, servers.HttpRoot + "big.bma", file);
			// The download reads big.bma from the HTTP root, where the upload above has just
			// completed it.
			StopThenResume(r => hw.Download(servers.HttpUrl + "download.aspx", "big.bma", dir + "big.http", r, false, "big", out id), () => hw.Status, hw.EndTransfer, dir + "big.http", file);

			ftpSocketsWrap fw = new ftpSocketsWrap();
			StopThenResume(r => fw.Upload("127.0.0.1", servers.FtpPort, Servers.FtpUser, Servers.FtpPassword, true, file, "big.bma", r, "big", out id), () => fw.Status, fw.EndTransfer, servers.FtpRoot + "big.bma", file);
			// In the same way, the FTP download takes the big.bma that the FTP upload left in the
			// FTP root.
			StopThenResume(r => fw.Download("127.0.0.1", servers.FtpPort, Servers.FtpUser, Servers.FtpPassword, true, "big.bma", dir + "big.ftp", r, "big", out id), () => fw.Status, fw.EndTransfer, dir + "big.ftp", file);
		}

		[Fact]
		public void UnreachableServersCannotBeConnected()
		{
			// FreePort gives a port that had no listener when it was probed, so connecting to it
			// fails.
			int port = Servers.FreePort();
			int id;
			httpWrap hw = new httpWrap();
			Assert.False(hw.Download("http://127.0.0.1:" + port + "/download.aspx", "a.bma", dir + "a.bma", false, false, "a", out id));
			Assert.Equal("Could not establish connection", hw.Status);

			ftpSocketsWrap fw = new ftpSocketsWrap();
			// The credentials are never checked, because the connection itself fails first.
			Assert.False(fw.Download("127.0.0.1", port, "u", "p", true, "a.bma", dir + "a.bma", false, "a", out id));
			Assert.Equal("Could not establish connection", fw.Status);
		}
	}
}
