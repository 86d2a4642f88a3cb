/*
 * Builds a WS-Management Get for the AMT_GeneralSettings resource and prints it without sending
 * it. The header's Any holds a SelectorSet that names the instance, and the body holds an empty
 * Request element. XmlSerializer then writes the whole WSManCall to the console.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

// Builds a WS-Management Get envelope with a header and a body element, and prints it as XML.
class Program
{
    static void Main(string[] args)
    {
        XmlDocument doc = new XmlDocument();
        XmlElement selectorSet = doc.CreateElement("w", "SelectorSet", "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd");
        XmlElement selector = doc.CreateElement("w", "Selector", "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd");
        // Selects the instance whose Name key is "Intel(r) AMT".
        selector.SetAttribute("Name", "Name");
        selector.InnerText = "Intel(r) AMT";
        selectorSet.AppendChild(selector);
        XmlElement request = doc.CreateElement("g", "Request", "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_GeneralSettings");

        WSManCall call = new WSManCall();
        call.Header = new Header();
        call.Header.Action = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get";
        call.Header.To = "http://127.0.0.1:16992/wsman";
        call.Header.ResourceURI = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_GeneralSettings";
        // A new GUID is used on each run, so the printed MessageID differs every time.
        call.Header.MessageID = "uuid:" + Guid.NewGuid();
        call.Header.ReplyTo = new ReplyTo { Address = "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous" };
        // This is an ISO 8601 duration of 60 seconds.
        call.Header.OperationTimeout = "PT60S";
        call.Header.Any = new[] { selectorSet };
        call.Body = new Body { Any = new[] { request } };

        new XmlSerializer(typeof(WSManCall)).Serialize(Console.Out, call);
        Console.WriteLine();
    }
}
