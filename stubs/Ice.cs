// Stand-in for ZeroC Ice for .NET (not served here): the proxy base type and its connection.
namespace Ice
{
    /// <summary>
    /// A live connection to the remote side of a proxy.
    /// </summary>
    public class Connection
    {
    }

    public interface ObjectPrx
    {
        /// <summary>The proxy's open connection, or null when it has none.</summary>
        Connection ice_getCachedConnection();
    }
}
