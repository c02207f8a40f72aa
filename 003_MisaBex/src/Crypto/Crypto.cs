using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace MisaBex.Crypto
{
	/// <summary>
	/// Crypto class with each crypt algorithm implemented.
	/// </summary>
	public class Crypto
	{
		#region Private constants
		private byte[] tempData;
		private string InName;
		private string OutName;
		private FileStream FileIn;
		private FileStream FileOut;
		#endregion

		#region public constants
		public Crypto()
		{
		}
		#endregion

		#region Public methods
		/// <summary>
		/// FileIn must be opened before getCrc, and FileIn and FileOut both before EncryptFile or
		/// DecryptFile.
		/// </summary>
		public void CreateFileStreamIn(string inName, FileMode fileMode, FileAccess fileAccess)
		{
			try
			{
				InName = inName;
				FileIn = new FileStream(InName, fileMode, fileAccess);
			}
			catch(IOException e)
			{
				throw e;
			}
		}
		public void CreateFileStreamOut(string outName, FileMode fileMode, FileAccess fileAccess)
		{
			try
			{
				OutName = outName;
				FileOut = new FileStream(OutName, fileMode, fileAccess);
			}
			catch(IOException e)
			{
				throw e;
			}
		}
		// Method returns the appropriate crypt object while taking the
		// name of the alg as the argument.
		SymmetricAlgorithm getAlg(string strAlg)
		{
            // Unknown names return null. EncryptFile and DecryptFile then copy the bytes
            // unchanged, while the byte-array methods need one of these four names.
            switch (strAlg)
            {
                case "DES":
                    {
                        DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                        return des;
                    }
                case "TripleDES":
                    {
                        TripleDESCryptoServiceProvider ter = new TripleDESCryptoServiceProvider();
                        return ter;
                    }
                case "RC2":
                    {
                        RC2CryptoServiceProvider rc2 = new RC2CryptoServiceProvider();
                        return rc2;
                    }
                case "Rijndael":
                    {
                        RijndaelManaged rij = new RijndaelManaged();
                        return rij;
                    }
                default:
                    return null;
            }
		}
		// Method returns the appropriate Key in byte[] while taking
		// the name of key, password and IV(intialization vector) as 
		// byte[]
		private byte[] GenerateKey(string strAlg, string password, byte[] iv)
		{
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, null);
			byte[] crypt_key = new Byte[16];
			// Key and IV depend only on the password and the algorithm name, so decryption
			// rebuilds them from those same two inputs.
			switch(strAlg)
			{
				case "DES":
					// A key size of 0 makes CryptDeriveKey use the algorithm's default size. RC2
					// asks for 128 bits, and Rijndael takes 32 bytes, a 256-bit key.
					crypt_key = pdb.CryptDeriveKey("DES","SHA1",0,iv);
					break;
				case "TripleDES":
					crypt_key = pdb.CryptDeriveKey("TripleDES","SHA1",0,iv);
					break;
				case "RC2":
					crypt_key = pdb.CryptDeriveKey("RC2","SHA1",128,iv);
					break;
				case "Rijndael":
					crypt_key = pdb.GetBytes(32);
					break;
			}
			return crypt_key;
		}
		// Method retsurns IV as byte[] taking the name of algo and the password as
		// the arguments
		private byte[] GenerateIV(string strAlg, string password)
		{
			UTF8Encoding utf = new UTF8Encoding();
			byte[] bytePassword = utf.GetBytes(password);

			// MD5 yields 16 bytes. Rijndael uses all of them as its 128-bit block IV, and the
			// 64-bit block ciphers use the first 8.
			byte[] byteHash = Hash(bytePassword);
            
			switch(strAlg)
			{
                case "Rijndael":
                    return byteHash;
                default:
                    // Allocate 8 bytes for the IV
                    byte[] temp_iv = new Byte[8];
                    // Copy sizeof(RC2) i.e 8 bytes(64 bites) to IV
                    Array.Copy(byteHash, temp_iv, 8);
                    return temp_iv;
			}
		}
		#endregion

		#region properties setting
		private int bufferSize=128;
		/// <summary>
		/// The file loops read and write BufferSize bytes at a time, and Stop and Percent are
		/// checked or updated once per buffer.
		/// </summary>
		private int BufferSize
		{
			get
			{
				return bufferSize;
			}
			set
			{
				bufferSize = value;
			}
		}
		#endregion

		#region files methods
		/// <summary>
		/// getCrc reads FileIn from its current position to the end, so a caller must seek back
		/// before reading the file again.
		/// </summary>
		public string getCrc()
		{
			return getCrc(0);
		}
		public string getCrc(long length)
		{
			CRC CRC32 = new CRC();
			byte[] bArray = CRC32.ComputeHash(FileIn, length);
			return CRC32.crcToString(bArray);
		}
		#endregion

		#region Cryptography
		/// <summary>
		/// encrypt method encrypts the given bytes(plain data) and returns the result in bytes(cipher data)
		/// according to the two arguments - crypt algorithms and password. This method does not the high level
		/// frills you get with the steam versions, but fit best if you want to encrypt small data like database 
		/// passwords for e.g. to store an encryped database password in a disk file.
		/// </summary>
		/// <param name="encBytes">Data to encrypt</param>
		/// <param name="SymAlg">Symetric algorithm name</param>
		/// <param name="Password">Encryption password</param>
		/// <returns>Encrypted data</returns>
		public byte[] EncryptBytes(byte[] encBytes, string SymAlg, string Password)
		{
			UTF8Encoding WSEncode = new UTF8Encoding();
			
			byte[] temp;
            
			// The IV is built first because GenerateKey passes it on to CryptDeriveKey.
			byte[] IV = GenerateIV(SymAlg, Password);
            
			byte[] Key = GenerateKey(SymAlg, Password, IV);
            
			// Creating Appropriate crypt object
			SymmetricAlgorithm Alg = getAlg(SymAlg);
            
			// Operates on Stream classes
			MemoryStream MS = new MemoryStream();
			CryptoStream CS = new CryptoStream(MS,
				Alg.CreateEncryptor(Key, IV), 
				CryptoStreamMode.Write);
            
			// Writing the data length followed by the data
			MisaBex.Logical.Logic logic = new Logical.Logic();
            // A 4-byte big-endian length goes in front of the data inside the ciphertext, so 300
            // data bytes get 00 00 01 2C. DecryptBytes reads this count back to know how many
            // bytes follow.
            byte[] bbb = logic.Int2Byte(encBytes.Length);
            CS.Write(bbb, 0, bbb.Length);
            CS.Write(encBytes, 0, encBytes.Length);
            
			// FlushFinalBlock writes the padded last block, so it must come before MS.ToArray or
			// the output comes out short.
			CS.FlushFinalBlock();
			byte[] bb = MS.ToArray();
			temp = bb;
            
			WSEncode.GetString(bb);      
			CS.Close();
			return temp;
		} // End encrypt

		/// <summary>
		/// decrypt method decrypts the given bytes(cipher data) and returns the result in bytes(plain data)
		/// according to the two arguments(crypt algorithms and password).This method does not the high level
		/// frills you get with the steam versions, but fit best if you want to decrypt small data like database 
		/// passwords for e.g. an encryped database password stored in a disk file.
		/// </summary>
		/// <param name="decBytes">Data to decrypt</param>
		/// <param name="SymAlg">Symetric algorithm name</param>
		/// <param name="Password">Encryption password</param>
		/// <returns>Decrypted data</returns>
		public byte[] DecryptBytes(byte[] decBytes, string SymAlg, string Password)
		{
			UTF8Encoding WSEncode = new UTF8Encoding();

			// Intializing IV and key
			byte[] IV = GenerateIV (SymAlg, Password);
			byte[] Key = GenerateKey (SymAlg, Password, IV);
			
			// Creating the symetric crpyt object
			SymmetricAlgorithm Alg = getAlg(SymAlg);
			
			// Operates on streams
			MemoryStream MS = new MemoryStream(decBytes);	
			CryptoStream CRS = new CryptoStream(
				MS, Alg.CreateDecryptor (Key, IV), 
				CryptoStreamMode.Read);
			
			int read = 0, n;
			while((n = CRS.Read(decBytes, read, decBytes.Length - read)) > 0)
				read += n;
			byte[] bb = MS.ToArray();

			// Four bytes are read as a big-endian count, matching the prefix EncryptBytes writes.
			// decInt + 4 must not exceed decBytes.Length, or the copy below throws.
			byte[] decByte = new byte[4];
			for (int i =0;i<4;i++)
				decByte[i] = bb[i];

            MisaBex.Logical.Logic logic = new Logical.Logic();
            int decInt = logic.Byte2Int(decByte);
            
			byte[] temp = new byte[decInt];

            for (int i = 4; i < decInt + 4; i++)
				temp[i-4] = decBytes[i];

			CRS.Close();
			return temp;
		} // End Decrypt

		public string EncryptFile(string SymAlg, string Password)
		{
			try
			{
				byte[] data = new byte[BufferSize];
				byte[] decDataBuff = new byte[BufferSize];
				long position;
				long fileSize;
				int bytesRead;

				// This reads FileIn to its end and gives the CRC of the plain input.
				string fileCrc = getCrc();

				status = "Encrypting";

				SymmetricAlgorithm crypt = getAlg(SymAlg);
				CryptoStream CStream = null;
				if(crypt != null)
				{
					byte[] IV = GenerateIV (SymAlg, Password);
					byte[] Key = GenerateKey (SymAlg, Password, IV);
					CStream = new CryptoStream(FileOut, crypt.CreateEncryptor (Key, IV), CryptoStreamMode.Write);
				}

				position = 0;
				fileSize = FileIn.Length;
				// The rewind is needed because getCrc left the position at the end. Without it
				// Read returns 0, so position would never advance.
				FileIn.Seek(0, SeekOrigin.Begin);
				while(position < fileSize)
				{
					// Stop is checked once per buffer. A stopped run closes both files and returns
					// an empty string, leaving a partial output file behind.
					if(Stop)
					{
						closeIn();
						closeOut();
						return "";
					}
					bytesRead = FileIn.Read(data, 0, BufferSize);
						
					if(crypt != null)
						CStream.Write(data, 0, bytesRead);
					else
						FileOut.Write(data, 0, bytesRead);
					position += bytesRead;
					// fileSize is non-zero inside the loop, so there is no division by zero; 640
					// of 1280 bytes gives 50.
					percent = (int)((position*100)/(fileSize));
				}
                
				// The size returned is that of the encrypted output, which readers take as
				// the length of the encrypted data
				if(crypt != null)
				{
					// FlushFinalBlock adds the padding block before Position is read. With the
					// default PKCS7 padding, a 1000-byte file under an 8-byte block cipher reports
					// 1008, and without a cipher the size is the plain file length.
					CStream.FlushFinalBlock();
					fileSize = FileOut.Position;
					CStream.Close();
				}

				status = "Done";
				// The result is "size;crc;", which the wrapper appends after "name;alg;".
				return fileSize.ToString() + ";" + fileCrc + ";";
			}
			catch(Exception e)
			{
				throw new Exception(e.Message);
			}
			finally
			{
				closeIn();
				closeOut();
			}
		}// end EncryptFile

		public string DecryptFile(string SymAlg, string Password, long decLength)
		{
			try
			{
				status = "Decrypting";
				byte[] data = new byte[BufferSize];
				byte[] decDataBuff = new byte[BufferSize];
				long position = 0;
				long fileSize = 0;

				// A decLength of 0 means the whole input. Otherwise only the first decLength
				// bytes, capped at the file length, are decrypted.
				if(decLength == 0)
					fileSize = FileIn.Length;
				else
					fileSize = Math.Min(decLength, FileIn.Length);

				int bytesRead;
				// This CRC covers the whole encrypted input file regardless of decLength, and it
				// is what DecryptFile returns.
				string FileCrc = getCrc();

				SymmetricAlgorithm crypt = getAlg(SymAlg);
				CryptoStream CStream = null;
				if(crypt != null)
				{
					byte[] IV = GenerateIV (SymAlg, Password);
					byte[] Key = GenerateKey (SymAlg, Password, IV); 
					CStream = new CryptoStream(FileOut, crypt.CreateDecryptor (Key, IV), CryptoStreamMode.Write);
				}

				FileIn.Seek(0, SeekOrigin.Begin);
				while(position < fileSize)
				{
					if(Stop)
					{
						closeIn();
						closeOut();
						return "";
					}
					// Clipping to fileSize - position drops any bytes past decLength that were
					// read into the last buffer.
					bytesRead = (int)Math.Min(FileIn.Read(data, 0, BufferSize), (fileSize - position));
					if(crypt != null)
						CStream.Write(data, 0, bytesRead);
					else
						FileOut.Write(data, 0, bytesRead);

					position += bytesRead;
					percent = (int)((position*100)/(fileSize));
				}
                
				try
				{
					// Closing the CryptoStream writes the last decrypted block and also closes
					// FileOut.
					if(crypt != null)
						CStream.Close();               
				}
				catch
				{
					// a wrong password or a damaged file fails the final block
					throw;
				}
				status = "Done";
				return FileCrc;
			}
			catch(Exception e)
			{
				throw new Exception(e.Message);
			}
			finally
			{
				closeIn();
				closeOut();
			}
		} // end Decript file

		/// <summary>
		/// Close may be called again on a closed FileStream, so the finally blocks and the wrapper
		/// can both close the same files.
		/// </summary>
		public void closeIn()
		{
			FileIn.Close();
		}

		public void closeOut()
		{
			FileOut.Close();
		}

		/// <summary>
		/// This method hashes the given bytes and returns the hash as bytes
		/// </summary>
		/// <param name="hashBytes">Data to hash</param>
		/// <returns>Hash value</returns>
		public byte[] Hash(byte[] hashBytes)
		{
			//Sets the hashing object to MD5
			HashAlgorithm hash = new MD5CryptoServiceProvider();
			//hashes the value into the byte array
			byte[] bHashValue = hash.ComputeHash(hashBytes);
			hash = null;
			return bHashValue;
		}
		#endregion

		#region Properties (Encrypt and Decrypt Progress Status
		private int percent=0;
		private string status="";

		public int Percent
		{
			get
			{
				return percent;
			}
			set
			{
				percent = value;
			}
		}
		public string Status
		{
			get
			{
				return status;
			}
			set
			{
				status = value;
			}
		}
		private bool stop=false;
		public bool Stop
		{
			get
			{
				return stop;
			}
			set
			{
				stop = value;
			}
		}
		#endregion
	} // End Crypto class

	/// <summary>
	/// The signature matches the file-based Encrypt and Decrypt of CryptoWrap, so either can be
	/// invoked through this delegate.
	/// </summary>
	public delegate string AsyncDelegateEncDec(string FileIn, string FileOut, string symAlg, string Password, out int threadId);

	/// <summary>
	/// Wrapper class for accessing Crypto methods
	/// </summary>
	public class CryptoWrap
	{
		#region Variables and Constructors
		/// <summary>
		/// Each call replaces crypto with a new Crypto, so EndCrypt, Percent and Status always
		/// refer to the most recent operation.
		/// </summary>
		private Crypto crypto;
		public CryptoWrap()
		{
		}
		#endregion

		#region Cryptography String Based
		/// <summary>
		/// Encrypt encrypts a string(stringIn) with symetric algorithm depend on symAlg on the given Password return output string
		/// </summary>
		/// <param name="stringIn">String input to be encrypt</param>
		/// <param name="symAlg">Symetric algorithm</param>
		/// <param name="Password">Password used to Encrypt the data</param>
		/// <returns>Encrypted string</returns>
		public string Encrypt(string stringIn, string symAlg, string Password)
		{
			try
			{
				return Encrypt(stringIn, symAlg, Password, "none");
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		} // End Encrypt
		public string Encrypt(string stringIn, string symAlg, string Password, string format)
		{
			try
			{
				UTF8Encoding utfEncode = new UTF8Encoding();
				crypto = new Crypto();

				// UTF8Encode the data
				byte[] bIn = utfEncode.GetBytes(stringIn);
				byte[] bEnc = crypto.EncryptBytes(bIn, symAlg, Password);
                
				string strOut;

				switch(format.ToLower())
				{
					case "hex":
						strOut="";
						for(int i=0; i<bEnc.Length; i++)
							strOut += bEnc[i].ToString("X2");
						break;
					case "base64":
						strOut = Convert.ToBase64String(bEnc);
						break;
					case "none":
						strOut = utfEncode.GetString(bEnc);
						break;
					default:
						strOut = utfEncode.GetString(bEnc);
						break;
				}
				return strOut;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		}
		public byte[] Encrypt(byte[] bytesIn, string symAlg, string Password)
		{
			try
			{
				crypto = new Crypto();
				byte[] bEnc = crypto.EncryptBytes(bytesIn, symAlg, Password);
				return bEnc;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		}
		/// <summary>
		/// Decrypt the given string(stringIn) with the symetric algorithm depend on symAlg with Password returns 
		/// UTF8 plain text.
		/// </summary>
		/// <param name="stringIn">Encrypted string</param>
		/// <param name="symAlg">Algorithm name</param>
		/// <param name="Password">Encryption password</param>
		/// <returns>plain string (UTF8)</returns>
		public string Decrypt(string stringIn, string symAlg, string Password)
		{
			try
			{
				return Decrypt(stringIn, symAlg, Password, "none");
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		} // End Decrypt
		public string Decrypt(string stringIn, string symAlg, string Password, string format)
		{
			try
			{
				UTF8Encoding utfEncode = new UTF8Encoding();
				crypto = new Crypto();

				//Convert string into UTF encoded array of bytes
				byte[] bIn;
				switch(format.ToLower())
				{
					case "hex":
						if(stringIn == "")
							return "";
						// Two hex digits make one byte, so "0A1F" gives 0x0A, 0x1F. An odd final
						// digit is ignored because Length/2 rounds down.
						bIn = new byte[stringIn.Length/2];
						int j=0;
						for(int i=0; i<bIn.Length; i++)
						{
							string temp = new string(new char[] {stringIn[j], stringIn[j+1]});
							bIn[i] = byte.Parse(temp, System.Globalization.NumberStyles.HexNumber);
							j = j+2;
						}
						break;
					case "base64":
						bIn = Convert.FromBase64String(stringIn);
						break;
					case "none":
						bIn = utfEncode.GetBytes(stringIn);
						break;
					default:
						bIn = utfEncode.GetBytes(stringIn);
						break;
				}

				byte[] bOut = crypto.DecryptBytes(bIn, symAlg, Password);
				string strOut = utfEncode.GetString(bOut);

				return strOut;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		}
		public byte[] Decrypt(byte[] bytesIn, string symAlg, string Password)
		{
			try
			{
				crypto = new Crypto();
				byte[] bDec = crypto.DecryptBytes(bytesIn, symAlg, Password);
				return bDec;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		}
		#endregion

		#region Cryptography File Based
		public string Encrypt(string FileIn, string FileOut, string symAlg, string Password, out int threadId)
		{
			try
			{
				// Getting the file name from FileIn
				int startIndex = FileIn.LastIndexOf(@"\")+1;
				string FileName = FileIn.Substring(startIndex);

				// The returned record is "name;alg;size;crc;", holding the algorithm name as the
				// caller gave it, before the mapping below.
				string ret = FileName + ";" + symAlg + ";";

				// The instace of Managed Rijandel class is Rijndael
				// Resetting the symAlg to its original value.
				string Alg = symAlg;
				// Crypto knows only "Rijndael", for which GenerateKey makes a 32-byte key.
				if (Alg == "AES 256-bit")
					Alg = "Rijndael";

				crypto = new Crypto();	// new instance of Crypto class

				// Encrypting the FileIn using symAlg with Password and creating encrypted format using
				// FileOut 
				
				// Created the stream for reading/writing 
				crypto.CreateFileStreamIn(FileIn, FileMode.Open, FileAccess.Read);
				crypto.CreateFileStreamOut(FileOut, FileMode.Create, FileAccess.Write);

				ret += crypto.EncryptFile(Alg, Password);

				crypto.closeIn();
				crypto.closeOut();
                
				// returning the current thread Id in threadId
				threadId = System.AppDomain.GetCurrentThreadId();
                
				return ret;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		}
		public string Decrypt(string FileIn, string FileOut, string symAlg, string Pass, out int threadId)
		{
			try
			{
				// A decLength of 0 decrypts the whole input file.
				string ret = Decrypt (FileIn, FileOut, symAlg, Pass, 0, out threadId);
				// returning the current thread Id in threadId
				threadId = System.AppDomain.GetCurrentThreadId();

				return ret;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		}
		public string Decrypt(string FileIn, string FileOut, string symAlg, string Pass, long decLength, out int threadId)
		{
			try
			{
				string Alg = symAlg;
				if (Alg == "AES 256-bit")
					Alg = "Rijndael";
				string ret = "";

				crypto = new Crypto();

				crypto.CreateFileStreamIn(FileIn, FileMode.Open, FileAccess.Read);
				crypto.CreateFileStreamOut(FileOut, FileMode.Create, FileAccess.Write);
				
				ret += crypto.DecryptFile (Alg, Pass, decLength);
				
				crypto.closeIn();
				crypto.closeOut();

				threadId = System.AppDomain.GetCurrentThreadId();

				return ret;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message); 
			}
		}
		#endregion

		#region CryptoWrap Crc and Hash
		public string getFileCrc(string FilePath)
		{
			try
			{
				return getFileCrc(FilePath, 0);
			}
			catch(Exception exc)
			{
				throw new Exception("CRC: " + exc.Message); 
			}
		}
		public string getFileCrc(string FilePath, long length)
		{
			try
			{
				crypto = new Crypto();
				crypto.CreateFileStreamIn(FilePath, FileMode.Open, FileAccess.Read);
				string Crc = crypto.getCrc(length);
				crypto.closeIn();
				return Crc;
			}
			catch(Exception exc)
			{
				throw new Exception("CRC: " + exc.Message); 
			}
		}

		/// <summary>
		/// This method takes in a string and returns the hash of the string
		/// as a 16 character alphanumeric string.
		/// </summary>
		/// <param name="hashStr">String to hash</param>
		/// <returns>16 character alphanumeric hash</returns>
		public string Hash (string hashStr)
		{
			try
			{
				//Create a new UTF8 encoder
				UTF8Encoding utf = new UTF8Encoding();
				//Intialize(Call empty constructor) the Hashing object
				crypto = new Crypto();
				//encode the string
				byte[]bytehash = utf.GetBytes(hashStr);
				//Hash the bytes
				byte[]hashb = crypto.Hash(bytehash); 
				string hashstr = "";
				char c = '0';
				int b,modb;
                
				//converts the bytes into 16 charachter AlphaNumericString 
				string TempStr = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                
				// Limiting the charactors intions to 16
				for(int i = 0; i < 16; i++)
				{
					b = hashb[i]; // Convert one by one character of hashb array 
					modb = b%36; // from the mod with 36
					hashstr = hashstr + TempStr.Substring(modb,1);// put it into a tempString.
				}
				return hashstr;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		}

		public string HashX2(string input)
		{
			crypto = new Crypto();
			byte[] ptBytes = UTF8Encoding.UTF8.GetBytes(input);
			byte[] hashBytes = crypto.Hash(ptBytes);

			string xdata="";
			// Two uppercase hex digits for each of the 16 MD5 bytes give 32 characters.
			for(int i=0; i<hashBytes.Length; i++)
				xdata += hashBytes[i].ToString("X2"); // convert to hex string with two places filled in byte string

			return xdata;
		}

		/// <summary>
		/// Hash returns the hash code of a the given byte array.
		/// </summary>
		/// <param name="hashBytes">Data to hash</param>
		/// <returns>Hash value</returns>
		public byte[] Hash(byte[] hashBytes)
		{
			try
			{
				crypto = new Crypto();
				byte[]hash = crypto.Hash(hashBytes);
				return hash;
			}
			catch(Exception exc)
			{
				throw new Exception(exc.Message);
			}
		}
		#endregion

		#region Wrapper methods
		/// <summary>
		/// The loops check Stop once per buffer, so stopping takes effect after the current buffer.
		/// Before any operation crypto is null and nothing happens.
		/// </summary>
		public void EndCrypt()
		{
			if(crypto != null)
				crypto.Stop = true;
		}
		#endregion

		#region Properties
		public int Percent
		{
			get
			{
				try
				{
					// Before any operation crypto is null, and the exception that raises is caught
					// so that 0 is returned.
					return crypto.Percent;
				}
				catch
				{
					return 0;
				}
			}
			set
			{
				try
				{
					crypto.Percent = value;
				}
				catch
				{
				}
			}
		}
		public string Status
		{
			get
			{
				// As Percent: no status before a crypt has started
				try
				{
					return crypto.Status;
				}
				catch
				{
					return "";
				}
			}
			set
			{
				crypto.Status = value;
			}
		}
		#endregion
	}//End Wrapper class
}// End Main name Space
