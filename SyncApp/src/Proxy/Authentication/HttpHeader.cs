/*
 * Holds one HTTP header as a name and a value parsed from raw ASCII bytes. Both the public
 * constructor and Load split the byte range at its first colon through GetNameValue.
 */
using System;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SyncApp.Proxy.Authentication
{
    public class HttpHeader
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        internal HttpHeader(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public HttpHeader(byte [] data, int index, int count)
        {
            string name, value;
            GetNameValue(data, index, count, out name, out value);

            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Rejoins the name and value without a space, giving for example "Host:a".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1}", Name, Value);
        }

        #region Static Methods

        /// <summary>
        /// The colon is searched for only within [index, index+count). The name keeps its bytes
        /// exactly while the value is trimmed, so "Host: a " yields "Host" and "a".
        /// </summary>
        protected static void GetNameValue(byte[] data, int index, int count, out string name, out string value)
        {
            int colonIdx = HttpUtil.FindIndexOf(':', data, index, count);

            name = Encoding.ASCII.GetString(data, index, colonIdx - index);
            value = Encoding.ASCII.GetString(data, colonIdx + 1, count - (colonIdx - index + 1)).Trim();
        }

        public static HttpHeader Load(byte [] data, int index, int count)
        {
            string name, value;
            GetNameValue(data, index, count, out name, out value);

            return new HttpHeader(name, value);
        }

        #endregion
    }
}
