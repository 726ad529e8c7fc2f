using System.Windows.Forms;

namespace SyncApp
{
    /// <summary>
    /// A progress window owned by a device's connection; MainForm numbers and closes them.
    /// </summary>
    internal class ProgressForm : Form
    {
        public int FormNumber { get; set; }
        public object DataOwner { get; set; }

        public void HideAndClose()
        {
            Hide();
            Close();
        }
    }
}
