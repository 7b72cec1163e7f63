/*
 * Generates SM2 key pairs and signs and verifies data with SM2 on the sm2p256v1 curve through
 * BouncyCastle. Keys go in and out as raw bytes and are rebuilt into BouncyCastle parameters on
 * every call.
 */
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace SyteTro
{
    /// <summary>
    /// 国密SM2算法（BouncyCastle）
    /// </summary>
    public class SMCrypto
    {
        /// <summary>
        /// The curve and domain are built once and shared by all calls. The domain carries the
        /// generator, order and cofactor that the key generator and signer need.
        /// </summary>
        private static readonly X9ECParameters sm2p256v1 = GMNamedCurves.GetByName("sm2p256v1");
        private static readonly ECDomainParameters domain = new ECDomainParameters(sm2p256v1.Curve, sm2p256v1.G, sm2p256v1.N, sm2p256v1.H);

        /// <summary>
        /// 生成SM2密钥对
        /// </summary>
        /// <param name="pubKey">公钥 04|X|Y</param>
        /// <param name="priKey">32字节私钥</param>
        public static void GenerateSm2Key(out byte[] pubKey, out byte[] priKey)
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(domain, new SecureRandom()));
            AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();
            // false selects the uncompressed point encoding: a 0x04 byte followed by 32-byte X and
            // Y, 65 bytes in all.
            pubKey = ((ECPublicKeyParameters)keyPair.Public).Q.GetEncoded(false);
            // Unsigned big-endian bytes without leading zeros, so the length is 32 only when the
            // top byte is nonzero.
            priKey = ((ECPrivateKeyParameters)keyPair.Private).D.ToByteArrayUnsigned();
        }

        /// <summary>
        /// SM2签名（SM3），返回DER编码的签名值
        /// </summary>
        /// <param name="userId">为null时用默认ID</param>
        public static byte[] Sign(byte[] data, byte[] priKey, byte[] userId)
        {
            SM2Signer signer = new SM2Signer();
            // Sign 1 makes the bytes read as a positive number even when the first byte is 0x80 or
            // above. A fresh SecureRandom supplies each signature's nonce, so two signatures of
            // the same data differ.
            ICipherParameters param = new ParametersWithRandom(new ECPrivateKeyParameters(new BigInteger(1, priKey), domain), new SecureRandom());
            // With a null userId the signer uses BouncyCastle's default SM2 user ID. Verification
            // must be given the same ID, null or not, for a signature to check out.
            signer.Init(true, userId == null ? param : new ParametersWithID(param, userId));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// SM2验签
        /// </summary>
        public static bool VerifySign(byte[] data, byte[] pubKey, byte[] signature, byte[] userId)
        {
            SM2Signer signer = new SM2Signer();
            // DecodePoint accepts the 04|X|Y form that GenerateSm2Key returns, and throws on bytes
            // that are not a point on the curve.
            ICipherParameters param = new ECPublicKeyParameters(sm2p256v1.Curve.DecodePoint(pubKey), domain);
            signer.Init(false, userId == null ? param : new ParametersWithID(param, userId));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }
    }
}
