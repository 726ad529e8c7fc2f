/*
 * Opens SettingsForm modally on its own STA thread, picks a manual proxy with an address and port
 * and clicks OK. It then checks the dialog result, Settings, the stored Properties settings and a
 * newly opened form. The earlier proxy settings are restored and saved in finally.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SyncApp;
using Xunit;

namespace Tests.SyncApp
{
    [Collection("Settings")]
    public class SettingsFormTests
    {
        [Fact]
        public void OkSavesTheProxySettingsAndReopeningShowsThem()
        {
            var before = Tuple.Create(Settings.ProxyType, Settings.ProxyAddress, Settings.ProxyPort);
            try
            {
                DialogResult result = DialogResult.None;
                // ShowDialog blocks and Windows Forms needs an STA thread, so the dialog runs
                // there while this thread finds and drives it.
                var t = new Thread(() => { using (var f = new SettingsForm()) result = f.ShowDialog(); });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                SettingsForm shown = null;
                // Polls the open forms every 100 ms, for up to about 10 seconds, until the dialog
                // is visible.
                for (int i = 0; i < 100 && shown == null; i++, Thread.Sleep(100))
                    shown = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault(f => f.Visible);
                Assert.NotNull(shown);
                // The controls belong to the dialog's thread, so the changes and the click run
                // there through Invoke.
                shown.Invoke((Action)(() =>
                {
                    shown.rdoManualProxy.Checked = true;
                    shown.txtProxyAddress.Text = "proxy.example";
                    shown.numProxyPort.Value = 3128;
                    shown.btnOK.PerformClick();
                }));
                Assert.True(t.Join(10000));

                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(Settings.ProxyTypeEnum.ManualProxy, Settings.ProxyType);
                Assert.Equal(2, global::SyncApp.Properties.Settings.Default.ProxyType);
                Assert.Equal("proxy.example", global::SyncApp.Properties.Settings.Default.ProxyAddress);
                Assert.Equal(3128, global::SyncApp.Properties.Settings.Default.ProxyPort);
                using (var reopened = new SettingsForm())
                {
                    Assert.True(reopened.rdoManualProxy.Checked);
                    Assert.Equal("proxy.example", reopened.txtProxyAddress.Text);
                    Assert.Equal(3128, reopened.numProxyPort.Value);
                }
            }
            finally
            {
                Settings.ProxyType = before.Item1;
                Settings.ProxyAddress = before.Item2;
                Settings.ProxyPort = before.Item3;
                Settings.Save();
            }
        }
    }
}
