/*
 * Captures an HTTP response's status, reason and body bytes into a plain object that stays usable
 * after the response is disposed.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ST.Web;

public class ReadResponseBinary
{
	public HttpStatusCode statusCode;
	public string? reasonPhrase;
	public byte[]? content;

	/// <summary>
	/// Blocks the caller until the body is read; a failure comes out wrapped in an
	/// AggregateException from Wait.
	/// </summary>
	public static ReadResponseBinary FromHttpResponse(HttpResponseMessage resp)
	{
		var result = FromHttpResponseAsync(resp);
		result.Wait();
		return result.Result;
	}

	public static async Task<ReadResponseBinary> FromHttpResponseAsync(HttpResponseMessage resp)
	{
		var result = new ReadResponseBinary {statusCode = resp.StatusCode, reasonPhrase = resp.ReasonPhrase};
		// With no content object, content stays null rather than an empty array.
		if (resp.Content != null)
			result.content = await resp.Content.ReadAsByteArrayAsync();
		return result;
	}
}
