namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// Client connection helper of the AMTHI interface, made by HeciWrapper for driver major 4 or
    /// later.
    /// </summary>
    public class AmthiClientConnection
    {
        public HeciWrapper Parent { get; private set; }

        public AmthiClientConnection(HeciWrapper parent)
        {
            Parent = parent;
        }
    }
}
