using System;
namespace AppAndSiteShared.ApiV2
{
	/// <summary>
	/// Reads the server's wait instruction: 1 format byte, 8 bytes of little-endian ticks, then the
	/// token.
	/// </summary>
	public static class ProofOfWait
	{
		/// <summary>
		/// Instruction regarding the authentication token provided by the server as part of a Proof of Wait return message provided by music starter
		/// </summary>
		/// <param name="value">the value returned from the ForceWait example code</param>
		/// <param name="delay">the instruction on how long to wait</param>
		/// <param name="tokenToReturn">the token to return as part of the following POST request</param>
		/// <returns>true if the instruction and token is read correctly</returns>
		public static bool TryReadToken(byte[] value, out TimeSpan delay, out byte[] tokenToReturn)
		{
			try
			{
				// Needs more than 9 bytes, so the token is at least 1 byte. A null value throws
				// and falls into the catch.
				if (value.Length > 9 && value[0] == 1)
				{
					// Example: ticks 10,000,000 give a 1-second delay.
					delay = TimeSpan.FromTicks(BitConverter.ToInt64(value, 1));
					tokenToReturn = new byte[value.Length - 9];
					Array.Copy(value, 9, tokenToReturn, 0, tokenToReturn.Length);
					return true;
				}
			}
			catch
			{
			}
			delay = default;
			tokenToReturn = null;
			return false;
		}
	}
}
