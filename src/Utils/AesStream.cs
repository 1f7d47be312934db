using System;
using System.IO;
using System.Security.Cryptography;

namespace AlneNex.Utils
{
	/// <summary>
	/// Encrypts what is written to it, or decrypts what is read from it, with AES in CBC mode under
	/// a key derived from a password. The stream starts with the salt, the IV and a check value of
	/// the password, then holds the ciphertext. The underlying stream is left open.
	/// </summary>
	internal class AesStream : Stream
	{
		/// <summary>
		/// When encrypt is true the stream is write-only and writes its head at once; otherwise it
		/// is read-only, reads the head and throws a CryptographicException for a wrong password.
		/// </summary>
		public AesStream(Stream stream, string password, int keySize, bool encrypt)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (password == null)
				throw new ArgumentNullException("password");

			m_aes = Aes.Create();
			m_aes.KeySize = keySize;

			byte[] salt = new byte[SaltSize];
			if (encrypt)
			{
				RandomNumberGenerator.Fill(salt);
				m_aes.GenerateIV();
			}
			else
			{
				byte[] iv = new byte[m_aes.BlockSize / 8];
				stream.ReadExactly(salt);
				stream.ReadExactly(iv);
				m_aes.IV = iv;
			}

			// The derived bytes hold the key followed by the check value, so the check value
			// tells nothing of the key.
			int keyLength = keySize / 8;
			byte[] derived = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, keyLength + CheckSize);
			m_aes.Key = derived.AsSpan(0, keyLength).ToArray();
			byte[] check = derived.AsSpan(keyLength).ToArray();

			if (encrypt)
			{
				stream.Write(salt);
				stream.Write(m_aes.IV);
				stream.Write(check);
				m_cryptoStream = new CryptoStream(stream, m_aes.CreateEncryptor(), CryptoStreamMode.Write, true);
			}
			else
			{
				byte[] storedCheck = new byte[CheckSize];
				stream.ReadExactly(storedCheck);
				if (!CryptographicOperations.FixedTimeEquals(check, storedCheck))
				{
					m_aes.Dispose();
					throw new CryptographicException("The password does not match the encrypted stream.");
				}
				m_cryptoStream = new CryptoStream(stream, m_aes.CreateDecryptor(), CryptoStreamMode.Read, true);
			}
		}

		public override bool CanRead
		{
			get
			{
				return m_cryptoStream.CanRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return m_cryptoStream.CanWrite;
			}
		}

		public override long Length
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override void Flush()
		{
			m_cryptoStream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return m_cryptoStream.Read(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			m_cryptoStream.Write(buffer, offset, count);
		}

		/// <summary>
		/// Disposing the crypto stream writes the last, padded block when encrypting.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && m_cryptoStream != null)
			{
				m_cryptoStream.Dispose();
				m_aes.Dispose();
				m_cryptoStream = null;
			}

			base.Dispose(disposing);
		}

		private const int SaltSize = 16;
		private const int CheckSize = 32;
		private const int Iterations = 100000;

		private Aes m_aes;
		private CryptoStream m_cryptoStream;
	}
}
