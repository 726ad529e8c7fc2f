/*
 * Parses a raw HTTP response held in a byte range. The status line becomes version, code and
 * message, the header lines become HttpHeader objects up to the blank line, and the remaining
 * bytes become Content. The challenged URI and request method are stored alongside, and the Digest
 * module reads both. A parsing failure is logged together with the raw bytes and then rethrown.
 * FindHeader, FindHeaders and CloseAccordingToHeader search the parsed headers by name, ignoring
 * case.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;
using SyncApp.Logging;

namespace SyncApp.Proxy.Authentication
{
    public class HttpResponse
    {
        public string HeaderVersion { get; private set; }
        public string ResponseMessage { get; private set; }
        public string ResponseCodeText { get; private set; }
        public int ResponseCode { get; private set; }

        public List<HttpHeader> Headers { get; private set; }

        public byte[] Content { get; private set; }

        public Uri ChallangedUri { get; private set; }
        public string Method { get; private set; }

        public HttpResponse(byte[] data, Uri challangedUri, string requestMethod)
            : this(data, 0, data.Length, challangedUri, requestMethod)
        {
        }

        public HttpResponse(byte [] data, int index, int count, Uri challangedUri, string requestMethod)
        {
            try
            {
                this.ChallangedUri = challangedUri;
                this.Method = requestMethod;

                int idx = index;
                int cnt = count;

                bool hasCR = true;

                // Each step finds a separator and slices the field before it. It then moves idx
                // past the separator and shrinks cnt by the same amount, so searches stay inside
                // the caller's range.
                int next = HttpUtil.FindIndexOf(' ', data, idx, cnt);
                if (next < 0) throw new Exception("Invalid data[1].");

                HeaderVersion = Encoding.ASCII.GetString(data, idx, (next - idx));

                cnt -= (next - idx) + 1;
                idx = next + 1;

                next = HttpUtil.FindIndexOf(' ', data, idx, cnt);
                if (next < 0) throw new Exception("Invalid data[2].");

                ResponseCodeText = Encoding.ASCII.GetString(data, idx, (next - idx));

                cnt -= (next - idx) + 1;
                idx = next + 1;

                // A non-numeric code such as "abc" leaves ResponseCode at -1, while
                // ResponseCodeText still holds the text.
                ResponseCode = -1;
                int code;
                if (int.TryParse(ResponseCodeText, out code))
                {
                    ResponseCode = code;
                }

                // The status line's ending decides hasCR, and every header line is then trimmed by
                // that same rule.
                next = HttpUtil.FindIndexOf('\n', data, idx, cnt);
                if (next < 0) throw new Exception("Invalid data[3].");

                // the last byte should be with CR?
                hasCR = data[next - 1] == '\r';

                ResponseMessage = Encoding.ASCII.GetString(data, idx, (next - idx) - (hasCR ? 1 : 0));

                cnt -= (next - idx) + 1;
                idx = next + 1;

                this.Headers = new List<HttpHeader>();

                // from ... next != CR+LF
                int previous = next;
                next = HttpUtil.FindIndexOf('\n', data, idx, cnt);
                // A header line holds at least one byte plus its terminator, so a gap of 2 between
                // newlines (1 without CR) marks the blank line. With "\r\n\r\n" the two '\n' bytes
                // are two apart, and the loop stops.
                while ((next - previous) > 1 + (hasCR ? 1 : 0))
                {
                    HttpHeader header = HttpHeader.Load(data, idx, next - idx - (hasCR ? 1 : 0));

                    cnt -= (next - idx) + 1;
                    idx = next + 1;

                    this.Headers.Add(header);

                    previous = next;
                    next = HttpUtil.FindIndexOf('\n', data, idx, cnt);
                }

                // Content is everything after the blank line, sized from the original index and
                // count, so it may be empty.
                idx = next + 1;
                cnt = count - (idx - index);

                this.Content = new byte[cnt];
                Array.Copy(data, idx, this.Content, 0, cnt);
            }
            catch (Exception ex)
            {
                var log = MainForm.GetLog();

                if (log != null)
                {
                    log.Log(LogLevel.Verbose, string.Format("Error Processing HTTPResponse: {0}  [{1},{2},{3},{4}]", ex.Message, index, count, challangedUri, requestMethod), data);
                }
                // Rethrows with the original stack, so callers still see the failure after it has
                // been logged.
                throw;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Rebuilds only the status line and the headers, each ending in CRLF; no blank line or
            // content is written.
            sb.AppendFormat("{0} {1} {2}\r\n", HeaderVersion, ResponseCodeText, ResponseMessage);
            if (Headers != null)
            {
                foreach (var header in Headers)
                {
                    sb.AppendFormat("{0}\r\n", header);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the first header whose name matches ignoring case, or null.
        /// </summary>
        public HttpHeader FindHeader(string name)
        {
            if (Headers == null || Headers.Count == 0)
                return null;

            for (int i = 0; i < Headers.Count; i++)
            {
                if (string.Compare(name, Headers[i].Name, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return Headers[i];
            }
            return null;
        }

        /// <summary>
        /// Returns null rather than an empty array when no header matches.
        /// </summary>
        public HttpHeader[] FindHeaders(string name)
        {
            if (Headers == null || Headers.Count == 0)
                return null;

            List<HttpHeader> list = new List<HttpHeader>();
            for (int i = 0; i < Headers.Count; i++)
            {
                if (string.Compare(name, Headers[i].Name, StringComparison.InvariantCultureIgnoreCase) == 0)
                    list.Add(Headers[i]);
            }

            if (list.Count == 0)
                return null;

            return list.ToArray();
        }

        public bool CloseAccordingToHeader
        {
            get
            {
                var h = FindHeader("Connection");
                // Only the first Connection header counts, and its whole value must equal "close"
                // ignoring case.
                return h != null && string.Compare(h.Value, "close", StringComparison.InvariantCultureIgnoreCase) == 0;
            }
        }
    }
}
