using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests.Helpers
{
    /// <summary>
    /// Runs stubs/proxy.py on a free loopback port, demanding the given scheme(s) ("none", "basic",
    /// "digest", "ntlm", "negotiate", comma-separated) and user/password. Requests holds the
    /// proxy's line per request ("CONNECT h:p Basic:bob 200 ok"). Dispose stops it.
    /// </summary>
    public sealed class ProxyServer : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public int Port { get; private set; }

        public ProxyServer(string scheme, string user = "bob", string password = "pw", string extraArgs = "")
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "proxy.py")))
                dir = Path.GetDirectoryName(dir);
            _process = Process.Start(new ProcessStartInfo("python3", string.Format("-u \"{0}\" --port 0 --scheme {1} --user \"{2}\" --password \"{3}\" {4}",
                Path.Combine(dir, "stubs", "proxy.py"), scheme, user, password, extraArgs))
            { UseShellExecute = false, RedirectStandardOutput = true });
            Port = int.Parse(_process.StandardOutput.ReadLine().Split(' ')[1]);
            new Thread(() =>
            {
                for (string line; (line = _process.StandardOutput.ReadLine()) != null; )
                    lock (_lines) _lines.Add(line);
            }) { IsBackground = true }.Start();
        }

        public string[] Requests
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
