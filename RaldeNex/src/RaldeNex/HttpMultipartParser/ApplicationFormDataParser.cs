/*
 * Parses an application/x-www-form-urlencoded body into Parameters, using UTF-8 when no encoding
 * is given. The whole stream is first buffered into memory and decoded to one string. That string
 * is then split into pairs on '&' and each pair on its first '='. Names and values are
 * URL-decoded, with '+' becoming a space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace RaldeNex.HttpMultipartParser
{
    class ApplicationFormDataParser
    {
        private Encoding encoding;

        public ApplicationFormDataParser(Stream stream, Encoding encoding)
        {
            Parameters = new Dictionary<string, string>();
            this.encoding = (encoding == null) ? Encoding.UTF8 : encoding;
            string data = string.Empty;
            byte[] buffer = new byte[4096];
            int read;
            using (MemoryStream initData = new MemoryStream())
            {
                read = -1;
                // Reads until Read returns 0, so the stream is consumed to its end before parsing.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    initData.Write(buffer, 0, read);
                    initData.Flush();
                }

                data = this.encoding.GetString(initData.ToArray());
            }

            string[] pairs = data.Split('&');
            string[] itemArray;
            foreach (string item in pairs)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // Splitting at most twice keeps later '=' in the value: "a=b=c" gives a →
                    // "b=c", "flag" gives flag → "", and a repeated name keeps its last value.
                    itemArray = item.Split(new char[] { '=' }, 2);
                    Parameters[HttpUtility.UrlDecode(itemArray[0])] = itemArray.Length > 1 ? HttpUtility.UrlDecode(itemArray[1]) : string.Empty;
                }
            }
        }

        public Dictionary<string, string> Parameters { get; private set; }
    }
}
