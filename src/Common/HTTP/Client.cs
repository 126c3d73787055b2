/*
 * Sends a form-encoded POST with HttpWebRequest and returns the whole response body as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BrilaLix.hyperDroid.Common.HTTP
{
    public static class Client
    {
        /// <summary>
        /// Posts the data form-encoded and returns the response body. A failure throws. With gzip,
        /// a gzip-compressed response is accepted and decompressed.
        /// </summary>
        public static string Post(string url, Dictionary<string, string> data, Dictionary<string, string> headers, bool gzip, int timeout)
        {
            StringBuilder body = new StringBuilder();
            // Keys and values are percent-escaped and joined with '&', and a null value is sent
            // empty. For example, {a: "x y", b: null} becomes a=x%20y&b=.
            foreach (KeyValuePair<string, string> kvp in data)
            {
                if (body.Length > 0)
                {
                    body.Append('&');
                }
                body.Append(Uri.EscapeDataString(kvp.Key)).Append('=').Append(Uri.EscapeDataString(kvp.Value ?? ""));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // The timeout, in milliseconds, bounds both the wait for the response and each read or
            // write on the streams.
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            if (gzip)
            {
                request.AutomaticDecompression = DecompressionMethods.GZip;
            }
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> kvp in headers)
                {
                    // The indexer replaces any header of the same name rather than adding a second
                    // one.
                    request.Headers[kvp.Key] = kvp.Value;
                }
            }
            // ContentLength must be set before the request stream is opened.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            // GetResponse throws a WebException on an error status, so the caller sees a failure
            // instead of an error page's body.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
