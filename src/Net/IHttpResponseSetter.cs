/*
 * Declares an asynchronous step that fills an HttpListenerResponse, passed by ref, from a request
 * and the given URI prefixes.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Velrano.CommonUtilities.Net
{
    public interface IHttpResponseSetter
    {
        Task SetResponse(Uri[] prefixes, HttpListenerRequest request, ref HttpListenerResponse response, CancellationToken token = default);
    }
}
