// Stand-in for the host's secure-provisioning side (its HSM and certificate services), which
// answers the algorithm's SentrixProcessData calls. It keeps objects, keys and mechanisms in
// memory under new handles and computes every answer from the request.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;

namespace Stubs
{
    public class Hsm
    {
        private const int CkmAesOfb = 0x2104;
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(object[]));
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();
        private int _lastHandle;

        /// <summary>The host's SentrixProcessData handler.</summary>
        public byte[] ProcessData(int dutId, string pluginId, string operation, byte[] input)
        {
            if (pluginId == "update-certificate")
            {
                var args = JsonDocument.Parse(input).RootElement;
                byte[] Bytes(string name) => Convert.FromBase64String(args.GetProperty(name).GetString());
                string Text(string name) => args.GetProperty(name).GetString();
                return IssueCertificate(Bytes("templateCertBytes"), Bytes("signingCertByte"), Bytes("privateKeyBytes"), Bytes("updatedPublicKey"),
                    Text("updatedSubjectCn"), Bytes("updatedSerialNo"), Text("startDate"), Text("endDate"), Text("subjectAltName"));
            }

            object[] a = (object[])Serializer.Deserialize(new MemoryStream(input));
            switch (pluginId == "CryptokiCall" ? operation : pluginId)
            {
                case "update-certificate-call":
                    return IssueCertificate((byte[])a[0], (byte[])a[1], (byte[])a[2], (byte[])a[3], (string)a[4], (byte[])a[5], (string)a[6], (string)a[7], (string)a[8]);
                case "add-certificate-signature-call":
                    return ReplaceSignature((byte[])a[0], (byte[])a[1]);
                case "verify-cert-signature-on-host":
                    return new[] { (byte)(CertificateVerifies((byte[])a[0], (byte[])a[1]) ? 1 : 0) };
                case "CreateObject":
                case "CreateObjectFromBinary":
                    return Keep(a[1]);
                case "GetObjectData":
                    return Item(a[0]) as byte[];
                case "DestroyObject":
                case "DeleteMechanism":
                    _items.Remove((string)a[0]);
                    return new byte[0];
                case "GenerateRandom":
                    return RandomNumberGenerator.GetBytes((int)a[0]);
                case "GenerateKey":
                    return Keep(RandomNumberGenerator.GetBytes(32));
                case "GenerateKeyPair":
                    var pair = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    var publicKey = ECDsa.Create(pair.ExportParameters(false));
                    var reply = new MemoryStream();
                    Serializer.Serialize(reply, new object[] { Handle(publicKey), Handle(pair) });
                    return reply.ToArray();
                case "CreateMechanism":
                    return Keep(a);
                case "Sign":
                    return Item(a[1]) is ECDsa signer ? signer.SignData((byte[])a[2], HashAlgorithmName.SHA256) : null;
                case "Verify":
                    return Item(a[1]) is ECDsa verifier
                        ? new[] { (byte)(verifier.VerifyData((byte[])a[2], (byte[])a[3], HashAlgorithmName.SHA256) ? 1 : 0) }
                        : null;
                case "Encrypt":
                case "Decrypt":
                    return Item(a[0]) is object[] { Length: 2 } mechanism && (int)mechanism[0] == CkmAesOfb && Item(a[1]) is byte[] key
                        ? Ofb(key, (byte[])mechanism[1], (byte[])a[2])
                        : null;
            }
            return null;
        }

        private object Item(object handle)
        {
            return _items.TryGetValue((string)handle, out object item) ? item : null;
        }

        private string Handle(object item)
        {
            string handle = (++_lastHandle).ToString();
            _items[handle] = item;
            return handle;
        }

        private byte[] Keep(object item)
        {
            return Encoding.ASCII.GetBytes(Handle(item));
        }

        /// <summary>AES in output feedback mode: the data is XORed with the IV encrypted again and again.</summary>
        private static byte[] Ofb(byte[] key, byte[] iv, byte[] data)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            byte[] stream = iv;
            var result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                if (i % 16 == 0) stream = aes.EncryptEcb(stream, PaddingMode.None);
                result[i] = (byte)(data[i] ^ stream[i % 16]);
            }
            return result;
        }

        /// <summary>Issues the template certificate anew: its subject with the CN replaced, its extensions but the alternative name.</summary>
        private static byte[] IssueCertificate(byte[] templateCert, byte[] signingCert, byte[] privateKey, byte[] publicKey, string subjectCn,
            byte[] serialNumber, string startDate, string endDate, string subjectAltName)
        {
            using var signer = ECDsa.Create();
            signer.ImportPkcs8PrivateKey(privateKey, out _);
            using var template = X509CertificateLoader.LoadCertificate(templateCert);
            var subject = new X500DistinguishedNameBuilder();
            foreach (var name in template.SubjectName.EnumerateRelativeDistinguishedNames())
                if (name.GetSingleElementType().Value == "2.5.4.3") subject.AddCommonName(subjectCn);
                else subject.Add(name.GetSingleElementType(), name.GetSingleElementValue());
            var request = new CertificateRequest(subject.Build(), PublicKey.CreateFromSubjectPublicKeyInfo(publicKey, out _), HashAlgorithmName.SHA256);
            foreach (var extension in template.Extensions)
                if (extension.Oid.Value != "2.5.29.17") request.CertificateExtensions.Add(extension);
            var altNames = new SubjectAlternativeNameBuilder();
            altNames.AddDnsName(subjectAltName);
            request.CertificateExtensions.Add(altNames.Build());
            using var issuer = X509CertificateLoader.LoadCertificate(signingCert);
            using var certificate = request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForECDsa(signer),
                DateTimeOffset.Parse(startDate), DateTimeOffset.Parse(endDate), serialNumber);
            return certificate.RawData;
        }

        /// <summary>Splits a certificate into its to-be-signed part, its algorithm and its signature.</summary>
        private static (byte[] Tbs, byte[] Algorithm, byte[] Signature) Parts(byte[] certificate)
        {
            var sequence = new AsnReader(certificate, AsnEncodingRules.DER).ReadSequence();
            return (sequence.ReadEncodedValue().ToArray(), sequence.ReadEncodedValue().ToArray(), sequence.ReadBitString(out _));
        }

        private static byte[] ReplaceSignature(byte[] certificate, byte[] signature)
        {
            var parts = Parts(certificate);
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                writer.WriteEncodedValue(parts.Tbs);
                writer.WriteEncodedValue(parts.Algorithm);
                writer.WriteBitString(signature);
            }
            return writer.Encode();
        }

        private static bool CertificateVerifies(byte[] certificate, byte[] publicKey)
        {
            var parts = Parts(certificate);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(parts.Tbs, parts.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
    }
}
