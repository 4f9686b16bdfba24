/*
 * Stand-in for the web API hosts' TLS certificates: the certificate authority that setup.sh
 * creates (ca.crt and ca.key in the folder WEBAPI_CA_DIR names, which the process trusts through
 * SSL_CERT_FILE) signs, for each host a client opens a tunnel to, a server certificate for that
 * host name. Certificates are made once per host and kept.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WebApiStub
{
    public sealed class CertificateAuthority
    {
        private readonly X509Certificate2 authority;
        private readonly ConcurrentDictionary<string, X509Certificate2> issued = new(StringComparer.OrdinalIgnoreCase);

        public CertificateAuthority(string folder)
        {
            authority = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "ca.crt"), Path.Combine(folder, "ca.key"));
        }

        /// <summary>The server certificate for host, with its private key.</summary>
        public X509Certificate2 For(string host) => issued.GetOrAdd(host, Issue);

        private X509Certificate2 Issue(string host)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));
            // The certificate lies within the authority's own validity.
            DateTimeOffset from = authority.NotBefore, until = authority.NotAfter;
            using X509Certificate2 signed = request.Create(authority, from, until, RandomNumberGenerator.GetBytes(16));
            using X509Certificate2 withKey = signed.CopyWithPrivateKey(key);
            // Through PKCS#12 so that the key is one SslStream can use on every platform.
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        }
    }
}
