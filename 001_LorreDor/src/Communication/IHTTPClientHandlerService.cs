/*
 * Supplies one HttpClientHandler through GetInsecureHandler, for building HTTP clients.
 */
using System.Net.Http;

namespace LorreDor.Communication
{
    public interface IHTTPClientHandlerService
    {
        HttpClientHandler GetInsecureHandler();
    }
}
