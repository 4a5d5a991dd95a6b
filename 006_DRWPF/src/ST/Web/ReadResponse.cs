/*
 * Copies an HttpResponseMessage's status code, reason phrase and body text into a plain object;
 * content stays null when the response has no Content.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ST.Web
{
    public class ReadResponse
    {
        public HttpStatusCode statusCode;
        public string reasonPhrase;
        public string content;

        /// <summary>
        /// Blocks the calling thread on the async version, so any exception from reading the body
        /// arrives wrapped in an AggregateException.
        /// </summary>
        public static ReadResponse FromHttpResponse(HttpResponseMessage resp)
        {
            Task<ReadResponse> t = FromHttpResponseAsync(resp);
            t.Wait();
            return t.Result;
        }

        public static async Task<ReadResponse> FromHttpResponseAsync(HttpResponseMessage resp)
        {
            //extract the content
            var output = new ReadResponse()
            {
                statusCode = resp.StatusCode,
                reasonPhrase = resp.ReasonPhrase,
            };

            if (resp.Content != null)
                output.content = await resp.Content.ReadAsStringAsync();

            return output;
        }
    }
}
