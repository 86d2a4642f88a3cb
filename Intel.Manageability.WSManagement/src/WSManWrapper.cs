/*
 * Defines the XML shapes that XmlSerializer maps to and from a SOAP 1.2 envelope for WS-Management
 * messages. WSManCall holds a Header of addressing and wsman fields and a Body whose payload is
 * kept as raw XmlElement nodes. The Enumerate, Pull and Release structs follow the WS-Enumeration
 * sequence, in which the context returned by an enumerate reply is passed to each pull and finally
 * to release. CertificateError groups the details of a failed TLS certificate check.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Manageability.WSManagement
{
    [XmlRoot("Envelope", Namespace = "http://www.w3.org/2003/05/soap-envelope", IsNullable = false)]
    public class WSManCall
    {
        [XmlElement(Namespace = "http://www.w3.org/2003/05/soap-envelope")]
        public Header Header;
        [XmlElement(Namespace = "http://www.w3.org/2003/05/soap-envelope")]
        public Body Body;
    }
    public class Header
    {
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public string Action;
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public string To;
        [XmlElement(Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
        public string ResourceURI;
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public string MessageID;
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public ReplyTo ReplyTo;
        [XmlElement(Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
        public string MaxEnvelopeSize;
        [XmlElement(Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
        public string OperationTimeout;
        /// <summary>
        /// Header elements that match no named field are collected here when deserializing, and
        /// each one is written back unchanged when serializing.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any;
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2005/02/trust")]
        public IssuedTokens IssuedTokens;
        /// <summary>
        /// XmlSerializer skips null reference members, so ReplyTo and IssuedTokens are left out of
        /// the header unless a caller assigns them.
        /// </summary>
        public Header()
        {
            IssuedTokens = null;
            ReplyTo = null;
        }
    }
    public class ReplyTo
    {
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public string Address;
    }
    public class CertificateError
    {
        public string Description { get; set; }
        public string Header { get; set; }
        public SslPolicyErrors Error { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
    public struct CerftificateCallback
    {
        public bool IgnoreError { get; set; }
    }
    public struct Body
    {
        /// <summary>
        /// The payload stays raw XML, so any body content can be carried without a matching class.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any;
    }

    [XmlRoot("Enumerate", Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
    public struct EnumerateRequest
    {
        [XmlElement(Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
        public string EnumerationMode;
        /// <summary>
        /// This holds a single element, so only one filter node is kept.
        /// </summary>
        [XmlAnyElement]
        public XmlElement filter;
    };
    /// <summary>
    /// Without an XmlRoot attribute, the serializer uses the type name as the root element name.
    /// </summary>
    public struct EnumerateResponse
    {
        public string EnumerationContext;
    }
    [XmlRoot(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
    public struct Pull
    {
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
        public string EnumerationContext;
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
        public string MaxElements;
    }
    [XmlRoot(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
    public struct PullResponse
    {
        public string EnumerationContext;
        /// <summary>
        /// Every element that is not bound to EnumerationContext is gathered here as a returned
        /// item.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Items;
    }
    [XmlRoot(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
    public struct Release
    {
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
        public string EnumerationContext;
    }
}
