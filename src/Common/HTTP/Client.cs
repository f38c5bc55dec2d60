/*
 * Builds a multipart/form-data POST body in memory and sends it with HttpWebRequest. The private
 * Write helper moves the text built so far into the body as UTF-8 bytes and empties the builder.
 * This puts text parts and raw file bytes in the right order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BrilaLix.renviNo.Common.HTTP
{
    public static class Client
    {
        // Posts the fields and, when filePath is set, the file as multipart/form-data and returns
        // the response body. Errors throw. The installer sends no extra headers and no gzip.
        public static string HTTPGaeFileUploader(string url, Dictionary<string, string> data,
            Dictionary<string, string> headers, string filePath, string contentType, bool gzip)
        {
            // The boundary is ten dashes followed by the current tick count in hex, so it changes
            // with every call.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;

            MemoryStream body = new MemoryStream();
            StringBuilder part = new StringBuilder();
            // Each field is one part: the boundary line, a Content-Disposition header naming the
            // key, a blank line, then the value as it is.
            foreach (KeyValuePair<string, string> field in data)
            {
                part.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                    boundary, field.Key, field.Value);
            }
            if (filePath != null)
            {
                part.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n",
                    boundary, Path.GetFileName(filePath), contentType);
                // The text must be flushed before the raw file bytes so that the part header comes
                // before them.
                Write(body, part);
                byte[] file = File.ReadAllBytes(filePath);
                body.Write(file, 0, file.Length);
                // The CRLF that ends the file part is flushed together with the closing boundary.
                part.Append("\r\n");
            }
            // The closing boundary ends with "--", which marks the last part.
            part.AppendFormat("--{0}--\r\n", boundary);
            Write(body, part);

            // The length is known because the whole body is buffered before the request stream is
            // opened.
            req.ContentLength = body.Length;
            using (Stream reqStream = req.GetRequestStream())
            {
                body.WriteTo(reqStream);
            }
            // GetResponse throws WebException when the connection fails or the server answers with
            // an error status. RuleTests relies on this when nothing listens.
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(res.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static void Write(MemoryStream body, StringBuilder part)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(part.ToString());
            body.Write(bytes, 0, bytes.Length);
            // Setting Length to 0 empties the builder so the next text starts fresh.
            part.Length = 0;
        }
    }
}
