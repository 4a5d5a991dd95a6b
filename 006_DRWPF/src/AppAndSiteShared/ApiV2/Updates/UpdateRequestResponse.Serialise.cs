/*
 * Writes an update-check response to a stream as an Int32 hash length, a SHA-256 hash of the
 * payload and then the payload, and reads that layout back. The payload is a UInt32 response code
 * followed by either a length-prefixed UTF-16 URL or the attached Update's own serialisation.
 * Deserialise takes the hash, treats the rest of the stream as payload, checks the hash and then
 * hands the bytes to ToUpdateResp, which picks a result by code. The constructors enforce that a
 * manual code carries a URL accepted by IsValidURL and that the attached code is only built from
 * an Update.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;



namespace AppAndSiteShared.ApiV2.Updates {
	public readonly partial struct UpdateRequestResponse {
		/// <summary>
		/// UTF-16 is used both by the BinaryWriter/BinaryReader and for the URL bytes, so writer
		/// and reader must share this encoding.
		/// </summary>
		private static Encoding TextEncoding => Encoding.Unicode;

		/// <summary>
		/// Builds a fresh value through the private constructor on each access; no URL or Update is
		/// held.
		/// </summary>
		internal static UpdateRequestResponse NoUpdateAvailable => new UpdateRequestResponse(RequestResponseCode.NoUpdateAvailable, null);
		internal static UpdateRequestResponse AutomaticUpdateAvailableButNotAttached => new UpdateRequestResponse(RequestResponseCode.AutomaticDownload_NotAttached, null);

		public RequestResponseCode RequestResponse { get; }
		public Update U { get; }	// Shouldn't be given to users of the API
		public string ManualDownloadURL { get; }



		public UpdateRequestResponse(string manualDownloadURL)
			: this(RequestResponseCode.ManualDownload, manualDownloadURL) { }

		/// <summary>
		/// Rejects AutomaticDownload_Attached because that code is only valid together with an
		/// Update, which this constructor cannot take.
		/// </summary>
		private UpdateRequestResponse(RequestResponseCode resp, string manualDownloadURL = null) {
			if (resp == RequestResponseCode.AutomaticDownload_Attached) {
				throw new ArgumentException(nameof(resp));
			}
			// A blank URL is treated as absent: it fails for ManualDownload, while for the other
			// codes null passes IsValidURL.
			manualDownloadURL = string.IsNullOrWhiteSpace(manualDownloadURL) ? null : manualDownloadURL;
			if (manualDownloadURL == null && resp == RequestResponseCode.ManualDownload) {
				throw new ArgumentNullException(nameof(manualDownloadURL), "Null, empty, or whitespace");
			}
			if (!IsValidURL(manualDownloadURL)) {
				throw new ArgumentException("URL security risk");
			}
			this.U = null;
			this.RequestResponse = resp;
			this.ManualDownloadURL = string.IsNullOrWhiteSpace(manualDownloadURL) ? null : manualDownloadURL;
		}

		internal UpdateRequestResponse(Update u) {
			this.RequestResponse = RequestResponseCode.AutomaticDownload_Attached;
			this.U = u ?? throw new ArgumentNullException(nameof(u));
			this.ManualDownloadURL = null;
		}



		/// <summary>
		/// The hash is computed over the finished payload before anything is written. For example,
		/// NoUpdateAvailable gives 4 + 32 + 4 = 40 bytes: the length 32, the hash, and the code.
		/// </summary>
		internal void Serialise(Stream s) {
			var data = PreparePayload(this);
			var hash = CalculateHash(data);
			WriteToStream();


			byte[] PreparePayload(UpdateRequestResponse me) {
				byte[] data;
				using (var ms = new MemoryStream()) {
					// leaveOpen keeps ms usable after the writer is disposed, so the URL or Update
					// bytes can follow the code.
					using (var b = new BinaryWriter(ms, TextEncoding, true)) {
						b.Write((uint)me.RequestResponse);
					}
					// The URL takes precedence. With neither a URL nor an Update, as for
					// NoUpdateAvailable, the payload is just the 4-byte code.
					if (me.ManualDownloadURL != null) {
						me.SerialiseURL(ms);
					}
					else {
						me.U?.Serialise(ms);
					}
					data = ms.ToArray();
				}
				return data;
			}
			void WriteToStream() {
				// leaveOpen leaves the caller's stream open after writing.
				using (var b = new BinaryWriter(s, TextEncoding, true)) {
					b.Write(hash.Length);
					b.Write(hash);
					b.Write(data);
				}
			}
		}

		private void SerialiseURL(MemoryStream ms) {
			var manual = TextEncoding.GetBytes(this.ManualDownloadURL);
			ms.Write(BitConverter.GetBytes(manual.Length), 0, 4);
			ms.Write(manual, 0, manual.Length);
		}

		private static string DeserialiseURL(byte[] data, int offset) {
			var manLength = BitConverter.ToInt32(data, offset);
			return TextEncoding.GetString(data, offset + 4, manLength);
		}

		/// <summary>
		/// Only a 200 response is parsed. Any other status returns with both results null, so
		/// callers check the status first.
		/// </summary>
		internal async static Task<(HttpStatusCode, Update.DeserialiseResult?, UpdateRequestResponse?)> FromHttpMessage(HttpResponseMessage message) {
			Update.DeserialiseResult? deserResult;
			UpdateRequestResponse? parsedResp;
			if (message.StatusCode == HttpStatusCode.OK) {
				var resp = await message.Content.ReadAsStreamAsync();
				deserResult = UpdateRequestResponse.Deserialise(resp, out parsedResp);
			}
			else {
				deserResult = default(Update.DeserialiseResult?);
				parsedResp = default(UpdateRequestResponse?);
			}
			return (message.StatusCode, deserResult, parsedResp);
		}

		/// <summary>
		/// Any exception during reading or parsing reports Corrupted with a null response.
		/// </summary>
		internal static Update.DeserialiseResult Deserialise(Stream s, out UpdateRequestResponse? response) {
			try {
				byte[] payload;
				if (Extract(out payload))
					return ToUpdateResp(payload, out response);
				response = null;
				return Update.DeserialiseResult.Corrupted;
			}
			catch {
				response = null;
				return Update.DeserialiseResult.Corrupted;
			}

			bool Extract(out byte[] dat) {
				using (var brRead = new BinaryReader(s, TextEncoding, true)) {
					var hashLength = brRead.ReadInt32();
					var hash = brRead.ReadBytes(hashLength);

					// The payload is everything from after the hash to the end, so the stream must
					// report Length.
					var endPosn = s.Length;
					var cLen = endPosn - s.Position;
					// An empty remainder, or one too long for a byte array, is rejected before
					// reading.
					if (cLen <= 0 || cLen > int.MaxValue) {
						dat = null;
						return false;
					}

					dat = brRead.ReadBytes((int)cLen);
					// Any difference in bytes or in hash length makes this false, which gives
					// Corrupted.
					return CalculateHash(dat).SequenceEqual(hash);
				}
			}
		}

		internal static Update.DeserialiseResult ToUpdateResp(byte[] dat, out UpdateRequestResponse? resp) {
			// Fewer than 4 bytes cannot hold the response code.
			if (dat.Length < 4) {
				resp = null;
				return Update.DeserialiseResult.Corrupted;
			}
			var respType = (RequestResponseCode)BitConverter.ToUInt32(dat, 0);
			switch (respType) {
				case RequestResponseCode.NoUpdateAvailable:
					resp = NoUpdateAvailable;
					return Update.DeserialiseResult.Success;
				case RequestResponseCode.ManualDownload:
					var manualUrl = DeserialiseURL(dat, 4);
					// The URL must begin with this prefix, otherwise UnexpectedError. The
					// constructor then also applies IsValidURL.
					if (!manualUrl.StartsWith("https://sitehost.example")) {
						resp = null;
						return Update.DeserialiseResult.UnexpectedError;
					}
					resp = new UpdateRequestResponse(manualUrl);
					return Update.DeserialiseResult.Success;
				case RequestResponseCode.AutomaticDownload_NotAttached:
					resp = AutomaticUpdateAvailableButNotAttached;
					return Update.DeserialiseResult.Success;
				case RequestResponseCode.AutomaticDownload_Attached:
					// The Update is read from after the 4-byte code, and its result is passed
					// through unchanged.
					var success = Update.Deserialise(dat, 4, out var update);
					resp = success == Update.DeserialiseResult.Success ? new UpdateRequestResponse(update) : null;
					return success;
				// An unrecognised code is reported as VersionTooAdvanced rather than Corrupted.
				default:
					resp = null;
					return Update.DeserialiseResult.VersionTooAdvanced;
			}
		}


		/// <summary>
		/// Creates a new SHA256 instance per call and returns a 32-byte digest.
		/// </summary>
		private static byte[] CalculateHash(byte[] bytes)
			=> SHA256.Create().ComputeHash(bytes);
	}

	readonly partial struct UpdateRequestResponse {
		/// <summary>
		/// Replaces an attached Update with the not-attached code. Responses without U are returned
		/// as they are.
		/// </summary>
		internal UpdateRequestResponse WithoutAttachedDownload() {
			if (this.U == null) {
				return this;
			}
			return new UpdateRequestResponse(RequestResponseCode.AutomaticDownload_NotAttached, null);
		}

		internal static bool IsValidURL(string manualDownloadURL) {
			if (manualDownloadURL == null) {
				return true;
			}
			if (!manualDownloadURL.StartsWith("https://")) {
				return false;
			}
			try {
				var u = new Uri(manualDownloadURL);
				if (u.Host.Equals("sitehost.example")) {
					return true;
				}
				var sections = u.Host.Split(new char[] { '.' });
				if (sections.Length < 3) {
					return false;
				}
				return (sections[sections.Length - 2] + "." + sections[sections.Length - 1]).Equals("sitehost.example");
			}
			catch (UriFormatException) {
				return false;
			}
		}
	}
}
