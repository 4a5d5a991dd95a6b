/*
 * Represents a session ping made of the session's authentication token and the UTC time it was
 * sent, and serialises it with a version tag and a check over both fields. The constructor
 * requires a non-empty token, and the TryDeserialise overloads funnel from byte array to stream to
 * reader, each wrapping the next; only the reader-level one parses, and it recomputes the check
 * after building the object so an altered token or time is rejected. Equality and GetHashCode use
 * the same two fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace AppAndSiteShared.ApiV2
{
    public class SessionPingInfo : IEquatable<SessionPingInfo>
    {
        public readonly byte[] authenticationToken;
        public readonly DateTime utcTimeWhenSent;
        public SessionPingInfo(byte[] authToken, DateTime utcTimeWhenSent_)
        {
            this.authenticationToken = authToken ?? throw new ArgumentNullException(nameof(authToken));
            this.utcTimeWhenSent = utcTimeWhenSent_;
            if (authenticationToken.Length == 0)
            {
                throw new ArgumentException("authToken is empty");
            }
        }

		#region botcheck
		/// <summary>
		/// XOR of the token hash and the folded tick count; Kind is not part of Ticks, so it does
		/// not affect the check.
		/// </summary>
		internal int CalculateBotCheck() => Hashing.GetHashCode_Stable(authenticationToken) ^ Hashing.GetHashCode_Stable(utcTimeWhenSent.Ticks);
		#endregion

		public byte[] Serialise()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				Serialise(bw);
				bw.Flush();
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Written first; a reader seeing any other number returns false.
		/// </summary>
		const int Version = 1;
		/// <summary>
		/// Does not call bw.Flush()
		/// </summary>
		/// <param name="bw"></param>
		internal void Serialise(BinaryWriter bw)
		{
			bw.Write(Version);
			bw.Write(authenticationToken.Length);
			bw.Write(authenticationToken);
			bw.Write(utcTimeWhenSent.Ticks);
            // Computed at write time and never stored, so it always matches the current fields.
            bw.Write(CalculateBotCheck());
		}

		public static bool TryDeserialise(byte[] s, out SessionPingInfo sessionPingInformation)
		{
			using (MemoryStream ms = new MemoryStream(s))
			{
				ms.Position = 0;
				return TryDeserialise(ms, out sessionPingInformation);
			}
		}

		public static bool TryDeserialise(Stream s, out SessionPingInfo sessionPingInformation)
		{
			try
			{
				// leaveOpen is true, so the caller's stream stays open after reading.
				using (BinaryReader br = new BinaryReader(s, Encoding.Default, true))
				{
					return TryDeserialise(br, out sessionPingInformation);
				}
			}
			catch
			{
				sessionPingInformation = null;
				return false;
			}
		}


		/// <summary>
		/// Does not close br.
		/// </summary>
		/// <param name="br"></param>
		/// <param name="sessionPingInformation"></param>
		/// <returns></returns>
		internal static bool TryDeserialise(BinaryReader br, out SessionPingInfo sessionPingInformation)
		{
			try
			{
				if (br.ReadInt32() != Version)
				{
					sessionPingInformation = null;
					return false;
				}
				int tokenLength = br.ReadInt32();
				// Zero is rejected early because the constructor would throw on an empty token; a
				// negative length throws in ReadBytes and is caught.
				if (tokenLength == 0)
				{
					sessionPingInformation = null;
					return false;
				}
				byte[] token = br.ReadBytes(tokenLength);
				long utcTicksWhenSent = br.ReadInt64();
				// Negative ticks are rejected here; ticks beyond DateTime's range make the
				// constructor throw, which the catch turns into false.
				if (utcTicksWhenSent < 0)
				{
					sessionPingInformation = null;
                    return false;
				}
				// The rebuilt time has Kind Unspecified, but equality and the check compare ticks
				// only, so it still matches the sender's value.
				DateTime utcTimeWhenSent = new DateTime(utcTicksWhenSent);
				sessionPingInformation = new SessionPingInfo(token, utcTimeWhenSent);
                // The object is built first so the check uses exactly the same computation as
                // Serialise.
                int cc = sessionPingInformation.CalculateBotCheck();
				int ccRead = br.ReadInt32();
                if (cc != ccRead)
                {
                    sessionPingInformation = null;
					return false;
                }
				return true;
			}
			catch
			{
				sessionPingInformation = null;
				return false;
			}
		}

        public override int GetHashCode()
        {
			// Equal objects have equal tokens and times, so this hash agrees with Equals.
			return CalculateBotCheck();
        }
        public override bool Equals(object obj)
        {
            if(obj is SessionPingInfo da)
            {
                return Equals(da);
            }
            return false;
        }

        public bool Equals(SessionPingInfo other)
        {
			if (other == null)
			{
				return false;
			}
			// Compares token contents rather than references, and the times by ticks.
			return utcTimeWhenSent == other.utcTimeWhenSent && authenticationToken.SequenceEqual(other.authenticationToken);
        }
    }
}
