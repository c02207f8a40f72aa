using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BigMail.Tests
{
	/// <summary>
	/// The BigMail server stand-in and pyftpdlib, each on 127.0.0.1 with a folder of its own,
	/// ended by their ids when the tests are done; the folders that the tests made are deleted then.
	/// </summary>
	public class Servers : IDisposable
	{
		public static readonly string RepoRoot = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Servers).Assembly.Location));

		public readonly string HttpRoot = NewFolder();
		public readonly string FtpRoot = NewFolder();
		public readonly int HttpPort = FreePort();
		public readonly int FtpPort = FreePort();
		public const string FtpUser = "bigmail";
		public const string FtpPassword = "secret";
		private readonly Process http;
		private readonly Process ftp;
		private static readonly List<string> folders = new List<string>();

		public Servers()
		{
			http = Start(Path.Combine(RepoRoot, "stubs", "bigmail_server.py") + " " + HttpRoot + " " + HttpPort, HttpPort);
			ftp = Start("-m pyftpdlib -i 127.0.0.1 -w -p " + FtpPort + " -d " + FtpRoot + " -u " + FtpUser + " -P " + FtpPassword, FtpPort);
		}

		public string HttpUrl
		{
			get { return "http://127.0.0.1:" + HttpPort + "/bigmail/"; }
		}

		public void Dispose()
		{
			foreach (Process p in new[] { http, ftp })
			{
				try { Process.GetProcessById(p.Id).Kill(); } catch { }
			}
			foreach (string dir in folders)
			{
				try { Directory.Delete(dir, true); } catch { }
			}
			// no setting is left pointing into those folders
			ClearSettings();
		}

		// A folder of its own, with the trailing separator that the code's paths expect
		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "bigmail-test-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(dir);
			folders.Add(dir);
			return dir;
		}

		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint) l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		// Removes every setting, so each test starts from an empty registry
		public static void ClearSettings()
		{
			Registry.CurrentUser.CreateSubKey("Software").DeleteSubKeyTree("Bigmail", false);
		}

		private static Process Start(string args, int port)
		{
			Process p = Process.Start(new ProcessStartInfo("/usr/bin/python3", args) { UseShellExecute = false, RedirectStandardError = true });
			p.ErrorDataReceived += (s, e) => { };
			p.BeginErrorReadLine();
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", port)) return p;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new Exception("server did not start: " + args);
		}
	}

	[CollectionDefinition("servers")]
	public class ServersCollection : ICollectionFixture<Servers>
	{
	}
}
