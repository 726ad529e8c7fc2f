/*
 * Keeps a shared in-memory log: instances append formatted lines to one static queue under its
 * lock, dropping the oldest beyond the size limit. The static getters read it back as plain text
 * or HTML.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace SyncApp.Logging
{
    /// <summary>
    /// The normal log: every instance writes to one shared list that keeps the last SetSize lines.
    /// </summary>
    public class TextLogger : ILog
    {
        private static Queue<string> s_Lines = new Queue<string>();
        private static int s_Size = 100;

        public static void SetSize(int lines)
        {
            lock (s_Lines)
            {
                s_Size = lines;
                // Shrinking applies at once: with 100 lines held, SetSize(40) drops the 60 oldest.
                Trim();
            }
        }

        public static string GetContent()
        {
            lock (s_Lines)
            {
                return string.Join("\r\n", s_Lines.ToArray());
            }
        }

        public static string GetHtmlContent()
        {
            StringBuilder sb = new StringBuilder();
            lock (s_Lines)
            {
                // Encoding comes first, so the br tags added where hex data split a line stay
                // markup.
                foreach (string line in s_Lines)
                    sb.AppendFormat("{0}<br/>\r\n", WebUtility.HtmlEncode(line).Replace("\r\n", "<br/>"));
            }
            return sb.ToString();
        }

        private static void Trim()
        {
            // Callers hold the lock on s_Lines.
            while (s_Lines.Count > s_Size)
                s_Lines.Dequeue();
        }

        internal static string Format(LogLevel logLevel, string message, byte[] data)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}", DateTime.Now, logLevel, message);
            // Hex bytes are space separated: bytes 0x0A and 0xFF give "0A FF" on a line of their
            // own.
            if (data != null)
                line += "\r\n" + BitConverter.ToString(data).Replace('-', ' ');
            return line;
        }

        public void Log(LogLevel logLevel, string message)
        {
            Log(logLevel, message, null);
        }

        public void Log(LogLevel logLevel, string message, byte[] data)
        {
            lock (s_Lines)
            {
                s_Lines.Enqueue(Format(logLevel, message, data));
                Trim();
            }
        }
    }
}
