/*
 * Extends WebClient so that every request it builds gets a configurable timeout, 15000 ms by
 * default. The GetWebRequest override applies that timeout, and Post builds its own request
 * through the same override. Post sends a form-encoded body and returns the whole response body as
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

namespace Launcher
{
    class WebClient2 : WebClient
    {
        public Boolean InProgress { get; private set; }

        private int _timeout = 15000;
        public int Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
            }
        }
        public WebClient2(int timeout)
        {
            this._timeout = timeout;
        }

        public WebClient2()
        {

        }

        /// <summary>
        /// The base request is cast to HttpWebRequest to set its Timeout, which is in milliseconds.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = (HttpWebRequest) base.GetWebRequest(address);
            result.Timeout = this._timeout;

            return result;
        }


        public byte[] Post(string url, string preparedPost)
        {
            // Setting the header on the shared collection makes it persist for later requests
            // made with the same client.
            Headers["Content-Type"] = "application/x-www-form-urlencoded";
            var req = GetWebRequest(new Uri(url));
            req.Method = "POST";
            var ASCIIEncoder = Encoding.ASCII;
            // The body is encoded as ASCII, so it must already be URL-encoded text.
            byte[] preparedPostData = ASCIIEncoder.GetBytes(preparedPost);
            req.GetRequestStream().Write(preparedPostData, 0, preparedPostData.Length);

            using (HttpWebResponse response = req.GetResponse() as HttpWebResponse)
            {
                using (var stream = response.GetResponseStream())
                {

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The response is buffered in memory and copied out, so the whole body is
                        // held at once before it is returned.
                        stream.CopyTo(ms);
                        ms.Position = 0;

                        var resultData = new byte[ms.Length];
                        ms.Read(resultData, 0, resultData.Length);
                        return resultData;
                    }
                }
            }
        }
    }
}
