using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MisaBex.Crypto;
using MisaBex.Logical;
using Xunit;

namespace BigMail.Tests
{
	[Collection("servers")]
	public class MisaBexTests
	{
		[Fact]
		public void RijndaelRoundTripsStringsAndBytes()
		{
			CryptoWrap cw = new CryptoWrap();
			string enc = cw.Encrypt("BigMail:user@example.com", "Rijndael", "key", "base64");
			Assert.Equal("BigMail:user@example.com", cw.Decrypt(enc, "Rijndael", "key", "base64"));

			byte[] plain = Encoding.UTF8.GetBytes("a descriptor;with;fields");
			byte[] cipher = cw.Encrypt(plain, "Rijndael", "key");
			Assert.NotEqual(plain, cipher);
			Assert.Equal(plain, cw.Decrypt(cipher, "Rijndael", "key"));
		}

		[Fact]
		public void EncryptedFileSizeAndCrcAreThoseOfTheEncryptedData()
		{
			string dir = Servers.NewFolder();
			byte[] plain = Encoding.ASCII.GetBytes(new string('x', 62));
			File.WriteAllBytes(dir + "in.txt", plain);
			// an older, longer file of the same name is replaced
			File.WriteAllBytes(dir + "out.bma", new byte[1000]);
			CryptoWrap cw = new CryptoWrap();
			int id;

			// in.txt;Rijndael;size;crc of the plain file;
			string[] key = cw.Encrypt(dir + "in.txt", dir + "out.bma", "AES 256-bit", "pass", out id).Split(';');
			long size = long.Parse(key[2]);
			Assert.Equal(new FileInfo(dir + "out.bma").Length, size);
			Assert.Equal(64, size);
			Assert.Equal(cw.getFileCrc(dir + "in.txt"), key[3]);

			// the descriptor is appended to the .bma: the CRC and the decryption take the first size bytes
			string crc = cw.getFileCrc(dir + "out.bma");
			File.AppendAllText(dir + "out.bma", "descriptor" + "DetInBma");
			Assert.Equal(crc, cw.getFileCrc(dir + "out.bma", size));
			cw.Decrypt(dir + "out.bma", dir + "back.txt", "AES 256-bit", "pass", size, out id);
			Assert.Equal(plain, File.ReadAllBytes(dir + "back.txt"));

			// a wrong password fails instead of giving a file
			Assert.ThrowsAny<Exception>(() => cw.Decrypt(dir + "out.bma", dir + "wrong.txt", "AES 256-bit", "wrong", size, out id));

			// a length past the end of the file takes the file as it is
			cw.Encrypt(dir + "in.txt", dir + "whole.bma", "AES 256-bit", "pass", out id);
			Assert.True(Task.Run(() => cw.Decrypt(dir + "whole.bma", dir + "back2.txt", "AES 256-bit", "pass", size + 100, out id)).Wait(20000));
			Assert.Equal(plain, File.ReadAllBytes(dir + "back2.txt"));
		}

		[Fact]
		public void CrcIsTheStandardCrc32OfEachStream()
		{
			CRC crc = new CRC();
			byte[] check = Encoding.ASCII.GetBytes("123456789");
			Assert.Equal("CBF43926", crc.crcToString(crc.ComputeHash(new MemoryStream(check), 0)));
			// the same instance starts afresh
			Assert.Equal("CBF43926", crc.crcToString(crc.ComputeHash(new MemoryStream(check), 0)));
		}

		[Fact]
		public void LogicConvertsIntegersAndSplitsStrings()
		{
			Logic l = new Logic();
			byte[] b = l.Int2Byte(0x01020304);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, b);
			Assert.Equal(0x01020304, l.Byte2Int(b));

			string s = "a;b;-;c";
			Assert.Equal("a", l.nextSubString(ref s, ";"));
			Assert.Equal("b", l.nextSubString(ref s, ";-;"));
			Assert.Equal("c", l.nextSubString(ref s, ";"));
			Assert.Equal("", s);
			Assert.Equal("", l.nextSubString(ref s, ";"));
		}
	}
}
