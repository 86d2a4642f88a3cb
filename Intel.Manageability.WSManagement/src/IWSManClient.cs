using System;
using System.Xml;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Intel.Manageability.Cim;
using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// Marked hidden from COM, so COM clients cannot see these delivery modes even if the assembly
    /// is COM-visible. The two push members differ only in their suffix and in which namespace
    /// their URI uses, so pick by the suffix, not by the word "Push".
    /// </summary>
    [ComVisible(false)]
    public enum NotificationDeliveryMode
    {
        /// <summary>
        /// XmlSerializer writes and reads this member as the full URI string in the attribute, not
        /// as its name or number, so changing the URI changes what goes on the wire and breaks
        /// parsing of values already in that form. Its value is pinned to 0, so it is also what an
        /// unset field of this type holds.
        /// </summary>
        [XmlEnum("http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push")]
        WSMAN_DELIVERY_PUSH_AMT_GT_5=0,
        /// <summary>
        /// This member takes 1 by declaration order. Inserting a member above it shifts its number
        /// and that of the next one, which matters wherever the numeric value is stored or
        /// compared.
        /// </summary>
        [XmlEnum("http://schemas.dmtf.org/wbem/wsman/1/wsman/Push")]
        WSMAN_DELIVERY_PUSH_AMT_LE_5,
        /// <summary>
        /// This member takes 2. It is the only mode whose name and URI both mention an
        /// acknowledgement. The trailing comma is legal C# and adds no member.
        /// </summary>
        [XmlEnum("http://schemas.dmtf.org/wbem/wsman/1/wsman/PushWithAck")]
        WSMAN_DELIVERY_PUSHWITHACK,
    }

    /// <summary>
    /// Every addressed operation takes a resource URI plus selectors. Overloads that take a
    /// CimReference carry the address inside the reference instead. Subscribe returns the
    /// subscription reference as XML, and Unsubscribe addresses the subscription by selectors, so a
    /// caller must keep enough of that reply to build them.
    /// </summary>
    public interface IWSManClient
    {
        /// <summary>
        /// Invoke an action on the specified resource.
        /// </summary>
        /// <param name="resourceUri">URI of the resource on which the action is invoked.</param>
        /// <param name="actionUri">URI of the action being invoked.</param>
        /// <param name="request">XML element representing the content of the action request.</param>
        /// <param name="selectors">Selectors to address target resource.</param>
        /// <returns>XML element rerpresenting the returned output of the operation.</returns>
        XmlElement Invoke(Uri resourceUri, Uri actionUri, XmlElement request, IEnumerable<Key> selectors);

        /// <summary>
        /// Gets the data instance referenced by the specified resource URI.
        /// </summary>
        /// <param name="resourceUri">The resource uri</param>
        /// <param name="selectors">Selectors to address target resource.</param>
        /// <returns>The requested data instance.</returns>
        XmlElement Get(Uri resourceUri, IEnumerable<Key> selectors);

        /// <summary>
        /// Sets the content of the data instance referenced by the specified resource URI.
        /// </summary>
        /// <param name="resourceUri">The resource URI.</param>
        /// <param name="content">The new content of the data instance.</param>
        /// <param name="selectors">Selectors to address target resource.</param>
        void Put(Uri resourceUri, XmlElement content, IEnumerable<Key> selectors);

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="resourceUri">The resource URI.</param>
        /// <param name="resource">The resource instance to create.</param>
        /// <returns>A CIM Reference identifying the created resource.</returns>
        CimReference Create(Uri resourceUri, XmlElement resource);

        /// <summary>
        /// Deletes the data instance referenced by the specified resource URI.
        /// </summary>
        /// <param name="resourceUri">The resource uri</param>
        /// <param name="selectors">Selectors to address target resource.</param>

        void Delete(Uri resourceUri, IEnumerable<Key> selectors);

        /// <summary>
        /// Enumerates the children of a parent resource.
        /// </summary>
        /// <param name="resourceUri">The resource URI.</param>
        /// <param name="selectors">Selectors to address target resource.</param>
        /// <returns>The specified data instance children.</returns>
        XmlElement[] Enumerate(Uri resourceUri, IEnumerable<Key> selectors);

        /// <summary>
        /// Enumerates the children of a parent resource.
        /// </summary>
        /// <param name="resourceUri">The resource URI.</param>
        /// <param name="selectors">Selectors to address target resource.</param>
        /// <param name="options">Enumeration options</param>
        /// <returns>The specified data instance children.</returns>
        XmlElement[] Enumerate(Uri resourceUri, IEnumerable<Key> selectors, EnumerationOptions options);

        /// <summary>
        /// Identify command
        /// </summary>
        XmlElement Identify();

        /// <summary>
        /// Gets or sets the connection
        /// </summary>
        ConnectionInfo Connection { get; set; }

        /// <summary>
        /// Subscribes for a specific event based on subscription participial
        /// </summary>
        /// <param name="info">Smbscription details</param>
        /// <returns>The subscription reference parameter</returns>
        XmlElement Subscribe(SubscribeInfo info);


        /// <summary>
        /// Subscribes for a specific event based on subscription participial
        /// </summary>
        /// <param name="info">Smbscription details</param>
        /// <param name="issuedTokens">The saml tokens used to authenticate the client for receiving notification events from the managed node.</param>
        /// <returns>The subscription reference parameter</returns>
        XmlElement Subscribe(SubscribeInfo info, IssuedTokens issuedTokens);

        /// <summary>
        /// Unsubscribes for a specific event
        /// </summary>
        /// <param name="selectors">The selectors to address target subscription resource.</param>
        void Unsubscribe(IEnumerable<Key> selectors);

        /// <summary>
        /// Gets the data instance referenced by the specified CIM reference.
        /// </summary>
        /// <param name="resource">The CIM reference of the data instance.</param>
        /// <returns>The requested data instance.</returns>
        XmlElement Get(CimReference resource);

        /// <summary>
        /// Delete the resource identified by the specified CIM reference.
        /// </summary>
        /// <param name="reference">The CIM reference.</param>
        void Delete(CimReference reference);
    }
}
