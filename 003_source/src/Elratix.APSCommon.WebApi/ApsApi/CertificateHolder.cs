/*
 * Keeps the certificate, and optionally the RSA private key, as DER bytes cut out of a PEM string,
 * and rebuilds an X509Certificate2 from them on demand. Create base64-decodes the first block of
 * each label. GetCertificate loads the certificate and, if a key was kept, decodes its ASN.1
 * integers into RSAParameters and attaches the key. The small DER reader strips leading zero bytes
 * from the integers, so the private values are padded back to the fixed sizes RSAParameters
 * expects.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Elratix.APSCommon.WebApi.ApsApi
{
    /// <summary>
    /// Certificate in PEM format (the first certificate of the chain and, optionally, its PKCS#1 RSA private key).
    /// </summary>
    public class CertificateHolder
    {
        private readonly byte[] _certificate;
        private readonly byte[] _privateKey;

        private CertificateHolder(byte[] certificate, byte[] privateKey)
        {
            _certificate = certificate;
            _privateKey = privateKey;
        }

        public static CertificateHolder Create(string pem, bool withPrivateKey)
        {
            // Without withPrivateKey the key block is never searched for, so a PEM that holds only
            // a certificate is accepted.
            return new CertificateHolder(GetPemContent(pem, PemStringType.Certificate),
                withPrivateKey ? GetPemContent(pem, PemStringType.RsaPrivateKey) : null);
        }

        public X509Certificate2 GetCertificate(string password)
        {
            var certificate = new X509Certificate2(_certificate, password, X509KeyStorageFlags.Exportable);
            if (_privateKey != null)
            {
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(DecodeRsaPrivateKey(_privateKey));
                // CopyWithPrivateKey returns a new certificate, which replaces the key-less one
                // that was loaded first.
                certificate = certificate.CopyWithPrivateKey(rsa);
            }
            return certificate;
        }

        private static byte[] GetPemContent(string pem, PemStringType type)
        {
            var label = type == PemStringType.Certificate ? "CERTIFICATE" : "RSA PRIVATE KEY";
            // Singleline lets the dot match the line breaks inside the base64 body, and the lazy
            // group stops at the first END marker, so only the first block with this label is
            // taken.
            var match = Regex.Match(pem, "-----BEGIN " + label + "-----(.*?)-----END " + label + "-----", RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ApplicationException(string.Format("There is no {0} in the PEM string", label));
            }
            // Trim drops the line breaks next to the markers, and Convert.FromBase64String skips
            // the whitespace inside the body.
            return Convert.FromBase64String(match.Groups[1].Value.Trim());
        }

        private static RSAParameters DecodeRsaPrivateKey(byte[] der)
        {
            using (var reader = new BinaryReader(new MemoryStream(der)))
            {
                ReadHeader(reader); // RSAPrivateKey sequence
                ReadInteger(reader); // version
                var modulus = ReadInteger(reader);
                var exponent = ReadInteger(reader);
                // Sizes come from the modulus after zero-stripping. For a 2048-bit key that is 256
                // bytes, so D is padded to 256 bytes and the five CRT values to 128 bytes each.
                var size = modulus.Length;
                return new RSAParameters
                {
                    Modulus = modulus,
                    Exponent = exponent,
                    D = Pad(ReadInteger(reader), size),
                    P = Pad(ReadInteger(reader), size / 2),
                    Q = Pad(ReadInteger(reader), size / 2),
                    DP = Pad(ReadInteger(reader), size / 2),
                    DQ = Pad(ReadInteger(reader), size / 2),
                    InverseQ = Pad(ReadInteger(reader), size / 2)
                };
            }
        }

        private static int ReadHeader(BinaryReader reader)
        {
            reader.ReadByte(); // tag
            int length = reader.ReadByte();
            // In the short form the byte itself is the length. In the long form, 0x81 or 0x82
            // means the next one or two bytes hold it: 0x82 0x01 0x00 gives 256.
            if (length > 0x80)
            {
                var count = length - 0x80;
                length = 0;
                for (var i = 0; i < count; i++)
                {
                    length = (length << 8) | reader.ReadByte();
                }
            }
            return length;
        }

        private static byte[] ReadInteger(BinaryReader reader)
        {
            var value = reader.ReadBytes(ReadHeader(reader));
            var start = 0;
            // DER adds a leading 0x00 when the top bit of the value is set, and this loop drops it
            // (00 C3 … becomes C3 …). The last byte is always kept, so a zero value stays one byte
            // long.
            while (start < value.Length - 1 && value[start] == 0)
            {
                start++;
            }
            var result = new byte[value.Length - start];
            Array.Copy(value, start, result, 0, result.Length);
            return result;
        }

        private static byte[] Pad(byte[] value, int length)
        {
            // Shorter values get zeros on the left, which keeps the big-endian value the same. For
            // example, 127 bytes padded to 128 gain one leading 0x00.
            if (value.Length >= length)
            {
                return value;
            }
            var result = new byte[length];
            Array.Copy(value, 0, result, length - value.Length, value.Length);
            return result;
        }
    }
}
