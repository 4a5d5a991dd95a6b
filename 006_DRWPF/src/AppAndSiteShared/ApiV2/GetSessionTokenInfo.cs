/*
 * Encodes a session-token request (app id, password and whether to displace other sessions) into a
 * compact binary message with a check field, and decodes and checks it again. ToBinary always
 * refreshes BotCheck before writing, while TryReadBinary keeps the received value and lets
 * Validate compare it with a fresh calculation.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace AppAndSiteShared.ApiV2
{
	public class GetSessionTokenInfo
	{
		public Guid AppId { get; set; }
		public string AppPassword { get; set; }
		public bool BumpAnyOtherSession { get; set; }

		public int BotCheck { get; set; }

		/// <summary>
		/// The bump flag enters as a fixed constant or 0, so flipping it changes the check; a null
		/// password hashes like an empty one.
		/// </summary>
		public int CalculateBotCheck() => Hashing.CombineHashes(Hashing.GetHashCode_Stable(AppId), BumpAnyOtherSession ? 1431655765 : 0, Hashing.GetHashCode_Stable(AppPassword ?? string.Empty));
		public byte[] ToBinary()
		{
			BotCheck = CalculateBotCheck();
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
			{
				bw.Write((byte)1);
				// Writes exactly the 16 raw Guid bytes, which the reader rebuilds with new
				// Guid(byte[]).
				bw.Write(AppId.ToByteArray(), 0, 16);
				bw.Write(BumpAnyOtherSession);
				bw.Write(BotCheck);
				// The string goes last with a length prefix in UTF-8, matching the encoding given
				// to the reader.
				bw.Write(AppPassword);
				bw.Flush();
				return ms.ToArray();
			}
		}

		public static bool TryReadBinary(Stream s, out GetSessionTokenInfo read)
		{
			try
			{
				// Seekable streams with fewer than 34 bytes left are rejected before reading;
				// non-seekable ones rely on end-of-stream IOException being caught.
				if (s.CanRead && !(s.CanSeek && s.Length - s.Position < 34))
				{
					// leaveOpen is true, so the caller keeps ownership of the stream.
					using (BinaryReader br = new BinaryReader(s, Encoding.UTF8, true))
					{
						if (br.ReadByte() == 1)
						{
							Guid appId = new Guid(br.ReadBytes(16));
							bool bump = br.ReadBoolean();
							int botCheck = br.ReadInt32();
							string appPassword = br.ReadString();
							var gsti = new GetSessionTokenInfo { AppId = appId, BotCheck = botCheck, AppPassword = appPassword, BumpAnyOtherSession = bump };
							if (gsti.Validate())
							{
								read = gsti;
								return true;
							}
						}
					}
				}
			}
			catch (IOException) { }
			read = null;
			return false;
		}
		/// <summary>
		/// Fails for an empty AppId, a null or empty password, or a check that does not match the
		/// fields.
		/// </summary>
		public bool Validate() => AppId != Guid.Empty && !string.IsNullOrEmpty(AppPassword) && BotCheck == CalculateBotCheck();
	}
}
