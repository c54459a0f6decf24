/*
 * Tests drive TesterTrust.Main as a command-line entry point and assert only on the exit code it
 * returns. Each call passes a verb, a certificate file path and a hex SHA-256 pin. A helper builds
 * self-signed RSA certificates, each one varied by a variant string, and writes them to temp
 * files. The constructor's HOME redirect runs before every test, so installs from one test never
 * show up in another.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;
namespace DrariBex.Tasks.Installation {
public class TesterTrustTests {
    // Each test gets a fresh HOME, so .NET's CurrentUser store lives in a temp folder.
    public TesterTrustTests() { Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory().FullName); }
    /// <summary>
    /// Returns the file path and the uppercase hex SHA-256 of the exact bytes written. Any variant
    /// other than the four named ones, such as "valid", builds the baseline certificate.
    /// </summary>
    static string[] Certificate(string variant, bool pfx = false) {
        using (RSA key = RSA.Create(2048)) {
            var request = new CertificateRequest("CN=tester", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // This is the standard code-signing usage OID; "second EKU" adds server
            // authentication.
            var usages = new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") };
            if (variant == "second EKU") usages.Add(new Oid("1.3.6.1.5.5.7.3.1"));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usages, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(variant == "no DigitalSignature" ? X509KeyUsageFlags.NonRepudiation : X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(variant == "CA", false, 0, true));
            // "valid" runs from one day ago to four days ahead; "expired" runs from ten days ago
            // to five days ago.
            DateTimeOffset start = DateTimeOffset.Now.AddDays(variant == "expired" ? -10 : -1);
            using (X509Certificate2 certificate = request.CreateSelfSigned(start, start.AddDays(5))) {
                // The PFX holds the public certificate alone, so only the content type check rejects it.
                byte[] encoded = pfx ? X509CertificateLoader.LoadCertificate(certificate.RawData).Export(X509ContentType.Pfx) : certificate.RawData;
                string path = Path.GetTempFileName();
                File.WriteAllBytes(path, encoded);
                return new[] { path, Convert.ToHexString(SHA256.HashData(encoded)) };
            }
        }
    }
    [Fact]
    public void CheckAndInstall() {
        string[] certificate = Certificate("valid");
        // Check gives 10 before Install and 0 after it, and a lowercase pin still matches.
        Assert.Equal(10, TesterTrust.Main(new[] { "Check", certificate[0], certificate[1] }));
        Assert.Equal(0, TesterTrust.Main(new[] { "Install", certificate[0], certificate[1], "--consent-granted" }));
        Assert.Equal(0, TesterTrust.Main(new[] { "Check", certificate[0], certificate[1].ToLowerInvariant() }));
        // Installing again still returns 0.
        Assert.Equal(0, TesterTrust.Main(new[] { "Install", certificate[0], certificate[1], "--consent-granted" }));
    }
    [Fact]
    public void Arguments() {
        string[] certificate = Certificate("valid");
        Assert.Equal(2, TesterTrust.Main(new[] { "Check", certificate[0] }));
        // A near-miss consent flag gives 2, while a missing one gives 1.
        Assert.Equal(2, TesterTrust.Main(new[] { "Install", certificate[0], certificate[1], "--consent" }));
        Assert.Equal(1, TesterTrust.Main(new[] { "Remove", certificate[0], certificate[1] }));
        Assert.Equal(1, TesterTrust.Main(new[] { "Install", certificate[0], certificate[1] }));
        // None of the failed calls installed the certificate.
        Assert.Equal(10, TesterTrust.Main(new[] { "Check", certificate[0], certificate[1] }));
    }
    [Fact]
    public void Pin() {
        string[] certificate = Certificate("valid"), pfx = Certificate("valid", true);
        Assert.Equal(1, TesterTrust.Main(new[] { "Check", certificate[0], certificate[1].Substring(1) }));
        // The pin is hashed over the written bytes, so a PFX pin never matches the DER file.
        Assert.Equal(1, TesterTrust.Main(new[] { "Check", certificate[0], pfx[1] }));
        Assert.Equal(1, TesterTrust.Main(new[] { "Check", pfx[0], pfx[1] }));
    }
    [Theory]
    [InlineData("CA")]
    [InlineData("second EKU")]
    [InlineData("no DigitalSignature")]
    [InlineData("expired")]
    public void RejectedCertificate(string variant) {
        string[] certificate = Certificate(variant);
        Assert.Equal(1, TesterTrust.Main(new[] { "Check", certificate[0], certificate[1] }));
    }
}
}
