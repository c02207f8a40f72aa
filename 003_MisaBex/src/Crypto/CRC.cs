using System;
using System.Text;
using System.IO; // needed for streams/file I/O
using System.Security.Cryptography;

namespace MisaBex.Crypto
{
	/// <summary>
	/// Following method takes the given file and return its CRC 
	/// value as 4 bytes.
	/// Tables are generated in any known method. BuildCRC32Table()
	/// generates for the given polymial
	///             x32+x26+x23+x22+x16+x12+x11+x10+x8+x7+x5+x4+x2+x1+1
	/// 
	/// This is achived by iterativly interchanging the
	/// bits in CRC table.
	/// </summary>
	public class CRC
	{
		/// <summary>
		/// m_crc starts and restarts at all ones, and HashFinal XORs the result with all ones
		/// again, the usual CRC-32 pre- and post-inversion.
		/// </summary>
		const uint AllOnes	= 0xffffffff;

		uint			m_crc;
		uint[]			crc32Table;

		// Instance Constructor
		public CRC()
		{
			m_crc = AllOnes;
			crc32Table = BuildCRC32Table();
		} // end of CRC Construction

		// Builds Table of 256 Integers by using the
		// formula crc_table[i] = x32+x26+x23+x22+x16+x12+x11+x10+x8+x7+x5+x4+x2+x1+1
		public uint[] BuildCRC32Table()
		{
			uint currValue;
			uint[] table	= new uint[256];

			// 0xEDB88320 is the bit-reversed form of the polynomial, so the table serves a
			// least-significant-bit-first CRC. Each entry is its index shifted through eight
			// single-bit steps.
			for(int i=0;i<256;i++)    
			{
				currValue = (uint)i;
				for (int j=8; j>0; j--) 
				{
					// Here is the core of the CRC algorithm.
					// CRC is a POLYNOMIAL, making heavy use of mathematical XOR.
					// Specifically:
					//       MOD2 division, GF(2) field.
					if ((currValue & 1) == 1)
						currValue = ((currValue >> 1) ^ 0xEDB88320);
					else
						currValue >>= 1;
				}
				table[i] = currValue;
			} // end of for
			return table;
		} // end of BuildCRC32
        
		// CRC calculation method over a block of bytes
		#region HashCore
		public void HashCore(byte[] buffer, int offset, int count)
		{
			
			// The state carries over between calls, so a stream can be fed in pieces. The low byte
			// of the CRC XOR the input byte always lies in 0..255, a valid table index.
			for (int i = offset; i < offset + count; i++)
			{
				// XOR of previous CRC with Present Character
				// assigned to local variable
				ulong ptrTable = (m_crc & 0xFF) ^ (buffer[i]);
				// Current CRC to variable
				m_crc >>= 8;
                
				m_crc ^= crc32Table[ptrTable];
			} // end for(i=..)      
		} // end of HashCore
		#endregion
        
		// Calculating the CRC32 checksum.
		// This method takes a stream (and number of bytes) and calls CRC methods and returns 
		// calculated CRC.
		// arguments : File Stream
		//             no. of bytes to compute CRC on (0 for the whole stream)
		// See Also  : BuildCRC32Table()
		//             HashCore()
		//             HashFinal()
		public byte[] ComputeHash(Stream inputStream, long length)
		{
			// Reading starts at the stream's current position and leaves the position where
			// reading stopped. A length of 0 means the whole stream Length, and if the stream ends
			// first, Read returns 0 and the loop stops early.
			byte[] buffer=new byte[4096];
			int bytesRead;

			//Determine the length of our input file
			if(length == 0)
			{
				length = inputStream.Length;
			}
            
			long sum = 0;
			// The Min keeps reads within length. Once sum reaches length it asks for 0 bytes,
			// which ends the loop.
			while((bytesRead = inputStream.Read(buffer,0, (int)Math.Min(4096, length - sum))) > 0)
			{
				sum += bytesRead;
				//update the CRC value with the bytes read
				HashCore(buffer, 0, bytesRead);
			}

			//Get the final  CRC value
			return HashFinal();
		} // end of ComputeHash
        
		// Method returns the final 32 bits CRC value as 4 bytes,
		// most significant byte first.
		public byte[] HashFinal()
		{
			byte[] finalHash = new byte[4];
			ulong finalCRC = m_crc ^ AllOnes;
			// Resetting here lets the same CRC object compute the next hash without a new
			// instance.
			m_crc = AllOnes;
            
			// For example, the ASCII bytes "123456789" give 0xCBF43926, returned as CB F4 39 26.
			finalHash[0] = (byte)((finalCRC >> 24) & 0xFF);
			finalHash[1] = (byte)((finalCRC >> 16) & 0xFF);
			finalHash[2] = (byte)((finalCRC >>  8) & 0xFF);
			finalHash[3] = (byte)((finalCRC      ) & 0xFF);
            
			return finalHash;
		} // end of HashFinal

		public string crcToString(byte[] hash)
		{
			StringBuilder sb = new StringBuilder(hash.Length * 2 + hash.Length/8);

			// convert byte to hex string
			int i;
			// Each one-byte BitConverter.ToString call yields two uppercase hex digits with no
			// dash, so 4 bytes give 8 characters such as "CBF43926".
			for(i = 0; i < hash.Length; i++)
				sb.Append(BitConverter.ToString(hash, i, 1));
            
			return sb.ToString().TrimEnd(' ');
		}

	} // end of CRC
} // end namespace
