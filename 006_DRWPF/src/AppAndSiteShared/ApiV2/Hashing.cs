/*
 * Provides hash functions built from fixed seeds and integer arithmetic, so a value's hash depends
 * only on its contents, unlike the runtime's per-process randomised string hashing. The message
 * classes in this namespace use them to compute check fields on one side and recompute them on the
 * other, so any change here breaks agreement between sender and receiver.
 */
using System;
using System.Runtime.CompilerServices;

namespace AppAndSiteShared.ApiV2
{
	public static class Hashing
	{
		public static unsafe int GetHashCode_Stable(this Guid g)
		{
			// Reinterprets the Guid's 16 bytes as four ints in memory order and folds them with
			// CombineHashes.
			var data = (int*)&g;
			return CombineHashes(data[0], data[1], data[2], data[3]);
		}
		public static unsafe int GetHashCode_Stable(this byte[] data)
		{
			uint a = 0x1000193;
			int i = 0;
			unchecked
			{
				// The strict < leaves the last 1 to 4 bytes for the byte loop, e.g. 8 bytes: one
				// word at 0, then bytes 4 to 7 singly; an empty array returns the seed unchanged.
				for (; i < data.Length - 4; i += 4)
				{
					a = ((a << 3) + 11) * a;
					a ^= BitConverter.ToUInt32(data, i);
				}

				for (; i < data.Length; i++)
				{
					a = ((a << 3) + 11) * a;
					a ^= (data[i] * 257u);
				}
			}
			// Reinterprets the uint bits as an int, e.g. 0xFFFFFFFF becomes -1.
			return BitConverter.ToInt32(BitConverter.GetBytes(a), 0);
		}

		public static int GetHashCode_Stable(this uint a) => (int)a;
		/// <summary>
		/// Folds the high 32 bits onto the low ones with XOR.
		/// </summary>
		public static int GetHashCode_Stable(this long a) => (int)a ^ (int)(a >> 32);
		public static int GetHashCode_Stable(this ulong a) => (int)a ^ (int)(a >> 32);
		public static int GetHashCode_Stable(this DateTime a) => GetHashCode_Stable(a.Ticks);
		public static int GetHashCode_Stable(this string str)
		{
			int lastLoop1 = 0x0004A423;
			int lastLoop2 = 0x0000001B;
			// Even indices feed lastLoop1 and odd ones lastLoop2, e.g. "abc": a and c go to the
			// first, b to the second; an odd length breaks after the last even index.
			for(int i = 0; i  < str.Length;i+=2)
			{
				lastLoop1 = ((lastLoop1 << 5) * lastLoop1) ^ str[i];
				if (i == str.Length-1)
				{
					break;
				}
				lastLoop2 = ((lastLoop2 << 5) * lastLoop2) ^ str[i+1];
			}
			return lastLoop1 + lastLoop2 * 1566083941;
		}
        public static int CombineHashes(int hashA, int hashB) => unchecked(0x1000193 * hashA ^ hashB);
		public static int CombineHashes(int hashA, int hashB, int hashC) => unchecked((0x1000193 * hashA ^ hashB) * 0x1000193 ^ hashC);
		/// <summary>
		/// Multiplication binds tighter than XOR, so from the third argument on each hash is
		/// multiplied alone and then XORed in, e.g. four args give ((P*A ^ B)*P) ^ (C*P) ^ D with P
		/// the constant.
		/// </summary>
		public static int CombineHashes(int hashA, int hashB, int hashC, int hashD) => unchecked((0x1000193 * hashA ^ hashB) * 0x1000193 ^ hashC * 0x1000193 ^ hashD);
		public static int CombineHashes(int hashA, int hashB, int hashC, int hashD, int hashE) => unchecked((0x1000193 * hashA ^ hashB) * 0x1000193 ^ hashC * 0x1000193 ^ hashD * 0x1000193 ^ hashE);
		public static int CombineHashes(int hashA, int hashB, int hashC, int hashD, int hashE, int hashF) => unchecked((0x1000193 * hashA ^ hashB) * 0x1000193 ^ hashC * 0x1000193 ^ hashD * 0x1000193 ^ hashE * 0x1000193 ^ hashF);
		public static int CombineHashes(int hashA, int hashB, int hashC, int hashD, int hashE, int hashF, int hashG) => unchecked((0x1000193 * hashA ^ hashB) * 0x1000193 ^ hashC * 0x1000193 ^ hashD * 0x1000193 ^ hashE * 0x1000193 ^ hashF * 0x1000193 ^ hashG);
	}
}
