/*
 * Helps a client ask for an update: PrepareHeader hands four key-value pairs to whatever adder the
 * caller supplies, and TryReadResult turns the HTTP response into an UpdateRequestResponse. Only a
 * 200 status with a body that deserialises successfully counts as a result; any other status
 * yields false and a null response without parsing the body.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace AppAndSiteShared.ApiV2.Updates
{
    static class GetUpdateRequest
    {
        /// <summary>
        /// Values go as text; includeBinary becomes "True" or "False" from bool.ToString().
        /// </summary>
        internal static void PrepareHeader(Action<string, string> addKey, Version v, Guid appId, string appPassword, bool includeBinary)
        {
            addKey("appId", appId.ToString());
            addKey("appPassword", appPassword);
            addKey("myver", v.ToString());
            addKey("includeBinary", includeBinary.ToString());
        }

        internal static async Task<(bool, UpdateRequestResponse?)> TryReadResult(HttpResponseMessage message)
        {
            int status = (int)message.StatusCode;
            UpdateRequestResponse? r;
            Stream readStream = await message.Content.ReadAsStreamAsync();
            // Reads status and body stream asynchronously, then defers to the synchronous overload
            // because async methods cannot have out parameters.
            return (TryReadResult(status, readStream, out r), r);
        }


		internal static bool TryReadResult(int statusCode, Stream s, out UpdateRequestResponse? response)
		{
			if (statusCode == 200)
			{
				return UpdateRequestResponse.Deserialise(s, out response) == Update.DeserialiseResult.Success;
			}
			response = null;
			return false;
		}
    }
}
