/*
 * Checks an XML document's signature and then vets the certificates that came with it.
 * validateXMLSignature parses the string, loads the first Signature element, reads the first
 * KeyInfo clause as X509 data and verifies the signature, getting back the key that verified it.
 * validateCertificateChain then finds the supplied certificate holding that key and builds a chain
 * from the supplied certificates. It accepts only a three-element chain whose middle subject name
 * contains the expected text, whose root public key hashes to the pinned value and whose
 * certificates are all within their dates. Every failure is reported through Trace and yields
 * false.
 */
using System;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;

namespace xmlSignature
{
    public class xmlValidate
    {
        /// <summary>
        /// Base64 SHA-256 digest that generateRootKeyHash must reproduce from the root
        /// certificate's public key for the chain to pass.
        /// </summary>
        private const string pinnedRootKeyHash = "xuTq9B6uufbDWxreFaeRi7+togCCb/2CjiMySFwiXcQ=";

        /// <summary>
        /// Joins key value, a fixed salt and key parameters, encodes them with the platform default
        /// encoding, hashes with SHA-256 and Base64-encodes the 32-byte digest, giving a
        /// 44-character string that is compared directly with pinnedRootKeyHash.
        /// </summary>
        private static string generateRootKeyHash(string keyValue, string keyParameters)
        {
            string salt = "x1rticCITR1X";

            string saltedKey = keyValue + salt + keyParameters;

            SHA256 mySHA256 = new SHA256Managed();

            return Convert.ToBase64String(mySHA256.ComputeHash(Encoding.Default.GetBytes(saltedKey)));
        }

        /// <summary>
        /// Validate the Certificates
        /// </summary>
        private static bool validateCertificateChain(KeyInfoX509Data keyData, AsymmetricAlgorithm signingKey)
        {
            // intialised the status to be wrong.

            bool ret = false;
            X509Certificate2 leafCert = null;

            // find the matching Certificate

            int i;
            for (i = 0; i < keyData.Certificates.Count; ++i)
            {
                X509Certificate2 curCert = keyData.Certificates[i] as X509Certificate2;

                // The keys are compared by their public values, since a certificate may hand out a
                // new key object on each call; if none matches, leafCert stays null.
                if (curCert.PublicKey.Key.ToXmlString(false) == signingKey.ToXmlString(false))
                {
                    leafCert = curCert;
                    break;
                }
            }

            // Perform certificate chain validation
            // build the chain

            X509Chain myChain = new X509Chain();

            // Revocation is not checked and an unknown root is allowed, so Build can succeed on a
            // root absent from the machine store; acceptance of the root rests instead on the pin
            // check below.
            myChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            myChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

            //Array of Certificates

            X509Certificate2[] certArray = keyData.Certificates.ToArray(typeof(X509Certificate2)) as X509Certificate2[];

            // Supplies every certificate from KeyInfo, the leaf included, as candidates for the
            // intermediate and root.
            myChain.ChainPolicy.ExtraStore.AddRange(certArray);

            // Only after a successful build are the length, name, pin and date checks applied, and
            // each failure returns false.
            if (myChain.Build(leafCert))
            {
                // Chaining is succeeded 

                if (myChain.ChainElements.Count != 3)
                {
                    // Exactly leaf, intermediate and root are required, so with three elements
                    // Count - 2 is index 1 and Count - 1 is index 2; a leaf signed directly by the
                    // root, giving two elements, is rejected here.
                    Trace.WriteLine("Chain element count not valid ,count = " + myChain.ChainElements.Count);
                    return ret;
                }

                // index 0 is leaf , 1 is the intermediate Cert

                X509Certificate2 intermediateCert = myChain.ChainElements[myChain.ChainElements.Count - 2].Certificate;

                // A substring match, so any intermediate whose subject name contains this text
                // passes, such as one with extra words around it.
                if (intermediateCert.SubjectName.Name.Contains("Sample Client Autoupdate Signer"))
                {
                    // The root's encoded key bytes and algorithm parameters are each
                    // Base64-encoded before hashing, so both must match what produced the pin.
                    X509Certificate2 rootCert = myChain.ChainElements[myChain.ChainElements.Count - 1].Certificate;

                    // Certificate Pinning against the RootCA
                    // public key hash

                    string rootKeyHash = generateRootKeyHash(Convert.ToBase64String(rootCert.PublicKey.EncodedKeyValue.RawData), Convert.ToBase64String(rootCert.PublicKey.EncodedParameters.RawData));

                    if (rootKeyHash == pinnedRootKeyHash)
                    {
                        // Date check for the Certificates

                        for (int d = 0; d < myChain.ChainElements.Count; ++d)
                        {
                            X509Certificate2 curCert = myChain.ChainElements[d].Certificate;

                            // Dates are compared with midnight at the start of today, so a
                            // certificate whose NotAfter falls later today passes for the whole
                            // day, while one whose NotBefore is any time after midnight today is
                            // rejected.
                            if ((DateTime.Compare(DateTime.Today, curCert.NotAfter) > 0) || (DateTime.Compare(curCert.NotBefore, DateTime.Today) > 0))
                            {
                                Trace.WriteLine("Certificate not valid  Name = " + curCert.SubjectName.Name + "date = " + DateTime.Today.ToLongDateString());

                                return ret;
                            }
                        }

                        // All Good
                        ret = true;
                    }
                    else
                    {
                        Trace.WriteLine("Certificate Pinning check failed");
                    }
                }
                else
                {
                    Trace.WriteLine("Certificate Name check failed");
                }
            }
            else
            {
                Trace.WriteLine("Chain Building failed");
            }

            // Holds true only when every check above passed.
            return ret;
        }



        // check the signatures

        /// <summary>
        /// Check validity of the signed document. The signature must verify and the
        /// signing certificate must chain up to the pinned Root CA.
        /// </summary>
        public static bool validateXMLSignature(string xmlDocStr)
        {
            // Stays false unless both the signature and the chain pass; any exception from parsing
            // or verification lands in the catch and also gives false.
            bool res = false;

            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.LoadXml(xmlDocStr);

                SignedXml signedXml = new SignedXml(xmlDoc);

                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");

                if (nodeList == null)
                {
                    Trace.WriteLine("Siganture not found ");
                }

                // Only the first element named Signature in the document is used.
                signedXml.LoadXml((XmlElement)nodeList[0]);

                System.Collections.IEnumerator e = signedXml.Signature.KeyInfo.GetEnumerator();

                // move to first element

                e.MoveNext();

                // Only the first KeyInfo clause is examined; a clause of another type makes the
                // cast throw, which the catch turns into false.
                KeyInfoX509Data data = (KeyInfoX509Data)e.Current;

                if (data != null)
                {

                    // CheckSignatureReturningKey verifies with the key taken from KeyInfo and
                    // hands that key back, so the chain check can find which supplied certificate
                    // it belongs to.
                    AsymmetricAlgorithm signingKey;

                    // Get the Keys

                    bool valid = signedXml.CheckSignatureReturningKey(out signingKey);

                    Trace.WriteLine("CheckSignatureReturningKey return = " + valid);

                    // The && skips the chain check when the signature did not verify.
                    res = valid && validateCertificateChain(data, signingKey);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Validation failed error = " + e.Message);

                res = false;
            }

            return res;
        }
    }
}
