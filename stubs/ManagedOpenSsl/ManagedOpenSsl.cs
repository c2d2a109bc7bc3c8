// Replacement for the OpenSSL.NET library (ManagedOpenSsl): only the members that RaldeNex's CertFile
// calls, doing the work with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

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

    /// <summary>
    /// A PKCS#12 file opened with its password as PKCS12_parse does: the MAC is checked, every bag is
    /// read (nested SafeContents too, bag attributes aside), and the certificate is the one whose
    /// public key belongs to the private key.
    /// </summary>
    public class PKCS12 : IDisposable
    {
        private AsymmetricKeyParameter key;
        private string password;

        public PKCS12(BIO bio, string password)
        {
            List<Org.BouncyCastle.X509.X509Certificate> certificates = new List<Org.BouncyCastle.X509.X509Certificate>();
            try
            {
                byte[] data = bio.ReadBytes().Array;
                Pfx pfx = Pfx.GetInstance(Asn1Object.FromByteArray(data));
                // ConvertToDefiniteLength computes the MAC anew under the given password.
                MacData mac = Pfx.GetInstance(Asn1Object.FromByteArray(Pkcs12Utilities.ConvertToDefiniteLength(data, password.ToCharArray()))).MacData;
                if (pfx.MacData != null && !Arrays.AreEqual(mac.Mac.GetDigest(), pfx.MacData.Mac.GetDigest()))
                {
                    throw new OpenSslException("PKCS12 mac verify failure");
                }
                byte[] authSafe = Asn1OctetString.GetInstance(pfx.AuthSafe.Content).GetOctets();
                foreach (ContentInfo info in AuthenticatedSafe.GetInstance(Asn1Object.FromByteArray(authSafe)).GetContentInfo())
                {
                    byte[] contents;
                    if (info.ContentType.Equals(PkcsObjectIdentifiers.Data))
                    {
                        contents = Asn1OctetString.GetInstance(info.Content).GetOctets();
                    }
                    else
                    {
                        EncryptedData encrypted = EncryptedData.GetInstance(info.Content);
                        AlgorithmIdentifier algorithm = encrypted.EncryptionAlgorithm;
                        IBufferedCipher cipher = (IBufferedCipher)PbeUtilities.CreateEngine(algorithm.Algorithm.Id);
                        cipher.Init(false, PbeUtilities.GenerateCipherParameters(algorithm.Algorithm, password.ToCharArray(), algorithm.Parameters));
                        contents = cipher.DoFinal(encrypted.Content.GetOctets());
                    }
                    ReadBags(Asn1Sequence.GetInstance(Asn1Object.FromByteArray(contents)), password.ToCharArray(), certificates);
                }
            }
            catch (OpenSslException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new OpenSslException("PKCS12 parse error", e);
            }
            if (key == null)
            {
                throw new OpenSslException("PKCS12 holds no private key");
            }
            this.password = password;
            // Of several certificates matching the key, this stub keeps the last one, and a key
            // that is not RSA leaves Certificate null. PKCS12_parse instead keeps the first match
            // and compares keys of any type it supports.
            foreach (Org.BouncyCastle.X509.X509Certificate certificate in certificates)
            {
                RsaKeyParameters publicKey = certificate.GetPublicKey() as RsaKeyParameters;
                if (publicKey != null && key is RsaKeyParameters && publicKey.Modulus.Equals(((RsaKeyParameters)key).Modulus))
                {
                    Certificate = new X509Certificate(certificate, key);
                }
            }
        }

        private void ReadBags(Asn1Sequence bags, char[] password, List<Org.BouncyCastle.X509.X509Certificate> certificates)
        {
            foreach (Asn1Encodable item in bags)
            {
                SafeBag bag = SafeBag.GetInstance(item);
                if (bag.BagID.Equals(PkcsObjectIdentifiers.Pkcs8ShroudedKeyBag))
                {
                    key = PrivateKeyFactory.CreateKey(PrivateKeyInfoFactory.CreatePrivateKeyInfo(password, EncryptedPrivateKeyInfo.GetInstance(bag.BagValue)));
                }
                else if (bag.BagID.Equals(PkcsObjectIdentifiers.KeyBag))
                {
                    key = PrivateKeyFactory.CreateKey(PrivateKeyInfo.GetInstance(bag.BagValue));
                }
                else if (bag.BagID.Equals(PkcsObjectIdentifiers.CertBag))
                {
                    certificates.Add(new X509CertificateParser().ReadCertificate(Asn1OctetString.GetInstance(CertBag.GetInstance(bag.BagValue).CertValue).GetOctets()));
                }
                else if (bag.BagID.Equals(PkcsObjectIdentifiers.SafeContentsBag))
                {
                    ReadBags(Asn1Sequence.GetInstance(bag.BagValue), password, certificates);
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
            // This stub rebuilds the file from the key and the matched certificate alone, under
            // the alias key and with fresh salts. OpenSSL.NET writes the parsed PKCS12 structure
            // itself, so any other certificates and bag attributes the library would keep are
            // dropped here.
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
