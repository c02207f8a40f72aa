/*
 * Converts an int to and from four big-endian bytes, the length prefix of encrypted data, and
 * splits delimited strings.
 */
using System;

namespace MisaBex.Logical
{
	/// <summary>
	/// Conversions between integers and bytes, and string helpers.
	/// </summary>
	public class Logic
	{
		public Logic()
		{
		}
		public byte[] Int2Byte(int intNum)
		{
            byte[] bResult = new byte[4];
            // Fills from the last byte backwards, so 258 becomes {0,0,1,2}.
            for (int i = 3; i >= 0; i--)
            {
                bResult[i] = (byte)(intNum & 0xFF);
                intNum >>= 8;
            }
            return bResult;
        }
		public int Byte2Int(byte[] byteNum)
		{
            int intResult = 0;
            for (int i = 0; i < 4; i++)
            {
                intResult <<= 8;
                // After the shift the low byte is zero, so XOR acts as OR; needs at least four
                // bytes.
                intResult ^= byteNum[i];
            }
            return intResult;
		}

        // Extracts successive strings delimited by a string
        public string nextSubString(ref string inString, string delim)
        {
            int skip = delim.Length;
            if (inString.Length <= 0) return "";
            int end = inString.IndexOf(delim);
            if (end == -1)
            {
                end = inString.Length;
                skip = 0;
            }
            string token = inString.Substring(0, end);
            // Drops token and delimiter; without a delimiter the rest is returned and inString
            // empties, so "a;b" yields "a" then "b".
            inString = inString.Substring(end + skip);
            return token;
        }
    }
}
