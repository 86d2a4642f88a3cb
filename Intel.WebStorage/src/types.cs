namespace Intel.WebStorage
{
    /// <summary>
    /// Explicit values fix each member's number regardless of declaration order.
    /// </summary>
    public enum AuthenticationScheme
    {
        Digest = 0,
        Basic = 1,
        Kerberos = 2
    }

    /// <summary>
    /// Only PUT is numbered explicitly. GET and DELETE follow as 1 and 2, so inserting a member
    /// before them shifts their values.
    /// </summary>
    public enum HttpRequestMethod
    {
        PUT = 0, GET, DELETE
    }

    /// <summary>
    /// Options is get-only, so settings are changed on the returned object rather than replaced.
    /// </summary>
    public interface IWebStorageConnection
    {
        /// <summary>
        /// IP address or fully qualified domain name of the AMT
        /// </summary>
        string Host
        {
            get;
            set;
        }
        /// <summary>
        /// AMT username
        /// </summary>
        string UserName
        {
            get;
            set;
        }
        /// <summary>
        /// AMT password
        /// </summary>
        string Password
        {
            get;
            set;
        }
        /// <summary>
        /// Flag to use HTTPS instead of HTTP
        /// </summary>
        bool Secure
        {
            get;
            set;
        }
        /// <summary>
        /// The supported authentication scheme.
        /// </summary>
        AuthenticationScheme Authentication
        {
            get;
            set;
        }
        /// <summary>
        /// Gets the connection options
        /// </summary>
        IWebStorageConnectionOptions Options { get; }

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
        void Put(string filePath);

        /// <summary>
        /// Overloaded method that adds a file with just HTTP headers to the 'amt-storage' directory
        /// </summary>
        /// <param name="filepath">complete file path of the file to add</param>
        /// <param name="headers">custom headers that describe it</param>
        void Put(string filePath, Headers headers);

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
        void Put(string filePath, string directory, string subdirectory, string webUILinkName);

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
        void Put(string filePath, string directory, string subdirectory, Headers headers);

        /// <summary>
        /// Gets the data for the specified file
        /// </summary>
        /// <param name="directory">base directory where file or sub-directory exists, pass null for main directory</param>
        /// <param name="subdirectory">sub-directory where file exists, pass null if none exist</param>
        /// <param name="fileName">file name that contains the content to retrieve</param>
        /// <returns>data for file</returns>
        byte[] Get(string directory, string subdirectory, string fileName);

        /// <summary>
        /// Gets the content within a base or sub-directory
        /// </summary>
        /// <param name="directory">base directory where files or sub-directory exists, pass null for main directory</param> 
        /// <param name="subdirectory">sub-directory where files exists, pass null if none exist</param>
        /// <returns>string of content in XML format</returns>
        string GetContent(string directory, string subdirectory);

        /// <summary>
        /// Deletes the specified file or a sub-directory
        /// </summary>
        /// <param name="directory">base directory where file or sub-directory exists, pass null to point to the main storage directory</param>
        /// <param name="subdirectory">sub-directory where file exists, pass null if none exist</param>
        /// <param name="fileName">file name to delete, pass null to delete a sub-directory</param>
        void Delete(string directory, string subdirectory, string fileName);

    }
}
