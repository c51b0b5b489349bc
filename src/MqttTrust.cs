using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MQTTnet;

namespace ZenreNo.Agent;

/// <summary>The TLS decision for one broker connection, separated from MQTTnet so it
/// can be tested with ordinary certificates.
///
/// With a fingerprint pin, a connection trusts the certificate whose SHA-256 digest
/// matches the pin, however it is signed. With a CA file, that list replaces the system
/// roots. Without a pin and without a file, the operating system's trust store decides
/// exactly as every other HTTPS client does.</summary>
internal sealed class MqttTrust
{
    /// <summary>Bounding the file matters because certificate import parses whatever PEM text is
    /// present; a larger file is refused as a configuration error.</summary>
    private const long MaxCaFileBytes = 1_048_576;

    private readonly byte[] _pin;
    private readonly X509Certificate2Collection _roots;

    /// <summary>Set from the validation delegate, which runs on the connecting thread
    /// (or inside ConnectAsync), so the caller reads it after awaiting.</summary>
    public volatile bool Rejected;

    /// <summary>Throws MqttFailure("config") when the CA file is selected but cannot be
    /// loaded; a missing trust configuration must not silently accept every certificate.</summary>
    public MqttTrust(MqttConfig cfg)
    {
        // Without TLS neither a pin nor roots are set; Options attaches Validate only when TLS is
        // on.
        if (!cfg.Tls) return;
        var pin = MqttConfig.CleanFingerprint(cfg.PinnedFingerprint);
        if (pin != null)
        {
            // The pin is compared with the SHA-256 digest of the certificate's raw DER bytes; a
            // pin of any other length never matches.
            _pin = Convert.FromHexString(pin);
            return;
        }
        var file = cfg.CaFile;
        if (file is { Length: > 0 })
        {
            try
            {
                // A missing file throws here too and is reported as "config" by the catch below.
                if (new FileInfo(file).Length > MaxCaFileBytes) throw new MqttFailure("config");
                var roots = new X509Certificate2Collection();
                // A file that fails PEM parsing, or holds no PEM certificate, is retried as a
                // single certificate; if that fails too, the result is "config".
                try { roots.ImportFromPemFile(file); }
                catch (CryptographicException) { roots.Clear(); }
                if (roots.Count == 0)
                    roots.Add(X509CertificateLoader.LoadCertificateFromFile(file));
                _roots = roots;
            }
            catch (MqttFailure)
            {
                // Rethrown as it is, so the catch below does not wrap the size refusal a second
                // time.
                throw;
            }
            catch (Exception)
            {
                throw new MqttFailure("config");
            }
        }
    }

    public bool Validate(MqttClientCertificateValidationEventArgs args)
    {
        var ok = Check(args.Certificate, args.Chain, args.SslPolicyErrors);
        // Only ever set, never cleared; each connection attempt builds its own MqttTrust, so one
        // attempt's refusal cannot mark the next.
        if (!ok) Rejected = true;
        return ok;
    }

    internal bool Check(X509Certificate? certificate, X509Chain? presented, SslPolicyErrors errors)
    {
        if (certificate == null) return false;
        if (_pin != null)
        {
            var digest = SHA256.HashData(certificate.GetRawCertData());
            return CryptographicOperations.FixedTimeEquals(digest, _pin);
        }
        if (_roots == null)
            return errors == SslPolicyErrors.None;

        // A CA list replaces the system roots, it does not add to them. Only failures of
        // the kind a local authority produces are forgiven; a certificate that does not
        // cover the host or cannot be read is still refused.
        if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            return false;
        using var chain = new X509Chain();
        // Only the certificates from the CA file anchor the chain; the system roots take no part.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(_roots);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // The leaf must be allowed for TLS server authentication.
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
        // Element 0 is the leaf itself; the rest are intermediates the server sent, offered as
        // candidates but not trusted as roots.
        if (presented != null)
            foreach (var e in presented.ChainElements.Skip(1))
                chain.ChainPolicy.ExtraStore.Add(e.Certificate!);
        // The chain is built on our own copy of the leaf, disposed here.
        using var leaf = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        return chain.Build(leaf);
    }
}
