using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using BigMail;
using BigMailBG;
using BigMailCmn;
using vbAccelerator.Components.Win32;

namespace BigMail.Tests
{
	/// <summary>
	/// Builds the program's parts as the program joins them, behind the licence check, and
	/// answers its dialogs.
	/// </summary>
	public static class Program
	{
		public const string Email = "user@example.com";

		// Settings for a server of the given type on the stand-ins, in a temp folder of their own
		public static Globals MakeGlobals(Servers servers, string type)
		{
			Globals g = new Globals();
			// joined with a backslash, as the program's own temp folder is
			g.TempDir = Servers.NewFolder().TrimEnd('/') + "\\";
			g.UsersEmail = Email;
			g.BigmailVersion = "1.0.0.0";
			g.CBigMailServer = servers.HttpUrl;
			g.ServerType = type;
			g.Server = type == "http" ? servers.HttpUrl : "127.0.0.1";
			g.FtpPort = servers.FtpPort.ToString();
			g.FtpUsername = g.FtpUsernameA = Servers.FtpUser;
			g.FtpPassword = g.FtpPasswordA = Servers.FtpPassword;
			g.ServerArray.Add(new string[] { g.Server, g.FtpPort, "false", "", "true", g.FtpPassword, g.FtpUsername, "", "true", g.FtpPasswordA, g.FtpUsernameA, "false", type });
			return g;
		}

		public static string ServerRoot(Servers servers, Globals g)
		{
			return g.ServerType == "http" ? servers.HttpRoot : servers.FtpRoot;
		}

		// A file of random bytes in the temp folder
		public static byte[] PlainFile(Globals g, string name, int size)
		{
			byte[] data = new byte[size];
			new Random(size).NextBytes(data);
			File.WriteAllBytes(g.TempDir + name, data);
			return data;
		}

		// A file of random bytes in the temp folder, encrypted into a .bma with its descriptor by
		// CmnUpload as the add-in does; returns the .bma's and the .bmc's paths and the line for
		// the user file
		public static string[] MakeBma(Globals g, string name, int size)
		{
			PlainFile(g, name, size);
			object[] args = { "AES 256-bit", "password", "30", g.TempDir + name, g.TempDir + Path.GetFileNameWithoutExtension(name) + ".bma", g.TempDir + Path.GetFileNameWithoutExtension(name) + ".bmc", g.TempDir + Email + ".txt", "" };
			typeof(CmnUpload).GetMethod("EncryptAndSave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new CmnUpload(g), args);
			return new string[] { (string) args[4], (string) args[5], (string) args[7] };
		}

		public static object Get(object o, string field)
		{
			return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		public static void Set(object o, string field, object value)
		{
			o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
		}

		public static object Call(object o, string method, params object[] args)
		{
			return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);
		}

		/// <summary>
		/// The main form as its constructor leaves it once registered: the licence check is not
		/// run, so the constructor's own steps after it are taken here.
		/// </summary>
		public static frmBigmailBG MakeForm(Globals g)
		{
			RestoreConfiguration();
			frmBigmailBG f = (frmBigmailBG) FormatterServices.GetUninitializedObject(typeof(frmBigmailBG));
			typeof(Form).GetConstructor(Type.EmptyTypes).Invoke(f, null);
			Set(f, "update", true);
			Set(f, "CancelClose", true);
			Call(f, "InitializeComponent");
			Set(f, "gVar", g);
			Set(f, "logger", new Logger(g));
			Set(f, "regis", true);
			Set(f, "Uploads", new ArrayList());
			Set(f, "Downloads", new ArrayList());
			foreach (string[] file in new[] { new[] { "upfile", "uploads.dat" }, new[] { "downfile", "downloads.dat" }, new[] { "uphistfile", "uphistfile.dat" }, new[] { "downhistfile", "downhistfile.dat" } })
			{
				Set(f, file[0], g.TempDir + file[1]);
				if (!File.Exists(g.TempDir + file[1])) File.WriteAllText(g.TempDir + file[1], "");
			}
			Set(f, "copyData", new CopyData());
			return f;
		}

		// Under Mono, System.Web puts a configuration system of its own in place once
		// HttpUtility has encoded something (CmnUpload's retrieve link), and the forms would no
		// longer find BigMailBG's appSettings in the test's configuration.
		private static readonly FieldInfo configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
		private static readonly object clientConfiguration = configSystem.GetValue(null);

		public static void RestoreConfiguration()
		{
			configSystem.SetValue(null, clientConfiguration);
		}

		// The BigMailBG processes that started since the ids in before were taken, ended by id;
		// returns their command lines
		public static string[] EndBigMailBG(int[] before)
		{
			System.Collections.Generic.List<string> ended = new System.Collections.Generic.List<string>();
			foreach (Process p in Process.GetProcesses())
			{
				try
				{
					string command = File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' ');
					if (!before.Contains(p.Id) && command.Contains("BigMailBG.exe"))
					{
						p.Kill();
						ended.Add(command);
					}
				}
				catch { }
			}
			return ended.ToArray();
		}

		public static int[] ProcessIds()
		{
			return Process.GetProcesses().Select(p => p.Id).ToArray();
		}

		/// <summary>
		/// The descriptor of a .bma or .bmc in its 17 fields, read as BigMailBG reads it.
		/// </summary>
		public static string[] Details(Globals g, string descriptor)
		{
			frmBigmailBG f = (frmBigmailBG) FormatterServices.GetUninitializedObject(typeof(frmBigmailBG));
			Set(f, "logger", new Logger(g));
			return (string[]) Call(f, "GetBmcDetails", (string) Call(f, "isBmc", descriptor));
		}

		public static ArrayList Transfers(frmBigmailBG f, string list)
		{
			return (ArrayList) Get(f, list);
		}

		// Refreshes the form as its timer does until the condition holds
		public static void WaitFor(frmBigmailBG f, Func<bool> done, int seconds = 60)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done())
			{
				if (DateTime.Now > end) throw new TimeoutException();
				Call(f, "UpdateTables");
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}

		/// <summary>
		/// Answers the modal dialogs that open while it runs: act gets each new one.
		/// </summary>
		public static System.Windows.Forms.Timer Answer(Action<Form> act)
		{
			System.Collections.Generic.HashSet<Form> answered = new System.Collections.Generic.HashSet<Form>();
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			t.Interval = 300;
			t.Tick += (s, e) =>
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
				{
					if (form.Modal && form.Visible && !answered.Contains(form))
					{
						answered.Add(form);
						// after the tick, so that a dialog the answer opens is answered too
						form.BeginInvoke((Action) (() => act(form)));
						return;
					}
				}
			};
			t.Start();
			return t;
		}

		public static void Click(Form form, string button)
		{
			form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
		}

		public static Process StartBigMailBG(string args)
		{
			return Process.Start(new ProcessStartInfo("mono", Path.Combine(Path.GetDirectoryName(typeof(frmBigmailBG).Assembly.Location), "BigMailBG.exe") + " " + args) { UseShellExecute = false });
		}
	}
}
