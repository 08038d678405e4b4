/*
 * Posts a UTF-8 XML request to a URL built from its parts and reads the whole answer back as one
 * string. The overload without a timeout passes -1, which the longer overload takes as "keep the
 * request's default".
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace NorviVo
{
    /// <summary>
    /// Sends one EBICS message by HTTP(S) POST and returns the bank's answer. An HTTP error
    /// status throws (WebException).
    /// </summary>
    class ClassHttp
    {
        public void Post(string protocol, string dns, int port, string path, string request, out string response)
        {
            Post(protocol, dns, port, path, request, out response, -1);
        }

        /// <summary>
        /// millisecondsTimeout -1 keeps the default timeout.
        /// </summary>
        public void Post(string protocol, string dns, int port, string path, string request, out string response, int millisecondsTimeout)
        {
            string url = string.Format("{0}://{1}:{2}/{3}", protocol, dns, port, path.TrimStart('/'));

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml; charset=UTF-8";
            if (millisecondsTimeout != -1)
            {
                webRequest.Timeout = millisecondsTimeout;
            }

            // No byte order mark is written, and ContentLength must equal this byte count before
            // the request stream is opened.
            byte[] body = new UTF8Encoding(false).GetBytes(request);
            webRequest.ContentLength = body.Length;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            using (StreamReader reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
            {
                // The answer is decoded as UTF-8 whatever charset the response names.
                response = reader.ReadToEnd();
            }
        }
    }
}
