using System;
using System.IO;
using System.Security.Cryptography;

namespace HomeSeerShared
{
    /// <summary>
    /// AES (CBC, PKCS7) streams over another stream. The AES key is the SHA-256 of the given key
    /// (any length, e.g. a 20-byte SHA-1). The stream starts with a random IV, followed by the
    /// encrypted data, whose first block is a fixed marker so that a wrong key is detected.
    /// Disposing a returned stream flushes the final block and disposes the inner stream.
    /// </summary>
    public static class AesCryptoStream
    {
        private const int IV_SIZE = 16;
        private static readonly byte[] MARKER = { 0x48, 0x53, 0x53, 0x68, 0x61, 0x72, 0x65, 0x64, 0x41, 0x45, 0x53, 0x76, 0x31, 0x00, 0x00, 0x01 };

        public static Stream CreateEncryptionStream(byte[] key, Stream inner)
        {
            if (inner == null)
            {
                throw new ArgumentNullException(nameof(inner));
            }
            byte[] iv = RandomNumberGenerator.GetBytes(IV_SIZE);
            ICryptoTransform encryptor;
            using (Aes aes = CreateAes(key))
            {
                encryptor = aes.CreateEncryptor(aes.Key, iv);
            }
            inner.Write(iv, 0, iv.Length);
            CryptoStream stream = new CryptoStream(inner, encryptor, CryptoStreamMode.Write, false);
            stream.Write(MARKER, 0, MARKER.Length);
            return stream;
        }

        /// <summary>
        /// The IV and marker are read on the first read; a wrong key or data that was not written
        /// by CreateEncryptionStream then throws CryptographicException.
        /// </summary>
        public static Stream CreateDecryptionStream(byte[] key, Stream inner)
        {
            if (inner == null)
            {
                throw new ArgumentNullException(nameof(inner));
            }
            return new DecryptionStream(CreateAes(key).Key, inner);
        }

        private static Aes CreateAes(byte[] key)
        {
            if (key == null || key.Length == 0)
            {
                throw new ArgumentException("A key is needed", nameof(key));
            }
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = SHA256.HashData(key);
            return aes;
        }

        /// <summary>
        /// Reads the IV and checks the marker before the first byte of data is returned.
        /// </summary>
        private sealed class DecryptionStream : Stream
        {
            private readonly byte[] aesKey;
            private Stream inner;
            private CryptoStream crypto;

            public DecryptionStream(byte[] aesKey, Stream inner)
            {
                this.aesKey = aesKey;
                this.inner = inner;
            }

            public override bool CanRead
            {
                get { return inner != null; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return Start().Read(buffer, offset, count);
            }

            public override int Read(Span<byte> buffer)
            {
                return Start().Read(buffer);
            }

            public override void Flush()
            {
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
                throw new NotSupportedException();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (crypto != null)
                    {
                        // The data may not have been read to its end; the inner stream is closed
                        // below either way.
                        try
                        {
                            crypto.Dispose();
                        }
                        catch (CryptographicException)
                        {
                        }
                        crypto = null;
                    }
                    inner?.Dispose();
                    inner = null;
                }
                base.Dispose(disposing);
            }

            private CryptoStream Start()
            {
                if (crypto != null)
                {
                    return crypto;
                }
                if (inner == null)
                {
                    throw new ObjectDisposedException(nameof(DecryptionStream));
                }

                byte[] iv = new byte[IV_SIZE];
                if (ReadFully(inner, iv) != IV_SIZE)
                {
                    throw new CryptographicException("The encrypted stream is too short");
                }
                ICryptoTransform decryptor;
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    decryptor = aes.CreateDecryptor(aesKey, iv);
                }
                CryptoStream stream = new CryptoStream(inner, decryptor, CryptoStreamMode.Read, true);
                byte[] marker = new byte[MARKER.Length];
                int read = ReadFully(stream, marker);
                if (read != MARKER.Length || !CryptographicOperations.FixedTimeEquals(marker, MARKER))
                {
                    throw new CryptographicException("Wrong key or not an encrypted stream");
                }
                crypto = stream;
                return crypto;
            }

            private static int ReadFully(Stream stream, byte[] buffer)
            {
                int total = 0;
                while (total < buffer.Length)
                {
                    int read = stream.Read(buffer, total, buffer.Length - total);
                    if (read == 0)
                    {
                        break;
                    }
                    total += read;
                }
                return total;
            }
        }
    }
}
