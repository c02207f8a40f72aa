/*
 * Tests the Settings store against the current user's Software\Bigmail registry key and the
 * classes root, and checks how SettingsInit.Initialise fills a Globals from stored values or from
 * defaults. Each test starts from an empty Bigmail key. It writes values through Settings, then
 * reads them back either raw from the registry or through Settings and Initialise.
 */
using System.Collections;
using System.IO;
using BigMailCmn;
using Microsoft.Win32;
using Xunit;

namespace BigMail.Tests
{
	[Collection("servers")]
	public class SettingsTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so clearing here stops the values stored by
		/// one test from reaching the Initialise calls of the next.
		/// </summary>
		public SettingsTests()
		{
			Servers.ClearSettings();
		}

		[Fact]
		public void FtpPasswordIsStoredEncryptedAndReadBack()
		{
			Settings s = new Settings();
			s.saveSetting("Ftp password", "p4ss");
			// The raw registry value is read to show that the password is changed on the way in,
			// not only when it is read back.
			string stored = (string) Registry.CurrentUser.OpenSubKey("Software\\Bigmail").GetValue("Ftp password");
			Assert.NotEqual("p4ss", stored);
			Assert.Matches("^[0-9A-F]+$", stored);
			Assert.Equal("p4ss", s.getSetting("Ftp password"));

			// Saving null for a setting makes getSetting return null afterwards.
			s.saveSetting("Ftp password", null);
			Assert.Null(s.getSetting("Ftp password"));
		}

		[Fact]
		public void ServerListIsWrittenAndReadBack()
		{
			Settings s = new Settings();
			s.saveSetting("Server type", "ftp");
			ArrayList servers = new ArrayList();
			// Each server entry has thirteen fields, and the last one is the server type; the http
			// entry leaves the FTP fields null.
			servers.Add(new string[] { "ftp.local", "21", "false", "up/", "true", "pw", "user", "down/", "false", "pwA", "userA", "true", "ftp" });
			servers.Add(new string[] { "http://127.0.0.1:8080/", null, null, null, null, null, null, null, null, null, null, null, "http" });
			s.saveServerArray(servers);

			ArrayList back = s.getServerArray();
			Assert.Equal(2, back.Count);
			// Contains is used, so the order of the entries read back is not checked.
			Assert.Contains((string[]) servers[0], back.ToArray());
			Assert.Contains((string[]) servers[1], back.ToArray());

			// Saving the shorter list leaves a single entry, so the removed server is not kept
			// from the earlier save.
			servers.RemoveAt(0);
			s.saveServerArray(servers);
			Assert.Single(s.getServerArray());
		}

		[Fact]
		public void BrowserAndContextMenuAreReadFromTheClassesKeys()
		{
			Settings s = new Settings();
			// The expected value shows that the browser is the quoted first part of the open
			// command, lowercased.
			Registry.ClassesRoot.CreateSubKey("HTTP\\shell\\open\\command").SetValue(null, "\"C:\\Apps\\Browser.EXE\" -url \"%1\"");
			Assert.Equal("c:\\apps\\browser.exe", s.getDefaultBrowser());

			// The "*" tree is deleted first, so the handler key is surely absent when the first
			// check runs.
			Registry.ClassesRoot.DeleteSubKeyTree("*", false);
			Assert.False(s.ContextMenuInstalled());
			Registry.ClassesRoot.CreateSubKey("*\\shellex\\ContextMenuHandlers\\BIGMAILContextMenu");
			Assert.True(s.ContextMenuInstalled());
		}

		[Fact]
		public void InitialiseGivesDefaultsWithNoSettings()
		{
			Globals g = new Globals();
			g.UsersEmail = "user@example.com";
			g.RegistrationCode = "";
			new SettingsInit().Initialise(g);

			// With an empty registration code and no stored settings, the server falls back to the
			// http type at CBigMailServer.
			Assert.Equal("Unregistered", g.Registered);
			Assert.Equal("http", g.ServerType);
			Assert.Equal(g.CBigMailServer, g.Server);
			Assert.Equal(g.CUpdIntDefault.ToString(), g.UpdateInterval);
			Assert.True(g.Resume);
			Assert.Equal("false", g.Compress);
			Assert.Equal("true", g.CloseWhenFinished);
			Assert.True(Directory.Exists(g.TempDir));
			Assert.Empty(g.ServerArray);
		}

		[Fact]
		public void InitialiseReadsStoredValues()
		{
			Settings s = new Settings();
			string temp = Servers.NewFolder();
			s.saveSetting("Server type", "ftp");
			s.saveSetting("Server", "ftp.local");
			s.saveSetting("Ftp port", "2121");
			// The passive flag comes back exactly as stored ("False"), not normalised.
			s.saveSetting("Ftp passive", "False");
			s.saveSetting("Ftp password", "pw");
			s.saveSetting("Ftp user name A", "reader");
			s.saveSetting("Resume", "false");
			// "maybe" is not a valid flag, yet Notify comes back as "true".
			s.saveSetting("Notify", "maybe");
			s.saveSetting("Temp Dir", temp);

			Globals g = new Globals();
			new SettingsInit().Initialise(g);

			Assert.Equal("ftp", g.ServerType);
			Assert.Equal("ftp.local", g.Server);
			Assert.Equal("2121", g.FtpPort);
			Assert.Equal("False", g.FtpPassive);
			Assert.Equal("pw", g.FtpPassword);
			Assert.Equal("reader", g.FtpUsernameA);
			Assert.False(g.Resume);
			Assert.Equal("true", g.Notify);
			// the long name of a Linux path is the path itself
			Assert.Equal(temp, g.TempDir);

			// a folder that cannot be made gives way to a new one
			File.WriteAllText(temp + "file", "");
			// temp + "file" is a plain file, so no folder can be made beneath it.
			s.saveSetting("Temp Dir", temp + "file/sub/");
			new SettingsInit().Initialise(g);
			Assert.NotEqual(temp + "file/sub/", g.TempDir);
			Assert.True(Directory.Exists(g.TempDir));
		}
	}
}
