/*
 * Shows a credential prompt on a pool thread and answers it from the test thread with
 * CredentialDialog.Answer. OK hands back the answered name, password and save choice, while Cancel
 * keeps the preset name and save tick and yields no password.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using GARNOTIA.Security;
using Tests.Helpers;
using Xunit;

namespace Tests.Security
{
    [Collection("Settings")]
    public class PromptForCredentialTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PromptFromWorkerThreadIsAnsweredThroughTheDialog(bool ok)
        {
            string user = null, password = null;
            bool saveChecked = false;
            var shown = Task.Run(() =>
            {
                using (var prompt = new PromptForCredential { TargetName = "proxy", UserName = "bob", IncorrectPassword = true, DoNotPersist = true, ShowSaveCheckBox = true, SaveChecked = true })
                {
                    DialogResult result = prompt.ShowDialog();
                    user = prompt.UserName;
                    password = prompt.Password.GetString();
                    saveChecked = prompt.SaveChecked;
                    return result;
                }
            });

            // The third argument, false, is the save choice that OK carries into SaveChecked,
            // while Cancel leaves the preset true.
            Assert.True(CredentialDialog.Answer("DOM\\alice", "pw1", false, ok));
            Assert.True(shown.Wait(10000));
            Assert.Equal(ok ? DialogResult.OK : DialogResult.Cancel, shown.Result);
            Assert.Equal(ok ? "DOM\\alice" : "bob", user);
            Assert.Equal(ok ? "pw1" : null, password);
            Assert.Equal(!ok, saveChecked);
        }
    }
}
