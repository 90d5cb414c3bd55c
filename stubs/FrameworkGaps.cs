// Stand-ins for .NET APIs that .NET Framework 4.8 under Mono lacks and Polyfill does not supply:
// Application.SetHighDpiMode, TextBox.PlaceholderText, float/double.IsFinite, RSA.ImportFromPem,
// HttpRequestException.StatusCode, DSASignatureFormat and an ECDsa that really verifies P-256
// signatures through BouncyCastle (Mono's ECDsa.Create throws NotImplementedException), and the
// loading of OpenCV's native library beside Mono's libgdiplus.
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    public static class HighDpi
    {
        /// <summary>Windows Forms under Mono has no DPI modes; the call is accepted and does nothing.</summary>
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace TrackPixel
{
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    public static class FrameworkGaps
    {
        static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

        /// <summary>Mono's TextBox draws no placeholder: the text is kept per box and read back.</summary>
        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : "";
                set { placeholders.Remove(box); placeholders.Add(box, value ?? ""); }
            }
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(RSA rsa)
        {
            /// <summary>Imports a "PUBLIC KEY" (SubjectPublicKeyInfo) PEM.</summary>
            public void ImportFromPem(ReadOnlySpan<char> pem)
            {
                var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(Pem(pem.ToString()));
                rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus.ToByteArrayUnsigned(), Exponent = key.Exponent.ToByteArrayUnsigned() });
            }
        }

        /// <summary>Mono only says the status in its message, such as "409 (Conflict)".</summary>
        extension(HttpRequestException exception)
        {
            public HttpStatusCode? StatusCode
            {
                get
                {
                    var match = Regex.Match(exception.Message, @"\b([1-5]\d\d) \(");
                    return match.Success ? (HttpStatusCode)int.Parse(match.Groups[1].Value) : null;
                }
            }
        }

        internal static byte[] Pem(string pem)
        {
            var body = Regex.Match(pem, "-----BEGIN [A-Z ]+-----(.*?)-----END [A-Z ]+-----", RegexOptions.Singleline);
            if (!body.Success) throw new CryptographicException("PEM invalide.");
            return Convert.FromBase64String(Regex.Replace(body.Groups[1].Value, @"\s", ""));
        }
    }

    /// <summary>
    /// libOpenCvSharpExtern carries its own libjpeg, libpng and FFmpeg; under Mono their symbols
    /// meet the system copies that libgdiplus and VLC use, and whichever is found first crashes the
    /// other. The system copies go into the global namespace first (libgdiplus, then FFmpeg), and
    /// OpenCV is loaded with RTLD_DEEPBIND, which keeps it on its own copies.
    /// </summary>
    static class NativeLibraries
    {
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);

        [ModuleInitializer]
        internal static void Load()
        {
            // AppContext.BaseDirectory is not set yet while the program's module starts.
            string path = Path.Combine(Path.GetDirectoryName(typeof(NativeLibraries).Assembly.Location)!, "libOpenCvSharpExtern.so");
            if (Type.GetType("Mono.Runtime") is null || Environment.OSVersion.Platform != PlatformID.Unix || !File.Exists(path)) return;
            new Bitmap(1, 1).Dispose();
            foreach (var name in new[] { "libavutil.so.", "libswresample.so.", "libswscale.so.", "libavcodec.so.", "libavformat.so." })
                for (int version = 62; version >= 55 && dlopen(name + version, 2 | 0x100) == IntPtr.Zero; version--) { } // RTLD_NOW | RTLD_GLOBAL
            dlopen(path, 2 | 8); // RTLD_NOW | RTLD_DEEPBIND
        }
    }

    /// <summary>ECDSA public-key verification (P-256 and other named curves) done by BouncyCastle.</summary>
    public sealed class ECDsa : IDisposable
    {
        ECPublicKeyParameters? key;
        public static ECDsa Create() => new();
        public void ImportFromPem(ReadOnlySpan<char> pem) => ImportFromPem(pem.ToString());
        public void ImportFromPem(string pem) => key = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(FrameworkGaps.Pem(pem));

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
        {
            if (key is null) throw new CryptographicException("Clé publique absente.");
            if (hash != HashAlgorithmName.SHA256) throw new CryptographicException("Hachage non pris en charge.");
            var signer = new DsaDigestSigner(new ECDsaSigner(), new Org.BouncyCastle.Crypto.Digests.Sha256Digest(),
                format == DSASignatureFormat.Rfc3279DerSequence ? StandardDsaEncoding.Instance : PlainDsaEncoding.Instance);
            signer.Init(false, key);
            signer.BlockUpdate(data, 0, data.Length);
            try { return signer.VerifySignature(signature); }
            catch (Exception) { return false; }
        }

        public void Dispose() => key = null;
    }
}
