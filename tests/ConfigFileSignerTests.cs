/*
 * These tests run the signer program end to end under Mono and check its exit code and its log. A
 * class fixture uses openssl once to make a test CA, a signer key with a certificate issued by
 * that CA, and an unrelated key pair. Each test gets its own work folder holding a two-line
 * update.ini, and the registry key is cleared first. Signing is checked by verifying the program's
 * output with openssl. Verification is checked the other way round: openssl signs, then the
 * program runs with -verify.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Keys and certificates made once with openssl: a CA with O = Symantec Corporation that issues
    /// the signer's certificate with O = weldaVo LLC.
    /// </summary>
    public class SignerKeys
    {
        /// <summary>
        /// xUnit builds the fixture once for the class, so every test reads keys from this one
        /// folder.
        /// </summary>
        public readonly string strDir = Run.NewFolder();

        public SignerKeys()
        {
            // The CA's organization is the one the program accepts as issuer when the registry
            // holds no Issuer value.
            OpenSSL(strDir, "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 30 -subj \"/C=US/O=Symantec Corporation/CN=Test CA\"");
            OpenSSL(strDir, "req -newkey rsa:2048 -nodes -keyout private.key -out signer.csr -subj \"/C=US/O=weldaVo LLC/CN=Signer\"");
            // The signer certificate chains to the CA, and its public key is the pair of
            // private.key.
            OpenSSL(strDir, "x509 -req -in signer.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out cert.crt -days 30");
            OpenSSL(strDir, "pkey -in private.key -pubout -out public.pem");
            // This key has no tie to cert.crt. It is used to show a mismatch between key and
            // certificate.
            OpenSSL(strDir, "genpkey -algorithm RSA -out other.key");
            OpenSSL(strDir, "pkey -in other.key -pubout -out other.pem");
        }

        /// <summary>
        /// The exit code is returned but the constructor ignores it, so a failed openssl step only
        /// shows up later as a failing test.
        /// </summary>
        public static int OpenSSL(string sWorkDir, string sArgs)
        {
            ProcessStartInfo info = new ProcessStartInfo("openssl", sArgs) { WorkingDirectory = sWorkDir, UseShellExecute = false, RedirectStandardError = true };
            using (Process proc = Process.Start(info))
            {
                // Standard error is drained before WaitForExit so that a full pipe cannot stall
                // openssl.
                proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }
    }

    /// <summary>
    /// One class, so that its tests run one by one: they share the AutoUpdate key and the verify files.
    /// </summary>
    public class ConfigFileSignerTests : IClassFixture<SignerKeys>
    {
        const string sAutoUpdate = @"SOFTWARE\weldaVo\AgentServices\AutoUpdate";
        readonly SignerKeys keys;
        readonly string strWorkDir = Run.NewFolder();

        /// <summary>
        /// xUnit creates a new instance for each test, so each test starts with no AutoUpdate key
        /// and a fresh update.ini.
        /// </summary>
        public ConfigFileSignerTests(SignerKeys keys)
        {
            this.keys = keys;
            Run.DeleteKey(sAutoUpdate);
            File.WriteAllText(Path.Combine(strWorkDir, "update.ini"), "[AutoUpdate]\nVersion=2.0\n");
        }

        int Signer(out string sLog, params string[] sArgs)
        {
            // The log is empty if the program wrote no file ending in SignerUtil.log.
            return Run.Program("ConfigFileSigner.exe", strWorkDir, "SignerUtil.log", out sLog, sArgs);
        }

        string Key(string sName)
        {
            return Path.Combine(keys.strDir, sName);
        }

        /// <summary>
        /// Signs update.ini with openssl and sKey, appends sChange to it, then verifies it with ConfigFileSigner and the key's pair.
        /// </summary>
        int VerifySigned(out string sLog, string sChange = "", string sKey = "private.key", string sPublicKey = "public.pem")
        {
            // The signature covers update.ini as it is before sChange is appended, so any
            // non-empty change makes the file and its signature differ.
            SignerKeys.OpenSSL(strWorkDir, "dgst -sha256 -sign \"" + Key(sKey) + "\" -out sign.txt update.ini");
            File.AppendAllText(Path.Combine(strWorkDir, "update.ini"), sChange);
            // The four -verify arguments are public key, signature, certificate and file. The
            // public key may differ from the one in the certificate.
            return Signer(out sLog, "-verify", Key(sPublicKey), "sign.txt", Key("cert.crt"), "update.ini");
        }

        [Fact]
        public void RefusesWrongArgumentCountOrUnknownFlag()
        {
            // The first call omits the certificate, leaving three paths. The second call has the
            // right count but an unknown flag.
            Assert.Equal(255, Signer(out _, "-verify", Key("public.pem"), "sign.txt", "update.ini"));
            Assert.Equal(255, Signer(out _, "-check", Key("public.pem"), "sign.txt", Key("cert.crt"), "update.ini"));
        }

        [Fact]
        public void SignWritesSignatureThatOpenSSLVerifies()
        {
            Assert.Equal(0, Signer(out _, "-sign", Key("private.key"), "update.ini"));
            // openssl exits 0 only when the SHA-256 signature matches, so this shows the two tools
            // share a signature format.
            Assert.Equal(0, SignerKeys.OpenSSL(strWorkDir, "dgst -sha256 -verify \"" + Key("public.pem") + "\" -signature sign.txt update.ini"));
        }

        [Fact]
        public void SignRefusesAFileNotNamedUpdateIni()
        {
            File.Copy(Path.Combine(strWorkDir, "update.ini"), Path.Combine(strWorkDir, "other.ini"));
            Assert.Equal(255, Signer(out _, "-sign", Key("private.key"), "other.ini"));
            // The program refuses before it writes any signature file.
            Assert.False(File.Exists(Path.Combine(strWorkDir, "sign.txt")));
        }

        [Fact]
        public void VerifyAcceptsSignedFileWithDefaultIssuerAndSubject()
        {
            Assert.Equal(0, VerifySigned(out string sLog));
            Assert.Contains("Verification of signed update.ini was successful.", sLog);
        }

        [Fact]
        public void VerifyRefusesFileChangedAfterSigning()
        {
            Assert.Equal(255, VerifySigned(out string sLog, "Version=6.6\n"));
            Assert.Contains("Verification did not return OK", sLog);
        }

        [Fact]
        public void VerifyRefusesSignatureByAKeyThatIsNotTheCertificates()
        {
            // The signature and key agree with each other, but the key is not the one in cert.crt.
            Assert.Equal(255, VerifySigned(out string sLog, "", "other.key", "other.pem"));
            Assert.Contains("not the certificate's public key", sLog);
        }

        [Fact]
        public void VerifyTakesIssuerAndSubjectListsFromRegistry()
        {
            // The issuer value is a comma-separated list. Verification passes because the CA's
            // organization is one of its entries, here the second.
            Run.SetValue(sAutoUpdate, "Issuer", "Other CA,Symantec Corporation");
            Assert.Equal(0, VerifySigned(out string sLog));
            Assert.Contains("Using non-default issuer values obtained from registry", sLog);

            // Issuer stays set from the step above, so this failure comes only from the signer
            // certificate's subject not matching.
            Run.SetValue(sAutoUpdate, "Subject", "Other LLC");
            Assert.Equal(255, VerifySigned(out sLog));
            Assert.Contains("Verification of subject failed", sLog);
        }
    }
}
