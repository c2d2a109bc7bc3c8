// Replacement for the OpenSSL.NET library (ManagedOpenSsl): only the members that RaldeNex's CertFile
// calls, doing the work with BouncyCastle.
using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace OpenSSL.Core
{
    public class OpenSslException : Exception
    {
        public OpenSslException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>A memory BIO: bytes to read from, or a buffer that is written to.</summary>
    public class BIO : IDisposable
    {
        private readonly MemoryStream stream;

        public BIO(byte[] buf)
        {
            stream = new MemoryStream(buf, false);
        }

        private BIO()
        {
            stream = new MemoryStream();
        }

        public static BIO MemoryBuffer()
        {
            return new BIO();
        }

        internal Stream Stream
        {
            get { return stream; }
        }

        public ArraySegment<byte> ReadBytes()
        {
            return new ArraySegment<byte>(stream.ToArray());
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}

namespace OpenSSL.X509
{
    using OpenSSL.Core;

    /// <summary>A PKCS#12 store opened with its password: the private key and the certificate that matches it.</summary>
    public class PKCS12 : IDisposable
    {
        private readonly AsymmetricKeyParameter key;
        private string password;

        public PKCS12(BIO bio, string password)
        {
            Pkcs12Store store = new Pkcs12Store();
            try
            {
                store.Load(bio.Stream, password.ToCharArray());
            }
            catch (Exception e)
            {
                throw new OpenSslException("PKCS12 parse error", e);
            }
            this.password = password;
            foreach (string alias in store.Aliases)
            {
                if (store.IsKeyEntry(alias))
                {
                    key = store.GetKey(alias).Key;
                }
            }
            if (key == null)
            {
                throw new OpenSslException("PKCS12 holds no private key");
            }
            // As PKCS12_parse: the certificate is the one whose public key belongs to the private key.
            foreach (string alias in store.Aliases)
            {
                X509CertificateEntry[] entries = store.IsKeyEntry(alias) ? store.GetCertificateChain(alias) : new[] { store.GetCertificate(alias) };
                foreach (X509CertificateEntry entry in entries ?? new X509CertificateEntry[0])
                {
                    RsaKeyParameters publicKey = entry.Certificate.GetPublicKey() as RsaKeyParameters;
                    if (publicKey != null && key is RsaKeyParameters && publicKey.Modulus.Equals(((RsaKeyParameters)key).Modulus))
                    {
                        Certificate = new X509Certificate(entry.Certificate, key);
                    }
                }
            }
        }

        public X509Certificate Certificate { get; private set; }

        public void NewPass(string oldPassword, string newPassword)
        {
            if (oldPassword != password)
            {
                throw new OpenSslException("PKCS12 mac verify failure");
            }
            password = newPassword;
        }

        public void Write(BIO bio)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            X509CertificateEntry[] chain = Certificate == null ? new X509CertificateEntry[0] : new[] { new X509CertificateEntry(Certificate.Certificate) };
            store.SetKeyEntry("key", new AsymmetricKeyEntry(key), chain);
            store.Save(bio.Stream, password.ToCharArray(), new SecureRandom());
        }

        public void Dispose()
        {
        }
    }

    public class X509Certificate
    {
        internal X509Certificate(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter key)
        {
            Certificate = certificate;
            PrivateKey = new Crypto.CryptoKey(key);
        }

        internal Org.BouncyCastle.X509.X509Certificate Certificate { get; private set; }

        public Crypto.CryptoKey PrivateKey { get; private set; }
    }
}

namespace OpenSSL.Crypto
{
    public class CryptoKey
    {
        private readonly AsymmetricKeyParameter key;

        internal CryptoKey(AsymmetricKeyParameter key)
        {
            this.key = key;
        }

        public RSA GetRSA()
        {
            return new RSA((RsaKeyParameters)key);
        }
    }

    public class RSA
    {
        public enum Padding
        {
            PKCS1
        }

        private readonly RsaKeyParameters key;

        internal RSA(RsaKeyParameters key)
        {
            this.key = key;
        }

        /// <summary>RSA_private_encrypt: PKCS#1 type 1 padding, then the private key operation.</summary>
        public byte[] PrivateEncrypt(byte[] msg, Padding padding)
        {
            IAsymmetricBlockCipher cipher = new Pkcs1Encoding(new RsaEngine());
            cipher.Init(true, key);
            return cipher.ProcessBlock(msg, 0, msg.Length);
        }
    }
}
