// Stand-in for OpenSSL.NET (the ManagedOpenSsl assembly), which no registry serves: only the members the
// presence client calls, on System.Net.Security.SslStream and System.Security.Cryptography.X509Certificates.
// The handshake and the certificate checks are real. OpenSSL's per-depth verify callback is fed from a chain
// built from the certificates the peer sent and the configured CA certificates. The stream is made through Mono's own TLS interface
// (Mono.Security.Interface, loaded by name): SetCipherList's OpenSSL names (AES128-SHA, AES256-SHA256, ...,
// ':'-separated) limit the handshake to those suites, and the cipher reported is the suite negotiated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using OpenSSL.Core;
using OpenSSL.Crypto;
using OpenSSL.X509;
using SysCertificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using SysCertificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using SysChain = System.Security.Cryptography.X509Certificates.X509Chain;
using SysProtocols = System.Security.Authentication.SslProtocols;

namespace OpenSSL.Core
{
    /// <summary>A memory buffer holding bytes or text.</summary>
    public class BIO
    {
        public BIO(byte[] data) { Data = data; }

        public BIO(string text) : this(Encoding.ASCII.GetBytes(text)) { }

        internal byte[] Data { get; private set; }
    }
}

namespace OpenSSL.Crypto
{
    /// <summary>Diffie-Hellman parameters; the runtime's TLS chooses its own key exchange.</summary>
    public class DH
    {
        /// <summary>
        /// In this stub the BIO is never read and nothing is kept, unlike OpenSSL.NET, which parses
        /// the PEM into Diffie-Hellman parameters.
        /// </summary>
        public static DH FromParametersPEM(BIO bio) { return new DH(); }
    }
}

namespace OpenSSL.X509
{
    public enum VerifyResult
    {
        X509_V_OK = 0,
        X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT = 2,
        X509_V_ERR_CERT_NOT_YET_VALID = 9,
        X509_V_ERR_CERT_HAS_EXPIRED = 10,
        X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD = 13,
        X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD = 14,
        X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT = 18,
        X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN = 19,
        X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY = 20,
        X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE = 21,
        X509_V_ERR_CERT_UNTRUSTED = 27
    }

    /// <summary>A distinguished name; "/CN=a/O=b" and "CN=a, O=b" compare equal.</summary>
    public class X509Name : IDisposable
    {
        private readonly string _name;

        public X509Name(string name) { _name = name ?? ""; }

        private IEnumerable<string> Parts()
        {
            return _name.Split('/', ',').Select(p => p.Trim()).Where(p => p.Length > 0).OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
        }

        public int CompareTo(X509Name other)
        {
            return Parts().SequenceEqual(other.Parts(), StringComparer.OrdinalIgnoreCase) ? 0 : string.Compare(_name, other._name, StringComparison.Ordinal) | 1;
        }

        public void Dispose() { }
    }

    public class X509Certificate : IDisposable
    {
        internal X509Certificate(SysCertificate2 certificate) { Certificate = certificate; }

        internal SysCertificate2 Certificate { get; private set; }

        public static X509Certificate FromDER(BIO bio) { return new X509Certificate(new SysCertificate2(bio.Data)); }

        public static X509Certificate FromPKCS12(BIO bio, string password) { return new X509Certificate(new SysCertificate2(bio.Data, password)); }

        public X509Name Issuer { get { return new X509Name(Certificate.Issuer); } }

        public string PEM
        {
            get { return "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(Certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n"; }
        }

        /// <summary>Nothing to free: the runtime owns the certificate.</summary>
        public void Dispose() { }

        public static bool operator ==(X509Certificate a, X509Certificate b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return ReferenceEquals(a, b);
            return a.Certificate.Thumbprint == b.Certificate.Thumbprint;
        }

        public static bool operator !=(X509Certificate a, X509Certificate b) { return !(a == b); }

        public override bool Equals(object obj) { return this == obj as X509Certificate; }

        public override int GetHashCode() { return Certificate.Thumbprint.GetHashCode(); }
    }

    public class X509List : List<X509Certificate>
    {
    }

    /// <summary>The certificates of a PEM text, trusted as certificate authorities.</summary>
    public class X509Chain : List<X509Certificate>
    {
        public X509Chain(string pem)
        {
            foreach (string block in pem.Split(new[] { "-----BEGIN CERTIFICATE-----" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int end = block.IndexOf("-----END CERTIFICATE-----", StringComparison.Ordinal);
                if (end > 0)
                    Add(new X509Certificate(new SysCertificate2(Convert.FromBase64String(block.Substring(0, end)))));
            }
        }
    }
}

namespace OpenSSL
{
    public enum SslProtocols
    {
        None = 0,
        Tls = 4
    }

    public enum SslStrength
    {
        High = 4,
        All = 7
    }

    public enum CipherAlgorithmType
    {
        None,
        Aes128,
        Aes256
    }

    public delegate bool RemoteCertificateValidationHandler(object sender, X509Certificate cert, X509Chain chain, int depth, VerifyResult result);

    public delegate X509Certificate LocalCertificateSelectionHandler(object sender, string targetHost, X509List localCerts, X509Certificate remoteCert, string[] acceptableIssuers);

    public class SslStream
    {
        private readonly Stream _inner;
        private readonly bool _leaveInnerStreamOpen;
        private readonly RemoteCertificateValidationHandler _validate;
        private readonly LocalCertificateSelectionHandler _select;
        private System.Net.Security.SslStream _ssl;
        private object _mono; // Mono.Security's IMonoSslStream under _ssl
        private X509Chain _caChain;
        private X509List _localCerts = new X509List();
        private string _cipherList = "";
        private Exception _validationError;

        public SslStream(Stream stream, bool leaveInnerStreamOpen, RemoteCertificateValidationHandler remoteValidation, LocalCertificateSelectionHandler localSelection)
        {
            _inner = stream;
            _leaveInnerStreamOpen = leaveInnerStreamOpen;
            _validate = remoteValidation;
            _select = localSelection;
        }

        /// <summary>Kept for the handshake, which offers only these suites.</summary>
        public void SetCipherList(string cipherList) { _cipherList = cipherList ?? ""; }

        /// <summary>
        /// sslStrength is ignored in this stub, unlike OpenSSL.NET, which builds its cipher list
        /// from it; here only SetCipherList narrows the suites offered.
        /// </summary>
        public void AuthenticateAsClient(string targetHost, X509List certificates, X509Chain caCertificates, SslProtocols enabledSslProtocols, SslStrength sslStrength, bool checkCertificateRevocation)
        {
            _caChain = caCertificates;
            _localCerts = certificates ?? new X509List();
            Authenticate(ssl => ssl.AuthenticateAsClient(targetHost,
                new System.Security.Cryptography.X509Certificates.X509CertificateCollection(_localCerts.Select(c => (SysCertificate)c.Certificate).ToArray()),
                ToSystem(enabledSslProtocols), checkCertificateRevocation));
        }

        /// <summary>
        /// dhParameters and sslStrength are both ignored in this stub, whereas OpenSSL.NET applies
        /// them to its server context.
        /// </summary>
        public void AuthenticateAsServer(X509Certificate serverCertificate, bool clientCertificateRequired, X509Chain caCertificates, SslProtocols enabledSslProtocols, SslStrength sslStrength, bool checkCertificateRevocation, DH dhParameters)
        {
            _caChain = caCertificates;
            _localCerts = new X509List { serverCertificate };
            Authenticate(ssl => ssl.AuthenticateAsServer(serverCertificate.Certificate, clientCertificateRequired, ToSystem(enabledSslProtocols), checkCertificateRevocation));
        }

        private static readonly Assembly MonoSecurity = Assembly.Load("Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");

        private static Type MonoType(string name) { return MonoSecurity.GetType("Mono.Security.Interface." + name, true); }

        private void Authenticate(Action<System.Net.Security.SslStream> handshake)
        {
            Type settingsType = MonoType("MonoTlsSettings"), suiteType = MonoType("CipherSuiteCode");
            object settings = settingsType.GetMethod("CopyDefaultSettings").Invoke(null, null);
            MethodInfo validate = GetType().GetMethod("ValidateRemote", BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(MonoType("MonoSslPolicyErrors"));
            settingsType.GetProperty("RemoteCertificateValidationCallback").SetValue(settings, Delegate.CreateDelegate(MonoType("MonoRemoteCertificateValidationCallback"), this, validate), null);
            settingsType.GetProperty("ClientCertificateSelectionCallback").SetValue(settings, Delegate.CreateDelegate(MonoType("MonoLocalCertificateSelectionCallback"), this, "SelectLocal"), null);
            if (_cipherList != "")
            {
                // OpenSSL's name of an RSA AES-CBC suite to its TLS name: AES256-SHA is TLS_RSA_WITH_AES_256_CBC_SHA
                string[] names = _cipherList.Split(':');
                Array suites = Array.CreateInstance(suiteType, names.Length);
                for (int i = 0; i < names.Length; i++)
                    suites.SetValue(Enum.Parse(suiteType, "TLS_RSA_WITH_" + names[i].Replace("AES", "AES_").Replace("-", "_CBC_")), i);
                settingsType.GetProperty("EnabledCiphers").SetValue(settings, suites, null);
            }
            object provider = MonoType("MonoTlsProviderFactory").GetMethod("GetProvider", Type.EmptyTypes).Invoke(null, null);
            _mono = provider.GetType().GetMethod("CreateSslStream").Invoke(provider, new object[] { _inner, _leaveInnerStreamOpen, settings });
            _ssl = (System.Net.Security.SslStream)MonoType("IMonoSslStream").GetProperty("SslStream").GetValue(_mono, null);
            try
            {
                handshake(_ssl);
            }
            catch (Exception) when (_validationError != null)
            {
                throw _validationError; // what the validation handler threw, as OpenSSL.NET passes it on
            }
        }

        private static SysProtocols ToSystem(SslProtocols protocols)
        {
            return protocols == SslProtocols.Tls ? SysProtocols.Tls : SysProtocols.None;
        }

        // OpenSSL calls the verify callback once per chain depth, from the top of the chain down to the peer (depth 0).
        // Generic only to take Mono's own policy-error type, which the check does not use.
        private bool ValidateRemote<TErrors>(string targetHost, SysCertificate certificate, SysChain runtimeChain, TErrors errors)
        {
            if (certificate == null)
                return false;
            var chain = new SysChain();
            chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllFlags;
            foreach (X509Certificate ca in _caChain ?? new X509Chain(""))
                chain.ChainPolicy.ExtraStore.Add(ca.Certificate);
            if (runtimeChain != null)
                chain.ChainPolicy.ExtraStore.AddRange(runtimeChain.ChainPolicy.ExtraStore); // as OpenSSL, the peer's own chain
            chain.Build(new SysCertificate2(certificate));

            int count = chain.ChainElements.Count;
            for (int depth = count - 1; depth >= 0; depth--)
            {
                SysCertificate2 element = chain.ChainElements[depth].Certificate;
                try
                {
                    if (_validate != null && !_validate(this, new X509Certificate(element), _caChain, depth, Verify(element, depth == count - 1, count)))
                        return false;
                }
                catch (Exception e)
                {
                    _validationError = e;
                    return false;
                }
            }
            return true;
        }

        private VerifyResult Verify(SysCertificate2 certificate, bool top, int chainLength)
        {
            DateTime now = DateTime.Now;
            if (now < certificate.NotBefore)
                return VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID;
            if (now > certificate.NotAfter)
                return VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED;
            // Only the top element is compared with the CA list. Lower elements get X509_V_OK once
            // their dates pass, whereas OpenSSL also reports signature and other errors at every
            // depth.
            if (!top || (_caChain != null && _caChain.Any(ca => ca.Certificate.Thumbprint == certificate.Thumbprint)))
                return VerifyResult.X509_V_OK;
            if (certificate.Subject == certificate.Issuer)
                return chainLength == 1 ? VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT : VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN;
            return VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY;
        }

        // Mono gives no acceptable issuers: the local certificates' own issuers stand in for them.
        private SysCertificate SelectLocal(string targetHost, System.Security.Cryptography.X509Certificates.X509CertificateCollection localCertificates, SysCertificate remoteCertificate, string[] acceptableIssuers)
        {
            if (_localCerts.Count == 0)
                return null;
            X509Certificate selected = null;
            if (_select != null)
            {
                string[] issuers = acceptableIssuers != null && acceptableIssuers.Length > 0 ? acceptableIssuers : _localCerts.Select(c => c.Certificate.Issuer).ToArray();
                X509Certificate remote = remoteCertificate == null ? null : new X509Certificate(new SysCertificate2(remoteCertificate));
                selected = _select(this, targetHost, _localCerts, remote, issuers);
            }
            return (selected ?? _localCerts[0]).Certificate;
        }

        public bool IsMutuallyAuthenticated { get { return _ssl != null && _ssl.IsMutuallyAuthenticated; } }

        public SslProtocols SslProtocol { get { return _ssl != null && _ssl.SslProtocol == SysProtocols.Tls ? SslProtocols.Tls : SslProtocols.None; } }

        public CipherAlgorithmType CipherAlgorithm
        {
            get
            {
                int strength = CipherStrength;
                return strength == 256 ? CipherAlgorithmType.Aes256 : strength == 128 ? CipherAlgorithmType.Aes128 : CipherAlgorithmType.None;
            }
        }

        /// <summary>The AES key size of the negotiated suite (Mono's SslStream reports none), 0 for another cipher.</summary>
        public int CipherStrength
        {
            get
            {
                object info = MonoType("IMonoSslStream").GetMethod("GetConnectionInfo").Invoke(_mono, null);
                string suite = info.GetType().GetProperty("CipherSuiteCode").GetValue(info, null).ToString();
                return suite.Contains("_AES_256_") ? 256 : suite.Contains("_AES_128_") ? 128 : 0;
            }
        }

        public int Read(byte[] buffer, int offset, int count) { return _ssl.Read(buffer, offset, count); }

        public void Write(byte[] buffer, int offset, int count) { _ssl.Write(buffer, offset, count); }

        public void Close()
        {
            if (_ssl != null) _ssl.Close();
            else if (!_leaveInnerStreamOpen) _inner.Close();
        }
    }
}
