/*
 * Encrypts and decrypts with DES in two ways. Files written by WriteFile carry a header of the
 * signature bytes and the 20-byte SHA-1 hash of the plain data. The DES key and IV are that hash's
 * first and second 8 bytes, so ReadFile needs only the file to decrypt it, and it returns data
 * without the header unchanged. The string and byte overloads instead derive an 8-byte key and
 * then an 8-byte IV from a password with PasswordDeriveBytes; strings are encrypted as UTF-16
 * bytes and carried as Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Valsaza
{
	public class CryptoUtils
	{
		/// <summary>
		/// Length in bytes of a SHA-1 digest; the file header is Signature.Length plus this, 24
		/// bytes.
		/// </summary>
		public static readonly int			Sha1HashLength = 20;
		
		private static readonly byte[] 		Signature = Encoding.UTF8.GetBytes("JMBX");

		/// <summary>
		/// Combines the base encryption bytes (which is is intended to be just unique across installations) along with a user-provided password to create the encryption key & initialization vector
		/// </summary>
		private static PasswordDeriveBytes PDB(string password)
		{
			// A new instance per call restarts the derived byte stream, so the first GetBytes(8)
			// gives the key and the second gives the IV, matching between Encrypt and Decrypt.
			return new PasswordDeriveBytes(password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
		}
	    public static byte[] GetEncryptedFileHash(string path)
	    {
        	byte[] hash = null;
            
            if (IsEncryptedFile(path)) {
        		// Reads the 20 stored hash bytes after the signature without decrypting; returns
        		// null when the file lacks the header.
        		hash = FileUtils.ReadFile(path, Signature.Length, Sha1HashLength);
            }

            return hash;
        }
		public static void WriteFile(string path, byte[] data)
		{
			BinaryWriter writer = null;
			try {
				byte[] Key = new byte[8];
				byte[] IV = new byte[8];
			    byte[] hash = CalcHash(data);
			    Buffer.BlockCopy(hash, 0, Key, 0, Key.Length);
			    Buffer.BlockCopy(hash, 8, IV, 0, IV.Length);

                // CreateNew throws an IOException if the file already exists, so an existing file
                // is never overwritten.
                writer = new BinaryWriter(new FileStream(path, FileMode.CreateNew));
                writer.Write(Signature, 0, Signature.Length);
                writer.Write(hash, 0, hash.Length);
                // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so the
                // ciphertext runs from offset 24 to the end of the file.
                writer.Write(Encrypt(data, 0, data.Length, Key, IV)); 
			}
			finally {
				if (writer != null) {
					writer.Close();
				}
			}
		}
		public static byte[] ReadFile(string path)
		{
			byte[] data = FileUtils.ReadFile(path);
			// Data without the signature, or shorter than the 24-byte header, is returned
			// unchanged.
			if (IsEncryptedData(data)) {
				byte[] Key = new byte[8];
				byte[] IV = new byte[8];
	
				byte[] hash = new byte[Sha1HashLength];
				Buffer.BlockCopy(data, Signature.Length, hash, 0, Sha1HashLength);
				Buffer.BlockCopy(hash, 0, Key, 0, Key.Length);
				Buffer.BlockCopy(hash, 8, IV, 0, IV.Length);
			    Buffer.BlockCopy(data, Signature.Length, hash, 0, hash.Length);
			    
			    // Ciphertext starts after the header; for a 100-byte file, the 76 bytes from
			    // offset 24 are decrypted.
			    return Decrypt(data, Signature.Length + hash.Length, data.Length - Signature.Length - hash.Length, Key, IV);
			}
			return data;
		}
		public static byte[] CalcHash(byte[] data)
		{
			HashAlgorithm hashAlgorithm = new SHA1CryptoServiceProvider();
			return hashAlgorithm.ComputeHash(data);
		}
		public static string Encrypt(string clearText, string password)
		{
			if (clearText == null) return null;
			
			// Encoding.Unicode is UTF-16, two bytes per character, and Decrypt decodes with the
			// same encoding.
			byte[] clearData = Encoding.Unicode.GetBytes(clearText);
			PasswordDeriveBytes pdb = PDB(password);
			byte[] encryptedData = Encrypt(clearData, pdb.GetBytes(8), pdb.GetBytes(8));
			return Convert.ToBase64String(encryptedData, 0, encryptedData.Length); 
		}
		public static byte[] Encrypt(byte[] clearData, string password)
		{
			PasswordDeriveBytes pdb = PDB(password);
			return Encrypt(clearData, pdb.GetBytes(8), pdb.GetBytes(8));
		}
		public static string Decrypt(string cipherText, string password)
		{
			if (cipherText == null) return null;
			
			byte[] cipherData = Convert.FromBase64String(cipherText);
			PasswordDeriveBytes pdb = PDB(password);
			byte[] clearData = Decrypt(cipherData, pdb.GetBytes(8), pdb.GetBytes(8));
			return Encoding.Unicode.GetString(clearData, 0, clearData.Length);
		}
		public static byte[] Decrypt(byte[] cipherData, string password)
		{
			PasswordDeriveBytes pdb = PDB(password);
			return Decrypt(cipherData, pdb.GetBytes(8), pdb.GetBytes(8));
		}
		private static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
		{
			return Encrypt(clearData, 0, clearData.Length, Key, IV);
		}
		private static byte[] Encrypt(byte[] clearData, int offset, int length, byte[] Key, byte[] IV) 
		{
			MemoryStream ms = new MemoryStream();
			DES			  alg = DES.Create(); 
			alg.Key = Key; 
			alg.IV = IV; 
			CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write); 
			cs.Write(clearData, offset, length); 
			// Closing the CryptoStream flushes the final padded block into ms. With the default
			// PKCS7 padding, output is rounded up to whole 8-byte blocks, so 10 bytes become 16
			// and 16 become 24.
			cs.Close(); 
			return ms.ToArray(); 
		} 

		private static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
		{
			return Decrypt(cipherData, 0, cipherData.Length, Key, IV);
		}
		private static byte[] Decrypt(byte[] cipherData, int offset, int length, byte[] Key, byte[] IV)
		{
			MemoryStream ms = new MemoryStream(); 
			DES alg = DES.Create(); 
			alg.Key = Key; 
			alg.IV = IV; 
			CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write); 
			cs.Write(cipherData, offset, length); 
			// Closing completes the last block and strips the padding; a wrong key or IV usually
			// shows up here as a CryptographicException for bad padding.
			cs.Close(); 
			return ms.ToArray(); 
		} 
		private static bool IsEncryptedFile(string path)
		{
			// Reads only the 24 header bytes; a null result from FileUtils.ReadFile counts as not
			// encrypted.
			byte[] data = FileUtils.ReadFile(path, 0, Signature.Length + Sha1HashLength);
			if (data == null) return false;
			return IsEncryptedData(data);
		}
		private static bool IsEncryptedData(byte[] data)
		{
			// Only the length and the signature are checked; the stored hash is not compared with
			// anything here.
			if (data.Length < Signature.Length + Sha1HashLength) return false;
			
			for (int i = 0; i < Signature.Length; i++) {
				if (data[i] != Signature[i]) return false;
			}

			return true;
		}	
	}
}
