namespace Intel.Manageability.Cim
{
    /// <summary>
    /// A selector that addresses a resource instance.
    /// </summary>
    public class Key
    {
    }

    /// <summary>
    /// A reference to a CIM resource instance.
    /// </summary>
    public class CimReference
    {
    }
}

namespace Intel.Manageability.WSManagement
{
    public class EnumerationOptions
    {
    }

    public class ConnectionInfo
    {
    }

    public class SubscribeInfo
    {
    }

    public class IssuedTokens
    {
    }
}
