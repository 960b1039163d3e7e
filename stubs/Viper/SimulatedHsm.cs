// Stand-in for the host's HSM: the host subscribes it to an algorithm's
// SentrixProcessData and it answers AlgoHsmCall's requests the plainest way,
// with System.Security.Cryptography: random bytes, an object store, RSA key
// pairs, sign, verify, encrypt, decrypt and the certificate calls. Not project code.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;

namespace ViperHost;

public class SimulatedHsm
{
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(object[]));
    private readonly Dictionary<string, byte[]> _objects = new();

    /// <summary>The SentriXCallback: answers one HSM request, null where the HSM has no answer.</summary>
    public byte[] Process(int dutId, string pluginId, string operation, byte[] input)
    {
        if (pluginId == "update-certificate")
        {
            var args = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(input);
            string Text(string key) => args.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            byte[] Bytes(string key) => Text(key) is string text ? Convert.FromBase64String(text) : null;
            return IssueCertificate(Bytes("signingCertByte"), Bytes("privateKeyBytes"), Bytes("updatePublicKey"), Text("updatedSubjectCn"),
                Bytes("updateSerialNo"), Text("startDate"), Text("endDate"), Text("subjectAltName"));
        }

        object[] a = (object[])Serializer.Deserialize(new MemoryStream(input));
        switch (pluginId == "CryptokiCall" ? operation : pluginId)
        {
            case "GenerateRandom":
                return RandomNumberGenerator.GetBytes((int)a[0]);
            case "CreateObject":
            case "CreateObjectFromBinary":
                return Encoding.ASCII.GetBytes(Store((byte[])a[1]));
            case "GetObjectData":
                return _objects.GetValueOrDefault((string)a[0]);
            case "DestroyObject":
                _objects.Remove((string)a[0]);
                return null;
            case "GenerateKeyPair":
                using (var rsa = RSA.Create(2048))
                {
                    var stream = new MemoryStream();
                    Serializer.Serialize(stream, new object[] { Store(rsa.ExportSubjectPublicKeyInfo()), Store(rsa.ExportPkcs8PrivateKey()) });
                    return stream.ToArray();
                }
            case "Sign":
                return Key((string)a[1]).SignData((byte[])a[2], Hash((string)a[0]), RSASignaturePadding.Pkcs1);
            case "Verify":
                return BitConverter.GetBytes(Key((string)a[1]).VerifyData((byte[])a[2], (byte[])a[3], Hash((string)a[0]), RSASignaturePadding.Pkcs1));
            case "Encrypt":
                return Key((string)a[1]).Encrypt((byte[])a[2], RSAEncryptionPadding.OaepSHA256);
            case "Decrypt":
                return Key((string)a[1]).Decrypt((byte[])a[2], RSAEncryptionPadding.OaepSHA256);
            case "update-certificate-call":
                return IssueCertificate((byte[])a[1], (byte[])a[2], (byte[])a[3], (string)a[4], (byte[])a[5], (string)a[6], (string)a[7], (string)a[8]);
            case "add-certificate-signature-call":
                var (tbs, algorithm, _) = Split((byte[])a[0]);
                var writer = new AsnWriter(AsnEncodingRules.DER);
                using (writer.PushSequence())
                {
                    writer.WriteEncodedValue(tbs);
                    writer.WriteEncodedValue(algorithm);
                    writer.WriteBitString((byte[])a[1]);
                }
                return writer.Encode();
            case "verify-cert-signature-on-host":
                var (signed, _, signature) = Split((byte[])a[0]);
                using (var rsa = RSA.Create())
                {
                    rsa.ImportSubjectPublicKeyInfo((byte[])a[1], out _);
                    return BitConverter.GetBytes(rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
            default:
                return null;
        }
    }

    private string Store(byte[] data)
    {
        string handle = Guid.NewGuid().ToString();
        _objects[handle] = data;
        return handle;
    }

    // The RSA key of a stored key object: a private key (PKCS#8) or a public key (SubjectPublicKeyInfo).
    private RSA Key(string handle)
    {
        var rsa = RSA.Create();
        try
        {
            rsa.ImportPkcs8PrivateKey(_objects[handle], out _);
        }
        catch (CryptographicException)
        {
            rsa.ImportSubjectPublicKeyInfo(_objects[handle], out _);
        }
        return rsa;
    }

    // "RSA&SHA256": the hash after the '&'.
    private static HashAlgorithmName Hash(string mechanism)
    {
        return new HashAlgorithmName(mechanism.Split('&').Last().ToUpperInvariant());
    }

    // A certificate for the public key and subject, signed with the private key by the signing
    // certificate's subject (itself when there is none). Dates: YYYYMMDDhhmmssZ.
    private static byte[] IssueCertificate(byte[] signingCert, byte[] privateKey, byte[] publicKey, string subjectCn, byte[] serial,
        string startDate, string endDate, string subjectAltName)
    {
        using var signer = RSA.Create();
        signer.ImportPkcs8PrivateKey(privateKey, out _);
        var request = new CertificateRequest(new X500DistinguishedName("CN=" + subjectCn),
            PublicKey.CreateFromSubjectPublicKeyInfo(publicKey, out _), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (!string.IsNullOrEmpty(subjectAltName))
        {
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(subjectAltName);
            request.CertificateExtensions.Add(names.Build());
        }
        var issuer = signingCert?.Length > 0 ? X509CertificateLoader.LoadCertificate(signingCert).SubjectName : request.SubjectName;
        DateTimeOffset Date(string date) => DateTimeOffset.ParseExact(date, "yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        return request.Create(issuer, X509SignatureGenerator.CreateForRSA(signer, RSASignaturePadding.Pkcs1), Date(startDate), Date(endDate), serial).RawData;
    }

    // A certificate's parts: the signed data, the signature algorithm and the signature.
    private static (byte[] Tbs, byte[] Algorithm, byte[] Signature) Split(byte[] certificate)
    {
        var sequence = new AsnReader(certificate, AsnEncodingRules.DER).ReadSequence();
        return (sequence.ReadEncodedValue().ToArray(), sequence.ReadEncodedValue().ToArray(), sequence.ReadBitString(out _));
    }
}
