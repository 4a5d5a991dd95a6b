/*
 * Converts activation credentials (app and product-key GUIDs, user name, password, a numeric
 * version) to and from a compact binary form, and writes them as a JSON string, together with a
 * check value computed from those fields. ToBinary recomputes the check before writing.
 * TryReadBinary reads the fields back in the same order and accepts them only if Validate passes,
 * so a buffer whose fields were changed without recomputing the check is rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;


namespace AppAndSiteShared.ApiV2
{
	public class ActivationInfo
	{
		public Guid AppId { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public Guid ProductKey { get; set; }
		public long VersionAsInt { get; set; }
		/// <summary>
		/// Converts through the numeric form on both get and set, so no Version object is stored
		/// and each get builds a new one.
		/// </summary>
		internal Version Version { get => new Version(VersionAsInt); set => VersionAsInt = value.VersionAsInt; }
		public int BotCheck { get; set; }

		/// <summary>
		/// Overwrites BotCheck with the value computed from the current fields, so serialising
		/// changes the object. The layout is a format byte, the Int64 version, two 16-byte GUIDs,
		/// the Int32 check, then two length-prefixed strings, with null written as empty.
		/// </summary>
		public byte[] ToBinary()
		{
			BotCheck = CalculateBotCheck();
			using (var MS = new MemoryStream())
			{
				using (var Binary = new BinaryWriter(MS, Encoding.UTF8)) // Wrap our output stream into a BinaryWriter with UTF8 encoding.
				{
					Binary.Write((byte)1);//Let's us version this format
					Binary.Write(VersionAsInt);
					Binary.Write(this.AppId.ToByteArray(), 0, 16);
					Binary.Write(this.ProductKey.ToByteArray(), 0, 16);
					Binary.Write(this.BotCheck); //As is
					Binary.Write(this.Username ?? string.Empty);
					Binary.Write(this.Password ?? string.Empty);
					Binary.Flush();
				}
				return MS.ToArray();
			}
		}

		public static bool TryReadBinary(Stream s, out ActivationInfo read)
		{
			try
			{
				// Non-seekable streams skip the length check. If such a stream ends early,
				// EndOfStreamException is raised; it is an IOException, so it is caught below and
				// the method returns false.
				if (s.CanRead && (!s.CanSeek || (s.Length - s.Position)>=43))
				{
					// leaveOpen is true, so disposing the reader does not close the caller's
					// stream.
					using (var Reader = new BinaryReader(s, Encoding.UTF8, true)) // Wrap our input stream into a BinaryReader with UTF8 encoding.
					{
						// Any format byte other than 1 falls through to the false result.
						if (Reader.ReadByte() == 1)
						{
							long version = Reader.ReadInt64();
							Guid AppID = new Guid(Reader.ReadBytes(16)); //We have guaranteed exactly 16 bytes in the array
							Guid PK = new Guid(Reader.ReadBytes(16));
							int botCheck = Reader.ReadInt32();
							string user = Reader.ReadString();
							string pass = Reader.ReadString();
							ActivationInfo act = new ActivationInfo()
							{
								AppId = AppID,
								BotCheck = botCheck,
								Password = pass,
								ProductKey = PK,
								Username = user,
								VersionAsInt = version
							};
							if (act.Validate())
							{
								read = act;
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
		/// Builds the JSON by hand with short keys: a is the app id, u the user, p the password, l
		/// the product key, v the version and check the check value.
		/// </summary>
		public string ToJson()
		{
			StringBuilder b = new StringBuilder();
			b.Append(@"{""a"":""").Append(this.AppId.ToString()).Append("\",");
			b.Append(@"""u"":""").Append(Username ?? "").Append("\",");
			b.Append(@"""p"":""").Append(Password ?? "").Append("\",");
			b.Append(@"""l"":""").Append(ProductKey.ToString()).Append("\",");
			b.Append(@"""v"":").Append(VersionAsInt).Append(",");
			b.Append(@"""check"":").Append(BotCheck);
			b.Append('}');
			return b.ToString();
		}

		/// <summary>
		/// Null strings hash as empty strings, which matches how ToBinary writes them, so a round
		/// trip keeps the same check.
		/// </summary>
		public int CalculateBotCheck()
		{
			int hashUser = Hashing.GetHashCode_Stable(Username ?? string.Empty);
			int hashPass = Hashing.GetHashCode_Stable(Password ?? string.Empty);
			int hashPK = Hashing.GetHashCode_Stable(this.ProductKey);
			int hashVersion = Hashing.GetHashCode_Stable(this.VersionAsInt);
			int hashAppID = Hashing.GetHashCode_Stable(this.AppId);
			return Hashing.CombineHashes(hashUser, hashPass, hashPK, hashVersion, hashAppID);
		}

		/// <summary>
		/// The Version is built only so that an ArgumentException from its constructor turns a bad
		/// version number into false. The single &amp; operator evaluates every condition rather
		/// than stopping at the first false one.
		/// </summary>
		public bool Validate()
		{
			try
			{
				var onlyToCauseException = new Version(VersionAsInt);
				return (!string.IsNullOrEmpty(Username)) & (!string.IsNullOrEmpty(Password)) & (this.ProductKey != Guid.Empty) & (this.AppId != Guid.Empty) & (BotCheck == CalculateBotCheck());
			}
			catch (ArgumentException) { }
			return false;
		}

		public bool Equals(ActivationInfo other)
		{
			return other != null
				&& other.AppId == this.AppId
				&& other.BotCheck == this.BotCheck
				&& other.Password == this.Password
				&& other.ProductKey == this.ProductKey
				&& other.Username == this.Username
				&& other.VersionAsInt == this.VersionAsInt;
		}
	}
}
