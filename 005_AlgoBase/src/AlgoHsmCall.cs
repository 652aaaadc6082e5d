using AlgoFoundation;
using ViperExceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace AlgoBase
{
    /// <summary>
    /// AlgoHsmCall - this class provides interface to call HSM
    /// </summary>
    public class AlgoHsmCall
    {
        /// <summary>
        /// Every call goes through this object's InvokeProvideChipData with its current DutId, so
        /// requests are aimed at whichever device that reference holds at call time.
        /// </summary>
        private readonly BaseAlgo _ref; // reference to BaseAlgo class

        /// <summary>
        /// AlgoHsmCall is constructor
        /// </summary>
        public AlgoHsmCall(BaseAlgo classRef)
        {
            _ref = classRef;
        }

        /// <summary>
        /// UpdateCertificate - It serializes TemplateCertificate Bytes to generate certification with updated values
        /// </summary>
        /// <returns>certificate</returns>
        public byte[] UpdateCertificate(byte[] templateCertBytes, byte[] signingCertByte, byte[] privateKeyBytes, byte[] updatedPublicKey, string updatedSubjectCn, byte[] updatedSerialNo, string startDate, string endDate, string subjectAltName, string signatureAlgo)
        {
            byte[] resp;
            // The order of these elements is the wire contract: the host reads the arguments by
            // position, so reordering or inserting an element shifts every later argument.
            object[] callObject =
            {
                templateCertBytes, signingCertByte, privateKeyBytes, updatedPublicKey, updatedSubjectCn, updatedSerialNo, startDate, endDate, subjectAltName, signatureAlgo
            };
            // Each element is written with its runtime type in the XML, so a null element or an
            // unsupported runtime type changes what the host receives.
            var serializer = new XmlSerializer(typeof(object[]));
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                // The empty third argument marks a direct command; Cryptoki calls instead pass
                // "CryptokiCall" with the operation name in this slot.
                resp = _ref.InvokeProvideChipData(_ref.DutId, "update-certificate-call", "", memStream.ToArray());
            }
            return resp;
        }

        // HSMCall - will pass in a message that will be serialized with JSON
        public byte[] UpdateCertificate(Dictionary<string, object> callArgs)
        {
            // serialize args into a byte array
            string jsonArg = JsonConvert.SerializeObject(callArgs, Formatting.Indented);
            var callData = System.Text.Encoding.UTF8.GetBytes(jsonArg);

            // The JSON form goes under the command "update-certificate", while the XML overload
            // uses "update-certificate-call"; the host tells the two formats apart by this name.
            return _ref.InvokeProvideChipData(_ref.DutId, "update-certificate", "", callData);
        }

        // HSMCall - will pass in a message that will be serialized with XML
        public byte[] MergeCertificateSignature(byte[] certificate, byte[] signature, string signatureAlgo)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            byte[] resp;
            object[] callObject =
            {
                certificate, signature, signatureAlgo
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                // The command name "add-certificate-signature-call" differs from the method name;
                // the host matches on this string.
                resp = _ref.InvokeProvideChipData(_ref.DutId, "add-certificate-signature-call", "", memStream.ToArray());
            }
            return resp;
        }

        /// <summary>
        /// GetDataObject
        /// </summary>
        /// <param name="handle">Handle of the DataObject</param>
        /// <returns>DataObject contents</returns>
        public byte[] GetDataObject(string handle)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            byte[] resp;
            object[] callObject =
            {
                handle
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                // The operation names here ("GetObjectData", "GenerateRandom", "DestroyObject")
                // are the host's names, which differ from the method names.
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "GetObjectData", memStream.ToArray());
            }
            if (resp == null)
                throw new ViperException(ErrorCodes.ExecutionFailed, $"HSM Call: GetDataObject() HSM returns a null to Algo ");
            return resp;
        }

        /// <summary>
        /// Creates one or more objects.
        /// </summary>
        /// <param name="template">The template for the new object</param>
        /// <returns>Handle of the generated object</returns>
        public string CreateObject(string template, byte[] data)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            byte[] resp;
            object[] callObject =
            {
                template, data
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "CreateObject", memStream.ToArray());
            }
            if (resp == null)
                throw new ViperException(ErrorCodes.ExecutionFailed, $"HSM Call: CreateObject() HSM returns a null to Algo ");
            // The reply bytes are the object handle as ASCII text; the same decoding is used for
            // mechanism and key handles.
            return System.Text.Encoding.ASCII.GetString(resp);
        }

        /// <summary>
        /// Creates one or more objects from binary.
        /// </summary>
        /// <param name="template">The template for the new object</param>
        /// <returns>Handle of the generated object</returns>
        public string CreateObjectFromBinary(string template, byte[] data)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            byte[] resp;
            object[] callObject =
            {
                template, data
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                // The argument layout matches CreateObject; only the operation name tells the host
                // to treat data as binary content.
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "CreateObjectFromBinary", memStream.ToArray());
            }
            if (resp == null)
                throw new ViperException(ErrorCodes.ExecutionFailed, $"HSM Call: CreateObjectFromBinary() HSM returns a null to Algo ");
            return System.Text.Encoding.ASCII.GetString(resp);
        }

        /// <summary>
        /// Destroys an object.
        /// </summary>
        /// <param name="handle">The object's handle</param>
        public void DestroyDataObject(string handle)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            object[] callObject =
            {
                handle
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                // The reply is ignored, so a failed destroy is not reported to the caller.
                var resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "DestroyObject", memStream.ToArray());
            }
        }

        /// <summary>
        /// Generates random data
        /// </summary>
        /// <param name="length">Length of the data to generate</param>
        /// <returns>Random data</returns>
        public byte[] GetRandom(int length)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            byte[] resp;
            object[] callObject =
            {
                length
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "GenerateRandom", memStream.ToArray());
            }
            if (resp == null)
                throw new ViperException(ErrorCodes.ExecutionFailed, $"HSM Call: GetRandom() HSM returns a null to Algo ");
            return resp;
        }

        /// <summary>
        /// Verifies singature with given message using given mechanish
        /// </summary>
        /// <param name="mechanism">The mechanism to use</param>
        /// <param name="handle">The handle of the key to verify</param>
        /// <param name="data">Data to verify</param>
        /// <param name="signature">Signature to verify</param>
        /// <returns>True if the signature is valid</returns>
        public bool Verify(string mechanism, string handle, byte[] data, byte[] signature)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            byte[] resp;
            object[] callObject =
            {
                mechanism, handle, data, signature
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "Verify", memStream.ToArray());
            }
            if (resp == null)
                throw new ViperException(ErrorCodes.ExecutionFailed, $"HSM Call: Verify() HSM returns a null to Algo ");
            // Only the first byte of the reply is read; any nonzero first byte counts as a valid
            // signature, and an empty reply throws.
            return BitConverter.ToBoolean(resp, 0);
        }

        /// <summary>
        /// Verify the certificate on host
        /// </summary>
        public bool VerifyCertificate(byte[] cert, byte[] signPubKey)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            byte[] resp;
            object[] callObject =
            {
                cert, signPubKey
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                resp = _ref.InvokeProvideChipData(_ref.DutId, "verify-cert-signature-on-host", "", memStream.ToArray());
            }
            // Unlike the other calls there is no null check here, so a null reply throws a
            // NullReferenceException and an empty reply throws an IndexOutOfRangeException before
            // any status is logged.
            Console.WriteLine("Status from API - verify Certificate: 0x{0:X2}", resp[0]);
            return BitConverter.ToBoolean(resp, 0);
        }

        /// <summary>
        /// Generates a single key.
        /// </summary>
        /// <param name="mechanism">The mechanism to use for generation</param>
        /// <param name="secretTemplate">The template for new key</param>
        /// <returns>Handles of new key</returns>
        public string[] GenerateKey(string mechanism, string secretTemplate)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            object[] callObject =
            {
                mechanism, secretTemplate
            };
            string[] res = new string[1];
            byte[] resp;
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "GenerateKey", memStream.ToArray());
            }
            // A null reply is not an error here: the caller gets an array of length one whose
            // element is null, so callers must check res[0].
            if (resp != null)
                res[0] = System.Text.Encoding.ASCII.GetString(resp);
            return res;
        }

        /// <summary>
        /// Generates a key-pair.
        /// </summary>
        /// <param name="mechanism">The mechanism to use for generation</param>
        /// <param name="publicTemplate">The template for new public key</param>
        /// <param name="privateTemplate">The template for new private key</param>
        /// <returns>Handles of new key-pair</returns>
        public string[] GenerateKeyPair(string mechanism, string publicTemplate, string privateTemplate)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            object[] callObject =
            {
                mechanism, publicTemplate,
                privateTemplate
            };
            string?[] res = new string[2];
            byte[] resp;
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "GenerateKeyPair", memStream.ToArray());
            }
            // A null reply makes this MemoryStream constructor throw, so there is no
            // ViperException for a missing reply from GenerateKeyPair.
            using (MemoryStream memStream = new(resp))
            {
                // The reply must be an XML-serialized object[] with the public key handle first
                // and the private key handle second; if the cast yields null, both handles stay
                // null.
                object[] result = serializer.Deserialize(memStream) as object[];
                if (result != null)
                {
                    res[0] = (string)result[0];
                    res[1] = (string)result[1];
                }
            }
            return res;
        }

        /// <summary>
        /// This function signs data using given mechanism and given private key.
        /// </summary>
        /// <param name="mechanism">Mechanism to use</param>
        /// <param name="handle">The handle of the private key.</param>
        /// <param name="data">Data to sign</param>
        /// <returns>Signature</returns>
        public byte[] Sign(string mechanism, string handle, byte[] data)
        {
            return HsmOperation(mechanism, handle, data, "Sign");
        }

        /// <summary>
        /// This function encypts data using given mechanism and given key.
        /// </summary>
        /// <param name="mechanism">Mechanism to use</param>
        /// <param name="handle">The handle of the public key.</param>
        /// <param name="data">Data to encrypt</param>
        /// <returns>Encrypted data</returns>
        public byte[] Encrypt(string mechanism, string handle, byte[] data)
        {
            return HsmOperation(mechanism, handle, data, "Encrypt");
        }

        /// <summary>
        /// This function decypts data using given mechanism and given private key.
        /// </summary>
        /// <param name="mechanism">Mechanism to use</param>
        /// <param name="handle">The handle of the public key.</param>
        /// <param name="data">Data to decrypt</param>
        /// <returns>Decrypted data</returns>
        public byte[] Decrypt(string mechanism, string handle, byte[] data)
        {
            return HsmOperation(mechanism, handle, data, "Decrypt");
        }

        /// <summary>
        /// This function performs various HSM operations
        /// </summary>
        /// <param name="mechanism">Mechanism to use</param>
        /// <param name="handle">The handle of the key</param>
        /// <param name="data">Data to use</param>
        /// <param name="operation">operation name</param>
        /// <returns>data as result</returns>
        private byte[] HsmOperation(string mechanism, string handle, byte[] data, string operation)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            object[] callObject =
            {
                mechanism, handle, data
            };
            byte[] resp;
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", operation, memStream.ToArray());
            }
            // A null reply is passed straight through, so Sign, Encrypt and Decrypt can return
            // null, whereas GetRandom and Verify throw in that case.
            return resp;
        }

        /// <summary>
        /// This function creates a mechanism with parameters
        /// </summary>
        /// <returns>Mechanism handle</returns>
        private string CreateMechanism(object[] args)
        {
            // The argument array is serialized as it stands, so callers build it themselves,
            // starting with the mechanism code.
            var serializer = new XmlSerializer(typeof(object[]));
            byte[] resp;
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, args);
                resp = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "CreateMechanism", memStream.ToArray());
            }
            if (resp == null)
                throw new ViperException(ErrorCodes.ExecutionFailed, $"HSM Call: CreateMechanism() HSM returns a null to Algo ");
            return System.Text.Encoding.ASCII.GetString(resp);
        }

        /// <summary>
        /// This function creates a mechanism for Aes Ofb
        /// </summary>
        /// <returns>Mechanism handle</returns>
        public string CreateMechanismAesOfb(byte[] data)
        {
            // The first element is the numeric mechanism code the host uses to pick the parameter
            // layout; the remaining elements must follow that layout in order.
            object[] parms = { 0x2104, data }; // 0x2104 = CKM_AES_OFB
            return CreateMechanism(parms);
        }


        /// <summary>
        /// This function creates a mechanism for Ecdh1Derive
        /// </summary>
        /// <returns>Mechanism handle</returns>   
        public string CreateMechanismEcdh1Derive(ulong kdf, byte[] sharedData, byte[] publicData)
        {
            // Here the layout is code, kdf, sharedData, publicData; kdf is a ulong, so it is
            // serialized with a different XML type than the int code.
            object[] parms = { 0x1050, kdf, sharedData, publicData };
            return CreateMechanism(parms);
        }

        /// <summary>
        /// This function delete a mechanism
        /// </summary>
        public void DeleteMechanism(string handle)
        {
            var serializer = new XmlSerializer(typeof(object[]));
            object[] callObject =
            {
                handle
            };
            using (MemoryStream memStream = new())
            {
                serializer.Serialize(memStream, callObject);
                // The reply is discarded, so deleting an unknown handle gives no error here.
                _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall", "DeleteMechanism", memStream.ToArray());
            }
        }
    }
}
