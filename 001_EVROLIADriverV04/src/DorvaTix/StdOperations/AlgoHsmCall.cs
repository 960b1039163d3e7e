using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using AlgoFoundation;
using Newtonsoft.Json;
using ViperExceptions;

namespace DorvaTix.StdOperations;

/// <summary>
/// Thin wrapper that forwards HSM requests through the algorithm reference. Each call packs its
/// arguments into an object array and serializes it with XmlSerializer. It then sends the result
/// with the device id, a command name and, for Cryptoki calls, an operation name. The receiver
/// reads the arguments by position, so element order and count form the contract.
/// </summary>
public class AlgoHsmCall
{
    private readonly BaseAlgo _ref;

    public AlgoHsmCall(BaseAlgo classRef)
    {
        _ref = classRef;
    }
    
    /// <summary>
    /// Provide certificate template with required parameters and get a certificate.
    /// </summary>
    /// <param name="templateCertBytes">Byte array containing details of the key pair to create.</param>
    /// <param name="signingCertByte">Byte array containing the certificate to sign.</param>
    /// <param name="privateKeyBytes">Byte array of the private key.</param>
    /// <param name="updatePublicKey">Byte array of the public key to update the new certificate</param>
    /// <param name="updatedSubjectCn">Common Name of the certificate to populate</param>
    /// <param name="updateSerialNo">Serial number of the certificate to populate</param>
    /// <param name="startDate">Start date of the certificate validity to populate, format - YYYYMMDDhhmmssZ</param>
    /// <param name="endDate">End date of the certificate validity to populate, format - YYYYMMDDhhmmssZ or 99991231235959Z</param>
    /// <param name="subjectAltName">Alternate subject names</param>
    /// <param name="signatureAlgo">Algorithm used to create signature, leave it blank for using defaults</param>
    /// <returns>Byte array of the generated certificate.</returns>
    public byte[] UpdateCertificate(byte[] templateCertBytes, byte[] signingCertByte, byte[] privateKeyBytes,
    byte[] updatePublicKey, string updatedSubjectCn, byte[] updateSerialNo, string startDate, string endDate, string subjectAltName, string signatureAlgo)
    {
        byte[] callRetVal;

        // The ten slots are positional and must stay in this order. A null parameter still
        // occupies its slot, so the remaining arguments keep their positions.
        object[] args = new object[10];

        args[0] = templateCertBytes;
        args[1] = signingCertByte;
        args[2] = privateKeyBytes;
        args[3] = updatePublicKey;
        args[4] = updatedSubjectCn;
        args[5] = updateSerialNo;
        args[6] = startDate;
        args[7] = endDate;
        args[8] = subjectAltName;
        args[9] = signatureAlgo;
        
        // Only types XmlSerializer can write as object may be placed in args. Strings, ints and
        // byte arrays work, and byte arrays travel as base64 text.
        var serializer = new XmlSerializer(typeof(object[]));
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            // This command name takes the XML argument array. The dictionary overload uses
            // "update-certificate" with a JSON body instead, so the two names are not
            // interchangeable.
            callRetVal = _ref.InvokeProvideChipData(_ref.DutId, "update-certificate-call", "", memoryStream.ToArray());
        }
        return callRetVal;
    }

    public byte[] UpdateCertificate(Dictionary<string, object> callArgs)
    {
        // The dictionary keys become the JSON property names the receiver looks up, and byte
        // arrays are written by Json.NET as base64 strings. ASCII encoding turns any non-ASCII
        // character in a key or value into '?', so content must stay within ASCII.
        string jsonData = JsonConvert.SerializeObject(callArgs, Formatting.Indented);
        byte[] jsonBytes = System.Text.Encoding.ASCII.GetBytes(jsonData);

        return _ref.InvokeProvideChipData(_ref.DutId, "update-certificate", "", jsonBytes);
    }
    
    /// <summary>
    /// Adds the signature in the certificate. The signature and the certificate must be created on the same certificate.
    /// The caller on host should make sure that it is using the same certificate how the host created the signature.
    /// The signature algorithm must be same how the host created the signature.
    /// </summary>
    /// <param name="certificate">Byte array of the certificate</param>
    /// <param name="signature">Byte array of the signature created on host</param>
    /// <param name="signatureAlgo">Signature algorithm used to add in certificate - such as RSA&SHA256 or ECC&SHA512, leave it blank to use defaults</param>
    /// <returns>Byte array of the new certificate with the signature added</returns>
    public byte[] MergeCertificateSignature(byte[] certificate, byte[] signature, string signatureAlgo)
    {
        // Three positional arguments: certificate, signature and algorithm name. An empty
        // algorithm string is passed through as is.
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] callRetVal;
        object[] args = new object[3];
        args[0] = certificate;
        args[1] = signature;
        args[2] = signatureAlgo;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            callRetVal = _ref.InvokeProvideChipData(_ref.DutId, "add-certificate-signature-call", "", memoryStream.ToArray());
        }
        return callRetVal;
    }
    
    /// <summary>
    /// Retrieves the data of an object in device via the specified handle.
    /// </summary>
    /// <param name="handle">The handle of the data.</param>
    /// <returns>The data of the object in device.</returns>
    public byte[] getDataObject(string handle)
    {
        // Unlike GetRandom or Sign, a null reply here becomes a ViperException rather than being
        // returned.
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] retData;
        object[] args = new object[1];
        args[0] = handle;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            retData = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "GetObjectData", memoryStream.ToArray());
        }
        if (retData == null)
        {
            //MPU probably VMR read
            throw new ViperException(ErrorCodes.AlgoError, "HSM Call: GetDataObject() HSM returns a null to Algo");
        }
        return retData;
    }
    
    /// <summary>
    /// Create an object given a template and data
    /// </summary>
    /// <param name="template">Template String, example: {{LABEL, fw_internal}{VALUE, dataArray}}</param>
    /// <param name="data">if value== null, no value is sent to Mpu, if data size == 0, data.ToArray() is returned</param>
    /// <returns>ASCII handle string of the data created</returns>
        public string CreateObject(string template, byte[] data)
    {
        // The reply bytes are read as an ASCII handle string. That string is what getDataObject,
        // DestroyDataObject and the key operations accept as a handle. A null data array still
        // takes slot 1.
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] retData;
        object[] args = new object[2];
        args[0] = template;
        args[1] = data;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            retData = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "CreateObject", memoryStream.ToArray());
        }
        if (retData == null)
        {
            //MPU probably VMR read
            throw new ViperException(ErrorCodes.AlgoError, "HSM Call: CreateObject() HSM returns a null to Algo");
        }

        //Should be an ASCII handle string
        return System.Text.Encoding.ASCII.GetString(retData);
    }

    /// <summary>
    /// Create an object given a template and data
    /// </summary>
    /// <param name="template">Template String, example: {{LABEL, fw_internal}{VALUE, dataArray}}</param>
    /// <param name="data">if value== null, no value is sent to Mpu, if data size == 0, data.ToArray() is returned</param>
    /// <returns>ASCII handle string of the data created</returns>
    public string CreateObjectFromBinary(string template, byte[] data)
    {
        // Same request shape and reply handling as CreateObject. Only the operation name sent to
        // the receiver differs.
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] retData;
        object[] args = new object[2];
        args[0] = template;
        args[1] = data;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            retData = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "CreateObjectFromBinary", memoryStream.ToArray());
        }
        if (retData == null)
        {
            //MPU probably VMR read
            throw new ViperException(ErrorCodes.AlgoError, "HSM Call: CreateObject() HSM returns a null to Algo");
        }

        //Should be an ASCII handle string
        return System.Text.Encoding.ASCII.GetString(retData);
    }
    /// <summary>
    /// Destroys an object in the device via the specified handle.
    /// </summary>
    /// <param name="handle">The handle of the object in device.</param>
    public void DestroyDataObject(string handle)
    {
        var serializer = new XmlSerializer(typeof(object[]));
        object[] args = new object[1];
        args[0] = handle;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            // The reply is discarded, so this method reports nothing about whether the object was
            // removed.
            _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "DestroyObject", memoryStream.ToArray());
        }
        return ;
    }

    /// <summary>
    /// Gets random number of specified length.
    /// </summary>
    /// <param name="length">The length of the random number to get.</param>
    /// <returns>The random number generated.</returns>
    public byte[] GetRandom(int length)
    {
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] retData;
        object[] args = new object[1];
        // The length is boxed as an int and serialized as an integer element, not as raw bytes.
        args[0] = length;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            // There is no null check, so a null reply is returned to the caller unchanged.
            retData = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "GenerateRandom", memoryStream.ToArray());
        }
        return retData;
    }

    /// <summary>
    /// Verify the signature in the Hsm
    /// </summary>
    /// <param name="mechanism">String to define algorithms (RSA&SHA256 or ECDSA&SHA512)</param>
    /// <param name="handle">Handle of the key required for Verification</param>
    /// <param name="data">Data whos signature is</param>
    /// <param name="signature">signature</param>
    /// <returns>Boolean, if successfully verify</returns>
    public bool Verify(string mechanism, string handle, byte[] data, byte[] signature)
    {
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] retData;
        object[] args = new object[4];
        args[0] = mechanism;
        args[1] = handle;
        args[2] = data;
        args[3] = signature;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            retData = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "Verify", memoryStream.ToArray());
        }

        // Only byte 0 is read: any nonzero value gives true and zero gives false. A null reply
        // throws ArgumentNullException and an empty one ArgumentOutOfRangeException.
        return BitConverter.ToBoolean(retData, 0);
    }

    /// <summary>
    /// Verify the signature of the certificate in the Host
    /// </summary>
    /// <param name="cert">cert which contains the signature</param>
    /// <param name="signPubKey">signing public key</param>
    /// <returns>Boolean, if successfully verify</returns>
    public bool VerifyCertificate(byte[] cert, byte[] signPubKey)
    {
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] retData;
        object[] args = new object[2];
        args[0] = cert;
        args[1] = signPubKey;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            retData = _ref.InvokeProvideChipData(_ref.DutId, "verify-cert-signature-on-host", "", memoryStream.ToArray());
        }

        // retData[0] is read for the log before the boolean conversion. A null or empty reply
        // therefore fails here with NullReferenceException or IndexOutOfRangeException.
        Console.WriteLine($"Status from API - Verify Certificate: 0x{retData[0]:X2}");

        //return 1 only if validate is successful, else return 0 if not success
        return BitConverter.ToBoolean(retData, 0);
    }

    /// <summary>
    /// Generate Public and private key pair in the HSM
    /// </summary>
    /// <param name="mechanism">String to define algorithms (RSA&SHA256 or ECDSA&SHA512)</param>
    /// <param name="publicTemplate">Template for the Public Key (template is RSA_2048 or ECC512, other option - take a template from the device and send as a parameter)</param>
    /// <param name="privateTemplate">Template for the Public Key (template is RSA_2048 or ECC512, other option - take a template from the device and send as a parameter)</param>
    /// <returns>string [] containing the handles for the public key and private key</returns>
    public string[] GenerateKeyPair(string mechanism, string publicTemplate, string privateTemplate)
    {
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] callRetVal;
        object[] args = new object[3];
        string [] retVal = new string[2];

        args[0] = mechanism;
        args[1] = publicTemplate;
        args[2] = privateTemplate;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            callRetVal = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "GenerateKeyPair", memoryStream.ToArray());
        }

        if (callRetVal == null)
        {
            //MPU probably VMR read
            throw new ViperException(ErrorCodes.AlgoError, "HSM Call: GenerateKeyPair() HSM returns a null to Algo");
        }

        // The reply is expected to be another XML-serialized object array, read with the same
        // serializer. Element 0 is the public key handle and element 1 the private key handle.
        // Malformed XML makes Deserialize throw InvalidOperationException. Fewer than two
        // elements, or entries that are not strings, throw on the index or the cast.
        using (var memoryStream = new MemoryStream(callRetVal))
        {
            if (serializer.Deserialize(memoryStream) is object[] argsList)
            {
                retVal[0] = (string)argsList[0];//pub handle
                retVal[1] = (string)argsList[1];//private handle
            }
            else
            {
                throw new ViperException(ErrorCodes.AlgoError, "HSM Call: GenerateKeyPair() - argsList is null");
            }
        }
        return retVal;
    }
    
    /// <summary>
    /// Sign data in the Hsm
    /// </summary>
    /// <param name="mechanism">String to define algorithms (RSA&SHA256 or ECDSA&SHA512)</param>
    /// <param name="handle">Handle of the key required for Verification</param>
    /// <param name="data">Data to be signed. Note: Data is hashed on the device implicitly</param>
    /// <returns>signature</returns>
    public byte[] Sign(string mechanism, string handle, byte[] data)
    {
        return HsmOperation(mechanism, handle, data, "Sign");
    }
    
    /// <summary>
    /// Encrypt data in the Hsm
    /// </summary>
    /// <param name="mechanism">String to define algorithms (RSA&SHA256 or ECDSA&SHA512)</param>
    /// <param name="handle">Handle of the key required for Verification</param>
    /// <param name="data">Data whos signature is</param>
    /// <returns>encrypted data</returns>
    public byte[] Encrypt(string mechanism, string handle, byte[] data)
    {
        return HsmOperation(mechanism, handle, data, "Encrypt");
    }

    /// <summary>
    /// Decrypts data in the Hsm
    /// </summary>
    /// <param name="mechanism">String to define algorithms (RSA&SHA256 or ECDSA&SHA512)</param>
    /// <param name="handle">Handle of the key required for Verification</param>
    /// <param name="data">encrypted Data</param>
    /// <returns>decrypted data</returns>
    public byte[] Decrypt(string mechanism, string handle, byte[] data)
    {
        return HsmOperation(mechanism, handle, data, "Decrypt");
    }
    
    /// <summary>
    /// This is a common code that is called by Sign, Encrypt and Decrypt methods
    /// </summary>
    /// <param name="mechanism">String to define algorithms (RSA&SHA256 or ECDSA&SHA512)</param>
    /// <param name="handle">Handle of the key required for Verification</param>
    /// <param name="data">data buffer</param>
    /// <param name="operation">String containing the HSM operation</param>
    /// <returns>data returned by Hsm</returns>
    private byte[] HsmOperation(string mechanism, string handle, byte[] data, string operation)
    {
        // The operation string is sent verbatim as the Cryptoki operation name, so Sign, Encrypt
        // and Decrypt depend on these exact spellings. The reply, including null, is returned
        // unchanged.
        var serializer = new XmlSerializer(typeof(object[]));
        byte[] retData;
        object[] args = new object[3];
        args[0] = mechanism;
        args[1] = handle;
        args[2] = data;
        using (var memoryStream = new MemoryStream())
        {
            serializer.Serialize(memoryStream, args);
            retData = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", operation, memoryStream.ToArray());
        }

        return retData;
    }
}
