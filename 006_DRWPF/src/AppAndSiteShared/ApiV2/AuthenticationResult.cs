/*
 * Carries the server's answer to an authentication attempt and round-trips it through a versioned
 * binary format guarded by an integrity hash. ToBinary first recomputes the hash over the result
 * code, both timing values and the token, then refuses to write an object that breaks the rules in
 * ValidateIntegrity. TryReadBinary reads the same field order back and returns the validation
 * outcome, so a read succeeds only when the stored hash matches the recomputed one and token
 * presence agrees with the result code.
 */
using System;
using System.IO;
using System.Linq;

namespace AppAndSiteShared.ApiV2
{
	public class AuthenticationResult
	{
		/// <summary>
		/// Values are fixed explicitly because the code travels as an int in the binary form; an
		/// int with no named member fails ValidateIntegrity.
		/// </summary>
		public enum AuthenticationResultCode
		{
			Unknown = 0,
			Success = 1,
			Failed_concurrentLogin = 2,
			Failed_badCredentials = 3,
			Failed_badAppKey = 4,
			Failed_bumpDenied = 5,
			Failed_serverError = 6,
			Failed_badRequest = 7,
			ClientError_CannotConnect = 8
		}

		public int ResultCodeAsInt { get; set; }
		/// <summary>
		/// Views the stored int as the enum; a value with no named member is kept as is here rather
		/// than rejected.
		/// </summary>
		public AuthenticationResultCode ResultCode { get => (AuthenticationResultCode)ResultCodeAsInt; set => ResultCodeAsInt = (int)value; }
		public uint CheckSessionInSeconds { get; set; }
		public uint ReconnectBeforeInSeconds { get; set; }
		public byte[] AuthToken { get; set; }

		/// <summary>
		/// Set only by ToBinary or by the reader, so a freshly built object holds 0 until it is
		/// serialised.
		/// </summary>
		private int IntegrityCheck { get; set; }

		public int CalculateIntegrityCheck() => Hashing.CombineHashes(ResultCodeAsInt, Hashing.GetHashCode_Stable(CheckSessionInSeconds), Hashing.GetHashCode_Stable(ReconnectBeforeInSeconds), Hashing.GetHashCode_Stable(AuthToken ?? Array.Empty<byte>()));
		/// <summary>
		/// Valid only when the token is null or empty exactly for non-success codes (Success with a
		/// 0-length token fails), the code is a defined member, and the stored hash equals a fresh
		/// one.
		/// </summary>
		public bool ValidateIntegrity() => ((AuthToken == null || AuthToken.Length == 0) != (ResultCode == AuthenticationResultCode.Success)) && Enum.IsDefined(typeof(AuthenticationResultCode), ResultCode) && IntegrityCheck == CalculateIntegrityCheck();

		public byte[] ToBinary()
		{
			IntegrityCheck = CalculateIntegrityCheck();
			if (ValidateIntegrity())
			{
				using (MemoryStream ms = new MemoryStream())
				using (BinaryWriter bw = new BinaryWriter(ms))
				{
					// Field order must match TryReadBinary(Stream): version, code, two uints,
					// token length, raw token bytes, hash.
					bw.Write(Version);
					bw.Write(ResultCodeAsInt);
					bw.Write(CheckSessionInSeconds);
					bw.Write(ReconnectBeforeInSeconds);
					if (AuthToken == null)
					{
						// A null token is written as length 0 and reads back as an empty array,
						// which the hash treats the same as null.
						bw.Write(0);
					}
					else
					{
						bw.Write(AuthToken.Length);
						bw.Write(AuthToken);
					}
					bw.Write(IntegrityCheck);
					bw.Flush();
					return ms.ToArray();
				}
			}
			throw new InvalidOperationException("Object fails validation");
		}

		public static bool TryReadBinary(byte[] b, out AuthenticationResult read)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream(b))
				{
					ms.Position = 0;
					// Any failure, including a null array, ends in the catch and yields false.
					return TryReadBinary(ms, out read);
				}
			}
			catch
			{
				read = null;
				return false;
			}
		}

		public bool Equals(AuthenticationResult other, bool matchNullAuthTokenWithEmpty)
		{
			if (other == null)
			{
				return false;
			}

			bool authTokenSame;
			if (AuthToken == null || other.AuthToken == null)
			{
				// With matching on, null and empty count as the same; with it off, null only
				// equals null, e.g. null against an empty array gives false.
				authTokenSame = ((AuthToken == null || AuthToken.Length == 0) && (other.AuthToken == null || other.AuthToken.Length == 0));
				if (!matchNullAuthTokenWithEmpty)
				{
					authTokenSame = (AuthToken == null) == (other.AuthToken == null);
				}
			}
			else
			{
				authTokenSame = AuthToken.SequenceEqual(other.AuthToken);
			}
			// IntegrityCheck is compared too, so an object not yet serialised or read holds 0
			// there and usually differs from one that has been.
			return authTokenSame && CheckSessionInSeconds == other.CheckSessionInSeconds && IntegrityCheck == other.IntegrityCheck && ReconnectBeforeInSeconds == other.ReconnectBeforeInSeconds && ResultCode == other.ResultCode;
		}

		const int Version = 1;
		public static bool TryReadBinary(Stream s, out AuthenticationResult read)
		{
			try
			{
				// The reader is created without leaveOpen, so disposing it closes the passed
				// stream.
				using (BinaryReader br = new BinaryReader(s))
				{
					if (br.ReadInt32() != Version)
					{
						read = null;
						return false;
					}
					int rc = br.ReadInt32();
					uint cs = br.ReadUInt32();
					uint rb = br.ReadUInt32();
					int ATL = br.ReadInt32();
					// A negative length throws and is caught; a short stream returns fewer bytes
					// and the following ReadInt32 then throws, giving false.
					byte[] at = br.ReadBytes(ATL);
					int integrity = br.ReadInt32();
					read = new AuthenticationResult
					{
						AuthToken = at,
						CheckSessionInSeconds = cs,
						IntegrityCheck = integrity,
						ReconnectBeforeInSeconds = rb,
						ResultCodeAsInt = rc
					};
					return read.ValidateIntegrity();
				}
			}
			catch
			{
				read = null;
				return false;
			}
		}
	}
}
