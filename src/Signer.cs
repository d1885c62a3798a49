/*
 * Verifies a detached RSA signature over a byte payload against the one certificate pinned as
 * Base64 in Config. Verify hashes the payload with SHA-256 and checks a PKCS#1 v1.5 signature
 * with that certificate's public key. It holds no state and decodes the certificate again on every
 * call. Cryptographic and Base64 faults come back as false with a reason in error; any other
 * exception type reaches the caller.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace HomesteadUpdater
{
    /// <summary>Checks the RSA signature on a file against the certificate pinned into
    /// this build. A release is not "valid" unless it is signed by the key whose
    /// certificate travels with the program - one signed by any other key is rejected.</summary>
    internal static class Signer
    {
        const string Certificate = Config.PinnedCertB64;

        /// <summary>
        /// Returns true only when the signature matches. A well-formed signature that simply does
        /// not match returns false with error left empty, so callers must test the result and not
        /// the message.
        /// </summary>
        public static bool Verify(byte[] payload, byte[] signature, out string error)
        {
            error = "";
            try
            {
                if (signature == null || signature.Length == 0) { error = "no signature published"; return false; }
                // An empty certificate, or one starting with two underscores, stops here with its
                // own message before any Base64 decoding is attempted.
                if (string.IsNullOrEmpty(Certificate) || Certificate.StartsWith("__"))
                {
                    error = "this build carries no pinned certificate"; return false;
                }
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(Certificate));
                RSA rsa = cert.PublicKey.Key as RSA;
                if (rsa == null) { error = "the pinned certificate does not hold an RSA key"; return false; }
                byte[] hash;
                // The deformatter checks a precomputed digest, so the algorithm named on the next
                // lines must be the one used here. Changing one without the other makes every
                // check fail.
                using (SHA256 sha = SHA256.Create()) { hash = sha.ComputeHash(payload); }
                RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                deformatter.SetHashAlgorithm("SHA256");
                return deformatter.VerifySignature(hash, signature);
            }
            catch (CryptographicException e) { error = e.Message; return false; }
            catch (FormatException e) { error = e.Message; return false; }
        }
    }
}
