using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Intel.WebStorage
{
    /// <summary>
    /// Manages the Web Storage connection to the AMT.
    /// Method and properties related to the connection as well as operations on directories and files
    /// </summary>
    public class WebStorageConnection : IWebStorageConnection
    {
        private const string MAIN_DIRECTORY = "amt-storage";
        private const string INTEL_RESERVED = "intel";
        private const int MAX_LENGTH = 11;
        private const int MAX_CONTENT = 6000;
        private const int DEFAULT_BUFFER_SIZE = 4096;
        public const int MAX_PWD_LENGTH = 32;
        public const int MIN_PWD_LENGTH = 8;
        public const int MAX_USERNAME_LENGTH = 32;
        string _host;
        string _username;
        string _password;
        bool _secure;
        AuthenticationScheme _auth;
        Dictionary<string, string> _contentTypeDictionary;
        CredentialCache _cache;
        WebStorageConnectionOptions _options;

        #region public

        /// <summary>
        /// 'Default' constructor for WebStorageConnection.
        /// A WebStorageConnection is constructed with all the AMT connection parameters after it has been constructed.   
        /// </summary>
        /// <param name="acceptSelfSignedCert">flag for accepting self-signed certificates if set</param>
        public WebStorageConnection(bool acceptSelfSignedCert = false)
        {
            _options = new WebStorageConnectionOptions();
            if (acceptSelfSignedCert)
            {
                _options.ServerCertificateValidationCallback += SelfSignedCertificateCallback;
            }
            _host = "";
            _username = "";
            _password = "";
            _secure = false;
            _cache = null;
            _auth = AuthenticationScheme.Digest;
            setContentTypeOptions();
        }

        /// <summary>
        /// WebStorageConnection with AMT connection parameters and default Digest authentication.
        /// </summary>
        /// <param name="host">IP address or fully qualified domain name of the AMT</param>
        /// <param name="username">AMT username</param>
        /// <param name="pwd">AMT password</param>
        /// <param name="secure">use HTTPS to establish connection</param>
        public WebStorageConnection(string host, string username, string pwd, bool secure, bool acceptSelfSignedCert = false)
        {
            _options = new WebStorageConnectionOptions();
            Host = host;
            UserName = username;
            Password = pwd;
            if (acceptSelfSignedCert)
            {
                _options.ServerCertificateValidationCallback += SelfSignedCertificateCallback;
            }
            _secure = secure;
            _cache = null;
            _auth = AuthenticationScheme.Digest;
            setContentTypeOptions();
        }

        /// <summary>
        /// WebStorageConnection with AMT connection parameters and specified authentication scheme.
        /// </summary>
        /// <param name="host">IP address or fully qualified domain name of the AMT</param>
        /// <param name="username">AMT username</param>
        /// <param name="pwd">AMT password</param>
        /// <param name="secure">use HTTPS to establish connection</param>
        /// <param name="AuthenticationScheme">authentication method</param>
        public WebStorageConnection(string host, string username, string pwd, bool secure, AuthenticationScheme athenticationScheme, bool acceptSelfSignedCert = false)
        {
            _options = new WebStorageConnectionOptions();
            _auth = athenticationScheme;
            Host = host;
            UserName = username;
            Password = pwd;
            if (acceptSelfSignedCert)
            {
                _options.ServerCertificateValidationCallback += SelfSignedCertificateCallback;
            }
            _secure = secure;
            _cache = null;
            setContentTypeOptions();
        }

        /// <summary>
        /// IP address or fully qualified domain name of the AMT
        /// </summary>
        public string Host
        {
            get
            {
                return _host;
            }
            set 
            {
                if (Uri.CheckHostName(value) == UriHostNameType.Unknown)
                {
                    throw new WebStorageException("Invalid Argument - Unknown Host name.");
                } 
                _host = value; 
                _cache = null;
            }
        }

        /// <summary>
        /// AMT username
        /// </summary>
        public string UserName
        {
            get
            {
                return _username;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    if (Authentication == AuthenticationScheme.Kerberos)
                        _username = "";
                    else
                        throw new WebStorageException("Invalid Argument - Username is null or an empty string.");
                }
                else
                {
                    _username = value;
                    if (_username.Length > MAX_USERNAME_LENGTH)
                        throw new WebStorageException("Invalid Argument - Username can contain up to 32 characters.");
                }
                _cache = null;
            }
        }

        /// <summary>
        /// AMT password
        /// </summary>
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    if (Authentication == AuthenticationScheme.Kerberos)
                        _password = "";
                    else
                        throw new WebStorageException("Invalid Argument - Password can contain between 8 to 32 characters.");
                }
                else
                {
                    _password = value;
                    if (_password.Length < MIN_PWD_LENGTH || _password.Length > MAX_PWD_LENGTH)
                        throw new WebStorageException("Invalid Argument - Password can contain between 8 to 32 characters.");
                }
                _cache = null;
            }
        }

        /// <summary>
        /// The supported authentication scheme.
        /// </summary>
        public AuthenticationScheme Authentication
        {
            get
            {
                return _auth;
            }
            set
            {
                _auth = value;
                _cache = null;
            }
        }

        /// <summary>
        /// Flag to use HTTPS instead of HTTP
        /// </summary>
        public bool Secure
        {
            get
            {
                return _secure;
            }
            set
            {
                _secure = value;
            }
        }

        /// <summary>
        /// Gets the connection options
        /// </summary>
        public IWebStorageConnectionOptions Options
        {
            get
            {
                return _options;
            }
        }

        /// <summary>
        /// Overloaded method that stores a file on the AMT.
        /// This version of the method assumes that file doesn't have additional headers for its storage on AMT and stores the file contents in the 'amt-storage' directory
        /// <para></para>
        /// Exception is thrown if:
        /// <para><see langword="."/> File name is greater than 11 characters</para> 
        /// <para><see langword="."/> File name contains special characters</para> 
        /// <para><see langword="."/> File size is 0</para> 
        /// <para><see langword="."/> File does not exist</para>
        /// </summary>
        /// <param name="filepath">complete file path of the file to add</param>
        public void Put(string filePath)
        {
            Headers headers = getHeaders(filePath, null);
            HandlePutRequest(filePath, null, null, headers);
        }

        /// <summary>
        /// Overloaded method that adds a file with just HTTP headers to the 'amt-storage' directory 
        /// </summary>
        /// <param name="filepath">complete file path of the file to add</param>
        /// <param name="headers">custom headers that describe it</param>
        public void Put(string filePath, Headers headers)
        {            
            HandlePutRequest(filePath, null, null, headers);
        }

        /// <summary>
        /// This overloaded method allows the caller to specify a link name other than the filename that appears in the hyperlink in the web UI
        /// 
        /// Input values such as directory name, subdirectory name have the following constraints on them:
        /// <para><list type="bullet">
        /// <item><see cref="string.IsNullOrEmpty(string)" /> - must be false</item>
        /// <item>Less than or equal to 11 characters</item>
        /// <item>Alphanumeric</item>
        /// </list></para>
        /// </summary>
        /// <param name="filepath">complete file path of the file to add</param>
        /// <param name="directory">case senstive directory name</param>
        /// <param name="subdirectory">case senstive subdirectory name i</param>
        /// <param name="webUILinkName">link name specified by the user</param>
        public void Put(string filePath, string directory, string subdirectory, string webUILinkName)
        {
            validateArgument(directory, "Directory");
            validateArgument(subdirectory, "Subdirectory");
            Headers headers = getHeaders(filePath, webUILinkName);
            HandlePutRequest(filePath, directory, subdirectory, headers);
        }

        /// <summary>
        /// This overloaded method allows the caller to specify a directory and a sub-directory path.
        /// Input values such as directory name, subdirectory name have following constraints on them:
        /// <para><list type="bullet">
        /// <item><see cref="string.IsNullOrEmpty(string)" /> - must be false</item>
        /// <item>Less than or equal to 11 characters</item>
        /// <item>Alphanumeric</item>
        /// </list></para>
        /// </summary>
        /// <param name="filepath">complete file path of the file to add</param>
        /// <param name="directory">case senstive directory name</param>
        /// <param name="subdirectory">case senstive subdirectory name</param>
        /// <param name="headers">custom headers that describe it</param>
        public void Put(string filePath, string directory, string subdirectory, Headers headers)
        {
            validateArgument(directory, "Directory");
            validateArgument(subdirectory, "Subdirectory");
            HandlePutRequest(filePath, directory, subdirectory, headers);
        }

        /// <summary>
        /// Gets the data for the specified file
        /// </summary>
        /// <param name="directory">base directory where file or sub-directory exists, pass null for main directory</param>
        /// <param name="subdirectory">sub-directory where file exists, pass null if none exist</param>
        /// <param name="fileName">file name that contains the content to retrieve</param>
        /// <returns>data for file</returns>
        public byte[] Get(string directory, string subdirectory, string fileName)
        {
            if (!String.IsNullOrEmpty(directory))
                validateArgument(directory, "Directory");
            if (!String.IsNullOrEmpty(subdirectory))
                validateArgument(subdirectory, "Subdirectory");
            Uri uri = getURI(directory, subdirectory, fileName);
            byte[] data = Send(HttpRequestMethod.GET, uri);
            return data;
        }

        /// <summary>
        /// Gets the content within a base or sub-directory
        /// </summary>
        /// <param name="directory">base directory where files or sub-directory exists, pass null for main directory</param> 
        /// <param name="subdirectory">sub-directory where files exists, pass null if none exist</param>
        /// <returns>string of content in XML format</returns>
        public string GetContent(string directory, string subdirectory)
        {
            if (String.IsNullOrEmpty(directory) && !String.IsNullOrEmpty(subdirectory))
                throw new WebStorageException("Directory name has not been provided.");
            Uri uri = getURI(directory, subdirectory, null);
            byte[] data = Send(HttpRequestMethod.GET, uri);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Deletes the specified file or a sub-directory
        /// </summary>
        /// <param name="fileName">Name of file to delete</param>
        public void Delete(string directory, string subdirectory, string fileName)
        {
            if (String.IsNullOrEmpty(directory) && !String.IsNullOrEmpty(subdirectory))
                throw new WebStorageException("Must provide directory name.");
            if (!String.IsNullOrEmpty(directory))
                validateArgument(directory, "Directory");
            if (!String.IsNullOrEmpty(subdirectory))
                validateArgument(subdirectory, "Subdirectory");
            Uri uri = getURI(directory, subdirectory, fileName);
            Send(HttpRequestMethod.DELETE, uri);
        }

        #endregion

        #region private

        private void HandlePutRequest(string filePath, string directory, string subdirectory, Headers headers)
        {
            string fileName;
            Uri address = null;
            fileName = getFileName(filePath);
            address = getURI(directory, subdirectory, fileName);
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bool firstpacket = true;
                int bytesRead = 0;
                do
                {
                    byte[] buffer = new byte[MAX_CONTENT];
                    if (firstpacket)
                    {
                        byte[] headerbytes = headers.GetBytes();
                        for (int i = 0; i < headerbytes.Length; i++)
                        {
                            buffer[i] = headerbytes[i];
                        }
                        bytesRead = fs.Read(buffer, headerbytes.Length, buffer.Length - headerbytes.Length);
                        if (bytesRead == 0)
                        {
                            throw new WebStorageException("Failed to read the contents of the file.");
                        }
                        Send(HttpRequestMethod.PUT, address, buffer, bytesRead + headerbytes.Length);
                        address = new Uri(address.ToString() + "?append=");
                        firstpacket = false;
                    }
                    //the consequent chunks will not contain any headers, only the contents of the file
                    else
                    {
                        bytesRead = fs.Read(buffer, 0, buffer.Length);
                        if (bytesRead == 0)
                        {
                            //reached end of file; finish
                            break;
                        }
                        Send(HttpRequestMethod.PUT, address, buffer, bytesRead);
                    }
                } while (bytesRead != 0);
            }
        }
    
        private byte[] Send(HttpRequestMethod method, Uri address, byte[] data = null, int? dataLength = null)
        {
            HttpWebRequest endpoint = (HttpWebRequest)WebRequest.Create(address);
            string spn = null;
            endpoint.Method = method.ToString();
            endpoint.KeepAlive = true;
            endpoint.ContentType = "application/x-www-form-urlencoded";
            endpoint.Timeout = _options.TimeOut;
            endpoint.Proxy = _options.Proxy;
            if (_options.ClientCertificate != null)
            {
                endpoint.ClientCertificates.Add(_options.ClientCertificate);
            }
            if (_auth == AuthenticationScheme.Kerberos)
            {
                int index = _username.IndexOf("\\");
                String domain = null;
                String userName = null;
                if (index > 0)
                {
                    domain = _username.Substring(0, index);
                    userName = _username.Substring(index+1);
                }
                if (domain != null && !domain.Equals(String.Empty))
                {
                    _cache = new CredentialCache();
                    _cache.Add(address, "Negotiate", new NetworkCredential(userName, _password, domain));
                }
            }
            else if (_auth == AuthenticationScheme.Digest || _auth == AuthenticationScheme.Basic)
            {
                _cache = new CredentialCache();
                _cache.Add(address, _auth.ToString(), new NetworkCredential(_username, _password));
            }
            if (null != _cache)
            {
                endpoint.Credentials = _cache;
            }
            else
            {
                endpoint.Credentials = CredentialCache.DefaultNetworkCredentials.GetCredential(address, "Negotiate");
            }
            if (_auth == AuthenticationScheme.Kerberos)
            {
                spn = "HTTP/" + address.Authority.ToUpper();
                if (!AuthenticationManager.CustomTargetNameDictionary.ContainsKey(address.ToString()))
                    AuthenticationManager.CustomTargetNameDictionary.Add(address.ToString(), spn);
                else 
                    spn = null;
                endpoint.PreAuthenticate = true;
            }
            byte[] dataBytes = null;
            try
            {
                if (data != null && dataLength != null)
                {
                    endpoint.ContentLength = (long)dataLength;
                    using (Stream requestStream = endpoint.GetRequestStream())
                    {
                        requestStream.Write(data, 0, (int)dataLength);
                        requestStream.Flush();
                    }
                }
                byte[] bytes = new byte[DEFAULT_BUFFER_SIZE];
                Int32 bytesRead = 0;
                using (HttpWebResponse response = (HttpWebResponse)endpoint.GetResponse())
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        do
                        {
                            bytesRead = response.GetResponseStream().Read(bytes, 0, DEFAULT_BUFFER_SIZE);
                            if (bytesRead > 0 && bytesRead <= DEFAULT_BUFFER_SIZE)
                                ms.Write(bytes, 0, bytesRead);
                        } while (bytesRead > 0 && bytesRead <= DEFAULT_BUFFER_SIZE);
                        dataBytes = ms.ToArray();                        
                    }
                }
            }
            catch (System.Exception e)
            {
                if (e is WebException)
                {
                    WebException we = (WebException)e;
                    if (we.Response != null && we.Response is System.Net.HttpWebResponse)
                    {
                        using (HttpWebResponse errorResponse = we.Response as HttpWebResponse)
                        {
                            if (errorResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                throw new WebStorageConnectionException("File at " + address.AbsolutePath + " not found. Returned Status: " + errorResponse.StatusDescription, we);
                            }
                            else
                            {
                                throw new WebStorageConnectionException("Failed to estalish connection to the AMT. Returned Status: " + errorResponse.StatusDescription, we);
                            }
                        }

                    }
                    else
                    {
                        throw new WebStorageConnectionException("Failed to perform " + method.ToString() + " request. Reason: " + we.Status.ToString(), we);
                    }
                }
                else
                {
                    throw new WebStorageException("Failed to perform " + method.ToString() + " request.", e);
                }
            }
            return dataBytes;
        }

        private Uri getURI(string directory, string subdirectory, string fileName)
        {
            string httpFlag = _secure ? "https://" : "http://";
            string portNo = _secure ? "16993" : "16992";
            StringBuilder uriString = new StringBuilder();
            if (Uri.CheckHostName(_host) == UriHostNameType.IPv6)
            {
                uriString.Append(httpFlag + "[" + _host + "]:" + portNo + "/" + MAIN_DIRECTORY + "/");
            }
            else
            {
                uriString.Append(httpFlag + _host + ":" + portNo + "/" + MAIN_DIRECTORY + "/");
            }
            if (!String.IsNullOrEmpty(directory))
                uriString.Append(directory + "/");
            if (!String.IsNullOrEmpty(subdirectory))
                uriString.Append(subdirectory + "/");
            if (!String.IsNullOrEmpty(fileName))
                uriString.Append(fileName);
            return new Uri(uriString.ToString());
        }

        private Headers getHeaders(string filePath, string webUILinkName)
        {
            Headers h = new Headers();
            string fileNameExt = getFileExtension(filePath);
            if (_contentTypeDictionary.ContainsKey(fileNameExt))
                h.ContentType = _contentTypeDictionary[fileNameExt];
            else
                throw new WebStorageException("Invalid file extension.");
            if (fileNameExt.CompareTo(".gzip") == 0 || fileNameExt.CompareTo(".gz") == 0)
            {
                h.ContentEncoding = "gzip";
            }
            if (!String.IsNullOrEmpty(webUILinkName))
                h.Link = webUILinkName;
            return h;
        }

        private void setContentTypeOptions()
        {
            if (null == _contentTypeDictionary)
            {
                _contentTypeDictionary = new Dictionary<string, string>();
                _contentTypeDictionary.Add(".js", "application/javascript");
                _contentTypeDictionary.Add(".jsx", "text/jscript");
                _contentTypeDictionary.Add(".css", "text/css");
                _contentTypeDictionary.Add(".htm", "text/html");
                _contentTypeDictionary.Add(".html", "text/html");
                _contentTypeDictionary.Add(".gzip", "text/html");
                _contentTypeDictionary.Add(".gz", "text/html");
                _contentTypeDictionary.Add(".jpg", "image/jpeg");
                _contentTypeDictionary.Add(".jpeg", "image/jpeg");
                _contentTypeDictionary.Add(".png", "image/png");
                _contentTypeDictionary.Add(".bmp", "image/bmp");
                _contentTypeDictionary.Add(".gif", "image/gif");
                _contentTypeDictionary.Add(".ico", "image/x-icon");
                _contentTypeDictionary.Add(".xml", "application/xml");
                _contentTypeDictionary.Add(".xls", "application/vnd.ms-excel");
                _contentTypeDictionary.Add(".pdf", "application/pdf");                
            }
        }

        private string getFileExtension(string filePath)
        {
            return System.IO.Path.GetExtension(filePath).ToLower();
        }

        private string getFileName(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new WebStorageException("File not found.");
            }
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
            if (fileInfo.Length == 0)
            {
                throw new WebStorageException("The selected file is empty.");
            }
            string fileName = System.IO.Path.GetFileName(filePath);
            if (fileName.Length > MAX_LENGTH)
            {
                throw new WebStorageException("Filename, including extension, can contain only up to 11 characters.");
            }
            string fileNameNoExt = Path.GetFileNameWithoutExtension(filePath);
            Regex alphaNumRegEx = new Regex("^[0-9a-zA-Z]+$");
            if (!alphaNumRegEx.IsMatch(fileNameNoExt))
            {
                throw new WebStorageException("File name can contain only letters and numbers.");
            }
            return fileName;
        }

        private void validateArgument(string arg, string argName)
        {
            if (String.IsNullOrEmpty(arg))
                throw new WebStorageException(argName + " name cannot be null or an empty string.");
            if (arg.Length > MAX_LENGTH)
                throw new WebStorageException(argName + " name can contain up to 11 characters.");
            if (arg.ToLower().CompareTo(INTEL_RESERVED) == 0)
                throw new WebStorageException("'Intel' namespace is reserved for Intel use only.");
            Regex alphaNumRegEx = new Regex("^[0-9a-zA-Z]+$");
            if (!alphaNumRegEx.IsMatch(arg))
            {
                throw new WebStorageException(argName + " name can contain only letters and numbers.");
            }
        }

        private static bool SelfSignedCertificateCallback(X509Certificate certificate, SslPolicyErrors error)
        {
            if (certificate.Subject.Equals(certificate.Issuer))
                return true;
            else if (error == SslPolicyErrors.None)
                return true;
            else
                return false;
        }
        #endregion
    }
}
