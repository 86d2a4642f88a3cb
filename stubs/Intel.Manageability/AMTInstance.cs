// Stand-in for the Intel AMT high-level API (Intel.Manageability) and for the AMT device itself.
// The device answers only for this machine's loopback hosts (127.x, localhost, ::1); any other host
// fails to connect with a ManageabilityException. Device state (PET subscriptions, web-storage files,
// IDER session) is kept per host for the life of the process and shared by every instance of that host;
// each CreateEX is one connection, which refuses to be used once it is disposed.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Redirection;
using Intel.Manageability.WebStorage;

namespace Intel.Manageability
{
    public class ConnectionInfoEX
    {
        public delegate bool ServerCertificateValidationCallback(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);

        public enum AuthMethod
        {
            DIGEST,
            KERBEROS
        }

        public class TcpForwarder
        {
            public string Host { get; set; }
            public int RedirectPort { get; set; }
            public int MainPort { get; set; }
        }

        public string Host { get; }
        public ServerCertificateValidationCallback CertificateValidationCallback { get; set; }

        public ConnectionInfoEX(string host, string userName, string password, bool secure, string certificate)
        {
            Host = host;
        }

        public ConnectionInfoEX(string host, string userName, string password, bool secure, string certificate, AuthMethod auth,
            IWebProxy proxy, IWebProxy redirectionProxy, TcpForwarder forwarder, bool acceptSelfSignedCertificate)
            : this(host, userName, password, secure, certificate)
        {
        }
    }

    public interface IAMTInstance : IDisposable
    {
        EventsApi Events { get; }
        WebStorageApi WebStorage { get; }
        AlarmClockApi AlarmClock { get; }
        RedirectionIDERApi RedirectionIDER { get; }
    }

    public static class AMTInstanceFactory
    {
        private static readonly Dictionary<string, AMTDevice> mDevices = new Dictionary<string, AMTDevice>();

        public static IAMTInstance CreateEX(ConnectionInfoEX connection)
        {
            string host = connection.Host ?? "";
            IPAddress address;
            bool loopback = host == "localhost" || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address));
            if (!loopback)
            {
                throw new ManageabilityException("Failed to connect to the Intel AMT at " + host);
            }
            lock (mDevices)
            {
                if (!mDevices.ContainsKey(host))
                {
                    mDevices[host] = new AMTDevice();
                }
                return new AMTInstance(mDevices[host]);
            }
        }
    }

    /// <summary>
    /// One device; every connection to its host shares it.
    /// </summary>
    internal class AMTDevice
    {
        public EventsApi Events { get; } = new EventsApi();
        public WebStorageApi WebStorage { get; } = new WebStorageApi();
        public AlarmClockApi AlarmClock { get; } = new AlarmClockApi();
        public RedirectionIDERApi RedirectionIDER { get; } = new RedirectionIDERApi();
    }

    /// <summary>
    /// One connection to a device; Dispose closes it and leaves the device's state as it is.
    /// </summary>
    internal class AMTInstance : IAMTInstance
    {
        private readonly AMTDevice mDevice;
        private bool mDisposed;

        public AMTInstance(AMTDevice device)
        {
            mDevice = device;
        }

        public EventsApi Events => Device.Events;
        public WebStorageApi WebStorage => Device.WebStorage;
        public AlarmClockApi AlarmClock => Device.AlarmClock;
        public RedirectionIDERApi RedirectionIDER => Device.RedirectionIDER;

        private AMTDevice Device
        {
            get
            {
                if (mDisposed)
                    throw new ObjectDisposedException("IAMTInstance");
                return mDevice;
            }
        }

        public void Dispose()
        {
            mDisposed = true;
        }
    }
}

namespace Intel.Manageability.Exceptions
{
    public class ManageabilityException : Exception
    {
        public ManageabilityException(string message) : base(message)
        {
        }
    }

    public class WebStorageManageabilityException : ManageabilityException
    {
        public WebStorageManageabilityException(string message) : base(message)
        {
        }
    }

    public class AlarmClockManageabilityException : ManageabilityException
    {
        public string MachineOrigin { get; set; }
        public uint? PT_STATUS { get; set; }
        public string Tip { get; set; } = string.Empty;

        public AlarmClockManageabilityException(string message) : base(message)
        {
        }
    }
}

// Namespaces that the callers name only in using lines: an assembly carries a namespace only with a
// type in it, so each holds one internal marker and nothing more.
namespace Intel.Manageability.User { internal static class NamespaceMarker { } }
namespace Intel.Manageability.UserConfiguration { internal static class NamespaceMarker { } }
namespace Intel.Manageability.UserConsent { internal static class NamespaceMarker { } }
namespace Intel.Manageability.EventSubscription { internal static class NamespaceMarker { } }
namespace Intel.Manageability.ED { internal static class NamespaceMarker { } }
namespace Intel.Manageability.HAPITypes.Objects.AuxIDERedirection { internal static class NamespaceMarker { } }
namespace Intel.Manageability.EHAPITypes.Objects.AuditLog { internal static class NamespaceMarker { } }
namespace Intel.Manageability.EHAPITypes.Components { internal static class NamespaceMarker { } }
