/*
 * Holds the application settings in static fields, loaded once from the persisted user settings
 * when the class is first used. Server host, port and SSL are read-only here. Proxy type, address
 * and port can be changed and written back with Save. The proxy type is stored as an integer and
 * mapped to ProxyTypeEnum on load.
 */
namespace SyncApp
{
    internal static class Settings
    {
        /// <summary>
        /// The enum values 0, 1 and 2 match the integers used in storage, so the cast in Save
        /// round-trips with the switch below.
        /// </summary>
        public enum ProxyTypeEnum
        {
            NoProxy,
            SystemProxy,
            ManualProxy
        }

        private static string _TerminalServerHost;
        private static int _TerminalServerPort;
        private static bool _UseSSL;
        private static ProxyTypeEnum _ProxyType;
        private static string _ProxyAddress;
        private static int _ProxyPort;

        static Settings()
        {
            _TerminalServerHost = Properties.Settings.Default.ServerName;
            _TerminalServerPort = Properties.Settings.Default.ServerPort;
            _UseSSL = Properties.Settings.Default.UseSSL;

            _ProxyAddress = Properties.Settings.Default.ProxyAddress;
            _ProxyPort = Properties.Settings.Default.ProxyPort;

            // Stored 0 maps to NoProxy and 2 to ManualProxy. Stored 1, or any unrecognised value
            // such as 5, falls back to SystemProxy.
            switch (Properties.Settings.Default.ProxyType)
            {
                case 0:
                    _ProxyType = ProxyTypeEnum.NoProxy;
                    break;
                case 2:
                    _ProxyType = ProxyTypeEnum.ManualProxy;
                    break;
                case 1:
                default:
                    _ProxyType = ProxyTypeEnum.SystemProxy;
                    break;
            }
        }


        public static string TerminalServerHost { get { return _TerminalServerHost; } }
        public static int TerminalServerPort { get { return _TerminalServerPort; } }
        public static bool UseSSL { get { return _UseSSL; } }

        /// <summary>
        /// Setting this changes only the in-memory value until Save is called.
        /// </summary>
        public static ProxyTypeEnum ProxyType
        {
            set
            {
                _ProxyType = value;
            }
            get
            {
                return _ProxyType;
            }
        }

        public static string ProxyAddress
        {
            set
            {
                _ProxyAddress = value;
            }
            get
            {
                return _ProxyAddress;
            }
        }

        public static int ProxyPort
        {
            set
            {
                _ProxyPort = value;
            }
            get
            {
                return _ProxyPort;
            }
        }
    

        /// <summary>
        /// Only the three proxy fields are written back; the server host, port and SSL values are
        /// left as loaded.
        /// </summary>
        public static void Save()
        {
            Properties.Settings.Default.ProxyType = (int)_ProxyType;
            Properties.Settings.Default.ProxyAddress = _ProxyAddress;
            Properties.Settings.Default.ProxyPort = _ProxyPort;

            Properties.Settings.Default.Save();
        }
    }
}
