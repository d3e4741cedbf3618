/*
 * Web client whose requests use a timeout set in seconds.
 */
using System;
using System.Net;

namespace Seven.Utils
{
    public class MyWebClient : WebClient
    {
        public int Timeout = 100;
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            // WebRequest.Timeout expects milliseconds.
            w.Timeout = Timeout * 1000;
            return w;
        }
    }
}
