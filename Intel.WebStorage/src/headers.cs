using System;
using System.Security;
using System.Text;

namespace Intel.WebStorage
{
    /// <summary>
    /// Class that describes the metadata and additional metadata available for files stored in AMT platform 
    /// </summary>
    public struct Headers
    {
        /// <summary>
        /// This limit applies to each standard header field; Link has no length limit. Because
        /// Headers is a struct, unset fields are null and are left out of ToString.
        /// </summary>
        private const int MAX_HEADER_FIELD_LENGTH = 256;
        private string _contentType;
        private string _contentEncoding;
        private string _contentDisposition;
        private string _cacheControl;
        private string _xFrameOptions;
        private string _webUIlink;
        /// <summary>
        /// Content-Type field in HTTP header
        /// </summary>
        public string ContentType
        {
            get { return _contentType; }
            set
            {
                // Null and empty skip the length check, and the header is then omitted from the
                // metadata.
                if (!String.IsNullOrEmpty(value))
                {
                    // The limit is checked on the raw value before XML escaping, so the serialized
                    // field can be longer: 256 ampersands become 1280 characters.
                    if (value.Length > MAX_HEADER_FIELD_LENGTH)
                        throw new WebStorageException("Content-Type header field can contain up to 256 characters.");
                }
                _contentType = value;
            }
        }
        /// <summary>
        /// Content-Encoding field in HTTP header
        /// </summary>
        public string ContentEncoding
        {
            get { return _contentEncoding; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    if (value.Length > MAX_HEADER_FIELD_LENGTH)
                        throw new WebStorageException("Content-Encoding header field can contain up to 256 characters.");
                }
                _contentEncoding = value;
            }
        }
        /// <summary>
        /// Content-Disposition field in HTTP header
        /// </summary>
        public string ContentDisposition
        {
            get { return _contentDisposition; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    if (value.Length > MAX_HEADER_FIELD_LENGTH)
                        throw new WebStorageException("Content-Disposition header field can contain up to 256 characters.");                    
                }
                _contentDisposition = value;
            }
        }
        /// <summary>
        /// Cache-Control field in HTTP header
        /// </summary>
        public string CacheControl
        {
            get { return _cacheControl; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    if (value.Length > MAX_HEADER_FIELD_LENGTH)
                        throw new WebStorageException("Cache-Control header field can contain up to 256 characters.");
                }
                _cacheControl = value;
            }
        }

        /// <summary>
        /// X-Frame-Options field in HTTP header
        /// </summary>
        public string XFrameOptions
        {
            get { return _xFrameOptions; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    if (value.Length > MAX_HEADER_FIELD_LENGTH)
                        throw new WebStorageException("X-Frame-Options header field can contain up to 256 characters.");
                }
                _xFrameOptions = value;
            }
        }

        /// <summary>
        /// Additional metadata that provides link file name that appears in web UI
        /// </summary>
        public string Link
        {
            get { return _webUIlink; }
            set { _webUIlink = value; }
        }

        /// <summary>
        /// Gets the user defined metadata in the form of a string
        /// </summary>
        /// <returns>metadata in XML format</returns>
        public override string ToString()
        {
            // Fields with null or empty values are omitted. With none set, the result is
            // "<metadata><headers></headers></metadata>". Headers always appear in this fixed
            // order, not in the order they were assigned.
            StringBuilder sb = new StringBuilder();
            sb.Append("<metadata>");
            sb.Append("<headers>");
            if (!String.IsNullOrEmpty(ContentType))
                sb.Append("<h>Content-Type:" + SecurityElement.Escape(ContentType) + "</h>");
            if (!String.IsNullOrEmpty(ContentEncoding))
                sb.Append("<h>Content-Encoding:" + SecurityElement.Escape(ContentEncoding) + "</h>");
            if (!String.IsNullOrEmpty(ContentDisposition))
                sb.Append("<h>Content-Disposition:" + SecurityElement.Escape(ContentDisposition) + "</h>");
            if (!String.IsNullOrEmpty(CacheControl))
                sb.Append("<h>Cache-Control:" + SecurityElement.Escape(CacheControl) + "</h>");
            if (!String.IsNullOrEmpty(XFrameOptions))
                sb.Append("<h>X-Frame-Options:" + SecurityElement.Escape(XFrameOptions) + "</h>");
            sb.Append("</headers>");
            if (!String.IsNullOrEmpty(Link))
            {
                sb.Append("<link>" + SecurityElement.Escape(Link) + "</link>");
            }
            sb.Append("</metadata>");            
            return sb.ToString();
        }

        /// <summary>
        /// Gets the metadata for HTTP PUT in bytes
        /// </summary>
        /// <returns>metadata in bytes</returns>
        public byte[] GetBytes()
        {
            // UTF-8 can take more than one byte per character, so the character limits do not
            // bound the byte count.
            string s = this.ToString();
            return Encoding.UTF8.GetBytes(s);
        }
    }
}
