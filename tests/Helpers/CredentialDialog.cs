using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Tests.Helpers
{
    /// <summary>
    /// Answers an open PromptForCredential dialog ("Connect to ...") as a user would: types into
    /// its boxes and clicks OK or Cancel. Returns the lblIncorrect visibility, or null when no
    /// dialog opened within the timeout. Tests that open dialogs (or change Settings) run in
    /// [Collection("Settings")], so that no two are open at once.
    /// </summary>
    public static class CredentialDialog
    {
        public static bool? Answer(string userName, string password, bool save, bool ok, int timeoutMs = 10000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 100)
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.StartsWith("Connect to ") && x.Visible);
                if (f != null)
                {
                    bool incorrect = false;
                    f.Invoke((Action)(() =>
                    {
                        incorrect = Find(f, "lblIncorrect").Visible;
                        Find(f, "txtUserName").Text = userName;
                        Find(f, "txtPassword").Text = password;
                        ((CheckBox)Find(f, "chkSave")).Checked = save;
                        ((Button)Find(f, ok ? "btnOK" : "btnCancel")).PerformClick();
                    }));
                    return incorrect;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        private static Control Find(Form f, string name)
        {
            return f.Controls.Find(name, false)[0];
        }
    }
}
