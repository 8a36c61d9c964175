/*
 * Declares a hook that builds reply bytes for a command from a remote endpoint.
 */
using System.Net;

namespace Velrano.CommonUtilities.Net.Socket
{
    public interface ISocketResponseMaker
    {
        /// <summary>
        /// Returns whether a reply was made and sets it in response.
        /// </summary>
        bool MakeResponse(EndPoint remoteEndPoint, byte[] command, out byte[] response);
    }
}
