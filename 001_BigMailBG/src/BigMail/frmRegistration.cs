/*
 * Copies the typed email and code into the shared Globals, has SettingsInit judge them, and writes
 * them to stored settings only when the verdict is Freeware or Licensed. Both boxes start from the
 * values already in Globals. Globals keeps the typed values whatever the verdict; only the
 * persisted settings depend on it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BigMailCmn;

namespace BigMail
{
	/// <summary>
	/// Asks for the user's email and registration code. OK lets SettingsInit decide whether
	/// they register BigMail, and keeps them only when they do; Cancel leaves everything as it
	/// was.
	/// </summary>
	public class frmRegistration : System.Windows.Forms.Form
	{
		/// <summary>
		/// Shared settings object from the caller; the dialog reads the current email and code from
		/// it and writes the edited ones back.
		/// </summary>
		private Globals gVar;
		private System.Windows.Forms.Label lblEmail;
		private System.Windows.Forms.TextBox txtEmail;
		private System.Windows.Forms.Label lblCode;
		private System.Windows.Forms.TextBox txtCode;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public frmRegistration(Globals GV)
		{
			gVar = GV;

			this.lblEmail = new System.Windows.Forms.Label();
			this.txtEmail = new System.Windows.Forms.TextBox();
			this.lblCode = new System.Windows.Forms.Label();
			this.txtCode = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();

			this.lblEmail.Location = new System.Drawing.Point(12, 15);
			this.lblEmail.Size = new System.Drawing.Size(110, 20);
			this.lblEmail.Text = "Email";
			this.txtEmail.Location = new System.Drawing.Point(125, 12);
			this.txtEmail.Size = new System.Drawing.Size(220, 20);
			// Prefilled from Globals, so the box is empty when no email has been set yet.
			this.txtEmail.Text = gVar.UsersEmail;

			this.lblCode.Location = new System.Drawing.Point(12, 45);
			this.lblCode.Size = new System.Drawing.Size(110, 20);
			this.lblCode.Text = "Registration code";
			this.txtCode.Location = new System.Drawing.Point(125, 42);
			this.txtCode.Size = new System.Drawing.Size(220, 20);
			this.txtCode.Text = gVar.RegistrationCode;

			this.btnOK.Location = new System.Drawing.Point(189, 75);
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);

			this.btnCancel.Location = new System.Drawing.Point(270, 75);
			this.btnCancel.Text = "Cancel";
			// The button's DialogResult closes the form with Cancel without a handler, and
			// CancelButton below also maps Escape to it.
			this.btnCancel.DialogResult = DialogResult.Cancel;

			// Enter runs btnOK_Click through AcceptButton; btnOK has no DialogResult of its own,
			// so the handler has to set it.
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(357, 110);
			this.Controls.Add(this.lblEmail);
			this.Controls.Add(this.txtEmail);
			this.Controls.Add(this.lblCode);
			this.Controls.Add(this.txtCode);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "BIGMAIL registration";
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			// Globals is updated before Initialise runs, so the check sees the values just typed
			// rather than the earlier ones.
			gVar.UsersEmail = txtEmail.Text;
			gVar.RegistrationCode = txtCode.Text;

			try
			{
				// Initialise decides gVar.Registered from the email and the code
				SettingsInit si = new SettingsInit();
				si.Initialise(gVar);

				// Only these two verdicts persist the values; any other string, such as the
				// default Unregistered, leaves the stored settings untouched.
				if ((gVar.Registered == "Freeware") || (gVar.Registered == "Licensed"))
				{
					Settings settings = new Settings();
					settings.saveSetting("Email", gVar.UsersEmail);
					settings.saveSetting("Registration", gVar.RegistrationCode);
				}
			}
			catch (Exception ex)
			{
				// The error is shown but not rethrown, so the dialog still closes below.
				MessageBox.Show(ex.Message, "BIGMAIL");
			}

			// Reached on every path through this handler, success or failure, so a caller reads
			// gVar.Registered to learn the outcome.
			this.DialogResult = DialogResult.OK;
		}
	}
}
