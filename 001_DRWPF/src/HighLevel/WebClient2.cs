using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Timers;

namespace DRWPF.HighLevel
{
		/// <summary>A subclass of System.Net.WebClient to add a timeout feature.</summary>
	internal class WebClient2 : WebClient, IDisposable
	{
		private static object AnyDownloadHasOccured_LockObj = new object();
		private static bool _anyDownloadHasOccured = false;
		/// <summary>
		/// The flag is static and shared by every instance and thread, so reads and writes go
		/// through one lock.
		/// </summary>
		public static bool AnyDownloadHasOccured { get { bool hold; lock (AnyDownloadHasOccured_LockObj) hold = _anyDownloadHasOccured; return hold; } set { lock (AnyDownloadHasOccured_LockObj) _anyDownloadHasOccured = value; } }
		
				/// <summary>Initializes a new instance of the WebClient2 class.</summary>
				/// <param name="timeout">The interval (in milleseconds) to wait for an operation to complete before the WebClient2 object simply returns null.</param>
		public WebClient2(int timeout) { _timeout = timeout; }
				/// <summary>Initializes a new instance of the WebClient2 class.</summary>
		public WebClient2() { }

		public bool InProgress { get; private set; }
		#region Timeout
		private Timer t;
		private int _timeout = 30000;
		/// <summary>Gets or sets the interval (in milleseconds) to wait for a download operation until it requests cancellation. Default is 30000, thirty seconds.</summary>
		public int Timeout { get { return _timeout; } set { _timeout = value; } }
		#endregion


		private void Prep(Action callback)
		{
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += (a, e) =>
				{
					OpenReadAsync_Sub(new Uri(ST.WCF.WebAddresses.Addr_Ping));
				};
			bw.RunWorkerCompleted += (a, e) =>
				{
					bw.Dispose();
					if (callback != null) callback();
				};
			bw.RunWorkerAsync();
		}
		public void OpenReadAsync(Uri address)
		{
			// Until some download has finished, a separate throwaway client first fetches the ping
			// address, and only then does this client start the real request. The flag is set in
			// OnOpenReadCompleted, so several calls made before the first completion will each
			// ping.
			if (AnyDownloadHasOccured) OpenReadAsync_Sub(address); else new WebClient2().Prep(() => OpenReadAsync_Sub(address));
		}
		private void OpenReadAsync_Sub(Uri address)
		{
			InProgress = true;
			base.OpenReadAsync(address);
			if (t != null) t.Dispose();
			// A fresh timer is created per call, replacing any previous one. The first tick
			// cancels the request if it is still running, and a later tick after completion
			// disposes the timer. A 30000 ms timeout gives a 30-second window.
			t = new System.Timers.Timer(_timeout);
			t.Elapsed += new ElapsedEventHandler(t_Elapsed);
			t.Start();
		}


		private void t_Elapsed(object sender, ElapsedEventArgs e)
		{
			// InProgress is cleared in OnOpenReadCompleted, so this check tells a stalled download
			// from a finished one.
			if (InProgress)
				CancelAsync();
			else
				t.Dispose();
		}
		#region System.Net.WebClient additions
			/// <summary>Interrupts the background request (when InProgress is true) and then triggers the base's OpenReadCompleted event. (Sets the InProgress property to false.)</summary>
			/// <param name="e">Details of the completed OpenRead operation.</param>
		protected override void OnOpenReadCompleted(OpenReadCompletedEventArgs e)
		{
			AnyDownloadHasOccured = true;
			// When AutoDispose is true the client is disposed right after raising the completed
			// event, so it can be used for only one request. Set it false to reuse the client.
			if (AutoDispose) using(this)   //WebClients only like to make one call
			{
				InProgress = false;
				base.OnOpenReadCompleted(e);
			}
			else
			{
				InProgress = false;
				base.OnOpenReadCompleted(e);
			}
		}
		 public bool AutoDispose = true;
		#endregion  


		#region Custom methods (GetWebRequest, Post, PreparePostString)
			/// <summary>Prepares a WebRequest with this object's Timeout taken into account.</summary>
			/// <param name="address">The URI to request from.</param>
		protected override WebRequest GetWebRequest(Uri address)
		{
			HttpWebRequest hold = (HttpWebRequest)base.GetWebRequest(address);
			// The synchronous request timeout uses the same value as the async timer. This cast
			// assumes an HTTP or HTTPS address.
			hold.Timeout = _timeout;
			return hold;
		} 
		
			/// <summary>Sends a POST to the given url and returns the response as a String.</summary>
			/// <param name="url">The URL to send the POST request to.</param>
			/// <param name="toPost">The parameters to POST.</param>
		public string Post(string url, Dictionary<string, string> toPost)
		{
			string parameters = PreparePostString(toPost);
			this.Headers["Content-Type"] = "application/x-www-form-urlencoded";

			//Create our request and set it up appropriately.
			WebRequest request = this.GetWebRequest(new Uri(url));
			request.Method = "POST";

			// Body bytes are ASCII; PreparePostString has already percent-encoded any other character.
			byte[] data = ASCIIEncoding.ASCII.GetBytes(parameters);
			//Obviously we're going to write to the request, and we can write to it through the Stream given object by the GetRequestStream method.
			request.GetRequestStream().Write(data, 0, data.Length);

			//Now we can retrieve our response.
			HttpWebResponse result = request.GetResponse() as HttpWebResponse;

			//We want to read the returning HTML, so create a StreamReader that gets the result of HttpWebResponse.
			string value;
			using (var sr = new StreamReader(result.GetResponseStream()))
			{
				//Now that the StreamReader is open we can assign the value of reading all of the contents of the HTML.
				value = sr.ReadToEnd();
			}

			return value;
		}

			/// <summary>Formats parameters as a standard encoded for transmission in the body of a POST, example: p1=v1&amp;p2=v2&amp;p3=v3</summary>
			/// <param name="toPost">The dictionary that represents the parameters.</param>
		public static string PreparePostString( Dictionary<string, string> toPost)
		{
			StringBuilder post = new StringBuilder();
			bool first = false;
			//First we need to build a string containing our parameters.  The string will be set up in the following fashion:
			//x=y&ab=cd&js=12&...
			foreach (KeyValuePair<string, string> pair in toPost)
			{
				//Append out seperator.
				if (first)
				{
					post.Append('&');
				}
				else
				{
					first = true;
				}

				// Keys and values are URL-encoded, so an '&' or '=' inside them stays part of the
				// value. For { a:1, b:2 } the result is "a=1&b=2", and an empty dictionary gives "".
				post.Append(WebUtility.UrlEncode(pair.Key));
				post.Append("=");
				post.Append(WebUtility.UrlEncode(pair.Value));
			}

			return post.ToString();
		}

		#region ViewState
		private string ExtractViewState(string s)
		{
			string viewStateNameDelimiter = "__VIEWSTATE";
			string valueDelimiter = "value=\"";

			int viewStateNameDelimiterIndex = s.IndexOf(viewStateNameDelimiter);
			// The search for the value attribute starts at the __VIEWSTATE name, so it finds the
			// first value="..." after that name.
			int valueDelimiterIndex = s.IndexOf(valueDelimiter, viewStateNameDelimiterIndex);

			int viewStateValueStartIndex = valueDelimiterIndex + valueDelimiter.Length;
			int viewStateValueEndIndex = s.IndexOf("\"", viewStateValueStartIndex);

			string viewStateValue = s.Substring(viewStateValueStartIndex, viewStateValueEndIndex - viewStateValueStartIndex);

			return WebUtility.HtmlEncode(viewStateValue);
		}
		#endregion
		#endregion

		/// <summary>
		/// Disposes this client's timeout timer together with the base client.
		/// </summary>
		public void Dispose() { if (t != null) t.Dispose(); base.Dispose(); }
	}
}
