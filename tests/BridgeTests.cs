/*
 * Runs the built bridge as a child process through mono and checks its exit code, stdout and
 * stderr for each command. Each test object gets a private temporary folder through the home
 * field. That folder serves as the child's config root, so certificates imported by certmgr, and
 * the data files the bridge reads, stay apart between tests. Run is the single way to start a
 * process, and every helper goes through it; Dispose removes the folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace AldaTra.Tests
{
    // Each test starts the built DscNativeBridge.exe under mono, as the signing application does,
    // with a certificate store of its own (XDG_CONFIG_HOME points at a fresh folder).
    public class BridgeTests : IDisposable
    {
        /// <summary>
        /// Walks up from the test output folder until it finds the one holding
        /// src/DscNativeBridge.csproj, and treats that folder as the repository root; Exe is the
        /// Debug net48 build beneath it.
        /// </summary>
        private static readonly string Root = FindRoot();
        private static readonly string Exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "DscNativeBridge.exe");
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty folder;
        /// Dispose deletes it recursively, with everything certmgr and DataFile wrote there.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("dscbridge").FullName;

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "DscNativeBridge.csproj")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// The readers argument reaches the child only as SCARD_READERS. The library search path
        /// starts with the repository's stubs folder.
        /// </summary>
        private (int Code, string Out, string Err) Run(string program, string readers, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["XDG_CONFIG_HOME"] = home;
            info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
            info.Environment["SCARD_READERS"] = readers;
            using (Process process = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read to its end, so neither
                // pipe can fill up and stall the child. Only stdout has its trailing whitespace
                // trimmed.
                var err = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output.TrimEnd(), err.Result);
            }
        }

        private (int Code, string Out, string Err) Bridge(params string[] args)
        {
            // Runs the bridge with an empty reader list, which detect reports as NO_READER.
            return Run("mono", "", new[] { Exe }.Concat(args).ToArray());
        }

        // A self-signed RSA 2048 certificate with a software key, imported with its key into the
        // test's CurrentUser "My" store by certmgr. Mono does not see a stored private key whose
        // D, DP, DQ or InverseQ is shorter than its full length, so such a key is made anew.
        private X509Certificate2 AddCertificate()
        {
            RSA key;
            RSAParameters p;
            // ExportParameters pads each field to full length, so a zero first byte marks a
            // shorter value. Each field has about a 1 in 256 chance of that, so roughly 4 keys in
            // 256 are drawn again.
            do
            {
                key = RSA.Create(2048);
                p = key.ExportParameters(true);
            }
            while (p.D[0] == 0 || p.DP[0] == 0 || p.DQ[0] == 0 || p.InverseQ[0] == 0);
            using (key)
            {
                CertificateRequest request = new CertificateRequest("CN=Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
                X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
                string pfx = Path.Combine(home, "signer.pfx");
                File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "secret"));
                // Asserting certmgr's exit code makes a failed import stop the test here, not
                // later as a confusing bridge result.
                Assert.Equal(0, Run("certmgr", "", "-add", "-c", "-p", "secret", "My", pfx).Code);
                return cert;
            }
        }

        private string DataFile(byte[] data)
        {
            // Each call writes to the same path, overwriting the file; the content is one base64
            // line ending in a newline.
            string path = Path.Combine(home, "data.b64");
            File.WriteAllText(path, Convert.ToBase64String(data) + "\n");
            return path;
        }

        /// <summary>
        /// "Foo" comes back as "foo", while "Sign" and "SIGNCMS" are accepted, so command names are
        /// matched regardless of case. Two of the three arguments are enough to trigger the
        /// missing-args message.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "Usage: DscNativeBridge.exe <detect|certs|sign|signcms> [args]")]
        [InlineData(new[] { "Foo" }, "ERROR: Unknown command: foo")]
        [InlineData(new[] { "Sign", "0A", "1234" }, "ERROR: Missing args: sign <serial> <pin> <dataFile>")]
        [InlineData(new[] { "SIGNCMS", "0A", "1234" }, "ERROR: Missing args: signcms <serial> <pin> <pdfDataFile>")]
        public void CommandLineErrorsPrintOnStdoutAndExitWithOne(string[] args, string expected)
        {
            var result = Bridge(args);
            Assert.Equal(1, result.Code);
            Assert.Equal(expected, result.Out);
        }

        /// <summary>
        /// The reader list is split on ";". A name ending in "*" is reported without the star; with
        /// no star, the first name is reported.
        /// </summary>
        [Theory]
        [InlineData("", "NO_READER")]
        [InlineData("Reader A;Reader B*", "PRESENT:Reader B")]
        [InlineData("Reader A;Reader B", "PRESENT:Reader A")]
        public void DetectReportsTheReaderHoldingACard(string readers, string expected)
        {
            var result = Run("mono", readers, Exe, "detect");
            Assert.Equal(0, result.Code);
            Assert.Equal(expected, result.Out);
        }

        [Fact]
        public void CertsSkipsSoftwareKeyCertificates()
        {
            // The certificate is in the store with its private key, yet the listing stays empty.
            AddCertificate();
            var result = Bridge("certs");
            Assert.Equal(0, result.Code);
            Assert.Equal("[]", result.Out);
        }

        [Fact]
        public void SignGivesAnRsaSha256SignatureOfTheDecodedBytes()
        {
            X509Certificate2 cert = AddCertificate();
            byte[] data = Encoding.UTF8.GetBytes("bytes to sign");
            // Turns the uppercase hex serial into colon-separated lowercase bytes, e.g. "0A1B2C"
            // becomes "0A-1B-2C", then "0a:1b:2c". The pin is passed wrapped in quotes.
            string serial = BitConverter.ToString(Convert.FromHexString(cert.SerialNumber)).Replace('-', ':').ToLowerInvariant();

            var result = Bridge("sign", serial, "\"1234\"", DataFile(data));

            Assert.Equal(0, result.Code);
            byte[] signature = Convert.FromBase64String(result.Out);
            // The signature verifies against the raw bytes, which shows the bridge decoded the
            // base64 file before signing.
            Assert.True(cert.GetRSAPublicKey().VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void SignFailsWithExitTwoOnUnknownSerialOrBadData()
        {
            X509Certificate2 cert = AddCertificate();
            string notBase64 = Path.Combine(home, "bad.b64");
            File.WriteAllText(notBase64, "not base64!");

            var unknown = Bridge("sign", "0BADC0DE", "1234", DataFile(new byte[] { 1, 2, 3 }));
            var bad = Bridge("sign", cert.SerialNumber, "1234", notBase64);

            // Lookup and data failures exit with 2 and write to stderr. Command-line errors, by
            // contrast, exit with 1 on stdout.
            Assert.Equal(2, unknown.Code);
            Assert.Contains("not found", unknown.Err);
            Assert.Equal(2, bad.Code);
            Assert.StartsWith("ERROR: ", bad.Err);
        }

        [Fact]
        public void SignCmsGivesADetachedCmsThatVerifiesAgainstTheBytes()
        {
            X509Certificate2 cert = AddCertificate();
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.7 test document");

            var result = Bridge("signcms", cert.SerialNumber, "1234", DataFile(pdf));

            Assert.Equal(0, result.Code);
            // The CMS is detached, so the same PDF bytes must be supplied as content before
            // Decode. CheckSignature(true) checks only the signature, not the chain, which a
            // self-signed certificate could not pass.
            SignedCms cms = new SignedCms(new ContentInfo(pdf), true);
            cms.Decode(Convert.FromBase64String(result.Out));
            cms.CheckSignature(true);
            // Comparing thumbprints also requires the signer's certificate to be embedded in the
            // CMS.
            Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }
    }
}
