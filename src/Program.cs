/*
 * Command-line bridge between a caller and a smart card or USB token on Windows. It reports reader
 * presence through the PC/SC API, lists token-backed signing certificates from the current user's
 * personal store as JSON, and signs base64 data read from a file, either as a raw RSA signature or
 * as a detached CMS signature. Both signing commands follow the same order: first an optional PIN
 * pre-load through NCrypt, then a serial-number lookup in the store, then the key's own signing
 * call. Results go to standard output as single lines. Exceptions that escape a command go to
 * standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AldaTra
{
    class Program
    {
        /// <summary>
        /// Exit codes: 0 means the command returned normally, 1 means an empty, unknown or short
        /// argument list, and 2 means a command threw. Usage and argument errors are printed to
        /// standard output, not standard error.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: DscNativeBridge.exe <detect|certs|sign|signcms> [args]");
                return 1;
            }
            // Lowercasing with the invariant culture lets "SIGN" and "sign" reach the same case.
            string cmd = args[0].ToLowerInvariant();
            try
            {
                switch (cmd)
                {
                    case "detect":
                        DetectToken();
                        break;
                    case "certs":
                        ListCertificates();
                        break;
                    case "sign":
                        // The command needs three values after its name, read as serial, PIN and
                        // file. Any arguments beyond the fourth are ignored.
                        if (args.Length < 4)
                        {
                            Console.WriteLine("ERROR: Missing args: sign <serial> <pin> <dataFile>");
                            return 1;
                        }
                        SignData(args[1], args[2], args[3]);
                        break;
                    case "signcms":
                        if (args.Length < 4)
                        {
                            Console.WriteLine("ERROR: Missing args: signcms <serial> <pin> <pdfDataFile>");
                            return 1;
                        }
                        SignCms(args[1], args[2], args[3]);
                        break;
                    default:
                        Console.WriteLine("ERROR: Unknown command: " + cmd);
                        return 1;
                }
                // DetectToken reports "NO_READER" as ordinary output, so that result still exits
                // with 0.
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message is written, with no type or stack trace.
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 2;
            }
        }

        /// <summary>
        /// Prints exactly one line: "PRESENT:" plus a reader name, or "NO_READER". A reader whose
        /// state carries the present flag is preferred. If no reader has that flag, the first
        /// listed reader is still reported as present, so "PRESENT" proves a reader exists but not
        /// that a card is inserted.
        /// </summary>
        private static void DetectToken()
        {
            // Use ONLY winscard.dll directly. NEVER touch WMI/System.Management for smart cards.
            IntPtr hContext = IntPtr.Zero;
            try
            {
                // A failure code or a null handle both end detection with "NO_READER".
                int rc = WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (rc != 0 || hContext == IntPtr.Zero) { Console.WriteLine("NO_READER"); return; }

                uint readerBufLen = 0;
                // With a null buffer, the call only writes the required length, in characters,
                // into readerBufLen.
                WinSCard.SCardListReaders(hContext, null, IntPtr.Zero, ref readerBufLen);
                // The reader list is a multi-string ending in an extra null, so a length of 2 or
                // less holds no reader name.
                if (readerBufLen <= 2) { Console.WriteLine("NO_READER"); return; }

                // readerBufLen counts UTF-16 characters, not bytes, because CharSet.Unicode binds
                // the Unicode entry point, so the byte size is twice the count. For example, 20
                // characters need a 40-byte buffer.
                IntPtr buf = Marshal.AllocHGlobal((int)readerBufLen * 2);
                try
                {
                    // The second call fills the buffer and updates readerBufLen to the characters
                    // written. Its return code is not checked.
                    WinSCard.SCardListReaders(hContext, null, buf, ref readerBufLen);
                    List<string> readers = new List<string>();
                    int offset = 0;
                    // The bound is in bytes and stops before the two closing nulls. Example:
                    // readers "A" and "BC" give A\0BC\0\0, 7 characters, so the bound is 10. "A"
                    // starts at 0 and moves offset to 4, then "BC" moves it to 10, which ends the
                    // loop.
                    while (offset < (int)(readerBufLen - 2) * 2)
                    {
                        string name = Marshal.PtrToStringUni(IntPtr.Add(buf, offset));
                        // An empty string means the scan reached the final terminator.
                        if (string.IsNullOrEmpty(name)) break;
                        readers.Add(name);
                        offset += (name.Length + 1) * 2;
                    }

                    string activeReader = null;
                    foreach (string reader in readers)
                    {
                        WinSCard.READERSTATE state = new WinSCard.READERSTATE();
                        state.szReader = reader;
                        // Starting from the unaware state with a timeout of 0 makes the call
                        // report the current state at once instead of waiting for a change.
                        state.dwCurrentState = WinSCard.SCARD_STATE_UNAWARE;
                        // The array must hold exactly 36 bytes to match the fixed-size marshalling
                        // declared on the struct.
                        state.rgbAtr = new byte[36];
                        WinSCard.READERSTATE[] states = new WinSCard.READERSTATE[] { state };
                        // The return code is ignored. If the call fails, dwEventState stays 0 and
                        // the reader counts as having no card.
                        WinSCard.SCardGetStatusChange(hContext, 0, states, 1);
                        if ((states[0].dwEventState & WinSCard.SCARD_STATE_PRESENT) != 0)
                        {
                            activeReader = reader;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(activeReader))
                        Console.WriteLine("PRESENT:" + activeReader);
                    else if (readers.Count > 0)
                        Console.WriteLine("PRESENT:" + readers[0]);
                    else
                        Console.WriteLine("NO_READER");
                }
                finally
                {
                    // The buffer is freed inside the context's try block, so it is released before
                    // the context is.
                    Marshal.FreeHGlobal(buf);
                }
            }
            finally
            {
                if (hContext != IntPtr.Zero)
                    WinSCard.SCardReleaseContext(hContext);
            }
        }

        /// <summary>
        /// Writes one JSON array, possibly "[]". A certificate is kept only if it meets four
        /// conditions: it has a private key, its subject and issuer avoid the exclusion substrings,
        /// its RSA key is on hardware or in a provider whose name contains a token keyword, and any
        /// key usage extension allows signing. Each object carries subject, serial, issuer, UTC
        /// expiry and PEM text.
        /// </summary>
        private static void ListCertificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            List<string> certs = new List<string>();
            foreach (X509Certificate2 cert in store.Certificates)
            {
                if (!cert.HasPrivateKey) continue;

                string subject = cert.Subject ?? "";
                string issuer = cert.Issuer ?? "";

                // Each exclusion is a case-insensitive substring test, so a match anywhere in the
                // subject drops the certificate.
                if (subject.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (subject.IndexOf("Adobe", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (subject.IndexOf("MS-Organization", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (issuer.IndexOf("MS-Organization", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (subject.IndexOf("trust_", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // The pattern is unanchored. A common name starting with 8 hex digits, a hyphen
                // and 4 hex digits, such as "CN=1a2b3c4d-5e6f…", excludes the certificate.
                if (System.Text.RegularExpressions.Regex.IsMatch(subject, @"CN=[0-9a-fA-F]{8}-[0-9a-fA-F]{4}")) continue;

                bool isTokenCert = false;
                // Any exception while opening the key is caught just below and silently drops the
                // certificate.
                try
                {
                    RSA rsa = cert.GetRSAPrivateKey();
                    // A certificate with no RSA key, such as one holding an ECDSA key, is skipped
                    // here.
                    if (rsa == null) continue;

                    // CNG key: check the key storage provider name
                    RSACng cng = rsa as RSACng;
                    if (cng != null && cng.Key != null)
                    {
                        string provName = cng.Key.Provider.Provider ?? "";
                        if (provName.IndexOf("Smart Card", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            provName.IndexOf("eToken", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            provName.IndexOf("SafeNet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            provName.IndexOf("mToken", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            provName.IndexOf("Longmai", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            provName.IndexOf("ePass", StringComparison.OrdinalIgnoreCase) >= 0)
                            isTokenCert = true;
                    }

                    // Fallback: legacy CryptoAPI provider check
                    if (!isTokenCert)
                    {
                        // This fallback matches only when the legacy PrivateKey property yields an
                        // RSACryptoServiceProvider.
                        RSACryptoServiceProvider legacyRsa = cert.PrivateKey as RSACryptoServiceProvider;
                        if (legacyRsa != null)
                        {
                            // A hardware-device container qualifies on its own, even if the
                            // provider name matches no keyword.
                            if (legacyRsa.CspKeyContainerInfo.HardwareDevice) isTokenCert = true;
                            string provName = legacyRsa.CspKeyContainerInfo.ProviderName ?? "";
                            if (provName.IndexOf("Smart Card", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                provName.IndexOf("eToken", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                provName.IndexOf("SafeNet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                provName.IndexOf("mToken", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                provName.IndexOf("Longmai", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                provName.IndexOf("ePass", StringComparison.OrdinalIgnoreCase) >= 0)
                                isTokenCert = true;
                        }
                    }
                }
                catch { continue; }

                if (!isTokenCert) continue;

                bool signingValid = false;
                bool hasKeyUsage = false;
                foreach (X509Extension ext in cert.Extensions)
                {
                    if (ext.Oid.Value == "2.5.29.15")
                    {
                        hasKeyUsage = true;
                        X509KeyUsageExtension ku = (X509KeyUsageExtension)ext;
                        if ((ku.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0 ||
                            (ku.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0)
                            signingValid = true;
                    }
                }
                // A certificate without a key usage extension is accepted. One with the extension
                // needs digitalSignature or nonRepudiation.
                if (hasKeyUsage && !signingValid) continue;

                try
                {
                    string certB64 = Convert.ToBase64String(cert.RawData);
                    StringBuilder pem = new StringBuilder();
                    pem.AppendLine("-----BEGIN CERTIFICATE-----");
                    // Splits the base64 text into 64-character lines. For example, 1000 characters
                    // become 15 full lines plus a 40-character line.
                    for (int i = 0; i < certB64.Length; i += 64)
                        pem.AppendLine(certB64.Substring(i, Math.Min(64, certB64.Length - i)));
                    // Append leaves no newline after the footer. The AppendLine line breaks become
                    // escaped \r\n sequences inside the JSON string on Windows.
                    pem.Append("-----END CERTIFICATE-----");

                    // Doubled braces are literal braces in string.Format. The expiry is not
                    // escaped because its format produces only digits, hyphens, colons, T and Z.
                    string json = string.Format(
                        "{{\"certSubject\":\"{0}\",\"certSerial\":\"{1}\",\"certIssuer\":\"{2}\",\"certExpiry\":\"{3}\",\"certPem\":\"{4}\"}}",
                        EscapeJson(cert.Subject),
                        EscapeJson(cert.SerialNumber),
                        EscapeJson(cert.Issuer),
                        cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        EscapeJson(pem.ToString()));
                    certs.Add(json);
                }
                catch { continue; }
            }

            store.Close();
            Console.WriteLine("[" + string.Join(",", certs) + "]");
        }

        /// <summary>
        /// Strips quotes, apostrophes and spaces from both ends before use, so "\"1234 \"" becomes
        /// 1234. A PIN that is empty before or after trimming skips the step. The return code of
        /// the property call is not checked, and the handle is freed only after a successful open.
        /// </summary>
        private static void TryPreAuthPin(string pin)
        {
            if (string.IsNullOrEmpty(pin)) return;
            pin = pin.Trim('"', ' ', '\'');
            if (string.IsNullOrEmpty(pin)) return;

            // Best-effort pre-authentication via NCrypt; failures are ignored.
            IntPtr prov = IntPtr.Zero;
            try
            {
                int openRc = NCrypt.NCryptOpenStorageProvider(out prov, "Microsoft Smart Card Key Storage Provider", 0);
                if (openRc == 0 && prov != IntPtr.Zero)
                {
                    // The PIN is sent as null-terminated UTF-16, and the length includes the
                    // terminator: "1234" gives 10 bytes.
                    byte[] pinBytes = Encoding.Unicode.GetBytes(pin + "\0");
                    NCrypt.NCryptSetProperty(prov, "SmartCardPin", pinBytes, pinBytes.Length, 0);
                    NCrypt.NCryptFreeObject(prov);
                }
            }
            catch { }
        }

        /// <summary>
        /// The Unicode character set makes the provider and property name strings marshal as
        /// UTF-16.
        /// </summary>
        internal static class NCrypt
        {
            [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
            public static extern int NCryptOpenStorageProvider(out IntPtr phProvider, string pszProviderName, int dwFlags);

            [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
            public static extern int NCryptSetProperty(IntPtr hObject, string pszProperty, byte[] pbInput, int cbInput, int dwFlags);

            [DllImport("ncrypt.dll")]
            public static extern int NCryptFreeObject(IntPtr hObject);
        }

        /// <summary>
        /// Removes spaces and colons and uppercases the input, so "01:ab cd" becomes "01ABCD". The
        /// result is compared case-insensitively with each hex serial. The first match wins, null
        /// means none was found, and leading zeros must match as written.
        /// </summary>
        private static X509Certificate2 FindCertBySerial(string serial)
        {
            string normalized = serial.Replace(" ", "").Replace(":", "").ToUpperInvariant();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2 result = null;
            foreach (X509Certificate2 cert in store.Certificates)
            {
                if (cert.SerialNumber.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                {
                    result = cert;
                    break;
                }
            }
            store.Close();
            return result;
        }

        /// <summary>
        /// The file holds base64 text, trimmed before decoding. Invalid base64 throws and leads to
        /// exit code 2. The decoded bytes are hashed here with SHA-256 and signed with PKCS#1 v1.5
        /// padding, so the file carries the data itself, not a digest. The base64 signature is
        /// printed.
        /// </summary>
        private static void SignData(string serial, string pin, string dataFile)
        {
            TryPreAuthPin(pin);

            X509Certificate2 cert = FindCertBySerial(serial);
            if (cert == null) throw new Exception("Certificate " + serial + " not found in Certificate Store.");
            if (!cert.HasPrivateKey) throw new Exception("No private key — insert USB token.");

            string dataB64 = File.ReadAllText(dataFile);
            byte[] dataBytes = Convert.FromBase64String(dataB64.Trim());

            RSA rsa = cert.GetRSAPrivateKey();
            if (rsa == null) throw new Exception("Cannot access RSA key. Insert USB token and enter PIN.");

            byte[] signature = rsa.SignData(dataBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Console.WriteLine(Convert.ToBase64String(signature));
        }

        private static void SignCms(string serial, string pin, string pdfDataFile)
        {
            TryPreAuthPin(pin);

            X509Certificate2 cert = FindCertBySerial(serial);
            if (cert == null) throw new Exception("Certificate " + serial + " not found in Certificate Store.");
            if (!cert.HasPrivateKey) throw new Exception("No private key — insert USB token.");

            string pdfB64 = File.ReadAllText(pdfDataFile);
            byte[] pdfBytes = Convert.FromBase64String(pdfB64.Trim());

            // mode detached (true) = detached CMS
            ContentInfo contentInfo = new ContentInfo(pdfBytes);
            // Passing true makes the output a detached signature: the PDF bytes are signed but not
            // embedded in the encoded CMS.
            SignedCms signedCms = new SignedCms(contentInfo, true);

            // WholeChain — include full certificate chain in CMS
            CmsSigner signer = new CmsSigner(cert);
            // Chain certificates that can be built from the store are included along with the
            // signer's.
            signer.IncludeOption = X509IncludeOption.WholeChain;

            // With silent set to false, the key provider may show its own interface, such as a PIN
            // prompt, if the key needs it.
            signedCms.ComputeSignature(signer, silent: false);
            // Encode yields the DER-encoded signed message, which is printed as base64.
            byte[] cms = signedCms.Encode();

            Console.WriteLine(Convert.ToBase64String(cms));
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added by later replacements are not
        /// doubled. Only these five characters are escaped, and null or empty input gives "".
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        /// <summary>
        /// SCARD_STATE_PRESENT (0x20) is the bit tested in dwEventState to find a reader with a
        /// card.
        /// </summary>
        internal static class WinSCard
        {
            public const uint SCARD_SCOPE_USER = 0x0000;
            public const uint SCARD_STATE_UNAWARE = 0x0000;
            public const uint SCARD_STATE_PRESENT = 0x0020;

            [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
            public static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

            [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
            public static extern int SCardListReaders(IntPtr hContext, string mszGroups, IntPtr mszReaders, ref uint pcchReaders);

            [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
            public static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] READERSTATE[] rgReaderStates, uint cReaders);

            [DllImport("winscard.dll")]
            public static extern int SCardReleaseContext(IntPtr hContext);

            /// <summary>
            /// The sequential layout mirrors the native reader-state record. szReader is passed as
            /// a UTF-16 string pointer and the ATR is an inline 36-byte array.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct READERSTATE
            {
                public string szReader;
                public IntPtr pvUserData;
                public uint dwCurrentState;
                public uint dwEventState;
                public uint cbAtr;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
                public byte[] rgbAtr;
            }
        }
    }
}
