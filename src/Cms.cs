/*
 * Builds a detached CMS SignedData structure in DER for a PDF /Sig dictionary. The content is
 * hashed with SHA-256, and three signed attributes are assembled, sorted and signed with an RSA or
 * ECDSA key. That key comes from the argument or from the certificate. The issuer Name and serial
 * number are sliced from the certificate bytes with Der.Children, and every structure is built
 * with the Der helpers. The certificates field holds the signer's certificate first, then each
 * chain member with a different thumbprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZenneLor {
    // CMS detașat (PKCS#7 SignedData) pentru dicționarul /Sig.
    internal static class Cms {
        private const string SHA256_OID = "2.16.840.1.101.3.4.2.1";

        /// <summary>
        /// The content is only hashed and never embedded. A non-null key takes the place of the
        /// certificate's private key.
        /// </summary>
        public static byte[] SignDetached(byte[] content, X509Certificate2 cert, X509Certificate2[] chain,
                                          AsymmetricAlgorithm key = null) {
            byte[] digest;
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(content);
            byte[] certHash;
            using (var sha = SHA256.Create()) certHash = sha.ComputeHash(cert.RawData);

            // Numele emitentului și numărul de serie, ca DER decupate din cert (fără re-encodare).
            int _;
            var outer = Der.Children(cert.RawData, 0, out _);
            var tbs = Der.Children(outer[0], 0, out _);
            // An X.509 TBSCertificate may start with a [0] version element (tag 0xA0); when it is
            // there, the serial number moves from index 0 to index 1.
            var serialIdx = tbs[0][0] == 0xA0 ? 1 : 0;     // [0] EXPLICIT version, opțional
            var serial = tbs[serialIdx];
            // Two places after the serial, past the signature AlgorithmIdentifier, comes the
            // issuer Name.
            var issuer = tbs[serialIdx + 2];

            // Ctx(4, true) gives tag 0xA4, the directoryName choice that wraps the issuer Name.
            var issuerSerial = Der.Seq(Der.Seq(Der.Ctx(4, true, issuer)), serial);   // GeneralNames { directoryName }, serial
            var essCid = Der.Seq(Der.Oct(certHash), issuerSerial);                    // ESSCertIDv2 cu hash default (SHA-256)
            var signingCert = Der.Seq(Der.Seq(essCid));                               // SigningCertificateV2 { certs }

            // signedAttrs: content-type, message-digest, signing-certificate-v2.
            var attrList = new List<byte[]>();
            attrList.Add(Der.Seq(Der.Oid("1.2.840.113549.1.9.3"), Der.Set(Der.Oid("1.2.840.113549.1.7.1"))));
            attrList.Add(Der.Seq(Der.Oid("1.2.840.113549.1.9.4"), Der.Set(Der.Oct(digest))));
            attrList.Add(Der.Seq(Der.Oid("1.2.840.113549.1.9.16.2.47"), Der.Set(signingCert)));
            // DER needs SET OF elements in ascending order of their encodings. CompareBytes gives
            // that order bytewise, and where one encoding is a prefix of the other, the shorter
            // comes first.
            attrList.Sort(CompareBytes);                   // SET OF e sortat DER
            var attrSet = Der.Set(attrList.ToArray());     // tag 0x31 în codul semnat
            // The signature covers the SET encoding with tag 0x31, while SignerInfo stores the
            // same bytes as [0]. Cloning keeps attrSet unchanged for SignData below, which must
            // use attrSet, not attrsBody.
            var attrsBody = (byte[])attrSet.Clone(); attrsBody[0] = 0xA0;   // …se schimbă în [0] la încorporare

            byte[] sig;
            // If a key is passed that is not RSA, rsa is null and the else branch tries the same
            // key as ECDsa. A key of neither kind ends in the exception.
            RSA rsa = key != null ? key as RSA
                : RSACertificateExtensions.GetRSAPrivateKey(cert);
            byte[] sigAlg;
            if (rsa != null) {
                sig = rsa.SignData(attrSet, HashAlgorithmName.SHA256,
                                   RSASignaturePadding.Pkcs1);
                sigAlg = Der.Seq(Der.Oid("1.2.840.113549.1.1.11"), Der.Null());          // sha256WithRSA
            } else {
                var ec = key != null ? key as ECDsa
                    : ECDsaCertificateExtensions.GetECDsaPrivateKey(cert);
                if (ec == null) throw new CryptographicException("Certificatul nu are o cheie RSA sau EC utilizabilă.");
                // .NET returns r and s as one fixed-width concatenation, so each half is one
                // value. For example, a 64-byte result splits into two 32-byte integers.
                var raw = ec.SignData(attrSet, HashAlgorithmName.SHA256);
                var half = raw.Length / 2;
                sig = Der.Seq(IntBytes(raw, 0, half), IntBytes(raw, half, half));        // r, s → SEQUENCE
                sigAlg = Der.Seq(Der.Oid("1.2.840.10045.4.3.2"));                        // ecdsa-with-SHA256
            }

            var digAlg = Der.Seq(Der.Oid(SHA256_OID));
            // SignerInfo version 1 names the signer by issuer and serial number, matching the leaf
            // placed first in certificates.
            var signerInfo = Der.Seq(
                Der.Int(1),
                Der.Seq(issuer, serial),
                digAlg,
                attrsBody,
                sigAlg,
                Der.Oct(sig));

            // Certificat(ele) în SignedData.certificates, leaf primul.
            var allCerts = new List<byte[]> { cert.RawData };
            // Comparing thumbprints skips the leaf if the chain already contains it, so it is not
            // stored twice.
            if (chain != null)
                foreach (var c in chain)
                    if (c.Thumbprint != cert.Thumbprint) allCerts.Add(c.RawData);

            // encapContentInfo carries only a content type and no eContent, which makes the
            // signature detached. The certificates are concatenated inside [0].
            var signed = Der.Seq(
                Der.Int(1),
                Der.Set(digAlg),
                Der.Seq(Der.Oid("1.2.840.113549.1.7.1")),
                Der.Ctx(0, true, Concat(allCerts)),
                Der.Set(signerInfo));

            // The outer ContentInfo wraps the SignedData under context tag [0].
            return Der.Seq(Der.Oid("1.2.840.113549.1.7.2"), Der.Ctx(0, true, signed));
        }

        // INTEGER pentru un capăt de cheie cu bit de semn (r/s ECDSA).
        private static byte[] IntBytes(byte[] raw, int off, int len) {
            // Leading zero bytes are dropped, but at least one byte is always kept. Example: 00 00
            // 9A 11 becomes 9A 11, then gets a 00 prefix because 0x9A has its high bit set, so it
            // still reads as positive.
            var p = off; while (p < off + len - 1 && raw[p] == 0) p++;
            var body = new List<byte>();
            if ((raw[p] & 0x80) != 0) body.Add(0);
            for (var i = p; i < off + len; i++) body.Add(raw[i]);
            return Der.Tlv(0x02, body.ToArray());
        }

        private static byte[] Concat(List<byte[]> parts) {
            var ms = new MemoryStream();
            foreach (var p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }
        /// <summary>
        /// Returns at the first differing byte. If one array is a prefix of the other, the shorter
        /// sorts first.
        /// </summary>
        private static int CompareBytes(byte[] a, byte[] b) {
            for (var i = 0; i < Math.Min(a.Length, b.Length); i++) if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Length.CompareTo(b.Length);
        }
    }
}
