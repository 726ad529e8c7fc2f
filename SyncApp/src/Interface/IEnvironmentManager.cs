namespace SyncApp.Interface
{
    /// <summary>
    /// What a DeviceConnectionManager tells the program (MainForm). Called on the UI thread.
    /// </summary>
    public interface IEnvironmentManager
    {
        void ConnectionStatus(object sender, bool usbConnected, bool serverConnected);
        void PostMessage(string title, string message);
        void UpdateProgressBar(object sender, bool isUpload, int bytesSent, int totalBytes, string displayMessage);
        void NotifyIdle(object sender);
        void NotifyVersionUpdate(object sender);
        bool IsNetworkAvailable { get; }
    }
}
