/*
 * Carries the incoming HttpListenerRequest to OnRequested handlers, which run before the response
 * is set.
 */
using System;
using System.Net;

namespace Velrano.CommonUtilities.Net
{
    public class HttpRequestedEventArgs : EventArgs
    {
        public HttpRequestedEventArgs(HttpListenerRequest request)
        {
            this.Request = request;
        }

        public HttpListenerRequest Request { get; }
    }
}
