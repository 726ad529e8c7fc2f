using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace Tests.Helpers
{
    /// <summary>
    /// Runs stubs/syncserver.py (the sync server stand-in) on a free loopback port and drives it
    /// through its control port. With tls, this process trusts the server's certificate for
    /// "localhost" (mono reads its store under XDG_CONFIG_HOME once, at the first handshake, so a
    /// TLS server must come before any other TLS use in the process).
    /// </summary>
    internal sealed class SyncServer : IDisposable
    {
        private readonly Process _Process;
        private readonly TcpClient _Control;
        private readonly StreamReader _Reader;
        private readonly StreamWriter _Writer;
        private readonly string _ConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public int Port { get; private set; }

        /// <summary>One received message: the client (1 for the first connection, 2 for the next, ...), its type (-1 for a framing error) and body.</summary>
        public class Message
        {
            public int Client;
            public int Type;
            public byte[] Body;
        }

        public SyncServer(bool tls = false, int port = 0, string greet = "0x11")
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "syncserver.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            string args = "\"" + Path.Combine(dir, "stubs", "syncserver.py") + "\" serve --port " + port + " --greet " + greet;
            if (tls)
            {
                string tlsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncserver-tls");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(tlsDir, "config"));
                args += " --tls \"" + tlsDir + "\"";
            }
            _Process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string[] ports = _Process.StandardOutput.ReadLine().Split(' '); // "port P control C"
            Port = int.Parse(ports[1]);
            _Control = new TcpClient("127.0.0.1", int.Parse(ports[3]));
            _Reader = new StreamReader(_Control.GetStream());
            _Writer = new StreamWriter(_Control.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        /// <summary>Runs one control command; returns its answer lines, the "ok" line last.</summary>
        public List<string> Command(string line)
        {
            var lines = new List<string>();
            _Writer.WriteLine(line);
            string answer;
            do
            {
                answer = _Reader.ReadLine();
                lines.Add(answer);
            } while (!answer.StartsWith("ok") && !answer.StartsWith("error"));
            if (answer.StartsWith("error"))
                throw new InvalidOperationException(answer);
            return lines;
        }

        public int Send(byte type, params byte[] body)
        {
            return int.Parse(Command(string.Format("send {0} {1}", type, BitConverter.ToString(body).Replace("-", ""))).Last().Substring(3));
        }

        public int Clients { get { return int.Parse(Command("clients")[0].Substring(3)); } }

        /// <summary>What the server received, in order.</summary>
        public List<Message> Received()
        {
            var lines = Command("received");
            return lines.Take(lines.Count - 1).Select(l => l.Split(' ')).Select(p => new Message
            {
                Client = int.Parse(p[1]),
                Type = p[2] == "error" ? -1 : Convert.ToInt32(p[2], 16),
                Body = p[2] == "error" || p[3] == "-" ? new byte[0] : Enumerable.Range(0, p[3].Length / 2).Select(i => Convert.ToByte(p[3].Substring(i * 2, 2), 16)).ToArray()
            }).ToList();
        }

        /// <summary>Polls until the condition holds; false after the timeout.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            try { Command("quit"); } catch (Exception) { }
            _Control.Close();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _ConfigHome);
            if (!_Process.WaitForExit(2000))
                _Process.Kill();
        }
    }
}
