namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// A firmware client that MeDriverData asks for its connection state and the firmware
    /// versions.
    /// </summary>
    public interface IFwInfo
    {
        HeciStatus GetStatus();

        Versions GetVersions();
    }
}
