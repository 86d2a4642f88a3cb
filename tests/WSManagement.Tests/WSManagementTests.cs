/*
 * Round-trips a WSManCall through XmlSerializer. It checks that the header fields land under the
 * SOAP 1.2 envelope in the WS-Addressing and WS-Management namespaces, that ReplyTo and
 * IssuedTokens are not written when unset, and that free-form elements in Header.Any and Body.Any
 * read back. It also reads a WS-Enumeration PullResponse to check that its context and items are
 * filled.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;
using Xunit;

public class WSManagementTests
{
    /// <summary>
    /// Bound to the prefixes s, a and w for the XPath queries. Enumeration is only used to build
    /// the pull response text.
    /// </summary>
    private const string Soap = "http://www.w3.org/2003/05/soap-envelope";
    private const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private const string WsMan = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
    private const string Enumeration = "http://schemas.xmlsoap.org/ws/2004/09/enumeration";

    [Fact]
    public void EnvelopeSerializesIntoItsNamespacesAndReadsBack()
    {
        XmlDocument doc = new XmlDocument();
        WSManCall call = new WSManCall();
        // doc only creates the XmlElement objects. SelectorSet sits in the WS-Management namespace
        // inside Header.Any.
        call.Header = new Header { Action = "urn:get", ResourceURI = "urn:resource", Any = new[] { doc.CreateElement("SelectorSet", WsMan) } };
        // The payload element has its own prefix and namespace, so the read-back check at the end
        // can see that the namespace survives.
        call.Body = new Body { Any = new[] { doc.CreateElement("g", "Request", "urn:payload") } };
        XmlSerializer serializer = new XmlSerializer(typeof(WSManCall));
        StringWriter writer = new StringWriter();
        serializer.Serialize(writer, call);

        XmlDocument xml = new XmlDocument();
        xml.LoadXml(writer.ToString());
        XmlNamespaceManager ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("s", Soap);
        ns.AddNamespace("a", Addressing);
        ns.AddNamespace("w", WsMan);
        Assert.Equal("urn:get", xml.SelectSingleNode("/s:Envelope/s:Header/a:Action", ns).InnerText);
        Assert.Equal("urn:resource", xml.SelectSingleNode("/s:Envelope/s:Header/w:ResourceURI", ns).InnerText);
        // local-name() matches in any namespace, so this proves no element with either name was
        // written anywhere in the output.
        Assert.Null(xml.SelectSingleNode("//*[local-name()='ReplyTo' or local-name()='IssuedTokens']"));

        WSManCall back = (WSManCall)serializer.Deserialize(new StringReader(writer.ToString()));
        Assert.Equal("urn:get", back.Header.Action);
        Assert.Equal("SelectorSet", Assert.Single(back.Header.Any).LocalName);
        Assert.Equal("urn:payload", Assert.Single(back.Body.Any).NamespaceURI);
    }

    [Fact]
    public void PullResponseReadsContextAndItems()
    {
        string xml = "<PullResponse xmlns=\"" + Enumeration + "\"><EnumerationContext>ctx-1</EnumerationContext>" +
            "<Items><a xmlns=\"urn:x\"/></Items></PullResponse>";
        PullResponse response = (PullResponse)new XmlSerializer(typeof(PullResponse)).Deserialize(new StringReader(xml));
        Assert.Equal("ctx-1", response.EnumerationContext);
        // Items receives the <Items> element itself, not its child <a>, so its single entry has
        // the local name Items.
        Assert.Equal("Items", Assert.Single(response.Items).LocalName);
    }
}
