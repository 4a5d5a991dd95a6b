// Stand-in for the product's web API (app-api/v2), so that runs and tests talk to this machine
// instead of the real service. It is not that service: it offers the version it is given, holds
// the messages it is given, keeps the error reports it receives, and refuses every licence and
// sign-in request. Point the program at it with FENVARO_SERVICE_ADDRESS=<BaseAddress>.
using AppAndSiteShared.ApiV2;
using AppAndSiteShared.ApiV2.Updates;
using AppAndSiteShared.Installer;
using AppAndSiteShared.Messaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Version = AppAndSiteShared.Version;

namespace ProductServer
{
	public sealed class Server : IDisposable
	{
		/// <summary>
		/// Where the offered installer is said to be; the program only accepts download addresses
		/// on this host. The stand-in never serves it.
		/// </summary>
		public const string DownloadAddressBase = "https://sitehost.example/download/";

		readonly HttpListener listener = new HttpListener();

		public string BaseAddress { get; }

		/// <summary>
		/// The version offered to older programs; null offers none.
		/// </summary>
		public Version OfferedVersion { get; set; }

		public List<ApplicationMessageInfo> Messages { get; } = new List<ApplicationMessageInfo>();

		/// <summary>
		/// Bodies of the error reports received, in order. Lock it to read while serving.
		/// </summary>
		public List<string> ErrorReports { get; } = new List<string>();

		public Server(int port)
		{
			BaseAddress = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(BaseAddress);
			listener.Start();
			Task.Run(Serve);
		}

		public static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		async Task Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext c;
				try { c = await listener.GetContextAsync(); }
				catch { return; }
				try { Answer(c); }
				catch { c.Response.StatusCode = 500; }
				finally { c.Response.Close(); }
			}
		}

		void Answer(HttpListenerContext c)
		{
			switch (c.Request.Url.AbsolutePath)
			{
				case "/" + APIPaths.getUpdateInfo_relative:
					UpdateInfo(c);
					break;
				case "/" + APIPaths.getMessages_relative_lite:
					Write(c, HttpStatusCode.OK, Encoding.UTF8.GetBytes(ApplicationMessageInfo.SerialiseToXML(Messages)));
					break;
				case "/" + APIPaths.reportError_relative:
					using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
					{
						string report = r.ReadToEnd();
						lock (ErrorReports) ErrorReports.Add(report);
					}
					c.Response.StatusCode = (int)HttpStatusCode.OK;
					break;
				// A licence server's routes: always refused.
				case "/" + APIPaths.activateApp_relative:
					Write(c, HttpStatusCode.Forbidden, Encoding.UTF8.GetBytes(((int)ActivationResponse.ServiceUnavailable).ToString()));
					break;
				case "/" + APIPaths.getSessionToken_relative:
					c.Response.StatusCode = (int)HttpStatusCode.Forbidden;
					break;
				case "/" + APIPaths.pingSession_relative:
				case "/" + APIPaths.endSession_relative:
					c.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
					break;
				default:
					c.Response.StatusCode = (int)HttpStatusCode.NotFound;
					break;
			}
		}

		/// <summary>
		/// Offers OfferedVersion, in the asking program's edition, when it is newer than the
		/// version in the request's header.
		/// </summary>
		void UpdateInfo(HttpListenerContext c)
		{
			if (!Version.TryParse(c.Request.Headers[Constants.HeaderID_GetPritezoInfo_PritezoVersion], out Version running))
			{
				c.Response.StatusCode = (int)HttpStatusCode.BadRequest;
				return;
			}
			Version offered = OfferedVersion;
			UpdateRequestResponse response = offered != null && offered.CompareTo_IgnorePro(running) > 0
				? new UpdateRequestResponse(DownloadAddressBase + NamingConventions.GetInstallationFileName(
					new Version(offered.major, offered.minor, running.isPro, offered.build)))
				: UpdateRequestResponse.NoUpdateAvailable;
			using (var ms = new MemoryStream())
			{
				response.Serialise(ms);
				Write(c, HttpStatusCode.OK, ms.ToArray());
			}
		}

		static void Write(HttpListenerContext c, HttpStatusCode status, byte[] body)
		{
			c.Response.StatusCode = (int)status;
			c.Response.ContentLength64 = body.Length;
			c.Response.OutputStream.Write(body, 0, body.Length);
		}

		public void Dispose() => listener.Close();
	}
}
