/*
 * Checks a certificate file against a SHA-256 pin and code-signing rules, then either reports
 * whether it is in the current user's TrustedPeople store or adds it there. Main parses the
 * arguments and maps the result to an exit code: 0 when present or installed, 10 when absent, 2
 * for bad arguments and 1 for any exception. Run validates the file before it opens the store. The
 * store is opened read-only for Check and read-write for Install.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace DrariBex.Tasks.Installation {
/// <summary>
/// Run gets this store through a factory, so a different store can be supplied; Open must be called
/// before Contains or Add.
/// </summary>
public interface ITesterTrustStore : IDisposable {
    void Open(bool writable);
    bool Contains(string sha256);
    void Add(X509Certificate2 certificate);
}
sealed class CurrentUserTesterStore : ITesterTrustStore {
    private readonly X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
    /// <summary>
    /// OpenExistingOnly opens read-only and fails if the store does not exist, which Run treats as
    /// absent in Check mode.
    /// </summary>
    public void Open(bool writable) { this.store.Open(writable ? OpenFlags.ReadWrite : OpenFlags.OpenExistingOnly); }
    public bool Contains(string sha256) {
        bool found = false;
        // Each enumerated certificate is disposed after it is hashed.
        foreach (X509Certificate2 certificate in this.store.Certificates) using (certificate) {
            found = found || string.Equals(TesterTrust.Fingerprint(certificate.RawData), sha256, StringComparison.OrdinalIgnoreCase);
        }
        return found;
    }
    public void Add(X509Certificate2 certificate) { this.store.Add(certificate); }
    public void Dispose() { this.store.Close(); }
}
public static class TesterTrust {
    /// <summary>
    /// Gives 64 uppercase hex characters with no dashes; callers compare ignoring case, so a
    /// lowercase pin also matches.
    /// </summary>
    public static string Fingerprint(byte[] encoded) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(encoded)).Replace("-", ""); }
    static X509Certificate2 ReadPinnedCertificate(string path, string sha256) {
        // The pin is checked for length and hex digits before the file is read.
        if (sha256 == null || sha256.Length != 64) throw new ArgumentException("A SHA-256 certificate pin is required.");
        foreach (char value in sha256) if (!Uri.IsHexDigit(value)) throw new ArgumentException("Invalid certificate pin.");
        byte[] encoded = File.ReadAllBytes(path);
        // The hash covers the raw file bytes, so only the exact pinned DER encoding passes, and
        // other content types such as PFX are rejected.
        if (!string.Equals(Fingerprint(encoded), sha256, StringComparison.OrdinalIgnoreCase) || X509Certificate2.GetCertContentType(encoded) != X509ContentType.Cert) throw new InvalidOperationException("The public certificate does not match this installer.");
        var loaded = new X509Certificate2(encoded);
        try {
            // A file with a private key is rejected, and the validity window is checked against
            // local time.
            if (loaded.HasPrivateKey || DateTime.Now < loaded.NotBefore || DateTime.Now > loaded.NotAfter) throw new InvalidOperationException("The public test certificate is not currently valid.");
            X509EnhancedKeyUsageExtension usage = null; X509BasicConstraintsExtension constraints = null; X509KeyUsageExtension keyUsage = null;
            foreach (X509Extension extension in loaded.Extensions) {
                // These OIDs are enhanced key usage, basic constraints and key usage.
                if (extension.Oid.Value == "2.5.29.37") usage = new X509EnhancedKeyUsageExtension(extension, extension.Critical);
                if (extension.Oid.Value == "2.5.29.19") constraints = new X509BasicConstraintsExtension(extension, extension.Critical);
                if (extension.Oid.Value == "2.5.29.15") keyUsage = new X509KeyUsageExtension(extension, extension.Critical);
            }
            // Code signing must be the only enhanced key usage, basic constraints must not mark a
            // CA, and key usage must exist with DigitalSignature but without CrlSign or
            // KeyCertSign.
            if (usage == null || usage.EnhancedKeyUsages.Count != 1 || usage.EnhancedKeyUsages[0].Value != "1.3.6.1.5.5.7.3.3" || (constraints != null && constraints.CertificateAuthority) || keyUsage == null || (keyUsage.KeyUsages & X509KeyUsageFlags.DigitalSignature) == 0 || (keyUsage.KeyUsages & (X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign)) != 0) throw new InvalidOperationException("Only a non-CA, code-signing-only certificate is accepted.");
            return loaded;
        } catch { loaded.Dispose(); throw; }
    }
    public static bool Run(string mode, string path, string sha256, bool consentGranted, Func<ITesterTrustStore> openStore) {
        if (mode != "Check" && mode != "Install") throw new ArgumentException("Invalid trust operation.");
        bool install = mode == "Install";
        if (install && !consentGranted) throw new InvalidOperationException("Explicit certificate consent is required.");
        using (X509Certificate2 certificate = ReadPinnedCertificate(path, sha256)) using (ITesterTrustStore store = openStore()) {
            // In Check mode, a store that will not open gives false and exit code 10; in Install
            // mode the error is rethrown.
            try { store.Open(install); } catch { if (!install) return false; throw; }
            bool present = store.Contains(sha256);
            if (!install) return present;
            // A certificate that is already present is not added again, but the readback below
            // runs either way.
            if (!present) store.Add(certificate);
            if (!store.Contains(sha256)) throw new InvalidOperationException("Certificate readback did not confirm installation.");
            return true;
        }
    }
    public static int Main(string[] args) {
        // "Install file pin --consent-granted" passes; any other fourth argument returns 2, and
        // consent means exactly four arguments.
        if ((args.Length != 3 && args.Length != 4) || (args.Length == 4 && args[3] != "--consent-granted")) return 2;
        try { return Run(args[0], args[1], args[2], args.Length == 4, delegate { return new CurrentUserTesterStore(); }) ? 0 : 10; }
        catch (Exception exception) { Console.Error.WriteLine("Test certificate operation failed: " + exception.Message); return 1; }
    }
}
}
