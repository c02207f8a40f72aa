/*
 * Lays out its four controls by hand at fixed pixel positions in a non-resizable window centred on
 * the screen. When shown with ShowDialog, either button closes it with its own DialogResult, and
 * Input then gives what was typed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BigMailCmn
{
	/// <summary>
	/// Asks for a password: a prompt, a masked text field, OK and Cancel.
	/// </summary>
	public class InputBox : Form
	{
		private Label lblPrompt;
		private TextBox txtInput;
		private Button btnOK;
		private Button btnCancel;

		public InputBox(string prompt, string title)
		{
			this.lblPrompt = new Label();
			this.txtInput = new TextBox();
			this.btnOK = new Button();
			this.btnCancel = new Button();

			this.lblPrompt.Location = new Point(12, 9);
			this.lblPrompt.Size = new Size(300, 46);
			this.lblPrompt.Text = prompt;

			this.txtInput.Location = new Point(12, 55);
			this.txtInput.Size = new Size(300, 20);
			// Only the display is masked; Input returns the real characters.
			this.txtInput.PasswordChar = '*';

			this.btnOK.Location = new Point(156, 85);
			this.btnOK.Text = "OK";
			// A button with a DialogResult closes a modal form with that value, so no click
			// handler is needed.
			this.btnOK.DialogResult = DialogResult.OK;

			this.btnCancel.Location = new Point(237, 85);
			this.btnCancel.Text = "Cancel";
			this.btnCancel.DialogResult = DialogResult.Cancel;

			this.Text = title;
			this.ClientSize = new Size(324, 118);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			// Enter presses OK and Escape presses Cancel.
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.lblPrompt);
			this.Controls.Add(this.txtInput);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
		}

		public string Input
		{
			get {return txtInput.Text;}
		}
	}
}
