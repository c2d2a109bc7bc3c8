/*
 * Wraps one X.509 certificate, sometimes with its private key from a PKCS#12 store, and signs,
 * verifies and exports with BouncyCastle. The password constructors set alias, certificate and
 * key. The certificate-only constructors leave alias and key null, so Sign and the password Export
 * then throw. Sign and Verify branch on IsGMCert. For an SM3withSM2 certificate they rebuild the
 * keys on the sm2p256v1 curve, sign or verify with SM2Signer and the static userId, and pass
 * signatures as 64 raw bytes: r then s, 32 bytes each. Other certificates use the signer named by
 * the certificate's signature algorithm.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Text;


namespace RaldeNex.Model
{
    class BCX509Certificate
    {
        /// <summary>
        /// Selects which distinguished-name attribute GetNameInfo reads; each member maps to
        /// exactly one X509Name OID.
        /// </summary>
        public enum BCX509NameType
        {
            C,
            ST,
            L,
            O,
            E,
            OU,
            CN,
            SERIALNUMBER
        };

        private string alias;
        private X509Certificate certificate;
        private AsymmetricKeyParameter priKey;

        /// <summary>
        /// The FileStream opened here is closed by the stream constructor, also when loading fails.
        /// </summary>
        public BCX509Certificate(string certPath, string passwd) : this(new FileStream(certPath, FileMode.Open, FileAccess.Read), passwd)
        {
        }
        public BCX509Certificate(byte[] certBytes, string passwd) :this(new MemoryStream(certBytes,false),passwd)
        {
        }
        /// <summary>
        /// Loads a PKCS#12 store and keeps only the first alias that holds a private key. The
        /// stream is closed here, even when loading fails, so callers must not reuse it.
        /// </summary>
        public BCX509Certificate(Stream certStream, string passwd)
        {
            Pkcs12Store store = new Pkcs12Store();

            try
            {
                // A null passwd fails on ToCharArray inside the try, so the finally block still
                // closes the stream.
                store.Load(certStream, passwd.ToCharArray());
            }
            finally
            {
                certStream.Close();
            }

            // Aliases are visited in the store's enumeration order; the first alias holding a key
            // is chosen and any later key entries are not loaded.
            foreach (object entry in store.Aliases)
            {
                string entryKey = entry as string;
                if (store.IsKeyEntry(entryKey))
                {
                    alias = entryKey;
                    break;
                }
            }

            // A store that holds only certificates leaves alias null and ends here with
            // NotImplementedException.
            if (alias == null)
            {
                throw new NotImplementedException("Alias");
            }

            // Key and certificate are both read under the chosen alias, so the pair kept by this
            // object belongs to the same entry.
            priKey = store.GetKey(alias).Key;
            certificate = store.GetCertificate(alias).Certificate;
        }

        public BCX509Certificate(string certPath) : this(new FileStream(certPath, FileMode.Open, FileAccess.Read))
        {
        }
        public BCX509Certificate(byte[] certBytes) : this(new MemoryStream(certBytes, false))
        {
        }
        /// <summary>
        /// Reads one certificate with no private key from the stream and closes the stream in every
        /// case; the null key and alias make this instance usable only for reading, Export() and
        /// Verify.
        /// </summary>
        public BCX509Certificate(Stream certStream)
        {
            var par = new X509CertificateParser();
            try
            {
                certificate = par.ReadCertificate(certStream);
            }
            finally
            {
                certStream.Close();
            }

            priKey = null;
            alias = null;
        }

        public X509Certificate Certificate
        {
            get
            {
                return this.certificate;               
            }
        }

        public AsymmetricKeyParameter PrivateKey
        {
            get
            {
                return priKey;
            }
        }

        public AsymmetricKeyParameter PublicKey
        {
            get
            {
                return Certificate.GetPublicKey(); 
            }
        }

        public string Subject
        {
            get
            {
                return Certificate.SubjectDN.ToString();
            }
        }
        public bool IsGMCert
        {
            get
            {
                // Exact, case-sensitive comparison of the certificate's signature algorithm name
                // with "SM3withSM2"; this one flag picks the SM2 or the generic path in Sign and
                // Verify.
                return sm2AlgName.Equals(Certificate.SigAlgName);
            }
        }

        /// <summary>
        /// Reads one attribute from the issuer or subject name and returns its first value in the
        /// name's order, or null when the attribute is absent. For a subject with OU=x and OU=y,
        /// asking for OU gives "x".
        /// </summary>
        public string GetNameInfo(BCX509NameType nameType,bool forIssuer)
        {
            var name = forIssuer ? Certificate.IssuerDN : Certificate.SubjectDN;
            DerObjectIdentifier oid = null;
            switch(nameType)
            {
                case BCX509NameType.C:
                    oid = X509Name.C;
                    break;
                case BCX509NameType.CN:
                    oid = X509Name.CN;
                    break;
                case BCX509NameType.E:
                    oid = X509Name.E;
                    break;
                case BCX509NameType.L:
                    oid = X509Name.L;
                    break;
                case BCX509NameType.O:
                    oid = X509Name.O;
                    break;
                case BCX509NameType.OU:
                    oid = X509Name.OU;
                    break;
                case BCX509NameType.ST:
                    oid = X509Name.ST;
                    break;
                case BCX509NameType.SERIALNUMBER:
                    oid = X509Name.SerialNumber;
                    break;
                default:
                    // Defined enum members never reach this; only an integer cast to
                    // BCX509NameType does.
                    throw new NotSupportedException("X509Name not supported");
            }
            var valueList = name.GetValueList(oid);
            string value = null;
            if (valueList != null && valueList.Count > 0)
            {
                var valueEnum = valueList.GetEnumerator();
                value = valueEnum.MoveNext() ? valueEnum.Current as string : null;
            }
            return value;
        }

        /// <summary>
        /// Builds a new PKCS#12 holding this certificate and key under the loaded alias, protected
        /// with newPasswd, and returns its bytes. The chain holds only this certificate, so issuer
        /// certificates from the loaded store are not carried over.
        /// </summary>
        public byte[] Export(string newPasswd)
        {
            if (alias == null)
            {
                throw new NotImplementedException("Alias");
            }

            if (PrivateKey == null)
            {
                throw new NotImplementedException("Private Key");
            }

            X509CertificateEntry certificateEntry = new X509CertificateEntry(Certificate);

            Pkcs12StoreBuilder pkcs12Build = new Pkcs12StoreBuilder();
            Pkcs12Store store = pkcs12Build.Build();

            store.SetCertificateEntry(alias, certificateEntry);
            X509CertificateEntry[] chain = { certificateEntry };

            store.SetKeyEntry(alias, new AsymmetricKeyEntry(PrivateKey), chain);

            using (var outStream = new MemoryStream())
            {
                // The SecureRandom over the CryptoAPI generator supplies the randomness Save needs
                // for the encrypted store.
                var randomGenerator = new CryptoApiRandomGenerator();
                var random = new SecureRandom(randomGenerator);


                store.Save(outStream, newPasswd.ToCharArray(), random);
                // Rewinds the stream, since after Save its position sits at the end, and the bytes
                // are then read back into an array of the full length.
                outStream.Seek(0, SeekOrigin.Begin);

                byte[] pfx = new byte[outStream.Length];
                outStream.Read(pfx, 0, pfx.Length);

                return pfx;
            }
        }

        public byte[] Export()
        {
            // Returns only the DER encoding of the certificate, never the key; this works for
            // certificate-only instances too.
            return Certificate.GetEncoded(); 
        }

        /// <summary>
        /// A missing key or empty data throws before any signer is created.
        /// </summary>
        public byte[] Sign(byte[] signData)
        {
            if (PrivateKey == null)
            {
                throw new Exception("No private key");
            }


            if (signData == null || signData.Length == 0)
            {
                throw new Exception("Argument sign data error");
            }

            byte[] signDerBytes = null;

            if (IsGMCert)
            {
                // D.ToByteArray is signed big-endian and may start with a zero byte;
                // EncodeSM2PrivateKey reads it as unsigned, so the value is unchanged while the
                // key is rebuilt on the sm2p256v1 domain parameters.
                byte[] privateKeyBytes = ((ECPrivateKeyParameters)PrivateKey).D.ToByteArray();

                if (privateKeyBytes == null)
                {
                    throw new Exception("Argument private key error");
                }

                ECPrivateKeyParameters eCPrivateKeyParameters = EncodeSM2PrivateKey(privateKeyBytes);
                SM2Signer sign = new SM2Signer();
                // SM2 mixes the signer ID into the digest, so a signature made here verifies only
                // when Verify passes the same userId.
                var parameters = new ParametersWithID(eCPrivateKeyParameters, userId);
                sign.Init(true, parameters);

                sign.BlockUpdate(signData, 0, signData.Length);
                // SM2Signer yields a DER SEQUENCE of r and s; DecodeDERSignature flattens it, so
                // the caller receives 64 raw bytes and not DER.
                signDerBytes = DecodeDERSignature(sign.GenerateSignature());
            }
            else
            {
                // The signer is picked from the certificate's signature algorithm name, and the
                // returned bytes are in whatever format that signer produces.
                ISigner sign = SignerUtilities.GetSigner(Certificate.SigAlgName);
                sign.Init(true, PrivateKey);
                sign.BlockUpdate(signData, 0, signData.Length);

                signDerBytes = sign.GenerateSignature();
            }

            return signDerBytes;
        }

        /// <summary>
        /// Uses only the certificate's public key, so it also works on instances loaded without a
        /// private key.
        /// </summary>
        public bool Verify(byte[] data, byte[] signData)
        {
            if (PublicKey == null)
            {
                throw new Exception("No public key");
            }

            if (data == null|| signData == null || signData.Length == 0)
            {
                throw new Exception("Argument data error");
            }

            bool bverify = false;
            if (IsGMCert)
            {
                // SM2 signatures must be the 64-byte r||s form that Sign returns; any other
                // length, including a DER signature, throws instead of returning false.
                if (signData == null || signData.Length != 64)
                {
                    throw new Exception("Argument sign data error");
                }

                var eCPublicKeyParameters = ((ECPublicKeyParameters)PublicKey);
                // GetEncoded(false) gives the uncompressed point: a 0x04 prefix, a 32-byte X and a
                // 32-byte Y, 65 bytes in total.
                byte[] publicKeyBytes = eCPublicKeyParameters.Q.GetEncoded(false);

                if (publicKeyBytes == null || publicKeyBytes.Length != 65)
                {
                    throw new Exception("Argument public key error");
                }

                ECPublicKeyParameters eCPublicKeyParameters1 = EncodeSM2PublicKey(publicKeyBytes);
                SM2Signer sign = new SM2Signer();
                var parameters = new ParametersWithID(eCPublicKeyParameters1, userId);

                sign.Init(false, parameters);
                sign.BlockUpdate(data, 0, data.Length);
          
                // The raw 64 bytes are wrapped back into DER, the form SM2Signer checks.
                bverify = sign.VerifySignature(EncodeDERSignature(signData));
            }
            else
            {
                ISigner sign = SignerUtilities.GetSigner(Certificate.SigAlgName);
                sign.Init(false, PublicKey);
                sign.BlockUpdate(data, 0, data.Length);     
                bverify = sign.VerifySignature(signData);
            }
            return bverify;
        }

        /// <summary>
        /// Splits a 65-byte uncompressed point. Index 0, the prefix, is skipped, X comes from bytes
        /// 1–32 and Y from bytes 33–64, both read as unsigned, and the point is created on
        /// sm2p256v1.
        /// </summary>
        private ECPublicKeyParameters EncodeSM2PublicKey(byte[] value)
        {
            byte[] rs = new byte[32];
            byte[] gs = new byte[32];
            Array.Copy(value, 1, rs, 0, 32);
            Array.Copy(value, 33, gs, 0, 32);

            var x = new Org.BouncyCastle.Math.BigInteger(1, rs);
            var y = new Org.BouncyCastle.Math.BigInteger(1, gs);

            var ecPoint = ECNamedCurveTable.GetByName("sm2p256v1").Curve.CreatePoint(x, y);
            return new ECPublicKeyParameters(ecPoint, GetECDomainParameters());
        }

        private ECPrivateKeyParameters EncodeSM2PrivateKey(byte[] value)
        {
            var x = new Org.BouncyCastle.Math.BigInteger(1, value);
            return new ECPrivateKeyParameters(x, GetECDomainParameters());
        }

        /// <summary>
        /// Rebuilds the sm2p256v1 domain parameters on each call; both key helpers use them, so
        /// rebuilt keys and the curve point share one curve.
        /// </summary>
        private ECDomainParameters GetECDomainParameters()
        {
            X9ECParameters x9ECParameters = ECNamedCurveTable.GetByName("sm2p256v1");
            return new ECDomainParameters(x9ECParameters.Curve, x9ECParameters.G, x9ECParameters.N, x9ECParameters.H, x9ECParameters.GetSeed());
        }

        /// <summary>
        /// Reverses DecodeDERSignature. Bytes 0–31 are r and bytes 32–63 are s, each read as
        /// unsigned, and both are encoded as a DER SEQUENCE of two INTEGERs. DER adds a zero byte
        /// when the high bit is set, so the output length varies.
        /// </summary>
        private byte[] EncodeDERSignature(byte[] signature)
        {
            byte[] r = new byte[32];
            byte[] s = new byte[32];
            Array.Copy(signature, 0, r, 0, 32);
            Array.Copy(signature, 32, s, 0, 32);

            Asn1EncodableVector v = new Asn1EncodableVector();
            v.Add(new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, r)));
            v.Add(new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, s)));

            return new DerSequence(v).GetEncoded();
        }

        /// <summary>
        /// Reads the SEQUENCE of r and s and writes each as exactly 32 bytes through Format: r into
        /// bytes 0–31 and s into bytes 32–63.
        /// </summary>
        private byte[] DecodeDERSignature(byte[] signature)
        {
            Asn1InputStream asn1InputStream = new Asn1InputStream(new MemoryStream(signature));
            Asn1Sequence asn1Sequence = (Asn1Sequence)asn1InputStream.ReadObject();

            var dEnum = asn1Sequence.GetEnumerator();
            var r1 = dEnum.MoveNext() ? ((DerInteger)(dEnum.Current)).Value : null;              
            var s1 = dEnum.MoveNext() ? ((DerInteger)(dEnum.Current)).Value : null;

            byte[] signature2 = new byte[64];

            byte[] r2 = Format(r1.ToByteArray());
            byte[] s2 = Format(s1.ToByteArray());
            Array.Copy(r2, 0, signature2, 0, 32);
            Array.Copy(s2, 0, signature2, 32, 32);

            return signature2;
        }

        /// <summary>
        /// Normalises a signed big-endian integer to 32 bytes. A 33-byte value with a leading sign
        /// byte keeps its last 32 bytes. A shorter value is left-padded with zeros, so a 31-byte r
        /// lands at offset 1 with ret[0] = 0.
        /// </summary>
        private byte[] Format(byte[] value)
        {
            if (value.Length == 32)
            {
                return value;
            }
            byte[] ret = new byte[32];
            if (value.Length > 32)
            {
                Array.Copy(value, value.Length - 32, ret, 0, 32);
            }
            else
            {
                Array.Copy(value, 0, ret, 32 - value.Length, value.Length);
            }
           
            return ret;
        }

        /// <summary>
        /// Fixed 16-byte ASCII signer ID shared by Sign and Verify; signatures made under one value
        /// do not verify under another.
        /// </summary>
        private static byte[] userId = Encoding.ASCII.GetBytes("1234567812345678");
        private static readonly string sm2AlgName = "SM3withSM2";
    }
}
