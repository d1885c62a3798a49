/*
 * Verifies a detached RSA signature over a byte payload against the one certificate embedded as
 * Base64 in the class. Verify hashes the payload with SHA-256 and checks a PKCS#1 v1.5 signature
 * with that certificate's public key. It holds no state and decodes the certificate again on every
 * call. Cryptographic and Base64 faults come back as false with a reason in error; any other
 * exception type reaches the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace HomesteadUpdater
{
    /// <summary>Checks the RSA signature on a file against the certificate pinned into
    /// this build. A release is not "valid" unless it is signed by the key whose
    /// certificate travels with the program - one signed by any other key is rejected.</summary>
    internal static class Signer
    {
        const string Certificate = "MIIEPjCCAqagAwIBAgIUThR5exw73Xo+hAsOI3ompM86fX0wDQYJKoZIhvcNAQELBQAwHDEaMBgGA1UEAwwRaG9tZXN0ZWFkLXJlbGVhc2UwHhcNMjYxMjE0MDgzNzUyWhcNMzYxMjExMDgzNzUyWjAcMRowGAYDVQQDDBFob21lc3RlYWQtcmVsZWFzZTCCAaIwDQYJKoZIhvcNAQEBBQADggGPADCCAYoCggGBAOITbfBpyHn0vVPz+EflM1WOvL1LpzInZuJZMoOglTKWBs07MdJaPSV5O5MJaN2632VVdaC26tpsj9CV7Qi0FG6HpYf7rb98+fyG5kqRHDyVg6VACM8zHtfTmxaza+DhJKHJL0If/HwbpQWS1vCzDdwNbEtkQITE4aKskKZsxJjSzfjlK+zh5nMYk9AVNLSwRdnE71QjOa2pkauJQ0jvqT6QQ63agZ8RWQuQBiA4tmEzMJoEQg4EhKeyNadKSMngcFF+LwJwrEUr9j/L9b/wYGjCM03GXRTBgkZu8Z6tmWT26VEdLdrMqObkeFeT8y/qI7z9bOHaNhMHcYXjz4v3BZa+AKHrbqGowuRET+uqyYCxgiptwHvS87papOMYjlscM/77HND21N3JXH7NhOqVqX7x2spHfmsLflss79BWB5qRzuUq39SovkDgf3FQPvmD5mbG7njJTuw9X3Lf6ajbkIThhNyzexlgwywfIqV61CfeaYyRjVQtrtRmSPVY+r7c0wIDAQABo3gwdjAdBgNVHQ4EFgQUe4OcBpEMIprBrIsujyJ1FUWYunswHwYDVR0jBBgwFoAUe4OcBpEMIprBrIsujyJ1FUWYunswDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCB4AwEwYDVR0lBAwwCgYIKwYBBQUHAwMwDQYJKoZIhvcNAQELBQADggGBAMFFxckc7gL6DTP6rDj57GTyhdJzxZSoLmUnKydZuaPwr80bBOj2Up/dlAz5PslWR3+EEs/BSBnRzpJplEKof9RvNc0QV+gJv0M6eJxZ1eitEvBb0Er9JrRMkwOHEDsHYWBTb+TlAqJr04EodcwyLFgK9CAeOxxGonlzEspRMlRRXjK6nig7lG4wrlvFoLIw2Lp9OHZRDkcEMfgAbH4iQ5k/0+V7QoQYJoYoWmfS5Pgo/iDq2eyI7HTJo+86jKDDQ8pa50FlNvQysaDmYelbPPwZTtuXUXVOlZr/1mBWm+9jKd2bDicxp/JuJM5/656DfXmwCngnElCYhhXt6Pnthe32HS/3MZqqHIToDa6eiuVXwh5DfX0+QnYv1JnHTEG3qG9uIry3UVFggHEpa1MYSALvEUWN3zH4YlvtB3yRui8V/iyQVeyMVDZk2n0nsEpDStP1O6spEIJ8O82IMgpoZFeGS0OcF9QxGD5ufy/hp5QJNStXlnkJOWrIpVpsfJVbng==";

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
