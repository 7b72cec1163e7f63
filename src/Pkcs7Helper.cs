/*
 * Declares the internal class Pkcs7Helper in the SyteTro namespace, with BouncyCastle crypto, PKCS
 * and X509 namespaces imported.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace SyteTro
    {
    internal class Pkcs7Helper
        {
        }
    }
