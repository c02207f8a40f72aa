/*
 * Builds a two-column DataTable of setting names and current Globals values, binds it to a
 * DataGrid for editing, and on OK writes each row back through Settings.saveSetting under its
 * name. The same table then supplies the thirteen fields of the current server, which replaces any
 * entry with the same server name in gVar.ServerArray before the whole list is saved.
 * SettingsInit.Initialise then reloads Globals from what was just stored. SettingsOpen is true
 * from Load to Closed, so other code can tell the dialog is showing.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using BigMailCmn;

namespace BigMail
{
	/// <summary>
	/// Shows every setting that SettingsInit.Initialise reads, under the name it reads it by, in
	/// a grid of name and value. OK saves them, puts the current server into the server list and
	/// reads the settings again; Cancel changes nothing.
	/// </summary>
	public class frmSettings : System.Windows.Forms.Form
	{
		private Globals gVar;
		private System.Windows.Forms.DataGrid gridSettings;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		/// <summary>
		/// Backing store for the grid; rows keep the order of the settings array, and column 0
		/// holds the name that saveSetting and Value use as the key.
		/// </summary>
		private System.Data.DataTable SettingsTable;

		public frmSettings(Globals GV)
		{
			gVar = GV;

			SettingsTable = new System.Data.DataTable("Settings");
			SettingsTable.Columns.Add("Setting");
			SettingsTable.Columns.Add("Value");
			// Names are read-only so an edit cannot change the key a value is saved under; only
			// the Value column can be edited.
			SettingsTable.Columns[0].ReadOnly = true;

			// The two bool settings become text through ToString, giving True or False; every
			// other value is already a string.
			string[,] settings = new string[,] {
				{"Auto update", gVar.AutoUpdate},
				{"Update interval", gVar.UpdateInterval},
				{"Server type", gVar.ServerType},
				{"Server", gVar.Server},
				{"Ftp port", gVar.FtpPort},
				{"Ftp passive", gVar.FtpPassive},
				{"Ftp password", gVar.FtpPassword},
				{"Ftp user name", gVar.FtpUsername},
				{"Ftp directory", gVar.FtpDirectory},
				{"Ftp anonymous", gVar.FtpAnonymous},
				{"Ftp UpDown", gVar.FtpDiffUpDown},
				{"Ftp passive A", gVar.FtpPassiveA},
				{"Ftp password A", gVar.FtpPasswordA},
				{"Ftp user name A", gVar.FtpUsernameA},
				{"Ftp directory A", gVar.FtpDirectoryA},
				{"Resume", gVar.Resume.ToString()},
				{"Splash", gVar.Splash.ToString()},
				{"Threshold", gVar.Threshold},
				{"Useage", gVar.Useage},
				{"CWF", gVar.CloseWhenFinished},
				{"Info BigMail", gVar.InfoBigMail},
				{"Info Retrieve", gVar.InfoRetrieve},
				{"Attach bmc", gVar.AttachBmc},
				{"Notify", gVar.Notify},
				{"Compress", gVar.Compress},
				{"Temp Dir", gVar.TempDir}};

			// GetLength(0) is the number of rows, 26 here, and each pair becomes one table row.
			for (int i = 0; i < settings.GetLength(0); i++)
			{
				SettingsTable.Rows.Add(new object[] {settings[i, 0], settings[i, 1]});
			}

			this.gridSettings = new System.Windows.Forms.DataGrid();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();

			this.gridSettings.CaptionVisible = false;
			this.gridSettings.Location = new System.Drawing.Point(8, 8);
			this.gridSettings.Size = new System.Drawing.Size(420, 400);
			this.gridSettings.DataSource = SettingsTable;

			this.btnOK.Location = new System.Drawing.Point(272, 416);
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);

			this.btnCancel.Location = new System.Drawing.Point(353, 416);
			this.btnCancel.Text = "Cancel";
			// Cancel closes the form through its DialogResult, without any handler, so nothing is
			// saved.
			this.btnCancel.DialogResult = DialogResult.Cancel;

			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(436, 448);
			this.Controls.Add(this.gridSettings);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "BIGMAIL settings";
			this.Load += new System.EventHandler(this.frmSettings_Load);
			this.Closed += new System.EventHandler(this.frmSettings_Closed);
		}

		private void frmSettings_Load(object sender, System.EventArgs e)
		{
			// Set while the form is showing and cleared in the Closed handler, whichever button
			// closed it.
			gVar.SettingsOpen = true;
		}

		private void frmSettings_Closed(object sender, System.EventArgs e)
		{
			gVar.SettingsOpen = false;
		}

		/// <summary>
		/// Finds the row whose Setting equals name and returns its Value cell from the first match.
		/// The name is put inside single quotes in the filter, so it is meant to be one of the
		/// fixed names above. A name with no row leaves Select empty, and the [0] throws into
		/// btnOK_Click's catch.
		/// </summary>
		private string Value(string name)
		{
			return (string) SettingsTable.Select("Setting = '" + name + "'")[0][1];
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Takes in a value still being edited
				this.BindingContext[SettingsTable].EndCurrentEdit();

				Settings settings = new Settings();

				foreach (DataRow dr in SettingsTable.Rows)
				{
					// dr[1] as string gives null for a cell holding DBNull instead of failing the
					// cast, so such a value is saved as null.
					settings.saveSetting((string) dr[0], dr[1] as string);
				}

				// The current server, in the 13 fields that saveServerArray writes, replaces a
				// server of the same name in the list
				string[] server = new string[] {Value("Server"), Value("Ftp port"), Value("Ftp anonymous"),
					Value("Ftp directory"), Value("Ftp passive"), Value("Ftp password"), Value("Ftp user name"),
					Value("Ftp directory A"), Value("Ftp passive A"), Value("Ftp password A"),
					Value("Ftp user name A"), Value("Ftp UpDown"), Value("Server type")};

				// Removes at most one entry and leaves the loop at once, because the ArrayList
				// enumerator throws on the next step after the list has changed.
				foreach (string[] ar in gVar.ServerArray)
				{
					if (ar[0] == server[0])
					{
						gVar.ServerArray.Remove(ar);
						break;
					}
				}

				// Appended at the end, so an edited server moves to the last position and a new
				// server name adds an entry.
				gVar.ServerArray.Add(server);
				settings.saveServerArray(gVar.ServerArray);

				SettingsInit si = new SettingsInit();
				// Reread after saving, so Globals reflects what was stored rather than only the
				// table's text.
				si.Initialise(gVar);

				// Set only on success; after an exception the message is shown and the form stays
				// open for another try.
				this.DialogResult = DialogResult.OK;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "BIGMAIL");
			}
		}
	}
}
