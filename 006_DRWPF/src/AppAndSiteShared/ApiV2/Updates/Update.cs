/*
 * Holds an executable payload with two action flags and writes them in a versioned,
 * length-prefixed binary form that Deserialise reads back. The payload is the raw executable bytes
 * followed by the two flags as 8-byte values, and the executable's own length is never written:
 * the reader recovers it as payload length minus 16. Deserialise reads a ushort version and, for
 * version 1, hands off to ReadVersion1, mapping IO failures to Corrupted and other exceptions to
 * UnexpectedError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace AppAndSiteShared.ApiV2.Updates
{
	public class Update
	{

		public enum DeserialiseResult
		{
			Success,
			VersionTooAdvanced,
			Corrupted,
			UnexpectedError
		}

		readonly byte[] _executable;
		public OnceExecuting DoOnceStarted { get; set; }
		public OnceExecuted DoOnceCompleted { get; set; }
		/// <summary>
		/// Executable gives a read-only view; ExecutableTreatAsReadOnly returns the same array, so
		/// writing to it changes this update.
		/// </summary>
		public IReadOnlyList<byte> Executable => _executable;

		public byte[] ExecutableTreatAsReadOnly => _executable;

		public Update(byte[] executable, OnceExecuting onceExecuting = OnceExecuting.Shutdown)
		{
			_executable = executable;
			DoOnceStarted = onceExecuting;
		}

		public void Serialise(Stream s) => SerialiseVersion1(s);
		void SerialiseVersion1(Stream s)
		{
			byte[] final;
			// Capacity is the exact payload size: executable plus two 8-byte flags.
			using (MemoryStream ms = new MemoryStream(_executable.Length + 8 + 8))
			{
				using (BinaryWriter bw = new BinaryWriter(ms, Encoding.Unicode, true))
				{
					bw.Write(_executable);
					bw.Write((ulong)DoOnceStarted);
					bw.Write((ulong)DoOnceCompleted);
				}
				final = ms.ToArray();
			}
			using (BinaryWriter bw = new BinaryWriter(s, Encoding.Unicode, true))
			{
				bw.Write((ushort)1);
				// E.g. a 100-byte executable gives a 116-byte payload, so the stream receives 2 +
				// 4 + 116 = 122 bytes.
				bw.Write(final.Length);
				bw.Write(final);
			}
		}


		public static DeserialiseResult Deserialise(byte[] s, int readFrom, out Update u)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream(s, readFrom, s.Length - readFrom))
				using (BinaryReader br = new BinaryReader(ms, Encoding.Unicode, true))
				{
					ushort version = br.ReadUInt16();
					switch (version)
					{
						case 1:
							return ReadVersion1(br, out u);
						// Any version other than 1, including 0, is reported as too advanced.
						default:
							u = null;
							return DeserialiseResult.VersionTooAdvanced;
					}
				}
			}
			catch (IOException)
			{
				u = null;
				return DeserialiseResult.Corrupted;
			}
			catch
			{
				u = null;
				return DeserialiseResult.UnexpectedError;
			}
		}

		static DeserialiseResult ReadVersion1(BinaryReader br, out Update u)
		{

			int expectedLen = br.ReadInt32();
			// The bytes left must equal the stated length exactly, so the payload has to run to
			// the end of the array; trailing data counts as corruption.
			if (br.BaseStream.Length - br.BaseStream.Position != expectedLen || expectedLen <= sizeof(uint))
			{
				u = null;
				return DeserialiseResult.Corrupted;
			}
			byte[] dataUnmanaged = br.ReadBytes(expectedLen);

			// A payload of 16 bytes or less has no room for an executable, so an update with an
			// empty executable does not read back.
			if (expectedLen <= (8 + 8))
			{
				u = null;
				return DeserialiseResult.Corrupted;
			}
			int len = expectedLen - (8 + 8);
			byte[] dataManaged = new byte[len];
			Array.Copy(dataUnmanaged, dataManaged, len);

			// The flags sit in the last 16 bytes in the writer's byte order; the values are cast
			// without checking they are defined.
			OnceExecuting doOnceStarted = (OnceExecuting)BitConverter.ToUInt64(dataUnmanaged, len + 0);
			OnceExecuted doOnceCompleted = (OnceExecuted)BitConverter.ToUInt64(dataUnmanaged, len + 8);

			u = new Update(dataManaged)
			{
				DoOnceCompleted = doOnceCompleted,
				DoOnceStarted = doOnceStarted
			};
			return DeserialiseResult.Success;
		}


	}
}
