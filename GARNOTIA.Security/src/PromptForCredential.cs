using System;
using System.Drawing;
using System.Security;
using System.Threading;
using System.Windows.Forms;

namespace GARNOTIA.Security {
	/// <summary>
	/// Asks the user for a user name and password for TargetName. ShowDialog may be called from any
	/// thread: off an STA thread the dialog runs on the thread of the program's open forms, or on a
	/// thread of its own when there are none, and the call returns when it closes.
	/// </summary>
	public class PromptForCredential: IDisposable {

	#region Properties

		public string TargetName { get; set; }
		public string UserName { get; set; }
		public SecureString Password { get; private set; }
		public string Message { get; set; }
		public bool IncorrectPassword { get; set; }
		public bool DoNotPersist { get; set; }
		public bool SaveChecked { get; set; }
		public bool ShowSaveCheckBox { get; set; }

	#endregion

	#region Methods

		public DialogResult ShowDialog() {
			DialogResult result = DialogResult.Cancel;
			Form ui = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
			if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) {
				result = Show();
			} else if (ui != null && ui.InvokeRequired) {
				// Mono's X11 forms are not safe on two UI threads, so the program's UI thread shows it.
				result = (DialogResult)ui.Invoke(new Func<DialogResult>(Show));
			} else {
				Thread t = new Thread(() => { result = Show(); });
				t.SetApartmentState(ApartmentState.STA);
				t.IsBackground = true;
				t.Start();
				t.Join();
			}
			// Without DoNotPersist a ticked save box stores the credential under the target name.
			if (result == DialogResult.OK && !DoNotPersist && SaveChecked) {
				new Credential(TargetName, CredentialType.UsernamePassword, UserName, Password, CredentialPersistence.LocalComputer, null).Save();
			}
			return result;
		}

		DialogResult Show() {
			using (Form f = new Form()) {
				f.Text = "Connect to " + TargetName;
				f.FormBorderStyle = FormBorderStyle.FixedDialog;
				f.StartPosition = FormStartPosition.CenterScreen;
				f.MinimizeBox = f.MaximizeBox = false;
				f.ShowInTaskbar = true;
				f.TopMost = true;
				f.ClientSize = new Size(340, 200);
				Label message = new Label { Text = Message, Location = new Point(12, 10), Size = new Size(316, 44) };
				Label incorrect = new Label { Name = "lblIncorrect", Text = "The user name or password is incorrect.", ForeColor = Color.Red, Location = new Point(12, 56), Size = new Size(316, 18), Visible = IncorrectPassword };
				TextBox user = new TextBox { Name = "txtUserName", Text = UserName, Location = new Point(100, 78), Size = new Size(228, 20) };
				TextBox password = new TextBox { Name = "txtPassword", UseSystemPasswordChar = true, Location = new Point(100, 106), Size = new Size(228, 20) };
				CheckBox save = new CheckBox { Name = "chkSave", Text = "Remember my password", Checked = SaveChecked, Visible = ShowSaveCheckBox, Location = new Point(100, 132), Size = new Size(228, 20) };
				Button ok = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(172, 164) };
				Button cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(253, 164) };
				f.Controls.AddRange(new Control[] { message, incorrect, new Label { Text = "User name:", Location = new Point(12, 81), AutoSize = true }, user,
					new Label { Text = "Password:", Location = new Point(12, 109), AutoSize = true }, password, save, ok, cancel });
				f.AcceptButton = ok;
				f.CancelButton = cancel;
				f.Shown += (s, e) => { f.Activate(); (string.IsNullOrEmpty(UserName) ? user : password).Focus(); };
				DialogResult result = f.ShowDialog();
				if (result == DialogResult.OK) {
					UserName = user.Text;
					Password = password.Text.GetSecureString();
					SaveChecked = save.Checked;
				}
				return result;
			}
		}

		public void Dispose() {
			if (Password != null) {
				Password.Dispose();
				Password = null;
			}
		}

	#endregion
	}
}
