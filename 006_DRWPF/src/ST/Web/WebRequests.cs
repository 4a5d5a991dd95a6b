/*
 * Sends HTTP GET and POST requests through one shared HttpClient, with every public call holding a
 * single-slot semaphore. Because the client's default headers are shared, GetAsync saves them,
 * applies the caller's, and restores them before releasing. The _NotThreadsafe helpers expect the
 * caller to already hold the semaphore. Synchronous wrappers run the async versions on the thread
 * pool and block on the result.
 */
using System.Net;
using System.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ST.Web;

public static class WebRequests
{
	/// <summary>
	/// Count 1 lets one request run at a time. The semaphore is not reentrant, so code holding it
	/// must call only the _NotThreadsafe helpers, never a public method.
	/// </summary>
	static readonly SemaphoreSlim semaphore = new(1);

	/// <summary>
	/// A request not done within 30 seconds is cancelled by the client.
	/// </summary>
	private static readonly HttpClient httpClient = new HttpClient(new ServiceAddressHandler()) {Timeout = TimeSpan.FromSeconds(30)};

	/// <summary>
	/// The one setting that points the service at another machine, e.g. http://127.0.0.1:5123/ for
	/// the stand-in product server. Unset, requests go to the addresses the callers give.
	/// </summary>
	public const string ServiceAddressVariable = "FENVARO_SERVICE_ADDRESS";

	/// <summary>
	/// Every request of the shared client passes here: with the setting present, its scheme, host
	/// and port replace the request's, keeping the path and query.
	/// </summary>
	private sealed class ServiceAddressHandler : DelegatingHandler
	{
		public ServiceAddressHandler() : base(new HttpClientHandler()) { }

		/// <summary>
		/// The variable is read on every send, so setting or clearing it takes effect without
		/// rebuilding the client. A value that is not an absolute URI throws from the Uri
		/// constructor and fails the request.
		/// </summary>
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var setting = Environment.GetEnvironmentVariable(ServiceAddressVariable);
			if (!string.IsNullOrEmpty(setting))
			{
				var service = new Uri(setting);
				request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = service.Scheme, Host = service.Host, Port = service.Port }.Uri;
			}
			return base.SendAsync(request, cancellationToken);
		}
	}

	//NOT SURE THIS IS A GOOD IDEA...

	/// <exception cref="HttpRequestException">{"An error occurred while sending the request."}  System.Exception {System.Net.Http.HttpRequestException}</exception>
	public static HttpResponseMessage Post(string address, byte[] data)
	{
		// The slot is taken here before the Task.Run, so the inner helper must not take it again.
		semaphore.Wait();
		try
		{
			var t = Task.Run(() => PostAsync_NotThreadsafe(address, data));
			t.Wait();
			return t.Result;
		}
		finally
		{
			semaphore.Release();
		}
	}

	public static HttpResponseMessage Post(string address, string data, IEnumerable<KeyValuePair<string, string>>? headers = null)
	{
		// No semaphore here; PostAsync takes it inside the pool task.
		var t = Task.Run(() => PostAsync(address, data, headers));
		t.Wait();
		return t.Result;
	}

	public static async Task<HttpResponseMessage> PostAsync(string address, string data,
		IEnumerable<KeyValuePair<string, string>>? headers = null)
	{
		await semaphore.WaitAsync();
		try
		{
			using var sc = new StringContent(data);
			if (headers != null)
				foreach (var d in headers)
					sc.Headers.Add(d.Key, d.Value);
			// Headers were added to this content only, so nothing leaks onto the shared client.
			return await httpClient.PostAsync(address, sc);
		}
		finally
		{
			semaphore.Release();
		}
	}
	//OBSOLETE: This doesn't give you a chance to handle the response without blocking the semaphore
	public static async Task<ReadResponse> GetAsync(string address,
		IEnumerable<KeyValuePair<string, string>>? headers = null) =>
		await GetAsync(address, client =>
		{
			if (headers != null)
				SwapHeaders(headers);
		});
	//OBSOLETE: This doesn't give you a chance to handle the response without blocking the semaphore
	public static async Task<ReadResponse> GetAsync(string address,
		Action<HttpClient> setHeaders)
	{
		ReadResponse r = null!;
		// The callback reads the body while the semaphore is still held and the response is not
		// yet disposed.
		await GetAsync(address, setHeaders, async resp => r = await ReadResponse.FromHttpResponseAsync(resp));
		return r;
	}

	public static async Task<HttpStatusCode> GetAsync(string address, Action<HttpClient> setHeaders,
		Func<HttpResponseMessage, Task> callback) => await GetAsync(address, setHeaders, async resp =>
	{
		await callback(resp);
		return resp.StatusCode;
	});

	public static async Task<T> GetAsync<T>(string address, Action<HttpClient> setHeaders,
		Func<HttpResponseMessage, Task<T>> callback)
	{
		KeyValuePair<string, IEnumerable<string>>[]? originalHeaders = null;
		
		await semaphore.WaitAsync();
		try
		{
			// The snapshot is taken inside the lock, so it cannot hold another caller's temporary
			// headers.
			originalHeaders = httpClient.DefaultRequestHeaders?.ToArray();

			setHeaders(httpClient);
			// The response is disposed when this method returns, so callback must finish reading
			// before then.
			using var response = await httpClient.GetAsync(address);
			return await callback(response);
		}
		finally
		{
			// Runs even when the request or callback throws; a null snapshot leaves the default
			// headers empty.
			SwapHeaders(originalHeaders);
			semaphore.Release();
		}
	}

	private static void SwapHeaders(IEnumerable<KeyValuePair<string, IEnumerable<string>>>? originalHeaders)
	{
		// Clear then re-add replaces the whole set, not just the keys being added.
		httpClient.DefaultRequestHeaders.Clear();
		if (originalHeaders != null)
			foreach (var h in originalHeaders)
				httpClient.DefaultRequestHeaders.Add(h.Key, h.Value);
	}
	private static void SwapHeaders(IEnumerable<KeyValuePair<string, string>>? originalHeaders)
	{
		httpClient.DefaultRequestHeaders.Clear();
		if (originalHeaders != null)
			foreach (var h in originalHeaders)
				httpClient.DefaultRequestHeaders.Add(h.Key, h.Value);
	}

	public static async Task<ReadResponse> PostAsync(string address, Dictionary<string, string> data)
	{
		await semaphore.WaitAsync();
		try
		{
			// Example: {a: 1, b: 2} gives "a=1&b=2". The body goes out as plain string content,
			// not form-encoded content.
			var s = PreparePostString(data);
			using var response = await PostAsync_NotThreadsafe(address, s);
			return await ReadResponse.FromHttpResponseAsync(response);
		}
		finally
		{
			semaphore.Release();
		}
	}

	/// <summary>
	/// Pairs join in the dictionary's enumeration order, keys and values appended as they are; an
	/// empty dictionary gives an empty string.
	/// </summary>
	public static string PreparePostString(Dictionary<string, string> toPost)
	{
		var sb = new StringBuilder();
		var first = true;
		foreach (var kv in toPost)
		{
			if (first)
			{
				first = false;
			}
			else
				sb.Append('&');

			sb.Append(kv.Key);
			sb.Append("=");
			sb.Append(kv.Value);
		}

		return sb.ToString();
	}

	public static async Task<HttpResponseMessage> PostAsync(string address, byte[] data)
	{
		await semaphore.WaitAsync();
		try
		{
			return await PostAsync_NotThreadsafe(address, data);
		}
		finally
		{
			semaphore.Release();
		}
	}

	/// <summary>
	/// Caller must hold the semaphore.
	/// </summary>
	private static async Task<HttpResponseMessage> PostAsync_NotThreadsafe(string address, byte[] data)
	{
		using var byteContent = new ByteArrayContent(data);
		// Set on the content, so it applies to this request alone.
		byteContent.Headers.Add("content-type", "application/octet-stream");
		return await httpClient.PostAsync(address, byteContent);
	}

	public static async Task<HttpResponseMessage> UploadDataAsync(string address, string data)
	{
		await semaphore.WaitAsync();
		try
		{
			return await PostAsync_NotThreadsafe(address, data);
		}
		finally
		{
			semaphore.Release();
		}
	}

	/// <summary>
	/// Caller must hold the semaphore; StringContent supplies its own default content type.
	/// </summary>
	static async Task<HttpResponseMessage> PostAsync_NotThreadsafe(string address, string data)
	{
		using var sc = new StringContent(data);
		return await httpClient.PostAsync(address, sc);
	}

	public static ReadResponse UploadDataReadResponse(string address, string data)
	{
		var t = Task.Run(() => UploadDataReadResponseAsync(address, data));
		t.Wait();
		return t.Result;
	}

	public static ReadResponse UploadDataReadResponse(string address, byte[] data)
	{
		var t = Task.Run(() => PostReadResponseAsync(address, data));
		t.Wait();
		return t.Result;
	}

	public static async Task<ReadResponse> UploadDataReadResponseAsync(string address, string data)
	{
		await semaphore.WaitAsync();
		try
		{
			using var response = await PostAsync_NotThreadsafe(address, data);
			return await ReadResponse.FromHttpResponseAsync(response);
		}
		finally
		{
			semaphore.Release();
		}
	}

	public static async Task<ReadResponse> PostReadResponseAsync(string address, byte[] data)
	{
		await semaphore.WaitAsync();
		try
		{
			using var response = await PostAsync_NotThreadsafe(address, data);
			return await ReadResponse.FromHttpResponseAsync(response);
		}
		finally
		{
			semaphore.Release();
		}
	}

	public static async Task<ReadResponseBinary> PostReadResponseBinaryAsync(string address, byte[] data)
	{
		await semaphore.WaitAsync();
		try
		{
			using var response = await PostAsync_NotThreadsafe(address, data);
			return await ReadResponseBinary.FromHttpResponseAsync(response);
		}
		finally
		{
			semaphore.Release();
		}
	}

	/// <summary>
	/// The body is read before the response is disposed and the slot released, so the returned
	/// ReadResponse stands on its own.
	/// </summary>
	public static async Task<ReadResponse> OpenReadAsync(string address)
	{
		await semaphore.WaitAsync();
		try
		{
			using var response = await httpClient.GetAsync(address);
			return await ReadResponse.FromHttpResponseAsync(response);
		}
		finally
		{
			semaphore.Release();
		}
	}
}
