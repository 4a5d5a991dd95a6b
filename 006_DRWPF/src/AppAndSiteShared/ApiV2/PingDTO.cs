/*
 * Defines the JSON ping payloads and builds the HTTP request that sends the pro ping. The lite
 * payload carries a product key and a check derived from it; the pro payload adds an application
 * id and a version, and its check also mixes in hashes of the username and password, which travel
 * in a Basic authorization header rather than in the body. Rest fills in the check when asked,
 * serialises the payload with DataContractJsonSerializer and attaches it to a request of the given
 * method aimed at the pro ping endpoint.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;


namespace AppAndSiteShared.ApiV2
{
	[DataContract]
	public class PingDTO
	{
		[System.ComponentModel.DataAnnotations.Required]
		[DataMember(IsRequired=true, Name = "productKey")]
		public Guid ProductKey { get; set; }
		
		[System.ComponentModel.DataAnnotations.Required]
		[DataMember(IsRequired = true, Name = "check")]
		public int BotCheck { get; set; }

		/// <summary>
		/// Depends only on ProductKey, so PassesBotCheck_LiteOnly needs no credentials.
		/// </summary>
		public virtual int CalculateBotCheck() => Hashing.GetHashCode_Stable(ProductKey) ^ -1938249687;
		public virtual bool PassesBotCheck_LiteOnly() => BotCheck == CalculateBotCheck();

	}

	[DataContract]
	public class PingDTO_Pro : PingDTO
	{
		[System.ComponentModel.DataAnnotations.Required]
		[DataMember(Name = "appID", IsRequired = true)]
		public Guid ApplicationId { get; set; }
		[System.ComponentModel.DataAnnotations.Required]
		[DataMember(Name = "version")]
		public long VersionAsInt { get => version == null ? 0 : version.VersionAsInt; set => version = new Version(value); }
		/// <summary>
		/// NotMapped keeps the field out of entity mapping, and without DataMember it is not
		/// serialised; its value travels only through VersionAsInt.
		/// </summary>
		[NotMapped]
		public Version version;

		/// <summary>
		/// XOR of the lite check with hashes of the id, the version number, a fixed constant, the
		/// password and the username; both sides must use the same credentials, so a changed
		/// password changes the expected check.
		/// </summary>
		public int CalculateBotCheck(string username, string password) => base.CalculateBotCheck() ^ Hashing.GetHashCode_Stable(ApplicationId) ^ Hashing.GetHashCode_Stable(VersionAsInt) ^ 1114729587 ^ Hashing.GetHashCode_Stable(password) ^ Hashing.GetHashCode_Stable(username);
		public bool PassesBotCheck(string username, string password) => CalculateBotCheck(username, password) == BotCheck;
	}

	public static class Rest
	{
		public static HttpRequestMessage CreateHttpRequestMessage(PingDTO_Pro data, string username, string password, HttpMethod method, bool setBotCheck)
		{
			// The URL is fixed here rather than taken from APIPaths.
			return new HttpRequestMessage(method, "https://app-service.example/api/v2/app/pro/ping")
			{
				Headers =
				{
					Authorization=CreateAuthenticationHeader(username, password)
				},
				Content=CreateContent(data, username, password, setBotCheck)
			};
		}

		/// <summary>
		/// Basic scheme: base64 of the UTF-8 bytes of "username:password".
		/// </summary>
		public static AuthenticationHeaderValue CreateAuthenticationHeader(string username, string password) => new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
		public static StreamContent CreateContent(PingDTO_Pro data, string username, string password, bool setBotCheck)
		{
			if (setBotCheck)
			{
				// Mutates the caller's object, and must run before serialisation for the value to
				// be sent.
				data.BotCheck = data.CalculateBotCheck(username, password);
			}
			var pingSerializer = new DataContractJsonSerializer(typeof(PingDTO_Pro));
			MemoryStream pingSerialised = new MemoryStream();
			pingSerializer.WriteObject(pingSerialised, data);
			// Rewinds so StreamContent sends from the start; the memory stream is handed over to
			// the content.
			pingSerialised.Position = 0;
			return new StreamContent(pingSerialised);
		}
	}
}
