/*
 * Wraps one X.509 certificate, either alone or with the private key taken from the first key entry
 * of a PKCS#12 store, and signs and verifies data with it. The signing path depends on the
 * certificate's own signature algorithm name. For "SM3withSM2", keys are rebuilt on the sm2p256v1
 * curve and used with SM2Signer under a fixed user ID, and signatures move between DER and a
 * 64-byte r||s layout. Any other name goes to SignerUtilities unchanged. Objects built from a bare
 * certificate have no key and no alias, so Sign and ExportPkcs12 throw for them.
 */
namespace App.Security { 
using System; 
using System.IO; 
using System.Text; 
using System.Collections; 
using Org.BouncyCastle.X509; 
using Org.BouncyCastle.Asn1; 
using Org.BouncyCastle.Asn1.X509; 
using Org.BouncyCastle.Asn1.X9; 
using Org.BouncyCastle.Crypto; 
using Org.BouncyCastle.Crypto.Parameters; 
using Org.BouncyCastle.Crypto.Prng; 
using Org.BouncyCastle.Crypto.Signers; 
using Org.BouncyCastle.Math; 
using Org.BouncyCastle.Pkcs; 
using Org.BouncyCastle.Security; 
    internal sealed class CertificateHolder {
        /// <summary>
        /// Each value maps to an X509Name OID in GetNameComponent; the numbers themselves are never
        /// used for lookup.
        /// </summary>
        public enum SubjectNameField { 
            Country = 0, 
            State = 1, 
            Locality = 2, 
            Organization = 3, 
            Email = 4, 
            OrganizationalUnit = 5, 
            CommonName = 6, 
            SerialNumber = 7
        }
        /// <summary>
        /// Name of the first key entry found in the loaded store, reused for both entries when
        /// exporting; null for certificate-only objects.
        /// </summary>
        private string alias; 
        private X509Certificate certificate; 
        private AsymmetricKeyParameter privateKey; 
        /// <summary>
        /// The same bytes are passed as the SM2 ID in Sign and Verify, so a signature verifies only
        /// if the signer used an identical ID.
        /// </summary>
        private static byte[] UserId = Encoding.UTF8.GetBytes("1234567812345678"); 
        /// <summary>
        /// Compared against Certificate.SigAlgName in IsSm2Key to choose the SM2 path.
        /// </summary>
        private static readonly string Sm2SignatureType = "SM3withSM2"; 
        /// <summary>
        /// Opens the file read-only; the stream constructor closes it.
        /// </summary>
        public CertificateHolder(string path, string password) : 
                this(new FileStream(path, FileMode.Open, FileAccess.Read), password) { 
            
        }
        public CertificateHolder(byte[] raw, string password) : 
                this(new MemoryStream(raw, false), password) { 
            
        }
        /// <summary>
        /// Loads a PKCS#12 store and keeps the first alias that holds a key entry. Any further
        /// entries are ignored. The stream is closed after the load, even when it fails or the
        /// caller passed it in.
        /// </summary>
        public CertificateHolder(Stream inStream, string password) {
            Pkcs12Store store = new Pkcs12Store(); 
            try {
                // A null password throws here, inside the try, so the finally block still closes
                // the stream.
                store.Load(inStream, password.ToCharArray()); 
            }
            finally {
                inStream.Close(); 
            }
            // Walks the aliases in the store's enumeration order and stops at the first key entry;
            // certificate-only entries are skipped.
            IEnumerator aliases = store.Aliases.GetEnumerator(); 
            while (aliases.MoveNext()) {
                string current = aliases.Current as string; 
                if (store.IsKeyEntry(current)) {
                    this.alias = current; 
                    break; 
                    
                }
                
            }
            // No key entry means a throw, so every object this constructor returns has an alias, a
            // key and a certificate.
            if (this.alias == null) {
                throw new NotImplementedException("仅支持一个秘钥库中只有一个密钥"); 
                
            }
            this.privateKey = store.GetKey(this.alias).Key; 
            this.certificate = store.GetCertificate(this.alias).Certificate; 
            
        }
        public CertificateHolder(string path) : 
                this(new FileStream(path, FileMode.Open, FileAccess.Read)) { 
            
        }
        public CertificateHolder(byte[] raw) : 
                this(new MemoryStream(raw, false)) { 
            
        }
        public CertificateHolder(Stream inStream) {
            X509CertificateParser parser = new X509CertificateParser(); 
            try {
                this.certificate = parser.ReadCertificate(inStream); 
            }
            finally {
                inStream.Close(); 
            }
            // Null key and alias mark a certificate-only object; Sign and ExportPkcs12 test these
            // fields.
            this.privateKey = null; 
            this.alias = null; 
            
        }
        public X509Certificate Certificate {
            get {
                return this.certificate; 
                
            }
            
        }
        public AsymmetricKeyParameter PrivateKey {
            get {
                return this.privateKey; 
                
            }
            
        }
        /// <summary>
        /// Read from the certificate on every call, so it is present even when PrivateKey is null.
        /// </summary>
        public AsymmetricKeyParameter PublicKey {
            get {
                return this.Certificate.GetPublicKey(); 
                
            }
            
        }
        public string SubjectName {
            get {
                return this.Certificate.SubjectDN.ToString(); 
                
            }
            
        }
        /// <summary>
        /// Tests how the certificate was signed, not the key field itself: "SM3withSM2" selects SM2
        /// in Sign and Verify, any other name goes to SignerUtilities.
        /// </summary>
        public bool IsSm2Key {
            get {
                return Sm2SignatureType.Equals(this.Certificate.SigAlgName); 
                
            }
            
        }
        /// <summary>
        /// Reads the issuer DN when useIssuer is true, otherwise the subject DN, and returns the
        /// first value for the chosen OID or null when none exists. Example: subject "CN=a, CN=b"
        /// with CommonName returns "a".
        /// </summary>
        public string GetNameComponent(SubjectNameField field, 
                bool useIssuer) {
            X509Name name = useIssuer ? this.Certificate.IssuerDN : this.Certificate.SubjectDN; 
            // Every named case overwrites this start value, and the default throws, so it is never
            // what gets looked up.
            DerObjectIdentifier oid = X509Name.O; 
            switch (field) {
                case SubjectNameField.Country : {
                        oid = X509Name.C; 
                        break; 
                        
                    }
                case SubjectNameField.CommonName : {
                        oid = X509Name.CN; 
                        break; 
                        
                    }
                case SubjectNameField.Email : {
                        oid = X509Name.E; 
                        break; 
                        
                    }
                case SubjectNameField.Locality : {
                        oid = X509Name.L; 
                        break; 
                        
                    }
                case SubjectNameField.Organization : {
                        oid = X509Name.O; 
                        break; 
                        
                    }
                case SubjectNameField.OrganizationalUnit : {
                        oid = X509Name.OU; 
                        break; 
                        
                    }
                case SubjectNameField.State : {
                        oid = X509Name.ST; 
                        break; 
                        
                    }
                case SubjectNameField.SerialNumber : {
                        oid = X509Name.SerialNumber; 
                        break; 
                        
                    }
                // Reached only for values outside the eight named ones, such as
                // (SubjectNameField)9.
                default : {
                        throw new ArgumentOutOfRangeException("测试类型未知"); 
                        
                    }
                
            }
            IList values = name.GetValueList(oid); 
            string result = null; 
            if (values != null && values.Count > 0) {
                IEnumerator enumerator = name.GetValueList(oid).GetEnumerator(); 
                // Takes the first value in DN order; the as-cast yields null if that value is not
                // a string.
                result = enumerator.MoveNext() ? enumerator.Current as string : null; 
                
            }
            return result; 
            
        }
        /// <summary>
        /// Builds a fresh store under the original alias holding the certificate and the key, and
        /// serialises it with the given password. It needs an object from a PKCS#12 constructor;
        /// certificate-only objects fail the first check.
        /// </summary>
        public byte[] ExportPkcs12(string password) {
            if (this.alias == null) {
                throw new NullReferenceException("仅支持一个秘钥库中只有一个密钥"); 
                
            }
            if (this.PrivateKey == null) {
                throw new NullReferenceException("证书不能为空"); 
                
            }
            X509CertificateEntry entry = new X509CertificateEntry(this.Certificate); 
            Pkcs12Store store = new Pkcs12StoreBuilder().Build(); 
            store.SetCertificateEntry(this.alias, entry); 
            X509CertificateEntry[] chain = new X509CertificateEntry[1]; 
            chain[0] = entry; 
            // The chain holds only this certificate, so any other certificates in the file loaded
            // originally are not written back.
            store.SetKeyEntry(this.alias, new AsymmetricKeyEntry(this.PrivateKey), chain); 
            byte[] result = null; 
            MemoryStream stream = new MemoryStream(); 
            try {
                // Save draws its salts from this system-backed random source.
                CryptoApiRandomGenerator generator = new CryptoApiRandomGenerator(); 
                SecureRandom random = new SecureRandom(generator); 
                store.Save(stream, password.ToCharArray(), random); 
                // Rewinds to the start before copying the whole saved store into the result array.
                stream.Seek(0, SeekOrigin.Begin); 
                result = new byte[(int)stream.Length]; 
                stream.Read(result, 0, result.Length); 
                
            } finally {
                if (stream != null) {
                    stream.Dispose(); 
                    
                }
                
            }
            return result; 
            
        }
        /// <summary>
        /// Returns the certificate's DER encoding.
        /// </summary>
        public byte[] GetEncoded() {
            return this.Certificate.GetEncoded(); 
            
        }
        /// <summary>
        /// Rejects a null or empty message. SM2 returns a 64-byte r||s value; other algorithms
        /// return whatever their named signer produces.
        /// </summary>
        public byte[] Sign(byte[] data) {
            if (this.PrivateKey == null) {
                throw new ArgumentNullException("私钥为空"); 
                
            }
            if (data == null || data.Length == 0) {
                throw new ArgumentNullException("签名数据为空"); 
                
            }
            byte[] result = null; 
            if (this.IsSm2Key) {
                // The scalar D is taken as unsigned big-endian bytes and rebuilt on sm2p256v1 by
                // DecodePrivateKey. A non-EC key throws InvalidCastException here.
                byte[] keyData = ((ECPrivateKeyParameters)this.PrivateKey).D.ToByteArrayUnsigned(); 
                if (keyData == null) {
                    throw new ArgumentNullException("不支持的密钥算法"); 
                    
                }
                ECPrivateKeyParameters keyParameters = this.DecodePrivateKey(keyData); 
                SM2Signer signer = new SM2Signer(); 
                // SM2 signing mixes this ID into the digest, which is why Verify must supply the
                // same UserId.
                ParametersWithID parameters = new ParametersWithID(keyParameters, UserId); 
                signer.Init(true, parameters); 
                signer.BlockUpdate(data, 0, data.Length); 
                // SM2Signer emits a DER SEQUENCE of r and s; ToRawSignature turns it into the
                // fixed 64 bytes.
                result = this.ToRawSignature(signer.GenerateSignature()); 
                
            } else {
                // The algorithm comes from the certificate's signature name, for example
                // "SHA256WITHRSA", so the private key must suit the algorithm that signed the
                // certificate.
                ISigner signer = SignerUtilities.GetSigner(this.Certificate.SigAlgName); 
                signer.Init(true, this.PrivateKey); 
                signer.BlockUpdate(data, 0, data.Length); 
                result = signer.GenerateSignature(); 
                
            }
            return result; 
            
        }
        /// <summary>
        /// Only a null message is rejected, so unlike Sign an empty message may be verified; the
        /// signature must be non-empty.
        /// </summary>
        public bool Verify(byte[] data, byte[] signature) {
            if (this.PublicKey == null) {
                throw new ArgumentNullException("公钥不能为空"); 
                
            }
            if (data == null || signature == null || signature.Length == 0) {
                throw new ArgumentNullException("原始数据不能为空"); 
                
            }
            bool result = false; 
            if (this.IsSm2Key) {
                // SM2 signatures must be exactly the 64-byte r||s layout that Sign produces.
                if (signature == null || signature.Length != 64) {
                    throw new ArgumentNullException("签名数据为空"); 
                    
                }
                ECPublicKeyParameters publicKey = (ECPublicKeyParameters)this.PublicKey; 
                // Uncompressed encoding is 0x04 followed by X and Y, which is 65 bytes for a
                // 256-bit curve; other lengths are rejected.
                byte[] point = publicKey.Q.GetEncoded(false); 
                if (point == null || point.Length != 65) {
                    throw new ArgumentNullException("不支持的密钥算法"); 
                    
                }
                // The point is rebuilt on sm2p256v1, whatever domain parameters the certificate
                // carries.
                ECPublicKeyParameters keyParameters = this.DecodePublicKey(point); 
                SM2Signer signer = new SM2Signer(); 
                ParametersWithID parameters = new ParametersWithID(keyParameters, UserId); 
                signer.Init(false, parameters); 
                signer.BlockUpdate(data, 0, data.Length); 
                // SM2Signer expects DER, so the raw r||s is re-encoded first.
                result = signer.VerifySignature(this.ToDerSignature(signature)); 
                
            } else {
                ISigner signer = SignerUtilities.GetSigner(this.Certificate.SigAlgName); 
                signer.Init(false, this.PublicKey); 
                signer.BlockUpdate(data, 0, data.Length); 
                result = signer.VerifySignature(signature); 
                
            }
            return result; 
            
        }
        /// <summary>
        /// Byte 0 is the format prefix and is skipped; bytes 1 to 32 are X and bytes 33 to 64 are
        /// Y, each read as an unsigned big-endian number.
        /// </summary>
        private ECPublicKeyParameters DecodePublicKey(byte[] publicKeyData) 
                 {
            byte[] xData = new byte[32]; 
            byte[] yData = new byte[32]; 
            Array.Copy(publicKeyData, 1, xData, 0, 32); 
            Array.Copy(publicKeyData, 33, yData, 0, 32); 
            BigInteger x = new BigInteger(1, xData); 
            BigInteger y = new BigInteger(1, yData); 
            Org.BouncyCastle.Math.EC.ECPoint point = ECNamedCurveTable.GetByName("sm2p256v1").Curve.CreatePoint(x, y); 
            return new ECPublicKeyParameters(point, this.GetDomainParameters()); 
            
        }
        private ECPrivateKeyParameters DecodePrivateKey(byte[] derData) 
                 {
            // Sign flag 1 keeps D positive even when the first byte has its top bit set, such as
            // 0xFF.
            BigInteger d = new BigInteger(1, derData); 
            return new ECPrivateKeyParameters(d, this.GetDomainParameters()); 
            
        }
        /// <summary>
        /// Builds a new set of sm2p256v1 domain parameters, seed included, on every call.
        /// </summary>
        private ECDomainParameters GetDomainParameters() {
            X9ECParameters parameters = ECNamedCurveTable.GetByName("sm2p256v1"); 
            return new ECDomainParameters(parameters.Curve, parameters.G, parameters.N, parameters.H, parameters.GetSeed()); 
            
        }
        /// <summary>
        /// Splits 64 bytes into two 32-byte unsigned halves r and s and encodes them as SEQUENCE {
        /// INTEGER r, INTEGER s }. Under DER, a half starting with 0x80 gains a leading zero and
        /// takes 33 content bytes.
        /// </summary>
        private byte[] ToDerSignature(byte[] sign) {
            byte[] rData = new byte[32]; 
            byte[] sData = new byte[32]; 
            Array.Copy(sign, 0, rData, 0, 32); 
            Array.Copy(sign, 32, sData, 0, 32); 
            Asn1EncodableVector vector = new Asn1EncodableVector(); 
            vector.Add(new DerInteger(new BigInteger(1, rData))); 
            vector.Add(new DerInteger(new BigInteger(1, sData))); 
            DerSequence sequence = new DerSequence(vector); 
            return sequence.GetDerEncoded(); 
            
        }
        /// <summary>
        /// Reads the first ASN.1 object as a sequence, takes its first two integers as r and s, and
        /// pads or trims each to 32 bytes before joining them.
        /// </summary>
        private byte[] ToRawSignature(byte[] sign) {
            Asn1InputStream input = new Asn1InputStream(new MemoryStream(sign)); 
            Asn1Sequence sequence = (Asn1Sequence)input.ReadObject(); 
            IEnumerator enumerator = sequence.GetEnumerator(); 
            BigInteger r = enumerator.MoveNext() ? ((DerInteger)enumerator.Current).Value : null; 
            BigInteger s = enumerator.MoveNext() ? ((DerInteger)enumerator.Current).Value : null; 
            byte[] result = new byte[64]; 
            byte[] rData = this.ToFixedLength(r.ToByteArrayUnsigned()); 
            byte[] sData = this.ToFixedLength(s.ToByteArrayUnsigned()); 
            Array.Copy(rData, 0, result, 0, 32); 
            Array.Copy(sData, 0, result, 32, 32); 
            return result; 
            
        }
        /// <summary>
        /// Right-aligns the value in 32 bytes. A 31-byte input is copied to offset 1, leaving
        /// result[0] as zero; an input longer than 32 bytes keeps only its last 32.
        /// </summary>
        private byte[] ToFixedLength(byte[] source) {
            if (source.Length == 32) {
                return source; 
                
            }
            byte[] result = new byte[32]; 
            if (source.Length > 32) {
                Array.Copy(source, source.Length - 32, result, 0, 32); 
                
            } else {
                Array.Copy(source, 0, result, 32 - source.Length, source.Length); 
                
            }
            return result; 
            
        }
        
    }
    
}
