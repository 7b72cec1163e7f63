/*
 * Checks PKCS#10 requests and PKCS#1 signatures made by Pkcs10Helper and Pkcs1Helper, in software,
 * on the SKF library against a RunFolder token, or through the token's csp folder. Each request is
 * parsed and its signature verified. Its public key is matched to the private key file the token
 * holds for that container, by recomputing the point or comparing the modulus. CFCA requests are
 * read as raw ASN.1 so that their exchange-key attribute can be pulled out. Pkcs10Helper.subjectDN
 * and certType are static, so tests set them before use.
 */
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace SyteTro.Tests
{
    /// <summary>Certificate requests and raw signatures, made on the key's SKF device or CSP.</summary>
    public class Pkcs10Tests
    {
        /// <summary>
        /// Fails the test on an empty answer before parsing, since the helpers report failure with
        /// an empty string.
        /// </summary>
        private static Pkcs10CertificationRequest Request(string base64)
        {
            Assert.NotEqual("", base64);
            return new Pkcs10CertificationRequest(Convert.FromBase64String(base64));
        }

        private static ECPoint Sm2Point(RunFolder run, string rel)
        {
            // The public point is recomputed as G times D from the token's private key;
            // normalizing gives affine coordinates, so two points compare equal.
            ECPrivateKeyParameters key = (ECPrivateKeyParameters)run.Key(rel);
            return key.Parameters.G.Multiply(key.D).Normalize();
        }

        private static ECPoint RequestPoint(AsymmetricKeyParameter publicKey)
        {
            return ((ECPublicKeyParameters)publicKey).Q.Normalize();
        }

        /// <summary>
        /// The CFCA requests' attributes hold their values without a SET, which BouncyCastle's
        /// request class refuses, so these are read as plain ASN.1: the request info's elements.
        /// </summary>
        private static Asn1Sequence CfcaInfo(string base64)
        {
            Assert.NotEqual("", base64);
            return Asn1Sequence.GetInstance(Asn1Sequence.GetInstance(Convert.FromBase64String(base64))[0]);
        }

        /// <summary>Whether the request's signature verifies over its request info with its own public key.</summary>
        private static bool Verifies(string base64)
        {
            // A request is a sequence of request info, signature algorithm and signature bit
            // string; the signature covers the DER of the info, and the signer is picked by the
            // algorithm's OID.
            Asn1Sequence request = Asn1Sequence.GetInstance(Convert.FromBase64String(base64));
            byte[] info = request[0].GetDerEncoded();
            ISigner signer = SignerUtilities.GetSigner(AlgorithmIdentifier.GetInstance(request[1]).Algorithm);
            signer.Init(false, PublicKey(Asn1Sequence.GetInstance(request[0])));
            signer.BlockUpdate(info, 0, info.Length);
            return signer.VerifySignature(DerBitString.GetInstance(request[2]).GetBytes());
        }

        private static string Subject(Asn1Sequence info)
        {
            // Element 0 of the info is the version, so element 1 is the subject and element 2 the
            // public key info.
            return X509Name.GetInstance(info[1]).ToString();
        }

        private static AsymmetricKeyParameter PublicKey(Asn1Sequence info)
        {
            return PublicKeyFactory.CreateKey(SubjectPublicKeyInfo.GetInstance(info[2]));
        }

        /// <summary>The octets that the 1.2.840.113549.1.9.63 attribute carries, or null.</summary>
        private static byte[] ExchangeKey(Asn1Sequence info)
        {
            // Attributes sit at element 3 as an implicit [0] SET; a request without them has three
            // elements and gives null.
            if (info.Count < 4) return null;
            Asn1Sequence attribute = Asn1Set.GetInstance((Asn1TaggedObject)info[3], false).Cast<Asn1Sequence>()
                .FirstOrDefault(a => a[0].Equals(new DerObjectIdentifier("1.2.840.113549.1.9.63")));
            // The attribute value is an OCTET STRING holding a DER sequence, whose second element
            // is an OCTET STRING carrying the key blob.
            Asn1Sequence value = Asn1Sequence.GetInstance(Asn1OctetString.GetInstance(attribute[1]).GetOctets());
            return Asn1OctetString.GetInstance(value[1]).GetOctets();
        }

        private static void AssertSm2Attribute(ECPoint expected, byte[] blob)
        {
            // X is taken from bytes 8 to 39 of the blob and Y from bytes 72 to 103, each the
            // 32-byte encoding of its coordinate.
            Assert.Equal(expected.AffineXCoord.GetEncoded(), blob.Skip(8).Take(32).ToArray());
            Assert.Equal(expected.AffineYCoord.GetEncoded(), blob.Skip(72).Take(32).ToArray());
        }

        [Fact]
        public void GetSM2TWP104BCMakesASelfSignedSM2Request()
        {
            // Needs no token: the request is made in software, signed with SM2 and SM3, for
            // CN=twca.
            Pkcs10CertificationRequest request = Request(Pkcs10Helper.GetSM2TWP104BC());
            Assert.True(request.Verify());
            Assert.Equal(GMObjectIdentifiers.sm2sign_with_sm3, request.SignatureAlgorithm.Algorithm);
            Assert.Equal("CN=twca", request.GetCertificationRequestInfo().Subject.ToString());
        }

        [Fact]
        public void SKFRequestsAreSignedOnTheDeviceWithTheKeyItGenerated()
        {
            using (RunFolder run = new RunFolder(pin: "111111"))
            {
                // With the token PIN at 111111, the tw request succeeds without a PIN and its key
                // matches the container's sm2sign.key, while the gm request only succeeds when the
                // PIN is passed.
                Pkcs10CertificationRequest request = Request(Pkcs10Helper.GetSM2TWP104SKF("SKF_APP.dll", "tw"));
                Assert.True(request.Verify());
                Assert.Equal(Sm2Point(run, "containers/tw/sm2sign.key"), RequestPoint(request.GetPublicKey()));
                Assert.Equal("", Pkcs10Helper.GetSM2GMP104SKF("SKF_APP.dll", "gm"));
                Assert.True(Request(Pkcs10Helper.GetSM2GMP104SKF("SKF_APP.dll", "gm", "111111")).Verify());
            }
            // With PIN 123456 this turns round: gm works without a PIN and tw needs it.
            using (RunFolder run = new RunFolder(pin: "123456"))
            {
                Pkcs10CertificationRequest request = Request(Pkcs10Helper.GetSM2GMP104SKF("SKF_APP.dll", "gm"));
                Assert.True(request.Verify());
                Assert.Equal(Sm2Point(run, "containers/gm/sm2sign.key"), RequestPoint(request.GetPublicKey()));
                Assert.Contains("CN=示例公司", request.GetCertificationRequestInfo().Subject.ToString());
                Assert.Equal("", Pkcs10Helper.GetSM2TWP104SKF("SKF_APP.dll", "tw"));
                Assert.True(Request(Pkcs10Helper.GetSM2TWP104SKF("SKF_APP.dll", "tw", "123456")).Verify());
            }
        }

        [Fact]
        public void GetSKFCFCAP10RequestsForSubjectDNWithTheSecondKeyInItsAttribute()
        {
            using (RunFolder run = new RunFolder(pin: ""))
            {
                // Static settings read by the CFCA helpers; certType 2 asks for the exchange-key
                // attribute.
                Pkcs10Helper.subjectDN = "CN=cfca skf,O=SyteTro,C=CN";
                Pkcs10Helper.certType = 2;
                string request = Pkcs10Helper.GetSKFCFCAP10(256, "", "cf");
                Asn1Sequence info = CfcaInfo(request);
                Assert.Equal("CN=cfca skf,O=SyteTro,C=CN", Subject(info));
                // On this token, both the attribute and the request's own key match the cf
                // container's sm2sign.key.
                AssertSm2Attribute(Sm2Point(run, "containers/cf/sm2sign.key"), ExchangeKey(info));
                Assert.Equal(Sm2Point(run, "containers/cf/sm2sign.key"), RequestPoint(PublicKey(info)));
                Assert.True(Verifies(request));
                // Passing 111111 to a token whose PIN is empty gives an empty string.
                Assert.Equal("", Pkcs10Helper.GetSKFCFCAP10(256, "", "cf2", "111111"));
            }
        }

        [Fact]
        public void GetTWRSAP10MakesVerifiedRequestsAndGetRSAP1SignsWithTheSameContainer()
        {
            using (RunFolder run = new RunFolder())
            {
                byte[] data = Encoding.UTF8.GetBytes("原文 data");
                foreach (int size in new[] { 1024, 2048 })
                {
                    // Each size uses its own container, so the two keys do not collide.
                    Pkcs10CertificationRequest request = Request(Pkcs10Helper.GetTWRSAP10(size, "csp", "tw" + size));
                    Assert.True(request.Verify());
                    Assert.Equal(size, ((RsaKeyParameters)request.GetPublicKey()).Modulus.BitLength);
                    ISigner signer = SignerUtilities.GetSigner("SHA1withRSA");
                    signer.Init(false, request.GetPublicKey());
                    signer.BlockUpdate(data, 0, data.Length);
                    // The SHA1withRSA signature from GetRSAP1 on the same container verifies with
                    // the request's key, showing that both use one key.
                    Assert.True(signer.VerifySignature(Pkcs1Helper.GetRSAP1("csp", "tw" + size, data)));
                }
                // An unknown container gives null, and asking again for the existing tw1024
                // container gives an empty string.
                Assert.Null(Pkcs1Helper.GetRSAP1("csp", "unknown", data));
                Assert.Equal("", Pkcs10Helper.GetTWRSAP10(1024, "csp", "tw1024"));
            }
        }

        [Fact]
        public void GetSM2TWP10MakesAVerifiedSM2Request()
        {
            using (RunFolder run = new RunFolder())
            {
                Pkcs10CertificationRequest request = Request(Pkcs10Helper.GetSM2TWP10(256, "csp", "sm2"));
                Assert.True(request.Verify());
                Assert.Equal(Sm2Point(run, "csp/sm2/sign.key"), RequestPoint(request.GetPublicKey()));
            }
        }

        [Fact]
        public void CFCARequestsCarryTheExchangeKeyOnlyForCertType2()
        {
            using (RunFolder run = new RunFolder())
            {
                Pkcs10Helper.subjectDN = "CN=cfca,O=SyteTro,C=CN";
                Pkcs10Helper.certType = 2;
                // With certType 2, the RSA request carries sign.key as its own key and exch.key's
                // public key in the attribute.
                string rsaRequest = Pkcs10Helper.GetRSACFCAP10(2048, "csp", "rsa");
                Assert.True(Verifies(rsaRequest));
                Asn1Sequence rsa = CfcaInfo(rsaRequest);
                Assert.Equal("CN=cfca,O=SyteTro,C=CN", Subject(rsa));
                Assert.Equal(((RsaKeyParameters)run.Key("csp/rsa/sign.key")).Modulus, ((RsaKeyParameters)PublicKey(rsa)).Modulus);
                RsaPublicKeyStructure exchange = RsaPublicKeyStructure.GetInstance(Asn1Object.FromByteArray(ExchangeKey(rsa)));
                Assert.Equal(((RsaKeyParameters)run.Key("csp/rsa/exch.key")).Modulus, exchange.Modulus);
                string sm2Request = Pkcs10Helper.GetSM2CFCAP10(256, "csp", "sm2");
                Assert.True(Verifies(sm2Request));
                Asn1Sequence sm2 = CfcaInfo(sm2Request);
                Assert.Equal("CN=cfca,O=SyteTro,C=CN", Subject(sm2));
                Assert.Equal(Sm2Point(run, "csp/sm2/sign.key"), RequestPoint(PublicKey(sm2)));
                // The SM2 request likewise carries exch.key's point in the attribute.
                AssertSm2Attribute(Sm2Point(run, "csp/sm2/exch.key"), ExchangeKey(sm2));

                // With certType 1 the whole attribute block is left out. certType is set back to 2
                // afterwards because the static value outlives this test.
                Pkcs10Helper.certType = 1;
                Assert.Null(ExchangeKey(CfcaInfo(Pkcs10Helper.GetRSACFCAP10(1024, "csp", "rsa1"))));
                Assert.Null(ExchangeKey(CfcaInfo(Pkcs10Helper.GetSM2CFCAP10(256, "csp", "sm21"))));
                Pkcs10Helper.certType = 2;
            }
        }
    }
}
