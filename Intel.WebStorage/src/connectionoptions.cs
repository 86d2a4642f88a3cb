using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Intel.WebStorage
{
    /// <summary>
    /// The fixed GUID and dual interface type expose this contract to COM clients. Changing the
    /// GUID, or reordering or removing members, breaks clients already bound to it.
    /// </summary>
    [Guid("58A73241-12B8-4d6d-BA33-F8492A085E24")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IWebStorageConnectionOptions
    {
        /// <summary>
        /// Default http request timeout in milliseconds.
        /// </summary>
        int TimeOut { get; set; }
        /// <summary>
        /// IP address or fully qualified domain name for a proxy server. Default empty string, when no proxy is used
        /// </summary>
        string ProxyAddress { get; set; }
        /// <summary>
        /// The login Username. Default empty string, when no proxy is used
        /// </summary>
        string ProxyUser { get; set; }
        /// <summary>
        /// The login password. Default empty string, when no proxy is used
        /// </summary>
        string ProxyPassword { get; set; }
        /// <summary>
        /// Common Name for TLS client certificate.
        /// </summary>
        string ClientCertificateCommonName { get; set; }
        /// <summary>
        /// TLS client certificate. Default value is null.
        /// </summary>
        X509Certificate2 ClientCertificate { get; set; }
        /// <summary>
        /// Custom certificate  verification delegate. 
        /// Gets called if there are errors validating the certificate hierarchy during TLS handshake
        /// </summary>
        ServerCertificateValidationCallback ServerCertificateValidationCallback { get; set;}
    }

    public delegate bool ServerCertificateValidationCallback(X509Certificate certificate, System.Net.Security.SslPolicyErrors errors);


    /// <summary>
    /// Holds connection settings, and each setter validates its input. A rejected value throws
    /// WebStorageException. ClientCertificate and ClientCertificateCommonName are coupled; see
    /// their setters.
    /// </summary>
    internal class WebStorageConnectionOptions : IWebStorageConnectionOptions
    {
        public const int MAX_PWD_LENGTH = 32;
        public const int MIN_PWD_LENGTH = 8;
        public const int MAX_USERNAME_LENGTH = 32;
        private const string OID_LOCAL = "2.16.840.1.113741.1.2.2";
        private const string OID_REMOTE = "2.16.840.1.113741.1.2.1";
        /// <summary>
        /// Timeout bounds are in milliseconds and both are inclusive. The constructor starts at the
        /// maximum.
        /// </summary>
        private const int MAX_TIME_OUT = 30000;
        private const int MIN_TIME_OUT = 5000;
        private int _timeout;
        private X509Certificate2 _clientCert;
        private string _clientCertificareCN;
        private string _proxyUser;
        private string _proxyAddress;
        private string _proxyPassword;

        /// <summary>
        /// Proxy fields start as null rather than empty, so Proxy returns null until ProxyAddress
        /// is assigned.
        /// </summary>
        public WebStorageConnectionOptions()
        {
            _timeout = MAX_TIME_OUT;
            _clientCertificareCN = null;
            _clientCert = null;
            _proxyAddress = null;
            _proxyUser = null;
            _proxyPassword = null;

        }

        /// <summary>
        /// Maximum time for a response from the AMT, after which the operation times out.
        /// 
        /// This should be between 5000(5 seconds) to 30000(30 seconds)
        /// </summary>
        public int TimeOut
        {
            get
            {
                return _timeout;
            }
            set
            {
                // 5000 and 30000 themselves are accepted. 4999 or 30001 throw and leave the
                // previous value in place.
                if (value > MAX_TIME_OUT || value < MIN_TIME_OUT) { throw new WebStorageException("Time out value must be between the range " + MIN_TIME_OUT.ToString() + " and " + MAX_TIME_OUT.ToString()); }
                _timeout = value;
            }
        }

        /// <summary>
        /// Common Name for TLS client certificate.
        /// 
        /// Passing in null or empty string removes the association to the client cert CN and sets the ClientCertificate property to null
        /// </summary>
        public string ClientCertificateCommonName
        {
            get
            {
                return _clientCertificareCN;
            }
            set
            {
                if (null != value && value.Length != 0)
                {
                    int clientCertLength = value.Length;
                    // CN values longer than 64 characters are rejected before any certificate
                    // store is searched.
                    if (clientCertLength > 64)
                    {
                        throw new WebStorageException("Invalid argument - invalid certificate CN");
                    }
                    // Takes the first match. CurrentUser certificates are added before
                    // LocalMachine ones, so a CurrentUser match wins. If nothing matches, this
                    // throws and leaves both properties unchanged.
                    ClientCertificate = this.getCertFromStore(value)[0];
                }
                else
                {
                    ClientCertificate = null;
                }
                // This must come after the ClientCertificate assignment, because that setter
                // clears the CN.
                _clientCertificareCN = value;
            }
        }

        /// <summary>
        /// TLS client certificate. Set to null to unset.
        /// 
        /// Setting the ClientCertificate will set the ClientCertificateCommonName property to null
        /// </summary>
        public X509Certificate2 ClientCertificate
        {
            get
            {
                return _clientCert;
            }
            set
            {
                // Clearing the CN here stops a directly assigned certificate from being paired
                // with an earlier CN.
                _clientCertificareCN = null;
                _clientCert = value;
            }
        }

        /// <summary>
        /// Proxy User name to be used if default authentication is used.
        /// </summary>
        public string ProxyUser
        {
            get
            {
                return _proxyUser;
            }
            set
            {
                // Null and empty both store an empty string, which still counts as assigned when
                // Proxy decides whether to attach credentials.
                if (String.IsNullOrEmpty(value))
                {
                    _proxyUser = "";
                    return;
                }
                _proxyUser = value;
                if (_proxyUser.Length > MAX_USERNAME_LENGTH)
                    throw new WebStorageException("Invalid Argument - Username can contain up to 32 characters.");
            }
        }

        /// <summary>
        /// The proxy server Password. This is the secret that corresponds to ProxyUser.
        /// </summary>
        public string ProxyPassword
        {
            get
            {
                return _proxyPassword;
            }
            set
            {
                // An empty value clears the password and skips the length check. A non-empty
                // password must be 8 to 32 characters long, inclusive.
                if (String.IsNullOrEmpty(value))
                {
                    _proxyPassword = "";
                    return;
                }
                _proxyPassword = value;
                if (value.Length < MIN_PWD_LENGTH || value.Length > MAX_PWD_LENGTH)
                    throw new WebStorageException("Invalid Argument - Password can contain between 8 to 32 characters.");
            }
        }

        /// <summary>
        /// IP address or fully qualified domain name for a proxy server.
        /// </summary>
        public string ProxyAddress
        {
            get
            {
                return _proxyAddress;
            }
            set
            {
                // Unlike user and password, the address cannot be cleared here: null or empty
                // throws.
                if (String.IsNullOrEmpty(value))
                {
                    throw new WebStorageException("Host name is null or an empty string.");
                }
                if (false == Uri.IsWellFormedUriString(value, UriKind.RelativeOrAbsolute))
                {
                    throw new WebStorageException("Incorrect uri.");
                }

                _proxyAddress = value;
            }
        }

        /// <summary>
        /// Default proxy for AMT communication. 
        /// 
        /// Note to users of this property:
        ///     - ProxyAddress is required for the Proxy to be formed. If ProxyAddress not yet assigned, will return null. Caller should check for this.
        ///     - ProxyUser and ProxyPassword are optional and will be set to an empty string.
        ///     - If Proxy is set along with ProxyUser, will provide credentials for communication.
        /// </summary>
        public IWebProxy Proxy
        {
            get
            {
                WebProxy proxy = null;
                // A new WebProxy is built on every read. bypassOnLocal is false, so local
                // addresses are also sent through the proxy.
                if (null != _proxyAddress)
                    proxy = new WebProxy(_proxyAddress, false);
                // Credentials are attached only when user and password have both been assigned at
                // least once, even to empty strings. A user name with no password ever assigned
                // yields a proxy without credentials.
                if (proxy != null && _proxyUser != null && _proxyPassword != null)
                    proxy.Credentials = new NetworkCredential(_proxyUser, _proxyPassword);
                return proxy;
            }
        }

        public ServerCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

        /// <summary>
        /// Searches the personal store of the current user, then that of the local machine. A
        /// certificate matches when its subject contains the given text, compared
        /// case-insensitively, and its enhanced key usage lists OID_REMOTE or OID_LOCAL. Throws
        /// when nothing matches.
        /// </summary>
        private X509Certificate2Collection getCertFromStore(string clientCert)
        {
            X509Certificate2Collection matchingCerts = new X509Certificate2Collection();
            X509EnhancedKeyUsageExtension eku;

            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 x509 in store.Certificates)                
                {
                    // This is a substring match, so a CN of "host" also matches a subject such as
                    // "CN=testhost2".
                    if (string.Compare(clientCert, "") == 0 || x509.Subject.ToLower().Contains(clientCert.ToLower()))
                    {
                        foreach (X509Extension extension in x509.Extensions)
                        {
                            eku = extension as X509EnhancedKeyUsageExtension;
                            if (null != eku)
                            {
                                foreach (Oid oid in eku.EnhancedKeyUsages)
                                {
                                    if (oid.Value == OID_REMOTE || oid.Value == OID_LOCAL)
                                        matchingCerts.Add(x509);
                                }
                            }
                        }
                    }

                }
            }

            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 x509 in store.Certificates )
                        {
                            if (string.Compare(clientCert, "") == 0 || x509.Subject.ToLower().Contains(clientCert.ToLower()))
                            {
                                foreach (X509Extension extension in x509.Extensions)
                                {
                                    eku = extension as X509EnhancedKeyUsageExtension;
                                    if (null != eku)
                                    {
                                        foreach (Oid oid in eku.EnhancedKeyUsages)
                                        {
                                            if (oid.Value == OID_REMOTE || oid.Value == OID_LOCAL)
                                                matchingCerts.Add(x509);
                                        }
                                    }
                                }
                            }
                        }
                }
                finally
                {
                    if (null != store)
                    {
                        ((IDisposable)store).Dispose();
                    }
                }
                if (0 < matchingCerts.Count)
                {
                    return matchingCerts;
                }
                else
                {
                    throw new WebStorageException("Can not find appropriate certificate in certificate store");
                }
            }
        }
    }
}
