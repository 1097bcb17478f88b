namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// Connected must stay 0: MeDriverData tests the status against 0 for a connected client.
    /// </summary>
    public enum HeciStatus
    {
        Connected = 0,
        Disconnected,
        NoDriver,
        NeedAdmin
    }
}
