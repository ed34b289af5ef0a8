/*
 * Wraps HttpClient posting and two System.IO.Path calls in plain classes that forward each call
 * unchanged.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dalmevel.Utilities.System_Dependency
{
    /// <summary>
    /// A thin wrapper of HttpClient.
    /// </summary>
    public class HttpClientWrapper : IDisposable
    {
        private readonly HttpClient httpClient;

        public HttpClientWrapper(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content)
        {
            // Returns the task without awaiting it; the caller awaits the response.
            return httpClient.PostAsync(requestUri, content);
        }

        /// <summary>
        /// The wrapper owns the HttpClient it was given: disposing the wrapper disposes that
        /// client, so the client must not be used elsewhere afterwards.
        /// </summary>
        public void Dispose()
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// A thin wrapper of System.IO.Path.
    /// </summary>
    public class PathWrapper
    {
        public string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public string GetFileNameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }
    }
}
