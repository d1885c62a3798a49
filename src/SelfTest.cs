/*
 * The built-in checks behind --self-test. Each one exercises a piece that a release run rests on,
 * with no network and without touching any launcher folder, and prints one [ok] or [fail] line.
 * Run returns 0 when every check passes, else 1.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace HomesteadUpdater
{
    internal static class SelfTest
    {
        const string Manifest = "{\"version\":\"1.2.3\",\"minecraft\":\"1.20.1\",\"jars\":[{\"mod_id\":\"homestead\","
            + "\"version\":\"1.2.3\",\"file\":\"homestead-1.2.3.jar\",\"sha256\":\"AB12\"}]}";

        public static int Run()
        {
            string why;
            // & rather than && so that every check runs and prints its line.
            bool ok = Check("the pinned certificate holds an RSA public key", delegate
                {
                    X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(Config.PinnedCertB64));
                    return cert.PublicKey.Key is RSA;
                })
                & Check("a signature that does not match is refused",
                    delegate { return !Signer.Verify(Encoding.UTF8.GetBytes(Manifest), new byte[384], out why); })
                & Check("sha-256 of \"abc\" is its known digest", delegate
                {
                    return Hashing.Sha256(Encoding.ASCII.GetBytes("abc"))
                        == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
                })
                & Check("a built-in manifest parses, with the glob its file name gives", delegate
                {
                    Release r = Release.Parse(Manifest);
                    return r.Version == "1.2.3" && r.Jars.Count == 1 && r.Jars[0].Sha256 == "ab12"
                        && r.Jars[0].Glob == "homestead-*.jar";
                })
                & Check("jar names match globs without regard to case", delegate
                {
                    return Release.Matches("Homestead-2.0.JAR", "homestead-*.jar")
                        && !Release.Matches("homesteadx-2.0.jar", "homestead-*.jar");
                })
                & Check("versions order by numbers, then no suffix before a suffix", delegate
                {
                    return Release.CompareVersions("2.16.0", "2.16.0-api") < 0
                        && Release.CompareVersions("2.16.0-api", "2.19.8") < 0
                        && Release.CompareVersions("1.0", "1.0.0") == 0;
                });
            return ok ? 0 : 1;
        }

        static bool Check(string what, Func<bool> test)
        {
            bool passed;
            try { passed = test(); }
            catch (Exception) { passed = false; }
            Out.Line((passed ? "[ok] " : "[fail] ") + what);
            return passed;
        }
    }
}
