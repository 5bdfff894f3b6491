using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BrilaLix.renviNo.Common.HTTP
{
    /// <summary>
    /// Plain HTTP calls to the cloud and to the local programs. Get and Post return the response
    /// text; Post sends its data form-encoded. gzip asks for (and unpacks) a gzip response. vmName,
    /// the VM a call is for, is not sent: no receiver asks for it. A failed call throws.
    /// </summary>
    public static class Client
    {
        public const int DefaultTimeout = 60000;

        public static string Get(string url, Dictionary<string, string> headers, bool gzip, string vmName)
        {
            return Get(url, headers, gzip, DefaultTimeout, vmName);
        }

        public static string Get(string url, Dictionary<string, string> headers, bool gzip, int timeout, string vmName)
        {
            Logger.Info("HTTP GET {0}", url);
            HttpWebRequest request = CreateRequest(url, "GET", headers, gzip, timeout);
            return ReadResponse(request);
        }

        public static string Post(string url, Dictionary<string, string> data, Dictionary<string, string> headers, bool gzip, string vmName)
        {
            return Post(url, data, headers, gzip, DefaultTimeout, vmName);
        }

        public static string Post(string url, Dictionary<string, string> data, Dictionary<string, string> headers, bool gzip, int timeout, string vmName)
        {
            Logger.Info("HTTP POST {0}", url);
            HttpWebRequest request = CreateRequest(url, "POST", headers, gzip, timeout);
            StringBuilder body = new StringBuilder();
            if (data != null)
            {
                foreach (KeyValuePair<string, string> pair in data)
                {
                    if (body.Length > 0)
                    {
                        body.Append('&');
                    }
                    body.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value ?? ""));
                }
            }
            request.ContentType = "application/x-www-form-urlencoded";
            WriteBody(request, Encoding.UTF8.GetBytes(body.ToString()));
            return ReadResponse(request);
        }

        /// <summary>
        /// Posts data and the file at filePath as one multipart/form-data request, the file as the
        /// part "file" with the given content type.
        /// </summary>
        public static string HTTPGaeFileUploader(string url, Dictionary<string, string> data, Dictionary<string, string> headers,
            string filePath, string contentType, bool gzip, string vmName)
        {
            Logger.Info("HTTP upload of {0} to {1}", filePath, url);
            HttpWebRequest request = CreateRequest(url, "POST", headers, gzip, DefaultTimeout);
            string boundary = "----------" + Guid.NewGuid().ToString("N");
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            using (MemoryStream body = new MemoryStream())
            {
                if (data != null)
                {
                    foreach (KeyValuePair<string, string> pair in data)
                    {
                        WriteText(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, pair.Key, pair.Value));
                    }
                }
                WriteText(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n",
                    boundary, Path.GetFileName(filePath), contentType));
                byte[] file = File.ReadAllBytes(filePath);
                body.Write(file, 0, file.Length);
                WriteText(body, string.Format("\r\n--{0}--\r\n", boundary));
                WriteBody(request, body.ToArray());
            }
            return ReadResponse(request);
        }

        private static HttpWebRequest CreateRequest(string url, string method, Dictionary<string, string> headers, bool gzip, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> pair in headers)
                {
                    request.Headers[pair.Key] = pair.Value;
                }
            }
            if (gzip)
            {
                request.AutomaticDecompression = DecompressionMethods.GZip;
            }
            return request;
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteBody(HttpWebRequest request, byte[] body)
        {
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
